/*
 * Runs a 2D character's physics in fixed steps. Each FixedUpdate copies the Rigidbody2D state into
 * the Vars snapshot v, then applies climbing, stun, surface-aligned rotation, walking, jumping,
 * drag, gravity, superman diving, jets, crouching and rolling. Forces collect in v.forces and
 * velocity edits go into v.velocity, and both are written back to the body once at the end of the
 * step. OnCollisionEnter2D and OnCollisionStay2D set the contact flags (grounded, onwall, onhead)
 * after physics runs. The next FixedUpdate reads those flags and clears them at its end, so they
 * only describe contacts reported since the previous step. Tunables are JSON-named obscured
 * fields, and prev keeps a copy of v from the end of the previous step.
 */
using System.Collections.Generic;
using System;
using UnityEngine;

using MEC;
using CodeStage.AntiCheat.ObscuredTypes;
using Newtonsoft.Json;
using UberAudio;

[DisallowMultipleComponent]
public class GostekMovement : Modifiable {

	/// <summary>
	/// Explosion also plays the stun audio for the local player. UntilHitGround ends the stun at
	/// the first grounded step after unstunTime. Traumatized plays a hit sound, never keeps jets
	/// on, and turns into UntilHitGround once it lands while the previous step was falling.
	/// </summary>
	public enum StunStyle : byte {
		Explosion,
		UntilHitGround,
		Traumatized
	};

	[Header("Curves")]
	[SerializeField] AnimationCurve velocityCurve;
	[SerializeField] AnimationCurve moveCurve;
	/// <summary>
	/// Evaluated with the seconds elapsed since v.jumpTime, so its time axis is in seconds from the
	/// start of the jump.
	/// </summary>
	[SerializeField] AnimationCurve jumpCurve;
	[SerializeField] AnimationCurve jumpSideCurve;
	/// <summary>
	/// Evaluated at 1 - jetsAmount, so with a capacity of 1 the curve's left end is a full tank and
	/// its right end is an empty one.
	/// </summary>
	[SerializeField] AnimationCurve jetsCurve;

	/// <summary>
	/// Non-null only while the jets loop is playing; JetsOn and JetsOff both check it, so the loop
	/// starts and stops once per burst.
	/// </summary>
	AudioEmitter jetsSound;

	public HealthBar jetsBar;

	/// <summary>
	/// Written only by SetGravityForTime. While Time.time is before timeResumeGravity, FixedUpdate
	/// forces gravityScale to timeGravity instead of its own choice.
	/// </summary>
	float timeGravity;
	float timeResumeGravity;

	[JsonProperty("CollisionLayer")]
	public LayerMask collisionLayer = 0;
	[JsonProperty("JumpAllowed")]
	public ObscuredBool jumpAllowed = true;
	[JsonProperty("CrouchAllowed")]
	public ObscuredBool crouchAllowed = true;
	[JsonProperty("RollAllowed")]
	public ObscuredBool rollAllowed = true;
	[JsonProperty("AirRollAllowed")]
	public ObscuredBool airRollAllowed = true;
	[JsonProperty("ClimbAllowed")]
	public ObscuredBool climbAllowed = true;
	[JsonProperty("SupermanAllowed")]
	public ObscuredBool supermanAllowed = true;
	/// <summary>
	/// When off, FixedUpdate pulls the body toward upright every step, and rotoMovement simply
	/// mirrors grounded.
	/// </summary>
	[JsonProperty("RotoAllowed")]
	public ObscuredBool rotoAllowed = true;
	[JsonProperty("JetsAllowed")]
	public ObscuredBool jetsAllowed = true;
	[JsonProperty("WallRunAllowed")]
	public ObscuredBool wallRunAllowed = true;
	[JsonProperty("StunAllowed")]
	public ObscuredBool stunAllowed = true;

	[JsonProperty("MaxVelocity"), CustomRange(0f, 50f, min: 0f, max: 999f)]
	public ObscuredFloat maxVelocity = 35.0f;
	[JsonProperty("MaxAngularVelocity"), CustomRange(0f, 500f, min: 0f, max: 999f)]
	public ObscuredFloat maxAngularVelocity = 300.0f;
	[JsonProperty("MaxJetsVelocity"), CustomRange(0f, 50f, min: 0f, max: 999f)]
	public ObscuredFloat maxJetsVelocity = 31.0f;



	[Header("Forces")]
	[JsonProperty("MoveForce"), CustomRange(0f, 20f, min: 0f, max: 99f)]
	public ObscuredFloat moveForce = 35.0f;
	[JsonProperty("AirForce"), CustomRange(0f, 20f, min: 0f, max: 99f)]
	public ObscuredFloat airForce = 12.0f;
	[JsonProperty("CrouchForce"), CustomRange(0f, 20f, min: 0f, max: 99f)]
	public ObscuredFloat crouchForce = 18.0f;
	[JsonProperty("RollForce"), CustomRange(0f, 100f, min: 0f, max: 200f)]
	public ObscuredFloat rollForce = 18.0f;
	[JsonProperty("AirRollForce"), CustomRange(0f, 100f, min: 0f, max: 200f)]
	public ObscuredFloat airRollForce = 18.0f;
	[JsonProperty("BackFlipForce"), CustomRange(0f, 100f, min: 0f, max: 200f)]
	public ObscuredFloat backFlipForce = 70f;
	[JsonProperty("JumpUpForce"), CustomRange(0f, 100f, min: 0f, max: 200f)]
	public ObscuredFloat jumpUpForce = 120f;
	[JsonProperty("JumpSideForce"), CustomRange(0f, 100f, min: 0f, max: 200f)]
	public ObscuredFloat jumpSideForce = 100f;



	[Header("Drag coeeficients")]
	[JsonProperty("GroundDrag"), CustomRange(0f, 1f, min:0f, max: 1f)]
	public ObscuredFloat groundDrag = 0.0065f;
	[JsonProperty("CrouchDrag"), CustomRange(0f, 1f, min:0f, max: 1f)]
	public ObscuredFloat crouchDrag = 0.05f;
	[JsonProperty("AirDrag"), CustomRange(0f, 1f, min:0f, max: 1f)]
	public ObscuredFloat airDrag = 0.003f;
	[JsonProperty("StopDrag"), CustomRange(0f, 1f, min:0f, max: 1f)]
	public ObscuredFloat stopDrag = 0.7f;
	[JsonProperty("SupermanDrag"), CustomRange(0f, 1f, min:0f, max: 1f)]
	public ObscuredFloat supermanDrag = 0.003f;
	[JsonProperty("ToStopSecs"), CustomRange(0f, 1f, min:0f, max: 1f)]
	public ObscuredFloat toStopSecs = 0.1f;
	
	[Header("Jump")]
	[JsonProperty("MinJumpIntervalSecs"), CustomRange(0f, 1f, min:0f, max: 3f)]
	public ObscuredFloat minJumpIntervalSecs = 0.1f;
	[JsonProperty("JumpDurationSecs"), CustomRange(0f, 2f, min:0f, max: 3f)]
	public ObscuredFloat jumpDurationSecs = 0.3f;
	[JsonProperty("CrouchJumpFactor"), CustomRange(0f, 2f, min:0f, max: 5f)]
	public ObscuredFloat crouchJumpFactor = 5f;
	[JsonProperty("RollJumpFactor"), CustomRange(0f, 2f, min:0f, max: 5f)]
	public ObscuredFloat rollJumpFactor = 0.5f;
	[JsonProperty("JumpSideAngle"), CustomRange(0f, 90f, min:0f, max: 90f)]
	public ObscuredFloat jumpSideAngle = 25;
	[JsonProperty("WallClimbJumpCoef"), CustomRange(0f, 2f, min:0f, max: 5f)]
	public ObscuredFloat wallClimbJumpCoef = 1f;
	[JsonProperty("WallJumpCoef"), CustomRange(0f, 2f, min:0f, max: 5f)]
	public ObscuredFloat wallJumpCoef = 3f;
	[JsonProperty("RotateJumpBoost"), CustomRange(0f, 100f, min:0f, max: 200f)]
	public ObscuredFloat rotateJumpBoost = 10f;



