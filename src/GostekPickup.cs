/*
 * Handles a soldier picking up and dropping items. Trigger contacts with loose items pass through
 * guards and CanPickupItem, and are then either picked up through itemPickup.Master_Pickup or
 * highlighted. The Drop input chooses an item and sends RPC_GostekDrop, which sets dropVel before
 * itemPickup drops it. ItemPickup's picked and dropped events come back to OnPicked and OnDropped,
 * which toggle item physics and, on the server, place and launch the dropped item. A client pickup
 * that must first move the held item to the back slot is stored in toPickupItem and finished by
 * OnChanged.
 */
using System;
using UnityEngine.Events;
using System.Linq;
using UnityEngine;
using Newtonsoft.Json;

[Serializable]
public class PickupEvent : UnityEvent<GameObject> {
    public PickupEvent(){}
}

[DisallowMultipleComponent]
public class GostekPickup : Modifiable
{
    //FIELDS

    //JSON modifiables
    public float pickDelaySeconds = .1f;
    /// <summary>
    /// Speed along the normalized aim direction, added to the soldier's velocity in RPC_GostekDrop:
    /// 15 with aim (1,0) and body velocity (2,3) gives dropVel (17,3).
    /// </summary>
    [JsonProperty("DropVelocity"), CustomRange(0f, 30f, 0f, 100f)]
    public float dropVelocity = 15f;
    [JsonProperty("AllowSecondaryPickup")] public bool allowSecondaryPickup;
    [JsonProperty("AllowPrimaryDrop")] public bool allowPrimaryDrop = true;
    [JsonProperty("AllowSecondaryDrop")] public bool allowSecondaryDrop = true;
    [JsonProperty("AllowPrimaryPickup")] public bool allowPrimaryPickup = true;
    [JsonProperty("Allowed")] public string[] allowed;
    [JsonProperty("UnAllowed")] public string[] unAllowed;
    /// <summary>
    /// Index into itemPickup.slots that Drop tries first when that slot holds an item; -1 turns
    /// this off, so hands and then secondary slots are used.
    /// </summary>
    [JsonProperty("FirstDropSlot")] public int firstDropSlot = -1;
    /// <summary>
    /// When true and no weapon is held, touching a pickable item picks it up without pressing the
    /// Drop key.
    /// </summary>
    [JsonProperty("AutoPickupIfEmpty")] public bool autoPickupIfEmpty;

    private float dropTime;
    private Vector2 dropVel;
    private GameObject lastDropped;
    /// <summary>
    /// Set by any trigger stay with a valid loose item and cleared by any trigger exit; while it is
    /// true FixedUpdate ignores the Drop key, because OnTriggerStay2D uses that key to pick up.
    /// </summary>
    private bool standingOnItem;
    [HideInInspector] public PickupEvent OnCanPickup;
    /// <summary>
    /// Reset to true just before OnCanPickup fires; a listener that sets it false refuses the
    /// pickup.
    /// </summary>
    [NonSerialized] public bool canPickupNow = false;

    /// <summary>
    /// Last item that passed CanPickupItem while touching; cleared only when that same object's
    /// trigger exits.
    /// </summary>
    [NonSerialized] public GameObject stayingOnItem;

    [HideInInspector] Rigidbody2D body;
    [HideInInspector] public ItemPickup itemPickup;
    [HideInInspector] Controls controls;
    [HideInInspector] public GostekHit hit;
    [HideInInspector] public StandardObject standard;
    [HideInInspector] public GostekWeapon gostekWeapon;
    GostekGrab gostekGrab;
    GostekChange gostekChange;
    Team team;

    /// <summary>
    /// Item whose pickup waits for the slot change started in OnTriggerStay2D.
    /// </summary>
    Item toPickupItem;

    bool quit;
    
    /// <summary>
    /// Set on a pickup and cleared in FixedUpdate, so at most one pickup happens between physics
    /// steps.
    /// </summary>
    private bool pickupLocked;

    //STARTUP

