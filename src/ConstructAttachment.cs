/*
 * Lets an object held by a player attach to a free construct part and ride along with it. While a
 * controller holds it, each physics step finds the closest part to the aim point and checks reach
 * and drop rules. On Fire1 the player dashes to that part, and the dash coroutine sends an RPC
 * whose handler calls AttachToPart. Attaching parents the object to the part, may add a joint,
 * changes kinematics, colliders and layer, and registers with the part and the bridge; Detach
 * undoes each of these. While attached, FixedUpdate pins the body to the part, and manager events,
 * death and network create data keep the attachment current.
 */
using System.Collections;
using ZionBandwidthOptimizer.BitPacking;
using GraphicDNA;
using UnityEngine;
using UnityEngine.Events;

[DisallowMultipleComponent]
public class ConstructAttachment : ButtonsItem
{
	/// <summary>
	/// Chooses the joint added on attach: None adds no joint, Hinge pins the body at the part's
	/// position, and Target adds a TargetJoint2D whose target FixedUpdate moves to the part every
	/// step.
	/// </summary>
	[System.Serializable]
	public enum Type
	{
		None,
		Hinge,
		Target
	}

	/// <summary>
	/// Current attachment; a null part means detached, and the joint stays null for Type.None.
	/// </summary>
	private struct Attached
	{
		public Joint2D joint;

		public Part part;
	}

	/// <summary>
	/// The candidate part under the aim point while held, and the last part left by Detach, which
	/// CanAttach rejects until ignorePartSecs have passed since detachedTime.
	/// </summary>
	private struct Grabbed
	{
		public Part part;

		public bool canAttach;

		public bool inDistance;

		public Part ignorePart;

		public float detachedTime;
	}

	/// <summary>
	/// Who holds the object: controls is set by SetGrabber, gostekGrab is looked up again from it
	/// each FixedUpdate, and cursor is the candidate's world position that OnGUI draws.
	/// </summary>
	private struct Grabber
	{
		public Controls controls;

		public GostekGrab gostekGrab;

		public Vector2 cursor;
	}

	public Type type;

	/// <summary>
	/// Example: detaching at Time.time 10 with 1.5 makes the same part attachable again once
	/// Time.time passes 11.5.
	/// </summary>
	public float ignorePartSecs = 1.5f;

	public bool attachmentLayer = true;

	public string searchTag = "Buildable";

	public bool kinematic;

	public bool disableColliders;

	/// <summary>
	/// Passed to GostekGrab.CanDrop; when that returns false the candidate shows red and Fire1 does
	/// not attach.
	/// </summary>
	public LayerMask cantDropOn;

	public bool fixedAngle;

	[System.NonSerialized]
	public float fixedAngleAdd;

	private bool freezeRotation;

	private LayerMask originalLayer;

	public bool searchParent;

	private Grabber grabber;

	private Grabbed grabbed;

	private Attached attached;

	private IgnoreCollisions ignore;

	[System.NonSerialized]
	public Rigidbody2D body;

	[System.NonSerialized]
	public Collider2D[] colliders;

	[System.NonSerialized]
	public StandardObject standard;

	[System.NonSerialized]
	public ConstructPhysicsBridge bridge;

	[System.NonSerialized]
	public ConstructAttachmentEvent Detached;

	[System.NonSerialized]
	public ConstructAttachmentEvent Attachd;

	/// <summary>
	/// Caches components and creates both events before anything can attach; the colliders gathered
	/// here are the ones IgnoreCollisions and Detach work on.
	/// </summary>
	protected override void Awake()
	{
		base.Awake();
		body = GetComponent<Rigidbody2D>();
		standard = GetComponent<StandardObject>();
		standard.Died.AddListener(OnDied);
		bridge = GetComponent<ConstructPhysicsBridge>();
		Detached = new ConstructAttachmentEvent();
		Attachd = new ConstructAttachmentEvent();
		colliders = GetComponentsInChildren<Collider2D>();
		ignore = new IgnoreCollisions(colliders, disableColliders, body);
		NetworkObject.AssignEvents(this, WriteCreateData, ReadCreateData);
	}

