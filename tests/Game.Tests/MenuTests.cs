/*
 * Drives the main menu end to end through its UI and checks the resulting state in static
 * properties, scene objects, popup text and the saved INI and key files. Each test calls Start
 * first. Restart then reboots the program on the same user folder, so anything written to disk
 * carries across while in-memory state is rebuilt. The helpers Click, Screen, Home and Popup
 * mirror what a pointer and the screen show, and Run.Frames or Run.Until let the frame-driven menu
 * react before each assertion. Tests that change static values such as the pledge, MaxPlayers or
 * GameName put them back in a finally block.
 */
using System;
using System.IO;
using System.Linq;
using PlayFab;
using PlayFab.ClientModels;
using Rewired;
using Rewired.UI.ControlMapper;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Xunit;
using Object = UnityEngine.Object;

/// <summary>The main menu's jobs: sign-in, screens, settings, player, leaderboards, exit.</summary>
public class MenuTests {
    /// <summary>
    /// Returns the first loaded object of the type, or null when none is loaded.
    /// </summary>
    static T Find<T>() where T : Object => Object.FindObjectOfType<T>();
    /// <summary>
    /// First throws when no screen has that name, so a renamed screen fails the test at once.
    /// </summary>
    static MainMenuScreens.Screen Screen(string name) => Find<MainMenuScreens>().screens.First(s => s.name == name);
    /// <summary>
    /// The global:: prefix is needed because this property's own name, Popup, would otherwise hide
    /// the Popup class.
    /// </summary>
    static string Popup => global::Popup.instance.popupText.text;
    static Button Home(string name) => Screen(Global.HomeMenuScreen).screen.transform.Find(name).GetComponent<Button>();
    /// <summary>
    /// Reads the file on disk, so it only shows what the last ConfigManager.Save wrote; the tests
    /// save just before reading.
    /// </summary>
    static string Ini => File.ReadAllText(Helper.GetFilenameInDataPath(Find<ConfigManager>().ConfigFileName));

    /// <summary>A click: the pointer selects the button, then it fires.</summary>
    static void Click(Button b) {
        // Selecting before invoking lets handlers that look at the current selection see this
        // button, and the two frames let the menu's per-frame reactions run before the caller
        // asserts.
        b.Select();
        b.onClick.Invoke();
        Run.Frames(2);
    }

    /// <summary>Quits and starts the program again on the same user folder.</summary>
    static void Restart() {
        Engine.Reset();
        ReInput.keyMap.Reset();   // a new process starts from the default keys
        // Booting with no arguments gives the plain start a user gets, before the main menu scene
        // is loaded again.
        Program.Boot(new string[0]);
        SceneManager.LoadScene("MainMenu");
        Run.Frames(2);
    }

    /// <summary>The program's start, past the menu's first loading popups and intro.</summary>
    static void Start() {
        MainMenuScreens.lastScreen = null;   // a new process opens on the home screen
        Run.Start();
        // The 200 frames carry the menu past its opening popups and intro, so the home buttons can
        // be clicked.
        Run.Frames(200);
    }

    static LoginMenu OpenLogin() {
        Click(Home("Login"));
        return Find<LoginMenu>();
    }

    /// <summary>
    /// The "N" format gives 32 hex digits with no hyphens; the first 8 form a name such as
    /// m1a2b3c4d, so each call yields a fresh account address.
    /// </summary>
    static string NewEmail() => "m" + Guid.NewGuid().ToString("N").Substring(0, 8) + "@example.com";

    /// <summary>
    /// Both password fields get the same value, because a mismatch keeps the create button
    /// disabled.
    /// </summary>
    static void CreateAccount(string email, string password) {
        var login = OpenLogin();
        Click(login.loginWindow.transform.Find("New Account").GetComponent<Button>());
        login.newEmailInput.text = email;
        login.newPasswordInput.text = password;
        login.newRepeatInput.text = password;
        Click(login.createAccountButton);
    }

