/*
 * Swaps the item held in the hands with an item from another slot, after a delay. A press of
 * Change by the local authority, or a direct DoChange call, picks a target slot and sends it
 * through a network RPC. The RPC records a pending change. Once changeWeaponSecs have passed,
 * FixedUpdate moves the chosen item and the current primary item between slots and raises
 * changeEvent with both. An RPC that arrives during a change completes the pending one first, so
 * two changes never overlap.
 */
using System;
using UnityEngine;
using UnityEngine.Events;
using MEC;
using Rewired;
using Newtonsoft.Json;
using DarkRift;
using DarkRift.Server;
using UberAudio;
using CodeStage.AntiCheat.ObscuredTypes;

[Serializable]
public class GostekChangeEvent : UnityEvent<Item, Item> {}

[DisallowMultipleComponent]
public class GostekChange : Modifiable {
	[JsonProperty("ChangeWeaponSecs")] public float changeWeaponSecs = 0.25f;

	public enum ChangeState {
		None,
		Changing,
	}
	/// <summary>
	/// Holds the pending change: the target slot index, the start time, and the current weapon's
	/// slot type with the hand bits cleared.
	/// </summary>
	public struct Change {
		public ChangeState state;
		public int slotIndex;
		public float time;
		public ItemSlotType type;
	}
	public Change change;
    [NonSerialized] public GostekChangeEvent changeEvent = new GostekChangeEvent();
	
	/// <summary>
	/// Stores the round-robin position used when automatic selection has to cycle through the
	/// slots.
	/// </summary>
	private int changeCycle;
	[JsonProperty("AllowChange")] public bool allowChange;

	private Controls controls;
	private GostekWeapon gostekWeapon;
	private ItemPickup itemPickup;
    private GostekGrenade gostekGrenade;
    private GostekAnimation gostekAnim;

	
	//---------------------------------------------------------------------------------
	void Awake() {
		controls = this.GetComponent<Controls>();
		gostekWeapon = this.GetComponent<GostekWeapon>();
		itemPickup = this.GetComponent<ItemPickup>();
        gostekGrenade = this.GetComponent<GostekGrenade>();
        gostekAnim = this.GetComponent<GostekAnimation>();
	}

	//---------------------------------------------------------------------------------
	private void FixedUpdate() {
		if (allowChange && controls.IsLocalAuthority() && controls.IsPressed(InputCode.Change) && !IsChanging() && !gostekGrenade.IsThrowingGrenade()) {
			DoChange();
		}

		// The change completes on the first physics step at least changeWeaponSecs after it
		// started.
		if (IsChanging() && Time.time - change.time >= changeWeaponSecs) {
			ChangeWeapon();
		}
	}

	//---------------------------------------------------------------------------------
	public void DoChange(int changeIndex = -1) {
        // A negative changeIndex means the slot is chosen automatically; if that choice is -1,
        // nothing is sent.
        int index = changeIndex >= 0 ? changeIndex : GetAutoChangeIndex();
        if (index >= 0) {
            NetworkRPC.Call(this, "RPC_WeaponChange", index);
        }
	}

	//---------------------------------------------------------------------------------
	[PunRPC] private void RPC_WeaponChange(int index) {
		if (IsChanging()) ChangeWeapon();
		StartChange(index);
	}

	//---------------------------------------------------------------------------------
	private void StartChange(int switchToIndex) {
		if (itemPickup.SlotExists(switchToIndex)) {
			ItemSlot slot = itemPickup.slots[switchToIndex];

			ItemSlotType currSlotType = gostekWeapon.weapon ? gostekWeapon.weapon.item.slotType : slot.slotType;
            change.state = ChangeState.Changing;
            change.time = Time.time;
            change.type = ItemSlot.GetSlotTypeWithout(currSlotType, GetHandsBits());
            change.slotIndex = switchToIndex;
            AudioManager.Instance.Play("Weapon:Change", this.gameObject);
			// Scales the change animation to the delay: the default 0.25 s gives speed 1, and 0.5
			// s gives 0.5.
			gostekAnim.anim.SetFloat("ChangeSpeed", 0.25f/changeWeaponSecs);
		}
	}

