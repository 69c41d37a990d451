/*
 * Synchronises one object's control input over the network. On the owning side, SendPump writes
 * the synced keys, the aim offset from the object's position, a ping value and a ping check, but
 * only when input or aim changed enough. Other peers read the same fields in the same order in
 * ReceivePump, and LateUpdate turns the stored offset into a world aim point each frame.
 * lastAimUpdate is the time of the last send or receive and is shared by both paths.
 */
using System;
using UnityEngine;
using ZionBandwidthOptimizer.BitPacking;
using ZionBandwidthOptimizer.Compression;
using System.Collections.Generic;
using MEC;

public class ControlsPump : PumpObject
{
	/// <summary>
	/// Sender and receiver both pass this array to the Controls input helpers, so its contents and
	/// order must match on both ends.
	/// </summary>
	public InputCode[] syncKeys = new InputCode[]{InputCode.Jump};
	[NonSerialized]
	public Vector2 targetAimDelta;
	/// <summary>
	/// This is the minimum gap between aim-only sends and also the receiver's blend window. It is
	/// set to zero on the server, so aim applies as soon as it arrives.
	/// </summary>
	private float minUpdateSecs = 0.05f;
	private Controls.InputVars lastInput = new Controls.InputVars();
	private Vector2 lastAimDelta;
	private Vector2 lastAim;
	private float lastAimUpdate;

	protected override void Awake()
	{
		base.Awake();
		if (Net.IsServer) {
			minUpdateSecs = 0.00f;
		}
	}

	void LateUpdate()
	{
		bool networkControlled = !IsMine();
		if (networkControlled) {
			// The target is rebuilt every frame from the current position, so the aim keeps
			// following the object between updates.
			Vector2 target = transform.position.AsVector2() + targetAimDelta;
			if (minUpdateSecs > 0f) {
				if (Time.time - lastAimUpdate < minUpdateSecs * 1.5f) {
					controls.input.aimWorld = (CodeStage.AntiCheat.ObscuredTypes.ObscuredVector2)Vector2.Lerp(lastAim, target, (Time.time - lastAimUpdate) / minUpdateSecs * 1.5f);
				}
			} else {
				controls.input.aimWorld = (CodeStage.AntiCheat.ObscuredTypes.ObscuredVector2)target;
			}
			controls.UpdateLateVars();
		}
	}

	public override bool SendPump(BitPacker packer)
	{
		Vector2 aim = (Vector2)controls.input.aimWorld - transform.position.AsVector2();
		if (!relay) {
			bool keysChanged = !Controls.HasSameSyncKeys(controls, lastInput, syncKeys, 0.01f);
			float timeSinceInput = Mathf.Min(Time.time - lastAimUpdate, 2f);
			// For example, 0.5 s after the last send with the offset moved by 1.5 units, 0.25 ×
			// 2.25 = 0.56 > 0.25, so it sends. With the time capped at 2 s, any move over 0.25
			// units qualifies.
			bool aimChanged = timeSinceInput > minUpdateSecs && timeSinceInput * timeSinceInput * (lastAimDelta - aim).sqrMagnitude > 0.25f;
			bool clickedFire = controls.JustPressed(InputCode.Fire1);
			bool usedJets = controls.JustPressed(InputCode.Jets);
			if (!keysChanged && !aimChanged && !clickedFire && !usedJets) {
				return false;
			}
		}
		Controls.SendNetworkInput(packer, controls, lastInput, syncKeys, 0.01f);
		packer.WriteFloat(ref aim.x, packer.floats["aim"]);
		packer.WriteFloat(ref aim.y, packer.floats["aim"]);
		lastAimDelta = aim;
		packer.WriteInt(controls.player? controls.player.ping : 0, packer.ints["ushort"]);
		WritePingCheck(packer);
		lastAimUpdate = Time.time;
		return true;
	}

	public override void ReceivePump(BitPacker packer)
	{
		// Local controls still read the input fields, through the dummy reader, so the aim and
		// ping fields that follow stay aligned.
		if (controls.IsLocal()) {
			Controls.TakeDummyNetworkInput(packer, syncKeys);
		} else {
			Controls.TakeNetworkInput(packer, controls, syncKeys);
		}
		targetAimDelta.x = packer.ReadFloat(packer.floats["aim"]);
		targetAimDelta.y = packer.ReadFloat(packer.floats["aim"]);
		int ourPing = packer.ReadInt(packer.ints["ushort"]);
		int calcedPing = ReadPingCheck(packer);
		if (controls.player) {
			// A local player's ping comes from the ping check, and anyone else's comes from the
			// value the sender reported.
			controls.player.ping = controls.IsLocal()? calcedPing : ourPing;
		}
		if (!controls.IsLocal() && minUpdateSecs <= 0f) {
			controls.input.aimWorld = (CodeStage.AntiCheat.ObscuredTypes.ObscuredVector2)(transform.position.AsVector2() + targetAimDelta);
		}
		lastAim = (Vector2)controls.input.aimWorld;
		lastAimUpdate = Time.time;
	}

	/// <summary>
	/// Reads the input fields now, waits interpolationBackTime, then keeps the current input as
	/// prevInput and applies the stored axes and keys.
	/// </summary>
	IEnumerator<float> DelayedControls(BitPacker packer)
	{
		Controls.InputVars vars = new Controls.InputVars();
		Controls.StoreNetworkInput(packer, syncKeys, ref vars);
		yield return Timing.WaitForSeconds(SmoothSync.interpolationBackTime);
		controls.prevInput.Clone(controls.input);
		controls.input.h = vars.h;
		controls.input.v = vars.v;
		for (byte i=0; i<syncKeys.Length; i++) {
			controls.input.keys[i] = vars.keys[i];
		}
		controls.UpdateLateVars();
	}
}
