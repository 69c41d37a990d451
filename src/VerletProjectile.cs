/*
 * Moves the object itself by position Verlet, using the previous position in place of a stored
 * velocity and a fixed step of 0.0165 on each FixedUpdate. After each move it raycasts the step,
 * refreshes VelocityMag and turns the object to face its direction of travel.
 */
using UnityEngine;
using UnityEngine.Serialization;

[DisallowMultipleComponent]
public class VerletProjectile : Modifiable {
    static readonly float timeStep = 0.0165f;

    public Vector3 PrevPosition { get; private set; }
    public float VelocityMag { get; private set; }

    [PoolRestoreValue]
    public float gravityScale = 1;
    [PoolRestoreValue]
    public float damp = 1;
    [PoolRestoreValue]
    public float mass = 1;

    [PoolRestoreValue]
    public bool collides = true;

    [PoolRestoreValue]
    public LayerMask collisionLayer = 0;

    [HideInInspector]
    public float lagSecs = 0;

    [HideInInspector]
    public HitEvent RayCollided = new HitEvent();

    Vector3 acceleration;

    Vector3 tempVec;
    
    void Awake() {
        PrevPosition = transform.position;
        acceleration = Vector3.zero;
    }

    void OnDestroy() {
        RayCollided.RemoveAllListeners();
    }

    public void FixedUpdate() {
        tempVec      =  transform.position;
        acceleration.x += Physics2D.gravity.x * gravityScale / mass;
        acceleration.y += Physics2D.gravity.y * gravityScale / mass;
        transform.position   =  (1 + damp) * transform.position - damp * PrevPosition + acceleration * (timeStep * timeStep);
        PrevPosition = tempVec;

        if (collides) {
            // Collide runs before VelocityMag is refreshed, so the cast length is the previously
            // stored magnitude.
            Collide();
        }

        acceleration.Set(0, 0, 0);

        UpdateVelocityMag();
        
        transform.rotation = Quaternion.Euler(0, 0, -Maths.Angle(GetVelocity().normalized));
    }

    /// <summary>
    /// PrevPosition stays put, so the jump counts as motion: PrevPosition (0,0) followed by
    /// SetPosition((5,0)) gives a velocity of (5,0).
    /// </summary>
    public void SetPosition(Vector3 pos) {
        transform.position = pos;
        UpdateVelocityMag();
    }

    /// <summary>
    /// Velocity here is displacement per step, not per second.
    /// </summary>
    public void SetVelocity(Vector3 vel) {
        PrevPosition = transform.position - vel;
        UpdateVelocityMag();
        transform.rotation = Quaternion.Euler(0, 0, -Maths.Angle(GetVelocity().normalized));
    }

    public Vector3 GetVelocity() {
        return transform.position - PrevPosition;
    }

    public void AddForce(Vector3 force) {
        // The force is divided by mass here and cleared after the next move.
        acceleration += force / mass;
    }

    void UpdateVelocityMag() {
        VelocityMag = (transform.position - PrevPosition).magnitude;
    }

    public void Collide() {
        Hit.Raycast(PrevPosition, GetVelocity(), VelocityMag, collisionLayer, true, gameObject, RayCollided, lagSecs );
    }
}
