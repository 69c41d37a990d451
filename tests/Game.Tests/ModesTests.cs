using System.Linq;
using System.Net;
using System.Net.Sockets;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Xunit;
using static Run;
using Object = UnityEngine.Object;

/// <summary>Game modes and match flow from the custom battle and quick play: CTF, phases and cycle, the in-game menu, Deathmatch.</summary>
public class ModesTests {
    static T Find<T>() where T : Object => Object.FindObjectOfType<T>();

    static void FreePort() {
        var free = new TcpListener(IPAddress.Loopback, 0);
        free.Start();
        GameServer.Address = "127.0.0.1";
        GameServer.Port = (ushort)((IPEndPoint)free.LocalEndpoint).Port;
        free.Stop();
    }

    /// <summary>A click on a custom battle list's row: the pointer selects it, its toggle turns on.</summary>
    static void Pick(ScrollableList list, string name) => Pick(list.items.First(r => r.name == name).GetComponent<Toggle>());

    /// <summary>A click on a toggle (a list's row or a menu button).</summary>
    static void Pick(Toggle toggle) {
        EventSystem.current.SetSelectedGameObject(toggle.gameObject);
        toggle.isOn = true;
        Run.Frames(2);
    }

    /// <summary>The custom battle screen: what the user sets first, rules, level, one bot, Play; then the local soldier.</summary>
    static Player CustomBattle(string rules, string level, System.Action<CustomBattleSettings> setup = null) {
        FreePort();
        Run.Start();
        var cb = Find<CustomBattleSettings>();
        cb.defaultBotsCount = 1;   // one bot, the second player the match waits for
        Assert.True(Run.Until(() => cb.rulesList.items.Count > 0));
        setup?.Invoke(cb);
        Pick(cb.rulesList, rules);
        Pick(cb.levelsList, level);
        cb.play.onClick.Invoke();
        return Spawn();
    }

    /// <summary>The local soldier, after the first weapon of the weaponry where the rules show one.</summary>
    static Player Spawn() {
        Assert.True(Run.Until(() => Weaponry.showing || (Players.instance && Players.instance.GetLocalPlayer() && Players.instance.GetLocalPlayer().controlled), 1200));
        var local = Players.instance.GetLocalPlayer();
        if (Weaponry.showing) {
            Run.Frames(40);
            Press(KeyCode.Alpha1);
            Weaponry.instance.Hide();
        }
        Assert.True(Run.Until(() => local.controlled, 900));
        return local;
    }

    /// <summary>The soldier is put at a point (a walk across the level, shortened).</summary>
    static void Move(Player p, Vector2 to) {
        var body = p.controlled.GetComponent<Rigidbody2D>();
        body.position = to + Vector2.up * 3f;   // just above the point, falling onto it
        p.controlled.transform.position = body.position;
        Run.Frames(2);
    }

    /// <summary>
    /// The soldier is put a little beside a flag and walks onto it (a landing right on its pole may slide off it), again
    /// if the walk missed it, until the touch has done its work.
    /// </summary>
    static bool Touch(Player p, Flag f, System.Func<bool> done) {
        for (int i = 0; i < 3 && !done(); i++) {
            float side = p.controlled.transform.position.x < f.transform.position.x ? -1f : 1f;   // the side it comes from
            Move(p, f.transform.position + Vector3.right * side * 2f);
            KeyCode toward = side < 0 ? KeyCode.D : KeyCode.A;
            Input.SetKey(toward, true);
            for (int frame = 0; frame < 90 && !done(); frame++) Run.Frames(1);
            Input.SetKey(toward, false);
            Run.Until(done, 30);
        }
        return done();
    }

