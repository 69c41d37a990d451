/*
 * Keeps a construct's parts, constraints, bodies and islands in step between server and clients.
 * On the server, the Master_ methods write an event byte and its payload into the pump's shared
 * state. FixedUpdate pushes island updates whenever ConstructSerialization judges them due.
 * Master_SyncAll sends one player a full snapshot as a single reliable message. On clients,
 * OnPumpEvent reads each pump event back in the same field order it was written, and
 * OnMessageFromServer rebuilds the whole construct from a snapshot, so any change to a write
 * sequence needs the matching read change.
 */
using UnityEngine;
using ZionBandwidthOptimizer.BitPacking;
using ZionBandwidthOptimizer.Compression;

public class ConstructSync : MonoBehaviour
{
    /// <summary>
    /// The ConstructManager on the same GameObject; every send serializes from it and every receive
    /// applies to it.
    /// </summary>
    ConstructManager construct;
    /// <summary>
    /// Set in Start rather than Awake; OnDestroy and the island senders check it because it is
    /// still null until Start runs.
    /// </summary>
    Pump pump;

    /// <summary>
    /// The value islandUpdateSim starts at and returns to after any island is sent.
    /// </summary>
    readonly float islandUpdateSimilarity = 0.8f;
    /// <summary>
    /// Time of the last FixedUpdate pass that sent an island update. It only changes when something
    /// is sent, so while nothing is due the 0.05 s gate stays open and every fixed step rechecks.
    /// </summary>
    float lastIslandUpdateTime;
    /// <summary>
    /// Current threshold handed to ShouldSendIslandUpdate; it decays while passes send nothing.
    /// </summary>
    float islandUpdateSim;

    void Awake()
    {
        construct = GetComponent<ConstructManager>();
        islandUpdateSim = islandUpdateSimilarity;

        (GameClient.instance as GameClient).Messaged.AddListener(OnMessageFromServer);
    }

    void Start()
    {
        pump = Pump.instance;
        pump.OnPump.AddListener(OnPumpEvent);
    }

    void OnDestroy()
    {
        // pump is still null if the object is destroyed before Start ran.
        if (pump)
            pump.OnPump.RemoveListener(OnPumpEvent);

        (GameClient.instance as GameClient).Messaged.RemoveListener(OnMessageFromServer);
    }

    /// <summary>
    /// Server only, and only once more than 0.05 s have passed since the last pass that sent
    /// something.
    /// </summary>
    void FixedUpdate()
    {
        if (!Net.IsServer)
            return;
        
        if (Time.time - lastIslandUpdateTime > 0.05f)
        {
            // Becomes true once any island is sent in this pass, which resets both the timer and
            // the threshold.
            bool allSynced = false;

            foreach (var island in construct.islands)
            {
                if (ConstructSerialization.ShouldSendIslandUpdate(island, islandUpdateSim))
                {
                    allSynced = true;
                    Master_SendIslandUpdate(island);
                }
            }

            // Example: while no island is sent, the threshold falls by 2% per fixed step, 0.8,
            // 0.784, 0.768 and so on. After about 103 steps it drops just under 0.1, and the decay
            // stops there.
            if (allSynced)
            {
                lastIslandUpdateTime = Time.time;
                islandUpdateSim = islandUpdateSimilarity;
            }
            else if (islandUpdateSim > 0.1f)
                islandUpdateSim *= 0.98f; // Make islands sent more and more detailed over time if they are not in sync
        }
    }

    #region Send_Packets

    /// <summary>
    /// Full snapshot for one player: the part count, each part, the constraint count, then each
    /// constraint immediately followed by its body's init data (constraint refId, prefab, invert).
    /// OnMessageFromServer reads exactly this layout. It is written into the shared Pump.temp
    /// packer, which is cleared first, discarding whatever it held.
    /// </summary>
    public void Master_SyncAll(ushort playerId)
    {
        if (!Net.IsServer)
            return;

        var pack = ConstructSerialization.Serialize(construct);
        Net.Log("*************** Master_SendAll parts " + pack.parts.Count + " cons " + pack.constraints.Count);

        var packer = Pump.temp;
        packer.Clear();
        packer.WriteInt(pack.parts.Count, packer.ints["id"]);

        for (int i = 0; i < pack.parts.Count; i++)
            ConstructSerialization.SendPart(pack.parts[i], packer);

        packer.WriteInt(pack.constraints.Count, packer.ints["id"]);

        for (int i = 0; i < pack.constraints.Count; i++)
        {
            var c = pack.constraints[i];
            ConstructSerialization.SendConstraint(pack.constraints[i], packer);
            ConstructSerialization.SendBody(construct, new ConstructBodyInit()
            {
                conId = c.refId,
                prefab = c.body.prefab,
                invert = c.body.invert
            }, packer);
        }

        (GameServer.instance as GameServer).Send(Net.Events.Construct_SyncAll, packer.Pack(), playerId, Net.SendFlags.Reliable);
        Net.Log("Master_SyncAll sent:" + packer.PackedBytes + "b " + packer.SavedBytes + " saved " + packer.SavedPercentage + "%");
    }

