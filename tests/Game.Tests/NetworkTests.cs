using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using PlayFab.ClientModels;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Xunit;

/// <summary>
/// The dedicated server as its own program (`dotnet Start.dll -batchmode`) in a fresh user folder holding only
/// the settings a user writes, bound to loopback; this test process is the game's client.
/// </summary>
public class DedicatedServer : IDisposable {
    readonly Process process;
    readonly List<string> log = new List<string>();
    public readonly int port = NetworkTests.FreePort();

    public DedicatedServer(string address, string settings) {
        string home = Path.Combine(Path.GetTempPath(), "game-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Path.Combine(home, "Game"));
        File.WriteAllText(Path.Combine(home, "Game", "config.ini"),
            "[GameServer]\nAddress = " + address + "\nPort = " + port + "\n" + settings);
        var start = new ProcessStartInfo("dotnet") {
            RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true,
            StandardOutputEncoding = Encoding.UTF8, UseShellExecute = false
        };
        start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "Start.dll"));
        start.ArgumentList.Add("-batchmode");
        start.Environment["XDG_DATA_HOME"] = home;
        process = Process.Start(start);
        process.OutputDataReceived += (s, e) => { if (e.Data != null) lock (log) log.Add(e.Data); };
        process.ErrorDataReceived += (s, e) => { if (e.Data != null) lock (log) log.Add(e.Data); };
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        Assert.True(Waits("Loaded Rules: CaptureTheFlag"), Log);
    }

    public string Log { get { lock (log) return string.Join("\n", log); } }

    public int Lines { get { lock (log) return log.Count; } }

    /// <summary>Waits (wall clock) for a log line holding the text, from the given line on.</summary>
    public bool Waits(string text, int from = 0, float secs = 20) {
        var clock = Stopwatch.StartNew();
        while (clock.Elapsed.TotalSeconds < secs) {
            lock (log) if (log.Skip(from).Any(l => l.Contains(text))) return true;
            Thread.Sleep(20);
        }
        return false;
    }

    /// <summary>A line typed on the server's console; returns the log line the answer comes after.</summary>
    public int Type(string line) {
        int from = Lines;
        process.StandardInput.WriteLine(line);
        process.StandardInput.Flush();
        return from;
    }

    public void Dispose() {
        process.Kill();
        process.WaitForExit();
    }
}

/// <summary>
/// The server the tests share: loopback, the settings a new user has but a name of its own, since the games list
/// is one for every program on this machine.
/// </summary>
public sealed class LoopbackServer : DedicatedServer {
    public static readonly string Name = "Loopback " + Guid.NewGuid().ToString("N").Substring(0, 8);
    public LoopbackServer() : base("127.0.0.1", "Name = " + Name + "\n") { }
}

public class NetworkTests : IClassFixture<LoopbackServer> {
    readonly DedicatedServer server;

    public NetworkTests(LoopbackServer server) { this.server = server; }

    public static int FreePort() {
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return port;
    }

    /// <summary>Steps this process's frames, paced a little so the server program keeps up, until the condition holds.</summary>
    static bool Until(Func<bool> condition, float secs = 20) {
        var clock = Stopwatch.StartNew();
        return Run.Until(() => { Thread.Sleep(3); return condition() || clock.Elapsed.TotalSeconds > secs; }, int.MaxValue) && condition();
    }

    /// <summary>The menu, signed in as a guest, joining by the direct-join screen.</summary>
    static void DirectJoin(string address, int port) {
        MainMenuScreens.lastScreen = null;   // a new process opens on the home screen
        Run.Start();
        UnityEngine.Object.FindObjectOfType<LoginMenu>().OnGuestClicked();
        Assert.True(Until(() => Authenticator.IsAuthenticated));
        var join = UnityEngine.Object.FindObjectOfType<DirectJoinMenu>();
        GameObject.Find("Direct Join").GetComponent<Button>().onClick.Invoke();
        join.addressInput.text = address;
        join.portInput.text = port.ToString();
        join.joinButton.onClick.Invoke();
    }

    static string PopupText() => Popup.instance.IsOpen() ? Popup.instance.popupText.text : "";

