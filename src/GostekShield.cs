/*
 * Lets a ShieldWeapon in the Hand2 slot block hits. The slot's attach and detach callbacks set and
 * clear the shield. Holding Jets without Fire1 starts shieldTime, and shieldOn follows after
 * toShieldSecs. While shielding, each global hit event whose velocity runs against the aim
 * direction has its collides flag cleared.
 */
using MEC;
using UnityEngine;

[DisallowMultipleComponent]
public class GostekShield : Modifiable {

    /// <summary>
    /// Time Jets must be held before shieldOn becomes true.
    /// </summary>
    public float toShieldSecs = 0.15f;
    /// <summary>
    /// Threshold on the negated dot product of hit velocity and aim; see OnHit.
    /// </summary>
    public float shieldCoeficient = 0.3f;

    float shieldTime;
    ShieldWeapon shield;
    Rigidbody2D shieldBody;
    bool shieldOn;
    ItemSlot hand2slot;
    FixedJoint2D joint;
    GostekChange gostekChange;
    ItemPickup itemPickup;
    Controls controls;
    Rigidbody2D body;
    GostekWeapon gostekWeapon;

    public bool IsShielding() {

        // True from the first step Jets is held, because the start time is stored at once.
        return shieldTime > 0f;

    }

    void Awake() {

        controls = GetComponent<Controls>();
        gostekChange = GetComponent<GostekChange>();
        body = GetComponent<Rigidbody2D>();
        gostekWeapon = GetComponent<GostekWeapon>();
        itemPickup = GetComponent<ItemPickup>();

        if(itemPickup) {

            hand2slot = ItemSlot.GetFirstSlotForType(itemPickup.slots, ItemSlotType.Hand2);
            // Registers the callbacks so shield follows whatever occupies Hand2.
            hand2slot.AssignEvents(AttachedToHand2, DetachedFromHand2);

        }

    }

    void Start() {
        
        EventAggregator.AddListener(EventAggregator.Events.HitEvent, OnHit);

    }

    void OnDestroy() {

        EventAggregator.RemoveListener(EventAggregator.Events.HitEvent, OnHit);

    }

    void FixedUpdate() {
        
        if (shield && !gostekChange.IsChanging()) {

            if (controls.IsPressed(InputCode.Jets) && !controls.IsPressed(InputCode.Fire1)) {

                // A shieldTime of 0 means no hold has started; the first step stores the start
                // time.
                if (shieldTime <= 0f)
                    shieldTime = Time.time;
                else if (Time.time - shieldTime > toShieldSecs)
                    shieldOn = true;

            }
            else {
                shieldOn = false;
                shieldTime = 0f;
            }

        }

    }

    void AttachedToHand2(ItemSlot slot) {

        shield = slot.item.GetComponent<ShieldWeapon>();

        if (shield)
            shieldBody = shield.GetComponent<Rigidbody2D>();

    }

    void DetachedFromHand2(ItemSlot slot) {

        if(shield) {

            shield = null;
            shieldBody = null;
            shieldOn = false;
            shieldTime = 0f;
        
        }

    }

    void OnHit(IGameEvent e) {

        // Guards against a destroyed component still getting the event.
        if (this == null)
            return;

        GlobalHitEvent ghe = e as GlobalHitEvent;

        if (IsShielding() && ghe.Data.collides) {

            // A hit flying at (-1,0) against aim (1,0) gives 1, which is above 0.3 and is blocked;
            // a hit from behind gives -1 and passes.
            float dot = -Vector3.Dot(ghe.Data.velocity.normalized, gostekWeapon.GetAimVector().normalized);
            if(dot > shieldCoeficient) {

                ghe.Data.collides = false;

            }

        }

    }

}