    [Fact]
    public void GuestAccountEmailRecoveryAndWrongPasswordSignIns() {
        // Clearing stored credentials makes the menu start signed out, so the login window is the
        // first thing the test meets.
        PlayFabClientAPI.ForgetAllCredentials();
        Start();
        var login = OpenLogin();
        Assert.True(login.IsShowing());

        // With an empty email the sign-in button becomes a guest sign-in, which its GUEST label
        // shows.
        login.emailInput.text = "";
        Assert.Equal("GUEST", login.loginButton.GetComponentInChildren<Text>().text);
        Click(login.loginButton);
        Assert.True(Authenticator.IsAuthenticatedAsGuest);
        Assert.False(login.IsShowing());

        string email = NewEmail();
        CreateAccount(email, "secret42");
        Assert.Equal("New account created succesfully. Just click Join.", Popup);
        // A successful creation copies the new address into the sign-in field, so Join needs only
        // the password.
        Assert.Equal(email, login.emailInput.text);

        login.passwordInput.text = "wrong-one";
        Click(login.loginButton);
        Assert.Equal("Authentication failed.\nInvalid email address or password\nTry again?", Popup);

        Click(login.forgotButton);
        Assert.Equal("Recovery e-mail sent (from PlayFab)\nCheck your SPAM folder!", Popup);

        // Remember is turned on before the successful sign-in; the later checks show the password
        // is left out of the INI as plain text, yet a restart still fills it in.
        login.rememberToggle.isOn = true;
        login.passwordInput.text = "secret42";
        Click(login.loginButton);
        Assert.True(Authenticator.IsAuthenticated);
        Assert.False(Authenticator.IsAuthenticatedAsGuest);

        Find<ConfigManager>().Save();
        Assert.Contains("LoginEmail = " + email, Ini);
        Assert.DoesNotContain("secret42", Ini);
        Restart();
        Assert.Equal(email, Find<LoginMenu>().emailInput.text);
        Assert.Equal("secret42", Find<LoginMenu>().passwordInput.text);
    }

    [Fact]
    public void WithoutRememberNoPasswordIsKeptAndAnUnknownEmailCannotRecover() {
        PlayFabClientAPI.ForgetAllCredentials();
        Start();
        var login = OpenLogin();
        string email = NewEmail();
        CreateAccount(email, "secret42");
        // Turning the toggle on and then off makes it end off through a real value change; the
        // Unity toggle fires its change event only when the value differs.
        login.rememberToggle.isOn = true;
        login.rememberToggle.isOn = false;
        Click(login.loginButton);
        Assert.True(Authenticator.IsAuthenticated);
        string name = email.Substring(0, email.IndexOf('@'));   // the new account's display name
        Assert.Equal(name, MainMenuPlayer.PlayerName);
        Assert.Equal(name, Find<MainMenuPlayer>().playerNameInput.text);
        Find<ConfigManager>().Save();
        // Removing carriage returns lets the check pass with either line ending; an empty value is
        // followed directly by the newline.
        Assert.Contains("LoginPassword = \n", Ini.Replace("\r", ""));

        login.emailInput.text = NewEmail();
        Click(login.forgotButton);
        Assert.Equal("Account recovery failed\nUser not found", Popup);
        // After a failed recovery the button is usable again, so the user can retry.
        Assert.True(login.forgotButton.interactable);
    }

    [Fact]
    public void CreatingAnAccountNeedsTheSamePasswordTwiceAndAValidEmail() {
        Start();
        var login = Find<LoginMenu>();
        // Opens the create-account window directly, without the home Login button.
        Find<MainMenuAuth>().ShowCreateAccount();
        login.newEmailInput.text = NewEmail();
        login.newPasswordInput.text = "secret42";
        login.newRepeatInput.text = "secret43";
        Assert.False(login.createAccountButton.interactable);

        login.newEmailInput.text = "not-an-email";
        login.newRepeatInput.text = "secret42";
        // Matching passwords enable the button even with a malformed email; the address is
        // rejected only by the backend's reply shown in the popup.
        Assert.True(login.createAccountButton.interactable);
        Click(login.createAccountButton);
        Assert.Equal("Account creation failed\nInvalid input parameters\nEmail address is not valid.", Popup);
    }

