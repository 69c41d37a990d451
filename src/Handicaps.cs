/*
 * Adjusts player health around spawning: scales default health, sets a starting health, makes new
 * players glow and ignore damage for a short time, and slowly drains health above default back
 * down to it. Created objects are filtered by ShouldHandicap and tracked in a list that Update
 * walks at a fixed interval; impacts are checked against each object's creation time.
 */
using System.Collections.Generic;
using UnityEngine;
using Newtonsoft.Json;

[DisallowMultipleComponent]
public class Handicaps : Modifiable {
    /// <summary>
    /// Objects whose health may still sit above default; Update drains them and drops them once
    /// clamped or destroyed.
    /// </summary>
    List<StandardObject> spawned = new List<StandardObject>();

    [JsonProperty("SpawnHealth")]
    public float spawnHealth = 1f;

    [JsonProperty("InvincibleAfterSpawnDuration")]
    public float invincibleAfterSpawnDuration = 1.5f;

    [JsonProperty("InvincibleAfterSpawnColor")]
    public Color invincibleColor = Color.white;

    [JsonProperty("DecreaseOverDefaultHealthInterval")]
    public float decreaseOverDefaultHealthInterval = 1f;
    [JsonProperty("DecreaseOverDefaultHealthAmount")]
    public float decreaseOverDefaultHealthAmount = 0.01f;

    [JsonProperty("OnlyHumans")]
    public bool onlyHumans = true;

    float lastDecreaseOverDefaultHealthTime;

    void Awake() {
        EventAggregator.AddListener(EventAggregator.Events.StandardObjectCreated, OnCreateGameObject);
        EventAggregator.AddListener(EventAggregator.Events.OnUseWeapon, OnUseWeapon);
        EventAggregator.AddListener(EventAggregator.Events.Impact, OnImpact);
        lastDecreaseOverDefaultHealthTime = Time.time;
    }

    void OnDestroy() {
        EventAggregator.RemoveListener(EventAggregator.Events.StandardObjectCreated, OnCreateGameObject);
        EventAggregator.RemoveListener(EventAggregator.Events.OnUseWeapon, OnUseWeapon);
        EventAggregator.RemoveListener(EventAggregator.Events.Impact, OnImpact);
    }

    public void OnCreateGameObject(IGameEvent ev) {
        if(this == null) {
            return;
        }
        var standard = ev.Sender.GetComponent<StandardObject>();

        if(ShouldHandicap(standard)) {
            // Default health is scaled first, so the spawn health below uses the same scale.
            standard.defaultHealth *= GameplaySettings.instance.defaultPlayerHealthScale;
            standard.SetHealth(spawnHealth * GameplaySettings.instance.defaultPlayerHealthScale);

            if(invincibleAfterSpawnDuration > 0f) {
                ev.Sender.GetComponent<GlowObject>().GlowFor(invincibleColor, invincibleAfterSpawnDuration);
            }
            spawned.Add(standard);
        }
    }

    bool ShouldHandicap(StandardObject standard) {
        // Only objects tagged "Player" qualify; with onlyHumans set, bots are excluded.
        return (standard.gameObject.HasTag("Player") && (!onlyHumans || !standard.GetComponent<Controls>().IsBot()));
    }

    void Update() {
        if(Time.time - lastDecreaseOverDefaultHealthTime > decreaseOverDefaultHealthInterval) {
            // Walks backward so RemoveAt does not skip the next entry.
            for(int i = spawned.Count - 1; i >= 0; i--) {
                var s = spawned[i];
                if(s == null) {
                    spawned.RemoveAt(i);
                } else if(s.Health > s.defaultHealth) {
                    var h = (float)s.Health - decreaseOverDefaultHealthAmount;
                    // Clamps at default: health 1.005 with amount 0.01 would give 0.995, so it
                    // becomes 1.0 and the object stops being tracked.
                    if(h < s.defaultHealth) {
                        h = s.defaultHealth;
                        s.SetHealth(h);
                        spawned.RemoveAt(i);
                    } else {
                        s.SetHealth(h);
                    }
                }
            }
            lastDecreaseOverDefaultHealthTime = Time.time;
        }
    }

    void OnImpact(IGameEvent e) {
        if(this == null) {
            return;
        }
        var ev = e as GlobalImpactEvent;

        var standard = ev.Sender.GetComponent<StandardObject>();
        if(standard && ShouldHandicap(standard)) {
            if(Time.time - standard.createTime < invincibleAfterSpawnDuration) {
                // Hits within invincibleAfterSpawnDuration of creation deal no damage, matching
                // the spawn glow.
                ev.Data.damage *= 0;
            }
        }
    }
    void OnUseWeapon(IGameEvent e) {}
}
