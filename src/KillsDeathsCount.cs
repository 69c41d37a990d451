/*
 * Scores deaths from the global die event, but only while the match is in progress. The victim
 * comes from the dying object's Controls and the killer from the event, and kills, deaths and
 * score are written into each player's props. Kills by one player close together build a streak,
 * which GetMultiKillText turns into HUD text. Two kills between the same pair close together in
 * time show a shared status instead. On the server, kills between two human players go to the
 * Leaderboards found in Start, and in team games each death credits the opposing team.
 */
using UnityEngine;
using Newtonsoft.Json;

[RequireComponent(typeof(Match))]
[DisallowMultipleComponent]
public class KillsDeathsCount : Modifiable
{
	[JsonProperty("KillScore")]
	public int killScore = 1;
	[JsonProperty("SuicideScore")]
	public int suicideScore = -1;
	[JsonProperty("ScoreForTeamOnDie")]
	public int scoreForTeamOnDie = 0;
	[JsonProperty("MultiKillSecs")]
	public float multiKillSecs = 1.5f;
	[JsonProperty("KillSound")]
	public string killSound = "";
	[JsonProperty("ScoreSound")]
	public string scoreSound = "Deathmatch:Score";
	[JsonProperty("DeathSound")]
	public string deathSound = "";

	/// <summary>
	/// Together with lastKillerPlayer and lastKilledTime, this remembers the most recent
	/// non-suicide kill by any player, so the next kill can be checked against the same pair.
	/// </summary>
	private Player lastKilledPlayer;
	private Player lastKillerPlayer;
	private float lastKilledTime;

	Match match;
	Teams teams;
	Leaderboards leaderboards;

	void Awake()
	{
		match = GetComponent<Match>();
		teams = GetComponent<Teams>();

		// The listener is registered in Awake and removed in OnDestroy, so it lives as long as the
		// component.
		EventAggregator.AddListener(EventAggregator.Events.GlobalDie, OnDied);
	}

	void Start()
	{
		leaderboards = FindObjectOfType<Leaderboards>();
	}

	void OnDestroy()
	{
		EventAggregator.RemoveListener(EventAggregator.Events.GlobalDie, OnDied);
	}

	void OnDied(IGameEvent e)
	{
		GlobalDieEvent iev = e as GlobalDieEvent;
		var con = iev.Sender.GetComponent<Controls>();
		// Deaths of objects without Controls, or deaths outside the InProgress state, change
		// nothing.
		if (con && match.state == MatchState.InProgress)
		{
			var vptPlayer = con.player;
			if (vptPlayer)
			{
				if (iev.DamagePlayer)
				{
					// A suicide also passes through here, so that player gains one kill and one
					// death before the suicide score is applied.
					iev.DamagePlayer.props["kills"] = (int)iev.DamagePlayer.props["kills"] + 1;
					vptPlayer.props["deaths"] = (int)vptPlayer.props["deaths"] + 1;

					if (vptPlayer == iev.DamagePlayer)
					{ // Suicide
						iev.DamagePlayer.props["score"] = (int)iev.DamagePlayer.props["score"] + suicideScore;

						if (iev.DamagePlayer.IsLocal())
						{
							KillStatus.instance.SetStatus(vptPlayer, vptPlayer, KillStatus.instance.staySecs, "Selfkill", KillStatus.instance.killedColor);
						}
					}
					else
					{ // Normal kill
						iev.DamagePlayer.props["score"] = (int)iev.DamagePlayer.props["score"] + killScore;

						// Example: the killer's previous kill was at 10.0 s and this one is at
						// 11.2 s, a gap of 1.2 s, which is under the default 1.5 s, so the count
						// goes from 1 to 2. A longer gap restarts the count at 1, and so does
						// every kill made before Time.time passes multiKillSecs.
						if (Time.time > multiKillSecs && Time.time - iev.DamagePlayer.lastKillTime < multiKillSecs)
							++iev.DamagePlayer.recentKillCount;
						else
							iev.DamagePlayer.recentKillCount = 1;

						if (iev.DamagePlayer.IsLocal() || vptPlayer.IsLocal())
						{
							// Inside the window, a kill between the same two players as the last
							// kill, in either role, counts as simultaneous. The goto skips the
							// regular kill text, but the kill is still recorded below.
							if (Time.time - lastKilledTime < multiKillSecs)
							{
								if ((vptPlayer == lastKillerPlayer && iev.DamagePlayer == lastKilledPlayer) ||
									(vptPlayer == lastKilledPlayer && iev.DamagePlayer == lastKillerPlayer))
								{
									// The local player sees the other player's name.
									KillStatus.instance.SetStatus(vptPlayer.IsLocal() ? iev.DamagePlayer : vptPlayer, vptPlayer, KillStatus.instance.staySecs, "Simulkill", KillStatus.instance.killColor);
									goto dontDoNormalStatus;
								}
							}

							if (iev.DamagePlayer.IsLocal())
							{
								UberAudio.AudioManager.Instance.Play(killSound, null, true);
								KillStatus.instance.SetStatus(vptPlayer, vptPlayer, KillStatus.instance.staySecs, GetMultiKillText(iev.DamagePlayer.recentKillCount, "You killed"), KillStatus.instance.killColor);
							}
							else if (vptPlayer.IsLocal())
							{									
								KillStatus.instance.SetStatus(iev.DamagePlayer, vptPlayer, KillStatus.instance.staySecs, GetMultiKillText(iev.DamagePlayer.recentKillCount, "Killed") + " by", KillStatus.instance.killedColor);
							}
						}
						dontDoNormalStatus:

						lastKilledTime = iev.DamagePlayer.lastKillTime = Time.time;
						lastKilledPlayer = vptPlayer;
						lastKillerPlayer = iev.DamagePlayer;

						// Record kill
						if (Net.IsServer && !vptPlayer.IsBot() && !iev.DamagePlayer.IsBot())
						{
							leaderboards.SendEvent_Killed(vptPlayer, iev.DamagePlayer);
						}
					}
				}

				// This runs for every counted death, with or without a killer, suicides included.
				if (teams && teams.IsTeamsGame())
				{
					// The other team is found as (team + 1) % 2, so a victim on team 0 credits
					// team 1 and a victim on team 1 credits team 0.
					teams.teams[((int)vptPlayer.props["team"] + 1) % 2].score += scoreForTeamOnDie;
				}
			}
		}
	}

