// Stand-in for the Unity engine's 2D physics (Box2D inside UnityEngine.Physics2D): replacement, the shape
// geometry in world space. A part is a convex core (1 point, a segment, or a CCW polygon) grown by a radius.
using System;
using System.Collections.Generic;

namespace UnityEngine {
    internal sealed class Part2D {
        public Vector2[] p;
        public float r;
        public Vector2 min, max;

        public Part2D(Vector2[] pts, float radius) {
            p = pts; r = radius;
            if (p.Length >= 3 && Geo2D.Area(p) < 0) Array.Reverse(p);
            min = new Vector2(float.MaxValue, float.MaxValue); max = -min;
            foreach (var q in p) { min = Vector2.Min(min, q); max = Vector2.Max(max, q); }
            min -= new Vector2(r, r); max += new Vector2(r, r);
        }
    }

    internal static class Geo2D {
        public static float Cross(Vector2 a, Vector2 b) => a.x * b.y - a.y * b.x;

        public static float Area(Vector2[] p) {
            float s = 0;
            for (int i = 0; i < p.Length; i++) s += Cross(p[i], p[(i + 1) % p.Length]);
            return s * 0.5f;
        }

        public static bool AabbOverlap(Vector2 amin, Vector2 amax, Vector2 bmin, Vector2 bmax, float margin = 0) =>
            amin.x <= bmax.x + margin && bmin.x <= amax.x + margin && amin.y <= bmax.y + margin && bmin.y <= amax.y + margin;

        static Vector2 ClosestOnSegment(Vector2 a, Vector2 b, Vector2 q) {
            Vector2 ab = b - a; float l = ab.sqrMagnitude;
            if (l < 1e-12f) return a;
            return a + ab * Mathf.Clamp01(Vector2.Dot(q - a, ab) / l);
        }

        static bool InsideCore(Part2D s, Vector2 q) {
            if (s.p.Length < 3) return false;
            for (int i = 0; i < s.p.Length; i++)
                if (Cross(s.p[(i + 1) % s.p.Length] - s.p[i], q - s.p[i]) < 0) return false;
            return true;
        }

        // Closest point of the core to q (q itself when inside a polygon core).
        public static Vector2 ClosestOnCore(Part2D s, Vector2 q) {
            if (InsideCore(s, q)) return q;
            if (s.p.Length == 1) return s.p[0];
            Vector2 best = s.p[0]; float bd = float.MaxValue;
            int n = s.p.Length == 2 ? 1 : s.p.Length;
            for (int i = 0; i < n; i++) {
                Vector2 c = ClosestOnSegment(s.p[i], s.p[(i + 1) % s.p.Length], q);
                float d = (c - q).sqrMagnitude;
                if (d < bd) { bd = d; best = c; }
            }
            return best;
        }

        public static bool Contains(Part2D s, Vector2 q) => (ClosestOnCore(s, q) - q).sqrMagnitude <= s.r * s.r + 1e-9f;

        // Closest point of the part's surface to q; q when inside.
        public static Vector2 ClosestPoint(Part2D s, Vector2 q) {
            Vector2 c = ClosestOnCore(s, q); Vector2 d = q - c; float m = d.magnitude;
            if (m <= s.r) return q;
            return c + d / m * s.r;
        }

        static void SegSeg(Vector2 a, Vector2 b, Vector2 c, Vector2 d, out Vector2 pa, out Vector2 pb) {
            Vector2 r = b - a, s = d - c; float den = Cross(r, s);
            if (Math.Abs(den) > 1e-12f) {
                float t = Cross(c - a, s) / den, u = Cross(c - a, r) / den;
                if (t >= 0 && t <= 1 && u >= 0 && u <= 1) { pa = pb = a + r * t; return; }
            }
            Vector2[] xs = { a, b, ClosestOnSegment(a, b, c), ClosestOnSegment(a, b, d) };
            Vector2[] ys = { ClosestOnSegment(c, d, a), ClosestOnSegment(c, d, b), c, d };
            int best = 0;
            for (int i = 1; i < 4; i++) if ((xs[i] - ys[i]).sqrMagnitude < (xs[best] - ys[best]).sqrMagnitude) best = i;
            pa = xs[best]; pb = ys[best];
        }

        static int Edges(Part2D s) => s.p.Length == 1 ? 1 : s.p.Length == 2 ? 1 : s.p.Length;
        static Vector2 EdgeEnd(Part2D s, int i) => s.p[(i + 1) % s.p.Length];

