/*
 * Shows a scoreboard that the player can open and close, listing each team's players with score,
 * kills, deaths and ping, plus room, mode, map and team score labels. Scoreboard finds the object
 * tagged Rules the first time a refresh sees it. It then refreshes the labels and every TeamPanel
 * on player join, leave and team change events, when the local player is added, and on a timer in
 * Update. Each TeamPanel keeps one cloned row per player of its team, creating or destroying rows
 * to match the count and filling them in score order. The static helpers sort players by score and
 * pick all players tied at the top score.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Rewired;
using UnityEngine;
using TMPro;
using System.Threading;
using UnityEngine.SceneManagement;

using UnityEngine.UI;


public class Scoreboard : MonoBehaviour {
    
    /// <summary>
    /// Set only when exactly one Scoreboard exists at Awake, and cleared on destroy only by the
    /// instance that holds it.
    /// </summary>
    public static Scoreboard instance;
	
	/// <summary>
	/// TeamPanel uses its scaleFactor to space the rows it creates.
	/// </summary>
	[HideInInspector] public Canvas canvas;

    /// <summary>
    /// Minimum seconds between timed refreshes in Update; with 0.5 the rows refresh at most twice a
    /// second.
    /// </summary>
    [Space(10)]
    public float updateSecs = 0.5f;

    /// <summary>
    /// UpdateLabels matches panels to teams by list index for visibility, but UpdatePlayerEntries
    /// matches them by teamNum for tint.
    /// </summary>
    public List<TeamPanel> teamPanels;
    /// <summary>
    /// Every player across all teams, ordered by descending score and rebuilt on each refresh.
    /// </summary>
    [HideInInspector] public List<Player> sortedPlayers;
    
    [Space (10)]
    public GameObject mainPanel;
    [Space(10)]
    public UnityEngine.UI.Text gamemodeText;
    public UnityEngine.UI.Text roomText;
    public UnityEngine.UI.Text mapText;
    public UnityEngine.UI.Text timeText;
    public UnityEngine.UI.Text timeDescText;
    public UnityEngine.UI.Text teamScoreText;

    float lastUpdateTime;

    /// <summary>
    /// Found by the Rules tag on the first refresh that sees it; while it is null the panel stays
    /// hidden and cannot be opened.
    /// </summary>
    GameObject rules;

    void Awake()
	{
        if (FindObjectsOfType<Scoreboard>().Length == 1)
        {
            instance = this;
        }
		
		canvas = GetComponent<Canvas>();
		
		// Starts hidden; the Scoreboard button opens it.
		mainPanel.SetActive (false);
		EventAggregator.AddListener (EventAggregator.Events.Player_Joined, OnPlayerJoined);
		EventAggregator.AddListener (EventAggregator.Events.Player_Left, OnPlayerLeft);
		EventAggregator.AddListener (EventAggregator.Events.Player_Team, OnPlayerChangedTeam);
		EventAggregator.AddListener (EventAggregator.Events.OnGlobalPlayerAdded, OnLevelLoaded);

        SceneManager.sceneLoaded += OnSceneLoaded;

        roomText.text = mapText.text = teamScoreText.text = gamemodeText.text = timeDescText.text = timeText.text = "";
    }

    void Start ()
    {
        // While rules is still null, UpdateLabels only hides the panel; UpdatePlayerEntries then
        // searches for the Rules object and, if it finds it, fills the labels.
        UpdateLabels();
		UpdatePlayerEntries ();
	}
	
	void OnDestroy ()
	{
		EventAggregator.RemoveListener (EventAggregator.Events.Player_Joined, OnPlayerJoined);
		EventAggregator.RemoveListener (EventAggregator.Events.Player_Left, OnPlayerLeft);
		EventAggregator.RemoveListener (EventAggregator.Events.Player_Team, OnPlayerChangedTeam);
		EventAggregator.RemoveListener (EventAggregator.Events.OnGlobalPlayerAdded, OnLevelLoaded);

        if (instance == this)
        {
            instance = null;
        }
    }
	
	/// <summary>
	/// A single-mode load closes the scoreboard; additive loads leave it as it is.
	/// </summary>
	void OnSceneLoaded (Scene scene, LoadSceneMode mode)
	{
		if (mode == LoadSceneMode.Additive)
			return;
		
		SetOn (false);
	}

    void UpdateLabels()
    {
        if (rules == null)
        {
            mainPanel.SetActive(false);
            return;
        }

        // Shows Offline when no public address is registered, otherwise the server name followed
        // by the address in parentheses.
        roomText.text = string.IsNullOrEmpty(DedicatedServerRegister.PublicAddress) ? "Offline" : GameServer.Name + "  ( " + DedicatedServerRegister.PublicAddress + " )";
        gamemodeText.text = Thread.CurrentThread.CurrentCulture.TextInfo.ToTitleCase(rules.name.ToUpper());
        mapText.text = Thread.CurrentThread.CurrentCulture.TextInfo.ToTitleCase(Map.GetLevelName().ToUpper());

        Teams teams = rules.GetComponent<Teams>();
        // Without a Teams component only the first panel is shown, as a single list.
        int numTeams = teams != null ? teams.GetTeamsCount() : 1;
        for (int i = 0; i < teamPanels.Count; i++)
        {
            TeamPanel teamPanel = teamPanels[i];
            // Panels past the team count are hidden; with 2 teams and 4 panels, panels 2 and 3 are
            // turned off.
            teamPanel.panel.gameObject.SetActive(i < numTeams);
            if (teams && i < numTeams)
            {
                teamPanel.panel.GetComponent<Image>().color = teams.teams[i].color;
            }
        }
    }

    void Update ()
    {
        // Dedicated builds outside the editor skip input and refreshes.
        if (Net.IsDedicatedNotInEditor)
            return;

        // The button flips the panel, but the panel only opens once rules have been found.
        if (ReInput.players.SystemPlayer.GetButtonDown ("Scoreboard"))
            mainPanel.SetActive(rules != null && !mainPanel.activeInHierarchy);
	
		// Throttles the full rebuild; lastUpdateTime starts at 0, so the first timed refresh
		// happens once Time.time passes updateSecs.
		if (Time.time - lastUpdateTime > updateSecs) {
			UpdatePlayerEntries ();
			lastUpdateTime = Time.time;
		}
	}
	
    public void SetOn(bool on)
    {
        if (mainPanel)
        {
            mainPanel.SetActive(on);
        }
    }

    // EVENTS -----------
    void PlayerEvent (IGameEvent e)
	{
        // Unity's equality treats a destroyed component as null, so a callback that arrives after
        // destruction does nothing.
        if (this == null)
            return;
		
        UpdatePlayerEntries ();
	}
    void OnPlayerJoined(IGameEvent e)
    {
        PlayerEvent(e);
    }
    void OnPlayerLeft(IGameEvent e)
    {
        PlayerEvent(e);
    }
    void OnPlayerChangedTeam(IGameEvent e)
    {
        PlayerEvent(e);
    }
    void OnLevelLoaded (IGameEvent e)
	{
        if (this == null)
            return;
		
		GlobalPlayerEvent g = e as GlobalPlayerEvent;
        // Only the local player's addition refreshes the labels and rows; additions of other
        // players are ignored here.
        if (g.Player && g.Player.IsLocal())
        {
			UpdateLabels ();
			PlayerEvent (e);
		}
	}

    void UpdatePlayerEntries ()
    {
        // There is nothing to list before the Players singleton exists.
        if (Players.instance == null)
            return;

        if (rules == null)
        {
            rules = GameObject.FindGameObjectWithTag("Rules");
            if (rules == null)
                return;
        }
        
        // Labels are refreshed on every row refresh, so panel visibility, tints and the map name
        // follow the current rules.
        UpdateLabels ();
		
		Teams teams = rules.GetComponent<Teams>();
        sortedPlayers = TeamPanel.GetSortedPlayers(Players.instance.players);

        foreach (TeamPanel teamPanel in teamPanels)
        {
            // Panel tints use teamNum as an index into teams.teams, so panels whose teamNum is
            // beyond the team count keep their tint.
            if (teams && teams.GetTeamsCount() > 1 && teamPanel.teamNum < teams.teams.Count)
                teamPanel.panel.GetComponent<Image>().color = teams.teams[teamPanel.teamNum].color; 
            teamPanel.UpdatePlayerEntries ();
        }

        // Team scores are written in pairs: even-indexed teams as NAME score followed by a colon,
        // odd-indexed ones as score NAME, with a line break between pairs. Teams Red 3, Blue 5 and
        // Green 1 give RED 3:5 BLUE, then a new line, then GREEN 1: .
        if (teams && teams.GetTeamsCount() > 1)
        {
            teamScoreText.transform.parent.gameObject.SetActive(true);
            teamScoreText.text = "";
            for (int i = 0; i < teams.teams.Count; i++)
            {
                TeamData team = teams.teams[i];
                if (i % 2 == 0)
                {
                    teamScoreText.text += team.name.ToUpper() + " " + team.score;
                    teamScoreText.text += ":";
                }
                else
                {
                    teamScoreText.text += team.score + " " + team.name.ToUpper();

                    if (i < teams.teams.Count - 1)
                    {
                        teamScoreText.text += "\n"; 
                    }
                }
            }
        }
        else
        {
            // With one team or none, the whole score box is hidden.
            teamScoreText.transform.parent.gameObject.SetActive(false);
        }
    }
}



/// <summary>
/// Serialized settings and row state for one team's column; its rows are clones of the playerEntry
/// template.
/// </summary>
[System.Serializable]
public class TeamPanel {
    /// <summary>
    /// Team number whose players this panel lists, and the index used for its tint in Scoreboard.
    /// </summary>
    public int teamNum;
    
    public Scoreboard scoreboard;
    public RectTransform panel;
    public RectTransform playerEntry;
	
	public Color playerEntryBgColor = Color.black;
    public Color localPlayerEntryBgColor = Color.black;

    /// <summary>
    /// Rows created so far, in display order; row i shows the i-th highest scorer of this team.
    /// </summary>
    [HideInInspector] public List<RectTransform> playerEntries;
    [HideInInspector] public List<Player> sortedPlayers;

    /// <summary>
    /// Fills one row's child texts, looked up by name; the index is shown as passed in, so the top
    /// scorer shows 0.
    /// </summary>
    void SetPlayerEntry (int index, Player player, GameObject entry)
    {
		entry.GetChildOfName("IndexText").GetComponent<Text>().text = index.ToString();
        var nameText = entry.GetChildOfName("NameText").GetComponent<TextMeshProUGUI>();
        nameText.text = player.nick;

        Player.Seclev seclev = (Player.Seclev)player.props["seclev"];
        if (seclev != Player.Seclev.None)
        {
            // A security level other than None is appended after the nick in brackets.
            nameText.text += " [" + seclev + "]";
        }

        // On the server, when the local player has a security level other than None, every name
        // also shows the player's id.
        if (Net.IsServer && Players.instance.GetLocalPlayer() && (Player.Seclev)Players.instance.GetLocalPlayer().props["seclev"] != Player.Seclev.None)
        {
            nameText.text += " [" + player.id + "]";
        }
        
        entry.GetChildOfName("ScoreText").GetComponent<Text> ().text = player.props["score"].ToString();
		entry.GetChildOfName("KillsText").GetComponent<Text> ().text = player.props["kills"].ToString();
        entry.GetChildOfName("DeathsText").GetComponent<Text> ().text = player.props["deaths"].ToString();
        entry.GetChildOfName("PingText").GetComponent<Text> ().text = player.ping + "ms";
        // The local player's row uses its own background color.
        entry.GetComponent<Image>().color = player.IsLocal() ? localPlayerEntryBgColor : playerEntryBgColor;
	}
    
    /// <summary>
    /// Clones the hidden template, parents the clone beside it without keeping world position, then
    /// places it below the existing rows.
    /// </summary>
    RectTransform CreatePlayerEntry () {
        var newEntry = UnityEngine.Object.Instantiate(playerEntry.gameObject);
        newEntry.SetActive(true);
        var newEntryRect = newEntry.GetComponent<RectTransform>();

        Vector3 entryPos = playerEntry.GetComponent<RectTransform>().position;
        newEntryRect.SetParent(playerEntry.transform.parent, false);
        // This runs before the new row is added to playerEntries, so Count is the new row's index.
        // With a 30-unit row and a scale factor of 2, the row at index 2 sits 2 × 31 × 2 = 124
        // units below the template.
        entryPos.y -= playerEntries.Count * (playerEntry.rect.height + 1) * scoreboard.canvas.scaleFactor;
        newEntryRect.position = entryPos;

        return newEntryRect;
    }

    public void UpdatePlayerEntries()
    {
        // The template itself stays hidden; only clones are shown.
        playerEntry.gameObject.SetActive(false);
        RectTransform entry;
        List<Player> players = Players.instance.GetPlayersOfTeam(this.teamNum);
		// Surplus rows are destroyed from the end, so the remaining rows keep their positions.
		while (playerEntries.Count > players.Count) {
			entry = playerEntries[playerEntries.Count - 1];
			playerEntries.Remove(entry);
			UnityEngine.Object.Destroy(entry.gameObject);
		}
        while (playerEntries.Count < players.Count)
        {
            playerEntries.Add(CreatePlayerEntry());
        }

        // Ordering here is per team and separate from Scoreboard.sortedPlayers.
        sortedPlayers = GetSortedPlayers(players);
        for (int i = 0; i < sortedPlayers.Count; i++)
        {
			entry = playerEntries[i];
            SetPlayerEntry(i, sortedPlayers[i], entry.gameObject);
        }
    }

    public static List<Player> GetSortedPlayers(List<Player> players)
    {
        // OrderByDescending is a stable sort, so players with equal scores keep their list order.
        return players.OrderByDescending(p => (int)p.props["score"]).ToList();
    }

    /// <summary>
    /// Returns every player whose score equals the highest, so ties give several winners; an empty
    /// list gives an empty array.
    /// </summary>
    public static Player[] GetWinners(List<Player> sortedPlayers) {
        List<Player> winners = new List<Player>();
        int winningScore = GetHighestScore(sortedPlayers);
        foreach (Player player in sortedPlayers) {
            if ((int)player.props["score"] == winningScore)
                winners.Add(player);
        }

        return winners.ToArray();
    }

    /// <summary>
    /// Returns int.MinValue for an empty list.
    /// </summary>
    public static int GetHighestScore (List<Player> sortedPlayers)
    {
        sortedPlayers = GetSortedPlayers(sortedPlayers);
        int max = int.MinValue;
        foreach (Player player in sortedPlayers) {
            if ((int)player.props["score"] > max) {
                max = (int)player.props["score"];
            }
        }
        return max;
    }
}