	//---------------------------------------------------------------------------------
	private void ChangeWeapon() {
		change.state = ChangeState.None;

		if (itemPickup.SlotExists(change.slotIndex)) {
			ItemSlot slot = itemPickup.slots[change.slotIndex];
			Item oldInSlot = slot.item;
			Item primary = itemPickup.primarySlot.item;

			// Both items are detached before either is reattached, so each can move into a slot
			// the other has just freed.
			if (oldInSlot) slot.Detach();
			if (primary && itemPickup.SlotExists(primary.holderSlotIndex)) itemPickup.slots[primary.holderSlotIndex].Detach();

			if (oldInSlot) {
				// The item from the target slot goes to the first slot matching its own slot type;
				// the previous primary goes to the first slot for its type with the hand bits
				// cleared.
				oldInSlot.holderSlotIndex = (byte)ItemSlot.GetFirstSlotIndexForSlotType(itemPickup.slots, oldInSlot.slotType, false);
				if (itemPickup.SlotExists(oldInSlot.holderSlotIndex)) itemPickup.slots[oldInSlot.holderSlotIndex].Attach(oldInSlot);
			}
			if (primary) {
				primary.holderSlotIndex = (byte)ItemSlot.GetFirstSlotIndexForSlotType(itemPickup.slots, ItemSlot.GetSlotTypeWithout(primary.slotType, GetHandsBits()), false);
				if (itemPickup.SlotExists(primary.holderSlotIndex)) itemPickup.slots[primary.holderSlotIndex].Attach(primary);
			}

			// Listeners receive the item taken from the target slot and the previous primary, and
			// either one may be null.
			changeEvent.Invoke(oldInSlot, primary);
		}
	}

	//---------------------------------------------------------------------------------
	public bool IsChanging() {
		return change.state != ChangeState.None;
	}

	//---------------------------------------------------------------------------------
	int GetAutoChangeIndex() {
		// The first check is whether any slot outside the hands holds an item.
		bool hasAnyWeapon = false;
		for (int i = 0; i < itemPickup.slots.Length; ++i) {
			ItemSlot slot = itemPickup.slots[i];

			if (!slot.IsSlotType(GetHandsBits()) && slot.item) {
				hasAnyWeapon = true;
				break;
			}
		}
		if (!hasAnyWeapon) {
			// With nothing stored, the only choice is the slot for the primary item's type, or -1
			// when the primary slot is empty.
			if (itemPickup.primarySlot.IsEmpty() == true) {
				return -1;
			} else {
				return ItemSlot.GetFirstSlotIndexForSlotType(itemPickup.slots, itemPickup.primarySlot.item.slotType, false);
			}
		}

		if (gostekWeapon.weapon) {
			// The storage slot for the current weapon's type is preferred.
			int index = ItemSlot.GetFirstSlotIndexForSlotType(itemPickup.slots, ItemSlot.GetSlotTypeWithout(gostekWeapon.weapon.item.slotType, GetHandsBits()), true);
			if (index >= 0) return index;
		}

		// Otherwise the search cycles on from the slot after the last choice. If the cycle
		// position holds no item or is a hand slot, the position advances and the scan restarts at
		// 0. For example, with four slots, changeCycle at 1, slot 2 empty and an item stored in
		// slot 3, the result is 3. The first check guarantees some stored item exists, so the scan
		// always ends on a valid index.
		changeCycle = (changeCycle+1) % itemPickup.slots.Length;
		for (int i = 0; i < itemPickup.slots.Length; ++i) {
			ItemSlot slot = itemPickup.slots[i];
			if (i == changeCycle) {	
				if (slot.item && !slot.IsSlotType(GetHandsBits())) {
					return changeCycle;
				}
				changeCycle = (changeCycle+1) % itemPickup.slots.Length;
				i = -1;
			}
		}
		return -1;
	}

	//---------------------------------------------------------------------------------
	private int GetHandsBits() {
		return 3;
	}

	//---------------------------------------------------------------------------------
	public bool HasEmptyHands() {
		// True only when the first Hand1 slot and the first Hand2 slot are both empty.
		return (
			ItemSlot.GetFirstSlotForType(itemPickup.slots, ItemSlotType.Hand1).IsEmpty() &&
			ItemSlot.GetFirstSlotForType(itemPickup.slots, ItemSlotType.Hand2).IsEmpty()
		);
	}
}
