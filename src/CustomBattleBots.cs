/*
 * Builds the bot roster for a custom battle: a list of player and bot entries spread across team
 * panels, plus a difficulty choice shared through a static field. Start must run before Show,
 * because it wires the buttons and toggles and finds the parent settings that Show and the other
 * methods use. Show lays out the team panels from the selected rules and seeds the local player
 * and default bots when the roster is empty. It redeals everyone across the teams whenever the
 * rules differ from the last managed showing. CreateBots then turns the roster into Bots dummies
 * and the human's join team.
 */
using System.Collections.Generic;
using UnityEngine;
using System.Linq;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using UnityEngine.Events;

public class CustomBattleBots : MonoBehaviour
{
	public Toggle[] difficulty;
	public GameObject[] teamPanels;
	public Sprite botIcon;
	public Sprite playerIcon;

	public int maxPlayers = 64;
	public List<DummyPlayer> players = new List<DummyPlayer>();

	/// <summary>
	/// Static, so the chosen difficulty outlives this panel; Start reapplies it to the toggles.
	/// </summary>
	private static int savedDifficulty;

	private int teamsCount;
	private GameObject lastRules;
	private CustomBattleSettings settings;

	/// <summary>
	/// Links a nick to its UI entry; the entry's tagObject points back to it, which OnItemRemoved
	/// relies on.
	/// </summary>
	public class DummyPlayer
	{
		public string nick;
		public DraggableItem draggable;
	}

	void Start()
	{
		foreach (Toggle toggle in difficulty) {
			toggle.onValueChanged.AddListener(OnDifficultyClicked);
		}

		SelectDifficulty(savedDifficulty);

		foreach (GameObject teamPanel in teamPanels) {
			teamPanel.GetComponentInChildren<Button>().onClick.AddListener(OnAddBotClick);
		}

		settings = GetComponentInParent<CustomBattleSettings>();
	}

	public void Clear()
	{
		players.Clear();

		for (int i = 0; i < teamPanels.Length; i++) {
			teamPanels[i].GetComponentInChildren<ScrollableList>().Clear();
		}
	}

	public void Show(bool manageBots)
	{
		settings.botsPanel.SetActive(true);

		foreach (GameObject team in teamPanels) {
			team.GetComponentInChildren<Button>().interactable = false;
		}

		settings.rulesList.gameObject.SetActive(false);
		settings.levelsList.gameObject.SetActive(false);

		// Clearing lastRules here means the next managed Show always counts as a rules change and
		// redeals the teams.
		if (!manageBots) {
			lastRules = null;
			return;
		}

		teamsCount = 0;
		GameObject selectedRules = settings.GetSelectedRules();
		if (selectedRules) {
			Teams rulesTeams = selectedRules.GetComponent<Teams>();
			// Rules without a Teams component give a count of 1, so the redeal below sends every
			// entry to the first panel's list.
			teamsCount = rulesTeams ? rulesTeams.GetTeamsCount() : 1;

			for (int i = 0; i < teamPanels.Length; i++) {
				bool activeTeam = rulesTeams && i < teamsCount;

				GameObject team = teamPanels[i];
				team.SetActive(activeTeam);
				team.GetComponentInChildren<Button>().interactable = activeTeam;
				Color teamColor = activeTeam ? rulesTeams.teams[i].color : Color.black;
				teamColor.a = 0.15f;
				team.GetComponent<Image>().color = teamColor;
			}

			BalanceTeams balance = selectedRules.GetComponent<BalanceTeams>();
			if (balance) {
				balance.unbalancedDifferenceAdd = 999;
			}
		}

		// Only on an empty roster: the local player goes in first with canRemove false, which is
		// how CreateBots later tells the human from the bots.
		if (players.Count == 0) {
			AddPlayerItem(teamPanels[0].GetComponentInChildren<ScrollableList>(), MainMenuPlayer.PlayerName, false);

			if (settings.ShouldShowBotsTeams()) {
				for (int i = 0; i < settings.defaultBotsCount; i++) {
					AddPlayerItem(teamPanels[0].GetComponentInChildren<ScrollableList>(), Bots.GetRandomBotName(), true);
				}
			}
		}

		// Redeals after a shuffle by always filling the emptiest team, e.g. 5 entries over 2 teams
		// end as 3 and 2.
		if (teamsCount > 0 && lastRules != settings.GetSelectedRules()) {
			Helper.Shuffle(players);

			for (int i = 0; i < teamPanels.Length; i++) {
				teamPanels[i].GetComponentInChildren<ScrollableList>().items.Clear();
			}

			foreach (DummyPlayer player in players) {
				player.draggable.list = GetTeamListWithLeastPlayers();
				player.draggable.list.Add(player.draggable.gameObject.name, player.draggable.gameObject);
			}
		}

		lastRules = settings.GetSelectedRules();

		// Counts every entry but the local player, so a Clear followed by Show restores the same
		// number of bots.
		settings.defaultBotsCount = players.Count - 1;
	}

