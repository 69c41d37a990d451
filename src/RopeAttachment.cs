/*
 * Keeps rope links (RopePair) between this object and either another RopeAttachment or a Part,
 * drives forces along them on each physics step and replicates them over the network. On the
 * server, Master_MakeRope checks both ends and sends RPC_MakeRope. Every peer then runs _MakeRope,
 * which spawns the rope prefab, adds the shared pair to the lists of both ends (and of other
 * attachments on the same part), may add a DistanceJoint2D, and raises RopeAdded. Only the end
 * stored as ropeAttachment1 simulates a pair in FixedUpdate. PairBreak only flags a pair as
 * broken, and RemoveBroken prunes it later.
 */
using System;
using System.Collections.Generic;
using UberAudio;
using UnityEngine;
using UnityEngine.Events;
using ZionBandwidthOptimizer.BitPacking;

public class RopeAttachment : Modifiable
{
	[Header("Rope")]
	public float radius;
	/// <summary>
	/// Compared against ropes.Count, which also counts pairs this object only receives as the far
	/// end or through a shared part, and broken pairs that have not yet been pruned.
	/// </summary>
	public int maxConnections = 1;
	public Transform[] anchors;
	/// <summary>
	/// When set, CanAttach also requires a ConstructAttachment that reports IsAttached.
	/// </summary>
	public bool onlyWhenAttachedToPart;
	public List<RopePair> ropes = new List<RopePair>();
	protected GostekGrab grabber;
	[NonSerialized]
	public ConstructAttachment attachment;
	[NonSerialized]
	public Rigidbody2D body;
	protected StandardObject standard;
	protected ConstructPhysicsBridge bridge;
	/// <summary>
	/// Static tuning values shared by every instance: pushForce scales slack force, ropeForce
	/// scales tension force, and partForceMultiply scales force passed to Parts.
	/// </summary>
	protected static float pushForce = 0f;
	protected static float ropeForce = 1f;
	protected static float partForceMultiply = 100f;
	protected RopePairEvent RopeAdded;
	/// <summary>
	/// Holds every enabled instance; _MakeRope and AddRopeToExistingAttachment scan it for
	/// attachments that sit on a given part.
	/// </summary>
	public static HashSet<RopeAttachment> _list = new HashSet<RopeAttachment>();

	protected virtual void Awake()
	{
		attachment = GetComponent<ConstructAttachment>();
		body = GetComponent<Rigidbody2D>();
		bridge = GetComponent<ConstructPhysicsBridge>();
		standard = GetComponent<StandardObject>();
		// Subscribed only when there is no ConstructAttachment; OnDestroy checks the same
		// condition so it unsubscribes exactly what was subscribed.
		if (standard && attachment == null)
			standard.Died.AddListener(OnDied);
		RopeAdded = new RopePairEvent();
		// Registers the create-data writer and reader so copies that appear later on a peer
		// rebuild the ropes that already exist.
		NetworkObject.AssignEvents(this, WriteCreateData, ReadCreateData);
	}

	protected virtual void Start()
	{
		ConstructManager.instance.DelPart.AddListener(OnDelPart);
	}

	protected virtual void OnDestroy()
	{
		if (standard && attachment == null)
			standard.Died.RemoveListener(OnDied);
		// Skips teardown during shutdown or a level change; otherwise the ropes and joints of
		// every pair are broken along with this object.
		if (ConstructManager.instance && !Persistent.DESTROYED && !GamesCycle.ChangingLevel)
		{
			ConstructManager.instance.DelPart.RemoveListener(OnDelPart);
			BreakAll();
		}
	}

	private void OnEnable()
	{
		_list.Add(this);
	}

	private void OnDisable()
	{
		_list.Remove(this);
	}

