/*
 * Runs a two-team capture-the-flag mode on the match, team and respawn components of the same
 * object. On the server, Start collects the BaseCapture objects found in the scene through
 * SetupBases, and FixedUpdate checks the bases every 50 fixed steps to give each one a flag. Flags
 * join and leave the tracked set through the object created and destroyed events. Each flag's
 * trigger is wired to FlagTouched, which chooses between a pickup, a capture and a return and
 * publishes the global events for the last two. The capture, return and grab handlers then update
 * team scores, HUD notices, sounds and effects, while FixedUpdate shows the status line or the
 * winner.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Events;

[DisallowMultipleComponent]
public class CaptureTheFlag : Modifiable
{
    /// <summary>
    /// Spawned at a base on capture or return and tinted with the team color through its first
    /// child Light, then destroyed after five seconds; if left empty, no effect is shown.
    /// </summary>
    public GameObject captureEffectPrefab;
    /// <summary>
    /// Each tracked flag's local scale is multiplied by this when it is added and divided by it
    /// when it is removed, so the value must not change while flags are tracked.
    /// </summary>
    public float flagScale = 0.75f;

    /// <summary>
    /// Filled by the created event; entries can turn into destroyed objects, so each lookup tests a
    /// flag for truth before using it.
    /// </summary>
    [System.NonSerialized]
    HashSet<Flag> flags = new HashSet<Flag>();
    [System.NonSerialized]
    HashSet<BaseCapture> bases = new HashSet<BaseCapture>();

    Match match;
    Teams teams;
    MatchEffects matchEffects;

    /// <summary>
    /// Static counter shared by every instance; the server does base upkeep on steps where it is a
    /// multiple of 50, that is steps 0, 50, 100 and so on.
    /// </summary>
    static int opt;

    void Start()
    {
        this.match = GetComponent<Match>();
        this.matchEffects = GetComponent<MatchEffects>();
        this.teams = GetComponent<Teams>();

        if (Net.IsServer)
        {
            SetupBases();
        }

        // When no respawn points are returned for Soldier, players respawn close to their base;
        // otherwise the respawn points are used.
        GetComponent<TeamRespawning>().SetRespawnType(GetComponent<Respawning>().GetRespawns("Soldier").Count == 0 ? TeamRespawning.RespawnType.CloseToBase : TeamRespawning.RespawnType.RespawnPoint);

        // Each listener added here is removed in OnDestroy, and the handlers also test this ==
        // null, so a call that reaches a destroyed component does nothing.
        EventAggregator.AddListener(EventAggregator.Events.Player_Team, OnPlayerChangedTeam);
        EventAggregator.AddListener(EventAggregator.Events.GlobalFlagCapturedEvent, OnFlagCaptured);
        EventAggregator.AddListener(EventAggregator.Events.GlobalFlagReturnedEvent, OnFlagReturned);
        EventAggregator.AddListener(EventAggregator.Events.FlagPicked, OnFlagGrabbed);
        EventAggregator.AddListener(EventAggregator.Events.StandardObjectCreated, OnCreateGameObject);
        EventAggregator.AddListener(EventAggregator.Events.StandardObjectDestroyed, OnDestroyedGameObject);
    }

    /// <summary>
    /// On the server, the existing flags on each new base are cleared and the base respawn points
    /// are switched off. Flags are recreated later in FixedUpdate.
    /// </summary>
    void SetupBases()
    {
        foreach (BaseCapture c in FindObjectsOfType<BaseCapture>())
        {
            if (!bases.Add(c))
                continue;

            c.DestroyFlag();

            Respawn[] respawns = c.GetComponentsInChildren<Respawn>();
            foreach(Respawn r in respawns)
            {
                r.gameObject.SetActive(false);
            }
        }
    }

    void OnDestroy()
    {
        EventAggregator.RemoveListener(EventAggregator.Events.Player_Team, OnPlayerChangedTeam);
        EventAggregator.RemoveListener(EventAggregator.Events.GlobalFlagCapturedEvent, OnFlagCaptured);
        EventAggregator.RemoveListener(EventAggregator.Events.GlobalFlagReturnedEvent, OnFlagReturned);
        EventAggregator.RemoveListener(EventAggregator.Events.FlagPicked, OnFlagGrabbed);
        EventAggregator.RemoveListener(EventAggregator.Events.StandardObjectCreated, OnCreateGameObject);
        EventAggregator.RemoveListener(EventAggregator.Events.StandardObjectDestroyed, OnDestroyedGameObject);
    }

    void FixedUpdate()
    {
        if(Scoreboard.instance.sortedPlayers != null)
        {
            string text = Scoreboard.instance.timeText.text;

            // Once the match has ended with more than one player, equal scores show a tie and
            // otherwise the higher team goes to PlayEndSound; only teams 0 and 1 are compared, and
            // this repeats on every fixed step.
            if (match.state == MatchState.Ended && Scoreboard.instance.sortedPlayers.Count > 1)
            {
                if (teams.teams[0].score == teams.teams[1].score)
                {
                    HUD.instance.Status("IT'S A TIE!");
                }
                else
                {
                    int winTeam = teams.teams[0].score > teams.teams[1].score ? 0 : 1;
                    PlayEndSound(winTeam);
                }
            }
            else if (match.state == MatchState.InProgress && Scoreboard.instance.sortedPlayers.Count > 1)
            {
                // During play the status line mirrors the scoreboard's timer text.
                HUD.instance.Status(text);
            }
        }

        if (Net.IsServer)
        {
            if ((opt++ % 50) == 0)
            {
                // A level generated again (a loaded construct's) brings new bases for the ones gone.
                if (bases.RemoveWhere(b => b == null) > 0)
                    SetupBases();

                foreach (BaseCapture bc in bases)
                {
                    // A base is given a new flag when it has none or its flag object is marked
                    // dead; one with none takes a loose flag of its team (a loaded one) first.
                    if ((bc.flag == null) || (bc.flag.GetComponent<StandardObject>().Dead))
                    {
                        // Example: a team 1 base with no flag takes the first tracked flag that
                        // still exists, has no base and belongs to team 1, while a base whose flag
                        // is only dead gets a new flag from Master_CreateFlag.
                        Flag loose = bc.flag == null ? flags.FirstOrDefault(f => f && !f.baseCapture && f.team.Number == bc.GetComponent<Team>().Number) : null;
                        if (loose)
                            bc.InitLooseFlag(loose);
                        else
                            bc.Master_CreateFlag();
                    }
                }
            }
        }
    }

    void OnPlayerChangedTeam(IGameEvent e)
    {
        // this == null is Unity's destroyed-object test.
        if (this == null)
            return;

        GlobalPlayerEvent ev = e as GlobalPlayerEvent;
        if (ev.Player.controlled)
        {
            // A player who changes team while controlling an object has that object killed and
            // destroyed.
            ev.Player.controlled.gameObject.GetComponent<StandardObject>().Master_DeathAndDestroy();
        }
    }

    void OnFlagCaptured(IGameEvent ev)
    {
        if (this == null)
            return;

        // The sender is the carried flag, so its Team is the team whose flag was taken.
        Flag flag = ev.Sender.GetComponentInChildren<Flag>();
        Team scoredOn = ev.Sender.GetComponentInChildren<Team>();
        // With two teams the scorer is always the other team: team 0 scored on gives (0+1)%2 = 1,
        // and team 1 gives 0.
        int scorer = (scoredOn.Number + 1) % 2;

        teams.teams[scorer].score++;

        string flagName = GetFlagName(scoredOn);
        HUD.instance.Notify(flagName + " captured", GetFlagColor(scorer));

        //Effects
        Flag scorerFlag = flags.FirstOrDefault(f => f && f.baseCapture && f.team && f.team.Number == scorer);
        // The scorer's own base gets an effect in the losing team's color, and the captured flag's
        // base gets one in the scorer's color.
        if (scorerFlag)
            Effect(scorerFlag.baseCapture.transform.position, scoredOn.Number);
        if (flag.baseCapture)
            Effect(flag.baseCapture.transform.position, scorer);

        //Reset other flag
        flag.Return();

        // The test is exact equality, so with a limit of 3 the capture that takes the score from 2
        // to 3 ends the match; every other capture plays the plain capture sound.
        if (teams.teams[scorer].score == match.teamScoreLimit)
        {
            if (!match.endCondition)//Make sure win is only performed once
            {
                match.endCondition = true;

                PlayEndSound(scorer);
            }
        }
        else
        {
            UberAudio.AudioManager.Instance.Play("Flag:Captured");
        }
    }

    /// <summary>
    /// The position is a 2D point, so the effect is placed at z 0.
    /// </summary>
    void Effect(Vector2 position, int team)
    {
        if (captureEffectPrefab)
        {
            GameObject o = (GameObject)GameObject.Instantiate(captureEffectPrefab, position, Quaternion.identity);

            Light l = o.GetComponentInChildren<Light>();
            if (l)
            {
                l.color = GetFlagColor(team);
            }

            Destroy(o, 5.0f);
        }
    }

    void OnFlagReturned(IGameEvent ev)
    {
        if (this == null)
            return;

        // Unlike the capture and grab handlers, this one returns without effect when the audio
        // manager or the HUD is missing.
        if ((UberAudio.AudioManager.Instance == null) || HUD.instance == null)
            return;

        Flag flag = ev.Sender.GetComponentInChildren<Flag>();

        UberAudio.AudioManager.Instance.Play("Flag:Returned");

        Team returner = ev.Sender.GetComponentInChildren<Team>();

        string flagName = GetFlagName(returner);
        HUD.instance.Notify(flagName + " returned", GetFlagColor(returner.Number));

        if (flag.baseCapture)
            Effect(flag.baseCapture.transform.position, returner.Number);
        // One effect goes at the flag's base, if it has one, and one where the flag lay; both use
        // the returning team's color.
        Effect(flag.transform.position, returner.Number);

        flag.Return();
    }

    void OnFlagGrabbed(IGameEvent ev)
    {
        if (this == null)
            return;

        Flag flag = ev.Sender.GetComponentInChildren<Flag>();
        if (flag.inbase) // only play sound/text if grabbing from base
        {
            UberAudio.AudioManager.Instance.Play("Flag:Grabbed");

            Team scoredOn = ev.Sender.GetComponentInChildren<Team>();

            string flagName = GetFlagName(scoredOn);
            HUD.instance.Notify(flagName + " grabbed", GetFlagColor(scoredOn.Number));
        }
    }

    void PlayEndSound(int winTeam)
    {
        Player p = Players.instance.GetLocalPlayer();
        if (p)
        {
            // The local player's team property decides the end sound: Win when it equals winTeam,
            // else Lose; with no local player the sound is left as it was.
            matchEffects.endSound = (winTeam == (int)p.props["team"]) ? "Orchestral:Win" : "Orchestral:Lose";
        }

        TeamData team = teams.teams[winTeam];
        // The winner notice stays up for match.endGameSecs.
        HUD.instance.Notify(team.name.ToUpper() + " ARE THE WINNERS!", team.color, match.endGameSecs);
    }

    public void OnCreateGameObject(IGameEvent ev)
    {
        if (this == null)
            return;

        // Only objects tagged Flag are passed on to AddFlag here and to RemoveFlag on destruction.
        if (ev.Sender.HasTag("Flag"))
        {
            AddFlag(ev.Sender.GetComponent<Flag>());
        }
    }

    public void OnDestroyedGameObject(IGameEvent ev)
    {
        if (this == null)
            return;

        if (ev.Sender.HasTag("Flag"))
        {
            RemoveFlag(ev.Sender.GetComponent<Flag>());
        }
    }

    string GetFlagName(Team flagTeam)
    {
        // Team numbers index teams.teams directly, so team 1 takes its flag name from
        // teams.teams[1].
        return teams.teams[flagTeam.Number].name + " flag";
    }

    Color GetFlagColor(int team)
    {
        return teams.teams[team].color;
    }

    void FlagTouched(GameObject player, GameObject other)
    {
        // other is the trigger's own object, so the Flag is found among its parents; player is the
        // object that touched it.
        Flag flag = other.GetComponentInParent<Flag>();
        Team team = player.GetComponent<Team>();

        StandardObject so = player.GetComponent<StandardObject>();
        // Carried flags, team-less or dead touchers, and touches within 0.16 seconds of the flag's
        // last handled touch are ignored, so one contact is not handled twice.
        if (flag && !flag.carried && team && so && !so.Dead && Time.time - flag.triggerGuardTime > 0.16f )
        {
            if (flag.GetComponent<Item>().CanBePicked(player, 1f))
            {
                // An enemy flag is picked up. Your own flag scores when it sits in base and you
                // carry the enemy flag, and it is returned when it lies away from base.
                if (team.Number != flag.team.Number)
                {
                    //Grab enemy flag
                    ItemPickup ip = player.GetComponent<ItemPickup>();
                    if (ip)
                    {
                        ip.Master_Pickup(flag.gameObject);
                    }
                }
                else
                {
                    if (flag.inbase)
                    {
                        //Score
                        Flag carriedFlag = GetFlagFromCarrier(player);
                        // The carried flag has its own 0.16-second guard, stamped before
                        // publishing, so a capture is published at most once in that window.
                        if (carriedFlag && Time.time - carriedFlag.triggerGuardTime > 0.16f)
                        {
                            carriedFlag.triggerGuardTime = Time.time;

                            EventAggregator.Publish(EventAggregator.Events.GlobalFlagCapturedEvent, new BaseGameEvent(carriedFlag.gameObject));
                        }
                    }
                    else
                    {
                        EventAggregator.Publish(EventAggregator.Events.GlobalFlagReturnedEvent, new BaseGameEvent(flag.gameObject));
                    }
                }

                // Stamped after every touch that passed CanBePicked, even when the toucher had no
                // ItemPickup.
                flag.triggerGuardTime = Time.time;
            }
        }
    }

    void AddFlag(Flag f)
    {
        // Scaling here and dividing in RemoveFlag gives a flag back its size when it leaves: at
        // 0.75, a scale of 1 becomes 0.75 and later 1 again.
        flags.Add(f);

        f.GetComponentInChildren<Trigger>().triggered.AddListener(FlagTouched);

        //Downscale flag
        f.transform.localScale *= flagScale;
    }

    void RemoveFlag(Flag f)
    {
        //Restore size
        f.transform.localScale /= flagScale;

        flags.Remove(f);

        f.GetComponentInChildren<Trigger>().triggered.RemoveListener(FlagTouched);
    }

    /// <summary>
    /// Returns the Flag among the carrier's held items, or null when the carrier has no ItemPickup.
    /// </summary>
    public static Flag GetFlagFromCarrier(GameObject carrier)
    {
        ItemPickup ip = carrier.GetComponent<ItemPickup>();
        if (ip)
        {
            return ip.GetItemComponent<Flag>();
        }

        return null;
    }
}