    /// <summary>
    /// Appends to pump.state; the event byte goes first so OnPumpEvent on clients can dispatch to
    /// the matching reader.
    /// </summary>
    public void Master_SendPart(Part p)
    {
        if (!Net.IsServer)
            return;
        
        pump.state.WriteByte((byte)Pump.Events.Construct_Part);
        ConstructSerialization.SendPart(p, pump.state);
    }

    public void Master_SendConstraint(Constraint c)
    {
        if (!Net.IsServer)
            return;
        
        pump.state.WriteByte((byte)Pump.Events.Construct_Constraint);
        ConstructSerialization.SendConstraint(c, pump.state);
    }

    public void Master_SendBody(ConstructBodyInit serial)
    {
        if (!Net.IsServer)
            return;

        pump.state.WriteByte((byte)Pump.Events.Construct_Body);
        ConstructSerialization.SendBody(construct, serial, pump.state);
    }

    /// <summary>
    /// This method and Master_SendIslandUpdate return quietly for a null island or a pump that is
    /// not set yet; the other senders do not check these.
    /// </summary>
    public void Master_SendIsland(Construct.Island island)
    {
        if (!Net.IsServer || island == null || pump == null)
            return;
        
        pump.state.WriteByte((byte)Pump.Events.Construct_Island);
        ConstructSerialization.SendIsland(island, pump.state);
    }

    public void Master_SendIslandUpdate(Construct.Island island)
    {
        if (!Net.IsServer || island == null || pump == null)
            return;
        
        pump.state.WriteByte((byte)Pump.Events.Construct_IslandUpdate);
        ConstructSerialization.SendIslandUpdate(island, pump.state);
    }

    /// <summary>
    /// Layout is constraint refId, destructEffect, poofOnDestruct. The client copies both flags
    /// onto the body before removing the constraint.
    /// </summary>
    public void Master_SendRemoveConstraint(Constraint con)
    {
        if (!Net.IsServer)
            return;

        pump.state.WriteByte((byte)Pump.Events.Construct_RemoveConstraint);
        pump.state.WriteInt(con.refId, pump.state.ints["id"]);
        pump.state.WriteBool(con.body.destructEffect);
        pump.state.WriteBool(con.body.poofOnDestruct);

        Debug.Log(" Master_RemoveConstraint " + con.refId);
    }

    public void Master_SendAttachToPart(ConstructAttachment attachment, Part part, float angle)
    {
        if (!Net.IsServer)
            return;

        // Clamped before being packed with the "rot" float setting; the client passes the unpacked
        // angle straight to AttachToPart.
        angle = Maths.ClampRotation(angle);

        pump.state.WriteByte((byte)Pump.Events.Construct_AttachPart);
        // The attachment is identified by its NetworkObject id and the part by its refId; the
        // receiver resolves both by those ids.
        pump.state.WriteInt(attachment.GetComponent<NetworkObject>().Id, pump.state.ints["ushort"]);
        pump.state.WriteInt(part.refId, pump.state.ints["id"]);
        pump.state.WriteFloat(ref angle, pump.state.floats["rot"]);

        Debug.Log(" Master_SendAttachToPart " + part.refId);
    }

    /// <summary>
    /// Writes the number of the part's constraints, then one refId and distance pair per
    /// constraint; the client applies each pair with SetDistance.
    /// </summary>
    public void Master_SendDistances(Part part)
    {
        if (!Net.IsServer)
            return;
        
        pump.state.WriteByte((byte)Pump.Events.Construct_SendDistances);
        pump.state.WriteInt(part.constraints.Count, pump.state.ints["id"]);

        for (int i = 0; i < part.constraints.Count; i++)
        {
            Constraint c = part.constraints[i];
            pump.state.WriteInt(c.refId, pump.state.ints["id"]);
            pump.state.WriteFloat(ref c.distance, pump.state.floats["dist"]);
        }

        Debug.Log(" Master_SendDistances " + part.refId);
    }
    
    #endregion

    #region Receive_Packets