    [Fact]
    public void DedicatedServerStartsFromTheProgramAndTakesConsoleLines() {
        Assert.Contains("Server starting... 127.0.0.1:" + server.port, server.Log);
        Assert.Contains("Authenticated server", server.Log);
        Assert.Contains("Waiting for patcher...", server.Log);

        Assert.True(server.Waits("Bots count 6", server.Type("AddBot")), server.Log);
        Assert.True(server.Waits("Remaining bots 5", server.Type("RemBot")), server.Log);
        Assert.True(server.Waits("Usage 'rcon [server command]'", server.Type("rcon")), server.Log);
    }

    [Fact]
    public void DedicatedServerRegistersInTheGamesListAndMovesToTheNextGameWhenTheMatchEnds() {
        GameServer.Address = "127.0.0.1";
        GameServer.Port = (ushort)FreePort();
        GameServer.Name = "Admin's server";   // its own, not the last joined server's name this process keeps
        Run.Start("MainMenu", "-batchmode");
        try {
            ServerRegistersAndMovesOn();
        } finally {
            Global.NoHUD = false;   // set by the dedicated server's HUD for its process; this one goes on as a client
        }
    }

    static void ServerRegistersAndMovesOn() {
        var first = GamesCycle.instance.cycle[0];
        var next = GamesCycle.instance.cycle[1];
        Assert.True(Until(() => FindMatch() && GamesCycle.instance.game.level == first.level));

        // The heartbeat's timer (30 s) is due: the server registers on loopback, asking no address service.
        UnityEngine.Object.FindObjectOfType<DedicatedServerRegister>().SendMessage("UpdateHeartbeat");
        PlayFab.ClientModels.GameInfo listed = null;
        PlayFab.PlayFabClientAPI.GetCurrentGames(new PlayFab.ClientModels.CurrentGamesRequest(),
            r => listed = r.Games.FirstOrDefault(g => g.ServerPort == GameServer.Port), e => { });
        Assert.True(Until(() => listed != null));
        Assert.Equal("127.0.0.1", listed.ServerIPV4Address);
        Assert.Equal(GameServer.Name, listed.Tags["Name"]);
        Assert.Equal(first.level, listed.Tags["Level"]);

        // The match ends as Match.Master_EndGame ends it: a SwitchState message the server sends itself too.
        Match match = FindMatch();
        Pump.temp.Clear();
        Pump.temp.WriteByte((byte)MatchState.Ended);
        GameServer.instance.Send(Net.Events.SwitchState, Pump.temp.Pack(), Net.SendFlags.Reliable | Net.SendFlags.Self);
        Assert.True(Until(() => !match && FindMatch() && GamesCycle.instance.game.level == next.level));
    }

    static Match FindMatch() => UnityEngine.Object.FindObjectOfType<Match>();

    [Fact]
    public void ClientJoinsTheDedicatedServerByDirectJoin() {
        DirectJoin("127.0.0.1", server.port);

        Assert.True(Until(() => Players.instance && Players.instance.GetLocalPlayer()), server.Log);
        Player me = Players.instance.GetLocalPlayer();
        Assert.Equal(GameClient.instance.cl.ID, me.id);
        Assert.Equal(Player.Seclev.Admin, (Player.Seclev)me.props["seclev"]);   // synced from the server
        Assert.True(server.Waits("A local admin joined the server " + me.nick), server.Log);
        Assert.True(Until(() => SceneManager.GetActiveScene().name == "level_canyon"));
        Assert.True(Until(() => ChatShows(t => t.EndsWith("Welcome! Be friendly, help newcomers and have fun!"))));   // the server's greet, after its sync
    }

    static bool ChatShows(Func<string, bool> line) => GameChat.instance.chatContent.GetComponentsInChildren<Text>().Any(t => line(t.text));