    [Fact]
    public void ScreenButtonsOpenTheirScreensAndLoginComesFirst() {
        PlayFabClientAPI.ForgetAllCredentials();
        Start();
        Assert.True(Screen(Global.HomeMenuScreen).screen.activeSelf);
        Assert.True(Find<MainMenuIntro>().buttonsMenu.activeSelf);   // shown again when the intro ends

        Click(Screen("Player").button);
        Assert.True(Screen("Player").screen.activeSelf);
        Assert.False(Screen(Global.HomeMenuScreen).screen.activeSelf);

        // While signed out, asking for Leaderboards shows the login window and leaves the Player
        // screen open; the screen change happens only after the sign-in.
        Click(Screen("Leaderboards").button);
        Assert.True(Find<LoginMenu>().IsShowing());
        Assert.True(Screen("Player").screen.activeSelf);

        var login = Find<LoginMenu>();
        login.emailInput.text = "";
        Click(login.loginButton);
        // The two extra frames let the pending switch to Leaderboards finish after the sign-in.
        Run.Frames(2);
        Assert.True(Screen("Leaderboards").screen.activeSelf);
        Assert.False(Screen("Player").screen.activeSelf);

        Click(Screen("Leaderboards").button);   // the open screen's button goes home
        Assert.True(Screen(Global.HomeMenuScreen).screen.activeSelf);
    }

    [Fact]
    public void GameAndInputSettingsAreSavedAndReadBack() {
        Start();
        Click(Screen("Settings").button);
        Click(Screen("Settings").screen.transform.Find("Game").GetComponent<Button>());
        var inspector = Find<GameMenuSettings>().inspector;
        var holder = (GameObject)inspector.InspectedObject;
        holder.GetComponent<GameSettings>().SoundsVolume = 0.25f;   // the inspector's field edits the inspected value
        holder.GetComponent<GraphicSettings>().Quality = 2;
        var emotes = holder.GetComponent<EmoticonSettings>().keysForEmoticons;
        emotes.Remove(KeyCode.Q);
        emotes[KeyCode.K] = 1;   // the emote on Q moved to K
        // Polls until the volume and quality level have actually been applied to the engine,
        // giving up after 20.
        Assert.True(Run.Until(() => AudioListener.volume == 0.25f && QualitySettings.GetQualityLevel() == 2, 20));

        var input = holder.GetComponent<InputSettings>();
        // The inspector stores the button's action as a delegate, so calling it opens the control
        // mapper the way a click would.
        input.input.onClick();   // the inspector's button for the Input setting
        var mapper = Find<ControlMapper>();
        Assert.True(mapper.isOpen);
        mapper.Rebind("Jump", KeyCode.Space);
        // The rebinding is written to client.json at once, before any restart.
        Assert.Contains("Space", File.ReadAllText(Helper.GetFilenameInDataPath("client.json")));

        Restart();
        Assert.Equal(0.25f, GameSettings.instance.SoundsVolume);
        Assert.Equal(2, GraphicSettings.instance.Quality);
        Assert.Equal(1, EmoticonSettings.instance.keysForEmoticons[KeyCode.K]);
        Assert.False(EmoticonSettings.instance.keysForEmoticons.ContainsKey(KeyCode.Q));
        // The key map was reset to its defaults in Restart, so Space here can only come from the
        // saved file; Move keeps its default D.
        Assert.Equal(KeyCode.Space, ReInput.keyMap["Jump"].positive);
        Assert.Equal(KeyCode.D, ReInput.keyMap["Move"].positive);
    }

