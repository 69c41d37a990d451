/*
 * Supplies the main menu's authentication callbacks and buttons, and sends players who are not
 * authenticated to the LoginMenu found in the scene. References are looked up in Awake, and the
 * region label starts as LOGIN. Failure and progress messages go to the shared Popup. LoginMenu
 * also uses the HandleConnectPopUp test.
 */
using UnityEngine;
using UnityEngine.UI;
using DarkRift;
using DarkRift.Client;
using Obfuscator = Beebyte.Obfuscator;

public class MainMenuAuth : MonoBehaviour
{
	public UriScheme.StartParams startupParams;
	[Space(10)]
	public Text regionText;

	Authenticator auth;
	Lobby lobby;
	Update update;
	bool connected, changingRegion;
	LoginMenu login;

	#region Setup
	void Awake()
	{
		auth = FindObjectOfType<Authenticator>();
		lobby = FindObjectOfType<Lobby>();
		update = FindObjectOfType<Update>();
		login = FindObjectOfType<LoginMenu>();
		connected = Net.IsClient;
		SetDefaultRegionText();
	}
	#endregion

	void SetDefaultRegionText()
	{
		regionText.text = "LOGIN";
	}

	#region Connect
	public void Disconnect()
	{
		Debug.Log("<color=magenta>TODO: </color>AUTH DISCONNECT");
	}

	#endregion

	#region Callbacks
	public void OnAuthenticateFailure(string error)
	{
		// Yes reopens the login window, and No closes the login screen through OnOfflineClicked.
		Popup.instance.ShowYesNo("Authentication failed.\n" + error + "\nTry again?", login.ShowLoginWindow, login.OnOfflineClicked);
	}

	public void OnAuthenticateLog(string log)
	{
		Popup.instance.Show(log, HandleConnectPopUp);
	}
	#endregion

	#region Real server callbacks
	[Obfuscator.SkipRename]
	public void OnChangeRegionClicked()
	{
		if (!Authenticator.IsAuthenticated)
		{
			login.ShowLoginWindow();
			return;
		}

		LoginMenu.RememberRegion = false;
		Debug.Log("TODO: CONNECT TO MASTER");
	}

	[Obfuscator.SkipRename]
	public void ShowLogin()
	{
		if (Global.Steam)
		{
			Steam.instance.mgr.OpenStore();
			return;
		}

		login.ShowLoginWindow();
	}

	[Obfuscator.SkipRename]
	public void ShowCreateAccount()
	{
		login.ShowLoginWindow();
		login.OnNewAccountClicked();
	}

	public static bool HandleConnectPopUp()
	{
		// Reports false once Escape is held or more than 10 seconds of real time have passed since
		// the popup's last show time, such as 10.5 seconds, and true otherwise.
		if (Input.GetKey(KeyCode.Escape) || Time.realtimeSinceStartup - Popup.instance.lastPopupTime > 10)
			return false;

		return true;
	}
	#endregion
}
