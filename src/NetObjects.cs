/*
 * Gives GameObjects a network id and a pair of UnityEvents through which components write and read
 * their spawn data. A static dictionary maps each registered id to its object. Ids come from a
 * process-wide counter and are registered when assigned, then removed when the object is
 * destroyed. Spawn data can be handed in before Start through startCreateData and is applied once
 * in Start.
 */
using System.Collections.Generic;
using ZionBandwidthOptimizer.BitPacking;
using System;
using UnityEngine;
using UnityEngine.Events;
using ByteBuffer = System.Collections.Generic.List<byte>;

[System.Serializable]
public class NetworkObjectEvent : UnityEvent<BitPacker> { }

public class NetworkObject : MonoBehaviour {
    [System.NonSerialized]
    public NetworkObjectEvent OnWriteData = new NetworkObjectEvent();
    [System.NonSerialized]
    public NetworkObjectEvent OnReadData = new NetworkObjectEvent();
    [System.NonSerialized]
    public Dictionary<ushort, CachedMethod> cachedRPCs = new Dictionary<ushort, CachedMethod>();
    public const ushort INVALID_ID = 0;   // ids start at 1; 0 is no object
    /// <summary>
    /// Static, so it is shared by every NetworkObject and survives scene changes until entries are
    /// removed in OnDestroy.
    /// </summary>
    public static Dictionary<ushort, NetworkObject> objs = new Dictionary<ushort, NetworkObject>();
    private static ushort _id_counter = 0;
    private ushort id;
    [ReadOnly]
    public ushort debug_id;
    public ushort Id {
        get {
            return id;
        }
        // A duplicate id is refused with a warning, and the current id stays as it was. Assigning
        // INVALID_ID stores 0 without registering or publishing.
        set {
            if (objs.ContainsKey(value)) {
                Debug.LogWarning("NetworkObject: cannot assign id - already assigned " + value);
                return;
            }
            id = debug_id = value;
            if (id != INVALID_ID) {
                objs.Add(id, this);
                // Other code learns through RegisterPacker that this object now has a usable id.
                EventAggregator.Publish(EventAggregator.Events.RegisterPacker, new BaseGameEvent(gameObject));
            }
        }
    }
    private BitPacker writeData;
    private BitPacker readData;
    [System.NonSerialized]
    public byte[] startCreateData;
    private void Awake() {
        writeData = Pump.MakePacker();
    }
    /// <summary>
    /// Data set by the spawner between Awake and Start is applied once and then dropped, so a later
    /// Start-like call cannot replay it.
    /// </summary>
    private void Start() {
        if (startCreateData != null) {
            ReadCreateData(startCreateData);
            startCreateData = null;
        }
    }
    private void OnDestroy() {
        if (id != INVALID_ID) {
            objs.Remove(id);
        }
    }
    /// <summary>
    /// A fresh packer is created for each call; after the bytes are loaded, Clear is called before
    /// the packer goes to the read listeners.
    /// </summary>
    public void ReadCreateData(byte[] data) {
        readData = Pump.MakePacker();
        readData.WriteBytes(data, 0);
        readData.Clear();
        OnReadData.Invoke(readData);
    }
    /// <summary>
    /// Reuses the one packer made in Awake, clearing it first so data from earlier calls does not
    /// carry over.
    /// </summary>
    public byte[] WriteCreateData() {
        writeData.Clear();
        OnWriteData.Invoke(writeData);
        return writeData.Pack();
    }
    public static byte[] GetCreateData(GameObject go) {
        return GetCreateData(go.GetComponent<NetworkObject>());
    }
    public static byte[] GetCreateData(NetworkObject net) {
        if (net) {
            return net.WriteCreateData();
        }
        return null;
    }
    /// <summary>
    /// Pre-increments, so the first id is 1 and INVALID_ID is never produced at first. Being a
    /// ushort, the counter wraps to 0 after 65535.
    /// </summary>
    public static ushort GetNewId() {
        _id_counter++;
        return _id_counter;
    }
    public static GameObject GetGameObjectFromId(ushort id) {
        var net = GetNetworkObjectFromId(id);
        if (net == null) {
            return null;
        }
        return net.gameObject;
    }
    public static NetworkObject GetNetworkObjectFromId(ushort id) {
        // Id 0 short-circuits to null, and an unknown id leaves net at its default null.
        if(id == INVALID_ID) {
            return null;
        }
        NetworkObject net;
        objs.TryGetValue(id, out net);
        return net;
    }
    /// <summary>
    /// Does nothing when the component's GameObject has no NetworkObject. Write and read are added
    /// together, so each component's pair sits at the same position in both events' listener lists.
    /// </summary>
    public static void AssignEvents(Component component, UnityAction<BitPacker> write, UnityAction<BitPacker> read) {
        var net = component.transform.GetComponent<NetworkObject>();
        if (net == null) {
            return;
        }
        if (net.OnWriteData == null || net.OnReadData == null) {
            return;
        }
        net.OnWriteData.AddListener(write);
        net.OnReadData.AddListener(read);
    }
}
