/*
 * Couples a Rigidbody2D and its child colliders to the construct's parts and constraints. The
 * colliders feed Unity collision callbacks into UpdateParts and UpdateConstraints. Against static
 * or kinematic bodies those methods push the registered parts out of overlap and relax their
 * island. Against dynamic bodies they exchange forces both ways. FixedUpdate then puts the body to
 * sleep, spins it as a wheel, or copies the first constraint's motion into the body. The
 * collisions counter and collisionNormal are shared between the callbacks and FixedUpdate.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class ConstructPhysicsBridge : Modifiable
{
    /// <summary>
    /// forceAffect scales the reaction pushed onto a dynamic colliding body; forceAffected scales
    /// the push that body gives to parts.
    /// </summary>
    public float forceAffect = 1;
    public float forceAffected = 1;
    /// <summary>
    /// No force is exchanged unless the relevant speed, in units per second, exceeds this
    /// threshold.
    /// </summary>
    public float minForceVel = 2;
    public float wheelTurnFactor = 2000;
    [Range(0, 1)]
    public float collisionFriction = 0;
    public bool wheel;

    [System.NonSerialized]
    public int collisions;
    [System.NonSerialized]
    public Vector2 collisionNormal;

    public HashSet<Constraint> constraints = new HashSet<Constraint>();
    public HashSet<Part> parts = new HashSet<Part>();

    private IgnoreCollisions ignore;
    private Collider2D[] colliders;
    private Rigidbody2D body;
    private ConstructBody construct;

    private RopeAttachment ropeAttachment;
    private ConstructAttachment constructAttachment;

    private void Awake()
    {
        body = GetComponent<Rigidbody2D>();
        // Collected once; IsCollisionValid only accepts contacts on colliders[0].
        colliders = GetComponentsInChildren<Collider2D>();
        ignore = new IgnoreCollisions(colliders, false, body);
        construct = GetComponent<ConstructBody>();
        // With a ConstructBody, its constraint is registered on build and unregistered on destruct
        // through these events.
        if (construct)
        {
            construct.OnBuild.AddListener(OnBuild);
            construct.OnDestruct.AddListener(OnDestruct);

            Helper.SetColliders(colliders, false);
        }

        ropeAttachment = GetComponent<RopeAttachment>();
        constructAttachment = GetComponent<ConstructAttachment>();
    }

    /// <summary>
    /// Enter and Exit use the same validity check so the counter returns to zero after contact
    /// ends.
    /// </summary>
    private void OnCollisionEnter2D(Collision2D col)
    {
        if (IsCollisionValid(col))
        {
            UpdateParts(col);
            UpdateConstraints(col);
            collisions++;
        }
    }

    private void OnCollisionStay2D(Collision2D col)
    {
        if (IsCollisionValid(col))
        {
            UpdateParts(col);
            UpdateConstraints(col);
        }
    }

    private void OnCollisionExit2D(Collision2D col)
    {
        if (IsCollisionValid(col))
        {
            UpdateParts(col);
            UpdateConstraints(col);
            collisions--;
        }
    }

    private void FixedUpdate()
    {
        foreach (Part p in parts)
        {
            // Parts held by a rope or construct attachment get neither sleeping nor wheel spin.
            if (!(ropeAttachment && ropeAttachment.IsGrabbed()))
            {
                if (!(constructAttachment && constructAttachment.IsGrabbed()))
                {
                    // A sleeping part with slow body rotation freezes the body fully.
                    if (p.sleeping && Maths.IsWithin(body.angularVelocity, -10, 10))
                    {
                        body.Sleep();
                        body.velocity = Vector2.zero;
                        body.angularVelocity = 0;
                    }
                    else if (wheel && collisions > 0)
                    {
                        Vector2 normVelo = p.GetVelocity();
                        float magVelo = Maths.Normalize(ref normVelo);
                        if (magVelo > 0.001f)
                        {
                            float dot = Vector2.Dot(normVelo, Vector2.Perpendicular(collisionNormal));
                            if (Maths.IsWithin(dot, -1, 1))
                                body.angularVelocity = dot * magVelo * wheelTurnFactor;
                        }
                    }
                }
            }
        }

        // Only the first constraint drives the body: per-step displacement divided by
        // fixedDeltaTime becomes per-second velocity (0.01 at 0.02s gives 0.5), and mass is the
        // sum of both endpoints' constraint counts, e.g. 3 + 2 = 5.
        foreach (Constraint c in constraints)
        {
            if (construct == null)
                continue;
            body.velocity = c.GetVelocity() / Time.fixedDeltaTime;
            body.angularVelocity = -c.GetUnsignedAngularVelocity() / Time.fixedDeltaTime;
            body.mass = c.p1.constraints.Count + c.p2.constraints.Count;
            break;
        }
        ignore.Update();
    }

    /// <summary>
    /// Collisions reported on other child colliders, or while the component is disabled, are
    /// ignored.
    /// </summary>
    private bool IsCollisionValid(Collision2D col)
    {
        if (enabled && col.otherCollider == colliders[0])
            return true;
        return false;
    }

    /// <summary>
    /// Registering a part also makes these colliders ignore collisions with it; RemovePart reverses
    /// both.
    /// </summary>
    public void AddPart(Part p)
    {
        parts.Add(p);
        ignore.IgnoreConstructCollisions(p, colliders, true);
    }

    public void RemovePart(Part p)
    {
        parts.Remove(p);
        ignore.IgnoreConstructCollisions(p, colliders, false);
    }

    public void AddConstraint(Constraint con)
    {
        constraints.Add(con);
        ignore.IgnoreConstructCollisions(con.p1, colliders, true);
        ignore.IgnoreConstructCollisions(con.p2, colliders, true);
    }

    public void RemoveConstraint(Constraint con)
    {
        constraints.Remove(con);
        ignore.IgnoreConstructCollisions(con.p1, colliders, false);
        ignore.IgnoreConstructCollisions(con.p2, colliders, false);
    }

    private void OnBuild()
    {
        AddConstraint(construct.constraint);
    }

    private void OnDestruct()
    {
        RemoveConstraint(construct.constraint);
    }

    private void UpdateConstraints(Collision2D col)
    {
        foreach (Constraint c in constraints)
            UpdateConstraint(col, c);
    }

    /// <summary>
    /// Immovable parts receive neither forces nor position corrections.
    /// </summary>
    private void UpdateParts(Collision2D col)
    {
        foreach (Part p in parts)
        {
            if (p.immovable)
                continue;
            UpdatePart(col, p);
        }
    }

    private void UpdatePart(Collision2D col, Part part)
    {
        ConstructManager manager = ConstructManager.instance;
        // Controlled means the other side has no rigidbody or is not Dynamic; only then is the
        // part pushed out and the island relaxed, while dynamic bodies exchange forces instead.
        bool controlled = col.rigidbody == null || col.rigidbody.bodyType != RigidbodyType2D.Dynamic;
        collisionNormal = Vector2.zero;
        foreach (ContactPoint2D cp in col.contacts)
        {
            if (!cp.enabled)
                continue;
            // Contacts with a climbing GostekMovement are skipped entirely.
            GostekMovement movement = col.rigidbody ? col.rigidbody.GetComponent<GostekMovement>() : null;
            if (movement && movement.v.climbingCount > 0)
                continue;
            if (!controlled)
            {
                Vector2 vel = col.relativeVelocity;
                Vector2 vel2 = part.GetVelocity() / Time.fixedDeltaTime;
                float mag, massScale;
                // Direction runs from the other body's position to the contact, and massScale is
                // other mass over part mass, e.g. 4 / 2 = 2.
                Vector2 dir = (cp.point - col.rigidbody.position).normalized;
                massScale = col.rigidbody.mass / part.mass;
                mag = vel.magnitude;
                if (mag > minForceVel)
                {
                    // The part is pushed along dir only when the relative velocity has a positive
                    // component along it; the push is shared across the part's constraints.
                    Vector2 force = forceAffected * massScale * dir * mag * Mathf.Max(0, Vector2.Dot(vel.normalized, dir));
                    force /= part.constraints.Count;
                    part.AddForce(force);
                }
                mag = vel2.magnitude;
                if (mag > minForceVel)
                {
                    // The reaction acts opposite dir and is weakened by heavier bodies; it applies
                    // only when the part moves toward the body.
                    Vector2 force = forceAffect * (1 / massScale) * -dir * mag * Mathf.Max(0, -Vector2.Dot(vel2.normalized, dir));
                    col.rigidbody.AddForceAtPosition(force, cp.point);
                }
            }
            // Overlap correction is capped per contact, ±0.2 for controlled contacts and ±0.01
            // otherwise, so a separation of -0.5 moves the part by at most 0.2 along the normal.
            float sep = controlled ? Mathf.Clamp(cp.separation, -0.2f, 0.2f) : Mathf.Clamp(cp.separation, -0.01f, 0.01f);
            part.pos -= cp.normal * sep;
            collisionNormal += cp.normal;
        }

        collisionNormal.Normalize();

        //relax construct
        if (controlled)
        {
            // One Satisfy pass over the island spreads the part's correction to its connected
            // constraints.
            Construct.Island island = manager.GetIsland(part);
            if (island != null)
                for (int i = 0; i < island.constraints.Count; i++)
                    island.constraints[i].Satisfy();
        }

        //update position
        transform.position = body.position = part.pos;
    }

    private void UpdateConstraint(Collision2D col, Constraint con)
    {
        // A constraint with both endpoints fixed cannot respond to contacts.
        if (con.p1.immovable && con.p2.immovable)
            return;
        ConstructManager manager = ConstructManager.instance;
        bool controlled = col.rigidbody == null || col.rigidbody.bodyType != RigidbodyType2D.Dynamic;
        collisionNormal = Vector2.zero;
        foreach (ContactPoint2D cp in col.contacts)
        {
            if (!cp.enabled)
                continue;
            float d = con.GetDelta().magnitude;
            // Each endpoint's distance from the contact divided by the constraint length, capped
            // at 1; for length 2 with the contact 0.5 from p1, p1Frac = 0.25 and p2Frac = 0.75.
            // The cross weighting means p1 takes the larger 0.75 share.
            float p1Frac = Mathf.Min((cp.point - con.p1.pos).magnitude / d, 1);
            float p2Frac = Mathf.Min((cp.point - con.p2.pos).magnitude / d, 1);
            if (!controlled)
            {
                Vector2 vel = col.relativeVelocity;
                Vector2 vel2 = (con.p1.GetVelocity() * p2Frac + con.p2.GetVelocity() * p1Frac) / Time.fixedDeltaTime;
                float mag, massScale;
                Vector2 dir = (cp.point - col.rigidbody.position).normalized;
                massScale = col.rigidbody.mass / (con.p1.mass * p2Frac + con.p2.mass * p1Frac);
                mag = vel.magnitude;
                if (mag > minForceVel)
                {
                    Vector2 force = forceAffected * massScale * dir * mag * Mathf.Max(0, Vector2.Dot(vel.normalized, dir));
                    // Force is divided by the average constraint count of the two endpoints, then
                    // split by the cross-weighted fractions.
                    force /= (con.p1.constraints.Count + con.p2.constraints.Count) / 2f;
                    con.p1.AddForce(force * p2Frac);
                    con.p2.AddForce(force * p1Frac);
                }
                mag = vel2.magnitude;
                if (mag > minForceVel)
                {
                    Vector2 force = forceAffect * (1 / massScale) * -dir * mag * Mathf.Max(0, -Vector2.Dot(vel2.normalized, dir));
                    col.rigidbody.AddForceAtPosition(force, cp.point);
                }
            }
            if (controlled)
            {
                float sep = controlled ? Mathf.Clamp(cp.separation, -0.2f, 0.2f) : Mathf.Clamp(cp.separation, -0.01f, 0.01f);
                // Deep penetration beyond 0.2 or a dangling end marks the ConstructBody's
                // constraint for removal.
                if (construct != null && (Mathf.Abs(cp.separation) > 0.2f || con.IsDanglingEnd()))
                    construct.constraint.removed = true;
                // Endpoints move and lose velocity in proportion to their closeness to the
                // contact.
                if (!con.p1.immovable)
                {
                    con.p1.pos -= p2Frac * cp.normal * sep;
                    Vector2 velo = con.p1.GetVelocity();
                    con.p1.SetVelocity(velo - velo * p2Frac * collisionFriction);
                }
                if (!con.p2.immovable)
                {
                    con.p2.pos -= p1Frac * cp.normal * sep;
                    Vector2 velo = con.p2.GetVelocity();
                    con.p2.SetVelocity(velo - velo * p1Frac * collisionFriction);
                }
                collisionNormal += cp.normal;
            }
        }

        collisionNormal.Normalize();

        //relax construct
        if (controlled)
        {
            // Relaxation uses the island found from p1.
            Construct.Island island = manager.GetIsland(con.p1);
            if (island != null)
                for (int i = 0; i < island.constraints.Count; i++)
                    island.constraints[i].Satisfy();
        }
    }
}
