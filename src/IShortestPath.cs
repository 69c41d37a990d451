/*
 * Contract for a search over states and actions: estimate, successor actions, step cost and
 * transition.
 */
using System.Collections.Generic;


public interface IShortestPath<State, Action>
{
    float Heuristic(State fromLocation, State toLocation);

    List<Action> Expand(State position);

    float ActualCost(State fromLocation, Action action);

    State ApplyAction(State location, Action action);
}
