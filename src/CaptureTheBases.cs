/*
 * Runs a base-capture match mode: each Flag carrying a Team is one base, and a team's score is the
 * number of bases it holds. Start collects bases, freezes every flag's physics, optionally places
 * two map barriers and subscribes four event handlers that OnDestroy removes again. Each
 * FixedUpdate recomputes offside state and scores, moves the barriers every half second, and
 * drives the HUD status and warnings. Base creation and destruction events keep the bases list
 * current, and CalculateScore ends the match once one team holds every base.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using UnityEngine;

public class CaptureTheBases : Modifiable {
    [JsonProperty("AllowOffsideEnemies")]
    public bool allowOffsideEnemies;
    [JsonProperty("OffsideDistance")]
    public float offsideDistance;
    [JsonProperty("BarrierDistance")]
    public float barrierDistance = 30;
    [JsonProperty("AllowLockdowns")]
    public bool allowLockdowns;
    [JsonProperty("UseBarriers")]
    public bool useBarriers;
    public Color capturingColor = Color.white;
    /// <summary>
    /// Rewritten each FixedUpdate by IsTeamOffside and read by ShowWarning.
    /// </summary>
    [NonSerialized]
    public bool team0Offside;
    [NonSerialized]
    public bool team1Offside;
    [NonSerialized]
    private List<Base> bases = new List<Base>();

    /// <summary>
    /// Links a team-owned flag to its BaseCapture; baseCapture stays null for bases added by
    /// OnCreateGameObject, so the capture warnings skip those bases.
    /// </summary>
    private class Base {
        public Team team;
        public Flag flag;
        public BaseCapture baseCapture;
    }

    private Teams teams;
    private Match match;
    private MatchEffects matchEffects;
    private MapBarriers barriers;
    private Respawning respawning;
    private float lastCheck;
	
    void Start () {
        teams = GetComponent<Teams>();
        match = GetComponent<Match>();
        matchEffects = GetComponent<MatchEffects>();
        respawning = GetComponent<Respawning>();
        
        // Collect bases
        Flag[] flags = FindObjectsOfType<Flag>();
        foreach(Flag f in flags) {
            // Only flags with a Team become bases, but the body and collider of every flag are
            // switched off below.
            if(f.GetComponent<Team>()) {
                bases.Add(new Base {
                    team = f.GetComponent<Team>(),
                    flag = f,
                    baseCapture = f.GetComponentInParent<BaseCapture>()
                });
            }
            
            // Disable flags
            f.body.simulated = false;
            f.col.enabled = false;
        }
        
        // Create barriers
        if(useBarriers) {
            Map map = Map.instance;
            barriers = map.GetComponent<MapBarriers>();
            // Barrier 0 starts at the origin facing 0 degrees and barrier 1 at the map's right
            // bound facing 180; UpdateBarriers then moves them through targets[0] and targets[1].
            Vector2 targetBarrier = Vector3.zero;
            barriers.AddBarrier(targetBarrier, 0);
            targetBarrier.x = map.bounds.max.x;
            targetBarrier.y = 0;
            barriers.AddBarrier(targetBarrier, 180);
            UpdateBarriers();
        }

        CalculateScore();
        EventAggregator.AddListener(EventAggregator.Events.BASE_STATE_CHANGED, OnFlagCaptured);
        EventAggregator.AddListener(EventAggregator.Events.MatchEnd, OnMatchEnded);
        EventAggregator.AddListener(EventAggregator.Events.StandardObjectCreated, OnCreateGameObject);
        EventAggregator.AddListener(EventAggregator.Events.StandardObjectDestroyed, OnDestroyGameObject);
    }

    void OnDestroy() {
        EventAggregator.RemoveListener(EventAggregator.Events.BASE_STATE_CHANGED, OnFlagCaptured);
        EventAggregator.RemoveListener(EventAggregator.Events.MatchEnd, OnMatchEnded);
        EventAggregator.RemoveListener(EventAggregator.Events.StandardObjectCreated, OnCreateGameObject);
        EventAggregator.RemoveListener(EventAggregator.Events.StandardObjectDestroyed, OnDestroyGameObject);
    }

    void OnFlagCaptured(IGameEvent e) {
        // Unity's overloaded null check is true once this component is destroyed, so a late event
        // does nothing.
        if(this == null) {
            return;
        }
        CalculateScore();
    }

    void OnMatchEnded(IGameEvent ev) {
        if(this == null) {
            return;
        }
        // With one player or fewer no winner is set and nothing is shown; a tie sets winnerTeam to
        // -1, which Notify shows as a tie.
        if(Players.instance.GetPlayersCount() > 1) {
            if(teams.teams[0].score > teams.teams[1].score) {
                match.winnerTeam = 0;
            } else if(teams.teams[0].score < teams.teams[1].score) {
                match.winnerTeam = 1;
            } else {
                match.winnerTeam = -1;
            }
            Notify(match.winnerTeam);
        }
    }
	
    void FixedUpdate () {       
        // Offside and score are recomputed every step, but barriers only move once more than 0.5
        // seconds have passed.
        if(Time.time - lastCheck > .5f) {
            UpdateBarriers();
            lastCheck = Time.time;
        }
        team0Offside = IsTeamOffside(0);
        team1Offside = IsTeamOffside(1);
        CalculateScore();
        UpdateStatus();
        ShowWarning();
    }

    /// <summary>
    /// Scores are rebuilt from zero on each call, so a base that changed team or was removed counts
    /// at once. Example: with 3 bases all on team 1, the third increment reaches 3 == bases.Count
    /// and ends the match; the endCondition check stops later calls from notifying again.
    /// </summary>
    void CalculateScore() {
        foreach(TeamData t in teams.teams) {
            t.score = 0;
        }
        foreach(Base b in bases) {
            TeamData t = teams.teams[b.team.Number];
            t.score++;
            if(t.score == bases.Count && !match.endCondition) {
                match.endCondition = true;
                Notify(b.team.Number);
            }
        }
    }
    
    void Notify(int wonTeam) {
        if(HUD.instance) {
            if(wonTeam >= 0) {
                HUD.instance.Notify(teams.teams[wonTeam].name + " WON!", teams.teams[wonTeam].color, match.endGameSecs);
                Player localPlayer = Players.instance.GetLocalPlayer();
                if(localPlayer) {
                    // The local player's "team" property picks the win or lose music.
                    matchEffects.endSound = (int)localPlayer.props["team"] == wonTeam ? "Orchestral:Win" : "Orchestral:Lose";
                }
            } else {
                HUD.instance.Notify("It's tie", HUD.instance.defaultNotifierColor, match.endGameSecs);
            }
        }
    }

    void UpdateBarriers()
    {
        if (useBarriers)
        {
            if (match.state == MatchState.WaitingForPlayers || match.state == MatchState.Ended)
            {
                barriers.SetOn(false);
                return;
            }
            barriers.SetOn(true);

            // Each barrier sits barrierDistance beyond its team's chosen flag on the x axis, at y
            // 0. Example: team 0's flag at x = 120 with barrierDistance 30 puts targets[0] at (90,
            // 0); team 1's flag at x = 40 puts targets[1] at (70, 0).
            Vector2 targetBarrier = GetTeamFlag(0);
            targetBarrier.x -= barrierDistance;
            targetBarrier.y = 0;
            barriers.targets[0] = targetBarrier;
            targetBarrier = GetTeamFlag(1);
            targetBarrier.x += barrierDistance;
            targetBarrier.y = 0;
            barriers.targets[1] = targetBarrier;
        }
    }

    /// <summary>
    /// Only non-capturable flags of the team count: for team 0, minimising bounds.size.x minus x
    /// picks the largest x, and for team 1 the smallest x is picked. Example: team 0 flags at x =
    /// 40 and 100 on a map 200 wide give 160 and 100, so the flag at 100 wins.
    /// </summary>
    Vector2 GetTeamFlag(int team)
    {
        Flag teamFlag = null;
        float minDistance = Mathf.Infinity;
        foreach(Base b in bases) {
            Flag flag = b.flag;
            if (flag != null && flag.team.Number == team && !flag.Capturable)
            {
                float distance = team == 0 ? Map.instance.bounds.size.x - flag.transform.position.x : flag.transform.position.x;
                if (distance < minDistance)
                {
                    minDistance = distance;
                    teamFlag = flag;
                }
            }
        }
        // With no such flag the point is placed at minus half the map width for team 0, or half a
        // width beyond bounds.max.x for team 1.
        if(teamFlag == null) {
            if(team == 0) {
                return new Vector2(-Map.instance.bounds.extents.x, 0);
            } else {
                return new Vector2(Map.instance.bounds.max.x + Map.instance.bounds.extents.x, 0);
            }
        }
        return teamFlag.transform.position;
    }
    
    void UpdateStatus() {
        if(Scoreboard.instance.sortedPlayers != null) {
            string status = "";
            // The line, e.g. "<team0> 2 / 1 <team1> [time]", is only sent during play with more
            // than one sorted player.
            if(match.state == MatchState.InProgress && Scoreboard.instance.sortedPlayers.Count > 1) {
                status += teams.teams[0].name + " " +
                    teams.teams[0].score + " / " + teams.teams[1].score + " " +
                    teams.teams[1].name + " [" + Scoreboard.instance.timeText.text + "]";
                HUD.instance.Status(status);
            }
        }
    }
    
    int GetBaseIndex(Flag flag) {
        for(int i = 0; i < bases.Count; i++) {
            if(bases[i].flag == flag) {
                 return i;
            }
        }
        return -1;
    }

    /// <summary>
    /// Returns false as soon as another flag is capturable and not safe; with no other flags it
    /// returns true. ShowWarning uses it to choose between the timed alarm and the lockdown
    /// message.
    /// </summary>
    public bool AreFlagsSafeBesides(Flag flag) {
        for(int i = 0; i < bases.Count; i++) {
            Flag f = bases[i].flag;
            if(f != flag && f.Capturable && !f.safe) {
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Team 1 is offside when any living team-1 player is further left than the leftmost living
    /// team-0 player minus offsideDistance; team 0 mirrors this to the right. Example:
    /// offsideDistance 10 and leftmost team-0 player at x = 50 make a team-1 player at x = 35
    /// offside. With no living opponents the infinity sentinel stays and the result is false.
    /// </summary>
    public bool IsTeamOffside(int number) {
        if(allowOffsideEnemies) {
            return false;
        }
        float pinned = offsideDistance;
        if(number == 1) {
            float minPosition = Mathf.Infinity;
            foreach(Player p in Players.instance.GetAlive()) {
                if(p.controlled.GetComponent<Team>().Number == 0) {
                    if(p.controlled.transform.position.x < minPosition) {
                        minPosition = p.controlled.transform.position.x;
                    }
                }
            }
            if(minPosition < Mathf.Infinity) {
                foreach(Player p in Players.instance.GetAlive()) {
                    if(p.controlled.GetComponent<Team>().Number == 1) {
                        if(p.controlled.transform.position.x < minPosition - pinned) {
                            return true;
                        }
                    }
                }
            }
        } else if(number == 0) {
            float maxPosition = Mathf.NegativeInfinity;
            foreach(Player p in Players.instance.GetAlive()) {
                if(p.controlled.GetComponent<Team>().Number == 1) {
                    if(p.controlled.transform.position.x > maxPosition) {
                        maxPosition = p.controlled.transform.position.x;
                    }
                }
            }
            if(maxPosition > Mathf.NegativeInfinity) {
                foreach(Player p in Players.instance.GetAlive()) {
                    if(p.controlled.GetComponent<Team>().Number == 0) {
                        if(p.controlled.transform.position.x > maxPosition + pinned) {
                            return true;
                        }
                    }
                }
            }
        }
        return false;
    }
    
    void ShowWarning() {
        Controls local = Players.instance.GetLocalPlayerControlled();
        HUD hud = HUD.instance;
        if(hud) {
            // The arrow is cleared every step, so it only shows while a check below sets it again.
            hud.SetDirection(0, 0);
        }
        if(hud && Players.instance && local != null && !local.GetComponent<StandardObject>().Dead) {
            hud.PowerupCancel();
            if(match.state == MatchState.InProgress) {
                int localTeam = local.GetComponent<Team>().Number;
                
                // Pointing at the enemy base    
                Flag targetFlag = null;
                // The target is the first capturable base of another team in list order, not the
                // nearest.
                for(int i = 0; i < bases.Count; i++) {
                    Base b = bases[i];
                    if(b.team.Number != localTeam && b.flag.Capturable) {
                        targetFlag = b.flag;
                        break;
                    }
                }
                if(targetFlag) {
                    float direction = (targetFlag.transform.position - local.transform.position).magnitude;
                    // Beyond 70% of the camera's world width an arrow points toward the target;
                    // within 12 units an offside player is warned and pointed left for team 0 or
                    // right for team 1.
                    if(direction > GameCamera.worldScreenWidth*.7f) {
                        hud.SetDirection(targetFlag.transform.position.x < local.transform.position.x ? -1 : 1, 0);
                    } else {
                        if(direction < 12f) {
                            if((team0Offside && localTeam == 0) || (team1Offside && localTeam == 1)) {
                                hud.Powerup("YOU ARE OFFSIDE!", .1f);
                                hud.SetDirection(localTeam == 0 ? -1 : 1, 0);
                            }
                        }
                    }
                }
                
                // My base captured
                for(int i = 0; i < bases.Count; i++) {
                    Base b = bases[i];
                    // This check covers flags not of the local team; Powerup gets the remaining
                    // capture time, timeToCapture minus captureTime, as its duration.
                    if(b.flag.Capturable && b.baseCapture != null && b.baseCapture.AllowCapturing() && b.baseCapture.attackers > 0 && b.flag.team.Number != localTeam) {
                        hud.Powerup("CAPTURING...   ", b.baseCapture.timeToCapture - b.baseCapture.captureTime, capturingColor);
                        hud.SetDirection(0, 0);
                    }
                }
                
                // Distract capturing
                for(int i = 0; i < bases.Count; i++) {
                    Base b = bases[i];
                    if(b.flag.Capturable && b.baseCapture != null && b.baseCapture.attackers > 0 && b.flag.team.Number == localTeam) {
                        // Without lockdowns, an attack on a local-team flag raises the timed alarm
                        // only when every other flag is safe; otherwise the lockdown message is
                        // shown for 0.1 s and reissued each step.
                        if(allowLockdowns || AreFlagsSafeBesides(b.flag)) {
                            if(b.baseCapture.AllowCapturing()) {
                                hud.Powerup("ENEMIES IN BASE!   ", b.baseCapture.timeToCapture - b.baseCapture.captureTime);
                                hud.SetDirection(local.transform.position.x < b.flag.transform.position.x ? 1 : -1, 0);
                            }
                        } else if(!allowLockdowns) {
                            hud.Powerup("ENEMIES IN BASE - LOCKDOWN!", .1f);
                            hud.SetDirection(0, 0);
                        }
                    }                    
                }                
            }
        }
    }

    public void OnCreateGameObject(IGameEvent ev) {
        if(this == null) {
            return;
        }
        // Bases are recognised by the sender's name containing "Basecamp"; a flag already listed
        // is not added twice.
        if(ev.Sender.name.Contains("Basecamp")) {
            Flag flag = ev.Sender.GetComponentInChildren<Flag>();
            if(flag && GetBaseIndex(flag) < 0) {
                bases.Add(new Base {
                    team = ev.Sender.GetComponent<Team>(),
                    flag = flag
                });
            }
        }
    }

    public void OnDestroyGameObject(IGameEvent ev) {
        if(this == null) {
            return;
        }
        if(ev.Sender.name.Contains("Basecamp")) {
            Flag flag = ev.Sender.GetComponentInChildren<Flag>();
            int index = GetBaseIndex(flag);
            if(index >= 0) {
                bases.RemoveAt(index);
            }
        }
    }
}
