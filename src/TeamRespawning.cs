/*
 * Extends standard respawning with a shared wave timer and a selectable spawn-point rule. Start
 * replaces the base Start: it installs the chooser for respawnType on the Respawning component,
 * and because SpawnWeaponry isn't called, weaponryUI stays null here. GetRespawnTime reaches
 * RespawningCommon through the delegate set in the base Awake.
 */
using System.Collections.Generic;
using UnityEngine;
using Newtonsoft.Json;

[DisallowMultipleComponent]
public class TeamRespawning : StandardRespawning {
    public enum RespawnType {
        RespawnPoint,
        Base,
        CloseToBase
    }

    [JsonProperty("WaveRespawnSecs")]
    public float waveRespawnSecs = 5f;

    [JsonProperty("PlayerIncreaseRespawnSecs")]
    public float playerIncreaseRespawnSecs = 0.5f;

    [JsonProperty("RespawnType")]
    public RespawnType respawnType = RespawnType.RespawnPoint;

    float lastRespawnTime;

    protected override void Start() {
        SetRespawnType(respawnType);
    }

    /// <summary>
    /// Waves are shared: a death during a running wave waits only for the rest of that
    /// wave. Example: 5 s plus 0.5 s for each of 4 players is 7 s; a death 3 s after the wave start
    /// waits 4 s plus 0.1–0.3 s of jitter.
    /// </summary>
    protected override float GetRespawnTime() {
        var sinceLast = Time.time - lastRespawnTime;
        // The player count is read on each call, so the wave length grows as players join.
        var totalSecs = waveRespawnSecs + playerIncreaseRespawnSecs * Players.instance.GetPlayersCount();
        var remaining = sinceLast > totalSecs ? totalSecs : (totalSecs - sinceLast);
        // The wave clock restarts only when the previous wave has ended.
        if (sinceLast > totalSecs) {
            lastRespawnTime = Time.time;
        }
        return remaining + UnityEngine.Random.Range(0.1f, 0.3f);
    }

    /// <summary>
    /// Each known value installs a different chooser; an unknown value leaves the current chooser
    /// unchanged.
    /// </summary>
    public void SetRespawnType(RespawnType rt) {
        this.respawnType = rt;
        switch (respawnType) {
            case RespawnType.RespawnPoint:
                respawning.defaultRespawnChooser = respawning.GetRandomRespawn;
                break;
            case RespawnType.Base:
                respawning.defaultRespawnChooser = GetClosestBaseRespawn;
                break;
            case RespawnType.CloseToBase:
                respawning.defaultRespawnChooser = RespawningCommon.GetTeamWaypointRespawn;
                break;
            default:
                break;
        }
    }

    public Vector2 GetClosestBaseRespawn(string prefabName, Player player, int team) {
        return Vector2.zero;
    }

    /// <summary>
    /// Picks, among this team's respawns, the one nearest the enemy, skipping those under a
    /// BaseCapture that isn't safe. The enemy is team (team + 1) % 2, so team 0 faces 1 and team 1
    /// faces 0.
    /// </summary>
    public Vector2 GetCloseToBaseRespawn(string prefabName, Player player, int team) {
        List<Respawn> myRespawns = respawning.GetRespawns(prefabName, team);
        List<Respawn> otherRespawns = respawning.GetRespawns(prefabName, (team + 1) % 2);
        float closest = float.PositiveInfinity;
        Respawn closestRespawn = null;
        foreach (Respawn respawn in myRespawns) {
            if (respawn.transform.parent) {
                var baseCapture = respawn.GetComponentInParent<BaseCapture>();
                if (baseCapture && !baseCapture.IsSafe()) {
                    continue;
                }
            }
            // Without enemy respawns, distance runs to the far map edge: team 0 measures from the
            // right edge and other teams from x = 0. Example: with width 100, a team 0 respawn at
            // x 80 scores 20 and beats one at x 30 scoring 70.
            if (otherRespawns.Count == 0) {
                var dist = ((team == 0) ? (Map.instance.bounds.size.x - respawn.transform.position.x) : respawn.transform.position.x);
                if (dist < closest) {
                    closest = dist;
                    closestRespawn = respawn;
                }
            }
            else {
                foreach (Respawn r in otherRespawns) {
                    // Comparing squared distances keeps the same order as comparing real
                    // distances.
                    var dist = (r.transform.position - respawn.transform.position).sqrMagnitude;
                    if (dist < closest) {
                        closestRespawn = respawn;
                        closest = dist;
                    }
                }
            }
        }
        // Picks at random among own respawns within 5 units (squared 25) of the chosen one; the
        // chosen one is always in that list, so the random range is never empty.
        if (closestRespawn) {
            var radius = 5f;
            var closestArea = new List<Respawn>();
            foreach (Respawn respawn in myRespawns) {
                if ((respawn.transform.position - closestRespawn.transform.position).sqrMagnitude < (radius * radius)) {
                    closestArea.Add(respawn);
                }
            }
            return closestArea[Maths.Random(closestArea.Count)].transform.position;
        }

        return Vector2.zero;
    }
}