	[Header("Rotomovement")]
	[JsonProperty("RotoDistance"), CustomRange(0f, 1f, min:0f, max: 5f)]
	public ObscuredFloat rotoDistance = 4f;
	[JsonProperty("AirRotationSpeed"), CustomRange(0f, 20f, min:0f, max: 99f)]
	public ObscuredFloat airRotationSpeed = 1f;
	[JsonProperty("RotoRotationSpeed"), CustomRange(0f, 20f, min:0f, max: 99f)]
	public ObscuredFloat rotoRotationSpeed = 7f;
	[JsonProperty("MovementAngularDrag"), CustomRange(0f, 100f, min:0f, max: 200f)]
	public ObscuredFloat movementAngularDrag = 50f;
	[JsonProperty("MaxRotateAngleDifference"), CustomRange(0f, 90f, min:0f, max: 90f)]
	public ObscuredFloat maxRotateAngleDifference = 65;
	[JsonProperty("MaxRotateAngle"), CustomRange(0f, 90f, min:0f, max: 90f)]
	public ObscuredFloat maxRotateAngle = 60;



	[Header("Wall running")]
	[JsonProperty("WallRunStickForce"), CustomRange(0f, 100f, min:0f, max: 200f)]
	public ObscuredFloat wallRunStickForce = 65f;
	[JsonProperty("WallRunSpeedScale"), CustomRange(0f, 1f, min: 0f, max: 2f)]
	public ObscuredFloat wallRunSpeedScale = 0.5f;
	[JsonProperty("WallRunAngle"), CustomRange(0f, 90f, min: 0f, max: 90f)]
	public ObscuredFloat wallRunAngle = 60;
	


	[Header("Jets")]
	[JsonProperty("JetsDefaultAmount"), CustomRange(0f, 5f, min:0f, max: 100f)]
	public ObscuredFloat jetsDefaultAmount = 1f;
	[JsonProperty("JetsForce"), CustomRange(0f, 100f, min:0f, max: 200f)]
	public ObscuredFloat jetsForce = 200f;
	[JsonProperty("JetsTorque"), CustomRange(0f, 10f, min:0f, max: 100f)]
	public ObscuredFloat jetsTorque = 2f;
	[JsonProperty("JetsMaxAngle"), CustomRange(0f, 90f, min:0f, max: 90f)]
	public ObscuredFloat jetsMaxAngle = 10f;
	[JsonProperty("JetsUsage"), CustomRange(0f, 1f, min:0f, max: 2f)]
	public ObscuredFloat jetsUsage = 0.065f;
	[HideInInspector]
	public ObscuredFloat jetsAmount = 1f;
	[JsonProperty("JetsRechargeMultiply"), CustomRange(0f, 2f, min:0f, max: 10f)]
	public ObscuredFloat jetsRechargeMultiply = 0.2f;
	[JsonProperty("JetsRechargeBufferSecs"), CustomRange(0f, 1f, min:0f, max: 2f)]
	public ObscuredFloat jetsRechargeBufferSecs = 0.45f;
	[JsonProperty("JetsSideAngle"), CustomRange(0f, 90f, min:0f, max: 90f)]
	public ObscuredFloat jetsSideAngle = 45;



	[Header("Superman")]
	[JsonProperty("SupermanChangeSpeed"), CustomRange(0f, 1f, min:0f, max: 1f)]
	public ObscuredFloat supermanChangeSpeed = 0.29f;
	[JsonProperty("SupermanAngularDrag"), CustomRange(0f, 100f, min:0f, max: 200f)]
	public ObscuredFloat supermanAngularDrag = 1f;
	[JsonProperty("SupermanTorque"), CustomRange(0f, 50f, min:0f, max: 100f)]
	public ObscuredFloat supermanTorque = 20f;
	[JsonProperty("SupermanTorqueJetModifier"), CustomRange(0f, 1f, min:0f, max: 5f)]
	public ObscuredFloat supermanTorqueJetModifier = 0.5f;
	[JsonProperty("SupermanJetsAimDirection")]
	public ObscuredBool supermanJetsAimDirection = false;
	[JsonProperty("SupermanTorqueGroundModifier"), CustomRange(0f, 10f, min:0f, max: 50f)]
	public ObscuredFloat supermanTorqueNoJetsModifier = 9f;
	[JsonProperty("SupermanStunSpeed"), CustomRange(0f, 35f, min:0f, max: 999f)]
	public ObscuredFloat supermanStunSpeed = 14f;



	[Header("Crouch & Rolling")]
	[JsonProperty("RollCollisionModifier"), CustomRange(0f, 1f, min:0f, max: 2f)]
	public ObscuredFloat rollCollisionModifier = 0.5f;
	[JsonProperty("RollingTorque"), CustomRange(0f, 10f, min:0f, max: 100f)]
	public ObscuredFloat rollingTorque = 30f;
	[JsonProperty("RollingDrag"), CustomRange(0f, 1f, min:0f, max: 1f)]
	public ObscuredFloat rollingDrag = 1f;
	[JsonProperty("RollingAngularDrag"), CustomRange(0f, 100f, min:0f, max: 200f)]
	public ObscuredFloat rollingAngularDrag = 0.1f;
	[JsonProperty("ClimbForceModifier"), CustomRange(0f, 5f, min:0f, max: 10f)]
	public ObscuredFloat climbForceModifier = 2f;
	[JsonProperty("ClimbVelocityModifier"), CustomRange(0f, 1f, min:0f, max: 2f)]
	public ObscuredFloat climbVelocityModifier = 0.97f;
	[JsonProperty("StunnedAngularDrag"), CustomRange(0f, 1f, min:0f, max: 1f)]
	public ObscuredFloat stunnedAngularDrag = 0.1f;
	[JsonProperty("DefaultStunSecs"), CustomRange(0.5f, 1f, min:0f, max: 4f)]
	public ObscuredFloat defaultStunSecs = 1.5f;
	[JsonProperty("StunnedTimeScale"), CustomRange(0.5f, 1f, min:0f, max: 4f)]
	public ObscuredFloat stunnedTimeScale = 1f;

	[JsonProperty("Mass"), CustomRange(0.01f, 1f, min:0.01f, max: 10f)]
	public ObscuredFloat mass = 0.85f;
	[JsonProperty("Bounciness"), CustomRange(0.0f, 1f, min:0f, max: 4f)]
	public ObscuredFloat bounciness = 0.0f;

	[Space(10)]
	public CapsuleCollider2D hitBox;

	[HideInInspector]
	public bool crouchCollider;

	/// <summary>
	/// The world point whose velocity is sampled into v.legsVelocity.
	/// </summary>
	public Transform groundPoint;

	/// <summary>
	/// Deactivated in Awake. While it is active, SetCapsuleSize copies the hitbox offset and size
	/// onto its transform.
	/// </summary>
	public Transform lagDebug;

	[HideInInspector]
	public Rigidbody2D body;
	[HideInInspector]
	public Collider2D col;
	[HideInInspector]
	public CapsuleCollider2D capsule;
	[HideInInspector]
	public Controls controls;
	[HideInInspector]
	public GostekAnimation gostekAnim;

	GostekWeapon gostekWeapon;
	GostekGrab gostekGrab;
	GostekPlatforms gostekPlatforms;

	Pressure pressure;
	CollisionEffects collisionEffects;
	PlayerEmoticon playerEmoticon;

	/// <summary>
	/// Working state for one step. FixedUpdate rebuilds the physical values from the body, and the
	/// flags persist or are cleared as each block decides.
	/// </summary>
	public Vars v;
	/// <summary>
	/// Because Vars is a struct, the assignment at the end of FixedUpdate stores an independent
	/// copy of v from the previous step.
	/// </summary>
	public Vars prev;

	Vector2 initialCapsuleSize;
	Vector2 initialCapsuleOffset;

	Vector2 initialHitBoxSize;
	Vector2 initialHitBoxOffet;

	/// <summary>
	/// The capsule's initial height divided by 0.564. For a capsule 1.128 tall it is 2, and
	/// SetCapsuleSize subtracts it when placing the standing offset.
	/// </summary>
	float intitialHeight;

