/*
 * Runs bots on the server: every 0.4 seconds it moves the player count one step toward the
 * configured fill count, creating queued dummy bots first. Bot players get random appearance
 * properties when they join. When a body is assigned to a bot, its GostekBot component is enabled
 * a moment later and a BotAssigned event is published. Two console commands raise or lower the
 * fill count, which the update loop then works toward.
 */
using System.Collections.Generic;
using UnityEngine;
using MEC;
using Beebyte.Obfuscator;
using SickDev.CommandSystem;
using SickDev.DevConsole;

[DisallowMultipleComponent]
public class Bots : Modifiable
{
	public class DummyBot
	{
		public string nick;
		public int team;
	}

	/// <summary>
	/// Set only when exactly one Bots component exists at Awake, and cleared only by that same
	/// instance.
	/// </summary>
	public static Bots instance;
	public static byte botNameIndex;
	public static byte botIndex;
    public int difficulty;

    public List<DummyBot> dummies = new List<DummyBot>();

    readonly float updateIntervalSecs = 0.4f;
    /// <summary>
    /// Static, so the console commands are registered only once across all instances.
    /// </summary>
    static bool cmdsAdded;

    private void Awake()
    {
        if (FindObjectsOfType<Bots>().Length == 1) {
            instance = this;
        }

        EventAggregator.AddListener(EventAggregator.Events.Player_Joined, OnPlayerJoin);
        EventAggregator.AddListener(EventAggregator.Events.Assign, OnPlayerAssigned);
    }

    private void OnDestroy()
    {
        if (instance == this) {
            instance = null;
        }

        EventAggregator.RemoveListener(EventAggregator.Events.Player_Joined, OnPlayerJoin);
        EventAggregator.RemoveListener(EventAggregator.Events.Assign, OnPlayerAssigned);
    }

    private void Start()
    {
        Helper.Shuffle(Global.botNames);
        // The first tick comes after one interval, then one every interval.
        InvokeRepeating("UpdateBots", updateIntervalSecs, updateIntervalSecs);

        if (!cmdsAdded) {
            DevConsole.singleton.AddCommand(new ActionCommand(AddBot));
            DevConsole.singleton.AddCommand(new ActionCommand(RemBot));
            cmdsAdded = true;
        }

        if (Net.IsDedicated) {
            difficulty = Global.FillBotsDifficulty;
        }
    }

    [SkipRename]
    private void UpdateBots()
    {
        if (Net.IsServer) {
            // With no client connections, bots are removed one per tick until none remain.
            if (GameServer.instance.Connections() == 0) {
                RemoveBot();
                return;
            }

            if (Players.instance.GetPlayersCount() == 0) {
                return;
            }

            // Queued dummies come before fill balancing: one is created per tick with its own nick
            // and team.
            if (dummies.Count > 0) {
                CreateBot(dummies[0].nick, dummies[0].team);
                dummies.RemoveAt(0);
                return;
            }

            int serverOffset = Net.IsClient ? 1 : 0; // don't kick the host

            // With FillBotsCount 4 on a host that is also a client, the target is 5 players; at 3
            // players one bot is added this tick, at 6 one is removed.
            if (Players.instance.GetPlayersCount() < Global.FillBotsCount + serverOffset) {
                CreateBot(GetRandomBotName(), 0);
            } else if (Players.instance.GetPlayersCount() > Global.FillBotsCount + serverOffset) {
                RemoveBot();
            }
        }
    }

    private void CreateBot(string nick, int team)
    {
        ushort baseId = 50000;
        // Ids start at 50000; botIndex is a byte, so after 256 bots they begin again at 50000.
        ushort randomId = botIndex++;
        ConnectionProps props = new ConnectionProps((ushort)(baseId + randomId), nick, "");

        Players.instance.AddPlayer(props, team, Player.Type.Bot, null);

        // The add-player message goes only to human players, flagged reliable and secure.
        byte[] data = Players.instance.GetAddPlayerData(0, props.nick, props.id, props.account, team);

        foreach (var p in Players.instance.players) {
            if (!p.IsBot()) {
                GameServer.instance.Send(Net.Events.Add_Player, data, p.id, Net.SendFlags.Reliable | Net.SendFlags.Secure);
            }
        }
    }

    private void RemoveBot()
    {
        // Removes only the first bot in list order, so one bot leaves per call.
        for (int i = 0; i < Players.instance.players.Count; i++) {
            Player p = Players.instance.players[i];
            if (p.type == Player.Type.Bot) {
                Players.instance.Master_RemovePlayer(p);
                break;
            }
        }
    }

