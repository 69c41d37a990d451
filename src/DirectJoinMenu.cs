/*
 * Shows a window where a logged-in player enters an IP address and port, then passes the parsed
 * address to the parent MainMenuJoin to join a game. Entered values are stored in static Config
 * fields, which Start copies back into the inputs. Escape closes the window unless a popup is
 * open.
 */
using System.Net;
using UnityEngine;
using UnityEngine.UI;
using Obfuscator = Beebyte.Obfuscator;

public class DirectJoinMenu : MonoBehaviour
{
	public GameObject window;
	public Button joinButton;
	public InputField addressInput;
	public InputField portInput;
	[Config]
	public static string JoinAddress = "";
	[Config]
	public static ushort JoinPort = 33073;

	MainMenuJoin join;

	void Awake()
	{
		window.SetActive(false);
		join = GetComponentInParent<MainMenuJoin>();
	}
	
	void Start()
	{
		addressInput.text = JoinAddress;
		portInput.text = JoinPort.ToString();
	}

	void LateUpdate()
	{
		if (Input.GetKeyDown(KeyCode.Escape) && IsShowing() && !Popup.instance.IsOpen())
			Exit();
	}

	[Obfuscator.SkipRename]
	public void Show()
	{
		if (!Authenticator.IsAuthenticated)
		{
			Popup.instance.ShowOK("Please login to join games", ShowLogin);
			return;
		}
		window.SetActive(true);
	}

	[Obfuscator.SkipRename]
	public void Join()
	{
		JoinAddress = addressInput.text;
		// A failed parse sets JoinPort to 0, which the check below rejects.
		ushort.TryParse(portInput.text, out JoinPort);
		IPAddress joinIp;
		if (JoinAddress.Length > 7 && JoinPort > 0 && IPAddress.TryParse(JoinAddress, out joinIp))
		{
			Debug.Log("join " + JoinAddress + ":" + JoinPort);
			join.JoinGame(joinIp, JoinPort);
		}
	}

	[Obfuscator.SkipRename]
	public void Exit()
	{
		window.SetActive(false);
	}

	void ShowLogin()
	{
		FindObjectOfType<LoginMenu>().ShowLoginWindow();
	}

	public bool IsShowing()
	{
		return window.activeInHierarchy;
	}
}