	/// <summary>
	/// Caches sibling components and records the starting capsule and hitbox geometry that
	/// SetCapsuleSize lerps from. hitBox and lagDebug are dereferenced here, so both must be
	/// assigned. If the collider is not a capsule, the initial sizes stay zero.
	/// </summary>
	void Awake() {
		body = GetComponentInChildren<Rigidbody2D>();
		col = GetComponentInChildren<Collider2D>();

		capsule = col as CapsuleCollider2D;

		controls = GetComponent<Controls>();
		gostekAnim = GetComponent<GostekAnimation>();
		gostekPlatforms = GetComponent<GostekPlatforms>();
		collisionEffects = GetComponent<CollisionEffects>();
		pressure = GetComponent<Pressure>();
		gostekGrab = GetComponent<GostekGrab>();
		gostekWeapon = GetComponent<GostekWeapon>();
		playerEmoticon = GetComponentInChildren<PlayerEmoticon>();

		v.rotationNormal = Vector2.up;

		if(capsule) {
			initialCapsuleSize = capsule.size;
			initialCapsuleOffset = capsule.offset;

			initialHitBoxSize = hitBox.size;
			initialHitBoxOffet = hitBox.offset;

			intitialHeight = capsule.size.y / 0.564f;
		}

		var appearance = GetComponentInChildren<GostekAppearance>();

		if(appearance) {
			appearance.OnModelLoaded.AddListener(OnModelLoaded);
		}

		lagDebug.gameObject.SetActive(false);

		body.mass = mass;
	}

	/// <summary>
	/// Fills the jets tank and pushes bounciness into the shared physics material once the tunables
	/// are set.
	/// </summary>
	void Start() {
		jetsAmount = jetsDefaultAmount;
		col.sharedMaterial.bounciness = bounciness;
	}

	/// <summary>
	/// Skips JetsOff when there is no main camera or a level change is in progress; otherwise it
	/// makes sure the jets loop sound does not outlive the component.
	/// </summary>
	void OnDisable() {
		if(Camera.main == null || GamesCycle.ChangingLevel) {
			return;
		}

		JetsOff();
	}

	/// <summary>
	/// Gives a ragdoll found under this object the hitbox transform each time a model finishes
	/// loading.
	/// </summary>
	void OnModelLoaded(GameObject m) {
		var ragdoll = gameObject.GetComponentInChildren<Ragdoll3D>();

		if(ragdoll) {
			ragdoll.hitBox = hitBox.transform;
		}
	}

	/// <summary>
	/// Casts one ray from near the capsule toward the surface below or ahead. The first
	/// non-trigger, non-ignored hit sets rotationNormal, rotoDistance and the target rotation. It
	/// then applies torque toward that target, with the gain and error limits adjusted for speed,
	/// direction and cursor position.
	/// </summary>
	void RotoMovement() {
		// The ray origin sits 0.2 local units behind the facing direction, transformed into world
		// space and scaled by localScale.
		Vector2 originPoint = body.position + capsule.offset +
			Vector2.Scale((Vector2)transform.TransformVector(new Vector2(controls.direction * -0.20f, 0)),
			transform.localScale);

		Vector2 direction;
		float rotoDistance = capsule.size.y * (float)this.rotoDistance;
    	// Forcing y to be non-positive keeps the airborne ray pointing level or downward along the
    	// direction of travel.
    	Vector2 txVelocity = new Vector2(v.velNorm.x, -Mathf.Abs(v.velNorm.y));

		if(v.grounded) {
			// On the ground the ray blends straight down the surface with half the velocity
			// direction. With the normal up and velNorm (1,0), that gives (0.5,-1) normalized,
			// about (0.447,-0.894).
			direction = (-v.rotationNormal * 1f + txVelocity * 0.5f).normalized;
		}
		else {
			direction = txVelocity;
		}

		int count = Physics2D.RaycastNonAlloc(originPoint, direction, PhysUtils.colResults, rotoDistance, collisionLayer);
		// Cleared before the loop, so a miss leaves the character marked as not on a roto surface,
		// at distance 0.
		v.rotoMovement = false;
		v.rotoDistance = 0f;

		for(int i=0; i<count; i++) {
			var result = PhysUtils.colResults[i];

			if(!result.collider.isTrigger && !Physics2D.GetIgnoreCollision(col, result.collider))  {
				
				v.rotoMovement = true;
				v.rotationNormal = result.normal;
				v.rotoDistance = (body.position - result.point).magnitude;

				// The target rotation is the normal's signed angle from up. A wall whose normal is
				// (-1,0) gives 90 degrees.
				UpdateUpsideDownMovement(Vector2.SignedAngle(Vector2.up, v.rotationNormal));
				break;
			}
		}

		float rotationSpeed = Mathf.Min(1f + v.velMag * 0.75f, (v.rotoMovement ? (float)rotoRotationSpeed : (float)airRotationSpeed));
		float dif = v.targetRotation - body.rotation;

		// Going opposite way (Fixed)
		if((v.velocity.x < -1.5f && v.rotationNormal.x < -0.05f) || 
			(v.velocity.x > 1.5f && v.rotationNormal.x > 0.05f))
		{
			// When moving faster than 1.5 toward the side the surface normal leans to, the
			// rotation gain is doubled on the ground and cut to 20% in the air.
			if(v.grounded) {
				rotationSpeed *= 2f;
			}
			else {
				rotationSpeed *= 0.2f;
			}
		}

		float maxRotationDif = IsCursorFacingGround() ? maxRotateAngleDifference.GetDecrypted() : 
			maxRotateAngleDifference.GetDecrypted() / 2f;

		// Falls back to upright when the error is too large, when touching the map with no roto
		// hit after the jump window, or when pushing away from a wall without wall running. dif is
		// recomputed afterwards against the new target of 0.
		if(Mathf.Abs(dif) > maxRotationDif || 
			(v.touchingMap && !v.rotoMovement && Time.time - v.jumpTime > jumpDurationSecs) || 
			(v.unPressingWall && !v.wallRun)) 
		{
			BackToZeroAngle(false);
			dif = v.targetRotation - body.rotation;
		}

		dif = Mathf.Clamp(dif, -maxRotateAngleDifference, maxRotateAngleDifference);

		body.angularDrag = movementAngularDrag;
		body.AddTorque(dif*rotationSpeed);
		
		// On a wall with an error above 15 degrees and no jump held, adds an upward assist of
		// min(12, velMag) * 2 * |dif| / 45. At velMag 20 and dif 45 that is 24.
		if(v.wallRun || v.pressingWall) {
			if(!v.jump && Mathf.Abs(dif) > 15) {
				AddForce(new Vector2(0, Mathf.Min(12f, v.velMag) * 2 * Mathf.Abs(dif) / 45));
			}
		}
	}

	/// <summary>
	/// Resets the target to upright and clears the upside-down tracking. With doIt it also applies
	/// an immediate corrective torque at three times airRotationSpeed, clamped by
	/// maxRotateAngleDifference.
	/// </summary>
	void BackToZeroAngle(bool doIt) {
		v.movedUpsideDownDirection = 0;
		v.movedUpsideDown = false;

		v.rotationNormal = Vector2.up;
		v.targetRotation = 0;

		if(doIt) {
			float dif = v.targetRotation - body.rotation;
			dif = Mathf.Clamp(dif, -maxRotateAngleDifference, maxRotateAngleDifference);

			body.angularDrag = movementAngularDrag;
			body.AddTorque(dif*airRotationSpeed*3f);
		}
	}

	/// <summary>
	/// Signed angles wrap at ±180, so this latches the direction in which the target first crossed
	/// ±90. It then unwraps later targets past 180, letting the body keep turning the same way.
	/// Example: a target going from 80 to 100 latches +1, and a later -170 becomes 190.
	/// </summary>
	void UpdateUpsideDownMovement(float targetRot) {
		v.lastTargetRotation = v.targetRotation;
		v.targetRotation = targetRot;

		if(!v.movedUpsideDown) {
			if(v.lastTargetRotation < 90 && v.targetRotation > 90) {
				v.movedUpsideDownDirection = 1;
				v.movedUpsideDown = true;
			}

			if(v.lastTargetRotation > -90 && v.targetRotation < -90) {
				v.movedUpsideDownDirection = -1;
				v.movedUpsideDown = true;
			}
		}

		if(v.targetRotation < 0 && v.movedUpsideDownDirection > 0) {
			v.targetRotation = 360 + v.targetRotation;
		}
		else
		if(v.targetRotation > 0 && v.movedUpsideDownDirection < 0) {
			v.targetRotation = v.targetRotation - 360;
		}
	}

	/// <summary>
	/// Returns -1 only after an upside-down crossing has latched and the target is unwrapped beyond
	/// ±180. The jump code uses it to flip the horizontal sense of the wall-jump test.
	/// </summary>
	float UpsideDownCoef() {
		if(v.movedUpsideDown && 
			(v.targetRotation > 180 ||
			v.targetRotation < -180))
		{
			return -1;
		}

 		return 1;
	}

