/*
 * Deals damage and pushes objects when this body strikes something on the collision layers. Damage
 * counts only after the body has spent minFallSecs without any contact. FixedUpdate smooths the
 * velocity and measures that contact-free time, while the enter and exit events keep a count of
 * current contacts. Damage uses the smoothed velocity to hurt the other object and itself, to push
 * it, to strain or break construct constraints, and to give Break components their impact
 * velocity. Leaving a contact at speed can also stun a ragdoll that was hit.
 */
using DarkRift;
using UnityEngine;

public class CollisionDamage : Modifiable
{
    public LayerMask collisionLayer;
    public float minDamageVelocity = 3f;
    public float velocityHealthModifier = 0.1f;
    public float velocityForceTransfer = 100f;
    public float upwardsForcePercent = 0f;
    public float selfDamagePercent = 0.1f;
    public float staticDamagePercent = 1f;
    public float minFallSecs = 0.7f;
    public ImpactEffectMask effectMask = ImpactEffectMask.Melee;
    [System.NonSerialized]
    public Player damageOwner;
    public bool debug;
    [System.NonSerialized]
    public Vector2 velocityBeforePhysicsUpdate;

    float timeCanDamage;
    int collisions;
    Collider2D collider;
    Rigidbody2D body;
    StandardObject standard;
    ConstructBody construct;
    
    void Awake ()
    {
        collider = GetComponent<Collider2D>();
        body = GetComponent<Rigidbody2D>();
        standard = GetComponent<StandardObject>();
        construct = GetComponent<ConstructBody>();
    }

    void Start()
    {
    }

    void FixedUpdate()
    {
        //Set pre-physics velocities.
        velocityBeforePhysicsUpdate = (velocityBeforePhysicsUpdate + body.velocity) / 2f;

        // Airtime only accumulates while nothing is touching. A contact resets it on the next
        // step, so the Damage call on first contact still sees the full airtime.
        if (collisions == 0)
        {
            timeCanDamage += Time.fixedUnscaledDeltaTime;
            return;
        }

        timeCanDamage = 0f;
    }

    protected void OnCollisionEnter2D(Collision2D col)
    {
        // col.otherCollider is this object's collider in the contact, so contacts made through any
        // other collider of this object are ignored. A body with any constraint set deals no
        // damage.
        if (!this.enabled || col.otherCollider != collider || !Helper.IsInLayer(collisionLayer, col.gameObject.layer) || body.constraints != RigidbodyConstraints2D.None)
            return;

        // Unfreezes the other body when this one is moving faster than 1 unit per second.
        if (col.rigidbody && velocityBeforePhysicsUpdate.sqrMagnitude > 1f)
            col.rigidbody.constraints = RigidbodyConstraints2D.None;

        ContactPoint2D[] points = col.contacts;
        for (int i = 0; i < points.Length; ++i)
        {
            var point = points[i];
            collisions++;
            Damage(col.collider, point.point, col.relativeVelocity);
            // Only the first contact point is used, and the contact count goes up once per
            // collision.
            break;
        }
    }

    void OnCollisionExit2D(Collision2D col)
    {
        if (!this.enabled || col.otherCollider != collider || body.constraints != RigidbodyConstraints2D.None)
            return;

        DamageExit(col.collider);

        //Stun ragdolls which hit this object, if they hit this cooldown is used.
        if (col.rigidbody && col.rigidbody.bodyType == RigidbodyType2D.Dynamic)
        {
            // Points from this object toward the one it is leaving. The stun applies only if this
            // object's velocity aims along that direction.
            Vector2 normal = ((Vector2)col.collider.transform.position - (Vector2)col.otherCollider.transform.position).normalized;
            Vector2 direction = velocityBeforePhysicsUpdate;
            float velocity = Maths.Normalize(ref direction);

            if (velocity > minDamageVelocity && Vector2.Dot(normal, direction) > 0.1f)
            {
                col.rigidbody.constraints = RigidbodyConstraints2D.None;

                //Passthrough effect
                velocityBeforePhysicsUpdate *= 2f;
                if (velocityBeforePhysicsUpdate.sqrMagnitude > col.rigidbody.velocity.sqrMagnitude)
                    col.rigidbody.velocity = velocityBeforePhysicsUpdate;

                GostekMovement gostek = col.rigidbody.gameObject.GetComponent<GostekMovement>();
                if (gostek)
                    gostek.Stun(GostekMovement.StunStyle.UntilHitGround, 1.5f);
            }
        }
    }

    protected void OnTriggerEnter2D(Collider2D col)
    {
        if (!enabled || !Helper.IsInLayer(collisionLayer, col.gameObject.layer))
            return;

        collisions++;
        // Triggers have no contact data, so this object's position and velocity stand in for the
        // point and the relative velocity.
        Damage(col, transform.position, body.velocity);
    }

    void OnTriggerExit2D(Collider2D col)
    {
        if (!enabled || !Helper.IsInLayer(collisionLayer, col.gameObject.layer))
            return;

        DamageExit(col);
    }

