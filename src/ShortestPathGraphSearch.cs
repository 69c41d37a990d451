using System.Collections.Generic;

/// <summary>
/// A* search over a graph given by IShortestPath: states joined by actions with costs. Either all
/// at once (GetShortestPath) or spread over frames (InitGetShortestPath, then AsyncSteps until
/// solution or solutionNotFound is set).
/// </summary>
public class ShortestPathGraphSearch<State, Action> {
    class Node {
        public State state;
        public Node parent;
        public Action action;
        public float g;
        public float f;
    }

    readonly IShortestPath<State, Action> info;
    readonly List<Node> open = new List<Node>();
    readonly Dictionary<State, Node> known = new Dictionary<State, Node>();
    readonly HashSet<State> closed = new HashSet<State>();
    State goal;

    // The actions from start to goal once found; null before that.
    public List<Action> solution;
    public bool solutionNotFound;

    public ShortestPathGraphSearch(IShortestPath<State, Action> info) {
        this.info = info;
    }

    /// <summary>
    /// The actions leading from start to goal (empty when they are the same), or null if goal
    /// cannot be reached.
    /// </summary>
    public List<Action> GetShortestPath(State start, State goal) {
        InitGetShortestPath(start, goal);
        while (solution == null && !solutionNotFound) {
            AsyncSteps(int.MaxValue);
        }
        return solution;
    }

    public void InitGetShortestPath(State start, State goal) {
        this.goal = goal;
        open.Clear();
        known.Clear();
        closed.Clear();
        solution = null;
        solutionNotFound = false;
        var node = new Node { state = start, g = 0f, f = info.Heuristic(start, goal) };
        open.Add(node);
        known[start] = node;
    }

    /// <summary>
    /// Expands at most `steps` states of the search.
    /// </summary>
    public void AsyncSteps(int steps) {
        for (int i = 0; i < steps && solution == null && !solutionNotFound; i++) {
            Step();
        }
    }

    void Step() {
        if (open.Count == 0) {
            solutionNotFound = true;
            return;
        }
        int best = 0;
        for (int i = 1; i < open.Count; i++) {
            if (open[i].f < open[best].f) {
                best = i;
            }
        }
        Node node = open[best];
        open.RemoveAt(best);

        if (EqualityComparer<State>.Default.Equals(node.state, goal)) {
            solution = new List<Action>();
            for (var n = node; n.parent != null; n = n.parent) {
                solution.Insert(0, n.action);
            }
            return;
        }
        closed.Add(node.state);

        var actions = info.Expand(node.state);
        if (actions == null) {
            return;
        }
        foreach (var action in actions) {
            State next = info.ApplyAction(node.state, action);
            if (next == null || closed.Contains(next)) {
                continue;
            }
            float g = node.g + info.ActualCost(node.state, action);
            if (known.TryGetValue(next, out Node old)) {
                if (g >= old.g) {
                    continue;
                }
                open.Remove(old);
            }
            var child = new Node { state = next, parent = node, action = action, g = g, f = g + info.Heuristic(next, goal) };
            known[next] = child;
            open.Add(child);
        }
    }
}
