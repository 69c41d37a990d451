/*
 * Controls the OS cursor, the crosshair and an aim line from the weapon muzzle toward the mouse.
 * Update resets the crosshair to its default id with the line on every frame. A different
 * crosshair set through ChangeCursor therefore lasts only until the next Update of this component.
 * LateUpdate then decides cursor visibility and lock, whether the crosshair shows, and where the
 * line is drawn. OnGUI draws a small dot at the mouse when the HUD is hidden.
 */
using System;
using GraphicDNA;
using UnityEngine;

[DisallowMultipleComponent]
public class GameCursor : MonoBehaviour
{
	public enum Type { Default, BowAim }   // crosshair ids

	/// <summary>
	/// Sets the static instance only when exactly one GameCursor exists. OnDestroy clears it only
	/// if it still points here.
	/// </summary>
	private void Awake()
	{
		bool isOnlyCursor = UnityEngine.Object.FindObjectsOfType<GameCursor>().Length == 1;
		if (isOnlyCursor)
		{
			GameCursor.instance = this;
		}
	}

	private void Start()
	{
		this.line = GetComponent<LineRenderer>();
		this.crosshair = transform.root.GetComponentInChildren<bl_UCrosshair>();
		this.crosshair.Change(this.crosshairId);
		this.crosshair.SetColor(this.crosshairColor);
	}

	/// <summary>
	/// Returns the OS cursor to visible and unlocked when the component goes away.
	/// </summary>
	private void OnDestroy()
	{
		Cursor.visible = true;
		Cursor.lockState = CursorLockMode.None;
		bool isInstance = GameCursor.instance == this;
		if (isInstance)
		{
			GameCursor.instance = null;
		}
	}

	private void Update()
	{
		this.ChangeCursorToDefault();
	}

	private void LateUpdate()
	{
		GameCamera gameCamera = GameCamera.instance;
		// True when there is no camera target or player, when the player is not local, or when the
		// target's axis or mouse is locked. In any of these cases the crosshair is hidden.
		bool notLocalControl = !gameCamera || !gameCamera.Target || !gameCamera.Target.player || !gameCamera.Target.player.IsLocal() || gameCamera.Target.lockedAxis || gameCamera.Target.lockedMouse;
		Cursor.visible = (this.forceCursor || !gameCamera || Helper.IsUIActive() || !GameMenu.instance.IsFocusOnGame() || Helper.GetUIUnderMouse().Count > 0);
		// Computed before the radial-menu override below, so the cursor stays unlocked while that
		// menu hides it. Debug mode never confines it.
		Cursor.lockState = ((Cursor.visible || Global.Debug) ? CursorLockMode.None : CursorLockMode.Confined);
		bool radialMenuVisible = RadialMenu.instance && RadialMenu.instance.IsVisible();
		if (radialMenuVisible)
		{
			Cursor.visible = false;
		}
		// With no HUD or no active camera, the crosshair is switched off, but the aim line
		// positions below are still updated.
		bool hideAll = Global.NoHUD || !gameCamera || !GameCamera.instance.enabled;
		if (hideAll)
		{
			this._SetCursor(false);
		}
		else
		{
			if (this.crosshairEnabled)
			{
				this._SetCursor(!Cursor.visible);
				bool hideCrosshair = Cursor.visible || notLocalControl;
				if (hideCrosshair)
				{
					this._SetCursor(false);
					return;
				}
			}
			else
			{
				// A disabled crosshair also hides the OS cursor and skips the line update.
				Cursor.visible = false;
				this._SetCursor(false);
				return;
			}
		}
		// The _SetCursor calls above have already used the previous frame's collision result.
		this.muzzleCollided = false;
		bool hasTarget = gameCamera && gameCamera.Target;
		if (hasTarget)
		{
			this.gostekWeapon = gameCamera.Target.gameObject.GetComponent<GostekWeapon>();
			Vector3 muzzle = (this.gostekWeapon != null && this.gostekWeapon.aimOrigin != null) ? this.gostekWeapon.GetWeaponMuzzle() : gameCamera.Target.transform.position;
			Vector3 aimDirection = Helper.GetWorldPositionOnPlane(Input.mousePosition, muzzle.z) - muzzle;
			// Blends the fire-interval percent with the base value. With lineEndPercentage 0.1, a
			// percent of 1 gives 0.033 + 0.066 = 0.099, and a percent of 0 gives 0.066.
			float lineEnd = this.lineEndPercentage * ((this.gostekWeapon && this.gostekWeapon.weapon) ? this.gostekWeapon.weapon.GetFireIntervalPercent() : 1f);
			lineEnd = lineEnd * 0.33f + this.lineEndPercentage * 0.66f;
			// The line runs from 67% of the way toward the mouse back to about 10%, where 1 −
			// lineStartPercentage gives the 67% and the value from the blend above gives the 10%.
			this.line.SetPosition(0, muzzle + aimDirection * (1f - this.lineStartPercentage));
			this.line.SetPosition(1, muzzle + aimDirection * lineEnd);
			this.line.endColor = this.crosshairColor;
			bool hasWeapon = this.gostekWeapon && this.gostekWeapon.weapon;
			if (hasWeapon)
			{
				// Checks along the aim direction for the weapon length plus 2 units, and the
				// result hides the line next frame.
				this.muzzleCollided = this.gostekWeapon.weapon.IsMuzzleCollided(muzzle, muzzle + aimDirection.normalized * (this.gostekWeapon.weapon.weaponLength + 2f));
			}
		}
	}

