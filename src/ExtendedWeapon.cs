/*
 * Base for weapon components that react to the holder's melee actions. Attaching the item to the
 * first hand slot finds a GostekMelee on the root of the slot bone's hierarchy and subscribes the
 * virtual hooks to its melee start, end and pre-collision events. It also caches that object's
 * Controls. Detaching from that slot unsubscribes the hooks and clears both references. Subclasses
 * override the empty hooks.
 */
using UnityEngine;

public class ExtendedWeapon : Modifiable
{
	protected Item item;
	protected GostekMelee gostekMelee;
	protected Controls controls;
	protected ItemHUD itemHUD;

	/// <summary>
	/// True only while the item sits in the first hand slot.
	/// </summary>
	protected bool usable;

	protected virtual void Awake()
	{
		item = GetComponent<Item>();
		itemHUD = GetComponent<ItemHUD>();

		if(item)
		{
			item.Attached.AddListener(OnAttached);
			item.Detached.AddListener(OnDetached);
		}
	}

	void OnAttached(ItemSlot slot)
	{
		if(slot.slotType == ItemSlotType.Hand1)
		{
			usable = true;

			gostekMelee = slot.bone.transform.root.GetComponent<GostekMelee>();
			if(gostekMelee)
			{
				gostekMelee.startHitEvent.AddListener(OnMeleeStart);
				gostekMelee.startHitEvent2.AddListener(OnMeleeStart2);
				gostekMelee.endHitEvent.AddListener(OnEndHit);
				gostekMelee.MeleePreCollided.AddListener(OnHit);

				controls = gostekMelee.GetComponent<Controls>();
			}
		}
	}

	void OnDetached(ItemSlot slot)
	{
		if(slot.slotType == ItemSlotType.Hand1)
		{
			usable = false;

			// Without removing these listeners, the hooks would keep running on later melee events
			// of the previous holder.
			if(gostekMelee)
			{
				gostekMelee.startHitEvent.RemoveListener(OnMeleeStart);
				gostekMelee.startHitEvent2.RemoveListener(OnMeleeStart2);
				gostekMelee.endHitEvent.RemoveListener(OnEndHit);
				gostekMelee.MeleePreCollided.RemoveListener(OnHit);

				gostekMelee = null;
				controls = null;
			}
		}
	}

	protected virtual void OnMeleeStart() {}

	protected virtual void OnMeleeStart2() {}

	protected virtual void OnEndHit() {}

	protected virtual void OnHit(HitData data) {}
}
