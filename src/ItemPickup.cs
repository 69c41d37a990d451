/*
 * Gives an object slots for holding Items and keeps the list of held items. Server-only Master_
 * methods send an RPC carrying the item's network id, and on each peer the RPC resolves the id and
 * runs Pickup or Drop. Pickup sets the item's holder fields, subscribes to its destruction and
 * death, and attaches it to the first slot that fits. Drop undoes all of that and detaches the
 * slot. FixedUpdate binds held items to bones of the loaded model and keeps non-simulated items at
 * their slot offsets. Network create data carries one item id per slot, in slot order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PlayFab.ClientModels;
using UnityEngine;

[Serializable]
public class ItemEvent : UnityEngine.Events.UnityEvent< Item > { }

[DisallowMultipleComponent]
public class ItemPickup : MonoBehaviour
{
    // this vars are used to notify which item was picked/dropped
    // because we cannot pass item itself as an argument due to event interface
    [NonSerialized]
    public ItemEvent ItemPicked = new ItemEvent();

    [NonSerialized]
    public ItemEvent ItemDropped = new ItemEvent();

    /// <summary>
    /// Every held item, including any item that got no slot because none fit or it has no offsets;
    /// HasItem and the lookup methods search only this list.
    /// </summary>
    [NonSerialized]
    public List< Item > items = new List< Item >();

    public ItemSlot[] slots = new ItemSlot[1];

    [System.NonSerialized]
    public ItemSlot primarySlot;

    /// <summary>
    /// Must index into slots, or Awake throws IndexOutOfRangeException.
    /// </summary>
    public int primarySlotIndex = 0;

    NetworkObject net;
    StandardObject standard;

    PointsOfInterest poi;

    /// <summary>
    /// Set on application quit so Drop leaves item transforms alone during shutdown.
    /// </summary>
    bool quit;

    void Awake()
    {
        net = GetComponent< NetworkObject >();

        GostekAppearance appearance = GetComponentInChildren< GostekAppearance >();

        if (appearance)
            appearance.OnModelLoaded.AddListener( OnModelLoaded );

        standard = GetComponent<StandardObject>();

        if (standard)
            standard.Died.AddListener( OnDied );

        // Each slot is given this transform as its parent here.
        primarySlot = slots[primarySlotIndex];

        foreach (var slot in slots)
            slot.parent = transform;

        NetworkObject.AssignEvents( this, WriteCreateData, ReadCreateData );
    }
    
    /// <summary>
    /// A newly loaded model has new bones, so clearing attachmentTransformed makes FixedUpdate look
    /// up each held item's bone again on this model.
    /// </summary>
    void OnModelLoaded( GameObject m )
    {
        poi = m.GetComponent<PointsOfInterest>();

        foreach (var slot in slots)
        {
            slot.attachmentTransformed = false;
        }
    }

    void FixedUpdate()
    {
        // Nothing is attached to bones until a model has supplied PointsOfInterest, and a
        // dedicated server skips bone work entirely.
        if ( poi == null )
            return;

        if (Net.IsDedicated)
            return;

        foreach (var slot in slots)
        {
            if (slot.item && slot.attachmentTransformed == false)
            {
                slot.bone = poi.GetTransformByName( slot.boneName );
                slot.TransformOnBone( slot.item );
            }

            // save on collisions
            if (slot.item && slot.item.GetComponent< Rigidbody2D >().simulated == false)
            {
                // Reapplied every physics step. Slot offset (1,0,0) on a holder scaled (-1,1,1)
                // becomes (-1,0,0); item offset (0,0.5,0) on an item scaled (2,2,1) becomes
                // (0,1,0); local position ends at (-1,1,0). Rotation adds the two Euler offsets.
                if (slot.item.transform.parent != null)
                {
                    Vector3 offset = slot.offset;
                    Vector3 itemOffsetPosition = slot.item.GetOffset(slot.slotType).position;

                    offset.Scale( transform.localScale );
                    itemOffsetPosition.Scale( slot.item.transform.localScale );

                    slot.item.transform.localPosition = offset + itemOffsetPosition;
                    slot.item.transform.localRotation = Quaternion.Euler( slot.rotation + slot.item.GetOffset(slot.slotType).rotation );
                }
            }
        }
    }

    /// <summary>
    /// Writes one ushort per slot, INVALID_ID for an empty slot, so the reader needs the same slot
    /// count and order.
    /// </summary>
    public void WriteCreateData(ZionBandwidthOptimizer.BitPacking.BitPacker cd)
	{
        foreach (var slot in slots)
        {
            ushort itemId = slot.item ? slot.item.gameObject.GetComponent< NetworkObject >().Id : NetworkObject.INVALID_ID;

            cd.WriteUShort( itemId );
        }
    }

    public void ReadCreateData(ZionBandwidthOptimizer.BitPacking.BitPacker cd)
	{
        foreach (var slot in slots)
        {
            // The id is read even when no object matches, keeping the stream aligned for the slots
            // that follow.
            var itemId = cd.ReadUShort();
            var itemObj = NetworkObject.GetGameObjectFromId( itemId );
            
            if (itemObj)
            {
                var item = itemObj.GetComponent< Item >();

                if (item)
                {
                    // An item already held elsewhere is left where it is.
                    if (item.IsPicked() == false)
                    {
                        Pickup( item, slot );
                    }
                } 
            } 
        }
    }

    /// <summary>
    /// Server only. Items are found anywhere under this hierarchy; with all false, only the first
    /// one found is dropped.
    /// </summary>
    public void Master_Drop(bool all)
    {
        if (!Net.IsServer)
            return;

        var itemsToDrop = gameObject.GetComponentsInChildren< Item >();

        foreach (var item in itemsToDrop)
        {
            NetworkRPC.Call( this, "RPC_Drop", item.gameObject.GetComponent<NetworkObject>().Id );

            if (all == false)
                break;
        }
    }

    public void Master_Drop(Item item)
    {
        if (!Net.IsServer || item == null)
            return;

        NetworkRPC.Call( this, "RPC_Drop", item.gameObject.GetComponent<NetworkObject>().Id );
    }

    public void Master_Drop(GameObject itemObj)
    {
        if (!Net.IsServer || itemObj == null)
            return;

        NetworkRPC.Call( this, "RPC_Drop", itemObj.GetComponent<NetworkObject>().Id );
    }


    /// <summary>
    /// Server only. The pickup happens only for an unheld Item that fits some slot. With sync false
    /// or no assigned id, the item is picked up locally with no RPC, and the warning is logged in
    /// both cases.
    /// </summary>
    public void Master_Pickup(GameObject itemObj, bool sync = true)
    {
        if (!Net.IsServer || itemObj == null)
            return;

        if (itemObj.GetComponent< NetworkObject >() == null)
        {
            Debug.LogWarning( "Item doesn't have a networkobject" );
            return;
        }

        ushort netId = itemObj.GetComponent<NetworkObject>().Id;

        // if net id corresponds we can check whether object is picked and pick it
        var item = itemObj.GetComponent<Item>();

        if (item && !item.IsPicked() && ItemSlot.GetFirstSlotForItem(this.slots, item, false ) != null )
        {
            if (sync && netId != NetworkObject.INVALID_ID)
            {
                NetworkRPC.Call( this, "RPC_Pickup", netId );
            }
            else
            {
                Debug.LogWarning( "Master_Pickup: NetId not assigned. Editor scene object? viewid = " + netId );
                Pickup( itemObj.GetComponent< Item >() );
            }
        }
    }

    /// <summary>
    /// Runs on each peer; an INVALID_ID that resolves to nothing is skipped without a warning.
    /// </summary>
    [PunRPC]
    void RPC_Pickup( ushort itemId )
    {
        var gameObject = NetworkObject.GetGameObjectFromId( itemId );

        if (gameObject)
        {
            var item = gameObject.GetComponent< Item >();

            if (item)
                Pickup( item );
        }
        else if ( itemId != NetworkObject.INVALID_ID )
            Debug.LogWarning("RPC_Pick: Item not found "+itemId );        
    }

    [PunRPC]
    public void RPC_Drop( ushort itemId )
    {
        var gameObject = NetworkObject.GetGameObjectFromId( itemId );        

        if (gameObject)
        {
            var item = gameObject.GetComponent< Item >();
            Drop( item );
        }
        else
        {
            Debug.LogWarning("RPC_Drop: Item not found "+ itemId );        
        }
    }

    /// <summary>
    /// Order matters: holder and a reset slot index are set before Pick publishes, and specificSlot
    /// is stored before AttachUnattachedToBone reads it. The item needs a StandardObject, whose
    /// Died event is subscribed here.
    /// </summary>
    public void Pickup( Item item, ItemSlot specificSlot = null )
    {   
        if (item == null)
            return;

        item.holder = this;
        item.holderSlotIndex = 0xFF;

        item.Destroyed.AddListener( OnItemDestroyed );

        item.GetComponent< StandardObject >().Died.AddListener( OnItemDied );

        item.origScale = item.transform.localScale;
        item.hasOrigScale = true;;

        items.Add( item );

        item.Pick( this );

        item.specificSlot = specificSlot;

        ItemPicked.Invoke( item );        

        AttachUnattachedToBone( item );
    }

    /// <summary>
    /// Does nothing for an item not in items. With destroyed true, the transform is not touched,
    /// because the object is being torn down.
    /// </summary>
    public void Drop( Item item, bool destroyed = false )
    {
        if (HasItem( item ) == false)
            return;

        item.Drop( this );

        // Reparenting is also skipped during shutdown, level changes, or when Persistent.DESTROYED
        // is set.
        if (!destroyed && item.transform && item.transform.parent && item.transform.root && !Persistent.DESTROYED && !GamesCycle.ChangingLevel && !quit )
        {
            item.transform.parent = null;
            item.transform.localScale = item.origScale;
            item.transform.position = item.transform.root.position;
        }

        item.lastDropTime = Time.time;
        // Taken before holder is cleared; CanBePicked uses it to delay pickup by the same holder.
        item.lastHolder = item.holder;
        
        item.holder = null;
        item.holderSlotIndex = 0xFF;

        item.Destroyed.RemoveListener( OnItemDestroyed );

        item.GetComponent< StandardObject >().Died.RemoveListener( OnItemDied );

        items.Remove( item );

        // Only the first slot found holding the item is detached.
        foreach (var slot in slots)
        {
            if (slot.item == item)
            {
                slot.Detach();
                break;
            }
        }

        item.specificSlot = null;

        ItemDropped.Invoke( item );
    }

    void OnApplicationQuit()
    {
        quit = true;
    }

    /// <summary>
    /// Passes destroyed=true so Drop cleans up bookkeeping without touching the dying object's
    /// transform.
    /// </summary>
    void OnItemDestroyed( Item item )
    {
        Drop( item, true );
    }

    public bool SlotExists( int index )
    {
        return index >= 0 && index < slots.Length;
    }

    public bool HasFreeSlotForItem( Item item )
    {
        foreach (var slot in slots)
        {
            if (slot.CanAttach( item ) == true)
                return true;
        }

        return false;
    }

    /// <summary>
    /// An item without offsets stays held with holderSlotIndex 0xFF. Slots are tried in order: with
    /// no specificSlot, the first one whose CanAttach and Attach succeed wins; otherwise only that
    /// exact slot is tried. With slots [A,B], A full and B fitting, the index becomes 1.
    /// </summary>
    void AttachUnattachedToBone( Item item )
    {
        if (item.offsets.Length == 0)
        {
            Debug.Log( "Item " + item.name + " has no slot offsets assigned" );
            return;
        }

        for (int slotIndex = 0; slotIndex < slots.Length; slotIndex++)
        {
            var slot = slots[slotIndex];

            // we can attach it only if
            // the slot is free & item can be placed & item is not bounded to specific slot    or if item is to be attached into a second slot
            if ((item.specificSlot == null && slot.CanAttach(item)) || (item.specificSlot == slot))
            {
                if (slot.Attach( item ))
                {
                    item.holderSlotIndex = (byte)slotIndex;
                    return;
                }
            }
        }
    }

    // this is called when holder object dies
    // so we can drop the picked up items
    void OnDied( StandardObject died, Player damagePlayer )
    {        
        // Only slots marked dropWhenDead release their items.
        foreach (var slot in slots)
        {
            if (slot.item && slot.dropWhenDead)
                Drop( slot.item );
        }
    }

    // this is called when the pickup itself dies
    // so we can drop the picked up items
    void OnItemDied( StandardObject died, Player damagePlayer )
    {   
        foreach (var slot in slots)
        {
            if (slot.item && slot.item.gameObject == died.gameObject)
            {
                Drop( slot.item );
                break;
            }
        }
    }

    public bool HasItem( Item item )
    {
        // Matches by reference.
        return items.Find( (it) => it == item ) != null;
    }

    public Item GetItemWithTag( string tag )
    {
        // Returns the first match in pickup order, or null.
        return items.Where((i)=>i.gameObject.HasTag(tag)).FirstOrDefault();
    }

    public Item GetItemWithName(string name)
    {
        // Every held item must have a StandardObject for this lookup.
        return items.Where((i)=>i.gameObject.GetComponent<StandardObject>().prefabName== name).FirstOrDefault();
    }

    public Item GetItem<T>() where T : Component
    {
        return items.Where((i)=>i.gameObject.GetComponent<T>() != null ).FirstOrDefault();
    }

    /// <summary>
    /// Returns the first component found in pickup order, or null when none of the items has one.
    /// </summary>
    public T GetItemComponent<T>() where T : Component
    {
        foreach (var item in items)
        {
            T component = item.gameObject.GetComponent<T>();

            if (component != null)
                return component;
        }

        return null;
    }

    public void DestroyAll()
    {
        foreach (var slot in slots)
        {
            if (slot.item)
            {
                // Death is requested first, then the item is dropped from this holder.
                slot.item.GetComponent<StandardObject>().Master_DeathAndDestroy();
                Drop( slot.item );
            }
        }
    }

    /// <summary>
    /// Static; a null bone leaves the item unchanged. A negative x scale is made positive, so
    /// (-2,1,1) becomes (2,1,1) under the bone.
    /// </summary>
    public static void AddItemToBone( Item item, Transform bone )
    {
        if (bone)
        {
            item.transform.parent = bone;
            item.transform.localPosition = Vector3.zero;
            item.transform.localRotation = Quaternion.identity;

            if (item.transform.localScale.x < 0)
            {
                item.transform.localScale = new Vector3( -item.transform.localScale.x, item.transform.localScale.y, item.transform.localScale.z );
            }
        }
    }
}