    [Fact]
    public void CaptureTheFlagBasesAndFlagsStandATouchGrabsCapturesAndReturnsADroppedFlag() {
        var me = CustomBattle("CaptureTheFlag", "ctf_cobra");
        var teams = Players.instance.teams;
        int mine = (int)me.props["team"];
        var bases = Object.FindObjectsOfType<BaseCapture>().OrderBy(b => b.GetComponent<Team>().Number).ToArray();
        Assert.Equal(new[] { 0, 1 }, bases.Select(b => b.GetComponent<Team>().Number));
        Assert.True(Run.Until(() => bases.All(b => b.flag)));
        Assert.All(bases, b => Assert.Equal(b.GetComponent<Team>().Number, b.flag.team.Number));
        Flag own = bases[mine].flag, enemy = bases[1 - mine].flag;
        Run.Frames(60);
        Assert.True(own.inbase && enemy.inbase);

        // Touching the enemy flag grabs it; bringing it to the own flag in its base scores and sends it home.
        Assert.True(Touch(me, enemy, () => enemy.carried));
        Assert.Same(me.controlled.GetComponent<ItemPickup>(), enemy.GetComponent<Item>().holder);
        Run.Frames(15);   // the way home (a touch counts once per 0.16 s)
        Move(me, own.transform.position);
        Assert.True(Run.Until(() => teams.teams[mine].score == 1, 60));
        Assert.Equal(0, teams.teams[1 - mine].score);
        Assert.False(enemy.carried);
        Run.Frames(2);
        Assert.True(enemy.inbase);

        // Grabbed again and carried off, the flag drops where its carrier dies (moved to the other team from the
        // admin menu, which kills a player), and one of its own team (now the host) returns it home.
        Run.Frames(70);   // the way back (its last holder may take it again after 1 s)
        Assert.True(Touch(me, enemy, () => enemy.carried));
        var field = Vector2.Lerp(enemy.basePoint, own.basePoint, 0.3f);
        Move(me, new Vector2(field.x, Physics2D.Raycast(new Vector2(field.x, 100), Vector2.down, 200, Map.instance.groundLayer).point.y));
        var soldier = me.controlled;
        GameMenu.instance.playersDropdown.value = GameMenu.instance.playersDropdown.options.FindIndex(o => o.text.StartsWith(me.nick + "("));
        MenuClick(m => m.teamButton);
        Press(KeyCode.Escape);   // the menu stays open (the local game paused) until closed
        Assert.Equal(1 - mine, (int)me.props["team"]);
        Assert.True(Run.Until(() => !enemy.carried, 60));
        Run.Frames(60);
        Assert.True(Run.Until(() => me.controlled && me.controlled != soldier, 900));
        Run.Frames(30);   // spawned
        if (!enemy.inbase)   // the bot of the flag's team may have been first to return it
            Assert.True(Touch(me, enemy, () => enemy.inbase));
        Assert.True(enemy.inbase);
        Assert.Equal(1, teams.teams[mine].score);
    }

    [Fact]
    public void DeathsDuringOneRespawnWaveAllComeBackAtItsEnd() {
        CustomBattle("CaptureTheFlag", "ctf_cobra");
        float start = Time.time, waveEnd = start + RespawningCommon.setup.GetRespawnTime();   // a death in the wave
        foreach (float part in new[] { 0.4f, 0.8f }) {   // two more deaths before it ends
            Run.Until(() => Time.time > start + part * (waveEnd - start));
            Assert.InRange(Time.time + RespawningCommon.setup.GetRespawnTime(), waveEnd - 0.25f, waveEnd + 0.25f);
        }
    }

    [Fact]
    public void SavedPresetsAreListedAtOnceAndTheSoldierSpawnsWithItsModifiedHealth() {
        var me = CustomBattle("CaptureTheFlag", "ctf_cobra", cb => {
            Pick(cb.rulesList, "CaptureTheFlag");
            cb.savePresetButton.onClick.Invoke();
            Assert.Contains(cb.presets.options, o => o.text == CustomBattleSettings.newPresetName);
            Pick(cb.menu.transform.Find("Objects").GetComponent<Toggle>());
            Pick(cb.objectsList, "Soldier");
            cb.dummy.GetComponent<StandardObject>().defaultHealth = 2.5f;   // edited in the inspector
            cb.saveGlobalPresetButton.onClick.Invoke();   // a new user's first global preset
            Assert.Equal(new[] { "Default", CustomBattleSettings.newPresetName }, cb.globalPresets.options.Select(o => o.text));
            cb.renameGlobalPresetButton.onClick.Invoke();   // an inner "_" is a valid name: it stays listed
            Answer("My_Modifier");
            cb.saveGlobalPresetButton.onClick.Invoke();
            Assert.Equal(new[] { "Default", "My_Modifier" }, cb.globalPresets.options.Select(o => o.text));
            Pick(cb.menu.transform.Find("Rules").GetComponent<Toggle>());
        });
        Run.Frames(2);
        Assert.Equal(2.5f, (float)me.controlled.GetComponent<StandardObject>().Health);
    }

