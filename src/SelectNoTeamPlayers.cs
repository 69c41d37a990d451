/*
 * Player-selection screen for modes without teams. It lists every player and keeps the list in
 * step with join and leave events. On OK, it puts all listed players in team 0 before starting the
 * game. The add-bot button is disabled once the player count reaches the server maximum.
 */
using UnityEngine;
using UnityEngine.Events;
using Beebyte.Obfuscator;
using UnityEngine.UI;

public class SelectNoTeamPlayers : SelectPlayers {

	public ScrollableList noTeamPlayers;

	public Button addBotButton;

	protected override void Awake() {
		base.Awake();
		BeginTransitionStarted.AddListener(Begin);
		EventAggregator.AddListener(EventAggregator.Events.Player_Joined, OnPlayerJoin);
		EventAggregator.AddListener(EventAggregator.Events.Player_Left, OnPlayerLeft);
	}

	void OnDestroy() {
		EventAggregator.RemoveListener(EventAggregator.Events.Player_Joined, OnPlayerJoin);
		EventAggregator.RemoveListener(EventAggregator.Events.Player_Left, OnPlayerLeft);
	}

	void Begin() {
		// The list is rebuilt from scratch when the screen transition begins, resetting every
		// player's team to 0.
		noTeamPlayers.Clear();
		foreach(Player player in Players.instance.players) {
			player.props["team"] = 0;
			AddPlayerItem(player);
		}
	}

	void AddPlayerItem(Player player) {
		AddPlayerItem(noTeamPlayers, player);
	}

	[SkipRename]
	public void OnOKClicked() {
		// Only the server confirms; clicks on other clients do nothing.
		if(!Net.IsServer)
			return;

		foreach(RectTransform item in noTeamPlayers.items) {
			var tagPlayer = item.GetComponent<DraggableItem>().tagObject as Player;
			tagPlayer.props["team"] = 0;
		}
		OK();
	}

	[SkipRename]
	public void OnBackClicked() {
		if(!Net.IsServer)
			return;

		Back();
	}

	[SkipRename]
	public void OnAddBotClicked() {
		int count = Players.instance.GetPlayersCount();
		int max = GameServer.MaxPlayers;

	}

	void OnPlayerJoin(IGameEvent e) {
		// Unity's null check catches a destroyed screen that is still subscribed to the events.
		if(this == null)
			return;

		var eve = e as GlobalPlayerEvent;
		AddPlayerItem(eve.Player);

		if(Players.instance.GetPlayersCount() == GameServer.MaxPlayers) {
			addBotButton.interactable = false;
		}
	}
	void OnPlayerLeft(IGameEvent e) {
		if(this == null)
			return;

		var eve = e as GlobalPlayerEvent;
		RemovePlayerItem(noTeamPlayers, eve.Player);

		if(Players.instance.GetPlayersCount() < GameServer.MaxPlayers) {
			addBotButton.interactable = true;
		}
	}
}