	void FixedUpdate() {
		// v.velMag takes the value returned by Maths.Normalize for the ref-passed v.velNorm; later
		// code treats the two as speed and direction.
		v.position = body.position;
		v.velNorm = v.velocity = body.velocity;
		v.velMag = Maths.Normalize(ref v.velNorm);
		v.rotation = body.rotation;
		v.angularVelocity = body.angularVelocity;
		v.legsVelocity = body.GetPointVelocity(groundPoint.position);

		// Every AddForce in this step adds into v.forces, which is applied to the body once near
		// the end.
		v.forces = Vector2.zero;
		var oldLayer = gameObject.layer;

		// This object and any ignored platform colliders are moved to PhysUtils.IGNORE_LAYER for
		// the whole step and restored at the end, so nothing in between may return early.
		gameObject.layer = PhysUtils.IGNORE_LAYER;

		// Only the first ignored collider's layer is recorded, and every ignored collider is
		// restored to that one layer.
		LayerMask oldIgnoreLayer = 0;

		if(gostekPlatforms && gostekPlatforms.ignoredColliders.Count > 0 && gostekPlatforms.ignoredColliders[0] && gostekPlatforms.ignoredColliders[0].gameObject) {
			oldIgnoreLayer = gostekPlatforms.ignoredColliders[0].gameObject.layer;

			foreach(Collider2D ignored in gostekPlatforms.ignoredColliders) {
				if(ignored && ignored.gameObject) {
					ignored.gameObject.layer = PhysUtils.IGNORE_LAYER;
				}
			}
		}

		if(!v.stunned) {
			float maxVel = (v.jet ? (float)maxJetsVelocity : (float)maxVelocity);

			if(v.velMag > maxVel) {
				v.velocity = v.velNorm * maxVel;
				v.velMag = maxVel;
			}
		}

		if(v.angularVelocity > (float)maxAngularVelocity) {
			v.angularVelocity = (float)maxAngularVelocity;
		}
		if(v.angularVelocity < -(float)maxAngularVelocity) {
			v.angularVelocity = -(float)maxAngularVelocity;
		}

		v.touchingMap = col.IsTouchingLayers(collisionLayer);
		v.jumpDistance = false;
		// The ground probe runs only when neither grounded nor climbing. It casts along
		// -rotationNormal for three collider heights, and that length stays as the distance on a
		// miss. With a height of 2, the ray is 6 long and a hit closer than 0.5 sets jumpDistance.
		Vector2 colCenter = col.bounds.center;
		if(!v.grounded && !v.climbing) {
			v.distanceToGround = 3 * col.bounds.size.y;
		
			int count = Physics2D.RaycastNonAlloc(colCenter, -v.rotationNormal, PhysUtils.colResults, 
				v.distanceToGround, collisionLayer);

			for(int i=0; i<count; i++) {
				var result = PhysUtils.colResults[i];

				if(!result.collider.isTrigger && !Physics2D.GetIgnoreCollision(col, result.collider))  {
					if(result.collider == null)
						result.distance = Mathf.Infinity;

					v.distanceToGround = result.distance;

					if(v.distanceToGround < col.bounds.size.y * 0.25f) {
						v.jumpDistance = true;
						v.jumpDistanceTime = Time.time;
					}

					break;
				}
			}
		}
		else {
			// When grounded or climbing the ground counts as touching, so jumps are always in
			// range.
			v.distanceToGround = 0;
			v.jumpDistance = true;
			v.jumpDistanceTime = Time.time;
		}

		v.move = controls.IsPressed(InputCode.Move);
		// jump and wallRun are re-derived every step; only blocks later in this method set them.
		v.jump = false;
		v.wallRun = false;

		// Rotations are wrapped by Maths.ClampRotation except while rolling, where rollCumul
		// tracks the turn.
		if(!v.rolling) {
			v.targetRotation = Maths.ClampRotation(v.targetRotation);
			body.rotation = Maths.ClampRotation(body.rotation);
		}

		// Input pointing the same horizontal way as the wall normal is moving away from the wall;
		// input pointing the opposite way is pressing into it. With a wall normal of (1,0), h > 0
		// is unpressing.
		v.unPressingWall = v.onwall && ((v.wallNormal.x > 0 && controls.input.h > 0) || (v.wallNormal.x < 0 && controls.input.h < 0));
		v.pressingWall = v.onwall && ((v.wallNormal.x > 0 && controls.input.h < 0) || (v.wallNormal.x < 0 && controls.input.h > 0));
		v.climbingCount = pressure ? pressure.stickCount : 0;

		// climbTime is refreshed every climbing step, so this stays true during a continuous climb
		// and for 0.18 s after it.
		bool pressingClimb = Time.time - v.climbTime < 0.18f;

		if(climbAllowed && !v.grounded && !v.rolling && !v.superman && !v.stunned && 
			!v.jump && !v.rotoMovement && !v.jet && !gostekGrab.IsManipulating()) 
		{
			// A climb needs a stick contact from Pressure. It continues inside the 0.18 s window,
			// or it starts fresh from vertical input without Move.
			v.climbing = (v.climbingCount > 0 && 
				(pressingClimb || (!v.climbing && !v.move && Mathf.Abs(controls.input.v) > 0.1f)));

			if(v.climbing) {

				v.move = controls.IsPressed(InputCode.Move) || Mathf.Abs(controls.input.v) > 0.1f;

				// The climb force is climbForceModifier * moveForce per input axis. With the
				// defaults and full input that is 70 on each axis, and velocity is damped by
				// climbVelocityModifier each step.
				var force = new Vector2(
					climbForceModifier * moveForce * controls.input.h,
					climbForceModifier * moveForce * controls.input.v
				);

				AddForce(force);

				v.velocity *= climbVelocityModifier;
				v.climbTime = Time.time;
				v.blockAutoJump = true;

				v.nearWall = false;
				v.onwall = false;

				// Climbing clears ground and wall state and keeps the body upright, so the roto,
				// jump and wall logic below treat the character as detached.
				v.wallDistance = v.distanceToGround = 0;
				v.grounded = false;

				BackToZeroAngle(true);
			}
		}
		else {
			v.climbing = false;
		}

		if(v.stunned && stunAllowed) {
			// Only UntilHitGround stuns are ended by this method, and only on a grounded step
			// after unstunTime.
			if(v.stunStyle == StunStyle.Traumatized && v.grounded && prev.velocity.y < 0) {
				v.stunStyle = StunStyle.UntilHitGround;
			}

			if(Time.time - v.unstunTime > 0f) {
				if(v.stunStyle == StunStyle.UntilHitGround && v.grounded) {
					StunOff();
				}
			}

			// Each step of map contact while stunned removes 20% of the linear and angular
			// velocity.
			if(v.touchingMap) {
				v.velocity *= 0.8f;
				v.angularVelocity *= 0.8f;
			}
		}

		if(!v.superman && !v.rolling && !v.climbing && !v.stunned && 
			!gostekGrab.IsManipulating()) 
		{
			if(rotoAllowed) {
				RotoMovement();

				// A wall run needs roto contact, being airborne, tilt beyond wallRunAngle and a
				// wall flagged by contacts.
				v.wallRun = wallRunAllowed && 
					v.rotoMovement && !v.grounded && 
					Mathf.Abs(body.rotation) > wallRunAngle &&
					v.nearWall;

				if(v.wallRun && v.move && !controls.IsPressed(InputCode.Jump)) {
					var wallRunForce = v.rotationNormal * 
						-Mathf.Min((float)wallRunStickForce*0.01f*Mathf.Sqrt(v.velMag), 
							wallRunStickForce);

					AddForce(wallRunForce);
				}

				// Pushes upward by 60 when tilted near wall-run angle on a roto surface with no
				// wall contact and no ground within reach, as long as upward speed is below 4.
				if(v.rotoMovement && !v.nearWall && !v.jumpDistance && v.move && 
					Mathf.Abs(body.rotation) > wallRunAngle*0.95f && v.velocity.y < 4f) 
				{
					AddForce(new Vector2(0f, 1f) * 60f);
				}
			}
			else {
				BackToZeroAngle(true);
				v.rotoMovement = v.grounded;
			}

			// moveTime marks when Move started being held, and it goes back to 0 when Move is
			// released.
			if( v.move && v.moveTime <= 0) {
				v.moveTime = Time.time;
			}

			// The push runs along the surface tangent (the normal rotated by -90) while wall
			// running, otherwise along world right, scaled by input. It uses crouchForce or
			// moveForce when touching the map, airForce otherwise, and wallRunSpeedScale on walls.
			// Touching the map, standing, h = 1 gives (35, 0).
			var nForce = ((v.wallRun ? 
						Vector2Extension.Rotate(v.rotationNormal, -90) : Vector2.right)
					 	* controls.input.h) * 
						(v.touchingMap ? 
							(v.crouch ? crouchForce :
							moveForce) :
						airForce) * 
						(v.wallRun ? wallRunSpeedScale.GetDecrypted() : 1f);
			
			AddForce(nForce);

			if(v.grounded) {
				// Adds a further moveForce / 6 on the ground, about 5.83 with the defaults.
				AddForce(controls.input.h * new Vector2((float)moveForce / 6f, 0));
			}

			if(!v.move) {
				// by default the velocity gets back to zero
				// but we do prefer an hyperbolic stop
				if(v.moveTime > 0) {
					// stopTime is set only on the step Move is released, which starts the
					// toStopSecs wait before stopDrag.
					v.stopTime = Time.time;
				}

				v.moveTime = 0;
			}
		}
		else {
			v.moveTime = 0;
		}

		// Signed speed along the surface tangent. With the normal up the tangent is (-1,0), so
		// velocity (3,0) gives a dot of -1, a sign of +1 and a surfaceVelocity of 3.
		Vector2 slopeDirection = Vector2.Perpendicular(v.rotationNormal);
    	float surfaceSign = -Mathf.Sign(Vector2.Dot(v.velNorm, slopeDirection));
		v.surfaceVelocity = surfaceSign * Vector3.Project(v.velocity, slopeDirection).magnitude;

		if(!v.superman && !v.jet && jumpAllowed && !v.stunned && !gostekGrab.IsManipulating() && !v.climbing) {
			v.wallJumped = false;
			// A jump may be re-armed when any of these holds: a roto surface, ground in reach, a
			// wall run, or pushing off a wall.
			bool jumpDistance = v.rotoMovement || v.jumpDistance || v.wallRun || v.unPressingWall;

			if(v.jumpTime > 0 && jumpDistance && (Time.time - v.jumpTime > minJumpIntervalSecs)) {
				if(Time.time - v.jumpTime > jumpDurationSecs || 
					controls.JustPressed(InputCode.Jump) || controls.JustPressed(InputCode.Move)) 
				{
					v.jumpTime = 0;
					v.edgeJumped = false;
					v.wallClimbJumped = false;
					v.sideJumped = false;
				}
			}

			if(controls.IsPressed(InputCode.Jump)) {
				v.jump = true;

				// dontBounce covers jumping within 0.3 s of crouching, or standing still tilted
				// past maxRotateAngle; such jumps follow the surface normal instead of world up.
				bool dontBounce = (Time.time - v.crouchTime < 0.3f || (!v.move && Mathf.Abs(body.rotation) > maxRotateAngle));
				bool diveJump = v.crouch  && dontBounce && v.grounded;

				Vector2 jumpDir = dontBounce ? v.rotationNormal : Vector2.up;
				Vector2 sugJumpDir = v.onwall ? v.wallNormal : v.rotationNormal;

				float groundCoef = 1;

				// A jump starts only from ground, wall or wall run and only when none is active.
				// It records the launch normal and whether it was a moving (side) jump.
				if(v.grounded || v.nearWall || v.wallRun) {
					if(v.jumpTime <= 0) {
						v.jumpTime = Time.time;
						v.lastJumpNormal = sugJumpDir;

						v.sideJumped = v.move;
					}
				}

				// v.jumpForce is chosen only during the first 0.25 s of a jump and then keeps its
				// last value; a jump made right after climbing gets half.
				if(Time.time - v.jumpTime < 0.25f) {
					v.jumpForce = (v.move ? (float)jumpSideForce : (float)jumpUpForce);

					if(pressingClimb) {
						v.jumpForce *= 0.5f;
					}
				}

				// The wall-jump case is input pointing away from the wall along the normal's x,
				// with the sense flipped by UpsideDownCoef after an upside-down crossing.
				if(UpsideDownCoef() * sugJumpDir.x > 0 && controls.input.h > 0 || 
					(UpsideDownCoef() * sugJumpDir.x < 0 && controls.input.h < 0)) 
				{ // Jumping from walls
					if(v.onwall) {
						v.jumpForce *= wallJumpCoef;
						v.wallJumped = true;
					}
				}

				// Pressing into a wall within jump reach tilts the jump 15 degrees per unit of
				// input and uses plain jumpUpForce.
				if(v.pressingWall && v.jumpDistance) {
					jumpDir = Vector2Extension.Rotate(jumpDir, controls.input.h * 15f);
					v.jumpForce = (float)jumpUpForce * 1f;
				}
				else if(!dontBounce) {
					if(!v.nearWall || v.wallJumped) {
						// For free jumps away from walls, the direction is tilted by h *
						// jumpSideAngle degrees (25 at full input) and its vertical part is
						// divided by 1.2.
						jumpDir = Vector2Extension.Rotate(jumpDir, controls.input.h * (float)-jumpSideAngle);
						jumpDir.y /= 1.2f;
					}
				}

				AnimationCurve jumpCurve = v.move ? jumpSideCurve : this.jumpCurve;

				float crouchJumpFactor = this.crouchJumpFactor;
				float rollJumpFactor = this.rollJumpFactor;

				jumpDir.y *= groundCoef;
				// Seconds since jumpTime, used as the x value of the jump curve.
				float jumpCoef = (Time.time - v.jumpTime);

				Vector2 jumpForce = jumpDir * v.jumpForce * jumpCurve.Evaluate(jumpCoef) *
					(diveJump ? crouchJumpFactor : 1f) *
					(v.rolling ? rollJumpFactor : 1f);

				AddForce(jumpForce);
			}
		}
		else {
			// Any blocked jump state (superman, jets, stun, grab, climb or disallowed) cancels the
			// jump timer and normal.
			v.jumpTime = 0;
			v.lastJumpNormal = Vector2.zero;
		}

		// Drag
		if(!v.superman) {
			if(v.grounded && !v.move && !v.jump && !v.rolling && 
				!v.jet && 
				(Time.time - v.stopTime > toStopSecs))
			{
				// When grounded and idle past toStopSecs, 70% of velocity is removed each step.
				v.velocity *= (1f - stopDrag);
			}
			else {
				bool grounded = v.grounded && !v.jet;

				// Otherwise the per-state drag is applied, plus extra horizontal damping (0.999 on
				// the ground, 0.994 in the air). An idle grounded body also gets a force opposing
				// its x velocity.
				v.velocity *= 1f - (grounded ? 
					(v.crouch && !v.rolling ? crouchDrag : groundDrag) :
					airDrag);

				v.velocity.x *= grounded ? 0.999f : 0.994f;

				if(v.grounded && !v.move) {
					AddForce(new Vector2(-v.velocity.x, 0f));
				}
			}

		}

		if(Time.time - timeResumeGravity < 0f) {
			// A timed override from SetGravityForTime takes priority over the idle and climb rule
			// below.
			body.gravityScale = timeGravity;
		}
		else {
			// If we're climbing, or if we aren't moving and we're on the ground,
			// disable gravity; otherwise, make sure it's enabled.

			body.gravityScale = (v.climbing || (!v.move && v.grounded)) ? 0 : 1.0f;
		}

		// Superman mode
		if(supermanAllowed) {
			float aimAngle = gostekWeapon.GetAimAngle();
			float elapsed = Time.time - v.supermanTime;

			// +1 when the aim point is to the right of the character. inverseAimWayDirection means
			// horizontal input points away from the aim side.
			float sign = gostekWeapon.GetAimPoint().x > transform.position.x ? 1f : -1f;
			bool inverseAimWayDirection = (controls.input.h > 0f && sign < 0) ||
				(controls.input.h < 0f && sign > 0);
			bool oppositeRotation = 
				(controls.input.h < 0 && body.rotation <= 0f) || 
				(controls.input.h > 0 && body.rotation >= 0f);

			// After 0.5 s in superman, holding Jump, or moving while rotated toward the input
			// side, ends the dive.
			bool releaseSupermanSuggestion = elapsed > 0.5f && 
				(controls.IsPressed(InputCode.Jump) || (v.move && oppositeRotation));

			// The dive also ends on a fresh Superman press, on releasing Superman after 0.5 s, or
			// on a Crouch press; a Superman press starts it when not stunned.
			if(!v.stunned && v.superman) {
				if(
					controls.JustPressed(InputCode.Superman) ||
					releaseSupermanSuggestion ||
					((controls.JustReleased(InputCode.Superman) && elapsed > 0.5f) || 
					controls.JustPressed(InputCode.Crouch))
				) {
					SetSuperman(false);
				}
			}
			else
			if(!v.stunned && !v.superman && controls.JustPressed(InputCode.Superman)) {
				SetSuperman(true);
			}

			if(v.superman && !v.stunned) {
				// Superman keeps only part of the air drag (90% of it with jets, 25% without) and
				// adds supermanDrag on the ground.
				v.velocity *= 1f - (airDrag * ( v.jet ? 0.9f : 0.25f ));

				if(v.grounded) {
					v.velocity *= 1f - supermanDrag;
				}

				if(supermanJetsAimDirection) {
					float speedScale = 1f;

					// Any ground, reachable ground or platform re-arms the aim-driven mode so the
					// next dive starts from the side-facing target.
					if(v.grounded || v.jumpDistance || gostekPlatforms.IsOnPlatform()) {
						v.supermanJetted = false;
					}

					// Until jets fire, the target is a fixed side angle (sign > 0 gives 0 after
					// the +90). Torque stops after 0.07 s until jets are used, and once they are,
					// the weapon aim angle drives the target.
					if(!v.supermanJetted) {
						aimAngle = sign > 0 ? -90f : 90f;
						aimAngle += 90; // Facing downwards is 90 degrees now

						speedScale *= supermanChangeSpeed;

						if(inverseAimWayDirection) {
							v.supermanJetInverted = true;
						}

						if(elapsed > 0.07f) {
							// Wait some frames, since the direction have
							// feedback delay due to the jets torque (wait till the body look at correct side)
							speedScale = 0f;
						}

						if(v.jet) {
							v.supermanJetted = true;
						}
					}

					if(!v.jet && elapsed > 0.2f) {
						speedScale *= supermanTorqueNoJetsModifier;
					}

					// Final offset: -90, or +90 when the dive started with input against the aim
					// side. Facing right, that gives -90 or 90.
					aimAngle += v.supermanJetInverted ? 90 : -90;

					// DeltaAngle gives the shortest signed difference, so torque never spins the
					// long way round.
					var aim = Mathf.DeltaAngle(body.rotation, aimAngle);
					body.AddTorque(
						supermanTorque * 
						aim * 
						supermanTorqueJetModifier * speedScale);
				}
				else {
					aimAngle = sign > 0 ? -90f : 90f;
					float aim = Mathf.DeltaAngle(body.rotation, aimAngle);
					
					// Less chaotic feel
					if(elapsed < 0.2f) {
						aim = -Mathf.Sign(sign) * Mathf.Abs(aim);
						body.AddTorque(supermanTorque * aim * 0.1f);
					}
					else {
						body.AddTorque(supermanTorque * -controls.input.h);
					}
				}

				body.angularDrag = v.stunned ? stunnedAngularDrag : supermanAngularDrag;

				float sizeY = capsule.size.y * rotoDistance;
				// This rotationNormal is not a unit vector: its length is 2 * capsule height *
				// rotoDistance along the velocity.
				v.rotationNormal = v.velNorm * sizeY * 2f;
			}
		}
	
		// Jets
		if(jetsAllowed) {
			// The jets switch on and off every step, so running out of fuel or being stunned ends
			// a burst even while the key is held.
			if(JetsPressed() && CanJet()) {
				JetsOn();
			}

			if(!JetsPressed() || !CanJet()) {
				JetsOff();
			}

			jetsBar.UpdateHealth(jetsAmount, jetsDefaultAmount, false);	

			if(v.jet && !v.rolling) {
				body.gravityScale = 1f;
				body.angularDrag = movementAngularDrag;

				Vector2 direction = GetJetsDirection();

				bool sideBoost = v.superman || v.rolling;
				// The forward boost is 1 + (1 + dot(direction, -velNorm)) / (3, or 1 in superman).
				// Jetting against the motion gives 1 + 2/3 ≈ 1.67 (3 in superman), and with the
				// motion gives 1.
				float forwardCoef = 1 + ((v.velMag > 0) ? 
					(1 + Vector2.Dot(direction, -v.velNorm)) / 
					(v.superman ? 1f : 3f) :
					0);

				// Only in superman does thrust follow the jets direction; otherwise it is straight
				// up, scaled by the curve at the fraction of fuel used.
				Vector2 jetForce = (sideBoost ? 
					direction : 
					Vector2.up) * 
					jetsForce * forwardCoef * 
					jetsCurve.Evaluate(1f - jetsAmount);

				if(v.grounded) {
					// On the ground, 2.5 * jetsForce is added upward to lift off.
					jetForce.y += 2.5f * jetsForce;
				}

				AddForce(jetForce);

				// Input steering torque applies only near upright or in superman, and grows with
				// sqrt of the current angular drag.
				if(Mathf.Abs(body.rotation) < (float)jetsMaxAngle ||
					v.superman || v.rolling) 
				{
					body.AddTorque(
						-jetsTorque * 
						controls.input.h *
						Mathf.Sqrt(body.angularDrag)
					);
				}

				float jDecr = jetsUsage.GetDecrypted();
				jetsAmount -= (
					(controls.IsBot() ? 
						jDecr * 0.5f :
						jDecr)
				);

				if((float)jetsAmount < 0) {
					jetsAmount = 0;
				}

				if(controls && controls.IsLocal()) {
					jetsBar.Show(jDecr, true);
				}

				// Ordinary jetting far from the ground pulls the body back upright once it tilts
				// past jetsMaxAngle.
				if(!v.superman && !v.rolling && !v.jumpDistance && Mathf.Abs(body.rotation) > jetsMaxAngle) {
					BackToZeroAngle(true);
				}
			}
			else
			if(!v.leaveJetsOn && !controls.IsPressed(InputCode.Jets)) {
				float charge = (float)jetsUsage * jetsRechargeMultiply;

				if(Time.time - v.jetsOffTime > (float)jetsRechargeBufferSecs) {
					jetsAmount += charge;
				}

				if((float)jetsAmount > (float)jetsDefaultAmount) {
					jetsAmount = jetsDefaultAmount;
				}
				else {
					if(controls && controls.IsLocal()) {
						jetsBar.Show(charge, false);
					}
				}
			}
			else if(controls && controls.IsLocal()) {
				jetsBar.Show(0, true);
			}

		}

		if(crouchAllowed) {
			// Crouch or unCrouch
			if(controls.IsPressed(InputCode.Crouch) || 
				(gostekGrab.IsGrabbing() && !gostekGrab.cursorCarry) ||
				(GameChat.instance && playerEmoticon.IsEmoticon(GameChat.instance.chatEmoticonIndex)))
			{
				if(!v.crouch && !v.jump && !v.superman && 
					!v.rolling && v.grounded && !v.move && !v.climbing && !v.stunned) 
				{
					v.crouchTime = Time.time;
					v.crouch = true;
				}
			}
			else
			if(v.crouch || v.climbing) {
				// Standing back up waits until CanStandUp finds headroom, so the crouch can
				// persist after the key is released.
				if(CanStandUp()) {
					v.crouch = false;
				}
			}
		}

		if(rollAllowed) {
			// Rolling
			if(v.move && !v.superman && !v.climbing && !v.stunned && !v.crouch && 
				!v.rolling && v.canRoll &&
				Time.time - v.rollTime > 0.25f) 
			{
				if(airRollAllowed || v.grounded) {
					// With input opposite to facing, holding Jump and then pressing Jets starts an
					// up roll.
					if((controls.input.h > 0 && controls.direction < 0) || 
						(controls.input.h < 0 && controls.direction > 0))
					{ 
						if(controls.IsPressed(InputCode.Jump) && controls.JustPressed(InputCode.Jets)) {
							SetRoll(true, true);
						}
					}

					if(controls.IsPressed(InputCode.Crouch)) {
						if(v.touchingMap || v.grounded || v.rotoMovement || controls.JustPressed(InputCode.Jets)) {
							SetRoll(true, false);
						}
					}
				}
			}

			if(v.rolling && !v.superman) {
				float limitAngle = 315f;

				// SetRoll with on = true does nothing while already rolling, so this keeps the
				// existing roll parameters.
				SetRoll(true, v.rollUp);

				float elapsed = Time.time - v.rollTime;

				// rollTime was set in this same step by SetRoll, so elapsed is 0 only on the
				// roll's first step and the sound plays once.
				if(elapsed <= 0.001f) {
					AudioManager.Instance.Play("Body:Roll", gameObject, true);
				}

				body.angularDrag = rollingAngularDrag;
				body.AddTorque(-rollingTorque*v.rollDirection);
				AddForce(new Vector2(v.rollDirection * (
					v.grounded ?
					rollForce : airRollForce), 0)
				);

				// Holding Jump between 0 and 0.1333 s into a roll adds an upward backFlipForce,
				// halves the accumulated x force and cuts x velocity by 20%.
				if(controls.IsPressed(InputCode.Jump) && elapsed > 0f && elapsed < 0.1333f) {
					AddForce(new Vector2(0f, backFlipForce));
					v.forces.x *= 0.5f;
					v.velocity.x *= 0.8f;
				}

				// Adds this step's absolute angle change folded into 0..180. From 350 to 10 the
				// raw difference is 340, so |340 - 180| = 160 gives 20. The roll ends after more
				// than 315 degrees in total.
				v.rollCumul += 180 - Mathf.Abs(Mathf.Abs(body.rotation - v.lastRollAngle) - 180f);

				if(Mathf.Abs(v.rollCumul) > limitAngle) {
					SetRoll(false, false);
				}

				v.lastRollAngle = body.rotation;
			}
		}

		// Special states
		if(v.stunned) {
			body.angularDrag = stunnedAngularDrag;
		}

		// Collisor
		SetCapsuleSize();

		v.animateDirection = !v.rolling;

		if(Mathf.Abs(body.rotation - v.lastSignificantRotation) > 1f) {
			v.lastSignificantRotation = body.rotation;
		}

		if(collisionEffects) {
			collisionEffects.scrape = (!v.move && !v.rolling);
		}

		// The accumulated force is queued first, then velocity and angular velocity are
		// overwritten with this step's edited values, so the force acts on top of them in the
		// simulation.
		body.AddForce(v.forces);

		body.velocity = v.velocity;
		body.angularVelocity = v.angularVelocity;

		// Restores the layers changed at the start of the step.
		gameObject.layer = oldLayer;

		if(gostekPlatforms && gostekPlatforms.ignoredColliders.Count > 0) {
			foreach(Collider2D ignored in gostekPlatforms.ignoredColliders) {
				if(ignored && ignored.gameObject) {
					ignored.gameObject.layer = oldIgnoreLayer;
				}
			}
		}

		if(Application.isEditor && Global.Debug) {
			body.mass = mass;
		}

		// Contact flags are cleared so that only collision callbacks before the next step can
		// raise them again; prev then copies the finished state.
		v.grounded = v.onhead = v.onwall = v.nearWall = v.onleftwall = v.onrightwall = false;
		prev = v;

		// When Maths.Random(10000) returns 0, the obscured jets amount gets a new crypto key.
		if(Maths.Random(10000) == 0) {
			jetsAmount.RandomizeCryptoKey();
		}
	}