    [Fact]
    public void NameAndColourLandInTheIniAndAPatronBodyStaysLocked() {
        Start();
        var player = Find<MainMenuPlayer>();
        Run.Until(() => Time.timeSinceLevelLoad > 3.1f);

        player.playerNameInput.Select();
        player.playerNameInput.text = "Sarge";
        // The name is checked only after the field has lost selection, as when the user clicks
        // elsewhere.
        EventSystem.current.SetSelectedGameObject(null);
        Assert.Equal("Sarge", MainMenuPlayer.PlayerName);

        player.hairColorPicker.Pick(Color.red);
        player.chestColorPicker.Pick(Color.blue);   // a part with its own toggle
        Assert.Equal(Color.red, player.gostek.GetColor("hair"));
        Assert.Equal(Color.blue, player.gostek.GetColor("chest"));
        Assert.Equal(Color.blue, MainMenuPlayer.ChestColor);

        // Body 3 needs a pledge, so without one the denied panel shows and the button asks the
        // user to become a patron.
        player.bodySlider.value = 3;
        Assert.True(player.denied.activeSelf);
        Assert.Equal("Become a Patron!", player.BecomePatronButton.GetComponentInChildren<Text>().text);
        player.DefaultPropertiesIfNotAvailable();   // as a game starts
        Assert.Equal(Global.defaultPlayerBody, MainMenuPlayer.PlayerBody);

        Find<ConfigManager>().Save();
        Assert.Contains("PlayerName = Sarge", Ini);
        // The trailing newline makes the match exact, so a value such as 1.5 would not pass.
        Assert.Contains("HeadSize = 1\n", Ini);
        // Red is written as a six-digit hex RGB value, FF for red and 00 for green and blue.
        Assert.Contains("HairColor = FF0000\n", Ini);

        // A new start reads it back, also past a value that cannot be read.
        string ini = Helper.GetFilenameInDataPath(Find<ConfigManager>().ConfigFileName);
        Engine.Reset();   // the game closed, saving its settings
        // Puts an unreadable value into AntiLagAdjustment to check that reading continues past it
        // to the later keys.
        File.WriteAllText(ini, File.ReadAllText(ini).Replace("AntiLagAdjustment = 0", "AntiLagAdjustment = x"));
        // The in-memory colour is reset to the default, so red after the restart can only have
        // come from the file.
        MainMenuPlayer.HairColor = Global.defaultHairColor;
        Restart();
        Assert.Equal(Color.red, MainMenuPlayer.HairColor);
    }

    [Fact]
    public void PledgeTiersUnlockBodiesUpToTheirLevel() {
        Start();
        var player = Find<MainMenuPlayer>();
        Run.Until(() => Time.timeSinceLevelLoad > 3.1f);
        Patreon.instance.pledge = 5;   // only a test sets a pledge
        try {
            // At a pledge of 5, body 2 is allowed: the denied panel stays hidden and the body is
            // kept when a game starts.
            player.bodySlider.value = 2;
            Assert.False(player.denied.activeSelf);
            player.DefaultPropertiesIfNotAvailable();
            Assert.Equal(2, MainMenuPlayer.PlayerBody);

            player.bodySlider.value = 3;
            Assert.True(player.denied.activeSelf);
            Assert.Equal("Increase pledge to $10 or more", player.BecomePatronButton.GetComponentInChildren<Text>().text);
            player.DefaultPropertiesIfNotAvailable();
            Assert.Equal(Global.defaultPlayerBody, MainMenuPlayer.PlayerBody);
        } finally {
            // Putting the pledge back to 0 keeps later tests in the unpledged state they expect.
            Patreon.instance.pledge = 0;
        }
    }

