using System.Collections.Generic;
using PlayFab;
using PlayFab.ClientModels;
using UnityEngine;

/// <summary>
/// The game's statistics on the backend: kills and matches won of the signed-in player, and the
/// leaderboards of the main menu.
/// </summary>
public class Leaderboards : MonoBehaviour {
    // What this session has added to each statistic, since the backend keeps the value it was sent.
    readonly Dictionary<string, int> sent = new Dictionary<string, int>();

    public void GetLeaderboard(string statistic, int count, ScrollableList list) {
        if (!PlayFabClientAPI.IsClientLoggedIn() || list == null) {
            return;
        }
        PlayFabClientAPI.GetLeaderboard(new GetLeaderboardRequest { StatisticName = statistic, MaxResultsCount = count }, result => {
            list.Clear();
            foreach (PlayerLeaderboardEntry entry in result.Leaderboard) {
                list.Add((entry.Position + 1) + ". " + entry.DisplayName + " " + entry.StatValue);
            }
        }, error => Debug.LogWarning("Leaderboard " + statistic + ": " + error.GenerateErrorReport()));
    }

    /// <summary>Counts a kill for the killer when the killer plays on this machine.</summary>
    public void SendEvent_Killed(Player victim, Player killer) {
        if (killer && killer.IsLocal()) {
            AddStatistic("kills");
        }
    }

    /// <summary>Counts a won match when the local player tops the scoreboard.</summary>
    public void SendEvent_Match_Ended(Scoreboard scoreboard) {
        if (scoreboard && scoreboard.sortedPlayers != null && scoreboard.sortedPlayers.Count > 0 && scoreboard.sortedPlayers[0].IsLocal()) {
            AddStatistic("matches_won");
        }
    }

    void AddStatistic(string statistic) {
        if (!PlayFabClientAPI.IsClientLoggedIn()) {
            return;
        }
        int value;
        sent.TryGetValue(statistic, out value);
        sent[statistic] = ++value;
        PlayFabClientAPI.UpdatePlayerStatistics(new UpdatePlayerStatisticsRequest {
            Statistics = new List<StatisticUpdate> { new StatisticUpdate { StatisticName = statistic, Value = value } }
        }, result => { }, error => Debug.LogWarning("Statistic " + statistic + ": " + error.GenerateErrorReport()));
    }
}
