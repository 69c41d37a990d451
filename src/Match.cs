/*
 * Runs the match through its states: waiting for players, warmup, in progress and ended. It keeps
 * every peer in step with the server. Only the server decides transitions: Master_CheckPlayers and
 * the timers in Update call Master_SwitchState, which broadcasts the new state. Each peer, the
 * server included through the Self flag, applies that state in SwitchState when the message
 * arrives. Each peer advances elapsedSecs on its own, and a newly added player is sent the full
 * parameters once so a late joiner starts with the same clock. State changes publish match events
 * and, on the server, reset per-player properties.
 */
using UnityEngine;
using UnityEngine.UI;
using Newtonsoft.Json;

[DisallowMultipleComponent]
public class Match : Modifiable
{
	[JsonProperty("MinimumPlayers")]
	[Range(0, 32)]
	public int minimumPlayers = 2;
	[JsonProperty("ScoreLimit")]
	[Range(0, 32)]
	public int scoreLimit = 0;
	[JsonProperty("TeamScoreLimit")]
	[Range(0, 32)]
	public int teamScoreLimit = 0;

	[Header("Match times")]
	[JsonProperty("MatchSecs")]
	[CustomRange(0, 600, 0, 36000)]
	public int matchSecs = 300;
	[JsonProperty("WarmupSecs")]
	[Range(0, 300)]
	public int warmupSecs = 5;
	[JsonProperty("EndGameSecs")]
	[Range(1, 60)]
	public int endGameSecs = 5;
	[JsonProperty("NoDamageDuringWarmup")]
	public bool noDamageDuringWarmup = true;

	[JsonProperty("ResetProperties")]
	public string[] resetProperties = new string[] {
		"score", "kills", "deaths"
	};

	public MatchState state;
	[System.NonSerialized]
	public bool debug;

	/// <summary>
	/// Seconds spent in the current state. It is reset on some transitions and overwritten when
	/// MatchParams arrives.
	/// </summary>
	private float elapsedSecs;
	/// <summary>
	/// When set, Update ends an in-progress match on the next frame regardless of the clock. Clear
	/// resets it.
	/// </summary>
	[System.NonSerialized]
	public bool endCondition;
	[System.NonSerialized]
	public int winnerTeam;

	Teams teams;

	void Awake()
	{
		teams = GetComponent<Teams>();

		EventAggregator.AddListener(EventAggregator.Events.Player_Joined, OnPlayerJoined);
		EventAggregator.AddListener(EventAggregator.Events.Player_Left, OnPlayerLeft);
		EventAggregator.AddListener(EventAggregator.Events.OnGlobalPlayerAdded, OnLevelLoaded);
		EventAggregator.AddListener(EventAggregator.Events.Impact, OnImpact);

		GameClient.instance.Messaged.AddListener(OnMessageFromServer);
	}

	void OnDestroy()
	{
		// Restores normal time in case the match is destroyed while ended with time scaled down.
		Time.timeScale = 1f;

		EventAggregator.RemoveListener(EventAggregator.Events.Player_Joined, OnPlayerJoined);
		EventAggregator.RemoveListener(EventAggregator.Events.Player_Left, OnPlayerLeft);
		EventAggregator.RemoveListener(EventAggregator.Events.OnGlobalPlayerAdded, OnLevelLoaded);
		EventAggregator.RemoveListener(EventAggregator.Events.Impact, OnImpact);

		GameClient.instance.Messaged.RemoveListener(OnMessageFromServer);
	}

	public float GetSecsElapsed()
	{
		return elapsedSecs;
	}

	public float GetMatchSecsLeft()
	{
		return matchSecs - GetSecsElapsed();
	}

	public float GetWarmupSecsLeft()
	{
		return warmupSecs - GetSecsElapsed();
	}

	public float GetEndGameSecsLeft()
	{
		return endGameSecs - GetSecsElapsed();
	}

	public float GetMatchSecs()
	{
		return matchSecs;
	}

	void OnPlayerJoined(IGameEvent e)
	{
		// Unity's overloaded equality treats a destroyed component as null, so a handler still
		// called after destruction returns here.
		if (this == null)
			return;
		Master_CheckPlayers();
	}
	void OnPlayerLeft(IGameEvent e)
	{
		if (this == null)
			return;
		Master_CheckPlayers();
	}
	void OnLevelLoaded(IGameEvent e)
	{
		if (this == null)
			return;
		GlobalPlayerEvent eve = e as GlobalPlayerEvent;

		if (Net.IsServer)
		{
			// Sends the current state and clock only to the added player, so someone joining
			// mid-match picks them up.
			if (eve.Player)
				Master_SendMatchParams(eve.Player.id);
			Master_CheckPlayers();
		}
	}