    private void OnPlayerJoin(IGameEvent e)
    {
        // Under Unity's overloaded ==, a destroyed component equals null, so an event that arrives
        // after destruction returns early.
        if (this == null) return;

        ChangePlayerAppearance.LoadPalettes();

        GlobalPlayerEvent pe = e as GlobalPlayerEvent;

        if (pe.Player.type == Player.Type.Bot) {
            Player player = pe.Player;
            // Skin comes from the loaded palette; other colours are random colours pulled 75% or
            // 30% toward the menu defaults by Lerp.
            player.props["skin color"] = ChangePlayerAppearance.skinColors[Maths.RandomRange(0, ChangePlayerAppearance.skinColors.Count - 1)].ToHex();
            player.props["hair color"] = Color.Lerp(Helper.GetRandomColor(), MainMenuPlayer.HairColor, 0.75f).ToHex();
            player.props["hat color"] = Color.Lerp(Helper.GetRandomColor(), MainMenuPlayer.HatColor, 0.3f).ToHex();

            player.props["chest color"] = Color.Lerp(Helper.GetRandomColor(), MainMenuPlayer.ChestColor, 0.3f).ToHex();
            player.props["pelvis color"] = Color.Lerp(Helper.GetRandomColor(), MainMenuPlayer.PelvisColor, 0.3f).ToHex();

            // Limb pieces take the skin colour when Maths.Random(5) returns 0, otherwise the chest
            // or pelvis colour, so arms and legs usually match the torso.
            player.props["upperarm color"] = (Maths.Random(5) == 0) ? player.props["skin color"] : player.props["chest color"];
            player.props["forearm color"] = (Maths.Random(5) == 0) ? player.props["skin color"] : player.props["chest color"];
            player.props["hand color"] = (Maths.Random(2) == 0) ? MainMenuPlayer.SkinColor.ToHex() : Color.Lerp(Helper.GetRandomColor(), MainMenuPlayer.HandColor, 0.75f).ToHex();

            player.props["thigh color"] = (Maths.Random(5) == 0) ? player.props["skin color"] : player.props["pelvis color"];
            player.props["calf color"] = (Maths.Random(5) == 0) ? player.props["skin color"] : player.props["pelvis color"];
            player.props["foot color"] = Global.defaultFootColor.ToHex();

            player.props["jets color"] = Helper.GetRandomColor().ToHex();
            player.props["head size"] = Maths.RandomRange(0.95f, 1.05f);
            player.props["chest size"] = Maths.RandomRange(0.8f, 1.3f);

            player.props["arms size"] = Maths.RandomRange(0.8f, 1.3f);
            player.props["legs size"] = Maths.RandomRange(0.8f, 1.3f);
        }
    }

    private void OnPlayerAssigned(IGameEvent e)
    {
        if (this == null) return;

        GlobalAssignPlayerEvent pe = e as GlobalAssignPlayerEvent;

        if (pe.Player.type == Player.Type.Bot) {
            InitBot(pe.Controls.gameObject);
        }
    }

    private void InitBot(GameObject go)
    {
        // Runs on the fixed-update segment of the coroutine scheduler.
        Timing.RunCoroutine(DelayInitBot(go), Segment.FixedUpdate);
    }

    IEnumerator<float> DelayInitBot(GameObject go)
    {
        // After the wait the object may be gone or lack a GostekBot, so both are checked before
        // enabling it.
        yield return Timing.WaitForSeconds(0.1f);

        if (go == null) {
            yield break;
        }

        GostekBot bot = go.GetComponent<GostekBot>();

        if (bot == null) {
            yield break;
        }

        bot.enabled = true;
        EventAggregator.Publish(EventAggregator.Events.BotAssigned, new BaseGameEvent(go));
    }

    [SkipRename]
    private void AddBot()
    {
        // Caps the fill count at one below the server's maximum players.
        if (!Net.IsServer || Global.FillBotsCount >= GameServer.MaxPlayers - 1) {
            return;
        }

        Global.FillBotsCount++;
        Debug.Log("Bots count " + Global.FillBotsCount);
    }

    [SkipRename]
    private void RemBot()
    {
        if (!Net.IsServer || Global.FillBotsCount <= 0) {
            return;
        }

        Global.FillBotsCount--;
        Debug.Log("Remaining bots " + Global.FillBotsCount);
    }

    public static string GetRandomBotName()
    {
        // Names are shuffled once in Start and then handed out in that order, cycling; the byte
        // index wraps at 256.
        return Global.botNames[botNameIndex++ % Global.botNames.Length];
    }
}
