/*
 * Declares the data model for buildable construct elements: settings structs mapped to JSON keys
 * and grouped under Element, a BuildElement naming a prefab with its cursor objects, and two forms
 * of one build action. Build refers to Parts and a BuildElement directly, while SyncBuild holds
 * the same placement, cursor and attachment values with integer indices in their place. Island
 * groups parts and constraints with sleep, sync and grounding flags.
 */
using UnityEngine;
using UnityEngine.Events;
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

public class Construct {
	public static readonly float Error = 0.001f;
	public static readonly float TooMuch = 10000f;

	/// <summary>
	/// Both enums are backed by short, so each value takes two bytes, which matches the "2 bytes"
	/// notes on the fields of Build and SyncBuild.
	/// </summary>
	[Serializable] public enum Placement : short { Single, Double, Connect, Rope, Triple }
	[Serializable] public enum CursorStyle : short { None, Illegal, TooFar, Single, Segment, Segment2, Segment3, Connect, Disconnect, Replace, Rope, DisconnectRope, Object, ConnectObjects, Cancel }

	/// <summary>
	/// Each JsonProperty maps a field to a capitalised JSON key. A key missing from the data leaves
	/// the field at its default value, so a rename on either side fails without an error.
	/// </summary>
	[Serializable] public struct Phys {
		[JsonProperty("Damp")] public float damp;
		[JsonProperty("GravityScale")] public float gravityScale;
		[JsonProperty("Mass")] public float mass;
	}

	[Serializable] public struct Building {
		[JsonProperty("MinLength")] public float minLength;
		[JsonProperty("DefaultLength")] public float defaultLength;
		[JsonProperty("MaxLength")] public float maxLength;
		[JsonProperty("MaxAngle")] public float maxAngle;
		[JsonProperty("SnapDistance")] public float snapDistance;
		[JsonProperty("MinAngleForDoubleSegment")] public float minAngleForDoubleSegment;
		[JsonProperty("MaxAngleForDoubleSegment")] public float maxAngleForDoubleSegment;
		[JsonProperty("CannotIntersectLayer")] public LayerMask cannotIntersectLayer;
		[JsonProperty("IgnoreOnBuilt")] public LayerMask ignoreOnBuilt;
		[JsonProperty("CanIntersect")] public bool canIntersect;

		// Prevent constraints from being built in each other
		[JsonProperty("CheckConstraintIntersection")] public bool checkConstraintIntersection;
		[JsonProperty("CannotConstraintIntersectLayer")] public LayerMask cannotConstraintIntersectLayer;
	}

	[Serializable] public struct Forces {
		[JsonProperty("Health")] public float health;

		[JsonProperty("Constraint")] public float constraint;

		[JsonProperty("Strength")] public float strength;

		[JsonProperty("ObjectCollisionVelocityTransfer")] public float objectCollisionVelocityTransfer;
		[JsonProperty("ObjectCollisionForceTransfer")] public float objectCollisionForceTransfer;
		[JsonProperty("ObjectCollisionDamageMinSpeed")] public float objectCollisionDamageMinSpeed;
		[JsonProperty("ObjectCollisionDamageModifer")] public float objectCollisionDamageModifer;

		[JsonProperty("ElementCollisionBreakForce")] public float elementCollisionBreakForce;
		[JsonProperty("ElementCollisionForceTransfer")] public float elementCollisionForceTransfer;

		[JsonProperty("DefaultExplodeForce")] public float defaultExplodeForce;
		[JsonProperty("StressExplodeForce")] public float stressExplodeForce;

		[JsonProperty("Pull")] public bool pull;
		[JsonProperty("Push")] public bool push;
	}

	[Serializable] public struct Effects {
		[JsonProperty("CamShakeAmount")] public float camShakeAmount;
		[JsonProperty("BuildSound")] public string buildSound;
		[JsonProperty("DestructSound")] public string destructSound;
		[JsonProperty("CreakSound")] public string creakSound;
		[JsonProperty("SquealSound")] public string squealSound; // sound of wheels under stress
	}

	[Serializable] public struct Behavior {
		[JsonProperty("CanBeReplaced")] public bool canBeReplaced;
		[JsonProperty("Resource")] public string resource;
		[JsonProperty("Cost")] public int cost;
	}

	/// <summary>
	/// Element is a class, so everything holding it shares one instance. Its Building, Phys, Forces
	/// and Behavior members are structs, though, and are copied when read into a local, so edits to
	/// such a copy do not reach the Element.
	/// </summary>
	[Serializable] public class Element {
		[JsonProperty("PrefabOffset")] public Vector3 prefabOffset;
		[JsonProperty("Placement")] public Placement placement;
		[JsonProperty("CollisionLayer")] public LayerMask collisionLayer;

		[JsonProperty("Building")] public Building building;
		[JsonProperty("Phys")] public Phys phys;
		[JsonProperty("Forces")] public Forces forces;
		[JsonProperty("Behavior")] public Behavior behavior;
	}
	/// <summary>
	/// Unlike name and prefab, cursor and cursorBody carry no JsonProperty name and are hidden from
	/// the Inspector.
	/// </summary>
	[Serializable] public class BuildElement {
		[JsonProperty("Name")] public string name;
		[JsonProperty("Prefab")] public string prefab;

		[HideInInspector] public GameObject[] cursor;
		[HideInInspector] public ConstructBody[] cursorBody;
	}
	public class Build {
		public CursorStyle cursorStyle; // 2 bytes
		public Part p1;
		public Part p2;
		public Vector2 destinationPos;
		public Vector2 cursorPosA;
		public Vector2 cursorPosB;

		public bool immobilizeOnGround;

		public BuildElement buildElement;
		// For changing a built element
		public Element cursorElement;

		// Attachments
		public int ropeAttachment;
		public int ropeAttachment2;
		public int partAttachment;
		public int cursorRopeAttachment;
		public int conAttachment1;
		public int conAttachment2;
	}
	/// <summary>
	/// Mirrors Build but swaps p1, p2 and buildElement for P1Index, P2Index and elementIndex, drops
	/// cursorElement and adds placement, so it holds only plain values.
	/// </summary>
	public class SyncBuild {
		public int P1Index;
		public int P2Index;
		public int elementIndex;
		public Vector2 destinationPos;
		public Placement placement; // (2 bytes required alignment)
		public CursorStyle cursorStyle; // 2 bytes
		public Vector2 cursorPosA;
		public Vector2 cursorPosB;
		public bool immobilizeOnGround;

		// Attachments
		public int ropeAttachment;
		public int ropeAttachment2;
		public int partAttachment;
		public int cursorRopeAttachment;
		public int conAttachment1;
		public int conAttachment2;
	}
	/// <summary>
	/// The parts and constraints lists are created with each Island, so they start empty rather
	/// than null.
	/// </summary>
	public class Island {
		public short id;
		public bool sleeping;
		public bool needsSync;
		public bool grounded;
		public List<Part> parts = new List<Part>();
		public List<Constraint> constraints = new List<Constraint>();
	}
	/// <summary>
	/// Adds no members; it only gives List&lt;Island&gt; its own named type.
	/// </summary>
	public class IslandList : List<Island> { }

	public static int SyncBuildSize = 66; // 44 + 22

}

/// <summary>
/// Unity cannot serialize the generic UnityEvent&lt;T&gt; itself, so this concrete Serializable
/// subclass is what lets such an event be shown and wired in the Inspector.
/// </summary>
[Serializable]
public class ConstructAttachmentEvent : UnityEvent<ConstructAttachment> { }
