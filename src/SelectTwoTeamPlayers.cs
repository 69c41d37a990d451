/*
 * Runs the two-team lobby: each player appears in one of two draggable lists, and the list that
 * holds a player decides that player's team. On the server, Update writes team 0 for the first
 * list and team 1 for the second into each player's props every frame, and enables dragging.
 * Clients have dragging turned off and instead rebuild a player's item when a team-change event
 * arrives. Join and leave events add or remove items and switch the add-bot buttons against
 * GameServer.MaxPlayers, and OK hands control back to SelectGame.StartGame.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using Beebyte.Obfuscator;

public class SelectTwoTeamPlayers : SelectPlayers
{
    public ScrollableList team1Players;
	public ScrollableList team2Players;
	public Button addBot1Button;
	public Button addBot2Button;
	/// <summary>
	/// Once set, every bot that joins is placed in this list whatever its team prop says. The most
	/// recent add-bot button click decides which list it is.
	/// </summary>
	ScrollableList botAddToList;

    protected override void Awake()
    {
        base.Awake();

        BeginTransitionStarted.AddListener(Begin);

        EventAggregator.AddListener(EventAggregator.Events.Player_Joined, OnPlayerJoin);
        EventAggregator.AddListener(EventAggregator.Events.Player_Left, OnPlayerLeft);
        EventAggregator.AddListener(EventAggregator.Events.Player_Team, OnPlayerChangedTeam);
    }
   
    void OnDestroy()
    {   
        EventAggregator.RemoveListener(EventAggregator.Events.Player_Joined, OnPlayerJoin);
        EventAggregator.RemoveListener(EventAggregator.Events.Player_Left, OnPlayerLeft);
        EventAggregator.RemoveListener(EventAggregator.Events.Player_Team, OnPlayerChangedTeam);
    }

    protected override void Update()
    {
        base.Update();

        AssignTeams();
    }

    /// <summary>
    /// Rebuilds both lists from the current players when the entry transition starts. When the
    /// count check passes, SetPlayerTeam reassigns each player. Starting from empty lists, with
    /// each item added before the next check, this gives team 1, then 0, then 1.
    /// </summary>
    void Begin()
    {
        team1Players.Clear();
        team2Players.Clear();

        bool firstHalfIsTeam2 = false;

        if (team2Players.items.Count + 1 > team1Players.items.Count)
        {
            firstHalfIsTeam2 = true;
        }

        foreach (var player in Players.instance.players)
        {
            if (firstHalfIsTeam2)
            {
                SetPlayerTeam(player);
            }

            AddTeamPlayerItem(player);
        }
    }

    void AddTeamPlayerItem(Player player)
    {
        AddPlayerItem(GetTeamList(player), player);
    }

    ScrollableList GetTeamList(Player player)
    {
        if (player.IsBot() && botAddToList)
        {
            return botAddToList;
        }

        // A team prop of 1 maps to the second list and any other value maps to the first. The prop
        // must hold an int, or the unboxing cast throws.
        return (int)player.props["team"] == 1 ? team2Players : team1Players;
    }

    void AssignTeams()
    {
        AssignTeam(team1Players, 0);
        AssignTeam(team2Players, 1);
    }

    /// <summary>
    /// Runs every frame, so on the server, dragging an item to the other list changes that player's
    /// team straight away.
    /// </summary>
    void AssignTeam(ScrollableList list, int team)
    {
        foreach (var child in list.items)
        {
            var item = child.GetComponent<DraggableItem>();
            var player = item.tagObject as Player;

            if (Net.IsServer)
            {
                player.props["team"] = team;
                item.enabled = true;
            }
            else
            {   
                item.enabled = false;
            }
        }
    }

    [SkipRename]
    public void OnOKClicked()
    {
        PlaySoundEvent("Plus");
        selectGame.StartGame();
    }

    [SkipRename]
    public void OnBackClicked()
    {
        if (!Net.IsServer) return;
        Back();
    }

    [SkipRename]
    public void OnAddBot1Clicked()
    {
		// A bot is only requested while the player count is below the cap.
		if (Players.instance.GetPlayersCount() < GameServer.MaxPlayers)
		{
			botAddToList = team1Players;
			Global.FillBotsCount++;
		}

    }

    [SkipRename]
    public void OnAddBot2Clicked()
    {
		if (Players.instance.GetPlayersCount() < GameServer.MaxPlayers)
		{
			botAddToList = team2Players;
			Global.FillBotsCount++;
		}
    }

    /// <summary>
    /// Places a player on the smaller side: team 0 only when the second list is strictly larger, so
    /// ties go to team 1. For example, 2 against 2 gives team 1, and 2 against 3 gives team 0.
    /// </summary>
    void SetPlayerTeam(Player player)
    {
        if (team2Players.items.Count > team1Players.items.Count)
        {
            player.props["team"] = 0;
        }
        else
        {
            player.props["team"] = 1;
        }
    }

    void OnPlayerJoin(IGameEvent e)
    {
        // Unity's overloaded == reports a destroyed component as null, so events that arrive after
        // destruction stop here.
        if (this == null) { return; }

		var pe = e as GlobalPlayerEvent;
		var player = pe.Player;

        SetPlayerTeam(player);
		AddTeamPlayerItem(player);

		// Both add-bot buttons are turned off exactly at the cap, and OnPlayerLeft turns them back
		// on.
		if (Players.instance.GetPlayersCount() == GameServer.MaxPlayers)
		{
			addBot1Button.interactable = false;
			addBot2Button.interactable = false;
		}
    }

    void OnPlayerLeft(IGameEvent e)
    {
        if (this == null) { return; }

		var pe = e as GlobalPlayerEvent;
        var player = pe.Player;

        RemovePlayerItem(team1Players, player);
        RemovePlayerItem(team2Players, player);

		if (Players.instance.GetPlayersCount() < GameServer.MaxPlayers)
		{
			addBot1Button.interactable = true;
			addBot2Button.interactable = true;
		}
    }

    void OnPlayerChangedTeam(IGameEvent e)
    {
        if (this == null) { return; }

        // On the server the prop was taken from the lists, so they already match. Clients move the
        // item to the list that matches the new team prop.
        if (!Net.IsServer)
        {
            var pe = e as GlobalPlayerEvent;
            var player = pe.Player;

            SelectPlayers.RemovePlayerItem(team1Players, player);
            SelectPlayers.RemovePlayerItem(team2Players, player);
            AddTeamPlayerItem(pe.Player);
        }
    }
}