	private void OnDifficultyClicked(bool isOn)
	{
		// The sending toggle is found through the current selection rather than isOn, so both on
		// and off events reselect it.
		GameObject selected = EventSystem.current.currentSelectedGameObject;

		for (int i = 0; i < difficulty.Length; i++) {
			if (difficulty[i].gameObject == selected) {
				SelectDifficulty(i);
				break;
			}
		}

		Bots.instance.difficulty = savedDifficulty;
	}

	private void SelectDifficulty(int diff)
	{
		savedDifficulty = diff;

		foreach (Toggle toggle in difficulty) {
			CustomBattleSettings.SetItemSelected(toggle.GetComponent<RectTransform>(), false);
		}
		CustomBattleSettings.SetItemSelected(difficulty[diff].GetComponent<RectTransform>(), true);
	}

	private void OnAddBotClick()
	{
		// The cap counts the human entry too.
		if (players.Count >= maxPlayers) {
			return;
		}

		// Goes from the pressed button up to its panel, so the bot joins the team whose button was
		// clicked.
		ScrollableList list = EventSystem.current.currentSelectedGameObject.transform.parent.GetComponentInChildren<ScrollableList>();
		AddPlayerItem(list, Bots.GetRandomBotName(), true);
	}

	private void AddPlayerItem(ScrollableList list, string nick, bool bot)
	{
		GameObject item = list.Add(nick, null);
		DraggableItem draggableItem = item.GetComponent<DraggableItem>();

		draggableItem.canRemove = bot;
		draggableItem.OnRemoved.AddListener(OnItemRemoved);

		draggableItem.GetComponentInChildren<Image>().sprite = bot ? botIcon : playerIcon;

		DummyPlayer dummy = new DummyPlayer { nick = nick, draggable = draggableItem };
		draggableItem.tagObject = dummy;
		players.Add(dummy);
	}

	private void OnItemRemoved(DraggableItem item)
	{
		DraggableItem draggable = item.GetComponent<DraggableItem>();
		if (draggable == null) {
			return;
		}

		// Entries with no tagObject are not removed, but the selection is still cleared.
		DummyPlayer dummy = (DummyPlayer) draggable.tagObject;
		if (dummy != null) {
			players.Remove(dummy);
			draggable.list.Remove(draggable.GetComponent<RectTransform>());
			Destroy(draggable.gameObject);
		}

		EventSystem.current.SetSelectedGameObject(null);
	}

	/// <summary>
	/// With strict less-than, ties go to the lower team index; with teamsCount 0 the loop never
	/// runs and null comes back.
	/// </summary>
	private ScrollableList GetTeamListWithLeastPlayers()
	{
		ScrollableList list = null;
		int leastPlayersCount = 100000;

		for (int i = 0; i < teamsCount; i++) {
			ScrollableList itemList = teamPanels[i].GetComponentInChildren<ScrollableList>();
			if (itemList.items.Count < leastPlayersCount) {
				leastPlayersCount = itemList.items.Count;
				list = itemList;
			}
		}

		return list;
	}

	private int GetTeamFromList(ScrollableList list)
	{
		for (int i = 0; i < teamPanels.Length; i++) {
			if (teamPanels[i].GetComponentInChildren<ScrollableList>() == list) {
				return i;
			}
		}

		// A list not found on any panel falls back to team 0.
		return 0;
	}

	/// <summary>
	/// Reads each entry's current list, so it must run after the user has finished dragging entries
	/// between teams.
	/// </summary>
	public void CreateBots()
	{
		Bots.instance.dummies.Clear();

		foreach (DummyPlayer dummy in players) {
			int team = GetTeamFromList(dummy.draggable.list);

			if (!dummy.draggable.canRemove) {
				NewConnection.joinTeam = team;
			}
			else {
				Bots.instance.dummies.Add(new Bots.DummyBot { nick = dummy.nick, team = team });
			}
		}

		Global.FillBotsCount = Bots.instance.dummies.Count();
	}
}