    void Damage(Collider2D other, Vector2 point, Vector2 relativeVel)
    {
        if (timeCanDamage < minFallSecs)
            return;

        //Normals
        Vector2 normal = (other.transform.position.AsVector2() - point).normalized;
        Vector2 direction = velocityBeforePhysicsUpdate;
        float thisVelocity = Maths.Normalize(ref direction);

        //Getting pre-physics velocities.
        CollisionDamage otherDamage = other.GetComponent<CollisionDamage>();
        // If the other object also tracks a smoothed velocity, the difference of the two replaces
        // Unity's post-impact relative velocity.
        relativeVel = otherDamage != null ? otherDamage.velocityBeforePhysicsUpdate - velocityBeforePhysicsUpdate : relativeVel;
        float otherVelocity = relativeVel.magnitude;

        // Both speeds must exceed minDamageVelocity, and this object must be moving toward the
        // other's centre.
        if ((thisVelocity > minDamageVelocity && otherVelocity > minDamageVelocity) && Vector2.Dot(normal, direction) > 0.1f)
        {
            Rigidbody2D opposite = other.GetComponent<Rigidbody2D>();
            bool isStatic = opposite == null || opposite.bodyType == RigidbodyType2D.Static;

            //Cache impact.
            float impactForce = body.mass * otherVelocity;
            float healthDamage = 0f;
            float dmgModifier = 1f;
            Impact impact = other.gameObject.GetComponent<Impact>();

            //Normal Impact.
            if (impact)
            {
                ImpactData impactData = new ImpactData(other.gameObject, gameObject, point, direction, velocityBeforePhysicsUpdate, dmgModifier, 0f, damageOwner, false, effectMask);
                impact.Hit(impactData);
                // Impact.Hit can set damage on the data, which then scales the health damage and
                // the self damage below.
                dmgModifier = impactData.damage;
            }
            
            //Health based.
            if (velocityHealthModifier > 0f)
            {
                // For example, mass 10 × 0.1 × speed 8 × modifier 1 gives 8 damage.
                healthDamage = body.mass * velocityHealthModifier * otherVelocity * dmgModifier;

                // This local holds the other object's StandardObject; the self damage further down
                // uses this object's own field.
                StandardObject standard = other.gameObject.GetComponentInParent<StandardObject>();
                if (standard)
                    standard.Master_SetHealth((float)standard.Health - healthDamage);
            }

            //Transfer force to other.
            if (velocityForceTransfer > 0f)
            {
                //Apply without physics checks.
                Rigidbody2D rigid = other.gameObject.GetComponentInParent<Rigidbody2D>();
                if (rigid && rigid.bodyType == RigidbodyType2D.Dynamic)
                {
                    // The push is split: a (1 − upwardsForcePercent) share goes along the velocity
                    // and the rest goes straight up.
                    rigid.AddForceAtPosition(velocityBeforePhysicsUpdate * velocityForceTransfer * (1f - upwardsForcePercent), point);
                    rigid.AddForceAtPosition(Vector2.up * thisVelocity * velocityForceTransfer * upwardsForcePercent, point);
                }
            }

            //Construct stuff.
            ConstructBody gostek = other.gameObject.GetComponentInParent<ConstructBody>();
            if (gostek)
            {
                // The force comes from the health damage, scaled by this object's construct
                // transfer factor if it has one, or otherwise by velocityForceTransfer.
                float force = healthDamage * (construct ? construct.element.forces.elementCollisionForceTransfer : velocityForceTransfer * 1f);

                //Force based body break off.
                if (force >= gostek.element.forces.elementCollisionBreakForce && impactForce > 0f)
                {
                    gostek.constraint.removed = true;
                }
                else if (velocityForceTransfer > 0f)
                    ConstructUtils.ApplyForceToConstraint(velocityBeforePhysicsUpdate * force * 0.1f, gostek.constraint, point);
            }

            //Breakables.
            Break break1 = GetComponent<Break>();
            if (break1)
            {
                break1.lastCollisionVelocity = velocityBeforePhysicsUpdate;
            }

            Break break2 = other.gameObject.GetComponent<Break>();
            if (break2)
            {
                break2.lastCollisionVelocity = relativeVel;
            }

            //Self destruct force.
            float selfForce = impactForce * (isStatic ? staticDamagePercent : selfDamagePercent) * dmgModifier;

            //Apply damage to this construct.
            if (standard)
                standard.Master_SetHealth((float)standard.Health - selfForce);

            if (construct)
                construct.constraint.SetHealth(construct.constraint.health - selfForce);

            Global.DebugLog(gameObject.name + " inflicted " + healthDamage + " dmg to " + other.gameObject.name + "  &  " + selfForce + " self dmg");
        }
    }

    void DamageExit(Collider2D other)
    {
        if (!enabled || !Helper.IsInLayer(collisionLayer, other.gameObject.layer))
            return;

        // Paired with the increments on enter. Exits filtered out here leave the count, and so the
        // airtime, unchanged.
        collisions--;
    }
}
