using System;
using UnityEngine;
using UnityEngine.UI;
using PlayFab;
using UberAudio;
using UnityEngine.EventSystems;
using Obfuscator = Beebyte.Obfuscator;

#if UNITY_EDITOR
using UnityEditor;
#endif

public class LoginMenu : MonoBehaviour
{
	public GameObject loginCanvas;
	public GameObject loginWindow;
	public GameObject createAccountWindow;
	public GameObject termsWindow;
	public GameObject regionWindow;

	[Header("Login")]
	public Button loginButton;
	public InputField emailInput;
	public InputField passwordInput;
	public Toggle rememberToggle;
	public Button forgotButton;
	[Config]
	public static bool LoginRemember = false;
	[Config]
	public static string LoginEmail = "";
	[Config]
	public static string LoginPassword = "";
	public bool autoGuestLogin;

	[Header("Create account")]
	public Button createAccountButton;
	public InputField newEmailInput;
	public InputField newPasswordInput;
	public InputField newRepeatInput;

	[Header("Terms")]
	public Text termsText;
	public string termsFileName;
	[Config]
	public static bool TermsAccepted = false;

	[Header("Regions")]
	public Toggle rememberRegionToggle;
	public Button[] regionButtons;
	[Config]
	public static string Region = "";
	[Config]
	public static bool RememberRegion = false;

	Authenticator auth;
	MainMenuGeneral mainMenuGeneral;
	MainMenuAuth mainMenuAuth;
	PatreonIntegration patreon;
	Popup popup;
	Lobby lobby;
	float lastEscTime;

	void Awake()
	{
		auth = FindObjectOfType<Authenticator>();
		mainMenuAuth = FindObjectOfType<MainMenuAuth>();
		mainMenuGeneral = FindObjectOfType<MainMenuGeneral>();
		lobby = FindObjectOfType<Lobby>();
		loginCanvas.SetActive(false);
	}

	void Start()
	{
		popup = Popup.instance;
		emailInput.text = LoginEmail;
		if (!string.IsNullOrEmpty(LoginEmail) && !string.IsNullOrEmpty(LoginPassword))
		{
			passwordInput.text = StringCipher.Rot39(Compressor.Unzip(LoginPassword), PlayFabSettings.DeviceUniqueIdentifier);
			loginButton.interactable = true;

		}
		else
			CheckGuestLogin();
		rememberToggle.isOn = LoginRemember;

		TextAsset txt = (TextAsset)Resources.Load(termsFileName, typeof(TextAsset)); 
        termsText.text = txt.text;

		patreon = FindObjectOfType<PatreonIntegration>();

		if (UriScheme.AppStartedFromUri() || UriScheme.AppStartedWithParams())
			ShowLoginWindow();
	}

	void LateUpdate()
	{
		// log in by hitting enter
		if (loginWindow.activeInHierarchy)
		{
			if ((Input.GetKey(KeyCode.Return) || Input.GetKey(KeyCode.KeypadEnter)) &&
				Time.time > lastEscTime + Popup.doubleKeyDelay)
			{
				if (!createAccountWindow.activeInHierarchy && passwordInput.text.Length > 0)
					OnClickedLogin();
				lastEscTime = Time.time;
			}
		}

		// cancel with escape
		if (Input.GetKeyDown(KeyCode.Escape) &&
			Time.time > lastEscTime + Popup.doubleKeyDelay && !Popup.instance.IsOpen())
		{
			if (termsWindow.activeInHierarchy)
				OnTermsCancelClicked();
			else if (regionWindow.activeInHierarchy)
				OnRegionCancelClicked();
			else if (createAccountWindow.activeInHierarchy)
				OnCancelNewAccountClicked();
			else if (loginWindow.activeInHierarchy)
				OnOfflineClicked();
			
			lastEscTime = Time.time;
		}

	}

	public void ShowLoginWindow()
	{
		if (autoGuestLogin && string.IsNullOrEmpty(LoginEmail))
		{
			autoGuestLogin = false;
			OnGuestClicked();
			return;
		}

		loginCanvas.SetActive(true);
		loginWindow.SetActive(true);
		createAccountWindow.SetActive(false);
		termsWindow.SetActive(false);
		regionWindow.SetActive(false);
		EnableLoginButtonIfCredentials();
	}

