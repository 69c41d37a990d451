/*
 * Wraps a DarkRift UnityServer, starts it on dedicated or editor runs, and turns client connect,
 * disconnect and message callbacks into UnityEvents keyed by client ID. The Send overloads all
 * narrow down to a list of IClient targets. That list goes through optional lag simulation and
 * then _Send, which writes the payload into one DarkRift message. _Send sends it to each target
 * unless running as local host, and can also hand it straight to the local GameClient. When a
 * non-local player is added, a coroutine waits for ConstructManager and then pushes the full world
 * state and greeting to that player. A message handler that throws gets its sender disconnected.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using DarkRift;
using DarkRift.Server;
using DarkRift.Server.Unity;
using MEC;
using System.Linq;

[Serializable]
public class GameServerMessageEvent : UnityEvent<Net.Events, byte[], ushort> { }

[Serializable]
public class GameServerClientEvent : UnityEvent<ushort> { }

[DisallowMultipleComponent]
public class GameServer : MonoBehaviour
{
	[NonSerialized]
	public GameServerMessageEvent Messaged = new GameServerMessageEvent();

	[NonSerialized]
	public GameServerClientEvent ClientConnected = new GameServerClientEvent();

	[NonSerialized]
	public GameServerClientEvent ClientDisconnected = new GameServerClientEvent();

	[Config]
	public static string Name = "Soldat 2 Dedicated Server";

	[Config]
	public static string Address = "0.0.0.0";

	[Config]
	public static ushort Port = 33073;

	[Config]
	public static bool UseIPv6 = false;

	[Config]
	public static float DefaultKickSecs = 3600;

	[Config]
	public static byte MaxPlayers = 16;

	[Config]
	public static bool VisibleInGamesList = true;

	[Config]
	public static string GreetMessage = "Welcome! Be friendly, help newcomers and have fun!";

	public static GameServer instance;
	[NonSerialized]
	public UnityServer sv;

	[NonSerialized]
	public NetStats stats;

	void Awake()
	{
		// The static instance is assigned only when exactly one GameServer exists at Awake.
		if (FindObjectsOfType<GameServer>().Length == 1)
		{
			instance = this;
		}

		sv = GetComponent<UnityServer>();

		EventAggregator.AddListener(EventAggregator.Events.OnGlobalPlayerAdded, OnLevelLoaded);

		// Dedicated and editor runs start listening immediately unless this process is the
		// self-patcher.
		if (Net.IsDedicated || Net.IsEditor)
		{
			if (!SelfPatcherRun.IsSelfPatcher())
			{
				StartServer();
			}
		}
	}

	void OnDestroy()
	{
		EventAggregator.RemoveListener(EventAggregator.Events.OnGlobalPlayerAdded, OnLevelLoaded);
	}

	void FixedUpdate()
	{
		stats.Update();
	}

	public void StartServer()
	{
		Debug.Log("Server starting... " + Address + ":" + Port);
		if (sv.Server == null)
		{
			sv.Address = IPAddress.Parse(Address);

			// The configured port may be replaced by another free one, and the log below reports
			// that change.
			sv.Port = (ushort)TestConnection.GetOpenPort(Port);

			sv.IPVersion = UseIPv6 ? IPVersion.IPv6 : IPVersion.IPv4;
			sv.Create();
			sv.Server.ClientManager.ClientConnected += OnClientConnected;
			sv.Server.ClientManager.ClientDisconnected += OnClientDisconnected;

			if (sv.Port != Port)
			{
				Debug.LogError("PORT " + Port + " IS BLOCKED! USING " + sv.Port + " INSTEAD");
			}
		}
		else
		{
			// With the server already created, this either warns that it is running or marks it
			// loaded again.
			if (sv.Server.Loaded)
				Debug.LogWarning("StartServer: Server already running");
			else
				sv.Server.Loaded = true;
		}
	}

	public void StopServer()
	{
		if (sv.Server != null)
		{
			sv.Close();
			Debug.Log("Server stopped");
		}
	}

	public bool IsLoaded()
	{
		// Sends are refused until this is true.
		return sv.Server != null && sv.Server.Loaded;
	}

	public int Connections()
	{
		return sv.Server.ClientManager.Count;
	}

	/* client is a valid Client object */
	public void Send(Net.Events tag, byte[] data, IClient client, Net.SendFlags flags)
    {
		Send(tag, data, new List<IClient>() { client }, flags);
	}


	/* id 65535 means all valid clients */
	public void Send(Net.Events tag, byte[] data, ushort id, Net.SendFlags flags)
	{
		// Net.All turns the call into a broadcast to every player that has a client.
		if (id == Net.All)
		{
			Send(tag, data, flags);
			return;
		}

		// IDs of 50000 and above are ignored without a message.
		if (id >= 50000)
		{
			// Probably not supposed to happen but it sometimes does...
			return;
		}

		// A failed lookup or send for a single ID is swallowed, so one bad client does not break
		// the caller.
		try
		{
			IClient client = GetClient(id);
			if (client != null)
			{
				Send(tag, data, client, flags);
			}
		}
		catch { }
	}

	public void Send(Net.Events tag, byte[] data, Net.SendFlags flags)
    {
        // The target list is built at call time, so a delayed lag-simulated send still goes only
        // to players present when it was queued.
        List<IClient> clients = new List<IClient>();
		foreach (Player p in Players.instance.players)
		{
			if (p.client != null)
			{
				clients.Add(p.client);
			}
        }
        Send(tag, data, clients, flags);
    }

    // Sends data to every client given
    public void Send(Net.Events tag, byte[] data, IEnumerable<IClient> clients, Net.SendFlags flags)
    {
        if (!IsLoaded())
        {
            Debug.LogWarning("Send: Server not created");
            return;
        }

        // Reliable messages skip lag simulation; only unreliable ones can be delayed or dropped.
        if (LagSimulate.IsSimulating() && (flags & Net.SendFlags.Reliable) == 0)
		{
			Timing.RunCoroutine(LaggySend(tag, data == null ? null : data.ToArray(), clients, flags));
			return;
		}

		_Send(tag, data, clients, flags);
    }

	private void _Send(Net.Events tag, byte[] data, IEnumerable<IClient> clients, Net.SendFlags flags)
    {
        using (DarkRiftWriter writer = DarkRiftWriter.Create())
        {
			if (data != null)
				writer.Write(data);

			using (Message message = (data != null ? Message.Create((ushort)tag, writer) : Message.CreateEmpty((ushort)tag)))
            {
                // Bit 0x01 picks reliable delivery, and bit 0x04 below also delivers the message
                // to the local client.
                int f = (int)flags & 0x01;
                int loopback = (int)flags & 0x04;
                // On local host no network sends happen, but loopback delivery still applies.
                if (!Net.IsLocalhost)
                {
                    foreach (IClient cl in clients)
                    {
                        cl.SendMessage(message, f != 0 ? SendMode.Reliable : SendMode.Unreliable);
                        stats.sentBytes += message.DataLength;
                        stats.sentPackets += 1;
                    }
                }
                if (loopback != 0)
                {
                    using (DarkRiftReader reader = message.GetReader())
                    {
                        // The local client receives the same tag and bytes, or null when there is
                        // no payload.
                        GameClient.instance.Messaged.Invoke(tag, reader.Length > 0 ? reader.ReadBytes() : null);
                    }
                }
            }
        }
    }

	IEnumerator<float> LaggySend(Net.Events tag, byte[] data, IEnumerable<IClient> clients, Net.SendFlags flags)
	{
		if (LagSimulate.Drop())
			yield break;

		yield return Timing.WaitForSeconds(LagSimulate.GetRandomPing());
		_Send(tag, data, clients, flags);
	}

	/// <summary>
	/// Returns false when no client with that ID can be found.
	/// </summary>
	public bool Disconnect(ushort id)
    {
		Debug.Log("Disconnecting client " + id);

		IClient client = GetClient(id);
		if(client != null)
        {	
			client.Disconnect();
            return true;
        }
        return false;
    }

    void OnClientConnected(object sender, ClientConnectedEventArgs e)
	{
		Net.Log("ClientConnected " + e.Client.ID + " " + this.name);
		// Message handling is attached per client as it connects, before listeners of
		// ClientConnected run.
		e.Client.MessageReceived += OnMessageFromClient;
		this.ClientConnected.Invoke(e.Client.ID);
	}

	void OnClientDisconnected(object sender, ClientDisconnectedEventArgs e)
	{
		Net.Log("ClientDisconnected " + e.Client.ID + " " + this.name);
		this.ClientDisconnected.Invoke(e.Client.ID);
	}

	void OnMessageFromClient(object sender, MessageReceivedEventArgs e)
	{
		try
		{
			using (Message message = e.GetMessage())
			{
				using (DarkRiftReader reader = message.GetReader())
				{
					this.Messaged.Invoke((Net.Events)e.Tag, reader.Length > 0 ? reader.ReadBytes() : null, e.Client.ID);
					stats.recdBytes += message.DataLength;
					stats.recdPackets += 1;
				}
			}
		}
		catch (Exception ex)
		{
			// Any exception while reading or handling a message, including one thrown by a
			// Messaged listener, disconnects that client.
			Debug.LogError("Error in sender " + e.Client.ID + ". Dropping... We cannot take this risk!!");
			Debug.Log(ex.Message);
			Debug.Log(ex.StackTrace);
			Disconnect(e.Client.ID);
		}
	}

	void OnLevelLoaded(IGameEvent e)
	{
		// The listener can fire after this component is destroyed, and Unity's null comparison
		// reports a destroyed object as null.
		if (this == null) return;
		GlobalPlayerEvent ev = e as GlobalPlayerEvent;
		// Only remote players are synced, and only once the server is loaded.
		if(ev.Player && !ev.Player.IsLocal() && IsLoaded())
		{
			// Runs in the FixedUpdate segment, so the wait below advances once per fixed step.
			Timing.RunCoroutine(SyncWhenTheyLoaded(ev.Player.id), Segment.FixedUpdate);
		}
		
	}

	IEnumerator<float> SyncWhenTheyLoaded(ushort playerId)
	{
		while (ConstructManager.instance == null)
		{
			// Yields one step at a time until ConstructManager exists, so sync never runs before
			// the level's managers are created.
			yield return float.NegativeInfinity;
		}
		// Constructs are synced before other objects, and the greeting is sent last.
		ConstructManager.instance.sync.Master_SyncAll(playerId);
		Prefabs.instance.Master_SyncAllObjectsForNewPlayer(playerId);

		if (GameChat.instance && !string.IsNullOrEmpty(GreetMessage))
		{
			GameChat.instance.ServerChat(GreetMessage, playerId);
		}
	}

	public bool IsClientLocalhost(IClient client)
	{
		if (client == null) return false;
		// Only the first remote endpoint's textual address is checked, so addresses starting
		// 127.0, 192.168 or 10.0 all count as local.
		return client.RemoteEndPoints.ElementAt(0).Address.ToString().StartsWith("127.0") ||
			client.RemoteEndPoints.ElementAt(0).Address.ToString().StartsWith("192.168") ||
			client.RemoteEndPoints.ElementAt(0).Address.ToString().StartsWith("10.0");
	}

    public IClient GetClient(ushort id)
    {
		try
		{
			// Returns null instead of throwing when the ID is unknown or the lookup fails.
			return sv.Server.ClientManager.GetClient(id);
		}
		catch
		{
			return null;
		}
    }
}
