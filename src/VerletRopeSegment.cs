/*
 * Feeds 2D contacts on a rope segment's collider back into the two Verlet parts of its link, once
 * VerletRope.AddConstraint has called Setup. Each enabled contact pushes the ends out of the
 * overlap, damps their velocity and adds the contact impulse as a force. The end nearer the
 * contact gets the larger push and force and loses more of its velocity.
 */
using System;
using UnityEngine;

public class VerletRopeSegment : MonoBehaviour {
    Verlet.Constraint constraint;
    /// <summary>
    /// Applied to each segment child by VerletRope.UpdateSegment.
    /// </summary>
    public static Quaternion rotation = Quaternion.Euler(0, -90, 0);

    LayerMask collisionLayer;

    [NonSerialized]
    public VerletRope rope;
    Collider2D collider;

    Rigidbody2D body;

    void Start() {
        collider = GetComponent<Collider2D>();
        body = GetComponent<Rigidbody2D>();
    }

    public void Setup(VerletRope rope, Verlet.Constraint con, LayerMask col) {
        this.rope   = rope;
        constraint  = con;
        collisionLayer = col;
    }

    void OnCollisionEnter2D(Collision2D collision) {
        UpdateParts(collision);
    }

    void OnCollisionStay2D(Collision2D collision) {
        UpdateParts(collision);
    }

    void OnCollisionExit2D(Collision2D collision) {
        UpdateParts(collision);
    }

    void UpdateParts(Collision2D collision) {
        if (!body)
            return;

        // otherCollider is this object's side of the contact, so only hits on this segment's own
        // collider count.
        if (collision.otherCollider != collider)
            return;

        if (!Helper.IsInLayer(collisionLayer, collision.collider.gameObject.layer))
            return;

        foreach (var c in collision.contacts) {
            if (!c.enabled) continue;

            Vector2 p1   = constraint.p1.pos;
            Vector2 p2   = constraint.p2.pos;
            float   dist = constraint.GetDelta().magnitude;

            // A contact a quarter of the way from p1 gives n1 0.25 and n2 0.75. p1 then moves 0.75
            // of the separation and keeps a quarter of its velocity, while p2 moves 0.25 and keeps
            // three quarters.
            float n1     = (c.point - p1).magnitude / dist;
            float n2     = (c.point - p2).magnitude / dist;
            float m1     = n1;
            float m2     = n2;

            if (constraint.p1.immovable) {
                n1 = 1;
                m1 = 0;
                m2 = 0.5f;
            }

            if (constraint.p2.immovable) {
                n2 = 1;
                m1 = 0.5f;
                m2 = 0;
            }

            if (!constraint.p1.immovable) {
                // p1 and p2 are Vector2 copies, so this also sets the part's z to 0.
                constraint.p1.pos = p1 - n2 * c.normal * c.separation;
                constraint.p1.SetVelocity(constraint.p1.GetVelocity() * m1);
            }

            if (!constraint.p2.immovable) {
                constraint.p2.pos = p2 - n1 * c.normal * c.separation;
                constraint.p2.SetVelocity(constraint.p2.GetVelocity() * m2);
            }

            Vector2 force = -c.normal * c.normalImpulse;
            
            constraint.p1.AddForce(force * n2);
            constraint.p2.AddForce(force * n1);
        }
    }
}