	protected override void Start()
	{
		base.Start();
		// Manager events keep collisions ignored against bodies built on the attached part, and
		// detach or re-base the angle when its constraints are deleted.
		ConstructManager.instance.NewBody.AddListener(OnNewBody);
		ConstructManager.instance.DelConstraint.AddListener(OnDelCon);
	}

	protected override void OnDestroy()
	{
		base.OnDestroy();
		standard.Died.RemoveListener(OnDied);
		// While the object or the game is being torn down, Detach and listener removal are
		// skipped.
		if (ConstructManager.instance && !Persistent.DESTROYED && !MultiTagsHelperMethods.HasTag(gameObject, StandardObject.DESTROYED))
		{
			Detach();
			ConstructManager.instance.NewBody.RemoveListener(OnNewBody);
			ConstructManager.instance.DelConstraint.RemoveListener(OnDelCon);
		}
	}

	protected override void FixedUpdate()
	{
		base.FixedUpdate();
		// When the grabber switches to manipulate mode with nothing attached, Master_Drop releases
		// the body.
		if (grabber.controls)
		{
			grabber.gostekGrab = grabber.controls.GetComponent<GostekGrab>();
			OnGrabbed();
			if (grabber.gostekGrab && attached.part == null && grabber.gostekGrab.manipulate)
			{
				grabber.gostekGrab.Master_Drop(body);
			}
		}
		if (attached.part != null)
		{
			// Position and velocity follow the part every step; GetVelocity is divided by
			// fixedDeltaTime to turn the value into units per second.
			body.position = attached.part.pos;
			if (type == Type.Target)
			{
				((TargetJoint2D)attached.joint).target = attached.part.pos;
			}
			// Spin is folded into fixedAngleAdd and zeroed, so rotation stays offset plus
			// constraint angle; e.g. offset 30 and constraint angle -90 give -60, and 10 degrees
			// per second over a 0.02 step adds 0.2 to the offset.
			if (fixedAngle && attached.part.constraints.Count > 0)
			{
				Constraint parent = attached.part.constraints[0];
				float constraintAngle = GetConstraintAngle(parent);
				fixedAngleAdd += body.angularVelocity * Time.fixedDeltaTime;
				body.rotation = fixedAngleAdd + constraintAngle;
				body.angularVelocity = 0f;
			}
			body.velocity = attached.part.GetVelocity() / Time.fixedDeltaTime;
		}
		if (Time.time - grabbed.detachedTime > ignorePartSecs)
		{
			grabbed.ignorePart = null;
		}
		ignore.Update();
	}

	public bool IsAttached()
	{
		return attached.part != null;
	}

	public Part GetAttachedPart()
	{
		return attached.part;
	}

	public bool IsGrabbed()
	{
		// True only while a controller is assigned, since FixedUpdate looks up gostekGrab only
		// from controls.
		return grabber.gostekGrab != null;
	}

	public void SetGrabber(Controls controls)
	{
		// Clearing first drops any candidate, so SetGrabber(null) fully releases the object.
		CleanGlobals();
		grabber.controls = controls;
	}

	private void OnGrabbed()
	{
		if (grabber.controls != null && grabber.gostekGrab != null && !grabber.gostekGrab.manipulate)
		{
			// Searches within 1.4 of the aim point; no search runs while the grabber is in
			// manipulate mode.
			grabbed.part = ConstructUtils.GetClosestPart(ConstructManager.instance.parts, grabber.controls.input.aimWorld, grabber.controls.input.aimWorld, 1.4f, null);
			if (grabbed.part != null)
			{
				TryAttach();
			}
			else
			{
				grabbed.part = null;
			}
		}
	}

