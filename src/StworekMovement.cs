/*
 * Physics-driven locomotion that lets a creature roll over terrain. Each FixedUpdate copies the
 * Rigidbody2D state into the Vars snapshot v, casts rays for walls, ground and the surface it
 * faces, and applies move, jump and tilt forces before damping velocity. For the duration of its
 * casts the object sits on PhysUtils.IGNORE_LAYER, and it returns to its starting layer at the end
 * of the step. RotoMovement tilts the body toward the surface beneath it while Move is held.
 */
using UnityEngine;

[RequireComponent(typeof(Rigidbody2D))]
[RequireComponent(typeof(Collider2D))]
[RequireComponent(typeof(Controls))]
[DisallowMultipleComponent]
public class StworekMovement : MonoBehaviour {

    [SerializeField]
    private AnimationCurve velocityCurve;
    [SerializeField]
    private AnimationCurve moveCurve;
    [SerializeField]
    private AnimationCurve jumpCurve;

    public float maxVelocity = 15f;
    public float facingGroundCoef = 0.7f;
    public float rotoDistance = 3f;
    public float airRotationSpeed = 1f;
    public float rotoRotationSpeed = 7f;
    public float maxRotateAngleDifference = 65f;

    [Header("Forces")]
    public float moveForce = 35f;
    public float airForce = 35f;
    public float jumpForce = 350f;

    [Header("Drag coeeficients")]
    public float groundDrag = 0.9935f;
    public float airDrag = 0.997f;
    public float stopDrag = 0.7f;

    /// <summary>
    /// Snapshot of body state and contact flags for each physics step, which other components such
    /// as the animation script read.
    /// </summary>
    public Vars v;
    public Vars prev;

    public LayerMask collisionLayer;

    private int initialLayer;

    private Controls controls;

    [HideInInspector]
    public Rigidbody2D body;
    [HideInInspector]
    public Collider2D col;
    [HideInInspector]
    public CapsuleCollider2D capsule;

    private void Awake() {
        // Starts as up, so the first facing-ground ray points straight down before RotoMovement
        // has ever run.
        v.rotationNormal = Vector2.up;
        controls = GetComponent<Controls>();
        body = GetComponent<Rigidbody2D>();
        col = GetComponent<Collider2D>();
        capsule = col as CapsuleCollider2D;
        initialLayer = gameObject.layer;
    }

    private void FixedUpdate() {
        v.position = body.position;
        v.velNorm = v.velocity = body.velocity;
        v.velMag = Maths.Normalize(ref v.velNorm);
        v.rotation = body.rotation;
        v.angularVelocity = body.angularVelocity;
        gameObject.layer = PhysUtils.IGNORE_LAYER;

        v.touchingMap = col.IsTouchingLayers(collisionLayer);
        // Contact flags are cleared every step and set only by this step's hits; wallNormal and
        // wallDistance keep their old values when no wall is found.
        v.grounded = v.onwall = v.onLeftWall = v.onRightWall = v.facingGround = false;

        RaycastHit2D hit;
        v.groundNormal = Vector2.up;

        Vector2 origin = body.position + capsule.offset;
        // The wall rays start half a unit above the capsule centre.
        Vector2 offset = new Vector2(0f, 0.5f);

        hit = Physics2D.Raycast(origin + offset, Vector2.right, capsule.size.x * 1.5f, collisionLayer);
        // A hit counts as a wall only within 1.2 capsule widths and with a mostly horizontal
        // normal, |x| > 0.77. When both sides hit, the left ray's normal and distance overwrite
        // the right's.
        if (hit.collider != null && hit.distance < capsule.size.x * 1.2f && Mathf.Abs(hit.normal.x) > 0.77f) {
            v.onRightWall = v.onwall = true;
            v.wallNormal = hit.normal;
            v.wallDistance = hit.distance;
        }

        hit = Physics2D.Raycast(origin + offset, Vector2.left, capsule.size.x * 1.5f, collisionLayer);
        if (hit.collider != null && hit.distance < capsule.size.x * 1.2f && Mathf.Abs(hit.normal.x) > 0.77f) {
            v.onLeftWall = v.onwall = true;
            v.wallNormal = hit.normal;
            v.wallDistance = hit.distance;
        }

        // Ground is tested only while the collider touches collisionLayer; the ray reaches 1.1
        // capsule heights, and its normal steers the move force.
        if (v.touchingMap) {
            hit = Physics2D.Raycast(origin, Vector2.down, capsule.size.y * 1.1f, collisionLayer);
            if (hit.collider != null) {
                v.grounded = true;
                v.groundNormal = hit.normal;
                v.groundTime = Time.time;
            }
        }

        // Casts along the tilted rotationNormal rather than world down, reaching facingGroundCoef
        // capsule heights. The result picks ground or air force and lets jumpTime reset.
        hit = Physics2D.Raycast(origin, -v.rotationNormal, capsule.size.y * facingGroundCoef, collisionLayer);
        if (hit.collider != null) {
            v.facingGround = true;
        }

        v.move = controls.IsPressed(InputCode.Move);
        if (v.move) {
            RotoMovement();

            // moveTime records when the press began, so moveCurve reads hold duration; releasing
            // Move sets it back to 0.
            if (v.moveTime <= 0f) {
                v.moveTime = Time.time;
            }

            float velocity = Mathf.Abs(body.velocity.x);
            // Force runs along the ground surface, rotated 90 degrees from its normal;
            // groundNormal defaults to up so in the air this
            // rotation gives plain sideways push.
            Vector2 moveForce = v.groundNormal.Rotate(-90f) * controls.input.h * (v.facingGround ? this.moveForce : this.airForce) * moveCurve.Evaluate(Time.time - v.moveTime) * velocityCurve.Evaluate(velocity);
            body.AddForce(moveForce);
        } else {
            v.moveTime = 0f;
        }

        v.jump = controls.IsPressed(InputCode.Jump);
        if (v.jump) {
            // jumpTime resets only on a release while facing ground, so a jump pressed again in
            // the air continues further along jumpCurve.
            if (v.jumpTime <= 0f) {
                v.jumpTime = Time.time;
            }

            const float jumpLeanAngle = 22.5f;
            // The lean scales with horizontal input, reaching 22.5 degrees at full input.
            Vector2 jump = Vector2.up.Rotate(controls.input.h * -jumpLeanAngle) * jumpForce * jumpCurve.Evaluate(Time.time - v.jumpTime);
            body.AddForce(jump);
        } else if (v.facingGround) {
            v.jumpTime = 0f;
        }

        body.gravityScale = v.grounded ? 0f : 1f;
        // other is true when the input opposes the current horizontal velocity.
        bool other = (controls.input.h > 0f && body.velocity.x < 0f) || (controls.input.h < -0f && body.velocity.x > 0f);
        // While grounded, moving without reversing keeps 99.35% of velocity per step at the
        // defaults, and any other case keeps only 70%. In the air, airDrag always applies.
        body.velocity *= v.grounded ? ((!other && v.move) ? groundDrag : stopDrag) : airDrag;
        gameObject.layer = initialLayer;

        // Vars is a struct, so prev receives a copy of this step's values.
        prev = v;
    }

