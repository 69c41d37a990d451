/*
 * On clients, shows the first two teams' names and scores next to the scoreboard time while a
 * match runs, and at match end plays a win, tie or loss sound and notice for the local player's
 * team. Dedicated servers disable the component.
 */
using UnityEngine;
using UnityEngine.UI;

public class CountKills: Modifiable {
    Match match;
    MatchEffects matchEffects;
    Teams teams;

    void Start() {
        match = GetComponent<Match>();
        teams = GetComponent<Teams>();
        matchEffects = GetComponent<MatchEffects>();

        if(!Net.IsDedicated) {
            EventAggregator.AddListener(EventAggregator.Events.MatchEnd, OnMatchEnded);
        } else {
            // Disabling stops Update, so a dedicated server never builds the status text.
            enabled = false;
        }
    }

    void OnDestroy() {
        EventAggregator.RemoveListener(EventAggregator.Events.MatchEnd, OnMatchEnded);
    }

    void Update() {
        var s = Scoreboard.instance.timeText.text;

        if(match.state == MatchState.InProgress && Players.instance.GetPlayersCount() > 1) {
            // Only teams 0 and 1 are shown, formatted as "time  NameA scoreA / scoreB NameB".
            s += "  " + teams.teams[0].name + " " + teams.teams[0].score + " / " + teams.teams[1].score + " " + teams.teams[1].name;
            HUD.instance.Status(s);
        }

    }

    private void OnMatchEnded(IGameEvent ev) {
        if(this == null)
            return;

        if(Players.instance.GetPlayersCount() > 1) {
            var p = Players.instance.GetLocalPlayer();

            if(p) {
                var team = (int)p.props["team"];
                // (team + 1) % 2 picks the opposing team: team 0 is compared with 1 and team 1
                // with 0.
                if(teams.teams[team].score > teams.teams[(team + 1) % 2].score) {
                    matchEffects.PlayMatchSound("Orchestral:Win");
                    HUD.instance.Notify("YOUR TEAM WINS!", HUD.instance.defaultNotifierColor);
                } else if(teams.teams[team].score == teams.teams[(team + 1) % 2].score) {
                    matchEffects.PlayMatchSound("Orchestral:Timeout");
                    HUD.instance.Notify("IT'S A TIE", HUD.instance.defaultNotifierColor);
                } else {
                    matchEffects.PlayMatchSound("Orchestral:Lose");
                    HUD.instance.Notify("YOUR TEAM LOST", HUD.instance.defaultNotifierColor);
                }
            }
        }
    }
}
