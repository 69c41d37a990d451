/*
 * Keeps two teams within an allowed head-count gap by moving at most one player to the other team
 * whenever a player joins or leaves. Only the server does this.
 */
using System.Linq;
using System.Collections.Generic;
using UnityEngine;
using Newtonsoft.Json;

[RequireComponent(typeof(Teams))]
[DisallowMultipleComponent]
public class BalanceTeams : Modifiable
{
	[JsonProperty("UnbalancedDifferenceAdd")]
	public int unbalancedDifferenceAdd = 0;
	private Teams teams;
	private bool debug = false;

	void Awake()
	{
		teams = GetComponent<Teams>();

		EventAggregator.AddListener(EventAggregator.Events.Player_Joined, OnPlayerJoined);
		EventAggregator.AddListener(EventAggregator.Events.Player_Left, OnPlayerLeft);
	}

	void Start()
	{

    }

    void OnDestroy()
    {
		EventAggregator.RemoveListener(EventAggregator.Events.Player_Joined, OnPlayerJoined);
		EventAggregator.RemoveListener(EventAggregator.Events.Player_Left, OnPlayerLeft);
    }

    void OnPlayerJoined(IGameEvent e)
    {
		// A destroyed Unity component still registered with the static aggregator compares equal
		// to null, so the handler bails out instead of touching it.
		if (this == null || !enabled)
			return;

		GlobalPlayerEvent evt = e as GlobalPlayerEvent;
		UpdateBalance(evt.Player);
	}

	void OnPlayerLeft(IGameEvent e)
	{
		if (this == null || !enabled)
			return;

		GlobalPlayerEvent evt = e as GlobalPlayerEvent;
		UpdateBalance(evt.Player);
	}

	void UpdateBalance(Player player)
	{
		if (!Net.IsServer)
			return;

		if (debug)
        {
			Debug.Log("No team balancing - debug on");
			return;
        }

		if (teams.GetTeamsCount() == 2) // only 2 teams implemented
		{
            var otherPlayers = Players.instance.GetPlayersOfTeam(0);
			var humanPlayers = Players.instance.GetPlayersOfTeam(1);

			// With unbalancedDifference 1 and unbalancedDifferenceAdd 0, a 4-to-2 split exceeds 2
			// + 1, so the newest team-0 player is switched to team 1. A 3-to-2 split is left
			// alone.
			if (otherPlayers.Count > humanPlayers.Count + GameplaySettings.instance.unbalancedDifference + unbalancedDifferenceAdd)
				GetNewestPlayer(otherPlayers).props["team"] = 1;
			else if (humanPlayers.Count > otherPlayers.Count + GameplaySettings.instance.unbalancedDifference + unbalancedDifferenceAdd)
				GetNewestPlayer(humanPlayers).props["team"] = 0;
		}
    }

	Player GetNewestPlayer(List<Player> players)
	{
        // Keeps the player with the highest joinTime, with ties going to the later list entry. A
        // player whose joinTime is 0 replaces the current pick whenever it is reached.
        return players.Aggregate((acc, val) => (val.joinTime >= acc.joinTime || val.joinTime == 0) ? val : acc);
	}
}