	[Obfuscator.SkipRename]
	public void OnClickedLogin()
	{
		popup.Show("Authenticating...", MainMenuAuth.HandleConnectPopUp);
		AudioManager.Instance.Play("Click");
		loginButton.interactable = false;

		LoginEmail = emailInput.text;
		LoginPassword = passwordInput.text;
		auth.Authenticate(LoginEmail, LoginPassword, OnAuthenticateSuccess, mainMenuAuth.OnAuthenticateFailure, mainMenuAuth.OnAuthenticateLog);
		if (!LoginRemember)
		{
			LoginPassword = LoginEmail = "";
		}
		else if (!string.IsNullOrEmpty(LoginEmail) && !string.IsNullOrEmpty(LoginPassword))
			LoginPassword = Compressor.Zip(StringCipher.Rot39(LoginPassword, PlayFabSettings.DeviceUniqueIdentifier));
	}

	[Obfuscator.SkipRename]
	public void OnAuthenticateSuccess()
	{
		Debug.Log("AuthenticateSuccess");
		AudioManager.Instance.Play("Login");
		if (!Authenticator.IsAuthenticatedAsGuest && MainMenuPlayer.PlayerName.StartsWith(Global.defaultPlayerName) && emailInput.text.IndexOf("@") > 1)
			mainMenuGeneral.mainMenuPlayer.playerNameInput.text = MainMenuPlayer.PlayerName = MainMenuPlayer.GetPlayerName(emailInput.text.Substring(0, emailInput.text.IndexOf("@")));
		Exit();
	}

	[Obfuscator.SkipRename]
	public void Exit()
	{
		popup.ClearPopup();
		loginWindow.SetActive(false);
		createAccountWindow.SetActive(false);
		termsWindow.SetActive(false);
		loginCanvas.SetActive(false);
	}

	void ConnectToPatreon()
	{
		patreon.Connect(false, ShowTermsOrRegionJoin);
	}

	void ShowTermsOrRegionJoin()
	{
		if (!LoginMenu.TermsAccepted)
			ShowTerms();
		else
			ShowRegionWindowOrUriJoin();
	}

	[Obfuscator.SkipRename]
	public void EnableLoginButtonIfCredentials()
	{
		loginButton.interactable = !string.IsNullOrEmpty(emailInput.text) && !string.IsNullOrEmpty(passwordInput.text);
		EnableForgotIfCredentials();
		loginButton.GetComponentInChildren<Text>().text = "LOGIN";
		if (string.IsNullOrEmpty(emailInput.text))
			CheckGuestLogin();
	}

	[Obfuscator.SkipRename]
	public void EnableCreateAccountButtonIfCredentials()
	{
		createAccountButton.interactable = !string.IsNullOrEmpty(newEmailInput.text) && 
			!string.IsNullOrEmpty(newPasswordInput.text) && newPasswordInput.text == newRepeatInput.text;
	}

	[Obfuscator.SkipRename]
	public void EnableForgotIfCredentials()
	{
		forgotButton.interactable = !string.IsNullOrEmpty(emailInput.text);
	}

	[Obfuscator.SkipRename]
	public void OnRememberMeToggled()
	{
		LoginRemember = rememberToggle.isOn;
	}

	[Obfuscator.SkipRename]
	public void OnOfflineClicked()
	{
		loginCanvas.SetActive(false);
		AudioManager.Instance.Play("Back");
	}

	[Obfuscator.SkipRename]
	public void OnGuestClicked()
	{
		popup.Show(autoGuestLogin ? "Connecting..." : "Logging in as Guest...", 0f, null);
		LoginEmail = "";
		LoginPassword = "";
		auth.Authenticate("", "", OnAuthenticateSuccess, mainMenuAuth.OnAuthenticateFailure, mainMenuAuth.OnAuthenticateLog);
	}
		
	[Obfuscator.SkipRename]
	public void OnNewAccountClicked()
	{
		loginWindow.SetActive(false);
		createAccountWindow.SetActive(true);
		EnableCreateAccountButtonIfCredentials();
		AudioManager.Instance.Play("Click");
	}


	[Obfuscator.SkipRename]
	public void OnCancelNewAccountClicked()
	{
		loginWindow.SetActive(true);
		createAccountWindow.SetActive(false);
		AudioManager.Instance.Play("Back");
	}	
	
	[Obfuscator.SkipRename]
	public void OnCreateNewAccountClicked()
	{
		createAccountButton.interactable = false;
		auth.CreateAccount(newEmailInput.text, newPasswordInput.text, OnCreateAccountSuccess, OnCreateAccountFailure);
		AudioManager.Instance.Play("Click");
	}

