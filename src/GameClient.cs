/*
 * Wraps a DarkRift UnityClient and turns its connection and message callbacks into UnityEvents
 * carrying a game event tag and raw payload bytes. Outgoing sends are dropped when not connected.
 * Unreliable sends can be delayed or dropped by the lag simulator. When the game runs as local
 * host, sends skip the network and are handed to the local GameServer's Messaged event with this
 * client's ID. Traffic counters in stats are updated only for messages that actually go over the
 * network.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Collections;
using System.Collections.Generic;
using Rewired;
using UnityEngine;
using UnityEngine.Events;
using DarkRift.Client.Unity;
using DarkRift;
using DarkRift.Client;
using MEC;
using System.Linq;

[Serializable]
public class GameClientEvent : UnityEvent<Net.Events, byte[]> { }

[Serializable]
public class GameClientDisconnectEvent : UnityEvent<Exception> { }

public class GameClient : MonoBehaviour
{
	[NonSerialized]
	public GameClientEvent Messaged = new GameClientEvent();

	[NonSerialized]
	public GameClientDisconnectEvent DisconnectedFromServer = new GameClientDisconnectEvent();

	[Config]
	public static int MaxWaitForServerSecs = 15;

	public static GameClient instance;
	[NonSerialized]
	public UnityClient cl;

	[NonSerialized]
	public NetStats stats;

	void Awake()
	{
		// The static instance is assigned only when this is the single GameClient in the scene at
		// Awake.
		if (FindObjectsOfType<GameClient>().Length == 1)
		{
			instance = this;
		}

		cl = GetComponent<UnityClient>();
		cl.Disconnected += OnDisconnectedFromServer;
		cl.MessageReceived += OnMessageFromServer;
	}

	void Start()
	{
		if(Net.IsEditor && !Net.IsDedicated)
		{
			// In the editor a non-dedicated build joins its own local server on loopback after a
			// short delay.
			Timing.CallDelayed(0.1f, LocalConnect);
		}
	}

	void OnDestroy()
	{
	}

	void FixedUpdate()
	{
		stats.Update();
	}

	public void LocalConnect()
	{
		ConnectInBackground(IPAddress.Loopback, GameServer.instance.sv.Port);
	}

	public void ConnectInBackground(IPAddress ip, ushort port, Action<string> callback = null)
	{
		Debug.Log("Connecting to " + ip + ":" + port);
		cl.Connect(ip, port, cl.IPVersion, (e) =>
		{
			// The callback is invoked only on a failure that has a non-empty message; a successful
			// connect never calls it.
			if (callback != null && e != null && !string.IsNullOrEmpty(e.Message))
			{
				callback(e.Message);
			}
		});
	}

	public bool IsConnected()
	{
		return cl.ConnectionState == ConnectionState.Connected;
	}

	public void Disconnect()
	{
		cl.Disconnect();
	}

	public void Send(Net.Events tag, byte[] data, Net.SendFlags flags)
	{
		if (!IsConnected())
		{
			Debug.LogWarning("Send: Client not connected");
			return;
		}

		// Only unreliable sends pass through lag simulation, so reliable messages are never
		// delayed or dropped.
		if (LagSimulate.IsSimulating() && (flags & Net.SendFlags.Reliable) == 0)
		{
			// The payload is copied before the delay, so later changes to the caller's buffer do
			// not change what is sent.
			Timing.RunCoroutine(LaggySend(tag, data == null ? null : data.ToArray(), flags));
			return;
		}

		_Send(tag, data, flags);
	}

	private void _Send(Net.Events tag, byte[] data, Net.SendFlags flags)
	{
		using (DarkRiftWriter writer = DarkRiftWriter.Create())
		{
			if (data != null)
				writer.Write(data);

			using (Message message = data != null ? Message.Create((ushort)tag, writer) : Message.CreateEmpty((ushort)tag))
			{
				// Bit 0x01 of the flags selects reliable delivery and all other bits are ignored
				// here.
				int f = (int)flags & 0x01;

				if (!Net.IsLocalhost)
				{
					cl.SendMessage(message, f != 0 ? SendMode.Reliable : SendMode.Unreliable);
					stats.sentBytes += message.DataLength;
					stats.sentPackets += 1;
				}
				else
				{
					// Simulate server if it's a local host
					using (DarkRiftReader reader = message.GetReader())
					{
						// An empty message reaches the server handler with null data, the same as
						// it does over the network.
						GameServer.instance.Messaged.Invoke(tag, reader.Length > 0 ? reader.ReadBytes() : null, cl.Client.ID);
					}
				}
			}
		}
	}

	IEnumerator<float> LaggySend(Net.Events tag, byte[] data, Net.SendFlags flags)
	{
		// A simulated drop ends the coroutine without sending; otherwise the send waits for a
		// random ping.
		if (LagSimulate.Drop())
			yield break;

		yield return Timing.WaitForSeconds(LagSimulate.GetRandomPing());
		_Send(tag, data, flags);
	}

	void OnDisconnectedFromServer(object sender, DisconnectedEventArgs e)
	{
		Net.Log("OnDisconnectedFromServer  requested " + e.LocalDisconnect + " e: " + e.Error);
		this.DisconnectedFromServer.Invoke(e.Exception);
	}

	void OnMessageFromServer(object sender, MessageReceivedEventArgs e)
	{
		using (Message message = e.GetMessage())
		{
			using (DarkRiftReader reader = message.GetReader())
			{
				// Payload-less messages are passed on as null rather than as an empty array.
				this.Messaged.Invoke((Net.Events)e.Tag, reader.Length > 0 ? reader.ReadBytes() : null);
				stats.recdBytes += message.DataLength;
				stats.recdPackets += 1;
			}
		}
	}
}
