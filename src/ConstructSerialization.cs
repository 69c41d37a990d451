/*
 * Turns a construct (parts, constraints, bodies, networked objects and ropes) and the map seed
 * into a Pack that can be saved and loaded as JSON, and writes and reads the bit-packed network
 * messages that copy parts, constraints, bodies and islands. Serialize takes a snapshot of a
 * ConstructManager and the scene. Unserialize rebuilds from a Pack with syncing turned off and
 * then sends full state to all clients; SaveToFile and LoadFromFile wrap both around a JSON
 * serializer. In each Send/Receive pair the reader must read fields in exactly the order, and with
 * the same packer keys ("id", "pos", "vel", "dist", "coef", "ushort"), that the writer used,
 * because the bit stream carries no field names. Island updates carry only positions and
 * velocities, and ShouldSendIslandUpdate and RecieveIslandUpdate compare them with recorded states
 * so that small changes are skipped.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using UnityEngine;
using ZionBandwidthOptimizer.BitPacking;
using ZionBandwidthOptimizer.Compression;

public static class ConstructSerialization
{
    /// <summary>
    /// Root object of a save file; the JsonProperty strings are the keys in the file, so changing a
    /// key string means files written under the old key no longer fill that field.
    /// </summary>
    [Serializable]
    public class Pack
    {
        [JsonProperty("Parts")]
        public List<Part> parts;

        [JsonProperty("Constraints")]
        public List<Constraint> constraints;

        [JsonProperty("Bodies")]
        public List<ConstructBodyInit> bodies;

        [JsonProperty("Objects")]
        public List<Object> objects;

        [JsonProperty("Rope")]
        public List<Rope> ropes;

        /// <summary>
        /// Map seed that Unserialize passes to mgr.map.Generate to rebuild the same level.
        /// </summary>
        [JsonProperty("Seed")]
        public int seed;

        [JsonProperty("Meta")]
        public Meta meta;

        /// <summary>
        /// Lists start empty rather than null so Serialize can Add to them directly; Meta is a
        /// struct, so its fields can be set here without allocating it.
        /// </summary>
        public Pack()
        {
            parts = new List<Part>();
            constraints = new List<Constraint>();
            bodies = new List<ConstructBodyInit>();
            objects = new List<Object>();
            ropes = new List<Rope>();
            meta.description = "";
            meta.thumbnail = "";
            meta.version = 0;
            meta.author = "";
        }

        /// <summary>
        /// Descriptive header; Serialize leaves it at the empty defaults set by the constructor.
        /// </summary>
        [Serializable]
        public struct Meta
        {
            [JsonProperty("Description")]
            public string description;

            [JsonProperty("Thumbnail")]
            public string thumbnail;

            [JsonProperty("Author")]
            public string author;

            [JsonProperty("Version")]
            public float version;
        }

        /// <summary>
        /// A networked scene object; attachedPartId is ushort.MaxValue when no part is attached,
        /// and Angle holds either the attachment's fixed angle or the world z rotation in degrees.
        /// </summary>
        [Serializable]
        public struct Object
        {
            [JsonProperty("Id")]
            public ushort id;

            [JsonProperty("Prefab")]
            public string prefab;

            [JsonProperty("attachedPartId")]
            public ushort attachedPartId;

            [JsonProperty("Position")]
            public Vector2 position;

            [JsonProperty("Angle")]
            public float rot;

            [JsonProperty("Team")]
            public byte team;
        }

        /// <summary>
        /// One rope from a first RopeAttachment to a second attachment and/or a part; an end with
        /// no target is stored as ushort.MaxValue.
        /// </summary>
        [Serializable]
        public struct Rope
        {
            [JsonProperty("Prefab")]
            public string prefab;

            [JsonProperty("RopeAttachment1Id")]
            public ushort ropeAttachment1Id;

            [JsonProperty("RopeAttachment2Id")]
            public ushort ropeAttachment2Id;

            [JsonProperty("PartId")]
            public ushort partId;

            [JsonProperty("Anchor1")]
            public Vector2 anchor1;

            [JsonProperty("Anchor2")]
            public Vector2 anchor2;

            [JsonProperty("Radius1")]
            public float radius1;

            [JsonProperty("Radius2")]
            public float radius2;
        }
    }

    /// <summary>
    /// Adds the manager's part and constraint objects to the pack, so the JSON shows their state at
    /// the moment the pack is written, then gathers bodies, qualifying network objects, ropes and
    /// the seed.
    /// </summary>
    public static Pack Serialize(ConstructManager mgr)
    {
        Pack pack = new Pack();

        for (int i = 0; i < mgr.parts.Count; i++)
        {
            pack.parts.Add(mgr.parts[i]);
        }

        for (int i = 0; i < mgr.constraints.Count; i++)
        {
            pack.constraints.Add(mgr.constraints[i]);
        }

        // One body entry is recorded per constraint and tied to it through conId, so Unserialize
        // can recreate each body on its constraint.
        for (int i = 0; i < mgr.constraints.Count; i++) // saving bodies
        {
            var con = mgr.constraints[i];
            var body = con.body;
            pack.bodies.Add(new ConstructBodyInit()
            {
                conId = con.refId,
                prefab = body.prefab,
                invert = body.invert,
                team = body.team
            });
        }

        // An object is skipped when it has no StandardObject or prefab name (Unserialize
        // instantiates by name), when it carries Controls, when its id is invalid, or when it is
        // parented without being attached to a part.
        foreach (var objectPair in NetworkObject.objs)
        {
            var networkObject = objectPair.Value;

            var so = networkObject.GetComponent<StandardObject>();

            if (!so)
                continue;

            if (string.IsNullOrEmpty(so.prefabName))
                continue;

            var controls = so.GetComponent<Controls>();
            if (controls)
                continue;

            if (networkObject.Id == NetworkObject.INVALID_ID)
                continue;


            var att = networkObject.GetComponent<ConstructAttachment>();
            // A parented object is kept only while its attachment reports attached; unparented
            // objects are kept whether or not they have an attachment.
            if (so.transform.parent)
            {
                if (!att || !att.IsAttached())
                    continue;
            }

            var part = att ? att.GetAttachedPart() : null;

            // Attached objects store fixedAngleAdd rather than their world angle, and Unserialize
            // hands that value back to AttachToPart; team falls back to 0 when there is no Team
            // component.
            var obj = new Pack.Object()
            {
                id = networkObject.Id,
                prefab = networkObject.GetComponent<StandardObject>().prefabName,
                attachedPartId = part != null ? part.refId : ushort.MaxValue,
                position = networkObject.transform.position,
                rot = att && att.IsAttached() ? att.fixedAngleAdd : networkObject.transform.rotation.eulerAngles.z,
                team = (byte)(networkObject.GetComponent<Team>() ? networkObject.GetComponent<Team>().Number : 0)
            };

            pack.objects.Add(obj);
        }

        // A pair is saved only from the attachment that is its ropeAttachment1, so a pair listed
        // under both of its ends is written once; broken ropes are dropped.
        foreach (var ra in UnityEngine.Object.FindObjectsOfType<RopeAttachment>())
        {
            for (int i = 0; i < ra.ropes.Count; ++i)
            {
                RopeAttachment.RopePair rp = ra.ropes[i];
                if (rp.ropeAttachment1 != ra) continue;
                if (rp.broken) continue;
                // Missing ends (no NetworkObject on this attachment, no second attachment, no
                // part) are written as ushort.MaxValue.
                var rope = new Pack.Rope()
                {
                    prefab = rp.prefab,
                    ropeAttachment1Id = ra.GetComponent<NetworkObject>() ? ra.GetComponent<NetworkObject>().Id : ushort.MaxValue,
                    ropeAttachment2Id = rp.ropeAttachment2 ? rp.ropeAttachment2.GetComponent<NetworkObject>().Id : ushort.MaxValue,
                    partId = rp.partAttachment2 != null ? rp.partAttachment2.refId : ushort.MaxValue,
                    anchor1 = rp.anchor1,
                    anchor2 = rp.anchor2,
                    radius1 = rp.radius1,
                    radius2 = rp.radius2
                };
                pack.ropes.Add(rope);
            }
        }

        pack.seed = Map.RandomSeed;

        return pack;
    }

    /// <summary>
    /// With clear set, the manager is emptied and the map is regenerated from pack.seed, or simply
    /// cleared when pack is null, before anything is rebuilt; with clear false, the pack is added
    /// on top of the current construct. Parts are initialized first because objects and ropes later
    /// look them up in mgr.parts by id.
    /// </summary>
    public static void Unserialize(ConstructManager mgr, Pack pack, bool clear = true)
    {
        if (clear)
        {
            mgr.Clear();
            // The level comes back from the seed it was saved on (Generate clears the map first).
            if (pack != null)
            {
                mgr.map.Generate(pack.seed);
                // The soldiers went with the map: their players spawn again, none waiting for a
                // spawn as on a level load.
                foreach (Player player in Players.instance.players)
                {
                    player.waitingForSpawn = false;
                    RespawningCommon.SpawnPlayer(player, RespawningCommon.setup.GetRespawnTime());
                }
            }
            else
                mgr.map.Clear();
        }

        // With clear false and a null pack, this returns without changing anything.
        if (pack == null)
            return;

        // No step between here and the re-enable below returns early, so syncEnabled is restored
        // unless an exception escapes.
        mgr.syncEnabled = false;

        for (int i = 0; i < pack.parts.Count; i++)
        {
            pack.parts[i].Init(mgr);
        }

        for (int i = 0; i < pack.constraints.Count; i++)
        {
            pack.constraints[i].Init(mgr);
        }

        foreach (var serial in pack.bodies)
        {
            ConstructBody.Create(mgr, serial, false);
        }

        // Filled inside the instantiation callback with the saved id as both key and value; the
        // rope loop below looks up its ends here, and a duplicate saved id makes Add throw.
        Dictionary<ushort, ushort> idsMap = new Dictionary<ushort, ushort>();

        foreach (var obj in pack.objects)
        {
            // Only the z Euler angle is set. The callback restores the saved network id,
            // reattaches the object to the saved part at the saved angle and reapplies the team.
            Prefabs.instance.InstantiateFromPrefabName(obj.prefab, obj.position, new Vector3(0, 0, obj.rot), Vector3.zero, (go) =>
            {
                var networkObject = go.GetComponent<NetworkObject>();
                networkObject.Id = obj.id;
                idsMap.Add(obj.id, networkObject.Id);
                var attach = go.GetComponent<ConstructAttachment>();
                if (attach) attach.AttachToPart(ConstructUtils.GetPart(mgr.parts, obj.attachedPartId), obj.rot);

                var newTeam = go.GetComponent<Team>();
                if (newTeam) newTeam.Number = obj.team;
            });
        }

        foreach (var rope in pack.ropes)
        {
            // If an attachment id is not among the loaded objects, the rope is skipped.
            ushort ra1Id;
            if (!idsMap.TryGetValue(rope.ropeAttachment1Id, out ra1Id)) continue;
            var ropeAttachment1 = NetworkObject.GetGameObjectFromId(ra1Id);
            if (!ropeAttachment1) continue;
            var ra1 = ropeAttachment1.GetComponent<RopeAttachment>();
            // Both 0 and ushort.MaxValue mean there is no second attachment; a second id that is
            // set but missing from idsMap skips the whole rope rather than building it with one
            // end.
            bool hasRa2 = rope.ropeAttachment2Id > 0 && rope.ropeAttachment2Id != ushort.MaxValue;
            ushort ra2Id = 0;
            if (hasRa2 && !idsMap.TryGetValue(rope.ropeAttachment2Id, out ra2Id)) continue;
            var ropeAttachment2 = hasRa2 ? NetworkObject.GetGameObjectFromId(ra2Id) : null;
            var ra2 = ropeAttachment2 ? ropeAttachment2.GetComponent<RopeAttachment>() : null;

            // Only a partId of 0 skips the lookup; every other value goes to GetPart.
            Part part = rope.partId != 0 ? ConstructUtils.GetPart(mgr.parts, rope.partId) : null;

            // The rope is built from the first attachment toward the part and/or the second
            // attachment.
            ra1._MakeRope(part, ra2, rope.anchor1, rope.anchor2, rope.prefab, rope.radius1);
        }

        mgr.syncEnabled = true;

        // sync info with clients
        mgr.sync.Master_SyncAll(Net.All);
        // Objects get their own sync, separate from the construct state sent just above.
        Prefabs.instance.Master_SyncAllObjectsToAll();
    }

    /// <summary>
    /// Builds the pack from the live scene and writes it as JSON; StreamWriter overwrites an
    /// existing file, and disposing both writers at the end of the using block flushes the text.
    /// </summary>
    public static void SaveToFile(ConstructManager mgr, string filename)
    {
        Pack pack = Serialize(mgr);
        var serializer = Serialization.CreateJsonSerializer();

        Debug.Log("Writing file: " + filename);
        using (StreamWriter file = new StreamWriter(filename))
        using (JsonWriter writer = new JsonTextWriter(file))
        {
            serializer.Serialize(writer, pack);
        }
    }

    /// <summary>
    /// Runs only on the server and returns on clients without reading. A JSON error is logged and
    /// returns before anything is cleared, so the current construct stays as it is; errors from
    /// opening the file are not caught here. A file holding JSON null yields a null pack, which
    /// Unserialize treats as a request to clear.
    /// </summary>
    public static void LoadFromFile(ConstructManager mgr, string filename)
    {
        if (!Net.IsServer)
            return;

        Debug.Log("Reading file: " + filename);

        Pack pack = null;

        using (StreamReader r = File.OpenText(filename))
        {
            var serializer = Serialization.CreateJsonSerializer();
            try
            {
                pack = (Pack)serializer.Deserialize(r, typeof(Pack));
            }
            catch (Exception err)
            {
                Debug.LogError("Error in " + filename + " : " + err.Message);
                return;
            }
        }

        Unserialize(mgr, pack);
    }

    /// <summary>
    /// Reads in SendPart's order: id, x, y, immovable. A part already known by that id is updated
    /// in place; otherwise a new Part is returned, and it is not added to mgr.parts here. Setting
    /// oldPos and prePos to pos gives the part zero velocity on arrival.
    /// </summary>
    public static Part ReceivePart(ConstructManager mgr, BitPacker packer)
    {
        ushort id = (ushort)packer.ReadInt(packer.ints["id"]);
        Part part = ConstructUtils.GetPart(mgr.parts, id);
        if (part == null)
        {
            part = new Part();
            part.refId = id;
        }
        part.pos.x = packer.ReadFloat(packer.floats["pos"]);
        part.pos.y = packer.ReadFloat(packer.floats["pos"]);

        part.oldPos = part.prePos = part.pos;
        part.immovable = packer.ReadBool();

        return part;
    }

    /// <summary>
    /// Wire order is refId, pos.x, pos.y, immovable; ReceivePart must match it field for field and
    /// key for key.
    /// </summary>
    public static void SendPart(Part p, BitPacker packer)
    {
        if (p == null)
        {
            Debug.LogError("Can't send null part");
            return;
        }
        packer.WriteInt(p.refId, packer.ints["id"]);
        packer.WriteFloat(ref p.pos.x, packer.floats["pos"]);
        packer.WriteFloat(ref p.pos.y, packer.floats["pos"]);
        packer.WriteBool(p.immovable);
    }

    /// <summary>
    /// Reads in SendConstraint's order. P1Id and P2Id use the "id" setting like refId, the two
    /// distances share "dist", and strength, constraint and health share "coef". An unknown id
    /// yields a new Constraint that is not added to mgr.constraints here.
    /// </summary>
    public static Constraint RecieveConstraint(ConstructManager mgr, BitPacker packer)
    {
        ushort id = (ushort)packer.ReadInt(packer.ints["id"]);
        Constraint constraint = ConstructUtils.GetConstraint(mgr.constraints, id);
        if (constraint == null)
        {
            constraint = new Constraint();
            constraint.refId = id;
        }

        constraint.P1Id = (ushort)packer.ReadInt(packer.ints["id"]);
        constraint.P2Id = (ushort)packer.ReadInt(packer.ints["id"]);

        constraint.distance = (packer.ReadFloat(packer.floats["dist"]));
        constraint.originalDistance = (packer.ReadFloat(packer.floats["dist"]));

        constraint.strength = (packer.ReadFloat(packer.floats["coef"]));
        constraint.constraint = (packer.ReadFloat(packer.floats["coef"]));
        constraint.health = (packer.ReadFloat(packer.floats["coef"]));

        constraint.pull = (packer.ReadBool());
        constraint.push = (packer.ReadBool());

        return constraint;

    }

    /// <summary>
    /// The order here sets the wire layout read by RecieveConstraint, so any new field has to go at
    /// the same position on both sides.
    /// </summary>
    public static void SendConstraint(Constraint c, BitPacker packer)
    {
        if (c == null)
        {
            Debug.LogError("Can't send null constraint");
            return;
        }

        packer.WriteInt(c.refId, packer.ints["id"]);
        packer.WriteInt(c.P1Id, packer.ints["id"]);
        packer.WriteInt(c.P2Id, packer.ints["id"]);

        packer.WriteFloat(ref c.distance, packer.floats["dist"]);
        packer.WriteFloat(ref c.originalDistance, packer.floats["dist"]);

        packer.WriteFloat(ref c.strength, packer.floats["coef"]);
        packer.WriteFloat(ref c.constraint, packer.floats["coef"]);
        packer.WriteFloat(ref c.health, packer.floats["coef"]);

        packer.WriteBool(c.pull);
        packer.WriteBool(c.push);
    }

    /// <summary>
    /// The prefab travels as a byte index into mgr.elementPrefabs, so both ends need the same list
    /// in the same order. All fields are read before the range check, which keeps the stream
    /// aligned even when null is returned.
    /// </summary>
    public static ConstructBodyInit RecieveBody(ConstructManager mgr, BitPacker packer)
    {
        ConstructBodyInit serial = new ConstructBodyInit();
        serial.conId = (ushort)packer.ReadInt(packer.ints["id"]);
        byte prefabIndex = packer.ReadByte();
        serial.invert = packer.ReadBool();
        serial.team = packer.ReadByte();
        serial.ownerId = (ushort)packer.ReadInt(packer.ints["ushort"]);

        if (prefabIndex >= mgr.elementPrefabs.Count)
        {
            Debug.LogWarning("RecieveBody: Prefab index out of range " + prefabIndex);
            return null;
        }
        serial.prefab = mgr.elementPrefabs[prefabIndex];

        return serial;
    }

    /// <summary>
    /// FindIndex gives -1 for a missing prefab, and when the check fails nothing at all is written.
    /// The index is cast to byte, so an index of 300 would arrive as 44.
    /// </summary>
    public static void SendBody(ConstructManager mgr, ConstructBodyInit serial, BitPacker packer)
    {
        if (serial == null)
        {
            Debug.LogError("Can't send null body");
            return;
        }

        int prefabIndex = mgr.elementPrefabs.FindIndex(el => el == serial.prefab);
        if (!prefabIndex.IsBetween(0, mgr.elementPrefabs.Count))
        {
            Debug.LogWarning("SendBody: Prefab not found " + serial.prefab + ". Set it up in ConstructManager?");
            return;
        }

        packer.WriteInt(serial.conId, packer.ints["id"]);
        packer.WriteByte((byte)prefabIndex);
        packer.WriteBool(serial.invert);
        packer.WriteByte(serial.team);
        packer.WriteInt(serial.ownerId, packer.ints["ushort"]);
    }

    /// <summary>
    /// Full island state: a part count, then each part's id, position, velocity and immovable flag,
    /// then a constraint count with each constraint's id and distance. oldPos is rebuilt as pos -
    /// vel, so pos (10, 5) with vel (0.2, 0) gives oldPos (9.8, 5). Unknown ids are logged, but
    /// their fields are still read, which keeps the stream aligned.
    /// </summary>
    public static void RecieveIsland(ConstructManager mgr, BitPacker p)
    {
        ushort id;
        Part part;
        Vector2 pos;
        Vector2 vel;
        bool immov;

        // The count uses the "id" int setting, so it shares the id's range.
        int parts = p.ReadInt(p.ints["id"]);

        for (int i = 0; i < parts; i++)
        {
            id = (ushort)p.ReadInt(p.ints["id"]);

            pos.x = p.ReadFloat(p.floats["pos"]);
            pos.y = p.ReadFloat(p.floats["pos"]);

            vel.x = p.ReadFloat(p.floats["vel"]);
            vel.y = p.ReadFloat(p.floats["vel"]);

            immov = (p.ReadBool());

            part = ConstructUtils.GetPart(mgr.parts, id);
            if (part != null)
            {
                part.pos = pos;
                part.oldPos = pos - vel;
                part.immovable = immov;
            }
            else
            {
                Debug.LogWarning("island part not found " + id);
            }
        }

        int cons = p.ReadInt(p.ints["id"]);

        for (int i = 0; i < cons; i++)
        {
            id = (ushort)p.ReadInt(p.ints["id"]);
            float dist = (p.ReadFloat(p.floats["dist"])); ;

            var constraint = ConstructUtils.GetConstraint(mgr.constraints, id);
            if (constraint != null)
            {
                constraint.distance = dist;
            }
            else
            {
                Debug.LogWarning("island constraint not found " + id);
            }
        }


        Net.Log("* Construct_SyncIsland " + parts + "/" + cons + " parts/cons");
    }

    /// <summary>
    /// Writes the layout RecieveIsland reads. Velocity is taken as pos - oldPos. Once pos and vel
    /// have gone through WriteFloat by ref, oldPos is recomputed from them, the same pos - vel the
    /// receiver computes.
    /// </summary>
    public static void SendIsland(Construct.Island island, BitPacker packer)
    {
        if (island == null)
        {
            Debug.LogError("Can't send null island");
            return;
        }

        packer.WriteInt(island.parts.Count, packer.ints["id"]);

        for (int i = 0; i < island.parts.Count; i++)
        {
            var p = island.parts[i];

            packer.WriteInt(p.refId, packer.ints["id"]);

            packer.WriteFloat(ref p.pos.x, packer.floats["pos"]);
            packer.WriteFloat(ref p.pos.y, packer.floats["pos"]);

            Vector2 vel = p.pos - p.oldPos;
            packer.WriteFloat(ref vel.x, packer.floats["vel"]);
            packer.WriteFloat(ref vel.y, packer.floats["vel"]);

            // store vel on send side
            p.oldPos = p.pos - vel;

            packer.WriteBool(p.immovable);

            // Called for each part written, here and in SendIslandUpdate alike.
            p.UpdateSentState();
        }

        // Constraints carry only id and current distance; their other fields travel only through
        // SendConstraint.
        packer.WriteInt(island.constraints.Count, packer.ints["id"]);

        for (int i = 0; i < island.constraints.Count; i++)
        {
            var c = island.constraints[i];

            packer.WriteInt(c.refId, packer.ints["id"]);

            packer.WriteFloat(ref c.distance, packer.floats["dist"]);
        }
    }

    /// <summary>
    /// Updating construct does not account for controls/owners/players. Just blindly updates.
    /// </summary>
    /// <param name="mgr"></param>
    /// <param name="p"></param>
    public static void RecieveIslandUpdate(ConstructManager mgr, BitPacker p, float similarityUpdate = 0.01f)
    {
        // Two passes over the same data. The first checks parts until one has no state within
        // similarityUpdate in its history, then stops early. The second rewinds to the saved
        // offset and applies all positions. If every known part matches, nothing is applied.
        // Unknown ids are logged and skipped.
        ushort id;
        Vector2 pos;
        Vector2 vel;

        // do not apply state update if it changes too little, not worth the cpu cycles
        bool applyState = false;

        int parts = p.ReadInt(p.ints["id"]);

        // save offset so we can read this second time
        int readOffset;
        // The offset is taken after the count, so the second pass starts at the first part's id.
        p.SaveReadPos(out readOffset);

        for (int i = 0; i < parts; i++)
        {
            id = (ushort)p.ReadInt(p.ints["id"]);

            pos.x = p.ReadFloat(p.floats["pos"]);
            pos.y = p.ReadFloat(p.floats["pos"]);

            vel.x = p.ReadFloat(p.floats["vel"]);
            vel.y = p.ReadFloat(p.floats["vel"]);

            if (!applyState)
            {
                var part = ConstructUtils.GetPart(mgr.parts, id);
                if (part != null)
                {
                    Vector2 oldPos = pos - vel;

                    // if we found similar in history, then do not apply state. otherwise if we didnt find in history, 
                    // it changed too much (because it was too new) and we have to apply state
                    if (part.HasSimilarInHistory(pos, oldPos, similarityUpdate))
                    {
                        continue;
                    }
                    else
                    {
                        applyState = true;
                        break;
                    }
                }
                else
                {
                    Debug.LogWarning("island part not found " + id);
                }
            }
        }

        // Applies pos and oldPos = pos - vel to every known part, including those that matched
        // their history; the immovable flag is not part of this format.
        if (applyState)
        {
            p.LoadReadPos(readOffset);

            for (int i = 0; i < parts; i++)
            {
                id = (ushort)p.ReadInt(p.ints["id"]);

                pos.x = p.ReadFloat(p.floats["pos"]);
                pos.y = p.ReadFloat(p.floats["pos"]);

                vel.x = p.ReadFloat(p.floats["vel"]);
                vel.y = p.ReadFloat(p.floats["vel"]);

                var part = ConstructUtils.GetPart(mgr.parts, id);
                if (part != null)
                {
                    part.pos = pos;
                    part.oldPos = pos - vel;
                }
            }
        }

        Net.Log((!applyState ? "Didnt update " : "") + "* RecieveIslandUpdate " + parts + " soizze " + p.PackedBytes);
    }

    /// <summary>
    /// Lighter layout read by RecieveIslandUpdate: the part count, then each part's id, position
    /// and velocity, with no immovable flag and no constraints.
    /// </summary>
    public static void SendIslandUpdate(Construct.Island island, BitPacker packer)
    {
        if (island == null)
        {
            Debug.LogError("Can't send null island");
            return;
        }

        packer.WriteInt(island.parts.Count, packer.ints["id"]);

        for (int i = 0; i < island.parts.Count; i++)
        {
            var p = island.parts[i];

            packer.WriteInt(p.refId, packer.ints["id"]);

            packer.WriteFloat(ref p.pos.x, packer.floats["pos"]);
            packer.WriteFloat(ref p.pos.y, packer.floats["pos"]);

            Vector2 vel = p.pos - p.oldPos;
            packer.WriteFloat(ref vel.x, packer.floats["vel"]);
            packer.WriteFloat(ref vel.y, packer.floats["vel"]);

            // store vel on send side
            p.oldPos = p.pos - vel;

            p.UpdateSentState();
        }
    }

    /// <summary>
    /// An island waiting for a full sync never gets an update. Otherwise a single part whose state
    /// differs from its last sent state by more than similarity (default 0.5) is enough to return
    /// true; an island with no parts returns false.
    /// </summary>
    public static bool ShouldSendIslandUpdate(Construct.Island island, float similarity = 0.5f)
    {
        // if need full sync dont update this
        if (island.needsSync)
            return false;

        for (int i = 0; i < island.parts.Count; i++)
        {
            var p = island.parts[i];

            // if its different enough to last update sent
            if (p.StateDifference(p.sent, p.GetState()) > similarity)
            {
                return true;
            }
        }

        return false;
    }
}
