/*
 * Tracks one pickable object's state: which ItemPickup holds it, which slot it sits in, when it
 * was last dropped and by whom, and how it is offset in each slot type. ItemPickup.Pickup and Drop
 * set the holder fields here and then call Pick or Drop, which announce the change on the global
 * EventAggregator and on the local UnityEvents. For network creation it writes its holder's id and
 * slot index, and the reader uses them to redo the pickup through the holder. OnDestroy raises a
 * flag before invoking Destroyed, so the holder's resulting Drop publishes nothing.
 */
using System;
using System.Collections.Generic;
using DarkRift;
using Newtonsoft.Json;
using UnityEngine;
using ZionBandwidthOptimizer.BitPacking;

[Serializable]
public class ItemPickupEvent : UnityEngine.Events.UnityEvent< ItemPickup > { }

/// <summary>
/// Payload published on EventAggregator for pick and drop, carrying the item and the holder
/// involved.
/// </summary>
public class GlobalItemEvent : BaseGameEvent
{
    public Item Item {get; private set;}
    public ItemPickup Holder {get; private set;}

    public GlobalItemEvent( GameObject sender, Item item, ItemPickup holder) : base( sender )
    {
        Item = item;
        Holder = holder;
    }

    private GlobalItemEvent() { }
}

[DisallowMultipleComponent]
public class Item : MonoBehaviour
{
    [HideInInspector]
    public ItemPickupEvent Picked;

    [HideInInspector]
    public ItemPickupEvent Dropped;

    [HideInInspector]
    public ItemEvent Destroyed;

    /// <summary>
    /// Null whenever the item is not held; IsPicked, IsHolderLocal and GetHeldSlot all depend on
    /// it.
    /// </summary>
    [HideInInspector]
    public ItemPickup holder;       // currently pickedup by entity

    [HideInInspector]
    public ItemSlot specificSlot;   // external caller can state on which slot (transform/position) attach the object

    /// <summary>
    /// Holds Time.time at the last drop; CanBePicked measures the re-pickup interval from it.
    /// </summary>
    [HideInInspector]
    public float lastDropTime;      // when was the item lastly dropped

    [HideInInspector]
    public ItemPickup lastHolder;   // who had the item lastly

    /// <summary>
    /// Captured at pickup and restored on drop, so scaling applied while held does not stick.
    /// </summary>
    [HideInInspector]
    public Vector3 origScale;

    [HideInInspector]
    public bool hasOrigScale;

    /// <summary>
    /// 0xFF means held by no slot, or not held at all; otherwise it indexes holder.slots as set by
    /// ItemPickup.AttachUnattachedToBone.
    /// </summary>
    [HideInInspector]
    public byte holderSlotIndex = 0xFF;

    /// <summary>
    /// Bitwise OR of every offset's type, built in Awake; offsets with flag values 1 and 4 would
    /// give 5.
    /// </summary>
    [HideInInspector]
    public ItemSlotType slotType;

    [Serializable]
    public class Offset
    {
        public ItemSlotType type;

        public Vector3 position;
        public Vector3 rotation;
    }

    public Offset[] offsets;
    /// <summary>
    /// Built from offsets in Awake; GetOffset throws KeyNotFoundException for a type with no entry.
    /// </summary>
    public Dictionary< ItemSlotType, Offset > dictOffsets;

    [HideInInspector]
    public ItemSlotEvent Attached;

    [HideInInspector]
    public ItemSlotEvent Detached;

    bool destroying;

    void Awake()
    {
        Picked = new ItemPickupEvent();
        Dropped = new ItemPickupEvent();

        NetworkObject.AssignEvents( this, WriteCreateData, ReadCreateData );

        dictOffsets = new Dictionary<ItemSlotType, Offset>();

        // A repeated offset type makes Dictionary.Add throw, so each type may appear only once in
        // offsets.
        slotType = 0;
        foreach (Offset offset in offsets) 
        {
            dictOffsets.Add( offset.type, offset );
            slotType |= offset.type;
        }
    }

