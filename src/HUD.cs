/*
 * Drives the heads-up display for whatever object the game camera follows. Each frame, Update
 * reads health, weapon ammo, jets and grenade count from components cached by
 * OnCameraTargetChanged, and colours each readout through GetColor's five bands. Other code pushes
 * transient content through Notify, Status, Powerup, SetItem, SetDirection, SetCursorText and the
 * material-icon methods. Notify, Powerup and SetDirection record Time.time, and Update hides their
 * element once the stored duration has passed. The item panel stays up only while SetItem keeps
 * resetting a frame counter that Update advances.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class HUD : MonoBehaviour
{
	public static HUD instance;

	/// <summary>
	/// Five colour bands picked by GetColor: below for negative values, low, med and hi for thirds
	/// of the maximum, and over for anything above the maximum.
	/// </summary>
	[System.Serializable]
	public struct Colors
	{
		public Color below;
		public Color low;
		public Color med;
		public Color hi;
		public Color over;
	};

	[Header("Health")]
	public Text health;
	public Image healthIcon;
	public Colors healthColors;

	[Header("Item")]
	public Text itemText;
	public RawImage itemImage;
	public RectTransform itemTextShadow;
	public GameObject itemModel;
	/// <summary>
	/// Local position, rotation and scale of the item model, captured in Start; SetItem combines
	/// each offset with this base rather than the current transform, so offsets never accumulate.
	/// </summary>
	Tran itemModelTransform;
	public Camera itemCamera;
	/// <summary>
	/// Update calls since SetItem last showed the item; Update hides the item panel when this
	/// reaches 2, so it disappears within two frames once SetItem calls stop.
	/// </summary>
	int itemHideCounter;

	[Header("Jets")]
	public Text jets;
	public Image jetsIcon;
	public Colors jetsColors;

	[Header("Ammo")]
	public Text ammo;
	public Image ammoIcon;
	public Colors ammoColors;

	[Header("Grenades")]
	public Text grenades;
	public Image grenadesIcon;
	public Colors grenadesColors;

	[Header("Notifier")]
	public TMP_Text notifier;
	/// <summary>
	/// Lifetime of the current notification, taken from Notify's secs or from defaultNotifySecs
	/// when secs is zero or negative.
	/// </summary>
	float notifySecs;
    public float defaultNotifySecs = 2.5f;
	/// <summary>
	/// Time.time at which Notify last showed text; Update compares against it.
	/// </summary>
	float notifyTime;
	public RectTransform notifierShadow;

	[Header("Status")]
	public TMP_Text status;
	public RectTransform statusShadow;

	[Header("Powerup")]
	public TMP_Text powerup;
	string powerupText;
	/// <summary>
	/// A value of 0.1 or less shows the text with no countdown; PowerupCancel sets it to 0 so a
	/// later Update hides the label.
	/// </summary>
	float powerupDuration;
	float powerupTime;
	/// <summary>
	/// Label colour captured in Awake and restored by the two-argument Powerup, so a colour from
	/// the three-argument overload does not carry over.
	/// </summary>
	Color powerupColor;
	public RectTransform powerupShadow;
	public float powerupBlinkRate = 2.5f;

	[Header("Materials")]
	public RectTransform materialsRoot;
	public RectTransform materialsShadow;

	[Header("Direction")]
	public Image direction;
	float directionDuration;
	float directionTime;
	/// <summary>
	/// Alpha the direction image had in Awake; SetDirection restores it each time the arrow is
	/// shown.
	/// </summary>
	float directionAlpha;

	public Color defaultNotifierColor;
	public UIFollow keyIndicator;

	public RectTransform cursorText;
	
	StandardObject targetStandard;
	GostekMovement targetGostekMovement;
	GostekGrenade targetGostekGrenade;

	Canvas canvas;
	UnityEngine.UI.CanvasScaler scaler;
	GameCamera gameCamera;

	/// <summary>
	/// Shared switch also read by HealthBar and InGameUI to hide their elements.
	/// </summary>
	public static bool disableHUD = false;

	void Awake () 
	{	
		// A HUD awakened while another exists finds two and leaves instance pointing at the first.
		if (FindObjectsOfType<HUD>().Length == 1)
		{
			instance = this;
		}

		canvas = GetComponent<Canvas>();
		scaler = GetComponent<UnityEngine.UI.CanvasScaler>();

		// The empty string takes Status's hide branch, turning off both the text and its shadow.
		Status("");
		notifier.text = "";
		powerup.text = "";
		for (int i = 0; i < materialsRoot.childCount; i++)
		{
			materialsRoot.GetChild(i).gameObject.SetActive(false);
		}

		notifier.gameObject.SetActive(false);
		powerup.gameObject.SetActive(false);
		powerupShadow.gameObject.SetActive(false);
		notifierShadow.gameObject.SetActive(false);
		keyIndicator.gameObject.SetActive(false);
		cursorText.gameObject.SetActive(false);

		direction.gameObject.SetActive(false);
		directionAlpha = direction.color.a;

		powerupColor = powerup.color;

		// With Net.IsDedicatedNotInEditor, the global NoHUD flag is set, this component stops
		// updating, and the health, ammo and grenade panels are switched off.
		if (Net.IsDedicatedNotInEditor)
		{
			Global.NoHUD = true;
			enabled = false;
			health.transform.parent.gameObject.SetActive(false);
			ammo.transform.parent.gameObject.SetActive(false);
			grenades.transform.parent.gameObject.SetActive(false);
		}
	}

	void Start()
	{
		itemModelTransform.position = itemModel.transform.localPosition;
		itemModelTransform.rotation = itemModel.transform.localRotation;
		itemModelTransform.scale = itemModel.transform.localScale;

		// Until the first CameraTargetChanged event the target fields stay null, so the health,
		// jets, ammo and grenade readouts stay hidden.
		EventAggregator.AddListener(EventAggregator.Events.CameraTargetChanged, OnCameraTargetChanged);
	}

	void OnDestroy()
	{
		EventAggregator.RemoveListener(EventAggregator.Events.CameraTargetChanged, OnCameraTargetChanged);

		if (instance == this)
		{
			instance = null;
		}
	}

	void Update () 
	{
		// When the HUD is suppressed or the game camera is off, only the status panel's parent is
		// hidden and every per-frame check below, including the timeouts, is skipped.
		if (Global.NoHUD || disableHUD || !GameCamera.IsEnabled())
		{
			status.transform.parent.gameObject.SetActive(false);
			return;
		}
		else if (!status.transform.parent.gameObject.activeInHierarchy)
		{
			status.transform.parent.gameObject.SetActive(true);
		}

		if (health && targetStandard != null && !targetStandard.Dead)
		{
			health.enabled = true;
			healthIcon.enabled = true;
			// Health is shown as a percentage rounded up, e.g. 0.755 becomes 75.5 and then 76; the
			// colour compares raw health against defaultHealth, so 1.2 of 1 gives the over colour.
			health.text = Mathf.CeilToInt(targetStandard.Health * 100).ToString();
			healthIcon.color = health.color = GetColor(targetStandard.Health, targetStandard.defaultHealth, healthColors);
		}
		else
		{
			health.enabled = false;
			healthIcon.enabled = false;
		}

		// The counter grows by one each frame; SetItem resets it to 0, and hitting exactly 2 hides
		// the panel.
		itemHideCounter++;
		if (itemHideCounter == 2) 
		{
			SetItemVisiblity(false);
		}

		// Scales the item camera with screen width relative to the canvas reference width, e.g. a
		// reference of 800 and a screen of 1600 give a size of 2.
		if (itemCamera) itemCamera.orthographicSize = 1f / scaler.referenceResolution.x * Screen.width;

		ammo.enabled = false;
		ammoIcon.enabled = false;

		Weapon weapon = null;
		// The weapon is fetched from the target's GostekWeapon every frame, so weapon switches
		// show up without any event.
		if (targetStandard != null) weapon = targetStandard.GetComponent<GostekWeapon>().weapon;
		if (weapon && !targetStandard.Dead)
		{
			ammo.enabled = true;
			ammoIcon.enabled = true;

			if (!weapon.IsReloading())
			{
				ammo.text = weapon.GetAmmoCount().ToString();
				// Colour compares the weapon's ammo field against clipCount, e.g. 10 of 30 gives
				// 0.33 and the low colour.
				ammo.color = GetColor(weapon.ammo, weapon.clipCount, ammoColors);
			}
			else
			{
				ammo.text = weapon.GetReloadingTimeRemaining().ToString("F1");
				// While reloading, the text shows seconds left to one decimal, and passing -1
				// forces the below colour.
				ammo.color = GetColor(-1, weapon.clipCount, ammoColors);
			}
		}

		if (jets && targetGostekMovement != null && !targetStandard.Dead)
		{
			jets.enabled = true;
			jetsIcon.enabled = true;
			jets.text = Mathf.CeilToInt(targetGostekMovement.jetsAmount * 100).ToString();
			// GetColor gets a maximum of 1 here, treating jetsAmount as a fraction that the text
			// shows times 100.
			jetsIcon.color = jets.color = GetColor(targetGostekMovement.jetsAmount, 1, jetsColors);
		}
		else
		{
			jets.enabled = false;
			jetsIcon.enabled = false;
		}

		grenades.enabled = false;
		grenadesIcon.enabled = false;
		// Grenades appear only with a positive count; at zero, both text and icon stay disabled
		// from the lines above.
		if (targetGostekGrenade && !targetStandard.Dead && targetGostekGrenade.grenadesAmount > 0)
		{
			grenades.enabled = true;
			grenadesIcon.enabled = true;
			grenades.text = targetGostekGrenade.grenadesAmount.ToString();
			grenadesIcon.color = grenades.color = GetColor(targetGostekGrenade.grenadesAmount, targetGostekGrenade.grenadesMax, grenadesColors);
		}

		// Notifier
		if (notifier.enabled && Time.time - notifyTime > notifySecs)
		{
			// Hides the notification once notifySecs have passed since notifyTime; repeating
			// SetActive(false) on an already hidden notifier changes nothing.
			notifier.gameObject.SetActive(false);
			notifierShadow.gameObject.SetActive(false);
		}

		// Powerup
		if (powerup.gameObject.activeInHierarchy)
		{
			float passed = Time.time - powerupTime;
			float remaining = powerupDuration - passed;

			// For example, a duration of 10 with 3.5 s passed gives the text followed by "6.5s";
			// durations of 0.1 or less show only the text and a trailing space.
			powerup.text = powerupText + " " + (powerupDuration > 0.1f ? remaining.ToString("F1") + "s" : "");
			// Alpha follows |sin(time × rate)|, pulsing with a period of π / rate seconds, about
			// 1.26 s at the default 2.5.
			powerup.SetAlpha(Mathf.Abs(Mathf.Sin(Time.time * powerupBlinkRate)));

			if (passed > powerupDuration)
			{
				powerup.gameObject.SetActive(false);
				powerupShadow.gameObject.SetActive(false);
			}
		}

		// Cursor text
		if (cursorText.gameObject.activeInHierarchy)
		{
			Vector2 pos;
			// The mouse position is converted into the canvas rectangle's local space and then
			// back to world space, so the label tracks the cursor through the canvas's camera.
			RectTransformUtility.ScreenPointToLocalPointInRectangle(canvas.transform as RectTransform, Input.mousePosition, canvas.worldCamera, out pos);
			cursorText.position = canvas.transform.TransformPoint(pos);
		}

		// Direction
		if (direction.enabled)
		{
			float passed = Time.time - directionTime;
			
			// A duration of 0 keeps the arrow until SetDirection is called with a value near zero.
			if (directionDuration > 0 && passed > directionDuration)
			{
				direction.gameObject.SetActive(false);
				direction.SetAlpha(Mathf.Abs(Mathf.Sin(Time.time * powerupBlinkRate)));
			}
		}
	}

	void OnCameraTargetChanged(IGameEvent ev)
	{
		// Unity's overloaded equality reports a destroyed component as null, so an event arriving
		// after destruction is ignored.
		if (this == null)
		{
			return;
		}

		// The camera is looked up under the event's sender, and its Target decides which
		// components are read; a target without GostekMovement or GostekGrenade leaves that
		// readout hidden.
		gameCamera = ev.Sender.GetComponentInChildren<GameCamera>();
		if (gameCamera.Target)
		{
			targetStandard = gameCamera.Target.GetComponent<StandardObject>();
			targetGostekMovement = gameCamera.Target.GetComponent<GostekMovement>();
			targetGostekGrenade = gameCamera.Target.GetComponent<GostekGrenade>();
		}
		else
		{
			targetStandard = null;
			targetGostekMovement = null;
			targetGostekGrenade = null;
		}

		// Reset status on target change
		status.gameObject.SetActive(false);
		// A status message belongs to the previous target, so it is cleared on every switch.
		statusShadow.gameObject.SetActive(false);
	}

	/// <summary>
	/// Out-of-range values are checked before dividing. For example, with max 30: 10 gives 0.33
	/// (low), 15 gives 0.5 (med), 25 gives hi, and 31 gives over. A value of 0 with max 0 divides
	/// to NaN, which fails both comparisons and returns hi.
	/// </summary>
	public static Color GetColor(float value, float max, Colors colors)
	{
		if (value > max)
		{
			return colors.over;
		}
		else if (value < 0)
		{
			return colors.below;
		}

		float n = value / max;
		if (n < 0.34f)
		{
			return colors.low;
		}
		else if (n < 0.67f)
		{
			return colors.med;
		}

		return colors.hi;
	}

	/// <summary>
	/// Empty text is ignored and leaves the current notification alone; otherwise the text and
	/// colour are replaced and the timer restarts from now.
	/// </summary>
	public void Notify(string text, Color color, float secs = 0)
	{
		if (string.IsNullOrEmpty(text)) return;

		notifier.text = text;
		notifier.color = color;
		notifier.gameObject.SetActive(true);
		notifierShadow.gameObject.SetActive(true);
		notifySecs = secs > 0 ? secs : defaultNotifySecs;
		notifyTime = Time.time;
	}

	/// <summary>
	/// Status text has no timeout; it stays until this is called with empty text or the camera
	/// target changes.
	/// </summary>
	public void Status(string text)
	{
		if (string.IsNullOrEmpty(text))
		{
			status.gameObject.SetActive(false);
			statusShadow.gameObject.SetActive(false);
			return;
		}

		status.text = text;
		status.gameObject.SetActive(true);
		statusShadow.gameObject.SetActive(true);
	}

	/// <summary>
	/// Empty text or a zero duration hides the label; otherwise the countdown restarts from now and
	/// the colour returns to the one captured in Awake.
	/// </summary>
	public void Powerup(string text, float duration = 0)
	{
		if (string.IsNullOrEmpty(text) || duration == 0)
		{
			powerup.gameObject.SetActive(false);
			powerupShadow.gameObject.SetActive(false);
			return;
		}

		powerupText = text;
		powerup.gameObject.SetActive(true);
		powerupShadow.gameObject.SetActive(true);
		powerupTime = Time.time;
		powerupDuration = duration;

		powerup.color = powerupColor;
	}

	public void Powerup(string text, float duration, Color color)
	{
		Powerup(text, duration);
		// The custom colour is applied after the base call resets it, and it is applied even when
		// the base call hid the label.
		powerup.color = color;
	}

	public void PowerupCancel()
	{
		// Update hides the label on its next frame, because any positive elapsed time now exceeds
		// the duration.
		powerupDuration = 0;
	}

	void OnGUI()
	{
		// Drawn only while online, and only when ping exceeds 120 ms, as a red box near the
		// top-right corner.
		if (Global.NoHUD || !Net.IsOnline) return;
		
		int ping = Net.Ping;
		if (ping > 120)
		{
			GUI.color = Color.red;
			GUI.TextArea(new Rect(Screen.width - 93, 3, 90, 20), "PING " + ping + "ms");
		}
	}

	public void SetItem(string text, Color textColor, Mesh mesh, Material material, Tran offsetTransform)
	{
		// Calls are ignored while the item panel's parent is inactive, so the hide counter is not
		// reset either.
		if (!itemText.transform.parent.gameObject.activeInHierarchy)
		{
			return;
		}

		// Showing resets the hide counter, so SetItem must keep being called for the panel to stay
		// visible.
		SetItemVisiblity(true);
		itemText.text = text;
		itemText.color = textColor;
		// Mesh and material go to the first MeshFilter and MeshRenderer found under the item
		// model.
		itemModel.GetComponentInChildren<MeshFilter>().mesh = mesh;
		itemModel.GetComponentInChildren<MeshRenderer>().material = material;
		itemModel.transform.localPosition = itemModelTransform.position + offsetTransform.position;
		itemModel.transform.localRotation = itemModelTransform.rotation * offsetTransform.rotation;
		// Scale multiplies per axis, e.g. a base of (2,2,2) with an offset of (1,0.5,1) gives
		// (2,1,2); position adds and rotation composes base × offset.
		itemModel.transform.localScale = new UnityEngine.Vector3(itemModelTransform.scale.x * offsetTransform.scale.x, itemModelTransform.scale.y * offsetTransform.scale.y, itemModelTransform.scale.z * offsetTransform.scale.z);
	} 

	void SetItemVisiblity(bool visible)
	{
		itemText.enabled = visible;
		itemImage.enabled = visible;
		itemTextShadow.gameObject.SetActive(visible);

		if (visible)
		{
			itemHideCounter = 0;
		}
	}

	/// <summary>
	/// Looks up the direct child with the given name under materialsRoot and does nothing if none
	/// exists; a found entry is activated even if its amount is unchanged.
	/// </summary>
	public void SetMaterialIcon(string name, int amount)
	{
		var t = materialsRoot.Find(name);
		if (t)
		{
			t.gameObject.SetActive(true);

			Text text = t.Find("Text").GetComponent<Text>();
			if (text)
			{
				string newText = "" + amount;
				// Only a changed amount flashes: red when it dropped (e.g. 5 to 3), green when it
				// rose, with iTween fading from that colour back to white over 0.4 s.
				if (newText != text.text)
				{
					text.color = Color.white;
					iTween.ColorFrom(text.gameObject, int.Parse(newText) < int.Parse(text.text) ? Color.red : Color.green, 0.4f); 
					text.text = newText;
				}
			}
		}
	}

	/// <summary>
	/// Flashes both the text and the icon of the named entry without changing its amount or
	/// visibility.
	/// </summary>
	public void MaterialBlink(string name, Color color)
	{
		var t = materialsRoot.Find(name);
		if (t)
		{
			Text text = t.Find("Text").GetComponent<Text>();
			if (text)
			{
				text.color = Color.white;
				iTween.ColorFrom(text.gameObject, color, 0.4f);			
			}

			Image icon = t.Find("Icon").GetComponent<Image>();
			if (icon)
			{
				icon.color = Color.white;
				iTween.ColorFrom(icon.gameObject, color, 0.4f);	
			}
		}
	}

	public void SetMaterialsVisiblity(bool visible)
	{
		materialsRoot.gameObject.SetActive(visible);
		materialsShadow.gameObject.SetActive(visible);
	}

	/// <summary>
	/// Empty text hides the label; if no Text child exists, nothing changes and the label keeps its
	/// previous state.
	/// </summary>
	public void SetCursorText(string text, Color color, int fontSize)
	{
		if (string.IsNullOrEmpty(text))
		{
			cursorText.gameObject.SetActive(false);
			return;
		}

		var t = cursorText.GetComponentInChildren<Text>();
		if (t)
		{
			t.text = text;
			t.color = color;
			t.fontSize = fontSize;
			cursorText.gameObject.SetActive(true);
		}
	}

	public void SetCursorText(string text)
	{
		SetCursorText(text, Color.white, 10);
	}

	/// <summary>
	/// Values within 0.001 of zero hide the arrow. A positive value points it at 0° and a negative
	/// one rotates it by -180°, while duration 0 means no timeout.
	/// </summary>
	public void SetDirection(float dir, float duration = 0)
	{
		if (dir.AlmostEquals(0, 0.001f))
		{
			direction.gameObject.SetActive(false);
			return;
		}

		direction.gameObject.SetActive(true);
		direction.transform.localEulerAngles = new Vector3(0, 0, dir > 0 ? 0 : -180);
		directionTime = Time.time;
		directionDuration = duration;

		direction.SetAlpha(directionAlpha);
	}
}
