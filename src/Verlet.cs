/*
 * Simulates point masses (Part) joined by distance links (Constraint) using position Verlet under
 * 2D gravity; subclasses fill the parts and cons lists. PhysicsUpdate saves each part's start
 * position, pins immovable parts to the transform, integrates the rest, relaxes every link for a
 * number of passes, then raycasts each movable part's step. Velocity is the gap between pos and
 * oldPos, so writing either one changes it.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class Verlet : MonoBehaviour {
    public class Part {
        public Vector3 pos;
        public Vector3 oldPos;
        public Vector3 prePos;
        public bool    immovable = false;
        public bool    collided  = false;
        Vector3 acceleration;
        Vector3 tempVec;

        public List<Constraint> cons = new List<Constraint>();

        public Part(Vector3 pos) {
            SetPosition(pos);
        }

        /// <summary>
        /// Gravity is divided by mass, like the summed forces. With damp 1, pos (1,0) and oldPos
        /// (0,0) give (2,0) plus the acceleration term, while damp 0.9 gives (1.9,0). Forces are
        /// cleared at the end, so an AddForce call lasts one step.
        /// </summary>
        public void Integrate(float timeStep, float damp, float gravityScale, float mass) {
            tempVec      =  pos;
            acceleration /= mass;
            acceleration.x += Physics2D.gravity.x * gravityScale / mass;
            acceleration.y += Physics2D.gravity.y * gravityScale / mass;
            pos            =  (1 + damp) * pos - damp * oldPos + acceleration * (timeStep * timeStep);
            oldPos         =  tempVec;
            acceleration.Set(0, 0, 0);
        }

        /// <summary>
        /// Casts from prePos along the step plus Error. At the nearest hit the part is placed Error
        /// off the surface, and its velocity, now measured from there, is halved.
        /// </summary>
        public void Collide(int layerMask) {
            if (immovable) return;
            Vector3 d = pos - prePos;
            float   dist = Maths.Normalize(ref d);
            float   bias = 0 + Error;

            collided = false;

            foreach (RaycastHit2D hit in Physics2D.RaycastAll(prePos, d, dist + bias, layerMask).OrderBy(h => h.distance).ToArray()) {
                if (hit.collider != null) {
                    pos = hit.point + bias * hit.normal;
                    SetVelocity(GetVelocity() * 0.5f);
                    collided = true;
                    break;
                }
            }
        }

        public void AddForce(Vector3 force) {
            acceleration += force;
        }

        public void SetPosition(Vector3 pos) {
            this.pos  = oldPos    = prePos = pos;
        }

        public Vector3 GetVelocity() {
            return pos - oldPos;
        }
        public void SetVelocity(Vector3 vel) {
            oldPos = pos - vel;
        }
    }

    public class Constraint {
        public Part      p1;
        public Part      p2;
        public float     distance;
        public float     constraint;
        public bool      onlyPull = false;

        public GameObject model;
        public VerletRopeSegment segment;

        public void Satisfy() {
            // A stiffness near zero switches the link off, which Break relies on.
            if (constraint.AlmostEquals(0, Error)) return;

            Vector3 delta = p2.pos - p1.pos;
            float dist  = (p2.pos - p1.pos).magnitude;
            // A rest length of 1 and a current length of 2 give error 0.5, so each free end moves
            // a quarter of delta inward and the length returns to 1.
            float error = (dist - distance) / dist;

            // Pull-only links leave compression alone.
            if (onlyPull && error < 0) error = 0;

            if (!p1.immovable && !p2.immovable) {
                p1.pos += error *  0.5f * delta * constraint;
                p2.pos -= error *  0.5f * delta * constraint;
            }
            else if (!p1.immovable) {
                p1.pos += error * delta;
            }
            else if (!p2.immovable) {
                p2.pos -= error * delta;
            }
        }

        /// <summary>
        /// The cast skips 0.1 at each end, so surfaces touching the endpoints don't count. A hit
        /// returns both ends to their positions at the start of the step.
        /// </summary>
        public void Collide(int layerMask) {
            Vector2 d = p2.pos - p1.pos;
            float distance = Maths.Normalize(ref d);

            foreach (RaycastHit2D rh in Physics2D.RaycastAll(p1.pos.AsVector2() + d * 0.1f, d, distance - 0.2f, layerMask)) {
                if (rh.collider != null) {
                    p1.pos = p1.prePos;
                    p2.pos = p2.prePos;
                    p1.collided = true;
                    p2.collided = true;
                    break;
                }
            }
        }

        public Vector3 GetDelta() {
            return p2.pos - p1.pos;
        }

        /// <summary>
        /// The rest length is the parts' current separation, so the parts must be placed first.
        /// </summary>
        public Constraint(Part p1, Part p2) {
            this.p1 = p1;
            this.p2 = p2;
            p1.cons.Add(this);
            p2.cons.Add(this);
            distance   = (p2.pos - p1.pos).magnitude;
            constraint = 1;
        }
    }

    public static readonly float Error = 0.001f;

    public LayerMask collisionLayer;
    [Header("Physics")]
    public int       iterations      = 1;
    public float     timeStep        = 0.0165f;
    public float     damp            = 1;
    public float     gravityScale    = 1;
    public float     mass            = 1;
    public float     constraint      = 1;
    public bool      collides        = true;

    public List<int>  immovables = new List<int>();
    public bool       drawLabels      = true;
    public bool       drawConstraints = true;

    [Header("Debug")]
    public bool drawGizmos;

    /// <summary>
    /// Cleared on a dedicated server and while no camera sees the renderer; subclasses skip drawing
    /// work while it is false.
    /// </summary>
    protected bool visible = true;

    [System.NonSerialized]
    public List<Part>       parts = new List<Part>();
    [System.NonSerialized]
    public List<Constraint> cons  = new List<Constraint>();

    void Start() {
        visible = !Net.IsDedicated;
    }

    /// <summary>
    /// prePos is saved before anything moves because the collision casts start there. Collision
    /// runs last so that it checks the constrained positions.
    /// </summary>
    public void PhysicsUpdate(float timeStep) {
        Part p;

        for (int i = 0; i < parts.Count; i++) {
            p        = parts[i];
            p.prePos = p.pos;
            if (p.immovable) {
                // For pinned parts oldPos is a local-space anchor, so they follow the object's
                // transform.
                p.pos = transform.TransformPoint(p.oldPos);
            }
        }

        for (int i = 0; i < parts.Count; i++) {
            p = parts[i];
            if (!p.immovable) p.Integrate(timeStep, damp, gravityScale, mass);
        }

        for (int i = 0; i < iterations; i++) {
            for (int j = 0; j < cons.Count; j++)
                cons[j].Satisfy();
        }

        if (collides) {
            for (int i = 0; i < parts.Count; i++) {
                p = parts[i];
                if (!p.immovable) p.Collide(collisionLayer);
            }
        }
    }

    public void AddWind(Vector3 wind) {
        for (int i = 0; i < parts.Count; i++) {
            parts[i].AddForce(wind);
        }
    }

    public void Clear() {
        parts.Clear();
        cons.Clear();
    }

    void OnBecameVisible() {
        visible = true;
    }

    void OnBecameInvisible() {
        visible = false;
    }
}
