/*
 * When a match starts, and only if onMatchStart is set, every living object tagged "Player" has
 * the clip of its current weapon reset. A living player object with no GostekWeapon or no weapon
 * is killed and destroyed through Master_DeathAndDestroy instead.
 */
using JetBrains.Annotations;
using Newtonsoft.Json;
using UnityEngine;

[DisallowMultipleComponent]
public class ResetGostekWeapons : Modifiable {
    private readonly string playerTag = "Player";

    [JsonProperty("OnMatchStart")]
    public bool onMatchStart = true;

    private void Awake() {
        EventAggregator.AddListener<IGameEvent, EventAggregator.Events>(EventAggregator.Events.MatchStart,
            OnMatchStarted);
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
                ResetWeapon(s);
            }
        }
    }

    private void ResetWeapon(StandardObject s) {
        var gw = s.gameObject.GetComponent<GostekWeapon>();
        if (gw && gw.weapon) {
            gw.weapon.ResetClip();
        } else {
            s.Master_DeathAndDestroy();
        }
    }
}
