/*
 * Gathers and caches what the standard bot brain senses about its own body: position, health,
 * grounding, target visibility, cliff and wall probes, ladder location and headroom. Values come
 * from the GostekMovement and GostekPlatforms components and from line probes sized by the brain's
 * nav settings. The work is split across CriticalUpdate, MajorUpdate and MinorUpdate. The probes
 * start from brain.globals.pos rather than the transform, so they depend on that cached position
 * being current.
 */
using System;
using System.Linq;
using UnityEngine;

public class StandardGlobals : StandardBrain.DataAction {
	public Rigidbody2D body;
	public StandardObject standard;
	public Vector2 pos; // cached for use by other scripts
	public float health; // cached for use by other scripts
	public bool isCliff;    // check if there is a cliff
	public bool isBlocked;  // check if there is blockage in blind direction
	public bool isLow; // check if there is something low blocking
	public bool isGrounded;
	public Vector2 ladderPos; // the position of the target ladder
	public Vector2 ladderSize; // the size of the target ladder
	public bool topBlocked; // check if blocked on top by roof or head on something
	public bool seesTarget; // copy of nav.seesTarget for easier access
	public Team team;

	private GostekMovement movement;
	private GostekPlatforms platforms;

	/// <summary>
	/// Components are looked up only once, so they must already be on the object when the brain is
	/// built; a missing one stays null.
	/// </summary>
	public StandardGlobals(StandardBrain brain) : base(brain) {
		body = g.GetComponent<Rigidbody2D>();
		standard = g.GetComponent<StandardObject>();
		team = g.GetComponent<Team>();

		movement = g.GetComponent<GostekMovement>();
		platforms = g.GetComponent<GostekPlatforms>();
	}

	public virtual void CriticalUpdate() {
		pos = g.transform.position;
		health = standard.Health;
		isGrounded = IsGrounded();
		seesTarget = _SeesTarget();
	}

	/// <summary>
	/// This step can only raise topBlocked; MinorUpdate is where it is recomputed and can be
	/// cleared.
	/// </summary>
	public virtual void MajorUpdate() {
		float direction = controls.direction;
		isCliff = _IsCliff(direction);
		isBlocked = _IsBlocked(direction);
		isLow = _IsLow(direction);
		if (movement.v.onhead) {
			topBlocked = true;
		}
	}

	public virtual void MinorUpdate() {
		ladderPos = _GetLadderPos();
		topBlocked = _IsTopBlocked();
	}

	public override void Update() {
		base.Update();
	}

	/// <summary>
	/// The probe point moves further ahead with speed toward direction, then the line straight down
	/// over fallDamageHeight is tested, and a visible line is reported as a cliff. Example:
	/// direction 1, avoidanceSizeMultiply 1.5 and velocity.x 3 give 1*(1.5+3) = 4.5, so the probe
	/// sits 4.5*horizontalSize ahead, scaled by localScale.x; moving the other way adds 0.
	/// </summary>
	protected bool _IsCliff(float direction) {
		direction *= brain.nav.avoidanceSizeMultiply + (body.velocity.x*direction > 0 ? Mathf.Max(1, Mathf.Abs(body.velocity.x)) : 0);
		Vector2 start = brain.globals.pos + new Vector2(direction*brain.nav.horizontalSize, 0) * movement.transform.localScale.x;

		return BotUtils.IsPointVisible(start, start + new Vector2(0, -brain.nav.fallDamageHeight), (int)brain.nav.collisionLayer, Mathf.Infinity, brain.globals.controls.gameObject);
	}

	/// <summary>
	/// Wall contact flags answer first. Otherwise two lines leave a point 0.4*verticalSize above
	/// the centre when rolling, or below it when not: one rises by 0.7*verticalSize and one is
	/// level. The way counts as blocked only when both are obstructed.
	/// </summary>
	protected bool _IsBlocked(float direction) {
		if (direction.AlmostEquals(0f)) return false;
		if (direction > 0 && movement.v.onrightwall) return true;
		if (direction < 0 && movement.v.onleftwall) return true;

		direction *= brain.nav.avoidanceSizeMultiply;
		float isRollingMul = IsRolling() ? 0.4f : -0.4f;
		Vector2 start = brain.globals.pos + new Vector2(0, isRollingMul*brain.nav.verticalSize) * movement.transform.localScale.y;
		return !BotUtils.IsPointVisible(start, start + new Vector2(direction*brain.nav.horizontalSize, 0.7f*brain.nav.verticalSize), (int)brain.nav.collisionLayer, Mathf.Infinity, brain.globals.controls.gameObject) &&
			   !BotUtils.IsPointVisible(start, start + new Vector2(direction*brain.nav.horizontalSize, 0 ), (int)brain.nav.collisionLayer, Mathf.Infinity, brain.globals.controls.gameObject);
	}

