using UnityEngine;

// limits object to some predefine limitations
// because we see no reason to keep excessive velocities since objets can get lost
// because of variables overflow
public class Limiter : Modifiable {
    public float maxVelocity = 10;
    public float maxAngularVelocity = 500;

    Rigidbody2D body;

    void Awake()
    {
        body = GetComponent<Rigidbody2D>();
    }

    void FixedUpdate()
    {
        // Objects with physics off, and attached objects, are left alone.
        if (body.simulated == false || transform.parent != null)
            return;

        // Speed is clamped keeping its direction. Angular velocity is clamped to
        // ±maxAngularVelocity keeping its sign.
        if (body.velocity.sqrMagnitude > maxVelocity * maxVelocity)
        {
            body.velocity = body.velocity.normalized * maxVelocity;
        }
        
        if (Mathf.Abs(body.angularVelocity) > maxAngularVelocity)
        {
            body.angularVelocity = Mathf.Sign(body.angularVelocity) * maxAngularVelocity;
        }
    }
}