    [Fact]
    public void MatchGoesThroughItsPhasesAndTheCycleLoadsTheNextGame() {
        FreePort();
        Run.Start();
        var cb = Find<CustomBattleSettings>();
        cb.defaultBotsCount = 1;
        Assert.True(Run.Until(() => cb.rulesList.items.Count > 0));
        Pick(cb.rulesList, "CaptureTheFlag");
        Pick(cb.levelsList, "ctf_cobra");
        cb.play.onClick.Invoke();
        var seen = new System.Collections.Generic.List<MatchState>();
        Match match = null;
        Assert.True(Run.Until(() => {
            match = match ? match : Find<Match>();
            if (match && (seen.Count == 0 || seen[seen.Count - 1] != match.state)) seen.Add(match.state);
            return match && match.state == MatchState.InProgress;
        }, 1500));
        Assert.Equal(new[] { MatchState.Warmup, MatchState.InProgress }, seen);   // the bot joins with the host: no wait

        var first = GamesCycle.instance.game;
        match.endCondition = true;   // as a mode sets it when a score limit is reached
        Assert.True(Run.Until(() => match.state == MatchState.Ended, 60));
        Assert.True(Run.Until(() => !match && Find<Match>() && GamesCycle.instance.game != first, 1200));
    }

    static Button MenuButton(GameObject panel, string name) => panel.transform.Find(name).GetComponent<Button>();

    [Fact]
    public void GameMenuSuicideTeamRestartChangeMapAndExitToTheMainMenu() {
        var me = CustomBattle("CaptureTheFlag", "ctf_cobra");
        int persistent = Object.FindObjectsOfType<Persistent>().Length, servers = Object.FindObjectsOfType<GameServer>().Length;

        // Suicide: the soldier dies and the player is spawned again, also when the first spawn point sought is not
        // found; the menu closes.
        var respawning = RespawningCommon.setup.respawning;
        var chooser = respawning.defaultRespawnChooser;
        int tries = 0;
        respawning.defaultRespawnChooser = (prefab, p, t) => p == me && ++tries == 1 ? Vector2.zero : chooser(prefab, p, t);
        var soldier = me.controlled;
        MenuClick(m => m.suicideButton);
        Assert.False(GameMenu.instance.IsVisible());
        Assert.True(!soldier || soldier.GetComponent<StandardObject>().Dead);   // dead, its body maybe gone
        Assert.True(Run.Until(() => me.controlled && me.controlled != soldier, 900));
        Assert.Equal(2, tries);

        // The host's admin menu: the picked player goes to the other team (and respawns there).
        int team = (int)me.props["team"];
        soldier = me.controlled;
        Press(KeyCode.Escape);
        Assert.True(GameMenu.instance.adminMenu.activeSelf);
        var players = GameMenu.instance.playersDropdown;
        players.value = players.options.FindIndex(o => o.text.StartsWith(me.nick + "("));
        GameMenu.instance.teamButton.onClick.Invoke();
        Assert.Equal(1 - team, (int)me.props["team"]);
        Press(KeyCode.Escape);
        Assert.True(Run.Until(() => me.controlled && me.controlled != soldier, 900));

        // Restart map, then change map: the cycle loads the next game.
        var match = Find<Match>();
        MenuClick(m => MenuButton(m.adminMenu, "RestartMap"));
        Assert.False(GameMenu.instance.IsVisible());
        MenuClick(m => MenuButton(m.adminMenu, "ChangeMap"));
        Assert.True(Run.Until(() => !match && Find<Match>(), 600));
        Spawn();

        // Exit: back in the main menu, disconnected, the managers kept once.
        MenuClick(m => MenuButton(m.mainMenu, "Exit"));
        Assert.True(Run.Until(() => UnityEngine.SceneManagement.SceneManager.GetActiveScene().name == "MainMenu" && Find<MainMenuGeneral>(), 600));
        Run.Frames(10);
        Assert.False(Net.IsClient);
        Assert.True(Find<MainMenuGeneral>().enabled);
        Assert.Equal(persistent, Object.FindObjectsOfType<Persistent>().Length);
        Assert.Equal(servers, Object.FindObjectsOfType<GameServer>().Length);
        Assert.Single(Object.FindObjectsOfType<GameMenu>());
    }

