/*
 * This component keeps a list of spawn points and a queue of pending respawns. Points come from
 * the scene in Start, and are added or removed as objects tagged "Respawn" are created or
 * destroyed. Respawn adds entries to the queue. FixedUpdate spawns each entry on the network once
 * its wait has passed, using the entry's own point chooser. It drops entries whose owning player
 * is gone and re-queues entries whose chooser returned zero. The default chooser picks at random
 * among active points filtered by prefab and team, and it can be replaced through the public
 * field.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using JetBrains.Annotations;
using Newtonsoft.Json;
using UnityEngine;

[DisallowMultipleComponent]
public class Respawning : Modifiable {
    /// <summary>
    /// Arguments are prefab name, owning player (null when there is none) and team. The chooser
    /// returns the spawn position.
    /// </summary>
    public Func<string, Player, int, Vector2> defaultRespawnChooser;

    [JsonProperty("NoSpawnText")]
    public string noSpawnText = "No spawn point left...";

    private List<Respawn> respawns;
    private List<RespawnObject> queue;
    private Teams teams;

    private void Awake() {
        teams = GetComponent<Teams>();
        respawns = new List<Respawn>();
        queue = new List<RespawnObject>();
        defaultRespawnChooser = GetRandomRespawn;

        EventAggregator.AddListener<IGameEvent, EventAggregator.Events>(EventAggregator.Events.StandardObjectCreated,
            OnCreateGameObject);
        EventAggregator.AddListener<IGameEvent, EventAggregator.Events>(EventAggregator.Events.StandardObjectDestroyed,
            OnDestroyGameObject);
    }

    private void Start() {
        var all = FindObjectsOfType<Respawn>();

        for (var i = 0; i < all.Length; i++) {
            AddRespawn(all[i]);
        }
    }

    private void OnDestroy() {
        EventAggregator.RemoveListener<IGameEvent, EventAggregator.Events>(EventAggregator.Events.StandardObjectCreated,
            OnCreateGameObject);
        EventAggregator.RemoveListener<IGameEvent, EventAggregator.Events>(EventAggregator.Events.StandardObjectDestroyed,
            OnDestroyGameObject);
    }

    private void FixedUpdate() {
        // Iterating backwards lets RemoveAt run without skipping entries. Re-queued entries land
        // beyond i, so they are not revisited in the same step.
        for (var i = queue.Count - 1; i >= 0; i--) {
            var r = queue[i];
            if (r.GetTimeRemaining() <= 0f) {
                Player ownerPlayer = null;
                // Net.All marks an entry with no owning player. An owner that can no longer be
                // found has its entry dropped for good.
                if (r.ownerId != Net.All) {
                    ownerPlayer = Players.instance.GetPlayerByID(r.ownerId);
                    if (ownerPlayer == null) {
                        queue.RemoveAt(i);
                        continue;
                    }
                }

                queue.RemoveAt(i);

                // With an owner, the team comes from the player's "team" property. Otherwise it
                // comes from the team stored in the entry.
                var respawnPoint = r.getRespawnPoint(r.prefabName, ownerPlayer,
                    ownerPlayer ? (int) ownerPlayer.props["team"] : r.team);

                // A zero point means no spawn was found: the entry restarts its wait and is put
                // back into the queue.
                if (Extensions.AlmostEquals(respawnPoint, Vector2.zero, 1e-5f)) {
                    r.timeOfAdd = Time.time;
                    queue.Add(r);
                    if (ownerPlayer && ownerPlayer.IsLocal()) {
                        // Only the owning player's own machine shows the message, for 3 seconds.
                        HUD.instance.Powerup(noSpawnText, 3f);
                    }

                    continue;
                }

                Prefabs.instance.Master_InstantiateOnNetwork(new InstantiateParams {
                    prefabName = r.prefabName,
                    pos = respawnPoint,
                    ownerId = r.ownerId
                });
            }
        }
    }

    public void Respawn(string prefabName, int team, ushort ownerId, float waitSecs) {
        RespawnGameObject(prefabName, team, ownerId, waitSecs, defaultRespawnChooser);
    }

    public void Respawn(string prefabName, int team, ushort ownerId, float waitSecs,
        Func<string, Player, int, Vector2> getRespawnPoint) {
        RespawnGameObject(prefabName, team, ownerId, waitSecs, getRespawnPoint);
    }

    private void RespawnGameObject(string prefabName, int team, ushort ownerId, float waitSecs,
        Func<string, Player, int, Vector2> getRespawnPoint) {
        // A new request for the same owning player replaces any pending one, keeping at most one
        // queued entry per owning player.
        for (var i = queue.Count - 1; i >= 0; i--) {
            if (ownerId != Net.All && queue[i].ownerId == ownerId) {
                queue.RemoveAt(i);
            }
        }

        queue.Add(new RespawnObject {
            timeOfAdd = Time.time,
            prefabName = prefabName,
            team = team,
            ownerId = ownerId,
            waitSecs = waitSecs + Maths.Random(0.2f),
            getRespawnPoint = getRespawnPoint
        });
    }

    private void AddRespawn(Respawn respawn) {
        respawns.Add(respawn);
    }

    private void DeleteRespawn(Respawn respawn) {
        respawns.Remove(respawn);
    }

    /// <summary>
    /// Uses whichever chooser is currently assigned, so replacing defaultRespawnChooser also
    /// changes the positions ResetMapObjects gives to players.
    /// </summary>
    public Vector2 GetDefaultRespawn(string prefabName, Player player = null, int team = 0) {
        return defaultRespawnChooser(prefabName, player, team);
    }

    /// <summary>
    /// If no active point matches both the prefab and the team, this logs a warning and returns the
    /// map bounds centre rather than zero.
    /// </summary>
    public Vector2 GetRandomRespawn(string prefabName, Player player, int team) {
        var list = GetRespawns(prefabName, team);

        if (list.Count > 0) {
            return list[Maths.Random(list.Count)].transform.position;
        }

        Debug.LogWarning("Respawn point not found for " + prefabName + " team " + team);
        return Map.instance.bounds.center;
    }

    public void OnDestroyGameObject([NotNull] IGameEvent ev) {
        if (this == null) {
            return;
        }

        if (ev.Sender.HasTag("Respawn")) {
            foreach (var r in ev.Sender.GetComponentsInChildren<Respawn>()) {
                DeleteRespawn(r);
            }
        }
    }

    public void OnCreateGameObject([NotNull] IGameEvent ev) {
        if (this == null) {
            return;
        }

        // Strips "(Clone)" from the name of every created object, not only spawn objects.
        ev.Sender.name = ev.Sender.name.Replace("(Clone)", "");
        if (ev.Sender.HasTag("Respawn")) {
            // One tagged object can hold several Respawn components in its children, and each is
            // registered.
            foreach (var r in ev.Sender.GetComponentsInChildren<Respawn>()) {
                AddRespawn(r);
            }
        }
    }

    [CanBeNull]
    public RespawnObject GetActiveRespawn(Player player) {
        // Gives the first queued entry for the player's id, or null if that player has nothing
        // queued.
        return queue
            .Where(r => r.ownerId == player.id)
            .FirstOrDefault();
    }

    public List<Respawn> GetRespawns(string prefabName, int team) {
        // Filters in order: active, then prefab, then team. Each step builds a new list, so
        // respawns itself is never changed.
        return GetTeamRespawns(GetPrefabRespawns(GetActiveRespawns(respawns), prefabName), team);
    }

    public List<Respawn> GetRespawns(string prefabName) {
        return GetPrefabRespawns(GetActiveRespawns(respawns), prefabName);
    }

    public static List<Respawn> GetTeamRespawns(List<Respawn> list, int team) {
        return list
            .Where(r => r.GetTeam() == team)
            .ToList();
    }

    public static List<Respawn> GetPrefabRespawns(List<Respawn> list, string prefabName) {
        return list
            .Where(r => r.respawnPrefab == prefabName)
            .ToList();
    }

    public static List<Respawn> GetActiveRespawns(List<Respawn> list) {
        // The null check also removes spawn points whose Unity objects were destroyed but are
        // still in the list.
        return list
            .Where(r => r != null && r.enabled && r.gameObject.activeInHierarchy)
            .ToList();
    }

    /// <summary>
    /// A point counts as visible if any living, controlled player can see it through
    /// BotUtils.IsPointVisible. The check starts from the player's position raised by half the
    /// collider height, uses the ground layer, and is limited to 1.3 screen widths. It stops at the
    /// first player who can see the point.
    /// </summary>
    public static bool IsPointVisibleToPlayers(Vector3 pos) {
        var visible = false;
        foreach (var p in Players.instance.players) {
            if (p.controlled && !p.controlled.GetComponent<StandardObject>().Dead) {
                var a = p.controlled.transform.position + new Vector3(0, p.controlled.GetComponent<Collider2D>().bounds.extents.y);
                if (BotUtils.IsPointVisible(pos, a, Map.instance.groundLayer, maxDistance: 1.3f * GameCamera.worldScreenWidth)) {
                    visible = true;
                    break;
                }
            }
        }

        return visible;
    }

    [Serializable]
    public class RespawnObject {
        public Func<string, Player, int, Vector2> getRespawnPoint;
        public ushort ownerId;
        public string prefabName;
        public float waitSecs;
        public int team;
        public float timeOfAdd;

        /// <summary>
        /// Turns negative once the wait has passed. With timeOfAdd 10 and waitSecs 3, the result at
        /// time 12 is 1, and at time 14 it is -1.
        /// </summary>
        public float GetTimeRemaining() {
            return timeOfAdd + waitSecs - Time.time;
        }
    }
}