	private void TryAttach()
	{
		if (!CanAttach(grabbed.part))
		{
			// A rejected part is cleared so OnGUI draws no ring for it.
			grabbed.part = null;
		}
		if (grabbed.part == null)
		{
			return;
		}
		grabber.cursor = grabbed.part.pos;
		// Example: with maxDistance 5, a part 4 away is in reach and one 6 away shows the too-far
		// line.
		grabbed.inDistance = (grabber.gostekGrab.transform.position.AsVector2() - grabbed.part.pos).magnitude < grabber.gostekGrab.maxDistance;
		grabbed.canAttach = grabber.gostekGrab.CanDrop(cantDropOn);
		if (grabbed.inDistance)
		{
			if (grabber.gostekGrab.cursorCarry)
			{
				// With cursorCarry the held body snaps onto the part, tinted green if it can be
				// dropped and red if not.
				grabber.gostekGrab.overridePlacement = true;
				grabber.gostekGrab.SetGrabbedBodyPosition(body, grabbed.part.pos);
				grabber.gostekGrab.overrideColor = (grabbed.canAttach ? new Color(0.4f, 0.8f, 0.1f) : Color.red);
			}
			// Only the local controller starts an attach, and only on the frame Fire1 is pressed;
			// AttachToPartDash runs when the dash arrives, and OnDashBlocked only waits one frame.
			if (grabber.controls.IsLocal() && grabber.controls.JustPressed(InputCode.Fire1) && grabbed.canAttach)
			{
				GostekUse gostekUse = grabber.gostekGrab.GetComponent<GostekUse>();
				if (!gostekUse.rpcLocked)
				{
					gostekUse.DashUse(grabbed.part.pos, gostekUse.dashSecs, GostekUse.DashType.StopOnObstacles, 0f, gostekUse.dashMinDistance, AttachToPartDash(grabbed.part, body.rotation), OnDashBlocked());
				}
			}
		}
	}

	private bool CanAttach(Part p)
	{
		// A part with any attachment is refused, so each part carries at most one.
		return p != null && p != grabbed.ignorePart && p.attachments.Count == 0;
	}

	private IEnumerator OnDashBlocked()
	{
		yield return null;
	}

	private IEnumerator AttachToPartDash(Part part, float angle)
	{
		// Needs at least one constraint on the part; e.g. body at 45 and constraint angle 15 store
		// an offset of 30. GostekUse stays locked until RPC_AttachToPart unlocks it.
		if (fixedAngle)
		{
			Constraint parent = part.constraints[0];
			float constraintAngle = GetConstraintAngle(parent);
			fixedAngleAdd = angle - constraintAngle;
		}
		else
		{
			fixedAngleAdd = angle;
		}
		NetworkRPC.Call(this, "RPC_AttachToPart", part.refId, fixedAngleAdd);
		if (grabber.controls)
		{
			grabber.controls.GetComponent<GostekUse>().Lock();
		}
		yield return null;
	}

	[PunRPC]
	private void RPC_AttachToPart(ushort partId, float angle)
	{
		if (grabber.controls)
		{
			grabber.controls.GetComponent<GostekUse>().Unlock();
		}
		Part part = ConstructUtils.GetPart(ConstructManager.instance.parts, partId);
		if (part != null)
		{
			if (CanAttach(part))
			{
				AttachToPart(part, angle);
			}
		}
		else
		{
			Debug.LogError("RPC_AttachToPart: attach part not found id " + partId);
		}
	}

