/*
 * Rope end that acts as a wheel: each rope is made as two pairs at +radius and -radius, so it runs
 * past both sides of the wheel. The two pairs are linked so that breaking one breaks the other.
 * Reel input from a reel of the same type spins the body, drives the attached part along a contact
 * surface and sets the speed of a parent conveyor.
 */
using UnityEngine;

public class WheelAttachment : ReelAttachment
{
	[Header("Wheel")]
	public float reelAmountModifier = 0.5f;
	public float forceModifier = 10f;
	public float conveyorModifier = 0.5f;
	public float velocityLerp = 0.1f;
	public float velocityModifier = 1f;
	private RopeAttachment.RopePair pair1;
	private RopeAttachment.RopePair pair2;

	protected override void Awake()
	{
		base.Awake();
		this.RopeAdded.AddListener(this.OnRopeAdded);
		this.ReelFunc = this.OnWheelReel;
		this.reelTakePercent = 0.0f;
	}

	public override bool Master_MakeRope(Part partOther, RopeAttachment ropeOther, Vector2 anchor1, Vector2 anchor2, string ropePrefab, float jointDistance)
	{
		// The given anchors and joint distance are ignored.
		return this.Master_MakeRope(partOther, ropeOther, ropePrefab, 0.0f);
	}

	public override bool Master_MakeRope(Part partOther, RopeAttachment ropeOther, string ropePrefab, float jointDistance)
	{
		if (!Net.IsServer || !this.CanMakeRope(partOther, ropeOther, Vector2.zero, Vector2.zero) || ropeOther != null && !ropeOther.CanMakeRope(partOther, ropeOther, Vector2.zero, Vector2.zero))
			return false;
		// A jointDistance of 0 means _MakeRope adds no joint. The negated radius shifts the second
		// rope to the opposite side of the wheel.
		this.Master_MakeRope(partOther, ropeOther, Vector2.zero, Vector2.zero, ropePrefab, this.radius, 0.0f);
		this.Master_MakeRope(partOther, ropeOther, Vector2.zero, Vector2.zero, ropePrefab, -this.radius, 0.0f);
		return true;
	}

	private void OnRopeAdded(RopePair pair)
	{
		// The first pair is stored. The second is cross-linked through connected, so PairBreak on
		// either one also breaks the other's rope.
		if (this.pair1 == null)
		{
			this.pair1 = pair;
		}
		else
		{
			this.pair2 = pair;
			this.pair1.connected.Add(this.pair2.rope);
			this.pair2.connected.Add(this.pair1.rope);
		}
	}

	protected override void PairBreak(RopePair pair)
	{
		base.PairBreak(pair);
		// Clearing both lets the next pair that is added start a new pairing.
		this.pair2 = this.pair1 = null;
	}

	private void OnWheelReel(RopePair pair, ReelAttachment fromReel, float amount)
	{
		// Only a reel of exactly the same runtime type drives this wheel.
		if (fromReel.GetType() != this.GetType())
			return;
		this.body.WakeUp();
		amount *= this.reelAmountModifier;
		if (this.body)
		{
			// Spin is set directly only when there is no contact; while touching a surface, the
			// part is driven instead.
			if (!this.bridge || this.bridge.collisions == 0)
				this.body.angularVelocity = amount;
		}
		Part attachedPart = this.GetAttachedPart();
		if (attachedPart != null)
		{
			if (this.bridge)
			{
				if (this.bridge.collisions > 0)
				{
					Vector2 partVelocity = attachedPart.GetVelocity();
					// The target runs along the contact surface, perpendicular to its normal, and
					// is scaled by amount / wheelTurnFactor.
					Vector2 targetVelocity = Vector2.Perpendicular(this.bridge.collisionNormal) * amount / this.bridge.wheelTurnFactor;
					// Velocity is blended only while slower than the scaled target. Example: a
					// velocityLerp of 0.1 moves the part 10% of the way each call.
					if (this.velocityModifier > 0.0 && partVelocity.sqrMagnitude < (double)targetVelocity.sqrMagnitude * (double)this.velocityModifier * (double)this.velocityModifier)
						attachedPart.SetVelocity(Vector2.Lerp(partVelocity, targetVelocity * this.velocityModifier, this.velocityLerp));
					attachedPart.AddForce(this.body.mass * targetVelocity * this.forceModifier / Time.fixedDeltaTime);
				}
			}
		}
		// The conveyor is updated only when |amount| is at least 0.1, with the sign reversed and
		// the value scaled by conveyorModifier.
		if (!amount.AlmostEquals(0.0f, 0.1f))
		{
			ConveyorBelt conveyor = this.GetComponentInParent<ConveyorBelt>();
			if (conveyor)
				conveyor.SetSpeed(amount * -this.conveyorModifier);
		}
		if (pair == null)
			return;
		pair.rope.RandomBump(amount * 0.1f);
	}
}
