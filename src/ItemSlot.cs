/*
 * Describes one attachment point on a character where an item can hang from a named bone, and
 * moves items on and off it. Attach stores the item, rescales it once against the bone root's
 * scale, and places it either on the bone with combined offsets or under the fallback parent. It
 * then fires the slot's and the item's Attached events. Detach fires the matching Detached events
 * before clearing the item. Slot types are bit flags matched with a bitwise AND, so one slot or
 * item can accept several types. Static helpers scan slot arrays in order and return the first
 * match, or -1/null.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;

[Serializable]
public class ItemSlotEvent : UnityEvent<ItemSlot>
{
}

[Serializable]
public class ItemSlot
{
    public ItemSlotType slotType;
    public string boneName;
    [NonSerialized]
    public Transform bone;
    public Vector3 offset;
    public Vector3 rotation;
    public bool dropWhenDead;
    public Item item;

    [NonSerialized]
    public bool attachmentTransformed;
    [NonSerialized]
    public Transform parent;

    [NonSerialized]
    public ItemSlotEvent Attached;
    [NonSerialized]
    public ItemSlotEvent Detached;
    [NonSerialized]
    public List<Func<Item, bool>> canAttachChecker;

    public ItemSlot()
    {
        Attached = new ItemSlotEvent();
        Detached = new ItemSlotEvent();
        canAttachChecker = new List<Func<Item, bool>>();
    }

    public bool Attach(Item it)
    {
        // Null or destroyed items are refused, since Unity's bool conversion treats destroyed
        // objects as false.
        if (!it) return false;

        // Weapon shouldn't be on slot already
        if (item)
        {
            Debug.LogWarning("Attachment still has weapon not detached " + slotType);
            return false;
        }

        item = it;
        
        // The original scale is applied only once because the flag is cleared afterwards. For
        // example, origScale (1,1,1) with a root scale of (2,2,2) gives a local scale of (2,2,2).
        if (bone && item.hasOrigScale)
        {
            item.transform.localScale = Vector3.Scale(item.origScale, bone.transform.root.localScale);
            item.hasOrigScale = false;
        }

        // Bone placement runs only when a bone is set, the item is not yet placed and this is not
        // a dedicated server; otherwise the item is just parented to parent.
        if (bone && !attachmentTransformed && !Net.IsDedicated)
        {
            TransformOnBone(it);
        }
        else
        {
            ItemPickup.AddItemToBone(it, parent);
        }

        Attached.Invoke(this);
        item.Attached.Invoke(this);

        return true;
    }

    public void Detach()
    {
        if (!item)
        {
            return;
        }

        // Resetting this lets the next Attach place an item on the bone again.
        attachmentTransformed = false;
        Detached.Invoke(this);
        item.Detached.Invoke(this);
        item = null;
    }

    public bool Fits(Item it)
    {
        // Any shared bit is enough; for example, slot bits 6 and item bits 4 share bit 4, so the
        // item fits.
        return (slotType & it.slotType) != 0;
    }

    public bool IsEmpty()
    {
        return item == null;
    }

    public void AssignEvents(UnityAction<ItemSlot> attached, UnityAction<ItemSlot> detached)
    {
        Attached.AddListener(attached);
        Detached.AddListener(detached);
    }

    public bool IsSlotType(int bits)
    {
        return ((int)slotType & bits) != 0;
    }

    public void TransformOnBone(Item it)
    {
        ItemPickup.AddItemToBone(it, bone);
        // The slot's offset and the item's per-slot offset are added, and the rotations are summed
        // as Euler degrees before conversion.
        item.transform.localPosition = offset + item.GetOffset(slotType).position;
        item.transform.localRotation = Quaternion.Euler(rotation + item.GetOffset(slotType).rotation);

        attachmentTransformed = true;
    }

    public bool CanAttach(Item it)
    {
        var passChecker = true;
        // Every checker runs even after one fails, because results are combined with &=, and an
        // empty checker list passes.
        foreach (var checker in canAttachChecker)
        {
            passChecker &= checker(it);
        }
        return Fits(it) && IsEmpty() && passChecker;
    }

    public static ItemSlotType GetSlotTypeWithout(ItemSlotType type, int bits)
    {
        // Clears the given bits from type; for example, type 5 without bits 1 gives 4.
        return (ItemSlotType)((int)type & ~bits);
    }

    public static ItemSlot GetFirstSlotForType(ItemSlot[] slots, ItemSlotType type)
    {
        for (var i = 0; i < slots.Length; ++i)
        {
            var slot = slots[i];
            if ((slot.slotType & type) != 0)
            {
                return slot;
            }
        }
        return null;
    }

    public static int GetFirstSlotIndexForItem(ItemSlot[] slots, Item item, bool hasItem)
    {
        for (var i = 0; i < slots.Length; ++i)
        {
            var slot = slots[i];
            if (slot.Fits(item))
            {
                // When hasItem is true this picks occupied slots, and when it is false it picks
                // empty ones.
                if ((hasItem && slot.item) || (!hasItem && !slot.item))
                {
                    return i;
                }
            }
        }
        return -1;
    }

    public static int GetFirstSlotIndexForSlotType(ItemSlot[] slots, ItemSlotType slotType, bool hasItem)
    {
        for (var i = 0; i < slots.Length; ++i)
        {
            var slot = slots[i];
            if ((slotType & slot.slotType) != 0)
            {
                if ((hasItem && slot.item) || (!hasItem && !slot.item))
                {
                    return i;
                }
            }
        }
        return -1;
    }

    public static ItemSlot GetFirstSlotForItem(ItemSlot[] slots, Item item, bool hasItem)
    {
        var index = GetFirstSlotIndexForItem(slots, item, hasItem);
        if (index >= 0)
        {
            return slots[index];
        }
        return null;
    }

    public static ItemSlot GetFirstSlotForSlotType(ItemSlot[] slots, ItemSlotType slotType, bool hasItem)
    {
        var index = GetFirstSlotIndexForSlotType(slots, slotType, hasItem);
        if (index >= 0)
        {
            return slots[index];
        }
        return null;
    }
}
