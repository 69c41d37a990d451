/*
 * Connects a character to the weapon in its hand slots. Awake caches sibling components, registers
 * the same attach and detach callbacks on the Hand1 and Hand2 slots, and records the aim origin's
 * rest position. Attaching a weapon makes it `weapon` and forwards its bullet impacts to the bot
 * component; detaching clears it. Each physics step requests reloads over an RPC, fires while
 * Fire1 is held, and lowers the aim origin when crouching. LateUpdate drives the local cursor and
 * its ammo text, while the getters derive aim vectors and angles.
 */
using UnityEngine;
using UnityEngine.Events;

[DisallowMultipleComponent]
public class GostekWeapon : Modifiable {
	[HideInInspector] public Weapon weapon;
	Vector3 initAimOrigin;
	public Transform aimOrigin;

	public float crouchAimModifier = 0.5F;

	Vector2 aimOverridePos;
	bool aimOverride;

	[System.NonSerialized] public Controls controls;
	Rigidbody2D body;
	GostekChange gostekChange;
	GostekGrenade gostekGrenade;
	GostekMovement gostekMovement;
	GostekBot gostekBot;
	ItemPickup itemPickup;
	GostekUse gostekUse;

	ItemSlot hand1slot, hand2slot;

	void Awake () {
		controls = GetComponent<Controls>();
		body = GetComponentInChildren<Rigidbody2D>();
		gostekChange = GetComponent<GostekChange>();
		gostekGrenade = GetComponent<GostekGrenade>();
		gostekBot = GetComponent<GostekBot>();
		itemPickup = GetComponent<ItemPickup>();
		gostekUse = GetComponent<GostekUse>();
		gostekMovement = GetComponent<GostekMovement>();

		// Both hands share the callbacks, so whichever hand last receives a weapon sets `weapon`.
		// This needs ItemPickup and both slot types to exist.
		hand1slot = ItemSlot.GetFirstSlotForType(itemPickup.slots, ItemSlotType.Hand1);
		hand1slot.AssignEvents(AttachedToHand1, DetachedFromHand1);
		hand1slot.canAttachChecker.Add(CanAttachToHand1);

		hand2slot = ItemSlot.GetFirstSlotForType(itemPickup.slots, ItemSlotType.Hand2);
		hand2slot.AssignEvents(AttachedToHand1, DetachedFromHand1);
		hand2slot.canAttachChecker.Add(CanAttachToHand1);

		initAimOrigin = aimOrigin.localPosition;
	}

	void FixedUpdate () {
		// No reloading or firing while the character is changing or throwing a grenade.
		if (weapon && !gostekChange.IsChanging() && !gostekGrenade.IsThrowingGrenade()) {
			if (controls.IsLocalAuthority()) {
				if (!weapon.IsReloading()) {
					// Reload happens on a press while the clip is not full, or whenever the weapon
					// reports it should reload, but never while a UI is open.
					if ((controls && controls.JustPressed(InputCode.Reload) && weapon.ammo < weapon.clipCount) || weapon.ShouldReload()) {
						if(!gostekUse.IsUI())
							LocalReload();
					}
				}
			}

			// Remote copies always reach FireWeapon, whose input checks decide. The local player
			// also waits 0.35 s after the weapon's standard createTime.
			if(!controls.IsLocal() || (!gostekUse.IsUI() && (Time.time - weapon.standard.createTime) > 0.35F))
				FireWeapon(weapon);
		}

		// When crouching, the aim origin drops by capsule height times crouchAimModifier. A height
		// of 2 with modifier 0.5 lowers it by 1 unit; standing restores the rest position.
		aimOrigin.localPosition = initAimOrigin - Vector3.up * gostekMovement.GetInitialCapsuleSize().y * (gostekMovement.v.crouch ? crouchAimModifier : 0);
	}