	/// <summary>
	/// The body's up axis is rotated by the body rotation, then tilted by -h * jetsSideAngle. No
	/// tilt is applied while rolling.
	/// </summary>
	public Vector2 GetJetsDirection() {
		return Vector2Extension.Rotate(
			Maths.RotateVector(Vector2.up, body.rotation),
			(v.rolling ? 0f : controls.input.h) *
			-jetsSideAngle
		);
	}

	/// <summary>
	/// Live test of whether jets would fire now, using the same conditions FixedUpdate uses to call
	/// JetsOn.
	/// </summary>
	public bool IsJetting() {
		return jetsAllowed && JetsPressed() && CanJet();
	}

	/// <summary>
	/// Requires fuel above 0 and no stun.
	/// </summary>
	public bool CanJet() {
		return (float)jetsAmount > 0 && !v.stunned;
	}

	/// <summary>
	/// Starts the loop sound only if none is playing and jets were off, at its preStunVolume.
	/// </summary>
	void JetsOn() {
		if(!jetsSound && !v.jet) {
			jetsSound = AudioManager.Instance.Play("Jets:Loop", gameObject, true);
			if(jetsSound) {
				jetsSound.SetVolume(jetsSound.preStunVolume);
			}
		}

		v.jet = true;
	}

	/// <summary>
	/// The stop sound and jetsOffTime are set only when a burst with a playing loop ends, so the
	/// recharge buffer only restarts then.
	/// </summary>
	void JetsOff() {
		if(jetsSound && v.jet) {
			AudioManager.Instance.Stop(jetsSound);
			AudioManager.Instance.Play("Jets:Stop", gameObject, true);
			jetsSound = null;

			v.jetsOffTime = Time.time;
		}

		v.jet = false;
	}

