/*
 * Keeps named values on an object and mirrors them between server and clients. Each instance
 * registers in a static table under its Id. Setting a value it owns marks the object dirty, and
 * the next FixedUpdate packs every value and sends it, from the server to each player or from a
 * client to the server. Receivers find the object by the leading id and apply only the values they
 * don't own, and the server re-sends what it accepts from a client.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using ZionBandwidthOptimizer.BitPacking;

// Contains custom properties that syncs over the network
public class SyncedProperties : MonoBehaviour
{
    public Player.Type type;

    private Dictionary<string, Property> props = new Dictionary<string, Property>();

    private bool needsServerSync;
    private bool needsClientSync;

    /// <summary>
    /// ushort.MaxValue means no id has been assigned and the instance is not in the static table.
    /// </summary>
    private ushort id = ushort.MaxValue;
    public bool ready;
    public ushort Id
    {
        get
        {
            return id;
        }
        set
        {
            // Moves the table entry: the old id is dropped before the new one is added, and
            // Dictionary.Add throws if another instance already holds the new id.
            if (id != ushort.MaxValue)
            {
                all.Remove(id);
            }
            id = value;
            if (id != ushort.MaxValue)
            {
                all.Add(id, this);
            }
        }
    }

    public object this[string name] {
        get
        {
            return Get(name);
        }
        set
        {
            Set(name, value);
        }
    }

    public bool Exists(string name)
    {
        return props.ContainsKey(name);
    }

    private void Awake()
    {
        GameServer.instance.Messaged.AddListener(OnMessageFromClient);
        GameClient.instance.Messaged.AddListener(OnMessageFromServer);
    }

    private void OnDestroy()
    {
        GameServer.instance.Messaged.RemoveListener(OnMessageFromClient);
        GameClient.instance.Messaged.RemoveListener(OnMessageFromServer);
        if (id != ushort.MaxValue)
        {
            all.Remove(Id);
        }
    }

    private void FixedUpdate()
    {
        // Nothing is sent while a level is changing, before ready is set, or on localhost, where
        // every property counts as owned.
        if (GamesCycle.ChangingLevel || !ready || Net.IsLocalhost) return;

        if (needsServerSync && Net.IsServer)
        {
            Master_SyncProps();
        }
        if (needsClientSync && Net.IsClient)
        {
            Client_SyncProps();
        }
    }

    public void Create(string name, object value, ushort ownerId = ushort.MaxValue)
    {
        Property p = new Property()
        {
            value = value,
            ownerId = ownerId,
            name = name
        };
        // Dictionary.Add throws on a repeated name. Pack writes values without names or a count,
        // so both sides must create the same names with the same value types for Unpack to stay
        // aligned.
        props.Add(name, p);
    }

    private void Set(string name, object value)
    {
        // A name that was never created throws KeyNotFoundException here; writes to properties
        // this side doesn't own are silently ignored.
        Property p = props[name];
        if (p != null)
        {
            if (!IsMine(p)) return; // Don't set other properties than mine!

            Set(p, value);
        }
    }

    private void Set(Property p, object value)
    {
        // The new value must have the stored value's runtime type, except that any enum value is
        // accepted, for example an enum where an int was created.
        if (value.GetType() != p.value.GetType() && !value.GetType().IsEnum)
        {
            Debug.LogError("Can't set a different type for property " + value.GetType() + " is " + p.value.GetType());
            return;
        }
        if (!p.value.Equals(value)) // Only run if the value is different
        {
            p.value = value;
            // Before ready, the value changes locally with no sync and no event. Once ready, the
            // server flags every change for a broadcast, while a client flags only properties it
            // owns, so values received from the server are not echoed back.
            if (ready)
            {
                if (Net.IsServer)
                {
                    needsServerSync = true;
                }
                else if (Net.IsClient && IsMine(p))
                {
                    needsClientSync = true;
                }
                EventAggregator.Publish(EventAggregator.Events.GlobalPropertyChangeEvent, new GlobalPropertiesEvent(gameObject, this, p.name, value));
            }
        }
    }

    public object Get(string name)
    {
        return props[name].value;
    }

    private bool IsMine(Property p)
    {
        // On the server, ids of 50000 and up count as owned, which includes Create's default of
        // 65535; on a client, only ownerId equal to the local player's id counts, e.g. ownerId 3
        // for player 3.
        if (Net.IsLocalhost) return true;

        if (Net.IsServer)
        {
            return p.ownerId >= 50000;
        }
        else if (Net.IsClient)
        {
            Player plr = Players.instance.GetLocalPlayer();
            if (plr == null) return false;

            return plr.id == p.ownerId;
        }
        return false;
    }

    public void Pack(BitPacker packer)
    {
        foreach (KeyValuePair<string, Property> p in props)
        {
            Pump.PackObject(p.Value.value, packer);
        }
    }

    /// <summary>From a client, only the properties that sender owns are taken; from the server (Net.All), all.</summary>
    public void Unpack(BitPacker packer, ushort senderId = Net.All)
    {
        foreach (KeyValuePair<string, Property> p in props)
        {
            // Every value is read even when it is skipped, so the read position stays in step with
            // the packed data.
            object unpacked = Pump.UnpackObject(p.Value.value.GetType(), packer);
            if ((senderId == Net.All || p.Value.ownerId == senderId) && !IsMine(p.Value))
            { 
                Set(p.Value, unpacked);
            }
        }
    }

    public void Master_SyncProps(ushort syncToPlayerID = ushort.MaxValue)
    {
        Pump.temp.Clear();
        // The ushort id is written as an int, matching the ReadInt in Receive_Sync.
        Pump.temp.WriteInt(Id);
        Pack(Pump.temp);
        byte[] d = Pump.temp.Pack();
        if (syncToPlayerID == ushort.MaxValue)
        {
            // Send to everyone (including server client)
            foreach (Player plr in Players.instance.players)
            {
                GameServer.instance.Send(Net.Events.PlayerProperty, d, plr.id, Net.SendFlags.Reliable);
            }
        }    
        else
        {
            GameServer.instance.Send(Net.Events.PlayerProperty, d, syncToPlayerID, Net.SendFlags.Reliable);
        }
        Net.Log("Master_Sync: Net.Events.PlayerProperty to " + syncToPlayerID);
        // A send to one player leaves the pending broadcast flag set: Master_SyncProps(7) reaches
        // only player 7, and the next FixedUpdate still broadcasts any pending change.
        if (syncToPlayerID == ushort.MaxValue)
        {
            needsServerSync = false;
        }
    }

    void Client_SyncProps()
    {
        Pump.temp.Clear();
        Pump.temp.WriteInt(Id);
        Pack(Pump.temp);
        GameClient.instance.Send(Net.Events.PlayerProperty, Pump.temp.Pack(), Net.SendFlags.Reliable);
        Net.Log("Client_Sync: Net.Events.PlayerProperty");
        needsClientSync = false;
    }

    /// <summary>
    /// Reads the object id, then hands the rest of the buffer to that object's Unpack along with
    /// the sender id; it logs and returns false when no instance holds that id.
    /// </summary>
    public static bool Receive_Sync(byte[] data, ushort senderId = Net.All)
    {
        Pump.temp.Unpack(data, data.Length);
        int objectId = Pump.temp.ReadInt();
        if (SyncedProperties.all.TryGetValue(objectId, out SyncedProperties sp))
        {
            sp.Unpack(Pump.temp, senderId);
            return true;
        } else
        {
            Debug.LogError("Synced properties not found id " + objectId);
            return false;
        }
    }

    void OnMessageFromServer(Net.Events eventCode, byte[] data)
    {
        switch (eventCode)
        {
            case Net.Events.PlayerProperty:
                {
                    Pump.temp.Unpack(data, data.Length);
                    Receive_Sync(data);
                }
                break;
        }
    }

    void OnMessageFromClient(Net.Events eventCode, byte[] data, ushort senderId)
    {
        switch (eventCode)
        {
            case Net.Events.PlayerProperty:
                {
                    Pump.temp.Unpack(data, data.Length);
                    Receive_Sync(data, senderId);
                }
                break;
        }
    }

    /// <summary>
    /// Instances by Id, shared across all of them; Receive_Sync uses it to route incoming messages.
    /// </summary>
    static Dictionary<int, SyncedProperties> all = new Dictionary<int, SyncedProperties>();

    public class Property
    {
        public object value;
        public ushort ownerId;
        public string name;
    }

}

// Event from message bus
public class GlobalPropertiesEvent : BaseGameEvent
{
    public SyncedProperties Props { get; private set; }
    public string Property { get; private set; }
    public object Value { get; private set; }

    public GlobalPropertiesEvent(GameObject sender, SyncedProperties props, string property, object value) : base(sender)
    {
        this.Props = props;
        this.Property = property;
        this.Value = value;
    }

    private GlobalPropertiesEvent() : base() { }


}