	void Update()
	{
		if (debug)
			return;

		if (state == MatchState.Warmup)
		{
			elapsedSecs += Time.deltaTime;
			if (GetWarmupSecsLeft() <= 0f)
			{
				// Clamping the clock keeps warmup at zero seconds left. On peers other than the
				// server, Master_StartGame does nothing, so the clock is held there until the
				// InProgress message arrives and Clear resets it.
				elapsedSecs = warmupSecs;
				Master_StartGame();
			}
		}
		else if (state == MatchState.InProgress)
		{
			elapsedSecs += Time.deltaTime;
			// A matchSecs of 0 means no time limit, so only endCondition can end such a match.
			if ((matchSecs > 0 && GetMatchSecsLeft() <= 0f) || endCondition)
			{
				elapsedSecs = matchSecs;
				Master_EndGame();
			}
		}
		else if (state == MatchState.Ended)
		{
			// This uses unscaled time because MatchEffects may set Time.timeScale to zero at the
			// end, and scaled delta would then stall this countdown.
			elapsedSecs += Time.unscaledDeltaTime;

			// While the match is ended, bots are disabled and their input is cleared every frame.
			foreach (var bot in Players.instance.GetAliveBots())
			{
				GostekBot b = bot.controlled.GetComponent<GostekBot>();
				if (b)
					b.enabled = false;
				bot.controlled.ClearInput();
			}

			if (GetEndGameSecsLeft() <= 0f)
			{
				Debug.Log("Match Ended - Next");
				elapsedSecs = endGameSecs;

				if (FindObjectOfType<Leaderboards>())
					FindObjectOfType<Leaderboards>().SendEvent_Match_Ended(Scoreboard.instance);

				FindObjectOfType<GamesCycle>().Master_LoadNext();
				// Disabling the component stops Update, so the next game is requested only once.
				this.enabled = false;
				return;
			}
		}

		float matchText = 0f;
		switch (state)
		{
			case MatchState.Warmup:
				matchText = GetWarmupSecsLeft();
				break;
			case MatchState.InProgress:
				// With no time limit, the clock counts up from the start instead of down.
				matchText = GetMatchSecs() > 0 ? GetMatchSecsLeft() : GetSecsElapsed();
				break;
			case MatchState.Ended:
				matchText = GetEndGameSecsLeft();
				break;
		}
		if (Scoreboard.instance)
			Scoreboard.instance.timeText.text = (matchText > 0 ? Helper.GetMinsSecsStringFromSecs(matchText + 1) : "") + GetScoreLimitText();
	}

	private void Master_CheckPlayers()
	{
		if (!Net.IsServer)
			return;

		// Check if enough players to start the match
		if (state == MatchState.WaitingForPlayers && !IsWaitingForPlayers())
		{
			Master_Warmup();
		}

		// If not enough players during warmup or play, go back to waiting
		if (state == MatchState.InProgress || state == MatchState.Warmup)
		{
			if (IsWaitingForPlayers())
			{
				Master_Waiting();
			}
		}
	}

	public void Master_Restart()
	{
		Debug.Log("MATCH RESTART");	
		// The rules and level in play load again, with the current game's modifiers.
		GamesCycle.instance.Master_LoadGame(gameObject.name, Map.instance.mapSettingsName, GamesCycle.instance.game.modifiers);
	}

	private void Master_SwitchState(MatchState newState)
	{
		if (!Net.IsServer)
			return;

		// Pump.temp is a shared buffer, so it is cleared before writing and packed straight away.
		Pump.temp.Clear();
		Pump.temp.WriteByte((byte)newState);
		GameServer.instance.Send(Net.Events.SwitchState, Pump.temp.Pack(), Net.SendFlags.Reliable | Net.SendFlags.Self);
	}

	private void Master_SendMatchParams(ushort playerId)
	{
		if (!Net.IsServer)
			return;

		Pump.temp.Clear();
		// The fields must be written in the same order that OnMessageFromServer reads them.
		Pump.temp.WriteByte((byte)state);
		Pump.temp.WriteInt(minimumPlayers);
		Pump.temp.WriteFloat(elapsedSecs);
		Pump.temp.WriteInt(matchSecs);
		Pump.temp.WriteBool(endCondition);
		GameServer.instance.Send(Net.Events.MatchParams, Pump.temp.Pack(), playerId, Net.SendFlags.Reliable);
	}

	void Master_Waiting()
	{
		Master_SwitchState(MatchState.WaitingForPlayers);
	}
	void Master_Warmup()
	{
		Master_SwitchState(MatchState.Warmup);
	}
	void Master_StartGame()
	{
		Master_SwitchState(MatchState.InProgress);
	}
	void Master_EndGame()
	{
		Master_SwitchState(MatchState.Ended);
	}

