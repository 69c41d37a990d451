/*
 * Synchronizes a 2D rigidbody's position, velocity, rotation and angular velocity over the
 * network. Each physics step records the local state into a ring buffer. SendPump writes six
 * floats only when the change since the last send, scaled by elapsed time, reaches 0.3 or a
 * collision flagged a sync. ReceivePump reads them back in the same order and applies them through
 * OutState unless the body is inactive, locally controlled or, on clients, already near a recent
 * local state. Update then lerps the position toward the received value.
 */
using UnityEngine;
using ZionBandwidthOptimizer.BitPacking;
using ZionBandwidthOptimizer.Compression;

public class RigidbodyPump : PumpObject {
	struct State {
		public Vector2 pos;
		public Vector2 vel;
		public float rot;
		public float angVel;
	}

	#region Private Variables
    private Rigidbody2D body;
	private State sent, recd, now;
	private bool collidedSync;
	private float lastSendTime, lastRecdTime;
	private Vector2 oldPos, newPos;

	private static readonly uint HistorySize = 50;
	/// <summary>
	/// Ring buffer of the last HistorySize physics-step snapshots, written at historyIndex, which
	/// wraps modulo HistorySize.
	/// </summary>
	private State[] history;
	private uint historyIndex;
	private bool initStates;
	#endregion

	#region Public Variables
	private float interpolateCoefSecs = 0.05f;
	public float recSignificance = 0.015f;
	public Transform debug;
	#endregion

	#region Unity Events
	protected override void Awake() {
		base.Awake();
		body = GetComponentInChildren<Rigidbody2D>();
		history = new State[HistorySize];
		if (debug)
			debug.gameObject.SetActive(false);
	}

	protected override void Start() {
		base.Start();
	}

	void OnCollisionEnter2D(Collision2D col) {
		collidedSync = true;
	}
	void OnCollisionExit2D(Collision2D col) {
		collidedSync = true;
	}

	void FixedUpdate() {
		if (!body.simulated)
			return;
		if (initStates) {
			initStates = false;
			for (int i = 0; i < HistorySize; ++i)
				GetState(ref history[i]);
		}
		GetState(ref history[historyIndex]);
		historyIndex = (historyIndex + 1) % HistorySize;
	}

	void Update() {
		if (interpolateCoefSecs > 0 && !IsMine()) {
			// Fraction of the interpolation window elapsed since the last receipt: 0.025 seconds
			// in with a 0.05 window gives 0.5.
			var pos = (Time.time - lastRecdTime) / interpolateCoefSecs;
			if (pos <= 1) {
				// Both endpoints move with the current velocity so the body keeps moving during
				// the lerp.
				oldPos += body.velocity * Time.deltaTime;
				newPos += body.velocity * Time.deltaTime;
				body.position = Vector2.Lerp(oldPos, newPos, pos);
			}
		}
		if (Global.NetDebug && debug && controls && controls.IsLocalAuthority()) {
			debug.gameObject.SetActive(true);
			debug.transform.position = recd.pos;
			debug.transform.eulerAngles = new Vector3(0, 0, Maths.ClampRotation(recd.rot));
		}
	}
	#endregion

	#region Custom Pump Methods
	public override bool SendPump(BitPacker packer) {
		if (!body.simulated || transform.parent || body.isKinematic)
			return false;
		float stateDiff = 0;
		GetState(ref now);
		if (!relay) {
			stateDiff += StateDifference(now, sent);
			// The curve factor is clamped to 0..1, so right after a send it can damp the
			// difference below the threshold.
			stateDiff *= Mathf.Clamp(Pump.instance.timeUpdateCurve.Evaluate(Time.time - lastSendTime), 0, 1);
			if (collidedSync)
				stateDiff += 0.3f;
			collidedSync = false;
			if (stateDiff < 0.3f)
				return false;
		}
		// Write order must match the read order in ReceivePump.
		packer.WriteFloat(ref now.pos.x, packer.floats["pos"]);
		packer.WriteFloat(ref now.pos.y, packer.floats["pos"]);
		packer.WriteFloat(ref now.vel.x, packer.floats["vel"]);
		packer.WriteFloat(ref now.vel.y, packer.floats["vel"]);
		packer.WriteFloat(ref now.rot, packer.floats["rot"]);
		packer.WriteFloat(ref now.angVel, packer.floats["angvel"]);
		OutState(now);
		sent = now;
		lastSendTime = Time.time;
		return true;
	}

	public override void ReceivePump(BitPacker packer) {
		recd.pos.x = packer.ReadFloat(packer.floats["pos"]);
		recd.pos.y = packer.ReadFloat(packer.floats["pos"]);
		recd.vel.x = packer.ReadFloat(packer.floats["vel"]);
		recd.vel.y = packer.ReadFloat(packer.floats["vel"]);
		recd.rot = packer.ReadFloat(packer.floats["rot"]);
		recd.angVel = packer.ReadFloat(packer.floats["angvel"]);
		if (!body.simulated || transform.parent || Time.timeScale < 1)
			return;
		if (!Net.IsServer) {
			// A received state within recSignificance of any recorded local state is treated as
			// already reached and ignored.
			for (int i = 0; i < HistorySize; ++i)
				if (StateDifference(recd, history[i]) < recSignificance)
					return;
		}
		if (controls && controls.IsLocalAuthority())
			return;
		lastRecdTime = Time.time;
		OutState(recd);
	}

	void GetState(ref State s) {
		s.pos = body.position;
		s.vel = body.velocity;
		s.rot = Maths.ClampRotation(body.rotation);
		s.angVel = body.angularVelocity;
	}

	void OutState(State s) {
		oldPos = body.position;
		// A near-zero newPos snaps the body to the target instead of interpolating from it.
		if (newPos.sqrMagnitude.AlmostEquals(0, 0.001f))
			body.position = s.pos;
		newPos = s.pos;
		if (interpolateCoefSecs <= 0)
			body.position = newPos;
		body.rotation = s.rot;
		body.velocity = s.vel;
		body.angularVelocity = s.angVel;
	}
	
	/// <summary>
	/// Four terms, each between 0 and 1, are averaged. The rotation term wraps: 350 versus 10
	/// degrees gives 180 - |340 - 180| = 20, so 20/180.
	/// </summary>
	float StateDifference(State s1, State s2) {
		return (0 + 
				Mathf.Min((s1.pos - s2.pos).sqrMagnitude / 1, 1) + 
				Mathf.Min((s1.vel - s2.vel).sqrMagnitude / 1, 1) + 
				(180 - Mathf.Abs(Mathf.Abs(s1.rot - s2.rot) - 180)) / 180 + 
				Mathf.Min(Mathf.Abs(s1.angVel - s2.angVel) / 1000, 1)) / 4;
	}

	public void Revert() {
		OutState(recd);
	}
	#endregion
}
