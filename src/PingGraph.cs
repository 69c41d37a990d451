/*
 * Every physics step while online, feeds the current ping to the graph.
 */
using UnityEngine;

public class PingGraph : DebugGraph
{
    public void FixedUpdate()
    {
        if (Net.IsOnline)
        {
            graph.Feed("Ping " + (Net.Ping).ToString("0.") + "/ms", Net.Ping);
        }
    }
}