	/// <summary>
	/// Checked only while grounded: one steep line, forward by a tenth of the horizontal reach and
	/// up by 1.3*verticalSize, returns true when obstructed.
	/// </summary>
	protected bool _IsLow(float direction) {
		if (direction.AlmostEquals(0f)) return false;
		if (!movement.v.grounded) return false;

		direction *= brain.nav.avoidanceSizeMultiply;
		float isRollingMul = IsRolling() ? 0.4f : -0.4f;
		Vector2 start = brain.globals.pos + new Vector2(0, isRollingMul*brain.nav.verticalSize) * movement.transform.localScale.y;
		return !BotUtils.IsPointVisible(start, start + new Vector2(direction*brain.nav.horizontalSize*0.1f, 1.3f*brain.nav.verticalSize), (int)brain.nav.collisionLayer, Mathf.Infinity, brain.globals.controls.gameObject);
	}

	public bool IsGrounded() {
		return movement.v.grounded;
	}

	public float GetDistanceToGround() {
		return movement.v.distanceToGround;
	}

	/// <summary>
	/// Equal x values give -1; the parameter pos hides the cached field.
	/// </summary>
	public float Side(Vector2 pos, Vector2 pos2) {
		return pos.x - pos2.x > 0 ? 1 : -1;
	}

	/// <summary>
	/// The cast runs from pos toward the nav target over exactly their distance, through the shared
	/// PhysUtils filter and buffer, so the filter is set just before it. The first hit gives
	/// ladderSize and the bottom centre: center (5,4) with extents.y 2 returns (5,2). A miss
	/// returns Vector2.zero with zero size, so zero also means no ladder.
	/// </summary>
	public Vector2 _GetLadderPos() {
		Vector2 dir = brain.nav.targetPos.AsVector2() - brain.globals.pos;
		float mag = Maths.Normalize(ref dir);
		PhysUtils.SetContactFilter( Map.instance.climbableLayer, true);
		if (Physics2D.Raycast(pos, dir, PhysUtils.contactFilter, PhysUtils.colResults, mag) > 0) {
			Collider2D col = PhysUtils.colResults[0].collider;
			Debug.DrawRay( pos, dir*mag, Color.red, 0.05f);
			ladderSize = col.bounds.size;
			return col.bounds.center.AsVector2() + new Vector2(0, -col.bounds.extents.y);
		}
		ladderSize = Vector2.zero;
		return Vector2.zero;
	}

	/// <summary>
	/// Head contact answers true at once. Otherwise it tests 2.5 upward from a point 1.5 toward the
	/// target side of a spot 0.5 above the bot, falling back to the spot itself if that sideways
	/// point is hidden from it.
	/// </summary>
	protected bool _IsTopBlocked() {
		if (movement.v.onhead) return true;
		Vector2 origin = brain.globals.pos + new Vector2(0, 0.5f);
		float distToClimb = 2.5f;

		Vector2 ori = origin;
		ori.x += (brain.nav.targetPos.x > ori.x ? 1.5f : -1.5f) * movement.transform.localScale.x;
		if (!BotUtils.IsPointVisible(origin, ori, (int)brain.nav.collisionLayer, Mathf.Infinity, brain.globals.controls.gameObject)) ori = origin;
		return !BotUtils.IsPointVisible(ori, ori + Vector2.up*distToClimb, (int)brain.nav.collisionLayer, Mathf.Infinity, brain.globals.controls.gameObject);
	}

	protected bool _SeesTarget() {
		return brain.nav.seesTarget;
	}

	public bool IsClimbing() {
		return movement.IsClimbing();
	}

	public bool IsRolling() {
		return movement.v.rolling;
	}

	public bool IsCrouching() {
		return movement.v.crouch;
	}

	public bool IsOnPlatform() {
		return platforms.IsOnPlatform();
	}

	/// <summary>
	/// Jets above 0.1 count as present, while HasEnoughJets below needs more than 0.9.
	/// </summary>
	public bool HasJets() {
		return movement.jetsAmount > 0.1f;
	}

	public bool HasEnoughJets() {
		return movement.jetsAmount > 0.9f;
	}

	public bool IsHeadBumping() {
		return movement.v.onhead;
	}

	public bool IsNearWall() {
		return movement.v.nearWall;
	}

	public bool IsWallRunning() {
		return movement.v.wallRun;
	}
}