    [Fact]
    public void TheDemoBuildOffersOnlyCaptureTheFlagAndOneManArmyEvenWithDeathmatchInTheData() {
        Run.Start();
        var cb = Find<CustomBattleSettings>();
        Assert.True(Run.Until(() => cb.rulesList.items.Count > 0));
        Assert.Contains(RulesSettings.instance.objectsList, t => t.name == "Deathmatch");
        Assert.Equal(new[] { "CaptureTheFlag", "OneManArmy" }, cb.rulesList.items.Select(r => r.name).OrderBy(n => n));
        Assert.Equal(new[] { "ctf_cobra", "oma_jarhead" }, cb.levels.Select(l => l.name).OrderBy(n => n));   // ctf_ash is in the data too
    }

    static void Click(string name) => GameObject.Find(name).GetComponent<Button>().onClick.Invoke();

    static string Scene() => UnityEngine.SceneManagement.SceneManager.GetActiveScene().name;

    [Fact]
    public void TheTutorialPlayedToItsEndIsKeptInTheIniAndOneManArmyThenSendsItsBots() {
        FreePort();
        MainMenuScreens.lastScreen = null;
        Run.Start();
        Global.TutorialDone = false;   // a new user
        Click("Tutorial");
        FlowScreen Screen(string name) => Find<FlowScreens>()?.GetScreen(name);
        Assert.True(Run.Until(() => Screen("Title") && Screen("Title").gameObject.activeSelf, 1500));
        Run.Frames(30);
        Press(KeyCode.Return);
        Assert.True(Run.Until(() => Screen("Controls").gameObject.activeSelf, 200));
        Assert.False(Global.TutorialDone);
        Run.Frames(30);
        Press(KeyCode.Return);   // the last screen confirmed
        MenuClick(m => MenuButton(m.mainMenu, "Exit"));
        Assert.True(Run.Until(() => Scene() == Global.MainMenuScene && Find<MainMenuGeneral>(), 600));
        Assert.Contains("TutorialDone = True", System.IO.File.ReadAllText(System.IO.Path.Combine(Application.persistentDataPath, "config.ini")));
        Run.Frames(10);
        Find<MainMenuGeneral>().Play();
        Assert.True(Run.Until(() => Find<OneManArmy>() && Players.instance.GetBots().Count > 0, 1500));
    }

    [Fact]
    public void AConstructLoadedDuringTheMatchHoldsItsFlagsOnceOnTheBasesAndTheSoldiersPlayOn() {
        var me = CustomBattle("CaptureTheFlag", "ctf_cobra");
        System.Func<bool> playing = () => Find<Match>().state == MatchState.InProgress && Object.FindObjectsOfType<BaseCapture>().All(b => b.flag);
        Assert.True(Run.Until(playing, 3000));
        MenuClick(m => MenuButton(m.adminMenu, "SaveConstruction"));
        var saved = Object.FindObjectsOfType<Flag>().Select(f => f.GetComponent<NetworkObject>().Id).OrderBy(id => id).ToArray();
        MenuButton(GameMenu.instance.adminMenu, "RestartMap").onClick.Invoke();
        Run.Frames(2);
        Spawn();
        Assert.True(Run.Until(playing, 3000));
        var before = Object.FindObjectsOfType<NetworkObject>();
        MenuClick(m => MenuButton(m.adminMenu, "LoadConstruction"));
        Assert.All(before, o => Assert.False(o));   // the map cleared to its last object
        Press(KeyCode.Escape);
        Assert.True(Run.Until(() => me.controlled && Object.FindObjectsOfType<BaseCapture>().All(b => b.flag), 1500));
        Run.Frames(60);
        Assert.Equal(saved, Object.FindObjectsOfType<Flag>().Select(f => f.GetComponent<NetworkObject>().Id).OrderBy(id => id));
        Assert.All(Object.FindObjectsOfType<BaseCapture>(), b => Assert.Contains(b.flag.GetComponent<NetworkObject>().Id, saved));
        var ids = Object.FindObjectsOfType<NetworkObject>().Select(o => o.Id).ToList();
        Assert.Equal(ids.Count, ids.Distinct().Count());
    }

