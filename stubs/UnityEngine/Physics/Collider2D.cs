// Stand-in for the Unity engine's 2D colliders (Collider2D, Box/Circle/Capsule/Polygon/EdgeCollider2D):
// replacement, real shapes in world space from the Transform (position, rotation, lossy scale).
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace UnityEngine {
    public enum CapsuleDirection2D { Vertical = 0, Horizontal = 1 }

    public abstract class Collider2D : Behaviour {
        [SerializeField] bool m_IsTrigger;
        [SerializeField] Vector2 m_Offset;
        public PhysicsMaterial2D sharedMaterial;
        public bool usedByEffector;

        internal int shapeVersion;
        Part2D[] cParts; Vector2 cMin, cMax; Vector3 cPos, cScale; Quaternion cRot; int cVer = -1, cId, cBodyVer = -1;
        Rigidbody2D cBody; Transform cParent;

        protected Collider2D() { Physics2D.Added(this); }
        void OnEnable() { Physics2D.Added(this); }
        void OnDisable() { Physics2D.Gone(this); }
        internal void Changed() { shapeVersion++; Physics2D.Added(this); }

        public bool isTrigger { get => m_IsTrigger; set => m_IsTrigger = value; }
        public Vector2 offset { get => m_Offset; set { m_Offset = value; Changed(); } }

        public Rigidbody2D attachedRigidbody {
            get { Refresh(); return cBody; }
        }

        public Bounds bounds {
            get {
                Refresh();
                if (cParts.Length == 0) return new Bounds(transform.position, Vector3.zero);
                Vector2 c = (cMin + cMax) * 0.5f, s = cMax - cMin;
                return new Bounds(new Vector3(c.x, c.y, transform.position.z), new Vector3(s.x, s.y, 0f));
            }
        }

        internal Part2D[] parts { get { Refresh(); return cParts; } }
        internal Part2D[] partsNow => cParts;
        internal Rigidbody2D body => cBody;
        internal Vector2 aabbMin => cMin;
        internal Vector2 aabbMax => cMax;

        // Rebuilds the world shape when the transform or the shape changed (the cache is per instance, so a
        // copy made by Instantiate rebuilds its own).
        internal void Refresh() {
            Transform t = transform;
            Vector3 p = t.position, s = t.lossyScale; Quaternion q = t.rotation;
            int id = RuntimeHelpers.GetHashCode(this);
            bool moved = cParts == null || cId != id || cVer != shapeVersion || !Same(p, cPos) || !Same(s, cScale)
                || q.x != cRot.x || q.y != cRot.y || q.z != cRot.z || q.w != cRot.w;
            Transform parent = t.parent;
            if (cId != id || !ReferenceEquals(parent, cParent) || cBodyVer != Physics2D.bodyVersion || (cBody is object && cBody == null)) {
                cBody = null;
                for (var up = t; up != null && cBody == null; up = up.parent) cBody = up.GetComponent<Rigidbody2D>();
                cBodyVer = Physics2D.bodyVersion; cParent = parent;
            }
            if (!moved) return;
            cId = id; cVer = shapeVersion; cPos = p; cScale = s; cRot = q;
            var list = new List<Part2D>();
            Build(list, t);
            cParts = list.ToArray();
            cMin = new Vector2(float.MaxValue, float.MaxValue); cMax = -cMin;
            foreach (var part in cParts) { cMin = Vector2.Min(cMin, part.min); cMax = Vector2.Max(cMax, part.max); }
        }

        static bool Same(Vector3 a, Vector3 b) => a.x == b.x && a.y == b.y && a.z == b.z;

        internal abstract void Build(List<Part2D> parts, Transform t);

        internal Vector2 World(Transform t, Vector2 local) => t.TransformPoint(new Vector3(local.x + m_Offset.x, local.y + m_Offset.y, 0f));

        internal static float MaxScale(Transform t) { Vector3 s = t.lossyScale; return Math.Max(Math.Abs(s.x), Math.Abs(s.y)); }

        internal bool Live => this != null && enabled && gameObject.activeInHierarchy && (attachedRigidbody == null || attachedRigidbody.simulated);

        public Vector2 ClosestPoint(Vector2 position) {
            Vector2 best = position; float bd = float.MaxValue;
            foreach (var part in parts) {
                Vector2 c = Geo2D.ClosestPoint(part, position); float d = (c - position).sqrMagnitude;
                if (d < bd) { bd = d; best = c; }
            }
            return best;
        }

        public bool IsTouchingLayers(int layerMask = Physics2D.AllLayers) => Physics2D.Touching(this, layerMask);
    }

    public class BoxCollider2D : Collider2D {
        [SerializeField] Vector2 m_Size = Vector2.one;
        [SerializeField] float m_EdgeRadius;
        public Vector2 size { get => m_Size; set { m_Size = value; Changed(); } }

        internal override void Build(List<Part2D> parts, Transform t) {
            Vector2 h = m_Size * 0.5f;
            parts.Add(new Part2D(new[] { World(t, new Vector2(-h.x, -h.y)), World(t, new Vector2(h.x, -h.y)),
                World(t, new Vector2(h.x, h.y)), World(t, new Vector2(-h.x, h.y)) }, m_EdgeRadius));
        }
    }

    public class CircleCollider2D : Collider2D {
        [SerializeField] float m_Radius = 0.5f;
        public float radius { get => m_Radius; set { m_Radius = value; Changed(); } }

        internal override void Build(List<Part2D> parts, Transform t) =>
            parts.Add(new Part2D(new[] { World(t, Vector2.zero) }, m_Radius * MaxScale(t)));
    }

    public class CapsuleCollider2D : Collider2D {
        [SerializeField] Vector2 m_Size = new Vector2(0.5f, 1f);
        [SerializeField] CapsuleDirection2D m_Direction;
        public Vector2 size { get => m_Size; set { m_Size = value; Changed(); } }
        public CapsuleDirection2D direction { get => m_Direction; set { m_Direction = value; Changed(); } }

        internal override void Build(List<Part2D> parts, Transform t) {
            Vector3 s = t.lossyScale;
            parts.Add(Physics2D.Capsule(World(t, Vector2.zero), new Vector2(m_Size.x * Math.Abs(s.x), m_Size.y * Math.Abs(s.y)),
                m_Direction, t.eulerAngles.z));
        }
    }

    public class PolygonCollider2D : Collider2D {
        [SerializeField] Vector2[][] m_Paths = { new Vector2[0] };

        public Vector2[] points { get => GetPath(0); set => SetPath(0, value ?? new Vector2[0]); }
        public int pathCount {
            get => m_Paths.Length;
            set { var a = new Vector2[Math.Max(0, value)][]; for (int i = 0; i < a.Length; i++) a[i] = i < m_Paths.Length ? m_Paths[i] : new Vector2[0]; m_Paths = a; Changed(); }
        }
        public Vector2[] GetPath(int index) => (Vector2[])m_Paths[index].Clone();
        public void SetPath(int index, Vector2[] points) {
            if (index >= pathCount) pathCount = index + 1;
            var a = (Vector2[][])m_Paths.Clone(); a[index] = (Vector2[])points.Clone(); m_Paths = a; Changed();
        }

        internal override void Build(List<Part2D> parts, Transform t) {
            foreach (var path in m_Paths) {
                var w = new Vector2[path.Length];
                for (int i = 0; i < w.Length; i++) w[i] = World(t, path[i]);
                Geo2D.AddPolygon(parts, w, 0f);
            }
        }
    }

    public class EdgeCollider2D : Collider2D {
        [SerializeField] Vector2[] m_Points = { new Vector2(-0.5f, 0f), new Vector2(0.5f, 0f) };
        [SerializeField] float m_EdgeRadius;
        public Vector2[] points { get => (Vector2[])m_Points.Clone(); set { m_Points = (Vector2[])value.Clone(); Changed(); } }

        internal override void Build(List<Part2D> parts, Transform t) {
            for (int i = 0; i + 1 < m_Points.Length; i++)
                parts.Add(new Part2D(new[] { World(t, m_Points[i]), World(t, m_Points[i + 1]) }, m_EdgeRadius));
        }
    }
}
