/*
 * Runs a stage-by-stage game mode where human players (team 0) push right across the map while
 * bots (team 1) come in rounds. Awake registers the respawn setup and event handlers, and
 * OnDestroy removes the same handlers. Each bot death goes through BotRespawn, which counts kills
 * and ends a round once no bot is alive. After enemyRoundsPerStage rounds, the NextStage coroutine
 * moves stagePos forward, grows enemiesInRound and spawns a pickup. Once stagePos passes the map's
 * right end, a boss bot is spawned, and clearing it calls Win. UpdateBarriers keeps the two map
 * barriers around the current stage.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using MEC;
using UnityEngine;
using UnityEngine.Events;

public class OneManArmy : Modifiable
{
	public bool debug;
	public List<string> enemyWeapons;
	/// <summary>
	/// Static, so it survives into the next match. Win sets it, Start then adds Minigun to the
	/// primaries, and PlayerLoadOut hands it out once and clears it.
	/// </summary>
	public static bool startWithMinigun;
	public float joinDelaySecs = 3.0f;
	[Newtonsoft.Json.JsonProperty("Stages")]
	public int stages = 4;
	[Newtonsoft.Json.JsonProperty("StartEnemies")]
	public int startEnemies = 1;
	[Newtonsoft.Json.JsonProperty("EnemyRoundsPerStage")]
	public int enemyRoundsPerStage = 3;
	[Newtonsoft.Json.JsonProperty("BotSpawnDelaySecs")]
	public float botSpawnDelaySecs = 8.0f;
	[Newtonsoft.Json.JsonProperty("EnemyGrenadesOnStart")]
	public int enemyGrenades;
	public bool useBarriers = true;
	[Newtonsoft.Json.JsonProperty("BarrierDistance")]
	public float barrierDistance = 30f;
	[Newtonsoft.Json.JsonProperty("BackBarrierModifier")]
	public float backBarrierModifier = 2.2f;
	[Newtonsoft.Json.JsonProperty("RandomPrefab")]
	public string randomPrefab = "MedkitDrop";
	public Color weaponUnlockColor = Color.white;
	[Newtonsoft.Json.JsonProperty("BossHealth")]
	public float bossHealth = 10f;
	[Newtonsoft.Json.JsonProperty("BossSizeScale")]
	public float bossSizeScale = 1.1f;
	/// <summary>
	/// Target bot count, kept as a float so that growth past 3 can be fractional, e.g. 3 → 4 → 4.66
	/// → 5.32, which rounds to 4, 5, 5 bots.
	/// </summary>
	private float enemiesInRound = 1f;
	[Newtonsoft.Json.JsonProperty("GrenadesStartOnRound")]
	public int grenadesStartOnRound = 2;

	/// <summary>
	/// Number of stages already advanced. At 0, bots carry only the first secondary weapon, and it
	/// also gates grenade growth in NextStage.
	/// </summary>
	private int enemyWeaponsStage;
	/// <summary>
	/// Captured in Start and written back to Bots every Update, so other code changing the
	/// difficulty is overridden.
	/// </summary>
	private static int enemyDifficulty;
	/// <summary>
	/// X position the front barrier is built from (front = stagePos + barrierDistance). Each
	/// NextStage adds barrierStageDistance to it.
	/// </summary>
	private float stagePos;
	private float barrierStageDistance;
	private int enemiesDeadThisRound;
	private int enemyRoundsThisStage;
	/// <summary>
	/// Kill quota for the current round. FixedUpdate keeps respawning bots only while
	/// enemiesDeadThisRound is below it.
	/// </summary>
	private int enemiesDeadPerRound;
	/// <summary>
	/// Zero means no bot death is waiting to trigger a respawn. BotRespawn sets it and FixedUpdate
	/// clears it.
	/// </summary>
	private float lastDeadEnemyTime;
	private bool nextIsBoss;
	private bool boss = false;
	/// <summary>
	/// Set when a bot drops a Minigun; it stops all further bot spawning in FixedUpdate.
	/// </summary>
	private bool noMoreEnemies;
	[ReadOnly]
	public float debugEval;
	private Available available;
	private Match match;
	private MapBarriers barriers;
	/// <summary>
	/// Set in Start, so OnDestroy resets the global bot fill count only if this mode actually ran.
	/// </summary>
	private bool played;
	private GameObject weaponryUI;

	void Awake()
	{
		RespawningCommon.setup = new RespawningCommon.Setup()
		{
			respawning = GetComponent<Respawning>(),
			teams = GetComponent<Teams>(),
			showWeaponry = true,
			GetRespawnTime = () => { return 0.1f; }
		};

		// Every respawn position comes from GetTeamWaypointRespawn, which splits humans and bots
		// to opposite ends of the map.
		RespawningCommon.setup.respawning.defaultRespawnChooser = GetTeamWaypointRespawn;

		available = GetComponent<Available>();
		match = GetComponent<Match>();

		// Each listener added here is removed in OnDestroy. The handlers check this == null
		// because Unity reports a destroyed component as null.
		EventAggregator.AddListener(EventAggregator.Events.Player_Joined, OnPlayerJoined);
		EventAggregator.AddListener(EventAggregator.Events.OnGlobalPlayerAdded, OnLevelLoaded);
		EventAggregator.AddListener(EventAggregator.Events.GlobalDie, OnDied);
		EventAggregator.AddListener(EventAggregator.Events.BotAssigned, BotAssigned);
		EventAggregator.AddListener(EventAggregator.Events.Assign, OnPlayerAssigned);
		EventAggregator.AddListener(EventAggregator.Events.WeaponSelect, OnWeaponSelected);
	}

	void OnDestroy()
	{
		if (played)
			Global.FillBotsCount = 0;

		EventAggregator.RemoveListener(EventAggregator.Events.Player_Joined, OnPlayerJoined);
		EventAggregator.RemoveListener(EventAggregator.Events.OnGlobalPlayerAdded, OnLevelLoaded);
		EventAggregator.RemoveListener(EventAggregator.Events.GlobalDie, OnDied);
		EventAggregator.RemoveListener(EventAggregator.Events.BotAssigned, BotAssigned);
		EventAggregator.RemoveListener(EventAggregator.Events.Assign, OnPlayerAssigned);
		EventAggregator.RemoveListener(EventAggregator.Events.WeaponSelect, OnWeaponSelected);
	}

	void Start()
	{
		GameMenu.instance.disableAdminMenu = true;

		played = true;

		if (debug && Application.isEditor)
		{
			enemiesInRound = startEnemies = 0;
			joinDelaySecs = 0.1f;
			useBarriers = false;
		}

		if (Global.Debug)
		{
			joinDelaySecs = 0.1f;
		}

		Map map = Map.instance;
		barriers = map.GetComponent<MapBarriers>();
		if (useBarriers)
		{
			// The left and right barriers; UpdateBarriers later moves them through targets 0 and
			// 1.
			barriers.AddBarrier(Vector3.zero, 0f);
			barriers.AddBarrier(new Vector2(map.bounds.max.x, 0f), 180f);
			UpdateBarriers();
		}
		barriers.topBarrier.SetActive(false);

		//start delay
		stagePos += barrierDistance;

		// For example, a map 400 wide with 4 stages gives 100 per stage.
		barrierStageDistance = Map.instance.bounds.size.x / stages;

		if (startWithMinigun)
			available.primaryWeapons.Add("Minigun");

		Nagger nagger = FindObjectOfType<Nagger>();
		if (Global.TutorialDone && nagger)
		{
			nagger.End();
			nagger.gameObject.SetActive(false);
		}

		enemyDifficulty = Bots.instance.difficulty;

		// Taken before enemiesInRound is reset from startEnemies, so the first round's quota comes
		// from the field's initial value (1, or 0 in debug).
		enemiesDeadPerRound = Mathf.RoundToInt(enemiesInRound);
		enemiesInRound = Mathf.Max(debug ? 0 : 1, startEnemies);

		weaponryUI = StandardRespawning.SpawnWeaponry("StandardWeaponry");

		// The cycle's only entry is its "Exit": the end of the match returns a local game to the menu.
		GamesCycle.instance.cycle.Clear();
		// The game is assigned to GamesCycle.instance.game in the same expression, so it becomes
		// the current entry as well.
		GamesCycle.instance.cycle.Add(GamesCycle.instance.game = new GamesCycle.Game() { level = "Exit", rules = "OneManArmy" });
	}

	void Update()
	{
		// Rewritten every frame, so enemiesInRound is the only lasting source of the bot count,
		// except before the tutorial is done, when it is forced to 0.
		Global.FillBotsCount = Mathf.RoundToInt(enemiesInRound);
		Bots.instance.difficulty = enemyDifficulty;
		if (!Global.TutorialDone)
			Global.FillBotsCount = 0;

		StandardRespawning.HideWeaponryInUpdate(weaponryUI);

		// Right Shift + J wins the match at once.
		if (Input.GetKeyDown(KeyCode.J) && Input.GetKey(KeyCode.RightShift))
			Win();
	}

	void FixedUpdate()
	{
		UpdateBarriers();
		if (!Global.TutorialDone)
			return;

		if (noMoreEnemies)
			return;

		int botPlayers = Players.instance.GetAliveBots().Count;

		// A respawn needs a recorded death (or the boss fight), an unmet kill quota and a wait of
		// botSpawnDelaySecs plus 1 + 3 per alive bot. With defaults and 2 alive bots, that is 8 +
		// 1 + 6 = 15 s.
		if (lastDeadEnemyTime > 0 || boss)
			if (enemiesDeadThisRound < enemiesDeadPerRound)
				if (Time.time - lastDeadEnemyTime > botSpawnDelaySecs + (botPlayers > 0 ? 1f + 3 * botPlayers : 0))
				{
					foreach (Player bot in Players.instance.GetBots())
					{
						if (bot.controlled == null && !bot.waitingForSpawn)
						{
							RespawningCommon.SpawnPlayer(bot, 0.5f + Maths.Random(1f));
							// When bots are still alive, only one idle bot is spawned per pass.
							// When none are alive, every idle bot is spawned.
							if (botPlayers > 0) break;
						}
					}
					// Closes the gate until the next death, unless boss keeps it open.
					lastDeadEnemyTime = 0f;
				}
	}

	void BotAssigned(IGameEvent e)
	{
		if (this == null || !gameObject.activeInHierarchy)
			return;

		// Lets OnBotItemDropped react to every item this bot drops.
		e.Sender.GetComponent<ItemPickup>().ItemDropped.AddListener(OnBotItemDropped);
	}

	void OnPlayerJoined(IGameEvent e)
	{
		if (this == null || !gameObject.activeInHierarchy)
			return;

		var ev = e as GlobalPlayerEvent;

		Master_SetTeam(ev.Player);

		// Bots join after botSpawnDelaySecs, humans after joinDelaySecs.
		RespawningCommon.PlayerJoin(ev.Player, ev.Player.IsBot() ? botSpawnDelaySecs : joinDelaySecs);
	}

	void OnLevelLoaded(IGameEvent e)
	{
		if (this == null || !gameObject.activeInHierarchy)
			return;

		var ev = e as GlobalPlayerEvent;

		Master_SetTeam(ev.Player);

		RespawningCommon.StandardOnJoined(ev.Player, joinDelaySecs);
	}

	void OnDied(IGameEvent e)
	{
		if (this == null || !gameObject.activeInHierarchy)
			return;

		var controls = e.Sender.GetComponent<Controls>();

		if (controls && controls.player)
		{
			if (controls.player.IsBot())
			{
				BotRespawn(controls.player);
			}
			else
			{
				// Humans respawn with the weaponry choice. Bots instead go through round counting.
				RespawningCommon.PlayerSpawnWithWeaponry(controls.player, joinDelaySecs * 0.9f, botSpawnDelaySecs);

				RespawningCommon.NullControls(controls.player.controlled, joinDelaySecs);
			}
		}
	}

	void OnPlayerAssigned(IGameEvent e)
	{
		if (this == null)
			return;

		var ev = e as GlobalAssignPlayerEvent;

		// A bot is given PlayerLoadOut if no Available component is present.
		if (ev.Player.IsBot() && available)
		{
			BotLoadOut(ev.Controls);
		}
		else
			PlayerLoadOut(ev.Controls);
	}

	void BotRespawn(Player bot)
	{
		RespawningCommon.NullControls(bot.controlled, 0.1f);

		++enemiesDeadThisRound;

		//count alive bot players
		int botPlayers = 0;
		// GetAliveBots can still list a bot whose object is missing or already dead, so those are
		// skipped here.
		foreach (Player pp in Players.instance.GetAliveBots())
		{
			if (pp.controlled == null || pp.controlled.GetComponent<StandardObject>().Dead)
				continue;

			++botPlayers;
		}

		// No living bot means the round is over. After enemyRoundsPerStage such rounds, the next
		// stage starts 2 s later on the FixedUpdate segment.
		if (botPlayers == 0)
		{
			enemyRoundsThisStage++;

			if (enemyRoundsThisStage >= enemyRoundsPerStage)
			{
				enemyRoundsThisStage = 0;
				//stage ended!
				Timing.RunCoroutine(NextStage(2f), Segment.FixedUpdate);
			}

			enemiesDeadThisRound = 0;
			// The new round's quota follows the current enemiesInRound.
			enemiesDeadPerRound = Mathf.RoundToInt(enemiesInRound);
		}

		// Opens the respawn gate checked in FixedUpdate.
		lastDeadEnemyTime = Time.time;
	}

	void Win()
	{
		HUD.instance.Notify("WIN!", Color.white);
		match.GetComponent<MatchEffects>().PlayMatchSound("Orchestral:Win");
		// Ending the match takes the cycle's single Exit entry set up in Start.
		match.endCondition = true;

		startWithMinigun = true;
	}

	IEnumerator<float> NextStage(float delay)
	{
		yield return Timing.WaitForSeconds(delay);

		stagePos += barrierStageDistance;

		// With a width of 400, a barrierDistance of 30 and 100 per stage, stagePos goes 30, 130,
		// 230, 330, 430, and only 430 passes 370, on the fourth advance.
		if (stagePos > Map.instance.bounds.size.x - barrierDistance)
		{
			//final boss!
			for (; ; )
			{
				// A second pass through here means the boss round set up below has been cleared,
				// so the match is won.
				if (boss)
				{
					Win();
					yield break;
				}

				// Waits frame by frame until at least one bot exists to become the boss.
				if (Players.instance.GetBots().Count == 0)
				{
					yield return Timing.WaitForOneFrame;
					continue;
				}

				boss = false;
				nextIsBoss = true;
				HUD.instance.Notify("FINAL FIGHT!", Color.red);
				// nextIsBoss makes BotLoadOut arm this bot as the boss. A single round per stage
				// means clearing it calls NextStage again.
				RespawningCommon.SpawnPlayer(Players.instance.GetBots()[0], botSpawnDelaySecs * 2);
				enemyRoundsPerStage = 1;
				enemiesInRound--;
				yield break;
			}
		}

		HUD.instance.SetDirection(1f, 5f);

		enemiesDeadThisRound = 0;

		// Grows by one bot up to 4, then by 0.66 per stage.
		if (enemiesInRound <= 3)
			enemiesInRound++;
		else
			enemiesInRound += 0.66f;
		enemiesDeadPerRound = Mathf.RoundToInt(enemiesInRound);
		// With grenadesStartOnRound = 2, bots first gain a grenade on the third stage advance.
		if (enemyWeaponsStage >= grenadesStartOnRound)
		{
			enemyGrenades++;
		}
		++enemyWeaponsStage;

		SpawnPickups();

		foreach (Player pp in Players.instance.GetBots())
		{
			RespawningCommon.SpawnPlayer(pp, botSpawnDelaySecs);
		}
	}

	void PlayerLoadOut(Controls controls)
	{
		// The player's chosen weapon, stored in their props.
		string w1 = (string)controls.player.props["weapon"];

		//start with minigun
		if (startWithMinigun)
		{
			w1 = "Minigun";
			startWithMinigun = false;
		}

		// A chosen weapon becomes the primary, with the first available primary as backup. Without
		// a choice, only the first primary is given.
		SpawnLoadout.Master_GiveWeapons(
			gameObject,
			controls.gameObject,
			!string.IsNullOrEmpty(w1) ? w1 : available.primaryWeapons[0],
			!string.IsNullOrEmpty(w1) ? available.primaryWeapons[0] : ""
			);

		// Lets picked-up weapons unlock through OnItemPicked.
		controls.GetComponent<ItemPickup>().ItemPicked.AddListener(OnItemPicked);
	}

	void BotLoadOut(Controls controls)
	{
		// From stage 1 on, bots draw from enemyWeapons at an index from Maths.RandomRange(0, stage
		// + 2), capped at the last entry, so later stages reach further into the list.
		string w1 = enemyWeaponsStage == 0 ? available.secondaryWeapons[0] : enemyWeapons[Mathf.Min(enemyWeapons.Count - 1, Maths.RandomRange(0, enemyWeaponsStage + 2))];
		string w2 = enemyWeaponsStage == 0 ? "" : available.GetRandomSecondary();

		if (nextIsBoss)
		{
			w1 = "Minigun";

			var ap = controls.gameObject.GetComponent<GostekAppearance>();
			// Colouring and scaling wait 0.2 s in DelayedSetColors. Boss is set here, so
			// NextStage's next pass wins.
			Timing.RunCoroutine(DelayedSetColors(ap));

			nextIsBoss = false;
			boss = true;
		}

		SpawnLoadout.Master_GiveWeapons(
			gameObject,
			controls.gameObject,
			w1,
			w2);

		var grenade = controls.gameObject.GetComponent<GostekGrenade>();
		if (grenade)
		{
			// Every bot gets the current shared grenade count.
			grenade.grenadesAmount = enemyGrenades;
		}

		controls.player.nick = Bots.GetRandomBotName();

		// Bots ignore every barrier collider.
		foreach (GameObject bar in Map.instance.GetComponent<MapBarriers>().barriers)
			foreach (Collider2D col in bar.GetComponentsInChildren<Collider2D>())
				Physics2D.IgnoreCollision(controls.GetComponent<Collider2D>(), col);
	}

	IEnumerator<float> DelayedSetColors(GostekAppearance ap)
	{
		yield return Timing.WaitForSeconds(0.2f);
		ap.SetColor("skin", Color.black, false);
		ap.SetColor("chest", Color.black, false);
		ap.SetColor("upperarm", Color.black, false);
		ap.SetColor("forearm", Color.black, false);
		ap.SetColor("chest", Color.black, false);
		ap.SetColor("calf", Color.black, false);
		ap.SetColor("thigh", Color.black, false);
		// Boss health is bossHealth and its size is multiplied by bossSizeScale (default 1.1).
		ap.GetComponent<StandardObject>().Master_SetHealth(bossHealth);
		ap.transform.localScale *= bossSizeScale;
	}

	void Master_SetTeam(Player player)
	{
		// Only the server assigns teams: bots to 1, humans to 0.
		if (!Net.IsServer || player == null)
			return;

		player.props["team"] = player.IsBot() ? 1 : 0;
	}

	void OnItemPicked(Item item)
	{
		var wn = Prefabs.GetName(item.gameObject);
		// Picking up a disabled weapon removes it from the disabled list, with a notice and a
		// sound.
		if (available.disabledWeapons.Contains(wn))
		{
			HUD.instance.Notify(string.Format("{0}", wn), weaponUnlockColor);
			UberAudio.AudioManager.Instance.Play("Achieved");
			available.disabledWeapons.Remove(wn);
		}
	}


	void OnBotItemDropped(Item item)
	{
		// Makarovs dropped by bots are destroyed instead of left as pickups.
		if (item.gameObject.name.Contains("Makarov"))
			item.GetComponent<StandardObject>().Master_DeathAndDestroy();

		if (item.gameObject.name.Contains("Minigun"))
			noMoreEnemies = true;
	}

	void SpawnPickups()
	{
		var wps = RespawningCommon.GetWaypointsWithinBarriers(15f, -10f, false);
		// Sorted highest first, so the pickup lands among the top third. For example, 30 waypoints
		// gives Maths.Random(10).
		wps.Sort((x, y) => (x.transform.position.y > y.transform.position.y ? -1 : 1));

		Vector2 point = RespawningCommon.GetWaypointPoint(wps[Maths.Random(wps.Count / 3)]);

		Prefabs.instance.Master_InstantiateOnNetwork(new InstantiateParams()
		{
			prefabName = randomPrefab,
			pos = point,
			preSendInit = (g) =>
			{
				// The pickup times out after 25 s, is 1.5 times larger, glows automatically and,
				// as a medkit, heals 2.
				g.AddComponent<TimeOut>().SetTimeoutSecs(25).timeOutOnSpawn = true;
				g.transform.localScale *= 1.5f;
				if (g.GetComponent<GlowObject>())
					g.GetComponent<GlowObject>().auto = true;
				if (g.GetComponent<Medkit>())
					g.GetComponent<Medkit>().healAmount = 2;
			}
		});
	}

	void UpdateBarriers()
	{
		if (useBarriers)
		{
			// Barriers are off during warmup and after the match ends.
			if(match.state == MatchState.Warmup || match.state == MatchState.Ended)
			{
				barriers.SetOn(false);
			}
			else
			{
				barriers.SetOn(true);

				Controls local = Players.instance.GetLocalPlayerControlled();
				if (local)
				{
					// The back barrier only moves right, trailing the local player by
					// backBarrierModifier × barrierDistance (66 with defaults).
					stageStart = Mathf.Max(stageStart, local.transform.position.x - backBarrierModifier * barrierDistance);
				}

				Vector2 pos = new Vector2(stageStart, 0);
				barriers.targets[0] = pos;
				// The front barrier stays one barrierDistance past stagePos.
				pos = new Vector2(stagePos + barrierDistance, 0);
				barriers.targets[1] = pos;
			}
		}
	}

	/// <summary>
	/// Initial back barrier x, raised by UpdateBarriers as the local player advances.
	/// </summary>
	float stageStart = -30f;

	// The prefab argument is a prefab name.
	public static Vector2 GetTeamWaypointRespawn(string prefabName, Player player, int team)
	{
		var wps = RespawningCommon.GetWaypointsWithinBarriers(0f, 2f, false);
		// With no waypoints, the spawn falls back to the origin.
		if (wps.Count == 0)
			return Vector2.zero;

		var points = new List<Waypoint>();
		// At most 20 candidates, one fewer than the waypoints found unless only one was found.
		int lastWaypoint = Mathf.Max(1, Mathf.Min(20, wps.Count - 1));

		if (!player.IsBot())
		{
			// Humans take the leftmost waypoints; for example, 50 found gives 20 candidates, and
			// then one of the 7 highest is picked.
			wps.Sort((x, y) => (x.transform.position.x < y.transform.position.x ? -1 : 1));
			for (int i = 0; i < lastWaypoint; ++i) points.Add(wps[i]);
			points.Sort((x, y) => (x.transform.position.y > y.transform.position.y ? -1 : 1));

			return RespawningCommon.GetWaypointPoint(points[Maths.RandomRange(0, Mathf.Min(7, points.Count))]);
		}
		else
		{
			// Bots take the rightmost waypoints and pick one of the 15 highest, plus a small
			// random offset so that bots do not stack.
			wps.Sort((x, y) => (x.transform.position.x > y.transform.position.x ? -1 : 1));
			for (int i = 0; i < lastWaypoint; ++i) points.Add(wps[i]);
			points.Sort((x, y) => (x.transform.position.y > y.transform.position.y ? -1 : 1));

			return RespawningCommon.GetWaypointPoint(
				points[Maths.RandomRange(0, Mathf.Min(15, points.Count))]) + Maths.GetRandomVector(Vector2.one * 0.4f);

		}
	}

	void OnWeaponSelected(IGameEvent e)
	{
		if (this == null || !gameObject.activeInHierarchy)
			return;

		var ip = e as GlobalWeaponSelectEvent;

		if (ip.Player)
		{
			// Choosing a weapon spawns the player after joinDelaySecs.
			RespawningCommon.SpawnPlayer(ip.Player, joinDelaySecs);
		}
	}
}