	protected virtual void FixedUpdate()
	{
		// Broken pairs are pruned first, so the loop below never drives a rope whose joint has
		// already been destroyed.
		RemoveBroken();
		// While held by a grabber that is not manipulating, joint lengths follow the current
		// separation each step, so the rope pays out or takes in with the hand.
		if (grabber && !grabber.manipulate)
			RecalculateJoints();
		foreach (RopePair pair in ropes)
		{
			// The same pair sits in the lists of both ends; only its owner simulates it, so force
			// is applied once per step.
			if (pair.ropeAttachment1 != this)
				continue;
			Transform ropeEnd1 = pair.rope.rope1.transform;
			Transform ropeEnd2 = pair.rope.rope2.transform;
			Vector2 start = transform.TransformPoint(pair.anchor1);
			Vector2 end;
			Rigidbody2D otherBody = null;
			Vector2 direction = Vector2.zero;
			float length = 0.0f;
			if (pair.partAttachment2 != null)
			{
				end = pair.partAttachment2.pos;
				direction = end - start;
				float magnitude = Maths.Normalize(ref direction);
				// Rope ends are pushed sideways by the radius so they sit on the rim of each end
				// rather than at its centre.
				Vector2 vector = Vector2.Perpendicular(direction).AsVector3();
				ropeEnd1.position = start + vector * pair.radius1;
				ropeEnd2.position = end + vector * pair.radius2;
				otherBody = pair.partAttachment2.GetRigidBody();
				length = magnitude;
			}
			else
			{
				if (!pair.ropeAttachment2)
					continue;
				Vector2 otherAnchor = pair.ropeAttachment2.transform.TransformPoint(pair.anchor2);
				Vector2 otherDir = otherAnchor - start;
				float magnitude = Maths.Normalize(ref otherDir);
				Vector2 v;
				v.x = -otherDir.y;
				v.y = otherDir.x;
				ropeEnd1.position = start + v * pair.radius1;
				ropeEnd2.position = otherAnchor + v * pair.radius2;
				otherBody = pair.ropeAttachment2.body;
				length = magnitude;
				end = otherAnchor;
				direction = otherDir;
			}
			if (pair.joint == null)
			{
				// Without a joint there is no tension: distance just tracks the live separation.
				pair.distance = this.GetActualDistance(pair);
				if (pair.rope.dynamicTension)
					pair.rope.CalcTension(0f);
			}
			else
			{
				// A positive stretch means the ends are farther apart than the joint length.
				float stretch = length - pair.joint.distance;
				if (pair.rope.dynamicTension)
					pair.rope.CalcTension(stretch);
				// The pull grows with the square root of the stretch, capped at 1, times ropeForce
				// and this body's mass. Example: a stretch of 0.25 gives 0.5 × mass along
				// direction, and a stretch of 4 is capped at 1 × mass. direction points toward the
				// far end, and the far end gets -force.
				Vector2 force = direction * Mathf.Sign(stretch) * Mathf.Min(Mathf.Sqrt(Mathf.Abs(stretch)), 1f) * ropeForce * (body?body.mass:0f);
				// A slack rope only pushes with pushForce, which is 0, so slack produces no force.
				// stretch is then cleared so the damping below ignores slack.
				if (stretch < 0.0)
				{
					force *= pushForce;
					stretch = 0.0f;
				}
				// Example: a stretch of 5 gives 1 - 0.1 = 0.9. A joint shorter than 1 multiplies
				// this by its square root, so 0.25 gives ×0.5 and short ropes damp harder. Slack
				// ropes reach this line with stretch 0, so they get 1 unless the joint is short.
				float damping = 1f - Mathf.Abs(stretch) * 0.02f;
				if (pair.joint.distance < 1.0)
					damping *= Mathf.Sqrt(pair.joint.distance);
				Part attachedPart = GetAttachedPart();
				// Only Parts receive the force, scaled by partForceMultiply; a free rigidbody is
				// only damped here, and the joint limits its distance.
				if (attachedPart != null)
					attachedPart.AddForce(force * partForceMultiply);
				else if (body)
				{
					body.velocity *= damping;
					body.angularVelocity *= damping * 0.995f;
				}
				if (pair.ropeAttachment2)
				{
					Part attachedPart2 = pair.ropeAttachment2.GetAttachedPart();
					if (attachedPart2 != null)
						attachedPart2.AddForce(-force * partForceMultiply);
					else if (otherBody)
					{
						otherBody.velocity *= damping;
						otherBody.angularVelocity *= damping * 0.995f;
					}
				}
				else
					pair.partAttachment2.AddForce(-force * partForceMultiply);
			}
		}
	}

