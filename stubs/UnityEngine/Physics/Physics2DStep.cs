// Stand-in for the Unity engine's 2D physics step (Physics2D.Simulate): replacement. Dynamic bodies move by
// velocity, gravity and forces in sub-steps, are pushed out of solid colliders along the least-penetration
// axis (the velocity into the surface removed, with friction and bounciness), and the contacts found after
// the step are reported as OnCollision*2D / OnTrigger*2D messages.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine {
    public static partial class Physics2D {
        sealed class Touch {
            public Collider2D a, b; public Rigidbody2D ra, rb; public bool trigger;
            public List<ContactPoint2D> points = new List<ContactPoint2D>();   // normals from b to a
            public Vector2 relVel;                                            // velocity of b minus a
        }

        static Dictionary<Key, Touch> touches = new Dictionary<Key, Touch>();
        static readonly Dictionary<Key, float> impulses = new Dictionary<Key, float>();
        static readonly Dictionary<Rigidbody2D, Vector2> preVelocity = new Dictionary<Rigidbody2D, Vector2>(ReferenceEqualityComparer.Instance);
        static readonly HashSet<Key> jointPairs = new HashSet<Key>();
        const float Slop = 1e-4f;

        internal static bool Touching(Collider2D c, int layerMask) {
            foreach (var t in touches.Values) {
                Collider2D other = ReferenceEquals(t.a, c) ? t.b : ReferenceEquals(t.b, c) ? t.a : null;
                if (other != null && (layerMask & (1 << other.gameObject.layer)) != 0) return true;
            }
            return false;
        }

        static bool IsDynamic(Rigidbody2D b) => b != null && b.bodyType == RigidbodyType2D.Dynamic;
        static bool IsMoving(Rigidbody2D b) => b != null && b.bodyType != RigidbodyType2D.Static;

        static bool CanTouch(Collider2D a, Collider2D b) {
            Rigidbody2D ra = a.attachedRigidbody, rb = b.attachedRigidbody;
            if (ra != null && ReferenceEquals(ra, rb)) return false;
            if (GetIgnoreLayerCollision(a.gameObject.layer, b.gameObject.layer) || GetIgnoreCollision(a, b)) return false;
            if (ra != null && rb != null && jointPairs.Contains(new Key(ra, rb))) return false;
            if (a.isTrigger || b.isTrigger) return IsMoving(ra) || IsMoving(rb);
            return IsDynamic(ra) || IsDynamic(rb) || (IsMoving(ra) && ra.useFullKinematicContacts) || (IsMoving(rb) && rb.useFullKinematicContacts);
        }

        // One-way platforms: a collider used by an enabled PlatformEffector2D only stops bodies coming from
        // its top side (within its surface arc) and not moving up through it. n points from platform to body.
        static bool OneWayPasses(Collider2D platform, Collider2D other, Vector2 n, Vector2 otherVelocity) {
            if (!platform.usedByEffector) return false;
            var e = platform.GetComponent<PlatformEffector2D>();
            if (e == null || !e.enabled || !e.useOneWay) return false;
            if (e.useColliderMask && (e.colliderMask & (1 << other.gameObject.layer)) == 0) return false;
            float a = (platform.transform.eulerAngles.z + e.rotationalOffset) * Mathf.Deg2Rad;
            Vector2 up = new Vector2(-(float)Math.Sin(a), (float)Math.Cos(a));
            return Vector2.Dot(n, up) <= Math.Cos(e.surfaceArc * 0.5f * Mathf.Deg2Rad) + 1e-4f || Vector2.Dot(otherVelocity, up) > 1e-3f;
        }

        static Vector2 VelocityOf(Rigidbody2D b) => IsMoving(b) ? b.velocity : Vector2.zero;

        public static bool Simulate(float step) {
            if (!autoSimulation || step <= 0f) return false;
            // As the engine's, a body's pose is a position and an angle about Z: a tilt about X or Y (a
            // weapon let go from a hand of the 3D model) is dropped before its shapes are placed.
            foreach (var b in Engine.Live<Rigidbody2D>())
                if (b != null && b.simulated && b.bodyType != RigidbodyType2D.Static) {
                    Vector3 e = b.transform.eulerAngles;
                    if (Math.Abs(Mathf.DeltaAngle(e.x, 0)) > 0.01f || Math.Abs(Mathf.DeltaAngle(e.y, 0)) > 0.01f) b.transform.rotation = Quaternion.Euler(0, 0, e.z);
                }
            Begin(true);
            var all = movers.FindAll(c => c.Live);
            var bodies = new List<Rigidbody2D>();
            foreach (var b in Engine.Live<Rigidbody2D>()) if (b != null && b.simulated && b.gameObject.activeInHierarchy) bodies.Add(b);
            var own = new Dictionary<Rigidbody2D, List<Collider2D>>(ReferenceEqualityComparer.Instance);
            foreach (var c in all) {
                var b = c.attachedRigidbody;
                if (b == null) continue;
                if (!own.TryGetValue(b, out var l)) own[b] = l = new List<Collider2D>();
                l.Add(c);
            }
            jointPairs.Clear();
            foreach (var j in Engine.Live<Joint2D>())
                if (j != null && j.enabled && !j.enableCollision && j.connectedBody != null && j.gameObject.activeInHierarchy) {
                    var b = j.GetComponent<Rigidbody2D>();
                    if (b != null) jointPairs.Add(new Key(b, j.connectedBody));
                }
            impulses.Clear(); preVelocity.Clear();
            var empty = new List<Collider2D>();

            foreach (var b in bodies)
                if (b.bodyType == RigidbodyType2D.Kinematic) {
                    preVelocity[b] = b.velocity;
                    b.position += b.velocity * step;
                    if (b.angularVelocity != 0) b.rotation = b.rotation + b.angularVelocity * step;
                    if (own.TryGetValue(b, out var l)) foreach (var c in l) c.Refresh();
                }
            foreach (var b in bodies) {
                if (b.bodyType == RigidbodyType2D.Dynamic && !b.sleeping) {
                    // No linear drag is applied to the velocity, unlike Unity, which damps it by
                    // the body's drag; only angular drag is used, a few lines below.
                    Vector2 v = b.velocity + (gravity * b.gravityScale + b.force / b.mass) * step;
                    float w = b.angularVelocity;
                    if (b.torque != 0) w += b.torque / b.Inertia() * Mathf.Rad2Deg * step;
                    w *= 1f / (1f + step * b.angularDrag);
                    b.velocity = Freeze(b, v);
                    b.angularVelocity = b.freezeRotation ? 0f : w;
                    preVelocity[b] = b.velocity;
                    Move(b, own.TryGetValue(b, out var l) ? l : empty, step);
                }
                b.force = Vector2.zero; b.torque = 0f;
            }
            Report(all);
            return true;
        }

        static Vector2 Freeze(Rigidbody2D b, Vector2 v) {
            if ((b.constraints & RigidbodyConstraints2D.FreezePositionX) != 0) v.x = 0;
            if ((b.constraints & RigidbodyConstraints2D.FreezePositionY) != 0) v.y = 0;
            return v;
        }

        static void Move(Rigidbody2D b, List<Collider2D> mine, float dt) {
            var solids = mine.FindAll(c => !c.isTrigger);
            Vector2 delta = b.velocity * dt; float dRot = b.angularVelocity * dt;
            if (solids.Count == 0) {
                b.position += delta; if (dRot != 0) b.rotation = b.rotation + dRot;
                return;
            }
            Vector2 min = new Vector2(float.MaxValue, float.MaxValue), max = -min;
            foreach (var c in solids) { min = Vector2.Min(min, c.aabbMin); max = Vector2.Max(max, c.aabbMax); }
            Vector2 ext = (max - min) * 0.5f;
            float size = Math.Max(0.02f, Math.Min(ext.x, ext.y));
            int n = (int)Math.Ceiling(Math.Max(delta.magnitude / (size * 0.5f), Math.Abs(dRot) / 15f));
            n = Math.Max(1, Math.Min(n, 16));
            float grow = delta.magnitude + ext.magnitude * Math.Min(1f, Math.Abs(dRot) * Mathf.Deg2Rad) + 0.1f;
            var others = Near(min - new Vector2(grow, grow), max + new Vector2(grow, grow)).FindAll(o => !o.isTrigger && o.Live && !ReferenceEquals(o.attachedRigidbody, b)
                && Geo2D.AabbOverlap(min, max, o.aabbMin, o.aabbMax, grow));
            float h = dt / n;
            for (int i = 0; i < n; i++) {
                if (dRot != 0) {
                    // Rotates about the centre of mass.
                    Vector2 com = (min + max) * 0.5f, p = b.position;
                    float a = b.angularVelocity * h, rad = a * Mathf.Deg2Rad, cs = (float)Math.Cos(rad), sn = (float)Math.Sin(rad);
                    Vector2 r = p - com;
                    b.position = com + new Vector2(r.x * cs - r.y * sn, r.x * sn + r.y * cs);
                    b.rotation = b.rotation + a;
                    Resolve(b, solids, others);
                }
                b.position += new Vector2(0f, b.velocity.y * h);
                Resolve(b, solids, others);
                b.position += new Vector2(b.velocity.x * h, 0f);
                Resolve(b, solids, others);
                if (i + 1 < n) {
                    min = new Vector2(float.MaxValue, float.MaxValue); max = -min;
                    foreach (var c in solids) { min = Vector2.Min(min, c.aabbMin); max = Vector2.Max(max, c.aabbMax); }
                }
            }
        }

        // Pushes the body out of the deepest penetration, a few times, and answers with its velocity.
        static void Resolve(Rigidbody2D b, List<Collider2D> solids, List<Collider2D> others) {
            for (int iter = 0; iter < 4; iter++) {
                float deepest = -Slop; Vector2 dn = Vector2.zero; Collider2D mine = null, hit = null;
                foreach (var s in solids) {
                    var sp = s.parts;
                    foreach (var o in others) {
                        if (!Geo2D.AabbOverlap(s.aabbMin, s.aabbMax, o.aabbMin, o.aabbMax) || !CanTouch(s, o)) continue;
                        foreach (var op in o.parts)
                            foreach (var p in sp) {
                                if (!Geo2D.AabbOverlap(p.min, p.max, op.min, op.max)) continue;
                                Geo2D.Contact(op, p, out Vector2 n, out float sep, out _);
                                if (sep < deepest && !OneWayPasses(o, s, n, b.velocity)) { deepest = sep; dn = n; mine = s; hit = o; }
                            }
                    }
                }
                if (mine == null) return;
                b.position += Freeze(b, dn * -deepest);
                foreach (var s in solids) s.Refresh();
                Respond(b, mine, hit, dn);
            }
        }

        static float Friction(Collider2D c) { var m = c.sharedMaterial ?? c.attachedRigidbody?.sharedMaterial; return m != null ? m.friction : 0.4f; }
        static float Bounce(Collider2D c) { var m = c.sharedMaterial ?? c.attachedRigidbody?.sharedMaterial; return m != null ? m.bounciness : 0f; }

        // n points from the other collider to the body's collider.
        static void Respond(Rigidbody2D b, Collider2D mine, Collider2D other, Vector2 n) {
            Rigidbody2D ob = other.attachedRigidbody;
            bool dyn = IsDynamic(ob);
            Vector2 vb = b.velocity, vo = VelocityOf(ob), rel = vb - vo;
            float vn = Vector2.Dot(rel, n);
            // Only linear velocities change at a contact: unlike Unity's solver, where the contact
            // lies gives no spin to either body.
            if (vn < 0) {
                float e = Math.Max(Bounce(mine), Bounce(other));
                if (-vn < velocityThreshold) e = 0;
                float share = dyn ? ob.mass / (b.mass + ob.mass) : 1f;
                Vector2 dv = -n * ((1 + e) * vn * share);
                Vector2 vt = rel - n * vn; float vtm = vt.magnitude;
                if (vtm > 1e-6f) dv -= vt / vtm * Math.Min(vtm * share, (float)Math.Sqrt(Friction(mine) * Friction(other)) * dv.magnitude);
                b.velocity = Freeze(b, vb + dv);
                if (dyn) ob.velocity = Freeze(ob, ob.velocity - dv * (b.mass / ob.mass));
                var key = new Key(mine, other);
                impulses.TryGetValue(key, out float j);
                impulses[key] = j + Math.Abs((1 + e) * vn * share) * b.mass;
            }
            if (other.usedByEffector) {
                var se = other.GetComponent<SurfaceEffector2D>();
                if (se != null && se.enabled && (!se.useColliderMask || (se.colliderMask & (1 << mine.gameObject.layer)) != 0)) {
                    Vector2 t = new Vector2(n.y, -n.x);
                    // Only the effector's speed and force scale are read; in Unity its speed
                    // variation and its friction and bounce options also shape the push, and here
                    // they have no effect.
                    b.velocity = Freeze(b, b.velocity + t * ((se.speed - Vector2.Dot(b.velocity, t)) * Mathf.Clamp01(se.forceScale)));
                }
            }
        }

        // Finds the touching pairs after the step and sends Enter/Stay/Exit to both sides.
        static void Report(List<Collider2D> moving) {
            var now = new Dictionary<Key, Touch>();
            float margin = 2 * defaultContactOffset + Slop;
            foreach (var a in moving) {
                Rigidbody2D ra = a.attachedRigidbody;
                if (!IsMoving(ra)) continue;
                a.Refresh();
                foreach (var c in Near(a.aabbMin - new Vector2(margin, margin), a.aabbMax + new Vector2(margin, margin))) {
                    if (ReferenceEquals(a, c) || !c.Live) continue;
                    var key = new Key(a, c);
                    if (now.ContainsKey(key)) continue;
                    if (!Geo2D.AabbOverlap(a.aabbMin, a.aabbMax, c.aabbMin, c.aabbMax, margin) || !CanTouch(a, c)) continue;
                    bool trigger = a.isTrigger || c.isTrigger;
                    Touch t = null;
                    Rigidbody2D rc = c.attachedRigidbody;
                    Vector2 va = preVelocity.TryGetValue(ra, out var pv) ? pv : VelocityOf(ra);
                    Vector2 vc = rc != null && preVelocity.TryGetValue(rc, out var pc) ? pc : VelocityOf(rc);
                    impulses.TryGetValue(key, out float imp);
                    foreach (var cp in c.parts)
                        foreach (var ap in a.parts) {
                            Geo2D.Contact(cp, ap, out Vector2 n, out float sep, out Vector2 point);
                            if (trigger ? sep >= 0 : sep > margin) continue;
                            if (!trigger && (OneWayPasses(c, a, n, VelocityOf(ra)) || OneWayPasses(a, c, -n, VelocityOf(rc)))) continue;
                            t ??= new Touch { a = a, b = c, ra = ra, rb = rc, trigger = trigger, relVel = vc - va };
                            if (!trigger) t.points.Add(new ContactPoint2D {
                                point = point, normal = n, separation = sep, collider = c, otherCollider = a, rigidbody = rc, otherRigidbody = ra,
                                relativeVelocity = vc - va, normalImpulse = imp, enabled = true });
                        }
                    if (t != null) now[key] = t;
                }
            }
            var before = touches;
            touches = now;
            foreach (var kv in now.ToArray()) if (touches.ContainsKey(kv.Key)) Send(kv.Value, before.ContainsKey(kv.Key) ? "Stay" : "Enter", false);
            foreach (var kv in before) if (!now.ContainsKey(kv.Key)) Send(kv.Value, "Exit", true);
        }

        // As in the engine, a collider that is disabled, deactivated or destroyed ends its touches at once, while
        // both objects still exist: the Exit messages go out then, not at the next step.
        internal static void Gone(Collider2D c) {
            foreach (var kv in touches.ToArray())
                if (ReferenceEquals(kv.Value.a, c) || ReferenceEquals(kv.Value.b, c)) {
                    touches.Remove(kv.Key);
                    Send(kv.Value, "Exit", true);
                }
        }

        static void Send(Touch t, string phase, bool exit) {
            if (t.trigger) {
                Deliver(t.a, t.ra, "OnTrigger" + phase + "2D", t.b);
                Deliver(t.b, t.rb, "OnTrigger" + phase + "2D", t.a);
                return;
            }
            Deliver(t.a, t.ra, "OnCollision" + phase + "2D", Make(t, false, exit));
            Deliver(t.b, t.rb, "OnCollision" + phase + "2D", Make(t, true, exit));
        }

        static Collision2D Make(Touch t, bool flip, bool exit) {
            var pts = new ContactPoint2D[exit ? 0 : t.points.Count];
            for (int i = 0; i < pts.Length; i++) {
                var p = t.points[i];
                if (flip) {
                    p.normal = -p.normal; p.relativeVelocity = -p.relativeVelocity;
                    (p.collider, p.otherCollider, p.rigidbody, p.otherRigidbody) = (p.otherCollider, p.collider, p.otherRigidbody, p.rigidbody);
                }
                pts[i] = p;
            }
            return flip
                ? new Collision2D(t.a, t.b, t.ra, t.rb, -t.relVel, pts)
                : new Collision2D(t.b, t.a, t.rb, t.ra, t.relVel, pts);
        }

        static void Deliver(Collider2D self, Rigidbody2D body, string message, object arg) {
            if (self != null && self.gameObject != null) self.gameObject.SendMessage(message, arg, SendMessageOptions.DontRequireReceiver);
            if (body != null && self != null && !ReferenceEquals(body.gameObject, self.gameObject))
                body.gameObject.SendMessage(message, arg, SendMessageOptions.DontRequireReceiver);
        }
    }
}
