// Stand-in for the Unity engine's 2D rigid body (UnityEngine.Rigidbody2D): replacement, the body is moved by
// Physics2D.Simulate at each fixed step; position and rotation are the Transform's.
using System;

namespace UnityEngine {
    public enum RigidbodyType2D { Dynamic = 0, Kinematic = 1, Static = 2 }
    [Flags] public enum RigidbodyConstraints2D { None = 0, FreezePositionX = 1, FreezePositionY = 2, FreezePosition = 3, FreezeRotation = 4, FreezeAll = 7 }
    public enum ForceMode2D { Force = 0, Impulse = 1 }

    public sealed class Rigidbody2D : Component {
        [SerializeField] Vector2 m_Velocity;
        [SerializeField] float m_AngularVelocity;
        [SerializeField] float m_Mass = 1f;
        public float angularDrag = 0.05f;
        public float gravityScale = 1f;
        public RigidbodyType2D bodyType = RigidbodyType2D.Dynamic;
        public bool simulated = true;
        public RigidbodyConstraints2D constraints;
        public bool useFullKinematicContacts;
        public PhysicsMaterial2D sharedMaterial;
        internal Vector2 force;
        internal float torque, rot;
        internal bool sleeping;

        public Rigidbody2D() { Physics2D.bodyVersion++; }
        void OnDestroy() { Physics2D.bodyVersion++; }

        public Vector2 velocity { get => m_Velocity; set { m_Velocity = value; sleeping = false; } }
        public float angularVelocity { get => m_AngularVelocity; set { m_AngularVelocity = value; sleeping = false; } }
        public float mass { get => m_Mass; set => m_Mass = Math.Max(1e-4f, value); }
        public bool isKinematic {
            get => bodyType == RigidbodyType2D.Kinematic;
            set => bodyType = value ? RigidbodyType2D.Kinematic : RigidbodyType2D.Dynamic;
        }
        public bool freezeRotation {
            get => (constraints & RigidbodyConstraints2D.FreezeRotation) != 0;
            set => constraints = value ? constraints | RigidbodyConstraints2D.FreezeRotation : constraints & ~RigidbodyConstraints2D.FreezeRotation;
        }

        /// <summary>
        /// This acts on the Transform straight away, whereas in Unity this property is the body's
        /// own pose and the Transform follows after the next simulation step.
        /// </summary>
        public Vector2 position {
            get => transform.position;
            set { Transform t = transform; t.position = new Vector3(value.x, value.y, t.position.z); }
        }

        // The body's angle in degrees, not wrapped (as the engine keeps it) while the Transform agrees with it.
        public float rotation {
            get { float z = transform.eulerAngles.z; if (Math.Abs(Mathf.DeltaAngle(rot, z)) > 1e-3f) rot = z; return rot; }
            set { rot = value; Vector3 e = transform.eulerAngles; transform.rotation = Quaternion.Euler(e.x, e.y, value); }
        }

        public void AddForce(Vector2 force, ForceMode2D mode = ForceMode2D.Force) {
            if (mode == ForceMode2D.Impulse) velocity += force / m_Mass; else { this.force += force; sleeping = false; }
        }

        public void AddTorque(float torque, ForceMode2D mode = ForceMode2D.Force) {
            if (mode == ForceMode2D.Impulse) angularVelocity += torque / Inertia() * Mathf.Rad2Deg; else { this.torque += torque; sleeping = false; }
        }

        public void AddForceAtPosition(Vector2 force, Vector2 position, ForceMode2D mode = ForceMode2D.Force) {
            AddForce(force, mode);
            AddTorque(Geo2D.Cross(position - Center(), force), mode);
        }

        public Vector2 GetPointVelocity(Vector2 point) {
            Vector2 r = point - Center(); float w = m_AngularVelocity * Mathf.Deg2Rad;
            return m_Velocity + new Vector2(-w * r.y, w * r.x);
        }

        public void Sleep() { m_Velocity = Vector2.zero; m_AngularVelocity = 0; sleeping = true; }
        public void WakeUp() { sleeping = false; }

        // Centre of mass: the mean of the centres of the attached solid colliders, else the position.
        internal Vector2 Center() {
            // Each collider counts once whatever its size, whereas Unity weights the centre of
            // mass by each collider's area and density.
            Vector2 c = Vector2.zero; int n = 0;
            foreach (var col in GetComponentsInChildren<Collider2D>())
                if (!col.isTrigger && col.attachedRigidbody == this) { var p = col.parts; if (p.Length == 0) continue; c += (col.aabbMin + col.aabbMax) * 0.5f; n++; }
            return n > 0 ? c / n : position;
        }

        // Moment of inertia from the attached shapes (exact for boxes and circles, close for capsules).
        internal float Inertia() {
            Vector2 c = Center(); float sum = 0; int n = 0;
            foreach (var col in GetComponentsInChildren<Collider2D>())
                if (!col.isTrigger && col.attachedRigidbody == this)
                    foreach (var part in col.parts) {
                        foreach (var q in part.p) { sum += (q - c).sqrMagnitude / 3f + part.r * part.r * 0.5f; n++; }
                    }
            return m_Mass * Math.Max(n > 0 ? sum / n : 0.1f, 1e-3f);
        }
    }
}