	/// <summary>
	/// Works on the server only and returns false elsewhere or when either end refuses. Anchors
	/// arrive in world space and are stored in each end's local space.
	/// </summary>
	public virtual bool Master_MakeRope(Part partOther, RopeAttachment ropeOther, Vector2 anchor1, Vector2 anchor2, string ropePrefab, float jointDistance = -1f)
	{
        if (!Net.IsServer || !CanMakeRope(partOther, ropeOther, anchor1, anchor2) || ropeOther != null && !ropeOther.CanMakeRope(partOther, ropeOther, anchor1, anchor2))
			return false;
		anchor1 = transform.InverseTransformPoint(anchor1).AsVector2();
		// A Part end keeps a zero anchor because distances to a Part use its pos directly.
		anchor2 = ropeOther ? ropeOther.transform.InverseTransformPoint(anchor2).AsVector2() : Vector2.zero;
		this.Master_MakeRope(partOther, ropeOther, anchor1, anchor2, ropePrefab, this.radius, jointDistance);
		return true;
	}

	protected void Master_MakeRope(Part partOther, RopeAttachment ropeOther, Vector2 anchor1, Vector2 anchor2, string ropePrefab, float radius, float jointDistance = -1f)
	{
		// ushort.MaxValue marks an absent end. Both positions are sent so receivers can snap the
		// ends to the server's layout before building.
		NetworkRPC.Call(this, "RopeAttachment:RPC_MakeRope", 
			transform.position.AsVector2(), 
			ropeOther ? ropeOther.transform.position.AsVector2() : Vector2.zero, 
			partOther != null ? partOther.refId : ushort.MaxValue, 
			ropeOther ? ropeOther.net.Id : ushort.MaxValue, 
			anchor1, anchor2, ropePrefab, radius, jointDistance);
	}

	/// <summary>
	/// Zero anchors place the rope at each end's local origin.
	/// </summary>
	public virtual bool Master_MakeRope(Part partOther, RopeAttachment ropeOther, string ropePrefab, float jointDistance)
	{
		return this.Master_MakeRope(partOther, ropeOther, Vector2.zero, Vector2.zero, ropePrefab, jointDistance);
	}

	[PunRPC]
	protected void RPC_MakeRope(Vector2 pos1, Vector2 pos2, ushort partId, ushort viewId2, Vector2 anchor1, Vector2 anchor2, string ropePrefab, float radius, float jointDistance)
	{
		RopeAttachment ropeAtt2;
		Part part;
		// If the part id cannot be resolved, no rope is built on this peer.
		if (!RopeAttachment.GetPartOrRopeAttachment(viewId2, partId, out ropeAtt2, out part))
			return;
		// Snapping first makes the distance computed in _MakeRope match the sender's.
		transform.position = pos1;
		if (ropeAtt2)
			ropeAtt2.transform.position = pos2;
		_MakeRope(part, ropeAtt2, anchor1, anchor2, ropePrefab, radius, jointDistance);
	}

	/// <summary>
	/// Reports through the ref arguments what a new rope should attach to; if CanAttach fails, the
	/// refs are left untouched. On a part with no rope attachment offered on the other side but
	/// some part given, it picks that part; otherwise it picks this object and its closest anchor.
	/// </summary>
	public void TryAttach(Part part, Vector2 posToPickClosestAnchorFrom, Part attachedPart, RopeAttachment attachedRopeAtta, ref Part attachPart, ref RopeAttachment attachRopeAttachment, ref Transform attachRopeAnchor)
	{
		if (!this.CanAttach())
			return;
		attachRopeAttachment = null;
		attachRopeAnchor = null;
		attachPart = null;
		if (this.GetAttachedPart() == null)
		{
			attachRopeAttachment = this;
			attachRopeAnchor = this.GetClosestAnchor(posToPickClosestAnchorFrom);
		}
		else
		{
			if (attachedRopeAtta == null && (attachedPart != null || part != null))
			{
				attachPart = part;
				return;
			}
			attachRopeAttachment = this;
			attachRopeAnchor = this.GetClosestAnchor(posToPickClosestAnchorFrom);
		}
	}