    [Fact]
    public void TheBotMatchOpensTheLobbyWhereAModeALevelAndTheTeamsArePickedAndStartsTheMatchWithItsBots() {
        FreePort();
        MainMenuScreens.lastScreen = null;
        Run.Start();
        Find<MainMenuTraining>().difficultySlider.value = 2;   // HARD
        Click("BotMatch");
        SelectGame select = null;
        Assert.True(Run.Until(() => (select = Find<SelectGame>()) && select.gamemodes.items.Count > 0, 1500));
        Assert.Equal("CustomBattle", Map.instance.levelName);
        Pick(select.gamemodes, "CaptureTheFlag");
        Pick(select.levels, "ctf_cobra");
        select.OK.onClick.Invoke();
        SelectTwoTeamPlayers teams = null;
        Assert.True(Run.Until(() => (teams = Find<SelectTwoTeamPlayers>()) && teams.team1Players.items.Count + teams.team2Players.items.Count > 0, 600));
        int bots = Players.instance.GetBots().Count;
        teams.addBot2Button.onClick.Invoke();
        Assert.True(Run.Until(() => Players.instance.GetBots().Count > bots, 60));
        Run.Frames(2);
        Assert.Equal(Players.instance.players.Count, teams.team1Players.items.Count + teams.team2Players.items.Count);
        MenuButton(teams.gameObject, "OK").onClick.Invoke();
        Assert.True(Run.Until(() => Find<Match>() && Map.instance && Map.instance.levelName == "ctf_cobra" && Players.instance.GetAliveBots().Count > 0, 1500));
        Assert.Equal("CaptureTheFlag", GameObject.FindGameObjectWithTag("Rules").name);
        Assert.Equal(2, Bots.instance.difficulty);
    }

    [Fact]
    public void ALevelThatDoesNotExistIsNamedInThePopup() {
        FreePort();
        Run.Start();
        try {
            MainMenuGeneral.QuickLaunchLevel = "nowhere";   // as the INI may set it
            Find<MainMenuGeneral>().Play();
            Assert.True(Run.Until(() => Popup.instance.popupWindow.activeSelf && Popup.instance.popupText.text == "Level 'nowhere' not found", 600));
        } finally {
            MainMenuGeneral.QuickLaunchLevel = "oma_jarhead";
        }
    }

    [Fact]
    public void WinningOneManArmyReturnsToTheMenuWithoutAnErrorPopup() {
        FreePort();
        Run.Start();
        Global.TutorialDone = true;   // the enemies come, so the match starts
        Find<MainMenuGeneral>().Play();
        Match match = null;
        Assert.True(Run.Until(() => (match = Find<Match>()) && match.state == MatchState.InProgress, 1500));
        Input.SetKey(KeyCode.RightShift, true);   // One Man Army's shortcut to a won round
        Press(KeyCode.J);
        Input.SetKey(KeyCode.RightShift, false);
        bool error = false;
        Assert.True(Run.Until(() => {
            error |= Popup.instance.popupWindow.activeSelf && Popup.instance.popupText.text.Contains("not found");
            return Scene() == Global.MainMenuScene;
        }, 1200));
        Assert.False(error);
    }

