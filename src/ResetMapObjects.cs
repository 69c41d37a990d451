/*
 * When a match starts, and if enabled, this component resets living player objects (position,
 * rigidbody, health, weaponry) and destroys dead ones. It then destroys objects carrying any of
 * the configured tags. Start positions come from the required Respawning component.
 */
using System.Collections.Generic;
using JetBrains.Annotations;
using Newtonsoft.Json;
using UnityEngine;

[DisallowMultipleComponent]
[RequireComponent(typeof(Respawning))]
public class ResetMapObjects : Modifiable {
    private readonly string playerTag = "Player";

    private Respawning respawning;

    [JsonProperty("OnMatchStart")]
    public bool onMatchStart = true;

    [JsonProperty("DestroyTags")]
    public string[] destroyTags = {"Weapon", "Powerup", "Bullet"};
    
    [JsonProperty("DestroyCarriedTags")]
    public string[] destroyCarriedTags = {"Flag"};

    private void Awake() {
        EventAggregator.AddListener<IGameEvent, EventAggregator.Events>(EventAggregator.Events.MatchStart,
            OnMatchStarted);
    }

    private void Start() {
        respawning = GetComponent<Respawning>();
    }

    private void OnDestroy() {
        EventAggregator.RemoveListener<IGameEvent, EventAggregator.Events>(EventAggregator.Events.MatchStart,
            OnMatchStarted);
    }

    private void OnMatchStarted([NotNull] IGameEvent ev) {
        if (!onMatchStart) {
            return;
        }

        foreach (var go in MultiTags.FindGameObjectsWithMultiTag(playerTag)) {
            var s = go.GetComponent<StandardObject>();
            if (s && !s.Dead) {
                ResetPlayer(s);
            } else if (s) {
                s.Master_DeathAndDestroy();
            }
        }
        
        // The first list skips objects that have a parent, so such objects (for example, ones
        // being carried) stay. The second list destroys matching objects even when they are
        // carried.
        Destruct(destroyTags, false);
        Destruct(destroyCarriedTags, true);
    }
    
    private void Destruct(string[] tags, bool evenIfParent) {
        foreach (var go in MultiTags.FindGameObjectsWithMultiTags(new List<string>(tags))) {
            // Standard objects go through Master_DeathAndDestroy. Other tagged objects are only
            // destroyed locally.
            if(go.GetComponent<StandardObject>()) {
                if (evenIfParent || !go.transform.parent) {
                    go.GetComponent<StandardObject>().Master_DeathAndDestroy();
                }
            } else {
                Destroy(go);
            }
        }
    }

    private void ResetPlayer(StandardObject s) {
        var rb = s.gameObject.GetComponent<Rigidbody2D>();
        if (rb) {
            var controls = s.GetComponent<Controls>();
            // Only the side with local authority over the player moves it. It uses the default
            // chooser with the player's "team" property.
            if (controls && controls.player && controls.IsLocalAuthority()) {
                s.gameObject.transform.position =
                    rb.position = respawning.GetDefaultRespawn(s.prefabName, controls.player, (int) controls.player.props["team"]);
            }

            // Rigidbody2D.Reset is called whether or not the player was moved.
            rb.Reset();
        }

        s.SetHealth(s.defaultHealth, null);

        if (Weaponry.instance && RespawningCommon.setup.showWeaponry) {
            Weaponry.instance.Show();
        }
    }
}
