/*
 * Keeps a dictionary of colliders currently touching this object, by collision or trigger, and
 * refreshes their contact point, normal and relative velocity on each stay callback. Only layers
 * in collisionLayer are tracked, and colliders on this object or below it in the hierarchy are
 * ignored. FixedUpdate adds stickLayer to that mask. For tracked colliders on stickLayer, it
 * carries this body along with the first one's movement.
 */
using UnityEngine;
using Newtonsoft.Json;
using System.Collections.Generic;

public class CollisionGather : Modifiable {
    public bool stick = true;
    [JsonProperty("StickLayer")]
    public LayerMask stickLayer;

    /// <summary>
    /// Widened only by stickLayer in this class; a collider on a layer outside it is neither added,
    /// refreshed nor removed.
    /// </summary>
    protected LayerMask collisionLayer;
    public Dictionary<Collider2D, Collided> collided;
    [HideInInspector]
    public int stickCount;

    /// <summary>
    /// vector holds this object's offset from the collider in the collider's local space, and
    /// lastPos holds this object's position when that offset was taken.
    /// </summary>
    public class Collided {
        public Collider2D collider;
        public Rigidbody2D body;
        public bool trigger;
        public Vector2 normal;
        public Vector2 point;
        public Vector2 relativeVel;
        public Vector2 lastPos;
        public Vector2 vector;
    }

    protected Collider2D collider;
    protected Rigidbody2D body;

    protected virtual void Awake() {
        collided = new Dictionary<Collider2D, Collided>();
        collider = GetComponent<Collider2D>();
        body = GetComponent<Rigidbody2D>();
    }

    // using fixed updates, because Update happens before OnCollisionStay and gets the old data that does not stick
    protected virtual void FixedUpdate() {
        // Nothing is moved or counted until stickLayer has bits set.
        if (stickLayer != (LayerMask)0) {
            collisionLayer |= stickLayer;
            stickCount = 0;
            foreach (KeyValuePair<Collider2D, Collided> pair in collided) {
                Collided c = pair.Value;
                if (c.collider && Helper.IsInLayer(stickLayer, c.collider.gameObject.layer)) {
                    Vector2 position = c.collider.transform.position;
                    Vector2 move = c.collider.transform.TransformVector(c.vector);
                    // The collider's current position plus its transformed stored offset is where
                    // this object would be if it had moved rigidly with the collider. Subtracting
                    // lastPos leaves the collider's own motion: a platform sliding by (1,0) yields
                    // movement (1,0), and a rotation swings the offset too.
                    Vector2 movement = position + move - c.lastPos;
                    Vector2 thisPos = body ? body.position : (Vector2)transform.position;
                    move = thisPos - position;
                    // The offset is re-based on the current positions so the next step measures
                    // only new collider motion.
                    c.vector = c.collider.transform.InverseTransformVector(move);
                    c.lastPos = thisPos;
                    // Only the first sticky collider in dictionary order moves the body, so
                    // touching two moving colliders does not apply both motions.
                    if (stick && body && stickCount == 0) {
                        body.position += movement;
                    }
                    stickCount++;
                }
            }
        }
    }


    private void Stay(Collider2D col, Collision2D collision) {
        // Stay only refreshes entries that Enter already created.
        if (Helper.IsInLayer(collisionLayer, col.gameObject.layer) && collided.TryGetValue(col, out Collided c)) {
            c.point = collision == null ? collider.ClosestPoint(col.transform.position) : collision.GetContact(0).point;
            // For triggers, the normal points from this object towards the other collider's
            // transform, and velocity is the other body's own velocity.
            c.normal = collision == null ? -(transform.position - col.transform.position).normalized.AsVector2() : collision.GetContact(0).normal;
            c.relativeVel = collision == null ? (c.body ? c.body.velocity : Vector2.zero) : collision.relativeVelocity;
        }
    }

    private void Enter(Collider2D col, Collision2D collision) {
        // IsChildOf is also true for the transform itself, so colliders on this object are skipped
        // as well as those below it.
        if (Helper.IsInLayer(collisionLayer, col.gameObject.layer) && !col.transform.IsChildOf(transform)) {
            Collided c;
            Vector2 position = col.transform.position;
            bool trigger = collision == null;
            // A second enter for a collider already tracked keeps the existing entry.
            if (!collided.TryGetValue(col, out c)) {
                c = new Collided();
                c.collider = col;
                c.body = col.gameObject.GetComponentInParent<Rigidbody2D>();
                
                c.vector = ((Vector2)transform.position) - position;
                c.trigger = trigger;
                c.point = trigger ? collider.ClosestPoint(position) : collision.GetContact(0).point;
                c.relativeVel = trigger ? Vector2.zero : collision.relativeVelocity;
                // A trigger with no Rigidbody2D in its parents keeps a zero normal until the first
                // stay callback fills one in.
                if (trigger && c.body) {
                    c.relativeVel = c.body.velocity;
                    c.normal = -(c.vector.normalized);
                }
                if (!trigger) {
                    c.normal = collision.GetContact(0).normal;
                }
                // The world offset is stored in the collider's local space, so FixedUpdate follows
                // the collider's rotation as well as its position.
                c.vector = col.transform.InverseTransformVector(c.vector);
                c.lastPos = transform.position;
                collided.Add(col, c);
            }
        }
    }

    private void Exit(Collider2D col) {
        // Removal also depends on the mask, so an entry stays if its collider's layer is no longer
        // covered.
        if (Helper.IsInLayer(collisionLayer, col.gameObject.layer)) {
            collided.Remove(col);
        }
    }

    public bool IsCollided(Collider2D col) {
        return collided.ContainsKey(col);
    }

    protected virtual void OnCollisionEnter2D(Collision2D col) {
        Enter(col.collider, col);
    }

    protected virtual void OnCollisionExit2D(Collision2D col) {
        Exit(col.collider);
    }

    protected virtual void OnCollisionStay2D(Collision2D col) {
        Stay(col.collider, col);
    }

    protected virtual void OnTriggerEnter2D(Collider2D col) {
        Enter(col, null);
    }

    protected virtual void OnTriggerStay2D(Collider2D col) {
        Stay(col, null);
    }

    private void OnTriggerExit2D(Collider2D col) {
        Exit(col);
    }
}
