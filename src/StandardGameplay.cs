/*
 * Applies the standard combat and session rules by listening to global events from Awake until the
 * component is destroyed. Impact events get their damage scaled by mode, team and self-damage
 * factors. Assign events tag the body's name and point the camera. Join and leave events post chat
 * lines, and hit events stop a bullet from colliding with the player who fired it.
 */
using Newtonsoft.Json;
using UnityEngine;

[DisallowMultipleComponent]
public class StandardGameplay : Modifiable
{
    [JsonProperty("DamageModifier")]
    [Range(0, 2)]
    public float damageModifier = 1f;

    [JsonProperty("SelfDamageModifier")]
    [Range(0, 2)]
    public float selfDamageModifier = 1f;

    private Teams teams;

    void Awake()
    {
        teams = GetComponent<Teams>();

        EventAggregator.AddListener(EventAggregator.Events.Impact, OnImpact);
        EventAggregator.AddListener(EventAggregator.Events.Assign, OnPlayerAssigned);
        EventAggregator.AddListener(EventAggregator.Events.Player_Joined, OnPlayerJoined);
        EventAggregator.AddListener(EventAggregator.Events.Player_Left, OnPlayerLeft);
        EventAggregator.AddListener(EventAggregator.Events.HitEvent, OnHit);
    }

    void OnDestroy()
    {
        EventAggregator.RemoveListener(EventAggregator.Events.Impact, OnImpact);
        EventAggregator.RemoveListener(EventAggregator.Events.Assign, OnPlayerAssigned);
        EventAggregator.RemoveListener(EventAggregator.Events.Player_Joined, OnPlayerJoined);
        EventAggregator.RemoveListener(EventAggregator.Events.Player_Left, OnPlayerLeft);
        EventAggregator.RemoveListener(EventAggregator.Events.HitEvent, OnHit);
    }

    void OnImpact(IGameEvent e)
    {
        if (this == null) return; //most events are not removed on destroy

        GlobalImpactEvent ev = e as GlobalImpactEvent;

        // Changes ev.Data in place. Damage 50 with modifier 1 and global scale 1 stays 50, a team
        // scale of 0.5 makes it 25, and a self hit with self factors 0.5 and 1 makes it 12.5.
        ev.Data.damage *= damageModifier * GameplaySettings.instance.damageScale;
        if (ev.Data.damageOwner)
        {
            if (teams && teams.GetTeamsCount() > 0)
            {
                // The owner's team index wraps over the team count, as in RespawningCommon.
                int team = (int)ev.Data.damageOwner.props["team"];
                ev.Data.damage *= teams.teams[team % teams.GetTeamsCount()].damageScale;
            }

            // A self hit is a hit whose object has, above it, Controls belonging to the damage
            // owner.
            Controls bc = ev.Data.hit.GetComponentInParent<Controls>();
            if (bc && ev.Data.damageOwner == bc.player)
                ev.Data.damage *= selfDamageModifier * GameplaySettings.instance.selfDamageScale;
        }
    }

    void OnPlayerAssigned(IGameEvent e)
    {
        if (this == null) return; //most events are not removed on destroy

        GlobalAssignPlayerEvent ev = e as GlobalAssignPlayerEvent;

        GameObject go = ev.Controls.gameObject;
        // A body named B assigned to player P becomes B[P].
        go.name = go.name + "[" + ev.Player.name + "]";

        // The camera follows the local player's body; in the dedicated-in-editor case it also
        // follows remote bodies.
        if (ev.Player.type == Player.Type.Local && GameCamera.instance)
            GameCamera.instance.Target = go.GetComponent<Controls>();

        if (Net.IsDedicatedInEditor && GameCamera.instance && ev.Player.type == Player.Type.Remote) //to test client prediction
            GameCamera.instance.Target = go.GetComponent<Controls>();
    }

    void OnPlayerJoined(IGameEvent e)
    {
        if (this == null) return; //most events are not removed on destroy

        GlobalPlayerEvent ev = e as GlobalPlayerEvent;

        // Skipped while justConnected, for bots, or when no template is set; the template receives
        // the nick as {0}.
        if (!Players.instance.justConnected && !string.IsNullOrEmpty(GameplaySettings.instance.playerJoinedMsg) && !ev.Player.IsBot())
            GameChat.ChatOrLog(string.Format(GameplaySettings.instance.playerJoinedMsg, ev.Player.nick), Color.green, null);
    }

    void OnPlayerLeft(IGameEvent e)
    {
        if (this == null) return; //most events are not removed on destroy

        GlobalPlayerEvent ev = e as GlobalPlayerEvent;

        if (!string.IsNullOrEmpty(GameplaySettings.instance.playerLeftMsg) && !ev.Player.IsBot())
            GameChat.ChatOrLog(string.Format(GameplaySettings.instance.playerLeftMsg, ev.Player.nick), Color.green, null);
    }

    void OnHit(IGameEvent e)
    {
        if (this == null) return; //most events are not removed on destroy

        GlobalHitEvent ev = e as GlobalHitEvent;

        if (ev.Data.collides)
        {
            StandardBullet bullet = ev.Sender.GetComponent<StandardBullet>();
            if (bullet && bullet.owner)
            {
                // Matches the owner object itself, its root object, or any collider under the same
                // root.
                if (bullet.owner == ev.Data.hit.collider.gameObject ||
                    bullet.owner.transform.root.gameObject == ev.Data.hit.collider.gameObject || //shooting owner's head/hand
                    bullet.owner.transform.root.gameObject == ev.Data.hit.collider.gameObject.transform.root.gameObject) //shooting owner's hand
                {
                    // Own bullets pass through their shooter unless they explode on destroy and
                    // have already been destroyed; in that case the collision stands.
                    Explosion explode = ev.Sender.GetComponent<Explosion>();

                    //dont collide with own bullets, except those that explode on destroy and are already destroyed
                    if (explode == null || !explode.explodeOnDestroy || !explode.destroyed)
                        ev.Data.collides = false;
                }
            }
        }
    }
}
