/*
 * Holds the team list and applies team rules through global events. When friendly fire is off,
 * impacts between teammates lose their damage. A newly assigned player's body stops colliding with
 * other players' bodies as the gameplay settings dictate. A single team doesn't count as a teams
 * game, so IsSameTeamAs is then false for everyone.
 */
using System.Collections.Generic;
using UnityEngine;
using Newtonsoft.Json;

[DisallowMultipleComponent]
public class Teams : Modifiable {
    [JsonProperty("Teams")]
    public List<TeamData> teams;

    void Awake() {
        EventAggregator.AddListener(EventAggregator.Events.Impact, OnImpact);
        EventAggregator.AddListener(EventAggregator.Events.Assign, OnPlayerAssigned);
    }

    void OnDestroy() {
        EventAggregator.RemoveListener(EventAggregator.Events.Impact, OnImpact);
        EventAggregator.RemoveListener(EventAggregator.Events.Assign, OnPlayerAssigned);
    }

    public int GetTeamsCount() {
        return teams.Count;
    }

    public bool Exists(int num) {
        return num >= 0 && num < teams.Count;
    }

    public bool IsSameTeamAs(int number1, int number2) {
        return IsTeamsGame() && number1 == number2;
    }

    public bool IsTeamsGame() {
        return GetTeamsCount() > 1;
    }

    void OnImpact(IGameEvent e) {
        if (this == null)
            return;
        
        var args = e as GlobalImpactEvent;

        // Damage is zeroed only when the attacker's team prop equals the hit object's team and the
        // hit player isn't the attacker, so self-damage still applies.
        if (teams.Count > 1 && !GameplaySettings.instance.friendlyFire && args.Data.damageOwner) {
            var controls = args.Data.hit.GetComponentInParent<Controls>();
            if (controls) {
                var hitTeam = Helper.GetComponentFromObjectOrParent<Team>(args.Data.hit);
                var hitBy = (int)(args.Data.damageOwner.props["team"]);
                if (hitTeam && hitBy == hitTeam.Number && args.Data.damageOwner != controls.player) {
                    args.Data.damage = 0;
                }
            }
        }
    }

    // For multiple player, players should not collide with their own team
    void OnPlayerAssigned(IGameEvent e) {
        if (this == null)
            return;
        
        var args = e as GlobalAssignPlayerEvent;
        var go = args.Controls.gameObject;
        if (Players.instance) {
            // Pairs the new body with each other player that currently controls an object.
            foreach (var player2 in Players.instance.players) {
                if (player2.controlled && player2 != args.Player)
                {
                    IgnoreCollisions(go, player2.controlled.gameObject);
                }
            }
        }
    }

    void IgnoreCollisions(GameObject go1, GameObject go2) {
        if (go2.layer == go2.layer) {
            var t1 = go1.GetComponent<Team>();
            var t2 = go2.GetComponent<Team>();
            if (t1 && t2) {
                // Teammates follow friendlyCollisions and opponents follow enemyCollisions; when
                // the matching setting is off, the first Collider2D of each object ignores the
                // other.
                var isSameTeam = t1.Number == t2.Number;
                if ((isSameTeam && !GameplaySettings.instance.friendlyCollisions) ||
                    (!isSameTeam && !GameplaySettings.instance.enemyCollisions)) {
                    Physics2D.IgnoreCollision(go1.GetComponent<Collider2D>(), go2.GetComponent<Collider2D>());
                }
            }
        }
    }
}