	/// <summary>
	/// Runs on every peer. The pair only exists once the prefab callback runs. A jointDistance near
	/// 0 adds no joint, a positive one sets a fixed length, and a negative one (the default) uses
	/// the current separation. distance overrides pair.distance only when a joint is made.
	/// </summary>
	public void _MakeRope(Part partOther, RopeAttachment ropeOther, Vector2 anchor1, Vector2 anchor2, string ropePrefab, float radius, float jointDistance = -1, float distance = -1)
	{
		Prefabs.instance.InstantiateFromPrefabName(ropePrefab, transform.position, Vector3.zero, Vector3.zero, (GameObject go) =>
		{
			RopePair pair = new RopePair()
			{
				rope = go.GetComponent<VerletRope>(),
				ropeAttachment1 = this,
				ropeAttachment2 = ropeOther, 
				partAttachment2 = partOther,
				radius1 = radius,
				radius2 = radius,
				anchor1 = anchor1,
				anchor2 = anchor2,
				prefab = ropePrefab
			};
			this.ropes.Add(pair);
			if (ropeOther)
				ropeOther.ropes.Add(pair);
			// Other attachments mounted on the same part also list the pair, so their connection
			// counts and lookups include it.
			if (partOther != null)
				foreach (RopeAttachment ropeAttachment in _list)
				{
					if (ropeAttachment != this && ropeAttachment.GetAttachedPart() == partOther)
						ropeAttachment.ropes.Add(pair);
				}
			if (!jointDistance.AlmostEquals(0f, 0.001f))
			{
				DistanceJoint2D distanceJoint2D = gameObject.AddComponent<DistanceJoint2D>();
				// maxDistanceOnly makes the joint act like a rope: it stops separation beyond the
				// length but allows slack.
				distanceJoint2D.maxDistanceOnly = true;
				distanceJoint2D.autoConfigureDistance = false;
				distanceJoint2D.enableCollision = true;
				distanceJoint2D.anchor = pair.anchor1;
				distanceJoint2D.connectedAnchor = pair.anchor2;
				distanceJoint2D.connectedBody = ropeOther ? ropeOther.body : partOther != null ? partOther.GetRigidBody() : null;
				if (distanceJoint2D.connectedBody == null)
					Debug.LogWarning("RopeAttachment no joint connectedBody" + net.Id);
				if (jointDistance > 0.0)
					distanceJoint2D.distance = jointDistance;
				else
					distanceJoint2D.distance = this.GetActualDistance(pair);
				if (distance > 0.0)
					pair.distance = distance;
				else
					pair.distance = this.GetActualDistance(pair);
				pair.joint = distanceJoint2D;
			}
			else
				pair.distance = this.GetActualDistance(pair);
			pair.rope.OnBreak.AddListener(this.OnRopeBreak);
			pair.rope.ropeAttachment = this;
			pair.rope.ropeAttachment2 = ropeOther;
			// -1 marks a rope with no Part end.
			pair.rope.partAttachmentId = partOther == null ? -1 : partOther.refId;
			if (pair.ropeAttachment1 == this)
				UberAudio.AudioManager.Instance.Play("Attach:Rope", this.gameObject, true);
			this.RopeAdded.Invoke(pair);
		});
	}

	/// <summary>
	/// Resets each joint's length, and the pair's recorded distance, to the ends' current
	/// separation.
	/// </summary>
	private void RecalculateJoints()
	{
		foreach (RopePair rope in this.ropes)
		{
			if (rope.joint)
				rope.distance = rope.joint.distance = this.GetActualDistance(rope);
		}
	}

	/// <summary>
	/// The broken flag makes repeat calls do nothing. Ropes in connected are broken as well, so
	/// linked ropes go together. The pair stays in the lists until RemoveBroken runs for each
	/// holder.
	/// </summary>
	protected virtual void PairBreak(RopePair pair)
	{
		if (pair.broken)
			return;
		pair.broken = true;
		if (pair.rope)
			pair.rope.Break();
		for (int index = 0; index < pair.connected.Count; ++index)
		{
			if (pair.connected[index] != null)
				pair.connected[index].Break();
		}
		if (pair.joint)
			UnityEngine.Object.Destroy(pair.joint);
		pair.joint = null;
	}

	private void RemoveBroken()
	{
		// Walks backwards so RemoveAt does not shift entries that have not been checked yet.
		for (int index = this.ropes.Count - 1; index >= 0; --index)
		{
			if (this.ropes[index].broken)
				this.ropes.RemoveAt(index);
		}
	}

	/// <summary>
	/// Listener on each rope's OnBreak; it breaks every live pair that uses that rope.
	/// </summary>
	private void OnRopeBreak(VerletRope rope)
	{
		for (int index = 0; index < this.ropes.Count; ++index)
		{
			RopePair rope1 = this.ropes[index];
			if (!rope1.broken && rope1.rope == rope)
				this.PairBreak(rope1);
		}
	}