	[Obfuscator.SkipRename]
	public void OnCreateAccountFailure(string error)
	{
		createAccountButton.interactable = true;
		popup.ShowOK("Account creation failed\n" + error, null);
		Analytics.ReportScreenVisitCustom("Account creation failed", Analytics.Data("error", error));
	}

	[Obfuscator.SkipRename]
	public void OnCreateAccountSuccess()
	{
		emailInput.text = newEmailInput.text;
		passwordInput.text = newPasswordInput.text;
		popup.ShowOK("New account created succesfully. Just click Join.", null);
		ShowLoginWindow();
		AudioManager.Instance.Play("Plus");
	}

	[Obfuscator.SkipRename]
	public void OnForgotClicked()
	{
		forgotButton.interactable = false;
		auth.SendRecoveryEmail(emailInput.text, OnForgotSuccess, OnForgotFailure);
	}

	[Obfuscator.SkipRename]
	public void OnForgotFailure(string error)
	{
		forgotButton.interactable = true;
		popup.ShowOK("Account recovery failed\n" + error, null);
	}

	[Obfuscator.SkipRename]
	public void OnForgotSuccess()
	{
		popup.ShowOK("Recovery e-mail sent (from PlayFab)\nCheck your SPAM folder!", null);
	}

	public void ShowTerms()
	{
		Debug.Log("Showing terms...");
		popup.ClearPopup();
		loginCanvas.SetActive(true);
		loginWindow.SetActive(false);
		termsWindow.SetActive(true);
	}

	[Obfuscator.SkipRename]
	public void OnTermsCancelClicked()
	{
		AudioManager.Instance.Play("Back");
		Application.Quit();
	}

	[Obfuscator.SkipRename]
	public void OnTermsAcceptedClicked()
	{
		TermsAccepted = true;
		ShowRegionWindowOrUriJoin();
		AudioManager.Instance.Play("Plus");
	}
	
	public void ShowRegionWindowOrUriJoin()
	{
		Debug.Log("ShowRegionWindowOrUriJoin...");
		popup.ClearPopup();
		loginWindow.SetActive(false);
		createAccountWindow.SetActive(false);
		termsWindow.SetActive(false);
		loginCanvas.SetActive(false);
		if (!UriScheme.AppStartedFromUri() && !UriScheme.AppStartedWithParams())
		{
			loginCanvas.SetActive(true);
			regionWindow.SetActive(true);
			rememberRegionToggle.isOn = RememberRegion;
			UpdateRegionButtons();
			if (RememberRegion && !string.IsNullOrEmpty(Region))
				JoinRegion(Region);
		}
	}

	void UpdateRegionButtons()
	{
		foreach (var b in regionButtons)
		{
			// fetch region name and get info about it
			string name = b.transform.Find("Text").GetComponent<Text>().text;
			var region = lobby.GetRegionByName(name);

			// update amount of users in text
			var txt = b.transform.Find("Players").GetComponent<Text>();
			if (region != null)
			{
				int peers = region.masterPeerCount + region.peerCount;
				txt.text = "" + peers;
				txt.enabled = peers > 0;
			}
			else
				txt.enabled = false;
		}
	}

	[Obfuscator.SkipRename]
	public void OnRegionCancelClicked()
	{
		loginCanvas.SetActive(false);
		AudioManager.Instance.Play("Back");
	}

	[Obfuscator.SkipRename]
	public void OnRegionJoinClicked()
	{
		AudioManager.Instance.Play("Login");
		if (EventSystem.current.currentSelectedGameObject)
			Region = EventSystem.current.currentSelectedGameObject.transform.Find("Text").GetComponent<Text>().text;
		JoinRegion(Region);
	}

	public void JoinRegion(string region)
	{
		Region = region;
		Analytics.ReportScreenVisitCustom("Region clicked", Analytics.Data("region", region));
		loginCanvas.SetActive(false);
		// save immediately
		FindObjectOfType<ConfigManager>().Save();
	}

	[Obfuscator.SkipRename]
	public void OnRememberRegionToggled()
	{
		RememberRegion = rememberRegionToggle.isOn;
	}

	void CheckGuestLogin()
	{
		if (auth.allowGuests)
		{
			if (string.IsNullOrEmpty(emailInput.text))
			{
				loginButton.GetComponentInChildren<Text>().text = "GUEST";
				loginButton.interactable = true;
			}
			else
				loginButton.interactable = false;
		}
	}

	public bool IsShowing()
	{
		return loginCanvas.activeInHierarchy;
	}
}