	/// <summary>
	/// leaveJetsOn, which Stun sets, counts as holding the key.
	/// </summary>
	public bool JetsPressed() {
		return v.leaveJetsOn || controls.IsPressed(InputCode.Jets);
	}

	/// <summary>
	/// Moves the capsule and hitbox 20% of the way toward their state-dependent targets each call.
	/// Standing is 1.55 times and crouching 1.15 times the initial height; superman halves the
	/// width. For an initial height of 1.128, standing targets 1.7484 with offset (1.7484 - 2) *
	/// 0.5 - 0.1 ≈ -0.226.
	/// </summary>
	public void SetCapsuleSize() {
		float lerpFactor = 0.2f;

		Vector2 destSize = capsule.size;
		Vector2 destOffset = capsule.offset;

		if(v.rolling || v.stunned) {
			destSize.x = initialCapsuleSize.x / rollCollisionModifier;
			destSize.y = initialCapsuleSize.y * rollCollisionModifier;

			// Stun further halves the roll width and adds 25% height.
			if(v.stunned) {
				destSize.x *= 0.5f;
				destSize.y *= 1.25f;
			}

			destOffset.y = initialCapsuleOffset.y - destSize.y * rollCollisionModifier;
		}
		else {
			float targetHeight = v.crouch ? initialCapsuleSize.y * 1.15f : initialCapsuleSize.y * 1.55f;

			destSize.x = initialCapsuleSize.x * (v.superman ? 0.5f : 1f);
			destSize.y = targetHeight;

			destOffset.y = (targetHeight - intitialHeight) * 0.5f - 0.1f;
		}

		capsule.size = Vector2.Lerp(capsule.size, destSize, lerpFactor);
		capsule.offset = Vector2.Lerp(capsule.offset, destOffset, lerpFactor);

		// destSize is reused for the hitbox: initial hitbox width, 1.2 times the capsule's target
		// height, and the same offset target.
		destSize.x = initialHitBoxSize.x;
		destSize.y = destSize.y * 1.2f;

		hitBox.size = Vector2.Lerp(hitBox.size, destSize, lerpFactor);
		hitBox.offset = Vector2.Lerp(hitBox.offset, destOffset, lerpFactor);

		if(lagDebug.gameObject.activeSelf) {
			Vector3 ls = lagDebug.localScale;
			lagDebug.transform.localPosition = hitBox.offset;
			ls.x = hitBox.size.x;
			ls.y = hitBox.size.y * 0.5f;

			lagDebug.localScale = ls;
		}
	}

