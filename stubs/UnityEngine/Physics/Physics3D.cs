// Stand-in for the Unity engine's 3D physics (UnityEngine.Physics, Rigidbody, Collider, BoxCollider,
// MeshCollider, joints, RaycastHit, Collision): replacement for the queries (rays and spheres against the
// colliders' oriented boxes), stand-in for bodies and joints (they hold their values; nothing is simulated).
using System;
using System.Collections.Generic;

namespace UnityEngine {
    public enum RigidbodyInterpolation { None = 0, Interpolate = 1, Extrapolate = 2 }
    [Flags] public enum RigidbodyConstraints { None = 0, FreezePositionX = 2, FreezePositionY = 4, FreezePositionZ = 8, FreezeRotationX = 16, FreezeRotationY = 32, FreezeRotationZ = 64, FreezePosition = 14, FreezeRotation = 112, FreezeAll = 126 }
    public enum ForceMode { Force = 0, Impulse = 1, VelocityChange = 2, Acceleration = 5 }
    public enum QueryTriggerInteraction { UseGlobal = 0, Ignore = 1, Collide = 2 }

    public sealed class PhysicMaterial : Object {
    }

    public class Collider : Component {
        public bool enabled = true;
        public bool isTrigger;
        public PhysicMaterial material;
        public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>();

        // The collider's shape as a box in local space (false when it has none).
        internal virtual bool LocalBox(out Vector3 center, out Vector3 size) { center = size = Vector3.zero; return false; }