    void Awake() {

        body = GetComponent<Rigidbody2D>();
        itemPickup = GetComponent<ItemPickup>();
        controls = GetComponent<Controls>();
        hit = GetComponent<GostekHit>();
        standard = GetComponent<StandardObject>();
        gostekWeapon = GetComponent<GostekWeapon>();
        gostekGrab = GetComponent<GostekGrab>();
        gostekChange = GetComponent<GostekChange>();
        team = GetComponent<Team>();

        // These listeners are removed in OnDestroy.
        itemPickup.ItemPicked.AddListener(OnPicked);
        itemPickup.ItemDropped.AddListener(OnDropped);
        OnCanPickup = new PickupEvent();
        gostekChange.changeEvent.AddListener(OnChanged);

    }

    void Start() {

    }

    void OnDestroy() {

        itemPickup.ItemPicked.RemoveListener(OnPicked);
        itemPickup.ItemDropped.RemoveListener(OnDropped);
        gostekChange.changeEvent.RemoveListener(OnChanged);

    }

    void OnPicked(Item item) {

        item.SetPhysics(false);

        // The pickup sound only plays if gostekWeapon holds no weapon at this moment.
        if (!gostekWeapon.weapon) 
            UberAudio.AudioManager.Instance.Play(Weapon.IsWeapon(item) ? "Weapon:Pickup" : "Item:Pickup", gameObject, true);

    }


    /// <summary>
    /// Runs on ItemPickup's drop event: physics are re-enabled on every peer, but position and
    /// velocity are set only on the server.
    /// </summary>
    private void OnDropped(Item item) {

        Rigidbody2D itemBody = item.GetComponent<Rigidbody2D>();

        if (itemBody) {

            item.SetPhysics(true);

            //SERVER
            if (Net.IsServer) {

                //Not Dead
                if (body && !standard.Dead) {

                    // The item starts at the soldier and leaves with dropVel, e.g.
                    // dropVel (17,3) moves it 17 units right and 3 up per second.
                    Vector3 throwPos = transform.position;

                    itemBody.position = throwPos;
                    itemBody.velocity = dropVel;
                    itemBody.angularVelocity = 0f;

                }
                //Dead
                else if (body && standard.Dead) {
                    // A dead soldier's item keeps the corpse's linear and angular velocity instead
                    // of being thrown.
                    itemBody.velocity = body.velocity;
                    itemBody.angularVelocity = body.angularVelocity;

                }

            }

        }

        // Recorded on every peer so the pickDelaySeconds check can refuse an immediate re-pickup.
        lastDropped = item.gameObject;

        // The throw sound is skipped for dead soldiers, level changes, destruction and application
        // quit.
        if (!standard.Dead && !Persistent.DESTROYED && !GamesCycle.ChangingLevel && !quit)
            UberAudio.AudioManager.Instance.Play("Item:Throw", gameObject, true);

    }

    private void OnChanged(Item newItem, Item oldItem) {

        // Runs on changeEvent; a deferred pickup is checked again and done, then the deferral is
        // cleared whether or not it succeeded.
        if (toPickupItem && CanPickupItem(toPickupItem.gameObject)) {

            itemPickup.Master_Pickup(toPickupItem.gameObject, true);
            
        }

        toPickupItem = null;

    }

    void OnApplicationQuit() {

        quit = true;

    }

    //UPDATE

    void FixedUpdate() {

        if (!standingOnItem && (allowPrimaryDrop || allowSecondaryDrop) && controls.JustPressed(InputCode.Drop))
            Drop(false);

        // Trigger callbacks run after FixedUpdate, so a lock set by a pickup lasts until the next
        // physics step.
        pickupLocked = false;

    }


    //DROP


