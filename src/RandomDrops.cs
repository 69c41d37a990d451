/*
 * On the server, while the match is in progress, this component rolls each configured drop against
 * its probability at a set interval and spawns the winners at a random waypoint chosen after
 * sorting waypoints from highest to lowest. Each spawned object is tagged "Drop" before it is
 * sent. When the StandardObjectCreated event reports that tagged object, the listener finds the
 * matching drop entry and sets up its timeout, amount, glow and floating behaviour. Update and
 * Spawn share lastSpawnTime: a blocked spawn moves it back so the next attempt comes sooner.
 */
using JetBrains.Annotations;
using Newtonsoft.Json;
using UnityEngine;
using Random = UnityEngine.Random;

[DisallowMultipleComponent]
public class RandomDrops : Modifiable {
    [CanBeNull] private Available available;

    public float checkOverlapRadius = 1.5f;

    public LayerMask checkOverlapLayer;

    [JsonProperty("FrequencySecs")]
    public float frequencySecs;

    private float lastSpawnTime;

    private Match match;

    [JsonProperty("ScaleByMapSize")]
    public bool scaleByMapSize;

    [JsonProperty("ScaleByPlayersCount")]
    public bool scaleByPlayersCount;

    public GameObject spawnEffect;

    [JsonProperty("Drops")]
    public DeathDrops.Drop[] drops;

    private void Awake() {
        match = GetComponent<Match>();
        available = GetComponent<Available>();
        lastSpawnTime = Time.time;

        EventAggregator.AddListener<IGameEvent, EventAggregator.Events>(EventAggregator.Events.StandardObjectCreated,
            OnCreateGameObject);
    }

    private void OnDestroy() {
        EventAggregator.RemoveListener<IGameEvent, EventAggregator.Events>(EventAggregator.Events.StandardObjectCreated,
            OnCreateGameObject);
    }

    private void Update() {
        if (match.state != MatchState.InProgress || !Net.IsServer) {
            return;
        }

        var freqSecs = frequencySecs;
        if (scaleByMapSize) {
            // Only maps wider than 200 units shorten the interval. A width of 400 halves it, and a
            // width of 100 gives max(1, 0.5) = 1, which leaves it unchanged.
            freqSecs /= Mathf.Max(1, Map.instance.bounds.size.x / 200f);
        }

        if (scaleByPlayersCount) {
            // The division is between integers, so the divisor only steps at multiples of 8. With
            // 6 players, 7/8 = 0 and max gives 1. With 15 players, 16/8 = 2.
            freqSecs /= Mathf.Max(1, (Players.instance.GetPlayersCount() + 1) / 8);
        }

        // Each drop is rolled on its own, so one tick can spawn several drops or none.
        if (Time.time - lastSpawnTime > freqSecs) {
            lastSpawnTime = Time.time;
            foreach (var d in drops) {
                if (Random.Range(0f, 1f) < d.probability) {
                    Spawn(d);
                }
            }
        }
    }

    private void Spawn(DeathDrops.Drop drop) {
        var waypoints = RespawningCommon.GetWaypointsWithinBarriers(0f, 0f, true);
        if (waypoints == null || waypoints.Count == 0) {
            return;
        }

        // Sorts by height, highest first, so the front of the list holds the upper waypoints.
        waypoints.Sort((x, y) => x.transform.position.y > y.transform.position.y ? -1 : 1);
        // The index comes from Maths.Random over floor(count * 0.8), which is 8 for 10 waypoints.
        // The point is then lifted 0.3 units above the waypoint.
        var waypoint = RespawningCommon.GetWaypointPoint(waypoints[Maths.Random(Mathf.FloorToInt(waypoints.Count * 0.8f))]) + new Vector2(0f, 0.3f);

        // If anything on checkOverlapLayer is within the radius, the spawn is skipped. Moving
        // lastSpawnTime back by half of the unscaled frequency makes the retry come after roughly
        // half an interval: 15 s for a 30 s frequency.
        if (Physics2D.OverlapCircleNonAlloc(waypoint, checkOverlapRadius, PhysUtils.colliders,
            (int) checkOverlapLayer) > 0) {
            lastSpawnTime -= frequencySecs / 2f;
            return;
        }

        var prefab = drop.prefab;
        // "weapon" is a placeholder. It is replaced by a random primary, re-rolled as long as the
        // pick is also an available secondary weapon.
        if (available && prefab == "weapon") {
            prefab = available.GetRandomPrimary();
            while (available.IsSecondaryWeaponAvailable(prefab)) {
                prefab = available.GetRandomPrimary();
            }
        }

        Prefabs.instance.Master_InstantiateOnNetwork(new InstantiateParams {
            prefabName = prefab,
            pos = waypoint,
            preSendInit = g => g.AddTag("Drop")
        });
    }

    /// <summary>
    /// Runs for every created standard object. The null check stops a destroyed component from
    /// acting on events that still arrive.
    /// </summary>
    public void OnCreateGameObject(IGameEvent ev) {
        if (this == null) {
            return;
        }

        if (ev.Sender.HasTag("Drop")) {
            var g = ev.Sender;
            var drop = GetDropByPrefab(Prefabs.GetName(g));

            if (drop != null) {
                var timeOut = g.GetComponent<TimeOut>();
                if (timeOut == null) {
                    timeOut = g.AddComponent<TimeOut>();
                }

                // timeOutOnSpawn is set on the TimeOut that SetTimeoutSecs returns, so a drop
                // expires after drop.timeout.
                timeOut.SetTimeoutSecs(drop.timeout).timeOutOnSpawn = true;

                if (g.GetComponent<Medkit>()) {
                    g.GetComponent<Medkit>().healAmount = drop.amount;
                }

                if (g.GetComponent<GrenadesPack>()) {
                    // The amount is a float in the drop entry, so it is rounded for the grenade
                    // count.
                    g.GetComponent<GrenadesPack>().grenadesAmount = Mathf.RoundToInt(drop.amount);
                }

                if (g.GetComponent<GlowObject>()) {
                    g.GetComponent<GlowObject>().auto = true;
                }

                if (g.GetComponent<FloatingPickup>() == null) {
                    g.AddComponent<FloatingPickup>();
                }

                if (spawnEffect) {
                    // The effect copy is destroyed after 5 seconds.
                    Destroy(Instantiate(spawnEffect, g.transform.position, Quaternion.identity), 5f);
                }
            } else {
                Debug.LogWarning("RandomDrop: Drop not found for " + ev.Sender.name);
            }
        }
    }

    /// <summary>
    /// Any prefab that Available reports as a weapon maps to the first "weapon" entry. If there is
    /// no such entry, the exact-name search below still runs. Among duplicate names the first match
    /// wins, and an unknown name gives null.
    /// </summary>
    [CanBeNull]
    private DeathDrops.Drop GetDropByPrefab(string prefab) {
        if (available && available.IsWeaponAvailable(prefab)) {
            foreach (var d in drops) {
                if (d.prefab == "weapon") {
                    return d;
                }
            }
        }

        foreach (var d in drops) {
            if (d.prefab == prefab) {
                return d;
            }
        }

        return null;
    }
}
