/*
 * Drives the main menu screen. Start finds the shared scene services, wires the login callback and
 * polling timers, and restricts buttons in demo or pre-tutorial builds. Play then chooses between
 * the limbo level, a local quick-launch game and joining the first listed server. Both game starts
 * go through MainMenuJoin. A dedicated server skips all of this menu setup.
 */
using Beebyte.Obfuscator;
using DarkRift;
using DarkRift.Client.Unity;
using MEC;
using Newtonsoft.Json;
using PlayFab;
using PlayFab.ClientModels;
using SimplePatchToolUnity;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Net;
using System.Text.RegularExpressions;
using System.Xml.Serialization;
using UberAudio;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using UnityEngine.Networking;
using UnityEngine.UI;

public class MainMenuGeneral : MonoBehaviour
{
	/// <summary>
	/// Quick-launch settings Play uses when it starts a local game: the level, the rules, the bot
	/// fill count and the bot difficulty.
	/// </summary>
	[Config]public static string QuickLaunchLevel = "oma_jarhead";
	[Config]public static string QuickLaunchRules = "OneManArmy";
	[Config]public static int QuickLaunchBots = 0;
	[Config]public static int QuickLaunchDifficulty = 0;
	public LoginMenu loginMenu;
	public MainMenuStart mainMenuStart;
    public MainMenuGamesList mainMenuGamesList;
    public MainMenuTraining mainMenuTraining;
    public MainMenuPlayer mainMenuPlayer;
	private MainMenuJoin mainMenuJoin;
    private MainMenuNews mainMenuNews;
    public int quickLaunch = 0;
	
	[Header("Leaderboards")]
	public ScrollableList topPlayers;

	public ScrollableList gamesList;
    private readonly string defaultGamesCaption = "Log in to view servers...";
    public Text gamesCaption;

    [Header("Banner")]
    public MenuBanner banner;
    public string bannerText;
    public string bannerDescription;
    public string bannerURL;

    [Header("Welcome")]
    public GameObject welcomeScreen;
    public Button welcomeOK;

    [Header("Demo")]
    public GameObject[] disabledInDemo;
    public GameObject[] disabledBeforeTutorial;

    [Header("Exit")]
    public ScrollableList patronList;
    
    private Leaderboards leaderboards;
    private Authenticator auth;
    private Lobby lobby;
    private Update update;
    private SelfPatching patcher;
    /// <summary>
    /// Each Button disabled by DisableButton reads its popup text from one of these two fields. The
    /// text stored is whichever caption was passed last for that kind of button.
    /// </summary>
    private string disabledCaption;
    private string disabledTutorialCaption;

    private void Awake()
	{
		// A self-patcher run hides the whole menu object before Start can set anything up.
		if (SelfPatcherRun.IsSelfPatcher())
        {
			gameObject.SetActive(false);
			return;
		}
    }
	
	private void Start()
	{
		auth = FindObjectOfType<Authenticator>();
        patcher = FindObjectOfType<SelfPatching>();
        // The join and news components are looked up even if they are inactive, and before the
        // dedicated-server return, so Play and PatreonSupport still find them.
        mainMenuJoin = GetComponentInChildren<MainMenuJoin>(true);
        mainMenuNews = GetComponentInChildren<MainMenuNews>(true);

        if (Net.IsDedicated)
		{
            return;
		}

        if (Global.Use_Patcher)
        {
            patcher.StartPatcher();
        }

        auth.OnAuthenticated.AddListener(OnAuthenticated);

        leaderboards = FindObjectOfType<Leaderboards>();
        if (leaderboards)
        {
            // Both timers exist only when a Leaderboards object is present. UpdateLists first runs
            // after 15 s and then every 10 s, and UpdatePings runs every second.
            InvokeRepeating("UpdateLists", 15f, 10f);
            InvokeRepeating("UpdatePings", 1f, 1f);
        }
        lobby = FindObjectOfType<Lobby>();
        update = FindObjectOfType<Update>();

        gamesCaption.text = defaultGamesCaption;
        mainMenuPlayer.OnModelLoaded(mainMenuPlayer.gostek.gameObject);
        if (Global.Demo)
        {
            if (GameMenu.returnedToMenu && banner && !Application.isEditor)
            {
                banner.Show(bannerText, bannerDescription, bannerURL, 1.5f);
            }

            // disable servers, achivements etc
            foreach (var button in disabledInDemo)
            {
                DisableButton(button, false, "Available in full version");
            }
        }

        // Full builds mark the tutorial as done, so the pre-tutorial lock below applies only to
        // demo builds that have not finished it.
        if (!Global.Demo)
        {
            Global.TutorialDone = true;
        }

        if (!Global.TutorialDone)
        {
            foreach (var button in disabledBeforeTutorial)
            {
                DisableButton(button, true, "Play the tutorial first");
            }
        }

        if (welcomeScreen && welcomeOK && !Application.isEditor && !Global.Debug)
        {
            welcomeOK.onClick.AddListener(WelcomeOK);
            // The welcome screen shows on first entry only, not when coming back from a game. Its
            // OK button starts the music and animations that the returning path below starts
            // directly.
            welcomeScreen.SetActive(!GameMenu.returnedToMenu);
        }

        if (GameMenu.returnedToMenu)
        {
            MusicPlayer.instance.PlayMenuMusic();
            mainMenuPlayer.StartAnimations();
        }

        if (patronList)
        {
            patronList.Clear();
            // The patron list is emptied first and filled asynchronously by OnPatronsDownloaded
            // when the text arrives.
            update.GetTextFromWWW(PatreonIntegration.patronsLink, OnPatronsDownloaded);
        }
	}

