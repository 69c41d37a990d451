/*
 * About once a second while online, feeds the graph the packets received per second, taken from
 * client stats on a client and from server stats otherwise.
 */
using UnityEngine;

public class MessagesInGraph : DebugGraph
{
    public void FixedUpdate()
    {
        if (Net.IsOnline && Time.time - lastTime > 1f)
        {
            int msgs = Net.IsClient ? GameClient.instance.stats.recdSecPackets : GameServer.instance.stats.recdSecPackets;
            graph.Feed("In msgs " + msgs.ToString("0.") + "/sec", msgs);
            lastTime = Time.time;
        }
    }
}