	void LateUpdate() {
		if (controls && controls.IsLocal() && GameCursor.instance && GameCursor.instance.IsDefaultCursor()) { //sanity
			// The cursor is disabled while reloading, while a slow weapon (interval over 0.25 s)
			// is not ready, or while movement forbids weapon use.
			if((weapon && (weapon.IsReloading() || (weapon.fireIntervalSecs > 0.25F && !weapon.IsReady()))) || !gostekMovement.CanUseWeapon())
				GameCursor.instance.Disable(true);

			if(HUD.instance) {
				if (weapon && GameCursor.instance && GameCursor.instance.IsDefaultCursor() && GameCursor.instance.IsCursorEnabled()) {
					if (weapon.IsReloading()) {
						// Shows reload time left to one decimal in red at size 16, or else the
						// ammo count in white at size 10.
						HUD.instance.SetCursorText(weapon.GetReloadingTimeRemaining().ToString("F1"), new Color(0.9F, 0.1F, 0.1F), 16);
					} else {
						HUD.instance.SetCursorText(weapon.GetAmmoCount().ToString(), Color.white, 10);
					}
				} else {
					HUD.instance.SetCursorText("");
				}
			}
		}
	}

	void FireWeapon(Weapon wep) {
		if (controls.IsPressed(InputCode.Fire1) && aimOrigin && gostekMovement.CanUseWeapon()) {
			weapon.locked = false;
			// Body velocity is passed with the shot, so the weapon can add the shooter's motion.
			wep.Fire(aimOrigin.position, (float)weapon.muzzleVelocity, GetFireAngle(), body.velocity, controls.input.aimWorld);
		} else {
			// Bows do not get ReleasedTrigger when the trigger is not held.
			if(weapon.action != Weapon.ActionType.Bow)
				wep.ReleasedTrigger();
		}
	}

	public void LocalReload() {
		// Reload goes through an RPC so every copy of the character runs weapon.Reload.
		NetworkRPC.Call(this, "RPC_Reload");
	}
	[PunRPC] void RPC_Reload() {
		if (weapon) {
			weapon.Reload();
		}
	}

	/// <summary>
	/// Returns false for objects without a Weapon. With allowPickupIfWeaponInHands it also refuses
	/// during a reload or a change. Empty hands always accept; otherwise the item must be unpicked
	/// and fit a slot after the first two.
	/// </summary>
	public bool CanPickupWeapon(GameObject weaponObj, bool allowPickupIfWeaponInHands) {
		if (weaponObj.GetComponent<Weapon>() == null)
			return false;

		if (allowPickupIfWeaponInHands) {
			if ((weapon && weapon.IsReloading()) || gostekChange.IsChanging())
				return false;
		}

		if (weapon == null) {
			return true;
		} else {
			if (!allowPickupIfWeaponInHands && weapon)
				return false;

			Item item = weaponObj.GetComponent<Item>();

			if (item.IsPicked())
				return false;

			// Skips the first two slots; with 5 slots, indices 2 to 4 are checked.
			ItemSlot[] itemSlots = itemPickup.slots.SubArray(2, itemPickup.slots.Length - 2);
			if (item && ItemSlot.GetFirstSlotForItem(itemSlots, item, false) != null)
				return true;
		}

		return false;
	}

	void AttachedToHand1(ItemSlot slot) {
		if (slot.item.GetComponent<Weapon>()) {
			weapon = slot.item.GetComponent<Weapon>();
			weapon.bulletEvent.AddListener(OnBulletFire);
		}
	}

	void DetachedFromHand1(ItemSlot slot) {
		// Clears only when the detached item is the current weapon, so emptying the other hand
		// keeps `weapon`.
		if (weapon && slot.item.gameObject == weapon.gameObject) {
			weapon.bulletEvent.RemoveListener(OnBulletFire);
			weapon = null;

			if(HUD.instance)
				HUD.instance.SetCursorText("");
		}
	}

	bool CanAttachToHand1(Item wep) {
		return true;
	}

	public bool IsReloading() {
		return weapon && weapon.IsReloading();
	}

