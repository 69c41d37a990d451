/*
 * Runs the weapon picker overlay: the panel slides up from below and fades in, and the player
 * picks a primary weapon by button, by number key, or by clicking outside to repeat the last
 * choice. Awake caches the buttons and the panel's resting height and alpha, then hides it.
 * ShowWeaponsMenu pushes the panel down, sets it transparent and marks unavailable weapons, and
 * Update eases the panel back and handles input. Each pick hides the panel, publishes a
 * WeaponSelect event and plays a sound. A non-additive scene load hides the panel.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using UberAudio;

[DisallowMultipleComponent]
public class WeaponsMenu : MonoBehaviour
{
	/// <summary>
	/// Set only when exactly one WeaponsMenu exists at Awake.
	/// </summary>
	public static WeaponsMenu instance;

	public GameObject mainPanel;
	public Image mainPanelImage;

	public RectTransform weaponsMenuRect;
	public GameObject weaponsButtons;
	private Button[] buttons;

	private float defaultPosY;
	private float defaultScreenPanelAlpha;
	/// <summary>
	/// Fraction of the remaining gap closed each frame, e.g. 100 units away moves 6.6 units,
	/// leaving 93.4.
	/// </summary>
	public float slideSpeedFactor = 0.066f;
	public string defaultSoundOnSelect = "Weapon:Select";

	/// <summary>
	/// Remembered so a click outside the panel can pick the same weapon again.
	/// </summary>
	private string lastSelected;

	public bool showScoreboard;

	void Awake()
	{
		if (FindObjectsOfType<WeaponsMenu>().Length == 1) {
			instance = this;
		}

		buttons = weaponsButtons.GetComponentsInChildren<Button>();
		foreach (Button button in buttons) {
			button.onClick.AddListener(OnWeaponClicked);
		}

		defaultPosY = weaponsMenuRect.position.y;
		defaultScreenPanelAlpha = mainPanelImage.color.a;

		// Activated first because HideWeaponsMenu returns early on an inactive panel and would
		// skip releasing the cursor and scoreboard.
		mainPanel.SetActive(true);
		HideWeaponsMenu();

		SceneManager.sceneLoaded += OnSceneLoaded;
	}

	void OnDestroy()
	{
		if (instance == this) {
			instance = null;
		}
	}

	/// <summary>
	/// Filled by UpdateAvailableWeapons; Update uses its own per-frame lookup instead.
	/// </summary>
	private Available available;

	void Update()
	{
		if (!IsVisible() || GameMenu.instance.IsVisible() || GameChat.instance.IsTyping()) {
			return;
		}

		// With NoHUD the target is -300, so the panel slides away instead of settling.
		float targetPosY = Global.NoHUD ? -300f : defaultPosY;
		if (!Maths.IsNearlyEqual(weaponsMenuRect.position.y, targetPosY, 0.1f)) {
			Vector3 temp = weaponsMenuRect.position;
			temp.y = Mathf.Lerp(temp.y, targetPosY, slideSpeedFactor);
			weaponsMenuRect.position = temp;

			// The scoreboard comes on once the slide settles within 0.1 of the target.
			if (showScoreboard && Maths.IsNearlyEqual(weaponsMenuRect.position.y, targetPosY, 0.1f)) {
				Scoreboard.instance.SetOn(true);
			}
		}

		// Alpha only eases upward here; hiding deactivates the panel instead of fading it.
		if (mainPanelImage.color.a < defaultScreenPanelAlpha) {
			Color temp = mainPanelImage.color;
			temp.a = Mathf.Lerp(temp.a, defaultScreenPanelAlpha, slideSpeedFactor);
			mainPanelImage.color = temp;
		}

		// Input counts only after the fade passes 30% of the resting alpha, so clicks early in the
		// fade-in are ignored.
		if (mainPanelImage.color.a > defaultScreenPanelAlpha * 0.3f)
		{
			Rect weaponsSpaceRect = Helper.RectTransformToScreenSpace(weaponsMenuRect);

			if (Input.GetKeyDown(KeyCode.Mouse0) && !weaponsSpaceRect.Contains(Input.mousePosition) &&
			    EventSystem.current.currentSelectedGameObject == null && !string.IsNullOrEmpty(lastSelected)) {
				SelectWeapon(lastSelected);
			}

			Available available = FindObjectOfType<Available>();

			if (available != null)
			{
				// 0 picks a random secondary, and 1 to 9 map to buttons in child order if that
				// primary is available; each return stops further keys that frame.
				if (Input.GetKeyDown(KeyCode.Alpha0)) {
					SelectWeapon(available.GetRandomSecondary());
					return;
				}
				if (Input.GetKeyDown(KeyCode.Alpha1) && buttons.Length > 0 && available.IsPrimaryWeaponAvailable(buttons[0].name)) {
					SelectWeapon(buttons[0].name);
					return;
				}
				if (Input.GetKeyDown(KeyCode.Alpha2) && buttons.Length > 1 && available.IsPrimaryWeaponAvailable(buttons[1].name)) {
					SelectWeapon(buttons[1].name);
					return;
				}
				if (Input.GetKeyDown(KeyCode.Alpha3) && buttons.Length > 2 && available.IsPrimaryWeaponAvailable(buttons[2].name)) {
					SelectWeapon(buttons[2].name);
					return;
				}
				if (Input.GetKeyDown(KeyCode.Alpha4) && buttons.Length > 3 && available.IsPrimaryWeaponAvailable(buttons[3].name)) {
					SelectWeapon(buttons[3].name);
					return;
				}
				if (Input.GetKeyDown(KeyCode.Alpha5) && buttons.Length > 4 && available.IsPrimaryWeaponAvailable(buttons[4].name)) {
					SelectWeapon(buttons[4].name);
					return;
				}
				if (Input.GetKeyDown(KeyCode.Alpha6) && buttons.Length > 5 && available.IsPrimaryWeaponAvailable(buttons[5].name)) {
					SelectWeapon(buttons[5].name);
					return;
				}
				if (Input.GetKeyDown(KeyCode.Alpha7) && buttons.Length > 6 && available.IsPrimaryWeaponAvailable(buttons[6].name)) {
					SelectWeapon(buttons[6].name);
					return;
				}
				if (Input.GetKeyDown(KeyCode.Alpha8) && buttons.Length > 7 && available.IsPrimaryWeaponAvailable(buttons[7].name)) {
					SelectWeapon(buttons[7].name);
					return;
				}
				if (Input.GetKeyDown(KeyCode.Alpha9) && buttons.Length > 8 && available.IsPrimaryWeaponAvailable(buttons[8].name)) {
					SelectWeapon(buttons[8].name);
				}
			}
		}
	}

	public bool IsVisible()
	{
		return mainPanel.activeInHierarchy;
	}

	[Beebyte.Obfuscator.SkipRename]
	public void OnGameMenuShow()
	{
		foreach (Button button in buttons) {
			button.interactable = false;
		}
	}

	[Beebyte.Obfuscator.SkipRename]
	public void OnGameMenuHide()
	{
		foreach (Button button in buttons) {
			button.interactable = true;
		}
	}

	[Beebyte.Obfuscator.SkipRename]
	public void OnWeaponClicked()
	{
		SelectWeapon(EventSystem.current.currentSelectedGameObject.name);
	}

	/// <summary>
	/// Sound falls back from a Pump event to a Clip In event to the default.
	/// </summary>
	private void SelectWeapon(string name)
	{
		HideWeaponsMenu();
		SetWeaponChoice(name, GameClient.instance.cl.ID);

		if (AudioManager.Instance.GetSoundForEvent(name + ":Pump") != null) {
			AudioManager.Instance.Play(name + ":Pump", null, true);
		}
		else if (AudioManager.Instance.GetSoundForEvent(name + ":Clip In") != null) {
			AudioManager.Instance.Play(name + ":Clip In", null, true);
		}
		else {
			AudioManager.Instance.Play(defaultSoundOnSelect, null, true);
		}
	}

	private void SetWeaponChoice(string weapon, ushort playerId)
	{
		Player player = Players.instance.GetPlayerByID(playerId);

		lastSelected = weapon;
		EventAggregator.Publish(EventAggregator.Events.WeaponSelect, new GlobalWeaponSelectEvent(gameObject, player, weapon));
	}

	/// <summary>
	/// Starts two panel heights below rest, e.g. 200 units for a height of 100, and fully
	/// transparent, for Update to animate back.
	/// </summary>
	public void ShowWeaponsMenu()
	{
		if (mainPanel.activeInHierarchy) {
			return;
		}

		Vector3 temp = weaponsMenuRect.position;
		temp.y -= weaponsMenuRect.rect.height * 2f;
		weaponsMenuRect.position = temp;

		Color temp2 = mainPanelImage.color;
		temp2.a = 0f;
		mainPanelImage.color = temp2;

		mainPanel.SetActive(true);
		GameCursor.instance.forceCursor = true;

		UpdateAvailableWeapons();

		// With fewer than two weapons available, a random primary is picked at once, which closes
		// the panel again.
		if (GetAvailableCount() < 2) {
			SelectWeapon(available.GetRandomPrimary());
		}
	}

	public void HideWeaponsMenu()
	{
		// Tolerates a missing panel, cursor, scoreboard or event system.
		if (mainPanel == null || !mainPanel.activeInHierarchy) {
			return;
		}

		mainPanel.SetActive(false);

		if (showScoreboard && Scoreboard.instance) {
			Scoreboard.instance.SetOn(false);
		}

		if (GameCursor.instance) {
			GameCursor.instance.forceCursor = false;
		}
		if (EventSystem.current) {
			EventSystem.current.SetSelectedGameObject(null);
		}
	}

	private void UpdateAvailableWeapons()
	{
		available = FindObjectOfType<Available>();
		if (available) {
			foreach (Button button in buttons) {
				button.interactable = available.IsPrimaryWeaponAvailable(button.name);
				// Unavailable weapons get their icon dimmed to 0.1 alpha and their label hidden.
				button.transform.Find("Image").GetComponentInChildren<Image>().SetAlpha(button.interactable ? 1f : 0.1f);
				button.transform.Find("Text").GetComponentInChildren<Text>().enabled = button.interactable;
			}
		}
	}

	/// <summary>
	/// Reads interactable, so while OnGameMenuShow has disabled the buttons this returns 0.
	/// </summary>
	public int GetAvailableCount()
	{
		int result = 0;
		foreach (Button button in buttons) {
			if (button.interactable) {
				result++;
			}
		}
		return result;
	}

	private void OnSceneLoaded(Scene scene, LoadSceneMode mode)
	{
		// Additive loads leave the panel as it is.
		if (mode == LoadSceneMode.Additive) {
			return;
		}

		HideWeaponsMenu();
	}
}