    /// <summary>
    /// Casts toward the surface under the current tilt, skewed 8 degrees by the sign of x velocity,
    /// which counts as positive at zero. It then torques the body toward that surface's angle, or
    /// back upright when nothing lies within rotoDistance capsule heights.
    /// </summary>
    private void RotoMovement() {
        Vector2 origin = body.position + capsule.offset;
        Vector2 direction = -v.rotationNormal;
        direction = direction.Rotate(Mathf.Sign(v.velocity.x) * 8f);
        RaycastHit2D hit = Physics2D.Raycast(origin, direction, capsule.size.y * rotoDistance, collisionLayer);
        v.rotoMovement = hit.collider != null;

        if (v.rotoMovement) {
            v.rotationNormal = hit.normal;
            v.targetRotation = Vector2.SignedAngle(Vector2.up, v.rotationNormal);
        } else {
            v.rotationNormal = Vector2.up;
            v.targetRotation = 0f;
        }

        v.targetRotation = Maths.ClampRotation(v.targetRotation);
        body.rotation = Maths.ClampRotation(body.rotation);

        // Turn gain is 1 + 0.75·velMag, capped by the roto or air speed; velMag 4 gives 4, which
        // is under the default rotoRotationSpeed of 7.
        float speed = Mathf.Min(1f + v.velMag * 0.75f, v.rotoMovement ? rotoRotationSpeed : airRotationSpeed);
        float rotation = v.targetRotation - body.rotation;
        // The angle gap is bounded to ±maxRotateAngleDifference; both angles were first passed
        // through Maths.ClampRotation.
        rotation = Mathf.Clamp(rotation, -maxRotateAngleDifference, maxRotateAngleDifference);
        if (v.move) {
            body.AddTorque(rotation * speed);
        }
    }

    public struct Vars {
        public bool move;
        public bool jump;
        public Vector2 position;
        public Vector2 velocity;
        public Vector2 velNorm;
        public float velMag;
        public float targetRotation;
        public float rotation;
        public float angularVelocity;
        public bool touchingMap;
        public bool grounded;
        public bool onwall;
        public bool onLeftWall;
        public bool onRightWall;
        public bool facingGround;
        public Vector2 groundNormal;
        public Vector2 wallNormal;
        public Vector2 rotationNormal;
        public float wallDistance;
        public float moveTime;
        public float groundTime;
        public float jumpTime;
        public bool rotoMovement;
    }
}
