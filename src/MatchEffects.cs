/*
 * Presents match state changes to the local player by listening for the events Match publishes on
 * each transition. It answers them with HUD notices, sounds, a camera flash, the scoreboard and
 * the end-of-match time scale. Each frame it also plays countdown warnings as the clock crosses
 * five or ten seconds left, and writes the HUD status line from the scoreboard's time text. On a
 * dedicated server it disables itself and registers nothing.
 */
using UnityEngine;
using Newtonsoft.Json;
using UberAudio;

[RequireComponent(typeof(Match))]
[DisallowMultipleComponent]
public class MatchEffects : Modifiable {
	[JsonProperty("ShowScoreboardOnEnd")]
	public bool showScoreboardOnEnd = true;

	[Header("Screen flash on match start")]
	float screenFlashAmount = 0.05f;
	public Color screenFlashColor = new Color(1f, 1f, 1f, 1f);

	[Header("Sounds")]
	public string warmupSound = "Match:Start";
	public string waitingSound = "";
	public string endSound = "Match:End";
	public string startSound = "Announcer:Begin";
	public string fiveSecondWarningSound = "Announcer:Countdown5-1";
	public string tenSecondWarningSound = "Announcer:Countdown10-1";
	public float timeScaleOnEnd = 0f;

	[Header("Texts")]
	[JsonProperty("OnWarmupText")]
	public string warmupText = "Warming up";
	[JsonProperty("OnWaitingText")]
	public string waitingText = "Waiting for players... {0} to go";
	[JsonProperty("OnStartText")]
	public string startedText = "Match Started!";
	[JsonProperty("OnEndedText")]
	public string endedText = "Match Ended";


	private AudioEmitter matchSound;
	/// <summary>
	/// Holds the clock value from the previous frame, so each countdown warning plays once, at the
	/// moment its threshold is crossed.
	/// </summary>
	private float lastElapsedSecs;

	Match match;

	void Awake()
	{
		match = GetComponent<Match>();

		if (Net.IsDedicated)
		{
			enabled = false;
			return;
		}

		EventAggregator.AddListener(EventAggregator.Events.MatchWaiting, OnMatchWaiting);
		EventAggregator.AddListener(EventAggregator.Events.MatchWarmup, OnMatchWarmup);
		EventAggregator.AddListener(EventAggregator.Events.MatchStart, OnMatchStarted);
		EventAggregator.AddListener(EventAggregator.Events.MatchEnd, OnMatchEnded);
	}

	void OnDestroy()
	{
		// Mirrors Awake, which registered nothing on a dedicated server.
		if (Net.IsDedicated)
			return;
		EventAggregator.RemoveListener(EventAggregator.Events.MatchWaiting, OnMatchWaiting);
		EventAggregator.RemoveListener(EventAggregator.Events.MatchWarmup, OnMatchWarmup);
		EventAggregator.RemoveListener(EventAggregator.Events.MatchStart, OnMatchStarted);
		EventAggregator.RemoveListener(EventAggregator.Events.MatchEnd, OnMatchEnded);
	}

	void Update()
	{
		if (match.debug)
			return;

		TimeSounds();

		if (Scoreboard.instance.sortedPlayers != null)
		{
			// Set HUD top bar text
			string topBarText = Scoreboard.instance.timeText.text;

			// Waiting for players
			if (match.state == MatchState.WaitingForPlayers)
			{
				// Example: minimumPlayers 4 with 3 listed players fills {0} in waitingText with 1.
				// At zero or below, the status is cleared.
				int diff = match.minimumPlayers - Scoreboard.instance.sortedPlayers.Count;
				topBarText = diff > 0 ? string.Format(waitingText, diff) : "";
				HUD.instance.Status(topBarText); ;
				return;
			}

			// The warmup status is shown only while the notifier is hidden.
			if (match.state == MatchState.Warmup && !HUD.instance.notifier.gameObject.activeInHierarchy)
			{
				HUD.instance.Status(topBarText + " " + warmupText);
				return;
			}
			else if (match.state == MatchState.InProgress)
			{
				if (match.GetMatchSecsLeft() < 11f ||
					match.GetSecsElapsed() < 5f)
				{
					return;
				}
			}
			else if (match.state == MatchState.Ended)
			{
				// In Ended, the time text holds the countdown to the next game.
				HUD.instance.Status("NEXT GAME IN... " + topBarText);
			}
		}
	}

	void OnMatchWaiting(IGameEvent ev)
	{
		PlayMatchSound(waitingSound);

		if (Scoreboard.instance && showScoreboardOnEnd)
			Scoreboard.instance.SetOn(false);
		// Restores normal time in case the previous state left it scaled.
		Time.timeScale = 1f;
	}

	void OnMatchWarmup(IGameEvent ev)
	{
		// A warmup of zero seconds gets no notice and no sound.
		if (match.warmupSecs <= 0)
			return;
		
		if (HUD.instance)
			HUD.instance.Notify(warmupText, HUD.instance.defaultNotifierColor, 0f);
		PlayMatchSound(warmupSound);

		// Seeds the previous-frame clock before the next TimeSounds comparison.
		lastElapsedSecs = match.matchSecs;
	}

	void OnMatchStarted(IGameEvent ev)
	{
		PlayMatchSound(startSound);
		HUD.instance.Notify(startedText, HUD.instance.defaultNotifierColor, 0f);
		HUD.instance.Status("");

		if (GameCamera.instance)
			GameCamera.instance.Flash(screenFlashColor, screenFlashAmount);

		lastElapsedSecs = match.matchSecs;
	}

	void OnMatchEnded(IGameEvent ev)
	{
		HUD.instance.Notify(endedText, HUD.instance.defaultNotifierColor, 0f);
		AudioManager.Instance.StopAllSounds();
		PlayMatchSound(endSound);
		// timeScaleOnEnd defaults to 0, which freezes scaled time. Match counts the end pause in
		// unscaled time and sets the scale back to 1 when leaving Ended.
		Time.timeScale = timeScaleOnEnd;

		if (showScoreboardOnEnd)
			Scoreboard.instance.SetOn(true);
	}

	public void PlayMatchSound(string sound)
	{
		if (string.IsNullOrEmpty(sound))
			return;

		// Stopping the previous match sound means only one plays at a time. Empty names were
		// skipped above.
		if (matchSound)
			matchSound.Stop();
		matchSound = AudioManager.Instance.Play(sound, null, true);
	}

	void TimeSounds()
	{
		if (match.state == MatchState.Warmup)
		{
			if (match.GetWarmupSecsLeft() < 5f)
			{
				// The warning plays when the previous frame had more than five seconds left and
				// this frame has fewer. Example: warmupSecs 10, previous elapsed 4.98 (5.02 left),
				// now 5.01 (4.99 left), so it plays once. A warmup of five seconds or less never
				// triggers it.
				if (match.warmupSecs - lastElapsedSecs > 5f)
					PlayMatchSound(fiveSecondWarningSound);
			}
		}
		else if (match.state == MatchState.InProgress)
		{
			// The same crossing test, at ten seconds, for the match clock.
			if (match.GetMatchSecsLeft() < 10f)
			{
				if (match.matchSecs - lastElapsedSecs > 10f)
					PlayMatchSound(tenSecondWarningSound);
			}
		}

		lastElapsedSecs = match.GetSecsElapsed();
	}
}
