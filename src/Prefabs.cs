/*
 * Spawns and destroys prefab instances by name, and keeps networked objects in step between the
 * server and its clients. Awake loads the prefab table from Caches. The server spawns through
 * Master_InstantiateOnNetwork, which shares SpawnOnNetwork with the client's handling of a Spawn
 * message, so both sides assign the same network ID and owner. PackPrefab and ReadFromState define
 * one wire layout for a single object, which Spawn and Spawn_All share, and both use the shared
 * Pump.temp buffer.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using ZionBandwidthOptimizer.BitPacking;
using ZionBandwidthOptimizer.Compression;

[DisallowMultipleComponent]
public class Prefabs : MonoBehaviour {
    public static Prefabs instance;

    public Dictionary<string, Transform> objects;

    void Awake() {
        if (GameObject.FindObjectsOfType<Prefabs>().Length == 1) {
            instance = this;
        }

        // Lookups ignore case, and Dictionary.Add throws if two cached prefabs share a name in any
        // casing.
        objects = new Dictionary<string, Transform>(StringComparer.InvariantCultureIgnoreCase);

        TimeMeasure.Start();

        foreach (var t in Caches.instance.prefabsList) {
            objects.Add(t.name, t);
        }

        TimeMeasure.End(Caches.instance.prefabsList.Count + " prefabs loaded in ");
    }

    void Start() {
        GameClient.instance.Messaged.AddListener(OnMessageFromServer);
    }

    void OnDestroy() {
        if (GameClient.instance != null) {
            GameClient.instance.Messaged.RemoveListener(OnMessageFromServer);
        }

        if (instance == this) {
            instance = null;
        }
    }

    /// <summary>
    /// init runs synchronously, inside this call, once the instance exists; nothing runs if the
    /// name is missing from objects.
    /// </summary>
    public void InstantiateFromPrefabName(string prefabName, Vector3 pos, Vector3 rot, Vector3 scale, Action<GameObject> init) {
        Action<GameObject> act = (GameObject prefab) => {
            GameObject go = GameObject.Instantiate(prefab, pos, Quaternion.Euler(rot)).gameObject;

            if (go) {
                go.name = prefabName;

                var so = go.GetComponent<StandardObject>();
                if (so) {
                    // StandardObject.prefabName is what Master_SyncAllObjectsForNewPlayer sends
                    // back later, so renaming the GameObject does not break resyncing.
                    so.prefabName = prefabName;
                }

                // A zero or tiny scale, such as the default Vector3.zero of InstantiateParams,
                // keeps the prefab's own scale; (0.05,0.05,0.05) has sqrMagnitude 0.0075 and is
                // ignored too.
                if (scale.sqrMagnitude > 0.01f) {
                    go.transform.localScale = scale;
                }

                if (init != null)
                    init(go);
            } else {
                Debug.LogError("Insantiate: Prefab not found: " + prefabName);
            }
        };

        Transform cprefab;
        if (objects.TryGetValue(prefabName, out cprefab)) {
            act(cprefab.gameObject);
        } else {
            Debug.LogError("Prefab not found: " + prefabName);
        }
    }

    /// <summary>
    /// Runs only on the server, and the ID is already assigned when init runs, because
    /// SpawnOnNetwork sets it first.
    /// </summary>
    public void Master_InstantiateOnNetwork(InstantiateParams p) {
        if (!Net.IsServer)
            return;

        Action<GameObject> init = (GameObject newObj) => {

            if (p.preSendInit != null)
                p.preSendInit(newObj);

            p.createData = NetworkObject.GetCreateData(newObj);

            var temp = Pump.temp;
            temp.Clear();

            PackPrefab(temp, p);

            // The Spawn message goes only to players whose level is loaded, and the buffer is
            // packed again for each recipient.
            foreach (var player in Players.instance.players) {
                if (player.levelLoaded) {
                    GameServer.instance.Send(Net.Events.Spawn, temp.Pack(), player.id, Net.SendFlags.Reliable);
                }
            }

            if (p.postSendInit != null)
                p.postSendInit(newObj);

            if (p.ownerId != 32767) {
                var c = newObj.GetComponent<Controls>();
                if (c) {
                    c.Master_AssignPlayer(Players.instance.GetPlayerByID(p.ownerId));
                }
            }
        };

        SpawnOnNetwork(p, init);
    }

    /// <summary>
    /// Shared by server and client: the server takes a new ID when netId is INVALID_ID, while a
    /// client keeps the ID it read from the message, so both sides agree.
    /// </summary>
    void SpawnOnNetwork(InstantiateParams p, System.Action<GameObject> init) {
        Action<GameObject> inter = (GameObject newObject) => {
            var no = newObject.GetComponent<NetworkObject>();
            if (no) {
                no.Id = p.netId == NetworkObject.INVALID_ID ? NetworkObject.GetNewId() : p.netId;
                // Written back so that PackPrefab, later in the server's init, sends the ID that
                // was actually assigned.
                p.netId = no.Id;
            }

            Net.Log("SpawnOnNetwork: " + (no ? no.Id : -1) + " " + p.prefabName + " ownerId " + p.ownerId);

            if (p.ownerId != Net.All) {
                var controls = newObject.GetComponent<Controls>();
                if (controls) {
                    controls.ownerId = p.ownerId;
                } else {
                    Debug.LogWarning("SpawnOnNetwork: ownerId assigned but no Controls component found in " + newObject.name + " " + p.ownerId);
                }
            }

            if (p.createData != null && p.createData.Length > 0) {
                newObject.GetComponent<NetworkObject>().startCreateData = p.createData;
            }

            if (init != null)
                init(newObject);
        };

        InstantiateFromPrefabName(p.prefabName, p.pos, p.rot, p.scale, inter);
    }

    /// <summary>
    /// Only broadcasts a Destroy message with the Self flag; the object itself is destroyed when
    /// DestroyOnNetwork handles that message.
    /// </summary>
    public void Master_Destroy(GameObject g) {
        if (!Net.IsServer)
            return;

        var ns = g.GetComponent<NetworkObject>();
        if (ns) {
            var temp = Pump.temp;
            temp.Clear();

            temp.WriteUShort(ns.Id);

            if (ns.Id == NetworkObject.INVALID_ID) {
                Debug.LogWarning("trying to destroy debug obj id 0?" + ns.gameObject);
            }

            GameServer.instance.Send(Net.Events.Destroy, temp.Pack(), Net.SendFlags.Reliable | Net.SendFlags.Self);
        } else {
            Debug.LogWarning("Master_Destroy: No NetworkObject found on " + g.name);
        }
    }

    void DestroyOnNetwork(ushort id) {
        NetworkObject ns = NetworkObject.GetNetworkObjectFromId(id);

        if (ns) {
            Net.Log("DestroyOnNetwork: " + id + " " + ns.gameObject.name);

            // OnMasterDestroy is sent before Destroy so components can react while the object is
            // still intact; receivers are optional.
            ns.gameObject.SendMessage("OnMasterDestroy", SendMessageOptions.DontRequireReceiver);
            GameObject.Destroy(ns.gameObject);
        } else {
            Debug.LogWarning("DestroyOnNetwork: object with id " + id + " not found.");
        }
    }

    public void Master_SyncAllObjectsToAll() {
        foreach (var player in Players.instance.players) {
            Master_SyncAllObjectsForNewPlayer(player.id);
        }
    }

    /// <summary>
    /// Sends every registered NetworkObject in one Spawn_All message: a count, then one PackPrefab
    /// record per object.
    /// </summary>
    public void Master_SyncAllObjectsForNewPlayer(ushort playerId) {
        if (!Net.IsServer)
            return;

        Net.Log("Master_SyncAllObjectsForNewPlayer " + playerId + " count " + NetworkObject.objs.Count);

        var temp = Pump.temp;
        temp.Clear();

        // A single InstantiateParams is reused; each field is overwritten for every object, with
        // ownerId reset to Net.All when there is no Controls.
        var p = new InstantiateParams();

        temp.WriteInt(NetworkObject.objs.Count, temp.ints["ushort"]);

        foreach (var o in NetworkObject.objs) {
            var n = o.Value;
            var stand = n.GetComponent<StandardObject>();

            p.prefabName = stand ? stand.prefabName : n.gameObject.name;
            p.pos = n.transform.position;
            p.rot = n.transform.rotation.eulerAngles;
            p.scale = n.transform.localScale;
            p.createData = NetworkObject.GetCreateData(n);
            p.netId = n.Id;

            var controls = n.GetComponent<Controls>();
            if (controls) {
                p.ownerId = controls.ownerId;
            } else {
                p.ownerId = Net.All;
            }

            PackPrefab(temp, p);
        }

        GameServer.instance.Send(Net.Events.Spawn_All, temp.Pack(), Net.SendFlags.Reliable);

        Net.Log("Master_SyncAllObjectsForNewPlayer sent:" + temp.PackedBytes + "b " + temp.SavedBytes + " saved " + temp.SavedPercentage + "%");
    }

    /// <summary>
    /// The field order and the bit settings here must match ReadFromState exactly. Rotation and
    /// scale use the "vel" float settings, and the prefab name travels as a Caches string ID.
    /// </summary>
    void PackPrefab(BitPacker temp, InstantiateParams p) {
        temp.WriteInt(p.netId, temp.ints["ushort"]);
        temp.WriteInt(p.ownerId, temp.ints["ushort"]);
        temp.WriteInt(Caches.instance.GetStringId(p.prefabName), temp.ints["ushort"]);

        temp.WriteFloat(ref p.pos.x, temp.floats["pos"]);
        temp.WriteFloat(ref p.pos.y, temp.floats["pos"]);
        temp.WriteFloat(ref p.pos.z, temp.floats["pos"]);

        temp.WriteFloat(ref p.rot.x, temp.floats["vel"]);
        temp.WriteFloat(ref p.rot.y, temp.floats["vel"]);
        temp.WriteFloat(ref p.rot.z, temp.floats["vel"]);

        temp.WriteFloat(ref p.scale.x, temp.floats["vel"]);
        temp.WriteFloat(ref p.scale.y, temp.floats["vel"]);
        temp.WriteFloat(ref p.scale.z, temp.floats["vel"]);

        temp.WriteBytesWithSize(p.createData);
    }

    void ReadFromState(BitPacker temp, InstantiateParams p) {
        p.netId = (ushort)temp.ReadInt(temp.ints["ushort"]);
        p.ownerId = (ushort)temp.ReadInt(temp.ints["ushort"]);
        p.prefabName = Caches.instance.GetStringFromId((ushort)temp.ReadInt(temp.ints["ushort"]));

        p.pos.x = temp.ReadFloat(temp.floats["pos"]);
        p.pos.y = temp.ReadFloat(temp.floats["pos"]);
        p.pos.z = temp.ReadFloat(temp.floats["pos"]);

        p.rot.x = temp.ReadFloat(temp.floats["vel"]);
        p.rot.y = temp.ReadFloat(temp.floats["vel"]);
        p.rot.z = temp.ReadFloat(temp.floats["vel"]);

        p.scale.x = temp.ReadFloat(temp.floats["vel"]);
        p.scale.y = temp.ReadFloat(temp.floats["vel"]);
        p.scale.z = temp.ReadFloat(temp.floats["vel"]);

        p.createData = temp.ReadBytesWithSize();
    }

    /// <summary>
    /// Spawn_All skips any ID that already exists locally, so objects this client already has are
    /// not duplicated.
    /// </summary>
    void OnMessageFromServer(Net.Events eventCode, byte[] data) {
        if (eventCode == Net.Events.Spawn) {
            Pump.temp.Unpack(data, data.Length);

            var p = new InstantiateParams();

            ReadFromState(Pump.temp, p);
            SpawnOnNetwork(p, null);
        } else if (eventCode == Net.Events.Destroy) {
            Pump.temp.Unpack(data, data.Length);
            DestroyOnNetwork(Pump.temp.ReadUShort());
        } else if (eventCode == Net.Events.Spawn_All) {
            Pump.temp.Unpack(data, data.Length);

            var count = Pump.temp.ReadInt(Pump.temp.ints["ushort"]);
            Net.Log("**** Spawn_All " + count);

            var p = new InstantiateParams();

            for (int i = 0; i < count; i++) {
                ReadFromState(Pump.temp, p);
                if (NetworkObject.GetGameObjectFromId(p.netId) == null) {
                    SpawnOnNetwork(p, null);
                }
            }
        }
    }

    /// <summary>
    /// Removes every bracketed, quoted or parenthesised part, then trims, so "Tank (Clone)" becomes
    /// "Tank". Each pattern is greedy, so "A (x) B (y)" becomes "A". A null object returns an empty
    /// string.
    /// </summary>
    public static string GetName(GameObject go) {
        if (go == null) {
            Debug.LogWarning("Prefabs.GetName; Gameobject is null");
            return "";
        }

        string pattern = @"(\[.*\])|("".*"")|('.*')|(\(.*\))";
        var ret = System.Text.RegularExpressions.Regex.Replace(go.name, pattern, "");
        return ret.Trim();
    }
}