        // Contact between two parts: n is the unit normal from a towards b, sep the signed distance between
        // the surfaces (negative when overlapping), point a point of the contact.
        public static void Contact(Part2D a, Part2D b, out Vector2 n, out float sep, out Vector2 point) {
            float best = float.MaxValue; Vector2 pa = a.p[0], pb = b.p[0];
            for (int i = 0; i < Edges(a); i++)
                for (int j = 0; j < Edges(b); j++) {
                    SegSeg(a.p[i], EdgeEnd(a, i), b.p[j], EdgeEnd(b, j), out Vector2 x, out Vector2 y);
                    float d = (x - y).sqrMagnitude;
                    if (d < best) { best = d; pa = x; pb = y; }
                }
            bool overlap = best < 1e-12f || InsideCore(a, b.p[0]) || InsideCore(b, a.p[0]);
            if (!overlap) {
                float d = (float)Math.Sqrt(best);
                n = (pb - pa) / d; sep = d - a.r - b.r;
                point = ((pa + n * a.r) + (pb - n * b.r)) * 0.5f;
                return;
            }
            // Cores overlap: minimum-penetration axis among the core edge normals (SAT).
            float depth = float.MaxValue; Vector2 axis = Vector2.zero;
            Vector2 ca = Centroid(a), cb = Centroid(b);
            foreach (var s in new[] { a, b })
                if (s.p.Length >= 2)
                    for (int i = 0; i < Edges(s); i++) {
                        Vector2 e = EdgeEnd(s, i) - s.p[i];
                        if (e.sqrMagnitude < 1e-12f) continue;
                        Vector2 ax = new Vector2(e.y, -e.x).normalized;
                        Project(a, ax, out float amin, out float amax); Project(b, ax, out float bmin, out float bmax);
                        float o1 = amax - bmin, o2 = bmax - amin;
                        if (Math.Min(o1, o2) < depth) { depth = Math.Min(o1, o2); axis = o1 <= o2 ? ax : -ax; }
                    }
            if (depth == float.MaxValue) { depth = 0; axis = (cb - ca).sqrMagnitude > 1e-12f ? (cb - ca).normalized : Vector2.up; }
            n = axis;
            sep = -depth - a.r - b.r;
            point = Support(b, -n) - n * b.r;
        }

        static Vector2 Centroid(Part2D s) { Vector2 c = Vector2.zero; foreach (var q in s.p) c += q; return c / s.p.Length; }

        static void Project(Part2D s, Vector2 ax, out float mn, out float mx) {
            mn = float.MaxValue; mx = float.MinValue;
            foreach (var q in s.p) { float d = Vector2.Dot(q, ax); mn = Math.Min(mn, d); mx = Math.Max(mx, d); }
        }

        static Vector2 Support(Part2D s, Vector2 dir) {
            Vector2 best = s.p[0];
            foreach (var q in s.p) if (Vector2.Dot(q, dir) > Vector2.Dot(best, dir)) best = q;
            return best;
        }

        // Ray (unit direction d) from outside against the part's surface; t in [0, maxT].
        public static bool Ray(Part2D s, Vector2 o, Vector2 d, float maxT, out float t, out Vector2 n) {
            t = float.MaxValue; n = Vector2.zero;
            if (s.p.Length >= 2) {
                int edges = s.p.Length == 2 ? 1 : s.p.Length;
                for (int i = 0; i < edges; i++) {
                    Vector2 a = s.p[i], b = EdgeEnd(s, i), e = b - a;
                    if (e.sqrMagnitude < 1e-12f) continue;
                    Vector2 nrm = new Vector2(e.y, -e.x).normalized;
                    if (s.p.Length == 2 && Vector2.Dot(o - a, nrm) < 0) nrm = -nrm;
                    float dn = Vector2.Dot(d, nrm);
                    if (dn >= 0) continue;
                    Vector2 a2 = a + nrm * s.r;
                    float tt = Vector2.Dot(a2 - o, nrm) / dn;
                    if (tt < 0 || tt > maxT || tt >= t) continue;
                    float u = Vector2.Dot(o + d * tt - a2, e) / e.sqrMagnitude;
                    if (u < 0 || u > 1) continue;
                    t = tt; n = nrm;
                }
            }
            if (s.r > 0 || s.p.Length == 1)
                foreach (var c in s.p) {
                    Vector2 m = o - c; float bq = Vector2.Dot(m, d), cq = m.sqrMagnitude - s.r * s.r;
                    float disc = bq * bq - cq;
                    if (disc < 0) continue;
                    float tt = -bq - (float)Math.Sqrt(disc);
                    if (tt < 0 || tt > maxT || tt >= t) continue;
                    t = tt; n = (o + d * tt - c).normalized;
                }
            return t != float.MaxValue;
        }

        public static bool IsConvex(Vector2[] p) {
            if (p.Length < 4) return true;
            float sign = 0;
            for (int i = 0; i < p.Length; i++) {
                float c = Cross(p[(i + 1) % p.Length] - p[i], p[(i + 2) % p.Length] - p[(i + 1) % p.Length]);
                if (Math.Abs(c) < 1e-9f) continue;
                if (sign == 0) sign = c; else if (Math.Sign(c) != Math.Sign(sign)) return false;
            }
            return true;
        }

        // Splits a simple polygon into convex parts (triangles by ear clipping when concave).
        public static void AddPolygon(List<Part2D> parts, Vector2[] pts, float radius) {
            if (pts.Length < 3) { if (pts.Length > 0) parts.Add(new Part2D(pts, radius)); return; }
            if (IsConvex(pts)) { parts.Add(new Part2D(pts, radius)); return; }
            var v = new List<Vector2>(pts);
            if (Area(pts) < 0) v.Reverse();
            int guard = v.Count * v.Count;
            while (v.Count > 3 && guard-- > 0) {
                for (int i = 0; i < v.Count; i++) {
                    Vector2 a = v[(i + v.Count - 1) % v.Count], b = v[i], c = v[(i + 1) % v.Count];
                    if (Cross(b - a, c - b) <= 0) continue;
                    var tri = new Part2D(new[] { a, b, c }, 0);
                    bool ear = true;
                    foreach (var q in v) if (q != a && q != b && q != c && InsideCore(tri, q)) { ear = false; break; }
                    if (!ear) continue;
                    parts.Add(new Part2D(new[] { a, b, c }, radius)); v.RemoveAt(i); break;
                }
            }
            parts.Add(new Part2D(v.ToArray(), radius));
        }
    }
}