        public Bounds bounds {
            get {
                if (!LocalBox(out Vector3 c, out Vector3 s)) return new Bounds(transform.position, Vector3.zero);
                var b = new Bounds(transform.TransformPoint(c), Vector3.zero);
                for (int i = 0; i < 8; i++)
                    b.Encapsulate(transform.TransformPoint(c + Vector3.Scale(s * 0.5f, new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1))));
                return b;
            }
        }
    }

    public class BoxCollider : Collider {
        public Vector3 center;
        public Vector3 size = Vector3.one;
        internal override bool LocalBox(out Vector3 c, out Vector3 s) { c = center; s = size; return true; }
    }

    public class MeshCollider : Collider {
        public bool convex;
        public Mesh sharedMesh;

        /// <summary>
        /// Queries see only the mesh's bounding box, not its triangles, so rays and overlaps
        /// against a mesh that is not a box can hit empty corners that Unity's mesh collider would
        /// miss.
        /// </summary>
        internal override bool LocalBox(out Vector3 c, out Vector3 s) {
            Mesh m = sharedMesh != null ? sharedMesh : GetComponent<MeshFilter>()?.sharedMesh;
            Bounds b = m != null ? m.bounds : default;
            c = b.center; s = b.size;
            return m != null && m.vertices.Length > 0;
        }
    }

    public sealed class Rigidbody : Component {
        public Vector3 velocity, angularVelocity;
        public float mass = 1f;
        public bool isKinematic, detectCollisions = true;
        public RigidbodyInterpolation interpolation;
        /// <summary>
        /// No code here reads the constraints, whereas Unity stops motion and rotation on frozen
        /// axes.
        /// </summary>
        public RigidbodyConstraints constraints;

        /// <summary>
        /// This reads and writes the Transform directly, while Unity's Rigidbody.position moves the
        /// body and leaves the Transform to follow at the next physics step.
        /// </summary>
        public Vector3 position { get => transform.position; set => transform.position = value; }

        Vector3 Change(Vector3 f, ForceMode mode) =>
            mode == ForceMode.Force ? f * (Time.fixedDeltaTime / mass) : mode == ForceMode.Impulse ? f / mass
            : mode == ForceMode.Acceleration ? f * Time.fixedDeltaTime : f;

        /// <summary>
        /// Velocity changes at once here, with the mode converted through the fixed step, whereas
        /// Unity applies added forces during the next simulation step.
        /// </summary>
        public void AddForce(Vector3 force, ForceMode mode = ForceMode.Force) { if (!isKinematic) velocity += Change(force, mode); }
        /// <summary>
        /// Torque is divided by mass, where Unity uses the body's inertia tensor, so angular speeds
        /// differ for any body whose inertia is not simply its mass.
        /// </summary>
        public void AddTorque(Vector3 torque, ForceMode mode = ForceMode.Force) { if (!isKinematic) angularVelocity += Change(torque, mode); }

        public void AddForceAtPosition(Vector3 force, Vector3 position, ForceMode mode = ForceMode.Force) {
            AddForce(force, mode);
            AddTorque(Vector3.Cross(position - this.position, force), mode);
        }

        public void AddExplosionForce(float explosionForce, Vector3 explosionPosition, float explosionRadius, float upwardsModifier = 0f, ForceMode mode = ForceMode.Force) {
            Vector3 from = explosionPosition - Vector3.up * upwardsModifier, d = position - from;
            float dist = d.magnitude;
            if (explosionRadius > 0f && dist > explosionRadius) return;
            float scale = explosionRadius > 0f ? 1f - dist / explosionRadius : 1f;
            AddForce((dist > 1e-6f ? d / dist : Vector3.up) * (explosionForce * scale), mode);
        }
    }

    public class Joint : Component {
        public Rigidbody connectedBody;
        public float breakForce = float.PositiveInfinity, breakTorque = float.PositiveInfinity;
    }

    public class CharacterJoint : Joint { }

    public struct RaycastHit {
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public Collider collider { get; internal set; }
        public Transform transform => collider != null ? collider.transform : null;
        public Rigidbody rigidbody => collider != null ? collider.attachedRigidbody : null;
    }

    public struct ContactPoint {
        public Vector3 point { get; internal set; }
        public Vector3 normal { get; internal set; }
        public Collider thisCollider { get; internal set; }
        public Collider otherCollider { get; internal set; }
    }

    // Nothing simulates 3D bodies, so no Collision is ever made; the type is there for the game's handlers.
    public class Collision {
        ContactPoint[] m_Contacts = new ContactPoint[0];
        public Collider collider { get; internal set; }
        public Vector3 relativeVelocity { get; internal set; }
        public ContactPoint[] contacts => (ContactPoint[])m_Contacts.Clone();
        public ContactPoint GetContact(int index) => m_Contacts[index];
    }

    public static class Physics {
        public const int DefaultRaycastLayers = -5, AllLayers = -1;
        public static Vector3 gravity { get; set; } = new Vector3(0f, -9.81f, 0f);   // reset by Physics2D.ResetState
        public static bool queriesHitTriggers { get; set; } = true;

        static IEnumerable<Collider> Candidates(int mask, QueryTriggerInteraction q) {
            bool triggers = q == QueryTriggerInteraction.Collide || (q == QueryTriggerInteraction.UseGlobal && queriesHitTriggers);
            foreach (var c in Engine.Live<Collider>())
                if (c != null && c.enabled && (triggers || !c.isTrigger) && (mask & (1 << c.gameObject.layer)) != 0 && c.gameObject.activeInHierarchy)
                    yield return c;
        }

        // Ray against the collider's box, in the box's local space (slab test); distance in world units.
        static bool Hit(Collider c, Vector3 origin, Vector3 dir, float max, out RaycastHit hit) {
            hit = default;
            if (!c.LocalBox(out Vector3 center, out Vector3 size)) return false;
            Transform t = c.transform;
            Vector3 o = t.InverseTransformPoint(origin) - center, d = t.InverseTransformDirection(dir);
            Vector3 s = t.lossyScale; d = new Vector3(d.x / Nz(s.x), d.y / Nz(s.y), d.z / Nz(s.z));
            float t0 = 0f, t1 = float.PositiveInfinity; int axis = -1; float sign = 0;
            for (int i = 0; i < 3; i++) {
                float h = Math.Abs(size[i]) * 0.5f;
                if (Math.Abs(d[i]) < 1e-9f) { if (o[i] < -h || o[i] > h) return false; continue; }
                float a = (-h - o[i]) / d[i], b = (h - o[i]) / d[i];
                float sg = -1f;
                if (a > b) { (a, b) = (b, a); sg = 1f; }
                if (a > t0) { t0 = a; axis = i; sign = sg; }
                t1 = Math.Min(t1, b);
                if (t0 > t1) return false;
            }
            if (axis < 0) return false;   // a ray starting inside a collider does not hit it
            Vector3 local = o + d * t0 + center;
            Vector3 p = t.TransformPoint(local);
            float dist = (p - origin).magnitude;
            if (dist > max) return false;
            Vector3 n = t.TransformDirection(new Vector3(axis == 0 ? sign : 0, axis == 1 ? sign : 0, axis == 2 ? sign : 0)).normalized;
            hit = new RaycastHit { point = p, normal = n, distance = dist, collider = c };
            return true;
        }

        static float Nz(float v) => Math.Abs(v) < 1e-9f ? 1e-9f : v;

        static List<RaycastHit> All(Vector3 origin, Vector3 direction, float maxDistance, int mask, QueryTriggerInteraction q) {
            var hits = new List<RaycastHit>();
            if (direction.sqrMagnitude < 1e-12f) return hits;
            Vector3 d = direction.normalized;
            foreach (var c in Candidates(mask, q)) if (Hit(c, origin, d, maxDistance, out var h)) hits.Add(h);
            return hits;
        }

        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) {
            var hits = All(ray.origin, ray.direction, maxDistance, layerMask, queryTriggerInteraction);
            hits.Sort((a, b) => a.distance.CompareTo(b.distance));
            hitInfo = hits.Count > 0 ? hits[0] : default;
            return hits.Count > 0;
        }

        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) {
            var hits = All(origin, direction, maxDistance, layerMask, queryTriggerInteraction);
            int n = Math.Min(hits.Count, results.Length);
            for (int i = 0; i < n; i++) results[i] = hits[i];
            return n;
        }

        public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results, int layerMask = AllLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) {
            int n = 0;
            foreach (var c in Candidates(layerMask, queryTriggerInteraction)) {
                if (n >= results.Length) break;
                if (!c.LocalBox(out Vector3 center, out Vector3 size)) continue;
                // Closest point of the box to the sphere's centre, in local space, measured back in world units.
                Transform t = c.transform;
                Vector3 o = t.InverseTransformPoint(position) - center, h = size * 0.5f;
                Vector3 q = new Vector3(Mathf.Clamp(o.x, -Math.Abs(h.x), Math.Abs(h.x)), Mathf.Clamp(o.y, -Math.Abs(h.y), Math.Abs(h.y)), Mathf.Clamp(o.z, -Math.Abs(h.z), Math.Abs(h.z)));
                if ((t.TransformPoint(q + center) - position).sqrMagnitude <= radius * radius) results[n++] = c;
            }
            return n;
        }
    }
}