	private void OnDied(StandardObject died, Player damageOwner)
	{
		this.BreakAll();
	}

	/// <summary>
	/// Breaks pairs tied to a part that the construct manager deletes.
	/// </summary>
	private void OnDelPart(Part p)
	{
		foreach (RopePair pair in ropes)
			if (pair.partAttachment2 == p)
				PairBreak(pair);
	}

	private void BreakAll()
	{
		foreach (RopePair pair in ropes)
			PairBreak(pair);
		// Unlike PairBreak, this also prunes right away.
		RemoveBroken();
	}

	/// <summary>
	/// Adopts pairs that other attachments hold to part p, skipping any pair already listed.
	/// </summary>
	protected void AddRopeToExistingAttachment(Part p)
	{
		foreach (RopeAttachment ropeAttachment in RopeAttachment._list)
		{
			if (ropeAttachment != this)
			{
				foreach (RopePair rope in ropeAttachment.ropes)
				{
					if (rope.partAttachment2 == p && !ropes.Contains(rope))
						ropes.Add(rope);
				}
			}
		}
	}

	public bool IsGrabbed()
	{
		return this.grabber != null;
	}

	public void OnGrabbed(GostekGrab grab)
	{
		this.grabber = grab;
	}

	public void OnUnGrabbed(GostekGrab grab)
	{
		// Recalculating before clearing the grabber keeps the length the rope had at release.
		if (this.grabber && !this.grabber.manipulate)
			this.RecalculateJoints();
		this.grabber = null;
	}


	/// <summary>
	/// Server-only. The ids identify the far end in the same way as in RPC_MakeRope.
	/// </summary>
	public void Master_BreakRope(ushort ropeAttId2, ushort partId)
	{
        if (!Net.IsServer)
            return;

        NetworkRPC.Call(this, "RopeAttachment:RPC_BreakRope", 
			ropeAttId2, partId);
	}

	[PunRPC]
	protected void RPC_BreakRope(ushort ropeAttId2, ushort partId)
	{
		Net.Log("RPC_BreakRope " + ropeAttId2 + " " + partId);
		RopeAttachment ropeAtt2;
		Part part;
		// The result is ignored, so the search goes ahead with whatever ends were resolved; a null
		// part matches pairs that have no Part end.
		GetPartOrRopeAttachment(ropeAttId2, partId, out ropeAtt2, out part);
		RopePair rope = this.FindRope(ropeAtt2, part);
		if (rope != null)
		{
			this.PairBreak(rope);
		}
		else
		{
			Debug.LogWarning("RPC_BreakRope rope not found " + ropeAttId2 + " " + partId);
		}
	}

	public void WriteCreateData(BitPacker cd)
	{
		// The count covers skipped entries too, and each entry starts with a flag, so the reader
		// loops over exactly the same number. The record layout must match ReadCreateData field
		// for field.
		cd.WriteUShort((ushort)ropes.Count);
		for (int rr = 0; rr < ropes.Count; ++rr)
		{
			RopePair rp = this.ropes[rr];
			// Only the owner end writes a pair, so each rope is sent once.
			if (rp.broken || rp.ropeAttachment1 != this)
				cd.WriteBool(false);
			else
			{
				cd.WriteBool(true);
				cd.WriteFloat(this.transform.position.x);
				cd.WriteFloat(this.transform.position.y);
				cd.WriteFloat(rp.ropeAttachment2 ? rp.ropeAttachment2.transform.position.x : 0f);
				cd.WriteFloat(rp.ropeAttachment2 ? rp.ropeAttachment2.transform.position.y : 0f);
				cd.WriteFloat(rp.anchor1.x);
				cd.WriteFloat(rp.anchor1.y);
				cd.WriteFloat(rp.anchor2.x);
				cd.WriteFloat(rp.anchor2.y);
				cd.WriteFloat(rp.joint ? rp.joint.distance : 0f);
				cd.WriteFloat(rp.distance);
				cd.WriteUShort(rp.ropeAttachment2 ? rp.ropeAttachment2.net.Id : ushort.MaxValue);
				cd.WriteUShort(rp.partAttachment2 != null ? rp.partAttachment2.refId : ushort.MaxValue);
				// Only one radius is written; _MakeRope sets both radii from it.
				cd.WriteFloat(rp.radius1);
				cd.WriteStringASCII(rp.prefab);
			}
		}
	}

