/*
 * On the server, when a player dies during a running match, rolls each configured drop and spawns
 * the winning ones at the victim's death position. Rules can skip a drop or size it from game
 * state: grenade drops follow the victim's carried grenades, medkit drops follow the killer's lost
 * health, and "agar" drops grow with the victim's scale. Spawning happens in a coroutine after a
 * delay, one object per frame, with each object configured before it is sent over the network.
 */
using System.Collections;
using System.Collections.Generic;
using Newtonsoft.Json;
using UnityEngine;
using MEC;

[DisallowMultipleComponent]
public class DeathDrops : Modifiable {
    [JsonProperty("Drops")]
    public Drop[] drops;

    /// <summary>
    /// Delay between the death and the first spawned drop.
    /// </summary>
    [JsonProperty("DropAfterSecs")]
    public float dropAfterSecs = 0.25f;

    [JsonProperty("ThrowVelocity")]
    public float throwVelocity = 2f;

    [JsonProperty("GrenadesAmountIsCarriedAmount")]
    public bool grenadesAmountIsCarriedAmount;

    [JsonProperty("MedkitAmountIsKillerLoss")]
    public bool medkitAmountEqualToKillerLoss;

    [System.Serializable]
    public class Drop {
        [JsonProperty("Prefab")]
        public string prefab;
        [JsonProperty("Timeout")]
        public int timeout;
        [JsonProperty("Probability")]
        public float probability;
        [JsonProperty("Amount")]
        public float amount;
    }

    Match match;

    void Awake() {
        match = GetComponent<Match>();
        EventAggregator.AddListener(EventAggregator.Events.GlobalDie, OnDied);
    }

    void OnDestroy() {
        EventAggregator.RemoveListener(EventAggregator.Events.GlobalDie, OnDied);
    }

    void OnDied(IGameEvent e) {
        if(!Net.IsServer || match.state != MatchState.InProgress)
            return;

        var ev = e as GlobalDieEvent;
        for(int i = 0; i < drops.Length; i++) {
            var d = drops[i];

            // Each drop is rolled on its own, so one death can produce several drops; a death
            // without a killer who has a character drops nothing.
            if(Random.Range(0f, 1f) < d.probability && ev.DamagePlayer != null && ev.DamagePlayer.controlled != null) {
                int count = 1;
                int grenadeCarriedAmount = 0;

                if(grenadesAmountIsCarriedAmount && d.prefab.ToLower().Contains("grenade")) {
                    var killedGrenades = ev.Sender.GetComponent<GostekGrenade>();
                    var killerGrenades = ev.DamagePlayer.controlled.GetComponent<GostekGrenade>();

                    // A grenade drop is skipped when the victim had no grenades, or when grenades
                    // are given on spawn and the killer already carries at least that many.
                    if(killedGrenades == null || killedGrenades.grenadesAmount <= 0 || (killedGrenades.grenadesOnSpawn > 0 && killerGrenades.grenadesAmount >= killerGrenades.grenadesOnSpawn)) {
                        continue;
                        // killed doesn't have grenades -> nothing to drop
                        // killer already has/capped grenade amount -> nothing to drop
                    } else {
                        grenadeCarriedAmount = killedGrenades.grenadesAmount;
                    }
                }

                // A medkit drop is skipped when the killer's health is at or above default health.
                if(medkitAmountEqualToKillerLoss && d.prefab.ToLower().Contains("medkit") && ev.DamagePlayer.controlled.GetComponent<StandardObject>().defaultHealth - ev.DamagePlayer.controlled.GetComponent<StandardObject>().Health <= 0f) {
                    continue; // killer isn't damaged by health loss, nothing to drop
                }

                if(d.prefab.ToLower().Contains("agar")) {
                    var scale = (ev.Sender.transform.localScale.x - 1f) * 10f;
                    // Victim scale sets the count: x scale 1.25 gives 2.5, ceiling 3, so 4 drops;
                    // scale 1 gives 1 drop.
                    count = 1 + Mathf.CeilToInt(scale);
                }

                var pos = (Vector2)ev.Sender.transform.position;
                var vel = Vector2.zero;

                var c = ev.Sender.GetComponent<Controls>();
                if(c && c.player) {
                    // The recorded death position and the victim's velocity are preferred over the
                    // sender's current transform.
                    pos = c.player.positionOnDeath;
                    if(c.GetComponent<Rigidbody2D>())
                        vel = c.GetComponent<Rigidbody2D>().velocity;
                }

                // Runs in the FixedUpdate segment so the delay follows physics time.
                Timing.RunCoroutine(DropOnPlayer(d, grenadeCarriedAmount, pos, vel, ev.DamagePlayer, count), Segment.FixedUpdate);
            }
        }
    }

    IEnumerator<float> DropOnPlayer(Drop d, int nades, Vector2 killedPos, Vector2 killedVel, Player killerPlayer, int count) {
        yield return Timing.WaitForSeconds(dropAfterSecs);

        for(int i = 0; i < count; i++) {
            Prefabs.instance.Master_InstantiateOnNetwork(new InstantiateParams {
                prefabName = d.prefab,
                pos = killedPos,
                preSendInit = (g) => {
                    if(d.timeout > 0) {
                        g.AddComponent<TimeOut>().SetTimeoutSecs(d.timeout).timeOutOnSpawn = true;
                    }

                    var grenadesPack  = g.GetComponent<GrenadesPack>();
                    if(grenadesPack) {
                        grenadesPack.grenadesAmount = grenadesAmountIsCarriedAmount ? nades : Mathf.RoundToInt(d.amount);
                    }

                    var medkit = g.GetComponent<Medkit>();
                    if(medkit) {
                        if(medkitAmountEqualToKillerLoss && killerPlayer && killerPlayer.controlled) {
                            // Heals exactly the killer's missing health, but never less than 0.1.
                            medkit.healAmount = Mathf.Max(0.1f, killerPlayer.controlled.GetComponent<StandardObject>().defaultHealth - (float)killerPlayer.controlled.GetComponent<StandardObject>().Health);
                        } else {
                            medkit.healAmount = d.amount;
                        }
                    }


                   if(d.prefab.ToLower().Contains("agar")) {
                       // An amount of 5 gives a local scale of 0.5 on every axis.
                       g.transform.localScale = new Vector3(d.amount, d.amount, d.amount) / 10f;
                   }

                    var rb = g.GetComponent<Rigidbody2D>();
                    if(rb) {
                        var vel = -Vector2.one * throwVelocity + Maths.GetRandomVector(Vector2.one * throwVelocity);
                        // The vertical speed is forced upward to at least throwVelocity, whatever
                        // the random part gave.
                        vel.y = throwVelocity + Mathf.Abs(vel.y);
                        // 30% of the victim's velocity is carried into the throw.
                        vel += killedVel * 0.3f;
                        rb.velocity = vel;
                    }


                    Timing.RunCoroutine(TimeOutDrops.GlowWhenStopped(g, d.timeout));
                }
            });
            // Spawns are spread one per frame.
            yield return Timing.WaitForOneFrame;
        }
    }
}