	/// <summary>
	/// Casts two rays from the transform position, offset by half the capsule width on each side,
	/// along rotationNormal for 0.7 times the capsule height. Any non-trigger hit on either ray
	/// blocks standing.
	/// </summary>
	public bool CanStandUp() {
		Vector2 origin = transform.position;
		Vector2 xOffset = new Vector2(capsule.size.x / 2, 0);

		int count = Physics2D.RaycastNonAlloc(origin + xOffset, v.rotationNormal,
			PhysUtils.colResults, capsule.size.y * 0.7f, collisionLayer);

		for(int i=0; i<count; i++) {
			if(!PhysUtils.colResults[i].collider.isTrigger) {
				return false;
			}
		}

		count = Physics2D.RaycastNonAlloc(origin - xOffset, v.rotationNormal,
			PhysUtils.colResults, capsule.size.y * 0.7f, collisionLayer);

		for(int i=0; i<count; i++) {
			if(!PhysUtils.colResults[i].collider.isTrigger) {
				return false;
			}
		}

		return true;
	}

	/// <summary>
	/// Returns early when the same material is already assigned. Otherwise it assigns the material
	/// and disables and re-enables the collider.
	/// </summary>
	public void SetPhysicsMaterial(PhysicsMaterial2D mat) {
		if(col.sharedMaterial == mat) {
			return;
		}

		col.sharedMaterial = mat;

		col.enabled = false;
		col.enabled = true;
	}