	public void ReadCreateData(BitPacker cd)
	{
		int num = cd.ReadUShort();
		for (int index = 0; index < num; ++index)
		{
			if (cd.ReadBool())
			{
				Vector2 a;
				a.x = cd.ReadFloat();
				a.y = cd.ReadFloat();
				Vector2 b;
				b.x = cd.ReadFloat();
				b.y = cd.ReadFloat();
				Vector2 anchor1;
				anchor1.x = cd.ReadFloat();
				anchor1.y = cd.ReadFloat();
				Vector2 anchor2;
				anchor2.x = cd.ReadFloat();
				anchor2.y = cd.ReadFloat();
				float jointDistance = cd.ReadFloat();
				float distance = cd.ReadFloat();
				ushort viewId2 = cd.ReadUShort();
				ushort partId = cd.ReadUShort();
				float radius = cd.ReadFloat();
				string ropePrefab = cd.ReadStringASCII();
				RopeAttachment ropeAtt2;
				Part part;
				if (GetPartOrRopeAttachment(viewId2, partId, out ropeAtt2, out part))
				{
					transform.position = a;
					if (ropeAtt2)
						ropeAtt2.transform.position = b;
					_MakeRope(part, ropeAtt2, anchor1, anchor2, ropePrefab, radius, jointDistance, distance);
				}
			}
		}
	}

	public Part GetAttachedPart()
	{
		if (!attachment)
			return null;
		return attachment.GetAttachedPart();
	}

	/// <summary>
	/// Compares only the ends, in either direction, plus the same Part. Broken pairs that have not
	/// been pruned still count. A rope to itself is never reported as a duplicate.
	/// </summary>
	public bool IsDuplicate(Part partOther, RopeAttachment ropeOther, Vector2 anchor1, Vector2 anchor2)
	{
		if (ropeOther == this)
			return false;
		anchor1 = transform.InverseTransformPoint(anchor1).AsVector2();
		anchor2 = ropeOther ? ropeOther.transform.InverseTransformPoint(anchor2).AsVector2() : Vector2.zero;
		foreach (RopePair rope in ropes)
		{
			if ((rope.ropeAttachment1 == this && rope.ropeAttachment2 == ropeOther || rope.ropeAttachment1 == ropeOther && rope.ropeAttachment2 == this) && rope.partAttachment2 == partOther)
				return true;
		}
		return false;
	}

	public bool CanMakeRope(Part partOther, RopeAttachment ropeOther, Vector2 anchor1, Vector2 anchor2)
	{
		return this.CanAttach() && !this.IsDuplicate(partOther, ropeOther, anchor1, anchor2) && this.CanAttachTo(partOther, ropeOther);
	}

	public bool CanAttach()
	{
		// Example: with onlyWhenAttachedToPart set and no ConstructAttachment, this returns false
		// whatever the count.
		return (!this.onlyWhenAttachedToPart || this.attachment && this.attachment.IsAttached()) && this.CanHaveMoreConnections();
	}

	public bool CanHaveMoreConnections()
	{
		return this.ropes.Count < this.maxConnections;
	}

	public virtual bool CanAttachTo(Part partOther, RopeAttachment ropeOther)
	{
		return true;
	}

	/// <summary>
	/// With no anchors configured, returns this transform. The strict &lt; keeps the first anchor
	/// when distances tie.
	/// </summary>
	public Transform GetClosestAnchor(Vector2 pos)
	{
		if (this.anchors.Length == 0)
			return this.transform;
		float closestSqrDistance = float.PositiveInfinity;
		Transform closest = this.transform;
		foreach (Transform anchor in this.anchors)
		{
			float sqrMagnitude = (pos - anchor.position.AsVector2()).sqrMagnitude;
			if (sqrMagnitude < closestSqrDistance)
			{
				closest = anchor;
				closestSqrDistance = sqrMagnitude;
			}
		}
		return closest;
	}

	public Vector2 GetClosestAnchorPos(Vector2 pos)
	{
		return this.GetClosestAnchor(pos).position.AsVector2();
	}