	void OnBulletFire(StandardBullet bullet) {
		// Any earlier impact listeners on the bullet are dropped, so only this character's handler
		// receives them.
		bullet.OnImpact.RemoveAllListeners();
		bullet.OnImpact.AddListener(OnBulletImpact);
	}

	void OnBulletImpact(ImpactData impact) {
		gostekBot.hitImpacted.Invoke(impact);
	}

	//*******************

	public Vector3 GetAimOrigin() {
		return aimOrigin.position;
	}

	public void AimOverride(Vector2 aimPos) {
		aimOverride = true;
		aimOverridePos = aimPos;
	}

	public void StopAimOverride() {
		aimOverride = false;
	}

	/// <summary>
	/// An active AimOverride replaces the input aim point until StopAimOverride is called.
	/// </summary>
	public Vector3 GetAimPoint() {
		if (!aimOverride) {
			return controls.input.aimWorld;
		} else {
			return aimOverridePos.AsVector3();
		}
	}

	public Vector3 GetAimVector() {
		Vector3 aimOrig = GetAimOrigin();
		Vector3 aimPoint = GetAimPoint();

		// Depth is dropped, so every angle below is computed in the 2D plane.
		return new Vector3(aimPoint.x - aimOrig.x, aimPoint.y - aimOrig.y, 0);
	}

	public float GetAimAngle() {
		Vector3 diff = GetAimVector();
		
		float angleRads = Mathf.Atan2(diff.y, diff.x);
		
		float angleDegs = Mathf.Rad2Deg * angleRads;
		return angleDegs;
	}

	public float GetNormalizedWorldAimAngle() {
		Vector3 diff = GetAimVector();
		// Rotating by minus the body rotation gives an angle relative to the body. Multiplying x
		// by controls.direction mirrors it for facing left. The +90 makes straight down 0, forward
		// 90 and up 180.
		diff = Quaternion.Euler (0, 0, -body.rotation) * diff;
		
		float angleRads = Mathf.Atan2(diff.y, controls.direction * diff.x); //don't do pi - so diff.x will be negative when aiming to left
		
		float angleDegs = Mathf.Rad2Deg * angleRads;
		return angleDegs + 90;
	}

	public float GetNormalizedAimAngle() {
		Vector3 diff = GetAimVector();
		// Same frame as above but without mirroring, so aiming backwards gives a different value
		// than aiming forwards.
		diff = Quaternion.Euler (0, 0, -body.rotation) * diff;
		
		float angleRads = Mathf.Atan2(diff.y, diff.x); //don't do pi - so diff.x will be negative when aiming to left
		
		float angleDegs = Mathf.Rad2Deg * angleRads;
		return angleDegs + 90;
	}

	public Vector3 GetWeaponMuzzle() {
		if (weapon) {
			Vector3 aimVec = GetAimVector().normalized;
			// The muzzle lies weaponLength along the normalized aim from the origin. Length 1.5
			// aiming right gives origin plus (1.5,0,0).
			return aimOrigin.position + aimVec * weapon.weaponLength;
		} else {
			return aimOrigin.position;
		}
	}

	public Vector3 GetWeaponVector() {
		if (weapon) {
			Vector3 aimOrig = GetAimOrigin();
			Vector3 weaponMuzzle = GetWeaponMuzzle();
			return new Vector3(weaponMuzzle.x - aimOrig.x, weaponMuzzle.y - aimOrig.y, 0);
		} else {
			return Vector3.zero;
		}
	}

	public float GetFireAngle() {
		Vector3 aimVec = GetAimVector();

		// World-space degrees: 0 points right and 90 points up.
		return Mathf.Rad2Deg * Mathf.Atan2(aimVec.y, aimVec.x);
	}

	public Vector3 GetRotatedAimWorld() {
		return GetAimPoint().RotatePointAroundPivot(transform.position, -transform.rotation.eulerAngles);
	}
}