    [Fact]
    public void CaptureTheFlagSpawnsThePlayerArmedWithItsFixedPrimary() {
        var me = CustomBattle("CaptureTheFlag", "ctf_cobra");   // no weapons menu in this mode
        var weapons = me.controlled.GetComponent<GostekWeapon>();
        Assert.True(Run.Until(() => weapons.weapon, 300));
        Assert.Equal("MP5", weapons.weapon.name);
    }

    /// <summary>Quick play with the INI's quick launch rules and level and one bot; the local player. The INI values are put back after.</summary>
    static Player QuickPlay(string rules, string level) {
        FreePort();
        Run.Start();
        (string, string, int) ini = (MainMenuGeneral.QuickLaunchRules, MainMenuGeneral.QuickLaunchLevel, MainMenuGeneral.QuickLaunchBots);
        (MainMenuGeneral.QuickLaunchRules, MainMenuGeneral.QuickLaunchLevel, MainMenuGeneral.QuickLaunchBots) = (rules, level, 1);
        try {
            Find<MainMenuGeneral>().Play();
            return Spawn();
        } finally {
            (MainMenuGeneral.QuickLaunchRules, MainMenuGeneral.QuickLaunchLevel, MainMenuGeneral.QuickLaunchBots) = ini;
        }
    }

    [Fact]
    public void DeathmatchEndsOnItsScoreLimitWithoutAnException() {
        int exceptions = 0;
        Application.LogCallback count = (text, stack, type) => { if (type == LogType.Exception) exceptions++; };
        Application.logMessageReceived += count;
        try {
            var me = QuickPlay("Deathmatch", "oma_jarhead");
            var match = Find<Match>();
            Assert.True(match.scoreLimit > 0);
            Assert.True(Run.Until(() => match.state == MatchState.InProgress && Players.instance.GetAliveBots().Count > 0, 1500));
            match.scoreLimit = 1;   // a short match: one kill
            var bot = Players.instance.GetAliveBots()[0].controlled;
            var standard = bot.GetComponent<StandardObject>();
            var beside = (Vector2)me.controlled.transform.position + new Vector2(5f, 0.5f);
            bot.transform.position = beside;
            bot.GetComponent<Rigidbody2D>().position = beside;
            Input.SetMouseButton(0, true);
            Assert.True(Run.Until(() => {
                Input.SetMousePosition(Camera.main.WorldToScreenPoint(bot.transform.position));
                return standard.Dead;
            }, 600));
            Input.SetMouseButton(0, false);
            Assert.True(Run.Until(() => match.state == MatchState.Ended, 60));
            Assert.Equal(1, (int)me.props["score"]);
        } finally {
            Application.logMessageReceived -= count;
        }
        Assert.Equal(0, exceptions);
    }

    [Fact]
    public void CaptureTheBasesLoadsItsRulesAndAnEnemyBaseHeldAloneIsCaptured() {
        var me = QuickPlay("CaptureTheBases", "ctb_ridge");
        Assert.NotNull(Find<CaptureTheBases>());
        var match = Find<Match>();
        Assert.True(Run.Until(() => match.state == MatchState.InProgress && me.controlled && Players.instance.GetAliveBots().Count > 0, 1500));
        int mine = (int)me.props["team"];
        var teams = Players.instance.teams.teams;
        int held = teams[mine].score;   // a point a base
        var enemy = Object.FindObjectsOfType<BaseCapture>().Where(b => b.GetComponent<Team>().Number != mine).ToArray();
        var front = enemy.Single(b => b.IsCapturable());
        // An enemy bot is taken out of play at its rear base: the soldier is alone in the front one and not past every enemy (offside).
        foreach (var bot in Players.instance.GetAliveBots().Where(b => (int)b.props["team"] != mine)) {
            bot.controlled.transform.position = enemy.First(b => b != front).transform.position;
            bot.controlled.gameObject.SetActive(false);
        }
        Move(me, front.transform.position);
        Assert.True(Run.Until(() => front.GetComponent<Team>().Number == mine, 300));
        Assert.Equal(held + 1, teams[mine].score);
    }
}