    public void Drop(bool overrideAllow) {

        // Only the local authority picks the item. The order is firstDropSlot if filled, then hand
        // slot 0 before slot 1 when primary drops are allowed, otherwise the last filled slot
        // other than primarySlot. overrideAllow bypasses both allow flags.
        if (!controls.IsLocalAuthority())
            return;

        // Stays INVALID_ID when nothing qualifies, and then no RPC is sent.
        ushort itemId = NetworkObject.INVALID_ID;

        if(firstDropSlot > -1 && itemPickup.slots[firstDropSlot].item)
            itemId = itemPickup.slots[firstDropSlot].item.gameObject.GetComponent<NetworkObject>().Id;
        else {

            //Drop Hand1 or Hand2
            if ((allowPrimaryDrop || overrideAllow) && (itemPickup.slots[0].item || itemPickup.slots[1].item))
                itemId = itemPickup.slots[0].item ? itemPickup.slots[0].item.gameObject.GetComponent<NetworkObject>().Id : itemPickup.slots[1].item.gameObject.GetComponent<NetworkObject>().Id;

            //Drop Secondaries (Back, Hip, Accessory)
            else if (allowSecondaryDrop || overrideAllow)
                foreach (ItemSlot slot in itemPickup.slots)
                    if (slot != itemPickup.primarySlot && slot.item)
                        itemId = slot.item.gameObject.GetComponent<NetworkObject>().Id;

        }

        if (itemId != NetworkObject.INVALID_ID)
            NetworkRPC.Call(this, "RPC_GostekDrop", itemId, body.velocity);

    }

    [PunRPC]
    public void RPC_GostekDrop(ushort itemId, Vector2 vel) {

        // dropVel is computed before itemPickup.RPC_Drop, so it is ready when OnDropped reads it
        // on the server.
        dropVel = dropVelocity * gostekWeapon.GetAimVector().normalized.AsVector2() + vel;

        if (gostekWeapon.weapon)
            gostekWeapon.weapon.CancelReload();

        itemPickup.RPC_Drop(itemId);

        dropTime = Time.time;

    }


    //PICKUP

    GameObject GetProperGameObject(Collider2D col) {

        if (col == null)
            return null;

        // A trigger collider with a parent stands for its parent object; any other collider stands
        // for its own object.
        return col.isTrigger && col.transform.parent ? col.transform.parent.gameObject : col.gameObject;

    }

    void OnTriggerEnter2D(Collider2D col) {

        // Entering is handled like staying, so a pickup can happen on the first contact step.
        OnTriggerStay2D(col);

    }

    void OnTriggerStay2D(Collider2D col) {

        if (pickupLocked || standard.Dead || gostekGrab.IsGrabbing() || gostekChange.IsChanging()) return;

        if (!allowPrimaryPickup && !allowSecondaryPickup)
            return;

        GameObject colObj = GetProperGameObject(col);

        // Only root-level objects are considered; parented objects are skipped.
        if (colObj.transform.parent != null)
            return;

        Item item = colObj.GetComponent<Item>();
        if (!item || item.IsPicked() || item.GetComponent<StandardObject>().Dead) return;

        float elapsedTimeSinceDrop = Time.time - dropTime;
        // With pickDelaySeconds 0.1 and a drop at time 5.00, touching the same item at 5.08 is
        // ignored, while at 5.11 it is checked.
        if (colObj == lastDropped && elapsedTimeSinceDrop <= pickDelaySeconds)
            return;

        // Set before CanPickupItem, so even a refused item keeps the Drop key from dropping.
        standingOnItem = true;

        if (CanPickupItem(colObj)) {

            stayingOnItem = colObj;

            if ((!gostekWeapon.weapon && autoPickupIfEmpty) || controls.JustPressed(InputCode.Drop)) {

                Item hand1 = itemPickup.primarySlot.item;

                //In this case we'll switch to back slot and then pickup
                if(Net.IsClient && hand1) {

                    // On a client holding something in the primary slot: if it fits a non-hand
                    // slot, the soldier changes to the back slot and OnChanged finishes this
                    // pickup. Otherwise the held item is dropped with overrideAllow and the pickup
                    // continues.
                    if(ItemSlot.GetFirstSlotForItem(GetSlotsWithoutHands(), hand1, false) != null) {

                        int backIndex = ItemSlot.GetFirstSlotIndexForSlotType(itemPickup.slots, ItemSlotType.Back, false);   
                        gostekChange.DoChange(backIndex);
                        toPickupItem = item;
                        return;

                    } else {

                        Drop(true);

                    }

                }

                pickupLocked = true;

                itemPickup.Master_Pickup(colObj, true);

            } else {

                // An item that is not picked up glows for 0.1 and has its TimeOut paused for a
                // tick while touched.
                GlowObject.SetObjectGlow(colObj, .1f);

                TimeOut timeOut = colObj.GetComponent<TimeOut>();
                if (timeOut)
                    timeOut.PauseForATick();

            }

       }

        // Powerups fire on any contact that passed the earlier guards, whether or not
        // CanPickupItem allowed the item.
        if (colObj.HasTag("Powerup")) {
            colObj.GetComponent<Powerup>().Master_DoPowerup(gameObject);
        }

    }

