/*
 * Backs the host-game panel. The max-players slider and visibility toggle write straight to
 * GameServer's static settings, and the name field writes a cleaned name into the static GameName.
 * StartGame opens the login window when not authenticated. Otherwise it runs InitStartGame, whose
 * coroutine waits briefly, calls InitializeGame and then fires the Completed callback.
 * InitializeGame prepares checksums, player defaults and display name, then loads modifiers, games
 * cycle, object settings and rules from files.
 */
using System.Collections;
using Newtonsoft.Json.Linq;
using PlayFab;
using PlayFab.ClientModels;
using UnityEngine;
using UnityEngine.UI;

public class MainMenuStart : MonoBehaviour
{
	public class InitOperation
	{
		public System.Action Completed;
	}

	public static readonly string defaultRoomName = "Arena";

	/// <summary>
	/// Static, so the chosen name survives this panel being recreated and is written back into the
	/// field in Start.
	/// </summary>
	public static string GameName = defaultRoomName;

	public Slider maxPlayersSlider;

	public Toggle visibleToggle;

	public InputField gameNameInput;

	private LoginMenu login;

	private MainMenuAuth mainMenuAuth;

	public MainMenuPlayer mainMenuPlayer;

	public MainMenuGeneral mainMenuGeneral;

	private RulesSettings rules;

	private GamesCycle cycle;

	private ObjectSettings objectSettings;

	private Modifiers modifiers;

	private NewConnection newConnection;

	private void Awake()
	{
		Init();
		maxPlayersSlider.onValueChanged.AddListener(delegate
		{
			OnMaxPlayersChanged();
		});
		visibleToggle.onValueChanged.AddListener(delegate
		{
			OnVisibleToggle();
		});
		gameNameInput.onValueChanged.AddListener(delegate
		{
			OnNameChanged();
		});
	}

	private void Start()
	{
		// Init runs again here and in InitializeGame, so the scene lookups are refreshed whenever
		// they are needed.
		Init();
		maxPlayersSlider.value = GameServer.MaxPlayers;
		visibleToggle.isOn = GameServer.VisibleInGamesList;
		gameNameInput.text = GameName;
		OnNameChanged();
	}

	private void Init()
	{
		login = UnityEngine.Object.FindObjectOfType<LoginMenu>();
		cycle = UnityEngine.Object.FindObjectOfType<GamesCycle>();
		rules = UnityEngine.Object.FindObjectOfType<RulesSettings>();
		objectSettings = UnityEngine.Object.FindObjectOfType<ObjectSettings>();
		modifiers = UnityEngine.Object.FindObjectOfType<Modifiers>();
		newConnection = UnityEngine.Object.FindObjectOfType<NewConnection>();
		mainMenuAuth = UnityEngine.Object.FindObjectOfType<MainMenuAuth>();
	}

	private void OnNameChanged()
	{
		// Empty text and text ending in a space are left alone, so a space typed between words is
		// not trimmed away while the user is still typing.
		if (!string.IsNullOrEmpty(gameNameInput.text) && !gameNameInput.text.EndsWith(" "))
		{
			GameName = (gameNameInput.text = GetGameName(gameNameInput.text));
		}
	}

	private void OnMaxPlayersChanged()
	{
		// The byte cast truncates, so a slider value of 7.9 would become 7.
		GameServer.MaxPlayers = (byte)maxPlayersSlider.value;
	}

	private void OnVisibleToggle()
	{
		GameServer.VisibleInGamesList = visibleToggle.isOn;
	}

	[Beebyte.Obfuscator.SkipRename]
	public void StartGame()
	{
		base.gameObject.SetActive(true);
		if (!Net.IsAuthenticated)
		{
			login.ShowLoginWindow();
		}
		else
		{
			// Completed can be set after InitStartGame returns, because the coroutine waits 0.1 s
			// before reading it.
			InitStartGame().Completed = delegate
			{
				CreateGame();
			};
		}
	}

	public InitOperation InitStartGame()
	{
		Popup.instance.Show("Initializing...");
		UberAudio.AudioManager.Instance.Play("Game:Start");
		InitOperation initOp = new InitOperation();
		StartCoroutine(AsyncInitStartGame(initOp));
		return initOp;
	}

	private IEnumerator AsyncInitStartGame(InitOperation initOp)
	{
		yield return new WaitForSeconds(0.1f);
		InitializeGame();
		initOp.Completed?.Invoke();
	}

	public void InitializeGame()
	{
		Popup.instance.Show("Initializing...");
		Init();
		newConnection.CalcChecksums();
		mainMenuPlayer.DefaultPropertiesIfNotAvailable();
		if (Authenticator.IsAuthenticated)
		{
			Authenticator.ChangeDisplayName(MainMenuPlayer.GetPlayerName(MainMenuPlayer.PlayerName));
		}
		modifiers.LoadObjectsFromFile();
		cycle.LoadObjectsFromFile();
		objectSettings.LoadObjectsFromFile();
		rules.LoadObjectsFromFile();
	}

	private string GetRoomName()
	{
		return GetGameName(gameNameInput.text);
	}

	private bool CreateGame()
	{
		GetRoomName();
		return false;
	}

	private static void OnPlayFabStartGameResult(StartGameResult result)
	{
		Debug.Log("[PlayFab] Game created");
	}

	private static void OnPlayFabUpdateDataResult(UpdateSharedGroupDataResult result)
	{
		Debug.Log("[PlayFab] Data updated");
	}

	/// <summary>
	/// Filters words using "x", validates and trims the name. An empty result, or exactly "Arena",
	/// becomes "Arena" plus a random four-digit number from 1 to 9998. For example, 42 gives "Arena
	/// 0042".
	/// </summary>
	public static string GetGameName(string roomName)
	{
		roomName = UnityEngine.Object.FindObjectOfType<FamilyFriendly>().ToFamilyFriendlyString(roomName, "x");
		roomName = Helper.ValidatePlayerName(roomName).Trim();
		if (string.IsNullOrEmpty(roomName) || roomName.Trim() == defaultRoomName)
		{
			roomName = defaultRoomName + " " + Random.Range(1, 9999).ToString("D4");
		}
		return roomName;
	}
}
