/*
 * Runs main-menu navigation. Each Screen entry pairs a button, a panel, a camera pose, a login
 * requirement and a player animation trigger. Start wires every screen button to OnClickButton and
 * restores the static lastScreen, or the home screen when it is empty, so the menu reopens where
 * it was left. ClickButton only records the target name, retargets the camera and fires animator
 * triggers. SubtitleOut later applies that name to the panels and subtitle. Update eases the main
 * camera toward the chosen screen's camera every frame.
 */
using System;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public class MainMenuScreens : MonoBehaviour
{
	/// <summary>
	/// Screen.name must match the button's GameObject name, since ClickButton looks screens up by
	/// button name. The comparison ignores case.
	/// </summary>
	[Serializable]
	public class Screen
	{
		public string name;

		public Button button;

		public GameObject screen;

		public Camera camera;

		public bool requiresLogin;

		public string playerAnimatorTrigger;
	}

	public Animator animator;

	public Screen[] screens;

	public Animator playerAnimator;

	public RectTransform underline;

	public Button exitButton;

	[Header("Subtitle")]
	public Text subTitleFirstLetter;

	[Header("Subtitle")]
	public Text subTitleText;

	public RectTransform subTitleTripleBars;

	public float subTitleTripleBarsDefault = 560f;

	public float cameraTransitionSpeed = 0.1f;

	/// <summary>
	/// This name is always upper-cased, so direct comparisons against upper-cased names work.
	/// </summary>
	private string currentScreenName;

	[HideInInspector]
	public Camera currentScreenCamera;

	/// <summary>
	/// This holds a click that was deferred because its screen needs login. OnAuthenticated replays
	/// it.
	/// </summary>
	private Button clickButtonAfterLogin;

	/// <summary>
	/// Static, so the last shown screen outlives this component and is restored by the next Start.
	/// </summary>
	public static string lastScreen = null;

	private void Start()
	{
		foreach (Screen screen in screens)
		{
			if (screen.button)
			{
				screen.button.onClick.AddListener(OnClickButton);
			}
		}
		if (string.IsNullOrEmpty(lastScreen))
		{
			lastScreen = Global.HomeMenuScreen;
		}
		// ChangeCameraTo matches camera GameObject names, not Screen.name, so screen cameras need
		// to carry the screen's name.
		ChangeCameraTo(lastScreen);
		ChangeScreenTo(lastScreen);
		Authenticator.instance.OnAuthenticated.AddListener(OnAuthenticated);
	}

	private void OnDestroy()
	{
		if (Authenticator.instance && Authenticator.instance.OnAuthenticated != null)
		{
			Authenticator.instance.OnAuthenticated.RemoveListener(OnAuthenticated);
		}
	}

	private void Update()
	{
		Camera main = Camera.main;
		if (currentScreenCamera && main)
		{
			Vector3 position = main.transform.position;
			Quaternion rotation = main.transform.rotation;
			// The lerp factor is applied per frame, so the camera covers that fraction of the
			// remaining gap each frame. At 0.1 it moves 10% closer each frame, and the speed
			// depends on frame rate.
			position = Vector3.Lerp(position, currentScreenCamera.transform.position, cameraTransitionSpeed);
			rotation = Quaternion.Lerp(rotation, currentScreenCamera.transform.rotation, cameraTransitionSpeed);
			main.fieldOfView = Mathf.Lerp(main.fieldOfView, currentScreenCamera.fieldOfView, cameraTransitionSpeed);
			main.transform.position = position;
			main.transform.rotation = rotation;
		}
		if (Input.GetKeyDown(KeyCode.Escape))
		{
			LoginMenu loginMenu = UnityEngine.Object.FindObjectOfType<LoginMenu>();
			DirectJoinMenu directJoinMenu = UnityEngine.Object.FindObjectOfType<DirectJoinMenu>();
			// Escape acts as the exit button only when neither the login menu nor the direct-join
			// menu is open.
			if (!loginMenu.IsShowing() && !directJoinMenu.IsShowing())
			{
				ClickButton(exitButton);
			}
		}
	}

	private Screen GetScreenByName(string name)
	{
		foreach (Screen screen in screens)
		{
			// Both sides are upper-cased, so the match ignores case. The first match wins, and
			// null comes back when no screen matches.
			if (screen.name.ToUpper() == name.ToUpper())
			{
				return screen;
			}
		}
		return null;
	}

	public void OnClickButton()
	{
		UberAudio.AudioManager.Instance.Play("Click");
		ClickButton(GetClickedButton());
	}

	public void ClickButton(Button button, string animationTrigger = "Click Menu Button")
	{
		// A null button, as from Escape with no exitButton, counts as "EXIT".
		string screenName = (button ? button.name.ToUpper() : "EXIT");
		// Pressing exit, or the current screen's own button, returns to home. For example, from
		// SETTINGS either action leads to the home screen. On the home screen the name stays EXIT,
		// which changes screen only if a screen named Exit exists.
		if (screenName == "EXIT" || currentScreenName == screenName)
		{
			if (currentScreenName != "EXIT" && currentScreenName != Global.HomeMenuScreen.ToUpper())
			{
				screenName = Global.HomeMenuScreen.ToUpper();
			}
		}
		if (currentScreenName != screenName)
		{
			Screen screenByName = GetScreenByName(screenName);
			if (screenByName != null)
			{
				// Screens that need login switch only when authenticated. Otherwise the button is
				// kept and the login window opens.
				if (!screenByName.requiresLogin || Net.IsAuthenticated)
				{
					currentScreenName = (lastScreen = screenName);
					currentScreenCamera = screenByName.camera;
					animator.SetTrigger(animationTrigger);
					if (playerAnimator)
					{
						playerAnimator.SetTrigger(screenByName.playerAnimatorTrigger);
					}
					if (underline)
					{
						// The underline moves under the clicked button and takes that button's
						// width.
						underline.position = button.GetComponent<RectTransform>().position;
						Vector2 sizeDelta = underline.sizeDelta;
						sizeDelta.x = button.GetComponent<RectTransform>().sizeDelta.x;
						underline.sizeDelta = sizeDelta;
					}
				}
				else
				{
					clickButtonAfterLogin = button;
					UnityEngine.Object.FindObjectOfType<MainMenuAuth>().ShowLogin();
				}
			}
		}
	}

	public Button GetClickedButton()
	{
		// A clicked UI button becomes the EventSystem's selected object, which is how the click
		// handler learns which button fired.
		if (EventSystem.current.currentSelectedGameObject)
		{
			return EventSystem.current.currentSelectedGameObject.GetComponent<Button>();
		}
		return null;
	}

	[Beebyte.Obfuscator.SkipRename]
	public void SubtitleOut()
	{
		ChangeScreenTo(currentScreenName);
		// The first letter and the rest of the name go into separate texts. This needs a non-empty
		// name.
		subTitleFirstLetter.text = currentScreenName.Substring(0, 1);
		subTitleText.text = currentScreenName.Substring(1, currentScreenName.Length - 1);
		// The bars shrink as the subtitle widens. With the default 560 and text 200 wide, the bars
		// become 360 wide.
		subTitleTripleBars.sizeDelta = new Vector2(subTitleTripleBarsDefault - subTitleText.preferredWidth, subTitleTripleBars.sizeDelta.y);
	}

	public void ChangeScreenTo(string name)
	{
		currentScreenName = name.ToUpper();
		foreach (Screen screen in screens)
		{
			// Only the panel whose name matches, ignoring case, stays active.
			screen.screen.SetActive(screen.name.ToUpper() == currentScreenName);
			if (screen.screen.activeInHierarchy)
			{
				// SendMessageUpwards reaches the object and all its ancestors, so parents hear the
				// message once per child plus once for the panel. DontRequireReceiver keeps
				// objects without a handler from logging errors.
				screen.screen.SendMessageUpwards("OnMainMenuScreenShow", SendMessageOptions.DontRequireReceiver);
				for (int j = 0; j < screen.screen.transform.childCount; j++)
				{
					screen.screen.transform.GetChild(j).SendMessageUpwards("OnMainMenuScreenShow", SendMessageOptions.DontRequireReceiver);
				}
			}
		}
	}

	public void ChangeCameraTo(string name)
	{
		foreach (Screen screen in screens)
		{
			if (screen.camera && screen.camera.gameObject.name.ToUpper() == name.ToUpper())
			{
				currentScreenCamera = screen.camera;
				break;
			}
		}
	}

	private void OnAuthenticated()
	{
		// Only a deferred click is replayed, once, after which it is cleared.
		if (clickButtonAfterLogin)
		{
			ClickButton(clickButtonAfterLogin);
			clickButtonAfterLogin = null;
		}
	}
}
