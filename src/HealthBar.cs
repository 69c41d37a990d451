/*
 * A sprite health bar placed in world space above its root object. Owners push values through
 * UpdateHealth and reveal it with Show; Update then scales the bars, places them, and hides the
 * sprites showSecs later unless alwaysOn. One bar shows health capped at the default, one shows
 * over-health against the highest value seen, and one holds the health at Show time while its
 * alpha fades each frame.
 */
using UnityEngine;

public class HealthBar : MonoBehaviour 
{
	public Transform backBar;
	public Transform healthBar;
	public Transform oldHealthBar;
	public Transform overHealthBar;
	SpriteRenderer[] sprites;
	SpriteRenderer oldHealthSprite;

	/// <summary>
	/// Local offset and rotation captured in Awake. Update reapplies them in world space, so the
	/// bar keeps a fixed orientation whatever the root's rotation.
	/// </summary>
	Vector3 position;
	Quaternion rotation;

	public float showSecs = 2f;
	public float deathShowSecs = 0.65f;
	public float oldHealthVanishFactor = 0.975f;
	public float horizontalScale = 3.0f;
	public float maxLength = 2.0f;
	float showTime;

	/// <summary>
	/// Highest health seen so far; it only grows and sets the scale of the over-health bar.
	/// </summary>
	float maxHealth = 1;
	[HideInInspector]
	public float health = 1;
	[HideInInspector]
	public float defaultHealth = 1;
	float oldHealth;
	[HideInInspector]
	public bool alwaysOn;

	void Awake()
	{
		position = transform.localPosition;
		rotation = transform.localRotation;
		sprites = GetComponentsInChildren<SpriteRenderer>();
		oldHealthSprite = oldHealthBar.GetComponent<SpriteRenderer>();

		if (Net.IsDedicated)
		{
			gameObject.SetActive(false);
		}
	}

	public void UpdateHealth(float health, float defaultHealth, bool alwaysOn)
	{
		// A NaN health is dropped, keeping the previous values.
		if (float.IsNaN(health)) return;

		this.health = health;
		this.defaultHealth = defaultHealth;
		this.alwaysOn = alwaysOn;
	}

	public void Show(float damage, bool always = false)
	{
		// Zero damage does nothing unless always is set; each accepted call restarts the timer and
		// freezes oldHealth at the current health.
		if (damage == 0 && !always) return;

		showTime = Time.time;
		SetSpritesActive(true);
		oldHealth = health;
		oldHealthSprite.SetAlpha(1);
	}

	void Update() 
	{
		if (Global.NoHUD || HUD.disableHUD || !GameCamera.IsEnabled())
		{
			SetSpritesActive(false);
			return;
		}
		else if (!IsSpritesActive())
		{
			// Visibility is read from the first sprite only, since SetSpritesActive always sets
			// them all together.
			return;
		}

		maxHealth = Mathf.Max(maxHealth, health);
		// Fraction of the default, clamped to 0..1, e.g. 0.4 of 1 gives 0.4 and 1.5 gives 1.
		SetBar(healthBar, Mathf.Min(Mathf.Max(0, health) / defaultHealth, 1));
		// The divisor is the larger of defaultHealth and half of (maxHealth − 2 × default), e.g. a
		// default of 1 with a peak of 6 gives 2, so health 3 fills 1.5.
		SetBar(overHealthBar, Mathf.Max(0, health) / Mathf.Max(defaultHealth, 0.5f * (maxHealth - 2.0f * defaultHealth)));
		SetBar(oldHealthBar, Mathf.Min(Mathf.Max(0, oldHealth) / defaultHealth, 1));

		// Position
		var pos = transform.root.position + position * transform.root.localScale.y;
		if (alwaysOn)
		{
			// Animation like a HUD widget
			pos.y += Mathf.Sin(Time.time * 12.0f) * 0.091f;
		}

		transform.position = pos;
		transform.rotation = rotation;

		if (!alwaysOn && Time.time - showTime > showSecs)
		{
			SetSpritesActive(false);
		}

		// On death, the remaining display time shrinks to deathShowSecs: with 2 and 0.65, showTime
		// moves so the bar hides 0.65 s from now.
		if (health <= 0 && Time.time - showTime < showSecs - deathShowSecs)
		{
			showTime = Time.time - showSecs + deathShowSecs;
		}

		// Fades by a fixed factor per frame, so the speed depends on frame rate; 60 frames at
		// 0.975 leave about 0.22.
		oldHealthSprite.SetAlpha(oldHealthSprite.color.a * oldHealthVanishFactor); 
	}

	void SetBar(Transform bar, float h)
	{
		var s = bar.localScale;
		// Width is root x-scale × fraction × horizontalScale, e.g. 1 × 0.5 × 3 = 1.5.
		s.x = transform.root.localScale.x * h * horizontalScale;
		bar.localScale = s;
	}

	void SetSpritesActive(bool on)
	{
		foreach (var s in sprites)
		{
			s.enabled = on;
		}
	}

	bool IsSpritesActive()
	{
		return sprites[0].enabled;
	}
}