	/// <summary>
	/// Entering records the start time, clears the jets-mode flags, halves spin and cancels any
	/// roll. Leaving an active dive applies the upright torque; calling it again while already in
	/// the requested state changes nothing.
	/// </summary>
	public void SetSuperman(bool on) {
		if(on) {
			if(!v.superman) {
				v.supermanTime = Time.time;
				v.supermanJetted = false;
				v.supermanJetInverted = false;
				body.angularVelocity *= 0.5f;

				SetRoll(false, false);
			}

			v.superman = true;
			return;
		}

		if(v.superman) {
			BackToZeroAngle(true);
		}

		v.superman = false;
	}

	/// <summary>
	/// Starting a roll clears canRoll until the next ground contact. The direction comes from input
	/// when Move is held, otherwise from facing; rollType is 1 for an airborne roll against facing.
	/// Ending it goes into crouch if Crouch is held or there is no headroom.
	/// </summary>
	public void SetRoll(bool on, bool up) {
		if(on) {
			if(!v.rolling) {
				v.canRoll = false;

				v.rolling = true;
				v.crouch = false;
				v.rollTime = Time.time;
				v.rollUp = up;

				v.lastRollAngle = Maths.ClampRotation(body.rotation);
				v.rollCumul = 0;

				v.rollDirection = (controls.IsPressed(InputCode.Move)) ? controls.input.h : controls.direction;

				if(!v.grounded && ((controls.input.h > 0 && controls.direction < 0) || 
					(controls.input.h < 0 && controls.direction > 0))) 
				{
					v.rollType = 1;
				}
				else {
					v.rollType = 0;
				}

				SetSuperman(false);
			}
		}
		else if(v.rolling) {
			v.rolling = false;

			if(controls.IsPressed(InputCode.Crouch) || !CanStandUp()) {
				v.crouch = true;
				v.crouchTime = Time.time;
			}
		}
	}

	/// <summary>
	/// Example: SetGravityForTime(0, 0.5) keeps gravityScale at 0 for the next 0.5 s regardless of
	/// state.
	/// </summary>
	public void SetGravityForTime(float grav, float timeSecs) {
		timeGravity = grav;
		timeResumeGravity = Time.time + timeSecs;
	}

	/// <summary>
	/// Ignored while already stunned or when stuns are disallowed. Durations near 1.5 become
	/// defaultStunSecs, and all durations are then scaled by stunnedTimeScale. Stun(Explosion) with
	/// defaults lasts 1.5 s; the head-impact call lasts 0.77 s. It also forces superman and keeps
	/// the jets on when jetting, except for Traumatized.
	/// </summary>
	public void Stun(StunStyle style, float secs = 1.5f) {
		if(v.stunned || !stunAllowed) {
			return;
		}

		if(secs.AlmostEquals(1.5f, 0.001f)) {
			secs = (float)defaultStunSecs;
		}

		secs *= (float)stunnedTimeScale;

		if(style == StunStyle.Traumatized) {
			AudioManager.Instance.Play("Gostek:Hit", gameObject, true);
		}

		v.stunned = true;
		v.stunStyle = style;

		v.unstunTime = Time.time + secs;

		body.gravityScale = 1f;

		SetSuperman(true);

		if(v.jet && style != StunStyle.Traumatized) {
			v.leaveJetsOn = true;
		}

		if(controls.IsLocal() && GameCamera.instance) {
			GameCamera.instance.Flash(new Color(1f, 0.9f, 0.9f, 0.3f), 0.05f);
			if(style == StunStyle.Explosion) {
				AudioManager.Instance.Stun(secs+0.5f);
				AudioManager.Instance.Play("Gostek:Stunned", null, true);
			}
		}
	}

	/// <summary>
	/// Clears the stun and the forced jets, and the jets stop on the next step unless the key is
	/// held.
	/// </summary>
	public void StunOff() {
		v.stunned = false;
		v.leaveJetsOn = false;
	}

	/// <summary>
	/// A new contact is handled exactly like a continuing one.
	/// </summary>
	void OnCollisionEnter2D(Collision2D collision) {
		OnCollisionStay2D(collision);
	}

	/// <summary>
	/// Only the first contact point is read. A normal with y above 0.171 grounds, and one with |x|
	/// above 0.71 marks a wall, so (0.8, 0.6) sets both. Wall contacts reset wallDistance to 0.
	/// </summary>
	void OnCollisionStay2D(Collision2D collision) {
		Vector2 normal = collision.contacts[0].normal;

		if(normal.y > 0.171f) {
			v.grounded = true;
			v.groundNormal = collision.contacts[0].normal;

			v.canRoll = true;
		}

		if(Mathf.Abs(normal.x) > 0.71f) {
			v.onwall = v.nearWall = true;
			v.onleftwall = normal.x > 0;
			v.onrightwall = normal.x < 0;
			v.wallNormal = normal;
			v.wallDistance = 0;
		}

		Vector2 up = transform.TransformDirection(Vector2.up);

		// Head contact is measured against the body's own up axis, so it depends on the current
		// rotation.
		if(Vector2.Dot(normal, up) < -0.1f) {
			v.onhead = true;

			if(v.superman && v.velMag > (float)supermanStunSpeed) {
				Stun(StunStyle.Traumatized, 0.77f);
			}
		}
	}
	
	/// <summary>
	/// Toggles the ragdoll, waits secs on the MEC timer, then toggles it back.
	/// </summary>
	IEnumerator<float> Ragdoll(float secs) {
		gostekAnim.RagdollToggle();

			yield return Timing.WaitForSeconds(secs);

		gostekAnim.RagdollToggle();
	}

	public bool CanUseWeapon() {
		return !v.stunned && !IsTippedOver();
	}

	/// <summary>
	/// Requires a head-side contact this step and more than 135 degrees of tilt.
	/// </summary>
	public bool IsTippedOver() {
		return v.onhead && Mathf.Abs(body.rotation) > 135;
	}

	public bool IsStunned() {
		return v.stunned;
	}

	/// <summary>
	/// Reports the Pressure stick count rather than whether a climb is active.
	/// </summary>
	public bool IsClimbing() {
		return v.climbingCount > 0;
	}

	/// <summary>
	/// True when the aim point lies on the opposite side from the horizontal part of the surface
	/// normal. With a normal of (-1,0) and the cursor to the right, the product is negative.
	/// </summary>
	bool IsCursorFacingGround() {
		return (controls.input.aimWorld.x - body.position.x) * v.rotationNormal.x < 0;
	}

	void AddForce(Vector2 force) {
		v.forces += force;
	}

	public Vector2 GetInitialCapsuleSize() {
		return initialCapsuleSize;
	}

	/// <summary>
	/// A value type, so prev = v and every copy of it is independent.
	/// </summary>
	public struct Vars {
		public Vector2 position;
		public Vector2 velocity;
		public Vector2 forces;
		public Vector2 velNorm;

		public float velMag;
		public float rotation;
		public float angularVelocity;

		public float surfaceVelocity;
		public float lastSignificantRotation;
		public Vector2 legsVelocity;

		public bool touchingMap;
		public bool grounded;

		public bool onwall;
		public bool onleftwall;
		public bool onrightwall;

		public int contacts;
		public Vector2 groundNormal;
		public Vector2 wallNormal;
		public Vector2 lastJumpNormal;

		public float wallDistance;

		public float moveTime;
		public float stopTime;
		public float jumpTime;
		public float groundTime;
		public float crouchTime;

		public float jumpForce;
		public bool jumpDistance;
		public bool blockAutoJump;
		public bool nearWall;
		public bool wallClimbJumped;
		public bool edgeJumped;
		public bool sideJumped;
		public float jumpDistanceTime;

		public float targetRotation;
		public float lastTargetRotation;
		public float movedUpsideDownDirection;
		public bool movedUpsideDown;

		public bool rotoMovement;
		public float rotoDistance;
		public Vector2 rotationNormal;

		public bool wallJumped;

		public bool superman;
		public bool crouch;
		public bool rolling;
		public bool jump;
		public bool jet;
		public bool move;
		public float supermanTime;
		public bool supermanJetted;
		public bool supermanJetInverted;

		public bool leaveJetsOn;

		public bool animateDirection;

		public bool canRoll;
		public bool rollUp;
		public float rollTime;
		public float rollDirection;
		public float rollType;
		public float lastRollAngle;
		public float rollCumul;

		public float distanceToGround;
		public float jetsOffTime;

		public bool climbing;
		public float climbTime;

		public int climbingCount;

		public bool stunned;
		public GostekMovement.StunStyle stunStyle;
		public float unstunTime;
		public bool onhead;

		public bool wallRun;

		public bool unPressingWall;
        public bool pressingWall;
    }
}
