/*
 * Handles drawing and releasing a bow held in either hand slot. Holding Fire1 moves the weapon's
 * triggerTime up and down in alternating phases, so strength rises to full, falls back to zero and
 * rises again until the button is released. On release the shot is fired, and its speed, lifetime
 * or spread is set from that strength according to the bow type. For a normal bow, a display arrow
 * is taken from the pool and placed on the second hand's bone while loaded, removed on release,
 * and put back after half the reload time. Hand slot attach and detach events bind and unbind the
 * weapon, and the local player's cursor and crosshair follow the draw.
 */
using CodeStage.AntiCheat.ObscuredTypes;
using DarkRift;
using MEC;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using UberAudio;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

public class GostekBow : Modifiable {
    private Weapon weapon;

    private GameObject loadArrow;
    private ItemSlot hand1slot;
    private ItemSlot hand2slot;
    private List<StandardBullet> ropeArrows = new();
    private AudioEmitter drawSound;

    /// <summary>
    /// Zero means idle, odd values mean strength is rising, and even values above zero mean it is
    /// falling; while the button is held, the phase advances each time strength reaches 1 or 0.
    /// </summary>
    private int phase;

    private GostekWeapon gostekWeapon;
    private Controls controls;
    private ItemPickup itemPickup;
    private Rigidbody2D body;
    private StandardObject standard;
    private GostekUse gostekUse;
    private GostekChange gostekChange;
    private GostekGrab gostekGrab;
    private GostekMovement movement;
    private Team team;
    private ConstructManager construct;

    void Awake() {
        controls = this.GetComponent<Controls>();
        gostekWeapon = this.GetComponent<GostekWeapon>();
        itemPickup = this.GetComponent<ItemPickup>();
        body = this.GetComponent<Rigidbody2D>();
        standard = this.GetComponent<StandardObject>();
        gostekUse = this.GetComponent<GostekUse>();
        gostekChange = this.GetComponent<GostekChange>();
        gostekGrab = this.GetComponent<GostekGrab>();
        movement = this.GetComponent<GostekMovement>();
        team = this.GetComponent<Team>();
        hand1slot = ItemSlot.GetFirstSlotForType(itemPickup.slots, ItemSlotType.Hand1);
        hand2slot = ItemSlot.GetFirstSlotForType(itemPickup.slots, ItemSlotType.Hand2);
        hand1slot.AssignEvents(AttachedToHand1, DetachedFromHand1);
        hand2slot.AssignEvents(AttachedToHand2, DetachedFromHand2);
    }

    private void Start() {
        construct = ConstructManager.instance;
    }

    private void OnDestroy() {
    }

    //---------------------------------------------------------------------------------
    private void FixedUpdate() {
        if (weapon && weapon.action == Weapon.ActionType.Bow) {
            // Starting bow trigger
            if (phase == 0 && CanFire() && controls.IsPressed(InputCode.Fire1)) {
                phase = 1;

                // The draw sound starts only for a normal bow, and only when no emitter is already
                // held in drawSound.
                if (weapon.bowType == Weapon.BowType.Normal && drawSound == null && !string.IsNullOrEmpty(weapon.bowDrawSound)) {
                    drawSound = AudioManager.Instance.Play(weapon.bowDrawSound, this.gameObject);
                }
            }

            // Strength is read before this step's release and trigger updates, so a release fires
            // with the strength reached on the previous step.
            float strength = GetBowStrength();

            // A shot fires only if a draw was started, and not while changing weapons, while a use
            // action is available, or while grabbing.
            if (phase > 0 && controls.JustReleased(InputCode.Fire1) && !gostekChange.IsChanging() && !gostekUse.CanUse() && !gostekGrab.IsGrabbing() && CanFire()) {
                float velocity = weapon.muzzleVelocity;
                float angle = gostekWeapon.GetFireAngle();

                switch (weapon.bowType) {
                    case Weapon.BowType.Normal:
                        // Speed scales with strength but never drops below bowMinStrength; for
                        // example, muzzleVelocity 40 at strength 0.5 gives 20. Under 0.07 strength
                        // the arrow leaves with zero speed and the mishandle sound plays.
                        velocity = Mathf.Max(weapon.bowMinStrength, weapon.muzzleVelocity * strength);

                        if (strength < 0.07f) {
                            velocity = 0;
                            AudioManager.Instance.Play("Bow:Mishandle", this.gameObject);
                        }
                        break;

                    case Weapon.BowType.Timeout:
                        // Here strength sets the bullet's lifetime in seconds, with the same
                        // floor.
                        weapon.bulletTimeOutSecs = Mathf.Max(weapon.bowMinStrength, strength);
                        break;

                    case Weapon.BowType.Accuracy:
                        // Spread falls as strength rises. Strength 0.5 with a lower floor gives
                        // sprayPercent 0.25 and shifts the angle by 11.25 degrees against
                        // controls.direction; a full draw gives no spread.
                        weapon.sprayPercent = (1 - Mathf.Max(weapon.bowMinStrength, strength)) / 2;
                        angle -= controls.direction * 45 * weapon.sprayPercent;
                        break;
                }

                weapon.ReleaseTrigger(gostekWeapon.aimOrigin.position, velocity, angle, body.velocity, controls.input.aimWorld);
                BowRelease();
            }

            // Any release ends the draw, even one that did not fire.
            if (controls.JustReleased(InputCode.Fire1)) {
                phase = 0;
            }

            if (controls.IsPressed(InputCode.Fire1) && CanFire()) {
                // While the button is held and the weapon is ready, triggerTime climbs in add
                // phases and falls in the others. Once strength hits 1 or 0, the phase advances
                // and the direction flips.
                weapon.triggerTime += IsAddPhase() ? Time.fixedDeltaTime : -Time.fixedDeltaTime;
                if (IsAddPhase() && strength >= 1 || !IsAddPhase() && strength <= 0) {
                    phase++;
                }
            }
            else {
                // Releasing the button or the weapon becoming unready resets the draw to zero.
                weapon.triggerTime = 0;
            }
        }
    }