	void SwitchState(MatchState newState)
	{
		// A repeated state changes nothing, so a duplicate message publishes no second event.
		if (newState == state)
			return;

		Debug.Log("Match state: " + newState.ToString());

		if (newState == MatchState.WaitingForPlayers)
		{
			SetScoreboardText("WAITING");
			elapsedSecs = 0f;

			// Each event is published only for the listed previous states. For example, moving
			// from Ended to Warmup publishes MatchWarmup and clears, while moving from Ended to
			// InProgress publishes nothing.
			if (state == MatchState.InProgress || state == MatchState.Warmup)
				EventAggregator.Publish(EventAggregator.Events.MatchWaiting, null);
		}
		else if (newState == MatchState.Warmup)
		{
			SetScoreboardText("WARMUP");

			if (state == MatchState.WaitingForPlayers || state == MatchState.Ended)
			{
				EventAggregator.Publish(EventAggregator.Events.MatchWarmup, null);
				Clear();
			}
		}
		else if (newState == MatchState.InProgress)
		{
			SetScoreboardText(GetMatchSecs() > 0 ? "TIME LEFT" : "TIME ELAP");

			if (state == MatchState.WaitingForPlayers || state == MatchState.Warmup)
			{
				EventAggregator.Publish(EventAggregator.Events.MatchStart, null);
				Clear();
			}
		}
		else if (newState == MatchState.Ended)
		{
			SetScoreboardText("ENDED");

			if (state == MatchState.InProgress)
			{
				// In Ended, the clock counts the end-game pause up from zero.
				elapsedSecs = 0f;

				EventAggregator.Publish(EventAggregator.Events.MatchEnd, null);
			}
		}

		// Leaving Ended undoes the time scale set when the match ended.
		if (state == MatchState.Ended)
		{
			Time.timeScale = 1f;
		}

		state = newState;
	}

	/// <summary>
	/// Called when entering warmup or play. On the server, each listed property that a player
	/// already has is set to zero; with the defaults that means score, kills and deaths. Missing
	/// properties are not created.
	/// </summary>
	public void Clear()
	{
		// Restart timer
		elapsedSecs = 0f;

		// Reset properties
		if (Net.IsServer)
		{
			foreach (var pl in Players.instance.players)
			{
				foreach (var prop in resetProperties)
				{
					if (pl.props.Exists(prop))
						pl.props[prop] = 0;
				}
			}
		}

		endCondition = false;
	}

	private bool IsWaitingForPlayers()
	{
		// Example: with minimumPlayers 2 and one player, the match waits. A minimumPlayers of 0
		// never waits.
		return Players.instance.GetPlayersCount() < minimumPlayers;
	}

	private void SetScoreboardText(string text)
	{
		if (Scoreboard.instance)
			Scoreboard.instance.timeDescText.text = text;
	}

	void OnImpact(IGameEvent e)
	{
		if (this == null)
			return;

		GlobalImpactEvent ev = e as GlobalImpactEvent;

		if (noDamageDuringWarmup && state == MatchState.Warmup)
		{
			// This changes the damage value carried in the event itself.
			ev.Data.damage *= 0f;
		}
	}

	public string GetScoreLimitText()
	{
		string txt = "|";
		// A team limit takes precedence over the player limit. Example: scoreLimit 20 with the top
		// listed player on 14 gives "|6". With neither limit set, the text is empty.
		if (teams && teamScoreLimit > 0)
		{
			int bestTeamScore = 0;
			foreach (var team in teams.teams)
			{
				if (team.score > bestTeamScore)
					bestTeamScore = team.score;
			}
			txt += teamScoreLimit - bestTeamScore;
		}
		else if (scoreLimit > 0 && Scoreboard.instance.sortedPlayers.Count > 0)
		{
			txt += scoreLimit - (int)Scoreboard.instance.sortedPlayers[0].props["score"];
		}
		else
		{
			txt = "";
		}
		return txt;
	}

	// Client
	private void OnMessageFromServer(Net.Events eventCode, byte[] data)
	{
		// Messages are ignored while the match object is inactive.
		if (!gameObject.activeInHierarchy)
			return;

		if (eventCode == Net.Events.MatchParams)
		{
			// The reads follow the write order of Master_SendMatchParams. The state is applied
			// first, so the received clock overwrites any reset that SwitchState made.
			Pump.temp.Unpack(data, data.Length);
			var state = Pump.temp.ReadByte();
			SwitchState((MatchState)state);
			minimumPlayers = Pump.temp.ReadInt();
			elapsedSecs = (float)Pump.temp.ReadFloat();
			matchSecs = Pump.temp.ReadInt();
			endCondition = Pump.temp.ReadBool();
		}
		else if (eventCode == Net.Events.SwitchState)
		{
			Pump.temp.Unpack(data, data.Length);
			var state = Pump.temp.ReadByte();
			MatchState st = (MatchState)state;
			SwitchState(st);
		}
	}
}