	/// <summary>
	/// Counts above one come back upper-cased, so 3 gives "TRIPLE KILL". A count of one or less
	/// returns defaultText unchanged.
	/// </summary>
	public string GetMultiKillText(int kills, string defaultText)
	{
		string s = GetMultiKillTextUncased(kills, defaultText);
		if (kills > 1)
			return s.ToUpper();
		return s;
	}
	/// <summary>
	/// Counts from 2 through 36 each have their own text, 37 and above share one text, and anything
	/// below 2 falls through to defaultText.
	/// </summary>
	public string GetMultiKillTextUncased(int kills, string defaultText)
	{
		switch (kills) {
			case 2: return "Double kill";
			case 3: return "Triple kill";
			case 4: return "Quadruple kill";
			case 5: return "Quintuple kill";
			case 6: return "Sextuple kill";
			case 7: return "Septuple kill";
			case 8: return "Octuple kill";
			case 9: return "Nonuple kill";
			case 10: return "Decuple kill";
			case 11: return "Undecuple kill";
			case 12: return "Duodecuple kill";
			case 13: return "Tredecuple kill";
			case 14: return "Quattuordecuple kill";
			case 15: return "Quindecuple kill";
			case 16: return "Sexdecuple kill";
			case 17: return "Septendecuple kill";
			case 18: return "Octodecuple kill";
			case 19: return "Novemdecuple kill";
			case 20: return "Vigintuple kill";
			case 21: return "Unvigintuple kill";
			case 22: return "Duovigintuple kill";
			case 23: return "Trevigintuple kill";
			case 24: return "Quattuorvigintuple kill";
			case 25: return "Quinvigintuple kill";
			case 26: return "Sexvigintuple kill";
			case 27: return "Septenvigintuple kill";
			case 28: return "Octovigintuple kill";
			case 29: return "Novemvigintuple kill";
			case 30: return "Trigintuple kill";
			case 31: return "Untrigintuple kill";
			case 32: return "Duotriguple kill";
			case 33: return "Are you cheating?";
			case 34: return "Megadruple kill";
			case 35: return "Gigadruple kill";
			case 36: return "Whatevercuple kill";
			default: if (kills >= 37) return "Infiniticuple kill"; break;
		}
		return defaultText;
	}
}
