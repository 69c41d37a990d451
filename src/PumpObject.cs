/*
 * Packs and unpacks per-object network state ("pumps") for every PumpObject in a hierarchy through
 * a shared bit stream. SendPumps writes a presence bit per child, followed by that child's payload
 * when it is enabled, is owned or flagged for relay, and has something to send. ReceivePumps reads
 * the same bits in the same child order, so both ends need matching hierarchies. On the server,
 * received data is flagged for relay on the next send. Ownership depends on server or client role
 * and on the attached Controls, which can change when an Item is picked up or dropped.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using Random=UnityEngine.Random;
using MEC;
using HeathenEngineering.SteamworksIntegration;
using ZionBandwidthOptimizer.BitPacking;
using ZionBandwidthOptimizer.Compression;
using Stopwatch = System.Diagnostics.Stopwatch;

public class PumpObject : Modifiable
{
	[ReadOnly]
	public bool isMine;
	[ReadOnly]
	public string controlsId;
	[NonSerialized]
	public float timeSinceCreated;
	[NonSerialized]
	public bool relay;
	[NonSerialized]
	public PumpObject[] pumpObjects;
	[NonSerialized]
	public Controls controls;
	[NonSerialized]
	public StandardObject standard;
	[NonSerialized]
	public Item item;
	protected byte state;
	protected byte lastGotState;
	protected Dictionary<byte, float> stateTimes = new Dictionary<byte, float>();

	protected virtual void Awake()
	{
		// The root's own PumpObject is included, and this array's order defines the bit layout on
		// both ends.
		pumpObjects = GetComponentsInChildren<PumpObject>();
		controls = GetComponent<Controls>();
		standard = GetComponent<StandardObject>();
		timeSinceCreated = Time.time;
		item = GetComponent<Item>();
		if (item) {
			item.Picked.AddListener(Pick);
			item.Dropped.AddListener(Drop);
		}
	}

	protected virtual void Start()
	{
	}

	protected virtual void OnDestroy()
	{
		if (stateTimes.Count > 0) {
			Debug.Log("Destroying pump. Left over states "+stateTimes.Count+" "+ gameObject.name);
		}
	}

	public bool IsMine()
	{
		isMine = false;
		if (!net.enabled || IsDead()) {
			return false;
		}
		// The server owns objects with no controls, no player or a bot player; a client owns only
		// locally controlled ones.
		isMine = Net.IsServer && (controls == null || controls.player == null || controls.player.IsBot())
		|| Net.IsClient && controls && controls.IsLocal();
		return isMine;
	}

	public virtual bool SendPump(BitPacker packer)
	{
		return false;
	}

	public virtual void ReceivePump(BitPacker packer)
	{
	}

	public virtual bool SendPumps(BitPacker packer)
	{
		bool somethingSent = false;
		foreach (PumpObject obj in pumpObjects) {
			int saveByte = 0, saveBit = 0;
			// Rewinding here leaves a single false bit for a skipped child instead of partial
			// data.
			packer.SaveWritePos(ref saveByte, ref saveBit);
			packer.WriteBool(true);
			if (!obj.enabled || (!obj.relay && !obj.IsMine()) || !obj.SendPump(packer)) {
				packer.LoadWritePos(saveByte, saveBit);
				packer.WriteBool(false);
			} else {
				somethingSent = true;
			}
			obj.relay = false;
		}
		return somethingSent;
	}

	public virtual bool ReceivePumps(BitPacker packer)
	{
		foreach (PumpObject obj in pumpObjects) {
			if (packer.ReadBool()) {
				if (obj.IsMine()) {
					if (Net.IsServer) {
						Debug.LogWarning("Received non-authorized pump. Dropping... "+ obj.gameObject.name +" id "+obj.net.Id);
						// Returning false stops mid-stream, so later children's bits stay unread.
						return false;
					}
				}
				obj.ReceivePump(packer);
				if (Net.IsServer) {
					obj.relay = true;
				}
			}
		}
		return true;
	}

	public bool IsDead()
	{
		return standard && standard.Dead;
	}

	public virtual void DebugLog()
	{
		Debug.Log("Printing... "+ gameObject.name +":"+ name);
	}

	protected int ReadPingCheck(BitPacker packer)
	{
		lastGotState = packer.ReadByte();
		float timeAtSend;
		if (controls && controls.IsLocal() && stateTimes.TryGetValue(lastGotState, out timeAtSend)) {
			stateTimes.Remove(lastGotState);
			// For example, sent at 10.000s and echoed at 10.085s gives 85 ms.
			return Mathf.RoundToInt((Time.realtimeSinceStartup - timeAtSend) * 1000f);
		}
		return 0;
	}

	protected void WritePingCheck(BitPacker packer)
	{
		if (controls && controls.IsLocal()) {
			state ++;
			// Clearing at 255 empties the table before the counter wraps to 0, so later Adds don't
			// hit duplicate keys.
			if (state == 255) {
				stateTimes.Clear();
			}
			packer.WriteByte(state);
			stateTimes.Add(state, Time.realtimeSinceStartup);
		} else {
			// Non-local ends echo the last received tag so the controlling end can time the round
			// trip.
			packer.WriteByte(lastGotState);
		}
	}

	void Pick(ItemPickup holder)
	{
		if (controls == null) {
			controls = holder.GetComponent<Controls>();
		}
	}

	void Drop(ItemPickup holder)
	{
		if (controls == holder.GetComponent<Controls>()) {
			controls = null;
		}
	}
}