    void OnTriggerExit2D(Collider2D col) {

        // Cleared on every exit, even of an unrelated collider, until the next stay sets it again.
        standingOnItem = false;

        if (stayingOnItem == GetProperGameObject(col))
            stayingOnItem = null;

    }


    //CAN PICKUP

    public bool CanPickupItem(GameObject itemObj) {

        // Checks run in order: the OnCanPickup veto, then the tag lists, then weapon rules, melee
        // rules and normal slot rules; anything unmatched returns false.
        Item item = itemObj.GetComponent<Item>();

        canPickupNow = true;
        OnCanPickup.Invoke(itemObj);

        //Something inhibits pickup
        if (!canPickupNow)
            return false;

        // A null or empty allowed or unAllowed list disables that check; otherwise the item's
        // StandardObject tag must be in allowed and not in unAllowed.
        StandardObject stdObj = itemObj.GetComponent<StandardObject>();

        //Check for tags
        if (allowed != null && allowed.Length > 0 && !allowed.Contains(stdObj.tag))
            return false;

        if (unAllowed != null && unAllowed.Length > 0 && unAllowed.Contains(stdObj.tag))
            return false;

        // Slots 0 and 1 are treated as the hands, matching GetSlotsWithoutHands.
        ItemSlot[] hands = itemPickup.slots.SubArray(0, 2);

        //Weapons
        Weapon wpn = itemObj.GetComponent<Weapon>();
        if (wpn) {

            ItemSlot hand = ItemSlot.GetFirstSlotForItem(hands, item, true);

            if (hand != null) {

                // A matching hand slot that Fits the weapon accepts it at once; if it does not
                // fit, secondary drops must be allowed to continue.
                if (hand.Fits(wpn.item))
                    return true;
                else if (!allowSecondaryDrop)
                    return false;

            }

            // Without secondary pickup, a weapon with a matching hand slot is refused here; the
            // rest is decided by gostekWeapon.CanPickupWeapon.
            if (!allowSecondaryPickup && ItemSlot.GetFirstSlotForItem(hands, item, true) != null)
                return false;

            return gostekWeapon.CanPickupWeapon(itemObj, allowSecondaryPickup);

        }

        //Melee Weapon (not same as melee melee)
        if (itemObj.GetComponent<MeleeWeapon>()) {

            // Melee weapons are only taken with both hands empty, into a hand slot or, if
            // secondary pickup is allowed, into any other slot.
            if (!hands[0].IsEmpty() || !hands[1].IsEmpty())
                return false;

            if (ItemSlot.GetFirstSlotForItem(hands, item, false) != null)
                return true;

            if (allowSecondaryPickup && item && ItemSlot.GetFirstSlotForItem(GetSlotsWithoutHands(), item, false) != null)
                return true;

        }

        //Normal items
        else if (item && item.slotType != ItemSlotType.None) {

            ItemSlot slot = ItemSlot.GetFirstSlotForItem(itemPickup.slots, item, false);

            // allowSecondaryPickup accepts any first matching slot, while allowPrimaryPickup
            // accepts only a Hand1 slot.
            if (slot != null && ((slot.IsSlotType((int)ItemSlotType.Hand1) && allowPrimaryPickup) || allowSecondaryPickup))
                return true;

        }

        return false;

    }

    ItemSlot[] GetSlotsWithoutHands() {

        // Returns every slot from index 2 onward.
        return itemPickup.slots.SubArray(2, itemPickup.slots.Length - 2);

    }


}