    private void OnDestroy()
    {
        // The null checks keep teardown from failing if Start never found an Authenticator or the
        // event is gone.
        if (auth && auth.OnAuthenticated != null)
		{
            auth.OnAuthenticated.RemoveListener(OnAuthenticated);
		}
    }
    
    [SkipRename]
    public void Play()
    {
        if (Global.Use_Limbo)
        {
            mainMenuJoin.StartGame(GamesCycle.instance.Master_LoadLimbo);
            return;
        }
        
        // Without login or with an empty lobby list, a local game starts with the quick-launch
        // settings. Otherwise the first lobby entry is joined, and its address must be a parseable
        // IP string or IPAddress.Parse throws.
        if (!Authenticator.IsAuthenticated || lobby.games.Count == 0)
        {
            Global.FillBotsCount = QuickLaunchBots;
            Bots.instance.difficulty = QuickLaunchDifficulty;

            mainMenuJoin.StartGame(() => GamesCycle.instance.Master_LoadGame(QuickLaunchRules, QuickLaunchLevel));
            return;
        }

        mainMenuJoin.JoinGame(IPAddress.Parse(lobby.games[0].address), lobby.games[0].port);
    }

    [SkipRename]
    public void Todo()
    {
        Popup.instance.ShowOK("In development... please come back later :)");        
    }

    [SkipRename]
	public void OnExitGame()
	{
		Application.Quit();
	}

    public static void ExitGame()
    {
        Application.Quit();
    }

    [SkipRename]
	private void UpdateLists()
	{
    }

    [SkipRename]
    private void UpdatePings()
	{
        // The games list is rebuilt only when the lobby has flagged new pings. The flag is cleared
        // afterwards so the next one-second tick does nothing until new pings arrive.
        if (lobby.pingsDirty)
        {
            UpdateGamesList();
            lobby.pingsDirty = false;
        }
    }

    private void OnAuthenticated()
	{
        UpdateLists();
    }

    public void UpdateGamesList()
    {
	}

    private void OnUpdateGamesListError()
	{
        gamesCaption.text = "Cannot download servers list";
    }

    private void WelcomeOK()
    {
        welcomeScreen.gameObject.SetActive(false);
        MusicPlayer.instance.PlayMenuMusic();
        mainMenuPlayer.StartAnimations();
    }

    private void EnableButton(GameObject d)
    {
        var b = d.GetComponentInChildren<Button>();
        if (b)
        {
            b.interactable = true;
        }
    }

    private void DisableButton(GameObject d, bool tutorial, string caption = "")
    {
        // Null entries in the inspector arrays are skipped.
        if (d == null)
        {
            return;
        }

        var b = d.GetComponentInChildren<Button>();
        if (b)
        {
            var colors = b.colors;
            // The disabled colour is copied into the normal state so the button still accepts
            // clicks but looks disabled. Its old handlers are swapped for one that shows the
            // caption popup.
            colors.normalColor = colors.disabledColor;
            b.colors = colors;

            b.onClick.RemoveAllListeners();
            if (!tutorial)
            {
                b.onClick.AddListener(DisabledInDemoClick);
                disabledCaption = caption;
            }
            else
            {
                b.onClick.AddListener(DisabledInBeforeTutorial);
                disabledTutorialCaption = caption;
            }
        }
        else
        {
            // An object with no Button child is hidden entirely instead.
            d.SetActive(false);
        }
    }

    private void Update()
	{
        // Holding Right Ctrl+J joins a server on this machine at the game port. This is checked
        // every frame, but JoinGame ignores repeats while a launch is in progress.
        if (Input.GetKey(KeyCode.RightControl) && Input.GetKey(KeyCode.J))
        {
            mainMenuJoin.JoinGame(IPAddress.Parse("127.0.0.1"), GameServer.Port);
        }
    }

    private void DisabledInDemoClick()
    {
        Popup.instance.ShowOK(disabledCaption);
    }

    private void DisabledInBeforeTutorial()
    {
        Popup.instance.ShowOK(disabledTutorialCaption);
    }

    [SkipRename]
    public void PatreonSupport()
    {
        Helper.OpenURL(mainMenuNews.patronLink);
    }

    private void OnPatronsDownloaded(string text)
    {
        // Because the pattern tries "\n" and "\r" before "\r\n", a CRLF line ending splits twice.
        // For example, "A\r\nB" gives "A", "", "B". The length check drops those empty pieces and
        // also drops any one-character line.
        var patrons = Regex.Split(text, "\n|\r|\r\n");
        for (int i = 0; i < patrons.Length; i++)
        {
            if (patrons[i].Length > 1)
            {
                patronList.Add(patrons[i]);
            }
        }
    }

    [SkipRename]
    public void OnLevelDesignerClicked()
    {
        Popup.instance.ShowYesNo("The Level Designer is meant for preview. It's still early in development and buggy. Are you sure?", OnLevelDesignerYes, null);
    }

    private void OnLevelDesignerYes()
    {
        Timing.RunCoroutine(LoadLevelDesigner());
    }

    private IEnumerator<float> LoadLevelDesigner()
    {
        AudioManager.Instance.Play("Game:Start");
        Popup.instance.Show("Loading Soldat 2 Level Designer...", MainMenuAuth.HandleConnectPopUp);
        // The 0.05 s wait gives the start sound and the loading popup time to appear before the
        // scene is replaced.
        yield return Timing.WaitForSeconds(0.05f);
        SceneManager.LoadScene("level_Designer");
    }
}