    [Fact]
    public void LocalAdminRunsServerCommandsByRcon() {
        DirectJoin("127.0.0.1", server.port);
        Assert.True(Until(() => Players.instance && Players.instance.GetLocalPlayer()), server.Log);
        string answer = null;
        Application.LogCallback onLog = (m, trace, type) => { if (m.StartsWith("[rcon]")) answer = m; };
        Application.logMessageReceived += onLog;
        try {
            int from = server.Lines;
            SickDev.DevConsole.DevConsole.singleton.ExecuteIfCommand("rcon AddBot");
            Assert.True(server.Waits("Bots count 6", from), server.Log);
            Assert.True(Until(() => answer == "[rcon] AddBot"));
            SickDev.DevConsole.DevConsole.singleton.ExecuteIfCommand("rcon RemBot");
            Assert.True(server.Waits("Remaining bots 5", from), server.Log);
        } finally {
            Application.logMessageReceived -= onLog;
        }
    }

    [Fact]
    public void ChatGoesToTheServerAndBackInUtf8() {
        DirectJoin("127.0.0.1", server.port);
        Assert.True(Until(() => Players.instance && Players.instance.GetLocalPlayer() && GameChat.instance), server.Log);
        string nick = Players.instance.GetLocalPlayer().nick;
        const string text = "Zażółć gęślą jaźń 漢字";

        Input.SetKey(KeyCode.T, true);
        Run.Frames(1);
        Input.SetKey(KeyCode.T, false);
        GameChat.instance.input.text = text;
        Input.SetKey(KeyCode.Return, true);
        Run.Frames(1);
        Input.SetKey(KeyCode.Return, false);

        Assert.True(server.Waits("[" + nick + "] " + text), server.Log);
        Assert.True(Until(() => ChatShows(t => t.Contains("[" + nick + "]") && t.EndsWith(" " + text))));
    }

    [Fact]
    public void ClientWithOtherFilesIsKickedShownTheReasonAndTimeAndKeptOut() {
        // Over IPv6 loopback the server does not count the client as local, so it checks the client's files.
        using (var v6 = new DedicatedServer("::1", "UseIPv6 = True\n[Global]\nNetDebug = True\n")) {
            DirectJoin("0:0:0:0:0:0:0:1", v6.port);

            Assert.True(Until(() => PopupText().Contains("(code: 7)")), v6.Log);
            Assert.True(v6.Waits("Recieved client validation from Playfab"), v6.Log);   // the ticket this process signed in with
            Assert.Contains("Bad Auth", PopupText());
            Assert.Contains("Duration: 1:00 minutes", PopupText());
            Assert.False(GameClient.instance.IsConnected());
            Assert.True(v6.Waits("Client has different project files"), v6.Log);

            // The kick holds its address for its time: coming back, the client is turned away at once.
            DirectJoin("0:0:0:0:0:0:0:1", v6.port);
            Assert.True(Until(() => PopupText().Contains("You got kicked from this game")), v6.Log);
            Assert.False(GameClient.instance.IsConnected());
        }
    }