    [Fact]
    public void LeaderboardsScreenListsTheSentStatistics() {
        PlayFabClientAPI.ForgetAllCredentials();
        Start();
        OpenLogin();
        CreateAccount(NewEmail(), "secret42");
        Click(Find<LoginMenu>().loginButton);
        Assert.True(Authenticator.IsAuthenticated);
        string name = "Top" + Guid.NewGuid().ToString("N").Substring(0, 6);
        Authenticator.ChangeDisplayName(name);
        // The backend is one for every program on this machine and keeps its leaderboards: a value above those of earlier runs.
        int value = (int)(DateTimeOffset.UtcNow.ToUnixTimeSeconds() / 10);
        PlayFabClientAPI.UpdatePlayerStatistics(new UpdatePlayerStatisticsRequest {
            Statistics = new System.Collections.Generic.List<StatisticUpdate> {
                new StatisticUpdate { StatisticName = "kills", Value = value }, new StatisticUpdate { StatisticName = "matches_won", Value = value } }
        }, null, null);
        Run.Frames(2);

        Click(Screen("Leaderboards").button);
        Run.Frames(3);
        var boards = Find<MainMenuLeaderboards>();
        // Each row's name ends with ". ", then the display name, a space and the value, as in ".
        // Topa1b2c3 170000000".
        Assert.Contains(boards.killsLeaderboard.items, i => i.name.EndsWith(". " + name + " " + value));
        Assert.Contains(boards.matchesWonLeaderboard.items, i => i.name.EndsWith(". " + name + " " + value));
        // Checks the text shown in the row as well as the object's name.
        Assert.Contains(boards.killsLeaderboard.items, i => i.GetComponentInChildren<Text>().text.EndsWith(". " + name + " " + value));
    }

    [Fact]
    public void EscapeOnHomeOpensExitAndQuitEndsTheLoop() {
        Start();
        // The key is held for one frame and then released, so the menu sees a single press.
        Input.SetKey(KeyCode.Escape, true);
        Run.Frames(1);
        Input.SetKey(KeyCode.Escape, false);
        Run.Frames(2);
        Assert.True(Screen("Exit").screen.activeSelf);

        Click(Screen("Exit").screen.transform.Find("Quit").GetComponent<Button>());
        Assert.True(Engine.quitRequested);
        Engine.Run();   // returns at once, closing the game
        // After the run loop returns, the menu objects have been destroyed.
        Assert.Null(Object.FindObjectOfType<MainMenuScreens>());
    }

    [Fact]
    public void EnterAnswersAPopupAndNotTheOneItsAnswerOpens() {
        Start();
        // The Yes answer opens a second, OK-only popup; a single Enter press should answer only
        // the first one.
        global::Popup.instance.ShowYesNo("Sure?", () => global::Popup.instance.ShowOK("Done"), null);
        System.Threading.Thread.Sleep(250);   // the popup ignores an answer in its first 0.2 s
        Run.Press(KeyCode.Return);
        // The window is still open, showing the second popup's text, so Enter was not passed on to
        // it.
        Assert.True(global::Popup.instance.popupWindow.activeSelf);
        Assert.Equal("Done", Popup);
    }

    /// <summary>
    /// Points the game server at a free loopback port, so a match can start without clashing with
    /// other listeners.
    /// </summary>
    static void FreePort() {
        GameServer.Address = "127.0.0.1";
        GameServer.Port = (ushort)NetworkTests.FreePort();
    }

    [Fact]
    public void QuickPlayStartsTheQuickLaunchMatch() {
        FreePort();
        Start();
        Click(Home("Play"));
        Assert.True(Run.Until(() => Object.FindObjectOfType<Match>() && Map.instance.levelName == MainMenuGeneral.QuickLaunchLevel, 1500));
        Assert.Equal(MainMenuGeneral.QuickLaunchRules, GamesCycle.instance.game.rules);
    }

    [Fact]
    public void ServersAreLockedInTheDemo() {
        PlayFabClientAPI.ForgetAllCredentials();
        Start();
        Click(Screen("Servers").button);
        Assert.Equal("Available in full version", Popup);
        Assert.False(Screen("Servers").screen.activeSelf);
    }

