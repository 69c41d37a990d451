/*
 * Gathers the network state of registered objects into one bit-packed message at most once per
 * fixed timestep and sends it. The server sends to each human player whose level is loaded, and a
 * client sends to the server. Each message starts with a ushort sequence counter, followed by
 * records that each begin with an event code byte. Object records carry a ushort id followed by
 * that object's own data, and other codes go to OnPump listeners. objs maps network ids to objects
 * and is kept current through aggregator events and scene loads. On the server, accepting a client
 * message immediately triggers a new outgoing state.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using MEC;
using UnityEngine.SceneManagement;
using DarkRift;
using ZionBandwidthOptimizer.BitPacking;
using ZionBandwidthOptimizer.Compression;

public class Pump : MonoBehaviour
{	
	public enum Events : byte {
		Reserved,
		Object,
		Construct_Body,
		Construct_Part,
		Construct_Constraint,
		Construct_Island,
		Construct_IslandUpdate,
		Construct_RemoveConstraint,
		Construct_AttachPart,
		Construct_SendDistances,
		Count,
	}
	/// <summary>
	/// This is assigned only when exactly one Pump exists at Awake.
	/// </summary>
	public static Pump instance;
	/// <summary>
	/// This is the shared read buffer that every incoming message is unpacked into.
	/// </summary>
	public static BitPacker temp;
	public static BitPacker temp2;
	[NonSerialized]
	public BitPacker state;
	float lastUpdateTime;
	ushort stateCounter;
	/// <summary>
	/// Holds the last accepted counter per sender; the server's messages are stored under key
	/// 65535.
	/// </summary>
	Dictionary<ushort, ushort> stateCounters = new Dictionary<ushort, ushort>();
	[NonSerialized]
	public PumpEvent OnPump;
	public Dictionary<int, PumpObject> objs;
	public AnimationCurve timeUpdateCurve;

    void Awake()
    {
		if (FindObjectsOfType<Pump>().Length == 1) {
			instance = this;
		}
		objs = new Dictionary<int, PumpObject>();
		state = MakePacker();
		temp = MakePacker();
		temp2 = MakePacker();
		OnPump = new PumpEvent();
		SceneManager.sceneLoaded += OnSceneLoaded;
		GameClient.instance.Messaged.AddListener(OnMessageFromServer);
		GameServer.instance.Messaged.AddListener(OnMessageFromClient);
    }

    void Start()
    {
        EventAggregator.AddListener(EventAggregator.Events.RegisterPacker, OnAssignedNetworkId);
        EventAggregator.AddListener(EventAggregator.Events.StandardObjectDestroyed, OnDestroyGameObject);
        EventAggregator.AddListener(EventAggregator.Events.OnGlobalPlayerAdded, OnLevelLoaded);
    }

    void OnDestroy()
    {
		EventAggregator.RemoveListener(EventAggregator.Events.RegisterPacker, OnAssignedNetworkId);
      EventAggregator.RemoveListener(EventAggregator.Events.StandardObjectDestroyed, OnDestroyGameObject);
      EventAggregator.RemoveListener(EventAggregator.Events.OnGlobalPlayerAdded, OnLevelLoaded);

		SceneManager.sceneLoaded -= OnSceneLoaded;
		if (GameClient.instance != null) {
			GameClient.instance.Messaged.RemoveListener(OnMessageFromServer);
		}
		if (GameServer.instance != null) {
			GameServer.instance.Messaged.RemoveListener(OnMessageFromClient);
		}
		if (instance == this) {
			instance = null;
		}
    }

    void Update()
    {
		// lastUpdateTime changes only when a message is actually sent, so after a pass with
		// nothing to send this check passes again on the next frame.
		if (Time.realtimeSinceStartup - lastUpdateTime < Time.fixedDeltaTime) {
			return;
		}
		UpdateState();
	}

	void UpdateState()
	{
		if (Net.IsLocalhost) {
			return;
		}
		// A buffer left unsent by the previous pass still holds its counter, so the counter is
		// written only into an empty buffer.
		if (state.PackedBytes == 0) {
			state.WriteUShort(stateCounter);
			stateCounter ++;
		}
		foreach (KeyValuePair<int, PumpObject> entry in objs) {
			PumpObject pumpObject = entry.Value;
			// Skips disabled or dead objects and those created less than 0.15 s ago.
			if (pumpObject.net.enabled && !pumpObject.IsDead() && Time.time - pumpObject.timeSinceCreated > 0.15f) {
				int writebyteindex = 0, writebitindex = 0;
				state.SaveWritePos(ref writebyteindex, ref writebitindex);
				state.WriteByte((byte)Events.Object);
				state.WriteInt(pumpObject.net.Id, state.ints["ushort"]);
				// If the object writes nothing, the write position is restored, which erases the
				// code byte and id just written.
				if (!pumpObject.SendPumps(state)) {
					state.LoadWritePos(writebyteindex, writebitindex);
				}
			}
		}
		SendState();
	}

	void SendState()
	{
		// A buffer of at most two bytes is treated as holding no records and is kept for the next
		// pass.
		if (state.PackedBytes <= 2) {
			return;
		}
		byte[] statebytes = state.Pack();
		if (Net.IsServer) {
			foreach (Player player in Players.instance.players) {
				// Bots and players still loading the level are skipped.
				if (player.levelLoaded && !player.IsBot()) {
					GameServer.instance.Send(Net.Events.Pump_State, statebytes, player.id, Net.SendFlags.None);
				}
			}
		}
		if (Net.IsClient) {
			GameClient.instance.Send(Net.Events.Pump_State, statebytes, Net.SendFlags.None);
		}
		state.Clear();
		lastUpdateTime = Time.realtimeSinceStartup;
	}

	public void Clear()
	{
		objs.Clear();
	}

	void OnAssignedNetworkId(IGameEvent ev)
	{
		// Unity's overloaded null check catches events that arrive after this component was
		// destroyed.
		if (this == null) {
			return;
		}
		PumpObject obj = ev.Sender.GetComponent<PumpObject>();
		if (obj) {
			// On a duplicate id, the first registered object is kept.
			if (objs.ContainsKey(obj.net.Id)) {
				Debug.LogWarning("Pump object id already added "+obj.net.Id);
				return;
			}
			objs.Add(obj.net.Id, obj);
		}
	}

	void OnDestroyGameObject(IGameEvent ev)
	{
		if (this == null) {
			return;
		}
		PumpObject obj = ev.Sender.GetComponent<PumpObject>();
		if (obj) {
			objs.Remove(obj.net.Id);
		}
	}

	void OnSceneLoaded(Scene scene, LoadSceneMode mode)
	{
		// Additive loads keep the registry, while single-mode loads empty it.
		if (mode == LoadSceneMode.Additive) {
			return;
		}
		objs.Clear();
	}

	void OnLevelLoaded(IGameEvent e)
	{
		if (this == null) {
			return;
		}
		// An event with no player triggers a scan of the scene that registers every PumpObject not
		// yet known by id.
		if (((GlobalPlayerEvent)e).Player == null) {
			foreach (PumpObject obj in FindObjectsOfType<PumpObject>()) {
				if (!objs.ContainsKey(obj.net.Id)) {
					objs.Add(obj.net.Id, obj.gameObject.GetComponent<PumpObject>());
				}
			}
		}
	}

	bool ProcessState(byte[] data, ushort senderId)
	{
		temp.Unpack(data, data.Length);
		ushort recdStateCounter = temp.ReadUShort();
		if (!stateCounters.ContainsKey(senderId)) {
			stateCounters.Add(senderId, recdStateCounter);
		} else {
			uint prevStateCounter = stateCounters[senderId];
			// This accepts only a larger counter, except across wraparound. For example, previous
			// 65530 and received 3 is accepted, while previous 100 and received 100 is dropped.
			// The first message from a sender is always accepted.
			if (recdStateCounter <= prevStateCounter && !(recdStateCounter < 10 && prevStateCounter > 65525)) {
				Debug.LogWarning("Pump duplicate or wrong order. Dropping. state "+recdStateCounter+" / prevstate "+prevStateCounter);
				return false;
			}
			stateCounters[senderId] = recdStateCounter;
		}
		byte code;
		byte lastCode = 255;
		PumpObject lastObject = null;
		ushort lastObjectId = ushort.MaxValue;
		// Reads records until the packer is finished, so every reader, including OnPump listeners,
		// must consume exactly what its writer wrote.
		do {
			code = temp.ReadByte();
			if (code == (byte)Events.Object) {
				lastCode = code;
				ushort id = (ushort)temp.ReadInt(temp.ints["ushort"]);
				PumpObject obj;
				if (objs.TryGetValue(id, out obj)) {
					lastObjectId = id;
					lastObject = obj;
					if (!obj.ReceivePumps(temp)) {
						return false;
					}
				} else {
					Debug.LogWarning("Pump object not (yet? or map change?) found. Id "+id+" lv? "+GamesCycle.ChangingLevel+" statecount "+recdStateCounter);
					// An unknown id stops reading the rest of the message but still counts as
					// success, so the server still answers.
					return true;
				}
			} else if (code != (byte)Events.Reserved && code < (byte)Events.Count) {
				lastCode = code;
				OnPump.Invoke((Events)code, temp);
			} else {
				Debug.LogWarning("ProcessState: wrong ending. Last correct code "+ lastCode);
				Debug.Log("ProcessState: recdStateCount "+recdStateCounter);
				Debug.Log("ProcessState: Last correct id "+ lastObjectId +" obj "+ (lastObject? lastObject.gameObject.name : "nil"));
				Debug.Log("ProcessState: ReadPos: "+ temp.ReadPos +" bytes "+ temp.OriginalBytes +" packed "+ temp.PackedBytes +" length "+ data.Length);
				if (lastObject) {
					foreach (PumpObject obj in lastObject.pumpObjects) {
						obj.DebugLog();
					}
				}
				// A Reserved code or a code at or above Count logs the read state and rejects the
				// message.
				return false;
			}
		} while (!temp.IsFinished);
		return true;
	}

	void OnMessageFromClient(Net.Events eventCode, byte[] data, ushort senderId)
	{
		if (GamesCycle.ChangingLevel) {
			return;
		}
		if (eventCode == Net.Events.Pump_State) {
			if (ProcessState(data, senderId)) {
				// After a client state is accepted, the server builds and sends its own state
				// straight away, outside the Update throttle.
				UpdateState();
			}
		} else if (eventCode == Net.Events.Greet) {
			bool othersConnected = false;
			foreach (Player player in Players.instance.players) {
				if (player.id != senderId && !player.IsBot()) {
					othersConnected = true;
				}
			}
			if (!othersConnected) {
				// If no other human player is connected, the outgoing counter restarts at zero.
				// All per-sender counters are cleared either way, so restarted senders are not
				// dropped as out of order.
				stateCounter = 0;
			}
			stateCounters.Clear();
		}
	}

	void OnMessageFromServer(Net.Events eventCode, byte[] data)
	{
		if (GamesCycle.ChangingLevel) {
			return;
		}
		if (eventCode == Net.Events.Pump_State) {
			ProcessState(data, 65535);
		}
	}

	public static BitPacker MakePacker()
	{
		// Writers and readers look compressors up by these names, so both ends rely on every
		// packer coming from this method. For example, "aim" covers ±2000 in 0.1 steps.
		BitPacker bits = new BitPacker(8, 128, 2, 1);
		bits.ints.Add("id", new ZionBandwidthOptimizer.Compression.CompressorInt(0, 1023));
		bits.ints.Add("byte", new ZionBandwidthOptimizer.Compression.CompressorInt(-128, 127));
		bits.ints.Add("ushort", new ZionBandwidthOptimizer.Compression.CompressorInt(0, ushort.MaxValue));
		bits.ints.Add("short", new ZionBandwidthOptimizer.Compression.CompressorInt(-32768, 32767));
		bits.floats.Add("pos", new ZionBandwidthOptimizer.Compression.CompressorFloat(-10000, 10000, 0.01f));
		bits.floats.Add("vel", new ZionBandwidthOptimizer.Compression.CompressorFloat(-1000, 1000, 0.01f));
		bits.floats.Add("dist", new ZionBandwidthOptimizer.Compression.CompressorFloat(0, 10000, 0.01f));
		bits.floats.Add("coef", new ZionBandwidthOptimizer.Compression.CompressorFloat(-10, 10, 0.01f));
		bits.floats.Add("rot", new ZionBandwidthOptimizer.Compression.CompressorFloat(-180, 180, 0.01f));
		bits.floats.Add("angvel", new ZionBandwidthOptimizer.Compression.CompressorFloat(-15000, 15000, 0.01f));
		bits.floats.Add("aim", new ZionBandwidthOptimizer.Compression.CompressorFloat(-2000, 2000, 0.1f));
		return bits;
	}

	public static bool PackObject(object o, BitPacker bits)
	{
		// Dispatches on the exact runtime type, so o must not be null. Floats and vector
		// components use the "pos" compressor, and enums are written as int.
		if (o.GetType() == typeof(int)) {
			bits.WriteInt((int)o);
		} else if (o.GetType() == typeof(uint)) {
			bits.WriteUInt((uint)o);
		} else if (o.GetType() == typeof(short)) {
			bits.WriteShort((short)o);
		} else if (o.GetType() == typeof(ushort)) {
			bits.WriteUShort((ushort)o);
		} else if (o.GetType() == typeof(byte)) {
			bits.WriteByte((byte)o);
		} else if (o.GetType() == typeof(float)) {
			bits.WriteShortFloat((float)o);
		} else if (o.GetType() == typeof(bool)) {
			bits.WriteBool((bool)o);
		} else if (o.GetType() == typeof(string)) {
			bits.WriteStringASCII(o as string);
		} else if (o.GetType() == typeof(Vector2)) {
			Vector2 vec2 = (Vector2)o;
			bits.WriteShortFloat(vec2.x);
			bits.WriteShortFloat(vec2.y);
		} else if (o.GetType() == typeof(Vector3)) {
			Vector3 vec3 = (Vector3)o;
			bits.WriteShortFloat(vec3.x);
			bits.WriteShortFloat(vec3.y);
			bits.WriteShortFloat(vec3.z);
		} else if (o.GetType().IsEnum) {
			bits.WriteInt((int)o);
		} else {
			Debug.LogError("PackObject: type not found "+o+":"+o.GetType());
			return false;
		}
		return true;
	}

	public static object UnpackObject(Type type, BitPacker bits)
	{
		// Values must be read with the same type sequence they were packed with. This returns null
		// after logging for any type PackObject would also reject.
		if (type == typeof(int)) {
			return bits.ReadInt();
		} else if (type == typeof(uint)) {
			return bits.ReadUInt();
		} else if (type == typeof(short)) {
			return bits.ReadShort();
		} else if (type == typeof(ushort)) {
			return bits.ReadUShort();
		} else if (type == typeof(byte)) {
			return bits.ReadByte();
		} else if (type == typeof(float)) {
			return bits.ReadShortFloat();
		} else if (type == typeof(bool)) {
			return bits.ReadBool();
		} else if (type == typeof(string)) {
			return bits.ReadStringASCII();
		} else if (type == typeof(Vector2)) {
			return new Vector2(bits.ReadShortFloat(), bits.ReadShortFloat());
		} else if (type == typeof(Vector3)) {
			return new Vector3(bits.ReadShortFloat(), bits.ReadShortFloat(), bits.ReadShortFloat());
		} else if (type.IsEnum) {
			return Enum.ToObject(type, bits.ReadInt());
		}
		Debug.LogError("UnpackObject: type not found "+type);
		return null;
	}
}

public static class PumpExtensions
{
	public static void WriteUShort(this BitPacker cd, ushort id)
	{
		cd.WriteInt(id, cd.ints["ushort"]);
	}

	public static ushort ReadUShort(this BitPacker cd)
	{
		return (ushort)cd.ReadInt(cd.ints["ushort"]);
	}

	public static void WriteShort(this BitPacker cd, short id)
	{
		cd.WriteInt(id, cd.ints["short"]);
	}

	public static short ReadShort(this BitPacker cd)
	{
		return (short)cd.ReadInt(cd.ints["short"]);
	}

	/// <summary>
	/// Despite the name, the "pos" range of ±10000 at 0.01 steps is used.
	/// </summary>
	public static void WriteShortFloat(this BitPacker cd, float f)
	{
		cd.WriteFloat(ref f, cd.floats["pos"]);
	}

	public static float ReadShortFloat(this BitPacker cd)
	{
		return cd.ReadFloat(cd.floats["pos"]);
	}

	public static void WriteBytesWithSize(this BitPacker cd, byte[] bytes)
	{
		// Null and empty arrays are both written as length 0, and ReadBytesWithSize returns null
		// for length 0.
		if (bytes == null || bytes.Length == 0) {
			cd.WriteUShort(0);
			return;
		}
		cd.WriteUShort((ushort)bytes.Length);
		cd.WriteBytes(bytes, 0);
	}

	public static byte[] ReadBytesWithSize(this BitPacker cd)
	{
		ushort length = cd.ReadUShort();
		if (length > 0) {
			return cd.ReadBytes(0, length);
		}
		return null;
	}
}