	public void AttachToPart(Part part, float angle)
	{
		if (part == null)
		{
			return;
		}
		// When already attached this call only detaches; the new part is not attached until
		// AttachToPart is called again.
		if (attached.part != null)
		{
			Detach();
			return;
		}
		angle = Maths.ClampRotation(angle);
		// The server with sync enabled forwards the attach before applying it locally.
		if (Net.IsServer && ConstructManager.instance.syncEnabled)
		{
			ConstructManager.instance.sync.Master_SendAttachToPart(this, part, angle);
		}
		if (grabber.gostekGrab)
		{
			grabber.gostekGrab.Drop(body, false);
			UberAudio.AudioManager.Instance.Play("Attach:Generic", gameObject);
		}
		SetGrabber(null);
		ignore.IgnoreConstructCollisions(part, colliders, true);
		transform.parent = part.GetGameObject().transform;
		transform.position = part.pos;
		// With fixedAngle the angle here is the offset, so this rotation holds only until
		// FixedUpdate adds the constraint angle.
		body.rotation = (fixedAngleAdd = angle);
		transform.rotation = Quaternion.Euler(0f, 0f, angle);
		body.velocity = Vector2.zero;
		body.angularVelocity = 0f;
		freezeRotation = body.freezeRotation;
		// Constraints are cleared so the body can be moved by the part and the joint.
		body.constraints = RigidbodyConstraints2D.None;
		if (type != Type.None)
		{
			GameObject partObject = part.GetGameObject();
			if (type == Type.Hinge)
			{
				HingeJoint2D hingeJoint2D = gameObject.AddComponent<HingeJoint2D>();
				hingeJoint2D.connectedBody = partObject.GetComponent<Rigidbody2D>();
				// Both anchors are at the origins, which coincide once the body sits at part.pos.
				hingeJoint2D.anchor = (hingeJoint2D.connectedAnchor = Vector2.zero);
				attached.joint = hingeJoint2D;
			}
			else if (type == Type.Target)
			{
				TargetJoint2D targetJoint2D = gameObject.AddComponent<TargetJoint2D>();
				attached.joint = targetJoint2D;
				targetJoint2D.connectedBody = partObject.GetComponent<Rigidbody2D>();
				targetJoint2D.maxForce = 1000f;
				targetJoint2D.dampingRatio = 1f;
				targetJoint2D.frequency = 100000f;
			}
		}
		// Set after the joint exists, because FixedUpdate treats a non-null part as attached and
		// casts the joint for Target.
		attached.part = part;
		if (bridge)
		{
			bridge.AddPart(part);
		}
		part.AddAttachment(this);
		if (kinematic)
		{
			body.isKinematic = true;
			body.useFullKinematicContacts = true;
		}
		if (disableColliders)
		{
			// Only the first collider is turned off, and Detach turns the same one back on.
			colliders[0].enabled = false;
		}
		// freezeRotation (saved before the constraints are cleared) and the layer are saved so Detach
		// can restore them; attaching twice without a Detach would overwrite the saved values.
		body.freezeRotation = false;
		originalLayer = gameObject.layer;
		if (attachmentLayer)
		{
			gameObject.layer = LayerMask.NameToLayer("Attachment");
		}
		Attachd.Invoke(this);
	}

	/// <summary>
	/// Does nothing when detached; Detached is raised first, while attached.part is still set.
	/// </summary>
	public void Detach()
	{
		if (attached.part != null)
		{
			Detached.Invoke(this);
			ignore.IgnoreConstructCollisions(attached.part, colliders, false);
			if (kinematic)
			{
				body.isKinematic = false;
			}
			if (disableColliders)
			{
				colliders[0].enabled = true;
			}
			transform.parent = null;
			body.freezeRotation = freezeRotation;
			if (attachmentLayer)
			{
				gameObject.layer = originalLayer;
			}
			if (attached.joint)
			{
				attached.joint.enabled = false;
				// The joint is disabled at once because Destroy takes effect later in the frame.
				Object.Destroy(attached.joint);
			}
			if (bridge)
			{
				bridge.RemovePart(attached.part);
			}
			// No sound when the object has no health left, as on the OnDied path.
			if ((float)standard.Health > 0f)
			{
				UberAudio.AudioManager.Instance.Play("Detach:Generic", gameObject);
			}
			grabbed.detachedTime = Time.time;
			grabbed.ignorePart = attached.part;
			attached.part.RemoveAttachment(this);
			attached.part.Awaken();
			attached.joint = null;
			attached.part = null;
		}
	}

