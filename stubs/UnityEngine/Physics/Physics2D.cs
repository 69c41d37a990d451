// Stand-in for the Unity engine's 2D physics (UnityEngine.Physics2D): replacement, real shapes and queries,
// and a simple step: bodies move by velocity and gravity, stop at solid surfaces, and get the collision and
// trigger messages. No contact forces beyond that; joints move nothing.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace UnityEngine {
    public static partial class Physics2D {
        public const int DefaultRaycastLayers = -5, AllLayers = -1;

        public static Vector2 gravity { get; set; }
        public static bool queriesHitTriggers { get; set; }
        public static bool queriesStartInColliders { get; set; }
        public static bool autoSimulation { get; set; }
        /// <summary>
        /// The iteration counts, correction limits and speed caps are only stored: the step reads
        /// none of them, and of these settings it reads just velocityThreshold and
        /// defaultContactOffset, whereas Unity's solver uses all of them.
        /// </summary>
        public static int velocityIterations { get; set; }
        public static int positionIterations { get; set; }
        public static float velocityThreshold { get; set; }
        public static float maxLinearCorrection { get; set; }
        public static float maxAngularCorrection { get; set; }
        public static float maxTranslationSpeed { get; set; }
        public static float maxRotationSpeed { get; set; }
        public static float defaultContactOffset { get; set; }

        static Physics2D() { ResetState(); }

        // Back to the engine's defaults with an empty world (for Engine.Reset).
        internal static void ResetState() {
            gravity = new Vector2(0f, -9.81f); Physics.gravity = new Vector3(0f, -9.81f, 0f);
            queriesHitTriggers = queriesStartInColliders = autoSimulation = true;
            velocityIterations = 8; positionIterations = 3; velocityThreshold = 1f; maxLinearCorrection = 0.2f;
            maxAngularCorrection = 8f; maxTranslationSpeed = 100f; maxRotationSpeed = 360f; defaultContactOffset = 0.01f;
            ignored.Clear(); touches.Clear(); grid.Clear(); slots.Clear(); movers.Clear(); large.Clear(); pending.Clear();
            for (int i = 0; i < 32; i++) layerMatrix[i] = -1;
            syncedFrame = int.MinValue; gmin = new Vector2(float.MaxValue, float.MaxValue); gmax = -gmin;
        }

        internal static int bodyVersion;
        static readonly int[] layerMatrix = new int[32];
        static readonly HashSet<Key> ignored = new HashSet<Key>();


        // An unordered pair of objects compared by reference.
        internal readonly struct Key : IEquatable<Key> {
            public readonly object a, b;
            public Key(object a, object b) { this.a = a; this.b = b; }
            public bool Equals(Key o) => (ReferenceEquals(a, o.a) && ReferenceEquals(b, o.b)) || (ReferenceEquals(a, o.b) && ReferenceEquals(b, o.a));
            public override bool Equals(object o) => o is Key k && Equals(k);
            public override int GetHashCode() => RuntimeHelpers.GetHashCode(a) ^ RuntimeHelpers.GetHashCode(b);
        }

        public static void IgnoreCollision(Collider2D collider1, Collider2D collider2, bool ignore = true) {
            if (collider1 is null || collider2 is null) throw new ArgumentNullException(collider1 is null ? nameof(collider1) : nameof(collider2));
            if (ignore) {
                if (ignored.Count > 4096) ignored.RemoveWhere(k => (Object)k.a == null || (Object)k.b == null);
                ignored.Add(new Key(collider1, collider2));
            } else ignored.Remove(new Key(collider1, collider2));
        }

        public static bool GetIgnoreCollision(Collider2D collider1, Collider2D collider2) => ignored.Contains(new Key(collider1, collider2));

        public static bool GetIgnoreLayerCollision(int layer1, int layer2) => (layerMatrix[layer1] & (1 << layer2)) == 0;

        // ---------------------------------------------------------------- queries
        struct Filter {
            public int mask; public bool triggers;
            public Filter(int mask) { this.mask = mask; triggers = queriesHitTriggers; }
            /// <summary>
            /// Only the filter's layer mask and trigger flag are read here, so depth and
            /// normal-angle limits set on the filter have no effect, unlike Unity, which also
            /// filters hits by them when they are turned on.
            /// </summary>
            public Filter(ContactFilter2D f) { mask = f.useLayerMask ? f.layerMask.value : AllLayers; triggers = f.useTriggers; }
        }

        // ---------------------------------------------------------------- broadphase
        // Colliders without a moving body sit in a grid of cells, rebuilt at each step and each frame (as the
        // engine syncs transforms to physics then); new or reshaped colliders join it at once. Colliders of
        // dynamic and kinematic bodies are always tested.
        const float Cell = 4f;
        static readonly Dictionary<long, List<Collider2D>> grid = new Dictionary<long, List<Collider2D>>(new CellHash());

        sealed class CellHash : IEqualityComparer<long> {
            public bool Equals(long a, long b) => a == b;
            public int GetHashCode(long k) => ((int)k * -1640531535) ^ (int)(k >> 32);
        }
        static readonly List<Collider2D> movers = new List<Collider2D>(), large = new List<Collider2D>(), pending = new List<Collider2D>();
        static readonly HashSet<Collider2D> seen = new HashSet<Collider2D>(ReferenceEqualityComparer.Instance);
        static int syncedFrame = int.MinValue;
        static Vector2 gmin, gmax;

        internal static void Added(Collider2D c) { pending.Add(c); }

        sealed class Slot { public long x0, y0, x1, y1; public int stamp; public bool big; }
        static readonly Dictionary<Collider2D, Slot> slots = new Dictionary<Collider2D, Slot>(ReferenceEqualityComparer.Instance);
        static int syncStamp;

        static void Sync(bool force) {
            if (force || syncedFrame != Engine.frameCount) {
                syncedFrame = Engine.frameCount; syncStamp++;
                movers.Clear(); pending.Clear();
                foreach (var c in Engine.Live<Collider2D>()) Insert(c);
                var gone = new List<Collider2D>();
                foreach (var kv in slots) if (kv.Value.stamp != syncStamp) gone.Add(kv.Key);
                foreach (var c in gone) Remove(c);
            } else if (pending.Count > 0) {
                var p = pending.ToArray(); pending.Clear();
                foreach (var c in p) Insert(c);
            }
        }

        static long Key2(long x, long y) => (x << 32) ^ (y & 0xffffffffL);

        static void Insert(Collider2D c) {
            if (c == null || c.gameObject == null) return;
            c.Refresh();
            var rb = c.body;
            if (rb != null && rb.bodyType != RigidbodyType2D.Static) { Remove(c); if (!movers.Contains(c)) movers.Add(c); return; }
            if (c.partsNow.Length == 0) { Remove(c); return; }
            long x0 = (long)Math.Floor(c.aabbMin.x / Cell), x1 = (long)Math.Floor(c.aabbMax.x / Cell);
            long y0 = (long)Math.Floor(c.aabbMin.y / Cell), y1 = (long)Math.Floor(c.aabbMax.y / Cell);
            if (slots.TryGetValue(c, out var s)) {
                s.stamp = syncStamp;
                if (s.x0 == x0 && s.x1 == x1 && s.y0 == y0 && s.y1 == y1) return;
                Remove(c);
            }
            s = slots[c] = new Slot { x0 = x0, x1 = x1, y0 = y0, y1 = y1, stamp = syncStamp, big = (x1 - x0 + 1) * (y1 - y0 + 1) > 256 };
            if (s.big) { large.Add(c); return; }
            gmin = Vector2.Min(gmin, c.aabbMin); gmax = Vector2.Max(gmax, c.aabbMax);
            for (long x = x0; x <= x1; x++)
                for (long y = y0; y <= y1; y++) {
                    if (!grid.TryGetValue(Key2(x, y), out var l)) grid[Key2(x, y)] = l = new List<Collider2D>();
                    l.Add(c);
                }
        }

        static void Remove(Collider2D c) {
            if (!slots.TryGetValue(c, out var s)) return;
            slots.Remove(c);
            if (s.big) { large.RemoveAll(x => ReferenceEquals(x, c)); return; }
            for (long x = s.x0; x <= s.x1; x++)
                for (long y = s.y0; y <= s.y1; y++) {
                    var l = grid[Key2(x, y)];
                    for (int i = l.Count - 1; i >= 0; i--) if (ReferenceEquals(l[i], c)) l.RemoveAt(i);
                }
        }

        static void AddCell(long x, long y, List<Collider2D> into) {
            if (grid.TryGetValue(Key2(x, y), out var l))
                foreach (var c in l) if (seen.Add(c)) into.Add(c);
        }

        static List<Collider2D> Begin(bool force = false) {
            Sync(force); seen.Clear();
            var into = new List<Collider2D>();
            foreach (var c in movers) if (seen.Add(c)) into.Add(c);
            foreach (var c in large) if (seen.Add(c)) into.Add(c);
            return into;
        }

        // Colliders whose cells meet the box.
        internal static List<Collider2D> Near(Vector2 min, Vector2 max) {
            var into = Begin();
            long x0 = (long)Math.Floor(min.x / Cell), x1 = (long)Math.Floor(max.x / Cell), y0 = (long)Math.Floor(min.y / Cell), y1 = (long)Math.Floor(max.y / Cell);
            if ((x1 - x0 + 1) * (y1 - y0 + 1) > 4096) { foreach (var l in grid.Values) foreach (var c in l) if (seen.Add(c)) into.Add(c); return into; }
            for (long x = x0; x <= x1; x++) for (long y = y0; y <= y1; y++) AddCell(x, y, into);
            return into;
        }

        // Colliders whose cells the ray crosses (cell walk), up to distance or 100000 cells.
        static List<Collider2D> Along(Vector2 o, Vector2 d, float distance) {
            var into = Begin();
            // Only the stretch of the ray inside the grid's extent is walked.
            float t0 = 0f, t1 = distance;
            for (int i = 0; i < 2; i++) {
                float oi = i == 0 ? o.x : o.y, di = i == 0 ? d.x : d.y, lo = i == 0 ? gmin.x : gmin.y, hi = i == 0 ? gmax.x : gmax.y;
                if (Math.Abs(di) < 1e-12f) { if (oi < lo || oi > hi) return into; continue; }
                float a = (lo - oi) / di, b = (hi - oi) / di;
                t0 = Math.Max(t0, Math.Min(a, b)); t1 = Math.Min(t1, Math.Max(a, b));
            }
            if (t0 > t1) return into;
            o += d * t0; distance = t1 - t0;
            long x = (long)Math.Floor(o.x / Cell), y = (long)Math.Floor(o.y / Cell);
            int sx = d.x > 0 ? 1 : -1, sy = d.y > 0 ? 1 : -1;
            float tx = Math.Abs(d.x) < 1e-12f ? float.PositiveInfinity : (((x + (sx > 0 ? 1 : 0)) * Cell) - o.x) / d.x;
            float ty = Math.Abs(d.y) < 1e-12f ? float.PositiveInfinity : (((y + (sy > 0 ? 1 : 0)) * Cell) - o.y) / d.y;
            float dx = Math.Abs(Cell / d.x), dy = Math.Abs(Cell / d.y);
            for (int i = 0; i < 100000; i++) {
                AddCell(x, y, into);
                if (Math.Min(tx, ty) > distance) break;
                if (tx < ty) { x += sx; tx += dx; } else { y += sy; ty += dy; }
            }
            return into;
        }

        static bool Pass(Collider2D c, Filter f) {
            if (c == null || !c.enabled || (!f.triggers && c.isTrigger)) return false;
            GameObject go = c.gameObject;
            if ((f.mask & (1 << go.layer)) == 0 || !go.activeInHierarchy) return false;
            var rb = c.attachedRigidbody;
            return rb == null || rb.simulated;
        }

        static List<RaycastHit2D> RayAll(Vector2 origin, Vector2 direction, float distance, Filter f) {
            var hits = new List<RaycastHit2D>();
            float len = direction.magnitude;
            if (len < 1e-9f) return hits;
            Vector2 d = direction / len;
            if (distance < 0 || float.IsNaN(distance)) distance = float.PositiveInfinity;
            bool finite = !float.IsInfinity(distance);
            Vector2 end = origin + d * (finite ? distance : 0f);
            Vector2 smin = Vector2.Min(origin, end), smax = Vector2.Max(origin, end);
            foreach (var c in Along(origin, d, distance)) {
                if (!Pass(c, f)) continue;
                var parts = c.parts;
                if (finite && !Geo2D.AabbOverlap(smin, smax, c.aabbMin, c.aabbMax)) continue;
                float best = float.MaxValue; Vector2 n = Vector2.zero; bool inside = false;
                foreach (var p in parts) {
                    if (Geo2D.Contains(p, origin)) { inside = true; break; }
                    if (Geo2D.Ray(p, origin, d, distance, out float t, out Vector2 nn) && t < best) { best = t; n = nn; }
                }
                if (inside) { if (!queriesStartInColliders) continue; best = 0; n = -d; }
                else if (best == float.MaxValue) continue;
                Vector2 pt = origin + d * best;
                hits.Add(new RaycastHit2D { collider = c, point = pt, normal = n, distance = best, fraction = finite && distance > 0 ? best / distance : 0f });
            }
            hits.Sort((x, y) => x.distance.CompareTo(y.distance));
            return hits;
        }

        static int Fill<T>(List<T> list, T[] results) {
            int n = Math.Min(list.Count, results.Length);
            for (int i = 0; i < n; i++) results[i] = list[i];
            return n;
        }

        public static RaycastHit2D Raycast(Vector2 origin, Vector2 direction, float distance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers) {
            var hits = RayAll(origin, direction, distance, new Filter(layerMask));
            return hits.Count > 0 ? hits[0] : default;
        }

        public static int Raycast(Vector2 origin, Vector2 direction, ContactFilter2D contactFilter, RaycastHit2D[] results, float distance = float.PositiveInfinity) =>
            Fill(RayAll(origin, direction, distance, new Filter(contactFilter)), results);

        public static RaycastHit2D[] RaycastAll(Vector2 origin, Vector2 direction, float distance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers) =>
            RayAll(origin, direction, distance, new Filter(layerMask)).ToArray();

        public static int RaycastNonAlloc(Vector2 origin, Vector2 direction, RaycastHit2D[] results, float distance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers) =>
            Fill(RayAll(origin, direction, distance, new Filter(layerMask)), results);

        // A 3D ray against the 2D colliders, each lying in the plane z = its Transform's z.
        public static RaycastHit2D GetRayIntersection(Ray ray, float distance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers) {
            Vector3 o = ray.origin, d = ray.direction;
            if (Math.Abs(d.z) < 1e-6f) return Raycast(o, d, distance, layerMask);
            RaycastHit2D best = default; float bt = float.MaxValue;
            var f = new Filter(layerMask);
            Sync(false);
            foreach (var c in Engine.Live<Collider2D>()) {
                if (!Pass(c, f)) continue;
                float t = (c.transform.position.z - o.z) / d.z;
                if (t < 0 || t > distance || t >= bt) continue;
                Vector2 p = o + d * t;
                foreach (var part in c.parts)
                    if (Geo2D.Contains(part, p)) {
                        bt = t;
                        best = new RaycastHit2D { collider = c, point = p, normal = -(Vector2)d, distance = t, fraction = float.IsInfinity(distance) ? 0f : t / distance };
                        break;
                    }
            }
            return best;
        }

        static List<Collider2D> OverlapAll(Part2D q, Filter f, Collider2D self = null) {
            var list = new List<Collider2D>();
            foreach (var c in Near(q.min, q.max)) {
                if (ReferenceEquals(c, self) || !Pass(c, f)) continue;
                var parts = c.parts;
                if (!Geo2D.AabbOverlap(q.min, q.max, c.aabbMin, c.aabbMax)) continue;
                foreach (var p in parts) {
                    Geo2D.Contact(q, p, out _, out float sep, out _);
                    if (sep <= 0) { list.Add(c); break; }
                }
            }
            return list;
        }

        internal static Part2D Capsule(Vector2 center, Vector2 size, CapsuleDirection2D direction, float angle) {
            bool vertical = direction == CapsuleDirection2D.Vertical;
            float r = (vertical ? size.x : size.y) * 0.5f, half = Math.Max(0f, (vertical ? size.y : size.x) * 0.5f - r);
            float a = angle * Mathf.Deg2Rad;
            Vector2 axis = vertical ? new Vector2(-(float)Math.Sin(a), (float)Math.Cos(a)) : new Vector2((float)Math.Cos(a), (float)Math.Sin(a));
            return half > 0 ? new Part2D(new[] { center - axis * half, center + axis * half }, r) : new Part2D(new[] { center }, r);
        }

        public static int OverlapCircle(Vector2 point, float radius, ContactFilter2D contactFilter, Collider2D[] results) =>
            Fill(OverlapAll(new Part2D(new[] { point }, radius), new Filter(contactFilter)), results);

        public static int OverlapCircleNonAlloc(Vector2 point, float radius, Collider2D[] results, int layerMask = DefaultRaycastLayers) =>
            Fill(OverlapAll(new Part2D(new[] { point }, radius), new Filter(layerMask)), results);

        public static int OverlapCapsuleNonAlloc(Vector2 point, Vector2 size, CapsuleDirection2D direction, float angle, Collider2D[] results,
            int layerMask = DefaultRaycastLayers) =>
            Fill(OverlapAll(Capsule(point, size, direction, angle), new Filter(layerMask)), results);

        // Colliders overlapping the given one (not itself, nor others on its body).
        public static int OverlapCollider(Collider2D collider, ContactFilter2D contactFilter, Collider2D[] results) {
            var found = new List<Collider2D>();
            Rigidbody2D body = collider.attachedRigidbody;
            foreach (var part in collider.parts)
                foreach (var c in OverlapAll(part, new Filter(contactFilter), collider))
                    if (!found.Contains(c) && (body == null || !ReferenceEquals(c.attachedRigidbody, body))) found.Add(c);
            return Fill(found, results);
        }
    }
}