    /// <summary>
    /// This program is a dedicated server whose admin opens the game menu (a server's menu takes no key, so its
    /// ShowMenu message is sent) and kicks the player of a second program: this test, run again as that player.
    /// </summary>
    [Fact]
    public void AdminKicksASecondProgramsPlayerWhoSeesTheReasonAndIsKeptOut() {
        string server = Environment.GetEnvironmentVariable("KICKING_SERVER_PORT");
        if (server != null) {   // the second program: joins, is kicked, comes back and is turned away
            DirectJoin("127.0.0.1", int.Parse(server));
            Assert.True(Until(() => PopupText().StartsWith("Master kicked you\nDuration: 60:00 minutes"), 60), PopupText());
            Assert.Equal("MainMenu", SceneManager.GetActiveScene().name);
            Popup.instance.popupOKButton.onClick.Invoke();
            var join = UnityEngine.Object.FindObjectOfType<DirectJoinMenu>();   // the menu's join again, its last address kept
            join.Show();
            join.Join();
            Assert.True(Until(() => PopupText().Contains("You got kicked from this game\nRemaining: 59:")), PopupText());
            Assert.False(GameClient.instance.IsConnected());
            return;
        }
        GameServer.Address = "127.0.0.1";
        GameServer.Port = (ushort)FreePort();
        GameServer.Name = "Admin's server";   // its own, not the last joined server's name this process keeps
        Run.Start("MainMenu", "-batchmode");
        Process player = null;
        try {
            Assert.True(Until(() => UnityEngine.Object.FindObjectOfType<Match>()));
            var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, UseShellExecute = false };
            foreach (var arg in new[] { "test", typeof(NetworkTests).Assembly.Location, "--filter", "FullyQualifiedName=NetworkTests.AdminKicksASecondProgramsPlayerWhoSeesTheReasonAndIsKeptOut" })
                start.ArgumentList.Add(arg);
            start.Environment["KICKING_SERVER_PORT"] = GameServer.Port.ToString();
            player = Process.Start(start);
            var output = player.StandardOutput.ReadToEndAsync();
            Assert.True(Until(() => Players.instance.players.Any(p => !p.IsBot() && p.controlled), 60));
            var menu = GameMenu.instance;
            menu.SendMessage("ShowMenu");
            Assert.True(menu.adminMenu.activeInHierarchy);
            menu.playersDropdown.value = menu.playersDropdown.options.FindIndex(o => o.text.StartsWith(Players.instance.players.First(p => !p.IsBot()).nick + "("));
            menu.adminMenu.transform.Find("Kick").GetComponent<Button>().onClick.Invoke();
            Assert.True(Until(() => player.HasExited, 90));
            Assert.True(player.ExitCode == 0, output.Result);
        } finally {
            Global.NoHUD = false;   // set by the dedicated server's HUD for its process
            if (player != null && !player.HasExited) player.Kill(true);
        }
    }

    [Fact]
    public void AnAccountKickedAgainAfterItsKickRanOutIsKeptOutForTheNewTime() {
        GameServer.Address = "127.0.0.1";
        GameServer.Port = (ushort)FreePort();
        Run.Start("MainMenu", "-batchmode");
        try {
            Assert.True(Until(() => UnityEngine.Object.FindObjectOfType<Match>()));
            Kicking.instance.Master_Kick("account", Kicking.Reason.Kicked, (byte)Kicking.By.Master, 0.05f);
            Thread.Sleep(100);
            Assert.False(Kicking.instance.IsKicked("account"));   // that kick is over
            Kicking.instance.Master_Kick("account", Kicking.Reason.Kicked, (byte)Kicking.By.Master, 60f);
            Assert.True(Kicking.instance.IsKicked("account"));
        } finally {
            Global.NoHUD = false;   // set by the dedicated server's HUD for its process
        }
    }

    [Fact]
    public void ServerAtMaxPlayersRefusesTheNextClient() {
        using (var full = new DedicatedServer("127.0.0.1", "MaxPlayers = 1\n"))
        using (var first = new TcpClient()) {
            first.Connect(IPAddress.Loopback, full.port);
            var id = new byte[2];
            first.GetStream().ReadExactly(id);   // a client of its own: the id it is given, sent back
            first.GetStream().Write(id);
            DirectJoin("127.0.0.1", full.port);

            Assert.True(Until(() => PopupText().Contains("Server has reached max players")), full.Log);
            Assert.False(GameClient.instance.IsConnected());
        }
    }

    [Fact]
    public void QuickPlayHostsOnLoopbackAndJoinsItsOwnServer() {
        GameServer.Address = "127.0.0.1";
        GameServer.Port = (ushort)FreePort();
        Run.Start();
        UnityEngine.Object.FindObjectOfType<MainMenuGeneral>().Play();

        Assert.True(Until(() => Players.instance && Players.instance.GetLocalPlayer()));
        Assert.True(Net.IsLocalhost);
        Assert.Equal(GameServer.Port, GameServer.instance.sv.Port);
        Assert.Equal(Player.Seclev.Admin, (Player.Seclev)Players.instance.GetLocalPlayer().props["seclev"]);
    }

    /// <summary>The start's "-join region/name" or "-create region/name", as UriScheme reads them from the program's command line.</summary>
    static void StartWith(bool create, string region, string name) {
        Run.Start();
        UnityEngine.Object.FindObjectOfType<MainMenuAuth>().startupParams = new UriScheme.StartParams { valid = true, create = create, region = region, gamename = name };
    }

    static string Column(Transform row, string name) => row.Find(name).GetComponentInChildren<Text>().text;

    /// <summary>A new process's menu, signed in as a guest, on the Servers screen until a row shows the named game.</summary>
    static MainMenuGamesList OpenServers(string name, string players = "") {
        MainMenuScreens.lastScreen = null;   // a new process opens on the home screen
        Run.Start();
        UnityEngine.Object.FindObjectOfType<LoginMenu>().OnGuestClicked();
        Assert.True(Until(() => Authenticator.IsAuthenticated));
        var servers = UnityEngine.Object.FindObjectOfType<MainMenuScreens>().screens.First(s => s.name == "Servers").button;
        servers.Select();   // the pointer on it
        servers.onClick.Invoke();   // the screen's show refreshes the list
        MainMenuGamesList list = null;
        Assert.True(Until(() => (list = UnityEngine.Object.FindObjectOfType<MainMenuGamesList>()) && list.gamesList.items.Skip(1).Any(r => Column(r, "Name") == name && Column(r, "Players").StartsWith(players))));
        return list;
    }

    [Fact]
    public void TheGamesListShowsTheServerAnotherProgramRegisteredSortsAndARowClickJoinsIt() {
        // The server registers in the games list with its first heartbeat, 30 s after its start.
        Assert.True(server.Waits("JOIN THIS SERVER AT", 0, 60), server.Log);
        Global.Demo = false;   // the servers are for the full version: only a test builds it
        try {
            var list = OpenServers(LoopbackServer.Name);
            list.gamesList.items[0].Find("Name").GetComponent<Button>().onClick.Invoke();   // the header sorts by name
            var names = list.gamesList.items.Skip(1).Select(r => Column(r, "Name")).ToList();
            Assert.Equal(names.OrderBy(n => n), names);

            var row = list.gamesList.items.First(r => Column(r, "Name") == LoopbackServer.Name);
            Assert.Equal("127.0.0.1", list.GetGameIP((GameInfo)row.GetComponent<TagObject>().tagObject));
            EventSystem.current.SetSelectedGameObject(row.gameObject);
            row.GetComponent<Toggle>().isOn = true;
            Assert.True(Until(() => Players.instance && Players.instance.GetLocalPlayer()), server.Log);
            Assert.True(server.Waits("A local admin joined the server " + Players.instance.GetLocalPlayer().nick), server.Log);
        } finally {
            Global.Demo = true;
        }
    }

    /// <summary>
    /// Over IPv6 loopback the server validates the joining player's ticket (and turns this test host away for its
    /// files): the games list counts the player on that server, and QuickJoin, which takes a server with players, goes there.
    /// </summary>
    [Fact]
    public void AValidatedPlayerCountsInTheGamesListAndQuickJoinTakesItsServer() {
        string name = "IPv6 " + Guid.NewGuid().ToString("N").Substring(0, 8);
        using (var v6 = new DedicatedServer("::1", "UseIPv6 = True\nName = " + name + "\n[Global]\nNetDebug = True\n")) {
            Assert.True(v6.Waits("JOIN THIS SERVER AT", 0, 60), v6.Log);
            DirectJoin("0:0:0:0:0:0:0:1", v6.port);
            Assert.True(Until(() => PopupText().Contains("Bad Auth")), v6.Log);
            Assert.True(v6.Waits("Recieved client validation from Playfab"), v6.Log);
            Global.Demo = false;
            try {
                OpenServers(name, "1/").QuickJoin();
                Assert.True(Until(() => PopupText().Contains("You got kicked from this game")), v6.Log);   // its kick holds this address
            } finally {
                Global.Demo = true;
            }
        }
    }

    [Fact]
    public void StartedToJoinAGameByNameTheClientJoinsItFromTheGamesListOnceSignedIn() {
        // The server registers in the games list with its first heartbeat, 30 s after its start.
        Assert.True(server.Waits("JOIN THIS SERVER AT", 0, 60), server.Log);
        StartWith(false, "singapore", LoopbackServer.Name);
        var exceptions = new List<string>();
        Application.LogCallback onLog = (m, trace, type) => { if (type == LogType.Exception) exceptions.Add(m + "\n" + trace); };
        Application.logMessageReceived += onLog;
        try {
            UnityEngine.Object.FindObjectOfType<LoginMenu>().OnGuestClicked();
            Assert.True(Until(() => Players.instance && Players.instance.GetLocalPlayer()), server.Log);
        } finally {
            Application.logMessageReceived -= onLog;
        }
        Assert.True(server.Waits("A local admin joined the server " + Players.instance.GetLocalPlayer().nick), server.Log);
        Assert.Empty(exceptions);   // the games list's hidden screen is left as it is
    }

    [Fact]
    public void StartedToCreateAGameTheHostScreenOpensWithItsNameOnceSignedIn() {
        StartWith(true, "singapore", "Night Ops");
        var host = UnityEngine.Object.FindObjectOfType<MainMenuGeneral>().mainMenuStart;
        Assert.NotEqual("Night Ops", host.gameNameInput.text);

        UnityEngine.Object.FindObjectOfType<LoginMenu>().OnGuestClicked();
        Assert.True(Until(() => host.gameNameInput.text == "Night Ops"));
        Assert.True(host.gameObject.activeInHierarchy);
        Assert.Equal("Night Ops", MainMenuStart.GameName);
    }

    [Fact]
    public void CtrlCQuitsTheProgramWhichWritesItsSettings() {
        string home = Path.Combine(Path.GetTempPath(), "game-tests", Guid.NewGuid().ToString("N"));
        string ini = Path.Combine(home, "Game", "config.ini"), json = Path.Combine(home, "Game", "client.json");
        var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false };
        start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "Start.dll"));
        start.Environment["XDG_DATA_HOME"] = home;
        using (var program = Process.Start(start)) {
            program.OutputDataReceived += (s, e) => { };
            program.ErrorDataReceived += (s, e) => { };
            program.BeginOutputReadLine();
            program.BeginErrorReadLine();
            var clock = Stopwatch.StartNew();
            while (!(File.Exists(ini) && File.Exists(json)) && clock.Elapsed.TotalSeconds < 20) Thread.Sleep(50);   // the main menu's first start writes them
            Thread.Sleep(500);
            File.Delete(ini);
            File.Delete(json);

            Process.Start("kill", "-INT " + program.Id).WaitForExit();
            Assert.True(program.WaitForExit(20000));
            Assert.Equal(0, program.ExitCode);
        }
        Assert.True(File.Exists(ini) && File.Exists(json));
    }

    [Fact]
    public void BotsLeavingWhileTheyJoinAndTheNextGameLoadingLogNoException() {
        GameServer.Address = "127.0.0.1";
        GameServer.Port = (ushort)FreePort();
        Run.Start();
        var battle = UnityEngine.Object.FindObjectOfType<CustomBattleSettings>();
        battle.defaultBotsCount = 3;
        Assert.True(Run.Until(() => battle.rulesList.items.Count > 0));
        foreach (var (list, name) in new[] { (battle.rulesList, "CaptureTheFlag"), (battle.levelsList, "ctf_cobra") }) {
            var row = list.items.First(r => r.name == name);
            UnityEngine.EventSystems.EventSystem.current.SetSelectedGameObject(row.gameObject);
            row.GetComponent<Toggle>().isOn = true;
            Run.Frames(2);
        }
        var exceptions = new List<string>();
        Application.LogCallback onLog = (m, trace, type) => { if (type == LogType.Exception) exceptions.Add(m + "\n" + trace); };
        Application.logMessageReceived += onLog;
        try {
            battle.play.onClick.Invoke();
            Assert.True(Run.Until(() => Players.instance && Players.instance.GetBots().Count == 3, 1500));
            // Two bots leave while they wait to join (2 s), as when humans come in.
            SickDev.DevConsole.DevConsole.singleton.ExecuteIfCommand("RemBot");
            SickDev.DevConsole.DevConsole.singleton.ExecuteIfCommand("RemBot");
            Match match = null;
            Assert.True(Run.Until(() => (match = FindMatch()) && match.state == MatchState.InProgress && UnityEngine.Object.FindObjectsOfType<GostekPush>().Length > 0, 1500));
            Run.Frames(120);   // the bot stands on the ground
            match.endCondition = true;
            Assert.True(Run.Until(() => !match && FindMatch(), 1500));
            Assert.Empty(exceptions);
        } finally {
            Application.logMessageReceived -= onLog;
        }
    }
}