    void OnDestroy()
    {
        // Set before Destroyed fires, so the holder's OnItemDestroyed → Drop → item.Drop returns
        // early and no drop event is published for a dying item.
        destroying = true;

        if (Destroyed != null)
            Destroyed.Invoke( this );
    }

    /// <summary>
    /// Field order must match ReadCreateData: ushort holder id, then byte slot index.
    /// </summary>
    public void WriteCreateData( BitPacker cd )
    {
        cd.WriteUShort( GetHolderId() );
        cd.WriteByte( holderSlotIndex );
    }

    public void ReadCreateData( BitPacker cd )
    {
        ushort holderId = cd.ReadUShort();
        byte slotIndex = cd.ReadByte();

        // INVALID_ID means no holder was written, so nothing is picked up.
        if (holderId != NetworkObject.INVALID_ID)
        {
            var holderNetObj = NetworkObject.GetNetworkObjectFromId( holderId );

            if (holderNetObj)
            {
                var holder = holderNetObj.GetComponent< ItemPickup >();

                if (holder)
                {
                    if (holder.HasItem(this) == false)
                    {
                        // An unattached item was written with 0xFF, which exceeds any slot count
                        // and ends in the warning; with two slots, index 1 picks into slots[1].
                        if (slotIndex >= 0 && slotIndex < holder.slots.Length)
                        {
                            holder.Pickup( this, holder.slots[ slotIndex ] );
                        }
                        else
                        {
                            Debug.LogWarning( " innapropriate slot index " + slotIndex + "/" + holder.slots.Length + " " + holderNetObj.gameObject.name + " item: " + gameObject.name );
                        }
                    }
                }
                else
                {
                    Debug.LogWarning(" no item pickup in object " + holderNetObj.gameObject.name + " holderid " + holderId + " this " + name );
                }
            }
            else
            {
                Debug.LogWarning("Holder not found for ItemPickup id " + holderId);
            }
        }
    }


    /// <summary>
    /// Called by ItemPickup.Pickup after holder is set, so listeners can already see the new
    /// holder.
    /// </summary>
    public void Pick(ItemPickup holder)
    {
        if (destroying)
            return;

        EventAggregator.Publish( EventAggregator.Events.ItemPicked, new GlobalItemEvent( gameObject, this, holder ) );
        Picked.Invoke( holder );
    }

    public void Drop(ItemPickup holder)
    {
        if (destroying || holder == null)
            return;

        EventAggregator.Publish( EventAggregator.Events.ItemDropped, new GlobalItemEvent( gameObject, this, holder ) );
        Dropped.Invoke( holder );
    }

    public void SetPhysics( bool on )
    {
        Helper.SetPhysics( gameObject, on );

        var colliders = gameObject.GetComponentsInChildren<Collider2D>();

        foreach (var collider in colliders)
        {
            if (collider.gameObject.HasTag("Pickable"))
                collider.enabled = on;
        }
    }

    ushort GetHolderId()
    {
        return holder ? holder.GetComponent< NetworkObject >().Id : NetworkObject.INVALID_ID;
    }

    public bool IsPicked()
    {
        return holder != null;
    }

    public bool IsHolderLocal()
    {
        return holder != null && holder.GetComponent<Controls>().IsLocal();
    }

    public ItemSlot GetHeldSlot()
    {
        return holderSlotIndex != 0xFF ? holder?.slots[ holderSlotIndex ] : null;
    }

    public Offset GetOffset(ItemSlotType type)
    {
        return dictOffsets[type];
    }


    /// <summary>
    /// True when nobody held it before, a different object asks, or the interval has passed;
    /// dropped at 10.0 with interval 1.5, the same picker is refused at 11.0 and allowed at 11.6.
    /// </summary>
    public bool CanBePicked(GameObject picker, float intervalSecs)
    {
        return lastHolder == null || picker != lastHolder.gameObject || Time.time - lastDropTime > intervalSecs;
    }
}