    //-----------------------------------------------------------------------------
    public bool CanFire() {
        return weapon.IsReady();
    }

    //-----------------------------------------------------------------------------
    void LateUpdate() {
        // This runs only for the local player while drawing a bow. The crosshair tightens as
        // strength grows, since its scale modifier is 1 minus strength.
        if (controls.IsLocal() && weapon && weapon.action == Weapon.ActionType.Bow && controls.IsPressed(InputCode.Fire1) && CanFire()) {
            GameCursor.instance.ChangeCursor((int)GameCursor.Type.BowAim);
            // Cursor aim is shown only while strength is rising.
            if (IsAddPhase()) GameCursor.instance.Aim();
            bl_UCrosshair.Instance.ScaleLerp = 10.0f;
            bl_UCrosshair.Instance.AimScaleModifier = 1-GetBowStrength();
        }
    }

    //-----------------------------------------------------------------------------
    public bool IsAddPhase() {
        // Phase 0 is not an add phase, so an idle bow does not count as drawing.
        return phase % 2 == 1;
    }

    //-----------------------------------------------------------------------------
    public float GetBowStrength() {
        if (weapon) return GetBowStrength(weapon);
        return 0;
    }

    //-----------------------------------------------------------------------------
    public float GetBowFullSecs() {
        if (weapon) return weapon.bowFullSecs;
        return 0;
    }

    //-----------------------------------------------------------------------------
    public static float GetBowStrength(Weapon wep) {
        // Strength is the held time divided by bowFullSecs, capped at 1. Anything above 0.95 snaps
        // to full, so with bowFullSecs 2 a hold of 1.92 s already gives 1.
        float strength = Mathf.Min(wep.bowFullSecs, wep.triggerTime) / wep.bowFullSecs;
        if (strength > 0.95f) strength = 1f;
        return strength;
    }

    //-----------------------------------------------------------------------------
    private void OnBulletFire(StandardBullet bullet) {
        if (weapon) {
            // The flight sound plays only for a normal bow whose arrow leaves faster than 80% of
            // muzzleVelocity.
            if (bullet.GetVelocity().magnitude > 0.8f * weapon.muzzleVelocity && weapon.bowType == Weapon.BowType.Normal) {
                AudioManager.Instance.Play("Arrow:Fly", this.gameObject);
            }
        }
        if (drawSound) {
            drawSound.Stop();
        }
    }

    //-----------------------------------------------------------------------------
    void BowStart() {
        if (weapon == null || weapon.bulletPrefab == null || weapon.bowType != Weapon.BowType.Normal) return;

        // The loaded arrow is a pooled copy of the bullet prefab with its projectile and bullet
        // components turned off, so it sits in the hand only as a visual.
        GameObject obj = this.PoolInstantiate(weapon.bulletPrefab, Vector2.zero, Quaternion.identity);
        if (obj) {
            VerletProjectile vproj = obj.GetComponent<VerletProjectile>();
            StandardBullet bullet = obj.GetComponent<StandardBullet>();
            vproj.enabled = false;
            bullet.enabled = false;

            // It is parented to the second hand's bone with a fixed offset and rotation, so it
            // follows that hand.
            obj.transform.parent = hand2slot.bone;
            obj.transform.localPosition = new Vector3(0, 0, -0.2f);
            obj.transform.localEulerAngles = new Vector3(0, 90, -90);

            loadArrow = obj;
        }

        // The handle sound plays even when the pool returned no object.
        AudioManager.Instance.Play("Bow:Handle", this.gameObject);
    }

    //-----------------------------------------------------------------------------
    void BowRelease() {
        BowEnd();
        // An MEC coroutine brings back the display arrow after half the weapon's reload time.
        Timing.RunCoroutine(BowAgain(weapon.reloadSecs / 2));
        if (drawSound) {
            drawSound.Stop();
        }
    }
    //-----------------------------------------------------------------------------
    void BowEnd() {
        if (loadArrow) {
            this.PoolDestroy(loadArrow);
            loadArrow = null;
        }
    }

    //-----------------------------------------------------------------------------
    System.Collections.Generic.IEnumerator<float> BowAgain(float secs) {
        yield return Timing.WaitForSeconds(secs);
        BowStart();
    }

    //-----------------------------------------------------------------------------
    private void AttachedToHand1(ItemSlot slot) {
        // Both hand slots share one handler, so whichever weapon was attached last to either hand
        // is the one tracked.
        AttachedToHand2(slot);
    }

    //-----------------------------------------------------------------------------
    private void DetachedFromHand1(ItemSlot slot) {
        DetachedFromHand2(slot);
    }

    //-----------------------------------------------------------------------------
    private void AttachedToHand2(ItemSlot slot) {
        weapon = slot.item.GetComponent<Weapon>();
        // Only a bow is hooked to the bullet event; any other weapon is still stored in weapon,
        // but FixedUpdate and LateUpdate ignore it.
        if (weapon && weapon.action == Weapon.ActionType.Bow) {
            BowStart();
            weapon.bulletEvent.AddListener(OnBulletFire);
        }
    }

    //-----------------------------------------------------------------------------
    private void DetachedFromHand2(ItemSlot slot) {
        // The handler is removed before weapon is cleared, while the bow reference is still
        // available; the display arrow is removed in every case.
        if (weapon && weapon.action == Weapon.ActionType.Bow) {
            weapon.bulletEvent.RemoveListener(OnBulletFire);
            weapon = null;
        }
        BowEnd();
    }
}
