/*
 * About once a second while online, feeds the graph the packets sent per second, taken from client
 * stats on a client and from server stats otherwise.
 */
using UnityEngine;

public class MessagesOutGraph : DebugGraph
{
    public void FixedUpdate()
    {
        if (Net.IsOnline && Time.time - lastTime > 1f)
        {
            int msgs = Net.IsClient ? GameClient.instance.stats.sentSecPackets : GameServer.instance.stats.sentSecPackets;
            graph.Feed("Out msgs " + msgs.ToString("0.") + "/sec", msgs);
            lastTime = Time.time;
        }
    }
}