	private void CleanGlobals()
	{
		grabber.controls = null;
		grabbed.part = null;
		grabber.gostekGrab = null;
	}

	/// <summary>
	/// When a body is built on a constraint touching the attached part, collisions with that body
	/// and with the part at its other end are ignored.
	/// </summary>
	private void OnNewBody(ConstructBody cbody)
	{
		Constraint constraint = cbody.constraint;
		if (attached.part != null && (constraint.p1 == attached.part || constraint.p2 == attached.part))
		{
			ignore.IgnoreConstraint(constraint);
			if (constraint.p1 == attached.part)
			{
				ConstructUtils.PartIgnoreColliders(constraint.p2, colliders);
			}
			else if (constraint.p2 == attached.part)
			{
				ConstructUtils.PartIgnoreColliders(constraint.p1, colliders);
			}
		}
	}

	private void OnDelCon(Constraint c)
	{
		Part part = attached.part;
		if (part != null)
		{
			// Detaches when the part has at most one constraint left and the deleted one touched
			// it.
			if (part.constraints.Count <= 1 && (c.p1 == part || c.p2 == part))
			{
				Detach();
			}
			// When the reference constraint goes, the offset is re-based on the next one so
			// rotation stays the same; e.g. angles 10 and 40 with offset 30 give offset 0, and
			// 0+40 equals 30+10.
			if (part.constraints.Count > 1 && c == part.constraints[0])
			{
				float constraintAngle = GetConstraintAngle(c);
				float constraintAngle2 = GetConstraintAngle(part.constraints[1]);
				float angleDelta = constraintAngle2 - constraintAngle;
				fixedAngleAdd -= angleDelta;
			}
		}
	}

	private float GetConstraintAngle(Constraint c)
	{
		return 0f - Maths.Angle(c.GetDelta());
	}

	private void OnDied(StandardObject died, Player damageOwner)
	{
		Detach();
	}

	public void WriteCreateData(BitPacker cd)
	{
		// Writes the part refId, or -1 when detached, then the offset; ReadCreateData reads them
		// in the same order.
		cd.WriteShort((short)((attached.part == null) ? (-1) : attached.part.refId));
		cd.WriteShortFloat(fixedAngleAdd);
	}

	public void ReadCreateData(BitPacker cd)
	{
		short partId = cd.ReadShort();
		float angle = cd.ReadShortFloat();
		if (partId >= 0)
		{
			Part part = ConstructUtils.GetPart(ConstructManager.instance.parts, partId);
			if (part != null)
			{
				AttachToPart(part, angle);
			}
			else
			{
				Debug.LogError("ConstructAttachment: attach part not found on createdata; id " + partId + " name " + gameObject.name);
			}
		}
	}

	private void OnGUI()
	{
		GameObject hudObject = (HUD.instance ? HUD.instance.gameObject : null);
		// Drawing happens only for a local controller with the HUD shown and the cursor hidden;
		// otherwise the viewport is reset.
		if (Global.NoHUD || hudObject == null || grabber.controls == null || !grabber.controls.IsLocal() || Cursor.visible)
		{
			Drawing2D.ClearViewport();
			return;
		}
		if (grabbed.part != null && grabber.gostekGrab)
		{
			RectTransform hudRect = hudObject.GetComponent<RectTransform>();
			Drawing2D.SetViewport(Drawing2D.GetWorldRect(hudRect).position, Screen.width, Screen.height);
			// The ring is white only when the part is both in reach and droppable.
			Color color = (grabbed.inDistance && grabbed.canAttach) ? Color.white : Color.red;
			Drawing2D.DrawCircle(Drawing2D.WorldToCanvas(grabber.cursor, hudRect), 16f, 16, color, 8f);
			if (!grabbed.inDistance)
			{
				GostekUse.DrawTooFar(grabber.gostekGrab.transform.position, grabber.cursor, grabber.gostekGrab.maxDistance, Color.red, hudRect);
			}
			Drawing2D.ClearViewport();
		}
	}
}