	private void _SetCursor(bool on)
	{
		// The line shows only when it is requested, not blocked by the muzzle, enabled by the
		// SniperLine setting, and the crosshair is on.
		this.line.enabled = (this.lineOn && !this.muzzleCollided && GameSettings.instance.SniperLine && on);
		this.crosshair.gameObject.SetActive(on);
	}

	public void SetCursor(bool on)
	{
		this.crosshairEnabled = on;
	}

	public bool IsCursorEnabled()
	{
		// Reports true only when the crosshair is enabled and the OS cursor is hidden.
		return this.crosshairEnabled && !Cursor.visible;
	}

	public void ChangeCursor(int id, bool lineOn = false)
	{
		this.crosshair.Change(id);
		this.line.enabled = lineOn;
		this.lineOn = lineOn;
	}

	public int GetCursor()
	{
		return this.crosshair.currentCross;
	}

	public bool IsDefaultCursor()
	{
		return this.crosshair.currentCross == this.crosshairId;
	}

	public void ChangeCursorToDefault()
	{
		this.ChangeCursor(this.crosshairId, true);
		this.crosshair.OnAim(false);
	}

	public void ResetSize()
	{
		this.crosshair.Reset();
	}

	public void Hit()
	{
		this.crosshair.OnHit();
	}

	public void Aim()
	{
		this.crosshair.OnAim(true);
	}

	public void Fire()
	{
		this.crosshair.OnFire();
	}

	public void Disable(bool disable)
	{
		// Hides the crosshair graphic and, when disabling, also clears the hit-marker alpha.
		this.crosshair.GetCrosshair.gameObject.SetActive(!disable);
		if (disable)
		{
			this.crosshair.m_HitAlpha.alpha = 0f;
		}
	}

	private void OnGUI()
	{
		GameObject go = HUD.instance ? HUD.instance.gameObject : null;
		bool drawDot = Global.NoHUD && go;
		if (drawDot)
		{
			Drawing2D.SetViewport(go.GetComponent<RectTransform>().GetWorldRect().position, (float)Screen.width, (float)Screen.height, true);
			// The Y value is flipped because GUI coordinates start at the top while
			// Input.mousePosition starts at the bottom. The fixed offsets shift the glyph onto the
			// pointer.
			Drawing2D.DrawGUIText(".", new Vector2(Input.mousePosition.x - 4f, (float)Screen.height - Input.mousePosition.y - 16f), 28, new Color(0.8f, 0.8f, 0.8f, 0.9f));
			Drawing2D.ClearViewport();
		}
	}

	public static GameCursor instance;

	[HideInInspector]
	public GostekWeapon gostekWeapon;

	[HideInInspector]
	public GostekAnimation gostekAnim;

	[HideInInspector]
	public bool forceCursor;

	[HideInInspector]
	public bl_UCrosshair crosshair;

	public int crosshairId;

	public float lineStartPercentage = 0.33f;

	public float lineEndPercentage = 0.1f;

	public Color crosshairColor = Color.white;

	private LineRenderer line;

	private bool crosshairEnabled = true;

	public bool lineOn = true;

	private bool muzzleCollided;
}