    [Fact]
    public void TheHostScreenKeepsItsFieldsAndAsksForASignIn() {
        PlayFabClientAPI.ForgetAllCredentials();
        // The current maximum is kept so the finally block can restore it along with the game
        // name.
        byte players = GameServer.MaxPlayers;
        Start();
        try {
            Click(Screen("Start").button);
            var host = Find<MainMenuStart>();
            host.gameNameInput.text = "Night Ops";
            host.maxPlayersSlider.value = 10;
            Click(host.transform.Find("Host").GetComponent<Button>());
            Assert.True(Find<LoginMenu>().IsShowing());

            Click(Screen("Start").button);   // home, and back
            Click(Screen("Start").button);
            Assert.Equal("Night Ops", host.gameNameInput.text);
            Assert.Equal("Night Ops", MainMenuStart.GameName);
            // Moving the slider writes straight through to the server's player limit, and the
            // value survives leaving the screen.
            Assert.Equal(10, GameServer.MaxPlayers);
        } finally {
            GameServer.MaxPlayers = players;
            MainMenuStart.GameName = MainMenuStart.defaultRoomName;
        }
    }

    [Fact]
    public void TrainingDifficultyGoesUpToHard() {
        Start();
        var training = Find<MainMenuTraining>();
        training.difficultySlider.value = 2;
        // A value of 2 is the top of the slider, and its handle shows HARD.
        Assert.Equal("HARD", training.difficultySlider.handleRect.GetComponentInChildren<Text>().text);
        Assert.Equal(2, MainMenuTraining.BotDifficulty);
    }

    [Fact]
    public void ABotAddedToTheSecondTeamPlaysOnIt() {
        FreePort();
        Start();
        var cb = Find<CustomBattleSettings>();
        // With no default bots, the one bot in the match is the one added below.
        cb.defaultBotsCount = 0;
        Assert.True(Run.Until(() => cb.rulesList.items.Count > 0));
        // The rules and then the level are picked, each row selected first as a pointer would
        // select it.
        foreach (var (list, name) in new[] { (cb.rulesList, "CaptureTheFlag"), (cb.levelsList, "ctf_cobra") }) {
            var row = list.items.First(r => r.name == name);
            EventSystem.current.SetSelectedGameObject(row.gameObject);
            row.GetComponent<Toggle>().isOn = true;
            Run.Frames(2);
        }
        cb.botsButton.isOn = true;
        // teamPanels[1] is the second team's panel, and its button adds one bot there.
        Click(Find<CustomBattleBots>().teamPanels[1].GetComponentInChildren<Button>());
        cb.play.onClick.Invoke();
        Assert.True(Run.Until(() => Players.instance && Players.instance.GetBots().Count == 1, 1500));
        // Team numbers start at 0, so 1 is the second team.
        Assert.Equal(1, (int)Players.instance.GetBots()[0].props["team"]);
    }

    [Fact]
    public void NewsShowsTheShippedNewsWithoutItsTagsAndItsLinksOpen() {
        var opened = new System.Collections.Generic.List<string>();
        // The URL is read from log messages; the prefix "Application.OpenURL: " is 21 characters
        // long, so Substring(21) keeps only the address.
        Application.LogCallback log = (text, trace, type) => { if (text.StartsWith("Application.OpenURL: ")) opened.Add(text.Substring(21)); };
        Application.logMessageReceived += log;
        try {
            Start();
            var news = Find<MainMenuNews>();
            Assert.True(Run.Until(() => news.news.items.Count == 2));
            Assert.Equal(new[] { "Welcome, soldier!", "What is new in this version" }, news.news.items.Select(i => i.GetComponentInChildren<TMPro.TMP_Text>().text));
            var row = news.news.items[1];
            EventSystem.current.SetSelectedGameObject(row.gameObject);
            // Turning on the second news row opens that entry's link, so four clicks below produce
            // five opened addresses.
            row.GetComponent<Toggle>().isOn = true;
            foreach (var link in new[] { "Discord", "Version", "Terms" })
                Click(news.transform.Find(link).GetComponent<Button>());
            Click(Find<MainMenuPlayer>().BecomePatronButton);
            // The order is the news row's link, then Discord, Version, Terms and the patron page.
            Assert.Equal(new[] { "https://game.example/changelog.txt", news.discordLink, "https://game.example/changelog.txt", "https://game.example/terms.txt", news.patronLink }, opened);
        } finally {
            // Unsubscribing in finally keeps the handler from collecting log messages in later
            // tests, even when an assertion fails.
            Application.logMessageReceived -= log;
        }
    }
}