    /// <summary>
    /// Client-side dispatcher for pump events. Each branch reads the payload the matching Master_
    /// method wrote after the event byte, in the same order and with the same ints or floats
    /// setting; a mismatch misreads everything after it.
    /// </summary>
    void OnPumpEvent(Pump.Events code, BitPacker packer)
    {
        if (!Net.IsClient)
            return;
        
        if (code == Pump.Events.Construct_Body)
        {
            var bodyJson = ConstructSerialization.RecieveBody(construct, packer);
            ConstructBody.Create(construct, bodyJson, true, null);
        }
        else if (code == Pump.Events.Construct_Part)
        {
            var p = ConstructSerialization.ReceivePart(construct, packer);
            p.Init(construct);
        }
        else if (code == Pump.Events.Construct_Constraint)
        {
            var c = ConstructSerialization.RecieveConstraint(construct, packer);
            c.Init(construct);
        }

        else if (code == Pump.Events.Construct_Island)
        {
            ConstructSerialization.RecieveIsland(construct, packer);
        }
        else if (code == Pump.Events.Construct_IslandUpdate)
        {
            ConstructSerialization.RecieveIslandUpdate(construct, packer, 0.02f);
        }

        else if (code == Pump.Events.Construct_RemoveConstraint)
        {
            ushort index = (ushort)packer.ReadInt(packer.ints["id"]);
            bool destructEffect = packer.ReadBool();
            bool poofOnDestruct = packer.ReadBool();
            Net.Log("* Construct_RemoveConstraint index " + index);

            // Lookup is by refId, not list position, so a constraint already gone locally gives
            // null.
            Constraint con = ConstructUtils.GetConstraint(construct.constraints, index);

            // When the constraint or its body is missing, the warning is only logged when this
            // process is not also the server.
            if (con != null && con.body != null)
            {
                con.body.destructEffect = destructEffect;
                con.body.poofOnDestruct = poofOnDestruct;
                construct.RemoveConstraint(con, null);
            }
            else if (!Net.IsServer)
            {
                Debug.LogWarning("Construct_RemoveConstraint: constraint already destroyed " + index);
            }
        }
        else if (code == Pump.Events.Construct_AttachPart)
        {
            ushort index = (ushort)packer.ReadInt(packer.ints["ushort"]);
            // Read as a short; GetPart treats a negative id as not found.
            short partIndex = (short)packer.ReadInt(packer.ints["id"]);
            float angle = packer.ReadFloat(packer.floats["rot"]);

            GameObject go = NetworkObject.GetGameObjectFromId(index);
            Net.Log("* Construct_AttachPart index " + index);

            if (go && go.GetComponent<ConstructAttachment>() != null)
            {
                Part part = ConstructUtils.GetPart(construct.parts, partIndex);

                if (part != null)
                {
                    go.GetComponent<ConstructAttachment>().AttachToPart(part, angle);
                }
                else
                    Debug.LogWarning("Construct_AttachPart: part not found " + partIndex);
            }
            else
                Debug.LogWarning("Construct_AttachPart: object not found " + index);
        }
        else if (code == Pump.Events.Construct_SendDistances)
        {
            int consCount = packer.ReadInt(packer.ints["id"]);
            Net.Log("* Construct_SendDistances consCount " + consCount);

            // An unknown refId only warns and the loop continues, so the remaining pairs are still
            // read in step.
            for (int i = 0; i < consCount; i++)
            {
                ushort conIndex = (ushort)packer.ReadInt(packer.ints["id"]);
                float dist = packer.ReadFloat(packer.floats["dist"]);
                Constraint c = ConstructUtils.GetConstraint(construct.constraints, conIndex);

                if (c != null)
                {
                    c.SetDistance(dist);
                }
                else
                {
                    Debug.LogWarning("Construct_SendDistances: constraint not found " + conIndex);
                }
            }
        }
    }

    /// <summary>
    /// Receives the snapshot from Master_SyncAll. It is ignored while GamesCycle.ChangingLevel is
    /// set, so a snapshot arriving during a level change is dropped.
    /// </summary>
    void OnMessageFromServer(Net.Events eventCode, byte[] data)
    {
        if (GamesCycle.ChangingLevel)
            return;
        
        if (eventCode == Net.Events.Construct_SyncAll)
        {
            var packer = Pump.temp;
            // Reuses the shared Pump.temp packer to read the bytes.
            packer.Unpack(data, data.Length);

            ConstructSerialization.Pack newConstruct = new ConstructSerialization.Pack();

            ushort partsCount = (ushort)packer.ReadInt(packer.ints["id"]);
            for (ushort i = 0; i < partsCount; i++)
                newConstruct.parts.Add(ConstructSerialization.ReceivePart(construct, packer));

            ushort constraintsCount = (ushort)packer.ReadInt(packer.ints["id"]);
            // Each constraint is followed by its body, as in the write order; reading all
            // constraints before any bodies would misalign the stream.
            for (ushort i = 0; i < constraintsCount; i++)
            {
                newConstruct.constraints.Add(ConstructSerialization.RecieveConstraint(construct, packer));
                newConstruct.bodies.Add(ConstructSerialization.RecieveBody(construct, packer));
            }

            // Objects are only collected while reading and are then handed to Unserialize
            // together, unlike pump events, which Init each object as it arrives.
            ConstructSerialization.Unserialize(construct, newConstruct, false);
            Net.Log("* Construct_SyncAll parts " + partsCount + " cons " + constraintsCount);
        }
    }

    #endregion
}
