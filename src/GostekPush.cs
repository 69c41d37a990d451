/*
 * Pushes rigidbodies the soldier walks into. OnCollisionEnter2D records pushable bodies touched
 * within the middle of the capsule's height. FixedUpdate pushes each body after pushAfterSecs
 * while input and facing point toward it. OnCollisionExit2D marks the contact as lost and restarts
 * its timer, so the entry is removed pushAfterSecs later.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

public class GostekPush : Modifiable {
    public LayerMask pushable;
    public float force = 500f;
    public float pushAfterSecs = .5f;
    /// <summary>
    /// Multiplies the force when the pushed body has a ConstructBody.
    /// </summary>
    public float constructMultiplier = 9f;

    /// <summary>
    /// Keyed by body, so repeated contacts with one body update a single entry.
    /// </summary>
    Dictionary<Rigidbody2D, Push> pushes;

    Controls controls;
    Rigidbody2D body;
    CapsuleCollider2D capsule;
    GostekMovement movement;

    class Push {
        public Rigidbody2D body;
        public ConstructAttachment attachment;
        public ConstructBody constructBody;
        /// <summary>
        /// Contact start time, or the time of the last exit while collided is false.
        /// </summary>
        public float time;
        public bool collided;
    }

    void Awake() {
        
        controls = GetComponent<Controls>();
        body = GetComponent<Rigidbody2D>();
        capsule = GetComponent<CapsuleCollider2D>();
        movement = GetComponent<GostekMovement>();

        pushes = new Dictionary<Rigidbody2D, Push>();

    }

    void FixedUpdate() {

        //Remove or throw
        for(int i = pushes.Count - 1; i >= 0; i--) {

            var kvp = pushes.ElementAt(i);

            Push push = kvp.Value;
            bool timeOver = Time.time - push.time > pushAfterSecs;

            //Remove
            if (push.body == null || (!push.collided && timeOver)) {

                pushes.Remove(push.body);

            //Push
            } else if (timeOver && movement.v.climbingCount == 0) {

                // A push needs horizontal input, facing and the body's side all to point the same
                // way.
                if ((controls.input.h > 0.01f && controls.direction > 0f && push.body.position.x > body.position.x) || 
                    (controls.input.h < -0.01f && controls.direction < 0f && push.body.position.x < body.position.x)) {

                    //Calculate force
                    Vector2 finalForce = controls.input.h * (force / Mathf.Max(1f, body.velocity.magnitude)) * Vector2.right;
                    // The force is applied 0.2 units ahead of the soldier's centre, scaled by
                    // input.
                    Vector2 applyPos = body.position + controls.input.h * 0.2f * Vector2.right;
                    if(push.constructBody) {
                        ConstructUtils.ApplyForceToConstraint(finalForce * constructMultiplier, push.constructBody.constraint, applyPos);
                    }
                    //Apply the force
                    else if (push.attachment && push.attachment.IsAttached()) {

                        push.attachment.GetAttachedPart().AddForce(finalForce);

                    }
                    else {

                        // Multiplying by mass makes the acceleration the same for light and heavy
                        // bodies.
                        push.body.AddForceAtPosition(push.body.mass * finalForce, applyPos);

                    }

                }

            }
            

        }

    }

    void OnCollisionEnter2D(Collision2D col) {

        // The contact must lie within 45% of the capsule height above or below its centre; size.y
        // 2 allows 0.9 either way, so items underfoot are ignored.
        if (Helper.IsInLayer(pushable, col.gameObject.layer) && col.rigidbody && col.rigidbody != body &&
            col.contacts[0].point.y.IsWithin(body.position.y - capsule.size.y * 0.45f, body.position.y + capsule.size.y * 0.45f)) {

            Push push;
            if (pushes.TryGetValue(col.rigidbody, out push)) {
                push.collided = true;
                return;
            }

            pushes.Add(col.rigidbody, new Push() { 
                body = col.rigidbody, 
                time = Time.time, 
                collided = true,
                attachment = col.rigidbody.GetComponent<ConstructAttachment>(),
                constructBody = col.rigidbody.GetComponent<ConstructBody>()
            });

        }
        
    }

    void OnCollisionExit2D(Collision2D col) {

        Push push;
        if (Helper.IsInLayer(pushable, col.gameObject.layer) && col.rigidbody && col.rigidbody != body && pushes.TryGetValue(col.rigidbody, out push)) {
            push.collided = false;
            // The timer restarts on exit, so removal happens pushAfterSecs after contact ends.
            push.time = Time.time;
        }
        
    }

    //API

    public bool IsPushing() {

        // Also true for entries that linger after contact is lost.
        return pushes.Count > 0;

    }

}
