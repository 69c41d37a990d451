/*
 * Defines two search problems over the waypoint graph and the node type a generic shortest-path
 * search keeps. Both problems expand a waypoint into its active connections, drop connections
 * whose target lies outside the map barriers, and move to the connection's waypoint. TeamBotPath
 * adds a preferred horizontal direction and a per-instance list of connections to skip, and shares
 * the barrier filter by calling BotPath.RemoveOutsideOfBarriers. SearchNode links back through
 * parent so a path can be rebuilt from the last node.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public class TeamBotPath : IShortestPath<Waypoint, Waypoint.Connection>
{
    public float direction;
    public MapBarriers barriers;

    public float Heuristic(Waypoint from, Waypoint to)
    {
        // Vertical distance counts half here: a dx of 4 and a dy of 6 give 4 + 3 = 7.
        return Mathf.Abs(from.transform.position.x - to.transform.position.x) + Mathf.Abs(from.transform.position.y - to.transform.position.y) * 0.5f;
    }

    public List<Waypoint.Connection> Expand(Waypoint state)
    {
        // With nothing to ignore, a copy of the active connections is returned, filtered by
        // barriers only and not shuffled.
        if (ignoreConnections.Count == 0) {
            List<Waypoint.Connection> cons = state.GetActiveConnections();
            BotPath.RemoveOutsideOfBarriers(barriers, cons);
            return cons;
        }

        List<Waypoint.Connection> activeConnections = state.GetActiveConnections();
        // Shuffling the fresh list randomises the order in which connections are offered to the
        // search.
        Helper.Shuffle(activeConnections);

        // Connection doesn't override Equals, so Remove matches by reference and drops only the
        // first match.
        foreach (var con in ignoreConnections) {
            activeConnections.Remove(con);
        }

        BotPath.RemoveOutsideOfBarriers(barriers, activeConnections);

        return activeConnections;
    }

    public float ActualCost(Waypoint from, Waypoint.Connection action)
    {
        // Steps against the preferred direction cost 1.1, so among routes with the same number of
        // steps, those going the preferred way cost less.
        if (!GoodDirection(from.transform.position, action.waypoint.transform.position)) {
            return 1.1f;
        }

        return 1f;
    }

    bool GoodDirection(Vector3 from, Vector3 to)
    {
        // With direction 1, a step from x 10 to x 4 gives dir 6 and is good; with direction -1 it
        // is not. A direction of 0 makes every step bad, and equal x is good for any nonzero
        // direction.
        float dir = from.x - to.x;

        if ((dir >= 0f && direction > 0f) ||
            (dir <= 0f && direction < 0f)) {
            return true;
        }

        return false;
    }

    public Waypoint ApplyAction(Waypoint state, Waypoint.Connection action)
    {
        return action.waypoint;
    }

    /// <summary>
    /// Filled by the caller before a search; a non-empty list also switches Expand to shuffled
    /// order.
    /// </summary>
    public List<Waypoint.Connection> ignoreConnections = new List<Waypoint.Connection>();
}

public class BotPath : IShortestPath<Waypoint, Waypoint.Connection>
{
    public MapBarriers barriers;

    public float Heuristic(Waypoint from, Waypoint to)
    {
        return Mathf.Abs(from.transform.position.x - to.transform.position.x) + Mathf.Abs(from.transform.position.y - to.transform.position.y);
    }

    public List<Waypoint.Connection> Expand(Waypoint state)
    {
        List<Waypoint.Connection> cons = state.GetActiveConnections();

        RemoveOutsideOfBarriers(barriers, cons);

        return cons;
    }

    public float ActualCost(Waypoint from, Waypoint.Connection action)
    {
        return 1f;
    }

    public Waypoint ApplyAction(Waypoint state, Waypoint.Connection action)
    {
        return action.waypoint;
    }

    public static void RemoveOutsideOfBarriers(MapBarriers barriers, List<Waypoint.Connection> cons)
    {
        if (barriers == null || cons == null) {
            return;
        }

        // Walks backwards so removals don't shift entries not yet visited; a null barriers or list
        // leaves everything in place.
        for (int i = cons.Count - 1; i >= 0; i--) {
            Waypoint.Connection con = cons[i];

            if (!barriers.IsPointWithin(con.waypoint.transform.position)) {
                cons.Remove(con);
            }
        }
    }
}

internal class SearchNode<State, Action> : IComparable<SearchNode<State, Action>>
{
    public SearchNode<State, Action> parent;
    public State state;
    public Action action;
    public float g;
    public float f;

    public SearchNode(SearchNode<State, Action> parent, float g, float f, State state, Action action)
    {
        this.parent = parent;
        this.g = g;
        this.f = f;
        this.state = state;
        this.action = action;
    }

    public int CompareTo(SearchNode<State, Action> other)
    {
        // Reversed compare: a node with lower f compares as greater, so an ascending sort puts the
        // highest f first.
        return other.f.CompareTo(f);
    }

    public override string ToString()
    {
        return "SN {f:" + f + ", state: " + state + " action: " + action + "}";
    }
}