	private float GetActualDistance(RopePair rp)
	{
		// World distance from anchor1 on the owner to anchor2 on the far attachment, or to the
		// Part's pos; every pair has one of the two.
		return (rp.ropeAttachment1.transform.TransformPoint(rp.anchor1) - (rp.ropeAttachment2 ? rp.ropeAttachment2.transform.TransformPoint(rp.anchor2) : rp.partAttachment2.pos.AsVector3())).magnitude;
	}

	/// <summary>
	/// Takes the largest of the pairs' recorded distances and the pull constraints of the attached
	/// part; returns 0 when there are none.
	/// </summary>
	public float GetLongestRopeLength()
	{
		float longest = 0.0f;
		foreach (RopePair rope in this.ropes)
		{
			if (rope.distance > longest)
				longest = rope.distance;
		}
		Part attachedPart;
		if ((attachedPart = this.GetAttachedPart()) != null)
		{
			foreach (Constraint constraint in attachedPart.constraints)
			{
				if (constraint.pull && constraint.distance > longest)
					longest = constraint.distance;
			}
		}
		return longest;
	}

	/// <summary>
	/// First searches this list for a pair with exactly these far ends, then searches ropeAtt2's
	/// list for a pair it owns that points back at this.
	/// </summary>
	public RopePair FindRope(RopeAttachment ropeAtt2, Part part)
	{
		foreach (RopePair rope in this.ropes)
		{
			if (rope.ropeAttachment2 == ropeAtt2 && rope.partAttachment2 == part)
				return rope;
		}
		if (ropeAtt2 == null)
			return null;
		foreach (RopePair rope in ropeAtt2.ropes)
		{
            if (rope.ropeAttachment1 == ropeAtt2 && rope.ropeAttachment2 == this && rope.partAttachment2 == part)
                return rope;
		}
		return null;
	}

	/// <summary>
	/// Logs and returns null when the id has no object or no RopeAttachment.
	/// </summary>
	public static RopeAttachment GetRopeAttachmentFromViewId(ushort viewId)
	{
		GameObject gameObjectFromId = NetworkObject.GetGameObjectFromId(viewId);
		if (gameObjectFromId && gameObjectFromId.GetComponent<RopeAttachment>())
			return gameObjectFromId.GetComponent<RopeAttachment>();
		Debug.LogError("Rope attachment not found for " + viewId);
		return null;
	}

	/// <summary>
	/// Both out values start as null. The result is false only when a part id is given and not
	/// found.
	/// </summary>
	public static bool GetPartOrRopeAttachment(ushort viewId2, ushort partId, out RopeAttachment ropeAtt2, out Part part)
	{
		ropeAtt2 = null;
		part = null;
		// An id of 0 or ushort.MaxValue means none and is never looked up. A missing attachment is
		// only logged, and the result stays true.
		if (viewId2 > NetworkObject.INVALID_ID && viewId2 != ushort.MaxValue)
			ropeAtt2 = GetRopeAttachmentFromViewId(viewId2);
		if (partId > 0 && partId != ushort.MaxValue)
		{
			part = ConstructUtils.GetPart(ConstructManager.instance.parts, partId);
			if (part == null)
			{
				Debug.LogError("Part not found for rope " + partId);
				return false;
			}
		}
		return true;
	}

	/// <summary>
	/// Returns the first RopeAttachment among the part's attachments, or null.
	/// </summary>
	public static RopeAttachment GetRopeAttachmentFromPart(Part p)
	{
		if (p == null)
			return null;
		foreach (ConstructAttachment attachment in p.attachments)
		{
			RopeAttachment ropeAttachment = attachment.GetComponent<RopeAttachment>();
			if (ropeAttachment)
				return ropeAttachment;
		}
		return null;
	}

	[Serializable]
	public class RopePairEvent : UnityEvent<RopeAttachment.RopePair>
	{
	}

	[Serializable]
	public class RopePair
	{
		[NonSerialized]
		public float distance;
		public VerletRope rope;
		public Vector2 anchor1;
		public Vector2 anchor2;
		public DistanceJoint2D joint;
		public RopeAttachment ropeAttachment1;
		public RopeAttachment ropeAttachment2;
		public Part partAttachment2;
		public float radius1;
		public float radius2;
		public string prefab;
		[NonSerialized]
		public List<VerletRope> connected = new List<VerletRope>();
		[NonSerialized]
		public bool broken;
	}
}
