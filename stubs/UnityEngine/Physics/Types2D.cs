// Stand-in for the Unity engine's 2D physics value types, materials, joints and effectors (RaycastHit2D,
// Collision2D, ContactPoint2D, ContactFilter2D, PhysicsMaterial2D, *Joint2D, *Effector2D): stand-in; hits and
// contacts are filled by Physics2D, joints and effectors hold their values (Physics2D reads the effectors).
using System;

namespace UnityEngine {
    public struct RaycastHit2D {
        public Vector2 point { get; set; }
        public Vector2 normal { get; set; }
        public float distance { get; set; }
        public float fraction { get; set; }
        public Collider2D collider { get; internal set; }
        public Rigidbody2D rigidbody => collider != null ? collider.attachedRigidbody : null;
        public Transform transform => rigidbody != null ? rigidbody.transform : collider != null ? collider.transform : null;
        public static implicit operator bool(RaycastHit2D hit) => hit.collider != null;
    }

    public struct ContactPoint2D {
        public Vector2 point { get; internal set; }
        public Vector2 normal { get; internal set; }
        public float separation { get; internal set; }
        public float normalImpulse { get; internal set; }
        public Vector2 relativeVelocity { get; internal set; }
        public Collider2D collider { get; internal set; }
        public Collider2D otherCollider { get; internal set; }
        public Rigidbody2D rigidbody { get; internal set; }
        public Rigidbody2D otherRigidbody { get; internal set; }
        public bool enabled { get; internal set; }
    }

    public class Collision2D {
        readonly ContactPoint2D[] m_Contacts;
        internal Collision2D(Collider2D collider, Collider2D otherCollider, Rigidbody2D rigidbody, Rigidbody2D otherRigidbody,
            Vector2 relativeVelocity, ContactPoint2D[] contacts) {
            this.collider = collider; this.otherCollider = otherCollider; this.rigidbody = rigidbody; this.otherRigidbody = otherRigidbody;
            this.relativeVelocity = relativeVelocity; m_Contacts = contacts;
        }
        public Collider2D collider { get; }
        public Collider2D otherCollider { get; }
        public Rigidbody2D rigidbody { get; }
        public Rigidbody2D otherRigidbody { get; }
        public Vector2 relativeVelocity { get; }
        public GameObject gameObject => rigidbody != null ? rigidbody.gameObject : collider != null ? collider.gameObject : null;
        public Transform transform => rigidbody != null ? rigidbody.transform : collider != null ? collider.transform : null;
        public ContactPoint2D[] contacts => (ContactPoint2D[])m_Contacts.Clone();
        public int contactCount => m_Contacts.Length;
        public ContactPoint2D GetContact(int index) {
            if (index < 0 || index >= m_Contacts.Length) throw new ArgumentOutOfRangeException(nameof(index), "Cannot get contact at index " + index + ". There are " + m_Contacts.Length + " contact(s).");
            return m_Contacts[index];
        }
    }

    public struct ContactFilter2D {
        public bool useTriggers, useLayerMask;
        public LayerMask layerMask;
        public void SetLayerMask(LayerMask layerMask) { this.layerMask = layerMask; useLayerMask = true; }
    }

    public sealed class PhysicsMaterial2D : Object {
        public float friction = 0.4f;
        public float bounciness;
    }

    public class Joint2D : Behaviour {
        public Rigidbody2D connectedBody;
        public bool enableCollision;
    }

    public class AnchoredJoint2D : Joint2D {
        public Vector2 anchor, connectedAnchor;
        public bool autoConfigureConnectedAnchor = true;
    }

    public class DistanceJoint2D : AnchoredJoint2D {
        public float distance = 1f;
        public bool maxDistanceOnly, autoConfigureDistance = true;
    }

    public class FixedJoint2D : AnchoredJoint2D {
        public float dampingRatio, frequency;
    }

    public class HingeJoint2D : AnchoredJoint2D { }

    public class WheelJoint2D : AnchoredJoint2D { }

    public class TargetJoint2D : Joint2D {
        public Vector2 anchor, target;
        public float maxForce = 1000f, dampingRatio = 1f, frequency = 5f;
        public bool autoConfigureTarget = true;
    }

    public class Effector2D : Behaviour {
        public bool useColliderMask = true;
        public int colliderMask = Physics2D.AllLayers;
    }

    public class PlatformEffector2D : Effector2D {
        public bool useOneWay = true;
        public float surfaceArc = 180f, rotationalOffset;
    }

    public class SurfaceEffector2D : Effector2D {
        public float speed, forceScale = 0.1f;
    }
}
