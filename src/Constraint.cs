/*
 * Models a single distance link between two parts in a Verlet-style construct. The manager calls
 * Satisfy repeatedly each step to pull or push the ends back toward the rest distance, recording
 * how far off they were in stress. GetStress turns that into a break ratio, and the manager
 * removes the link once the ratio exceeds 0.99. Collide raycasts along the segment and, on the
 * server, flags this link or a crossed one as removed. Init must run before the physics methods
 * are used, since they read parent, p1 and p2.
 */
using Newtonsoft.Json;
using System;
using UnityEngine;
using UnityEngine.Events;

[Serializable]
public class ConstraintEvent : UnityEvent<Constraint>
{
}

[Serializable]
public class Constraint
{
    /// <summary>
    /// Live part references; they are not serialized and are resolved from P1Id and P2Id in Init
    /// when absent.
    /// </summary>
    [NonSerialized] public Part p1;
    [NonSerialized] public Part p2;
    [JsonProperty("Id")] public ushort refId;
    [JsonProperty("Part1")] public ushort P1Id;
    [JsonProperty("Part2")] public ushort P2Id;
    [JsonProperty("Distance")] public float distance;
    [JsonProperty("Pull")] public bool pull;
    [JsonProperty("Push")] public bool push;
    [JsonProperty("Health")] public float health;
    /// <summary>
    /// Reset to 0 by the manager on the first solver iteration. Satisfy then keeps the largest
    /// absolute relative error seen in that step.
    /// </summary>
    [NonSerialized] public float stress;
    [NonSerialized] public float difference;
    /// <summary>
    /// Copied from distance once in Init; SetDistance and UpdateStructure change distance but not
    /// this.
    /// </summary>
    [NonSerialized] public float originalDistance;
    [NonSerialized] public ConstructManager parent;
    [NonSerialized] public ConstructBody body;

    /// <summary>
    /// Scratch visit flag shared with island building and UpdateStructure traversals.
    /// </summary>
    [NonSerialized] public bool recursed;
    /// <summary>
    /// removed only marks the link for teardown, which the manager's server stress pass performs;
    /// deleted is set once RemoveConstraint has actually run.
    /// </summary>
    [NonSerialized] public bool removed;
    [NonSerialized] public bool deleted;
    /// <summary>
    /// Overwritten in Init to the opposite of pull, so links that resist stretching skip segment
    /// raycasts.
    /// </summary>
    [NonSerialized] public bool collides = true;
    [NonSerialized] public Vector2 interP1;
    [NonSerialized] public Vector2 interP2;
    [JsonProperty("Strength")] public float strength = 0.04f;
    [JsonProperty("Constraint")] public float constraint = 1;

    /// <summary>
    /// Only the three-argument constructor sets this; links built with the empty constructor keep
    /// 0, so their start-up grace period in GetStress has already passed.
    /// </summary>
    float startTime;

    public Constraint()
    {
    }

    /// <summary>
    /// The rest distance is the parts' current separation, so a new link starts without stress.
    /// </summary>
    public Constraint(Part p1, Part p2, Construct.Forces forces)
    {
        this.p1 = p1;
        this.p2 = p2;
        distance = (p2.pos - p1.pos).magnitude;
        constraint = forces.constraint;
        strength = forces.strength;
        pull = forces.pull;
        push = forces.push;
        health = forces.health;

        startTime = Time.time;
    }

    /// <summary>
    /// difference is the relative error. With distance 2 and current length 3, difference is 1/3.
    /// With both parts movable and constraint 1, each end moves 0.5 along delta, restoring length
    /// 2. The correction applies only when stretched with pull set or compressed with push set.
    /// </summary>
    public void Satisfy()
    {
        Vector2 delta = p2.pos - p1.pos;

        float deltaLength = delta.magnitude;
        // Coincident parts would divide by zero; clamping to Construct.Error keeps difference
        // finite.
        if (deltaLength < Construct.Error)
        {
            deltaLength = Construct.Error;
        }

        difference = (deltaLength - distance) / deltaLength;

        if ((pull && difference > 0) || (push && difference < 0))
        {
            stress = Mathf.Max(stress, Mathf.Abs(difference));

            // If one end is immovable, the other takes the whole correction. If both are
            // immovable, nothing moves, but stress is still recorded.
            if (!p1.immovable && !p2.immovable)
            {
                p1.pos += difference * 0.5f * delta * constraint;
                p2.pos -= difference * 0.5f * delta * constraint;
            }
            else if (!p1.immovable)
            {
                p1.pos += difference * delta * constraint;
            }
            else if (!p2.immovable)
            {
                p2.pos -= difference * delta * constraint;
            }

            // Disabling the manager stops its FixedUpdate, freezing the whole simulation rather
            // than spreading NaN positions.
            if (
                float.IsNaN(p1.pos.x) |
                float.IsNaN(p1.pos.y) |
                float.IsNaN(p2.pos.x) |
                float.IsNaN(p2.pos.y)
                )
            {
                Debug.LogError("Verlet Construct part is NaN. Halting simulation.");
                parent.enabled = false;
            }
        }
    }

    /// <summary>
    /// Example: with stress 0.1, constraint 1, stressFactor 1, distance 2 and strength 0.04, the
    /// result is 0.1 / 2 / 0.04 = 1.25, above the 0.99 break limit. With stressFactor 0, the result
    /// is always 0.
    /// </summary>
    public float GetStress()
    {
        float multiplyer = 1;

        // Gives the link a half-second grace period after construction, during which it cannot
        // break from stress.
        if (Time.time - startTime < 0.5f)
        {
            multiplyer = 0;
        }

        // Halved when any attachment bridge on either end reports collisions.
        if (GetAttachmentCollisions(p1) > 0 || GetAttachmentCollisions(p2) > 0)
        {
            multiplyer *= 0.5f;
        }

        return multiplyer * constraint * parent.stressFactor * Mathf.Abs(stress) / distance / Mathf.Max(strength, 0.01f);
    }

    /// <summary>
    /// Sums collisions across the part's attachments, skipping those without a bridge.
    /// </summary>
    int GetAttachmentCollisions(Part p)
    {
        int collisions = 0;
        foreach (ConstructAttachment attachment in p.attachments)
        {
            if (attachment.bridge == null) continue;

            collisions += attachment.bridge.collisions;
        }

        return collisions;
    }

    public float GetCurrentDistance()
    {
        return GetDelta().magnitude;
    }

    public Vector2 GetDelta()
    {
        return p2.pos - p1.pos;
    }

    public float GetVelocityMag()
    {
        return (p1.GetVelocity().magnitude + p2.GetVelocity().magnitude) * 0.5f;
    }

    public Vector2 GetVelocity()
    {
        return (p1.GetVelocity() + p2.GetVelocity()) * 0.5f;
    }

    /// <summary>
    /// Change in the segment's signed angle between the previous and current positions, that is,
    /// rotation over one step.
    /// </summary>
    public float GetAngularVelocity()
    {
        return Maths.SignedAngle(p2.pos - p1.pos) - Maths.SignedAngle(p2.oldPos - p1.oldPos);
    }

    public float GetUnsignedAngularVelocity()
    {
        return Maths.Angle(p2.pos - p1.pos) - Maths.Angle(p2.oldPos - p1.oldPos);
    }

    public bool IsSleeping()
    {
        // True when neither end would move on its own.
        return (p1.sleeping || p1.immovable) && (p2.sleeping || p2.immovable);
    }

    /// <summary>
    /// True when either end has at most one link, so the link hangs off the structure.
    /// </summary>
    public bool IsDanglingEnd()
    {
        return p1.constraints.Count <= 1 || p2.constraints.Count <= 1;
    }

    /// <summary>
    /// The ray starts 0.1 along from p1 and stops 0.1 short of p2. Scanning stops at the first hit
    /// that flags a removal.
    /// </summary>
    public void Collide()
    {
        if (!collides) return;

        Vector2 delta = GetDelta();
        float mag = Maths.Normalize(ref delta);

        RaycastHit2D[] hits = Physics2D.RaycastAll(p1.pos + delta * 0.1f, delta, mag - 0.2f, body.element.collisionLayer);

        foreach (RaycastHit2D hit in hits)
        {
            if (Physics2DDestruction(hit)) return;
        }
    }

    /// <summary>
    /// Only flags links as removed. Ground hits flag this link; hits on another non-intersectable
    /// body flag that body's link, unless it shares a part with this one.
    /// </summary>
    bool Physics2DDestruction(RaycastHit2D hit)
    {
        if (hit.collider == null) return false;
        if (!Net.IsServer || ConstructManager.instance.indestructible) return false;

        bool rem = false;
        if (Helper.IsInLayer(parent.map.groundLayer, hit.collider.gameObject.layer))
        {
            rem = removed = true;
        }
        else
        {
            ConstructBody b = hit.collider.GetComponent<ConstructBody>();
            if (b && b.constraint != null && !b.element.building.canIntersect && b != body && body.gameObject != hit.collider.transform.gameObject && p1 != b.constraint.p1 && p1 != b.constraint.p2 && p2 != b.constraint.p1 && p2 != b.constraint.p2)
            {
                rem = b.constraint.removed = true;
            }
        }

        return rem;
    }

    /// <summary>
    /// On ground hits the result depends on dangling or break force; on other links it depends on
    /// their break force. A non-breaking hit resets both parts near prePos along delta scaled by
    /// speed, and adds a small stress.
    /// </summary>
    bool Physics2DCollision(RaycastHit2D hit, Vector2 delta)
    {
        if (hit.collider == null) return false;

        float velMag = GetVelocityMag();
        const float stressAmount = 0.001f;
        float bounce = 0.1f;

        // The bounce sign flips when the hit point lies nearer p2 than p1.
        if ((hit.point - p1.pos).sqrMagnitude > (hit.point - p2.pos).sqrMagnitude)
        {
            bounce *= -1;
        }

        bool rem = false;
        bool push = false;

        if (Helper.IsInLayer(parent.map.groundLayer, hit.collider.gameObject.layer))
        {
            float force = velMag * body.element.forces.elementCollisionForceTransfer;

            if (Net.IsServer && body && (IsDanglingEnd() || force >= body.element.forces.elementCollisionBreakForce))
            {
                rem = removed = true;
            }
            else
            {
                push = true;
            }
        }
        else
        {
            ConstructBody b = hit.collider.GetComponent<ConstructBody>();

            if (b && b.constraint != null && body.gameObject != hit.collider.transform.gameObject && p1 != b.constraint.p1 && p1 != b.constraint.p2 && p2 != b.constraint.p1 && p2 != b.constraint.p2)
            {
                Constraint bCon = b.constraint;

                float force = (velMag + bCon.GetVelocityMag()) * 0.5f * (p1.mass + p2.mass) * (p1.elementCollisionForceTransfer + p2.elementCollisionForceTransfer) * 0.5f;

                if (bCon.IsDanglingEnd() || force >= b.element.forces.elementCollisionBreakForce)
                {
                    rem = bCon.removed = true;
                }
                else
                {
                    push = true;
                    bCon.stress += stressAmount;
                }
            }
        }

        if (push)
        {
            p1.pos = p1.prePos + delta * velMag * bounce;
            p2.pos = p2.prePos + delta * velMag * bounce;
            stress += stressAmount;
        }

        return rem;
    }

    public void SetHealth(float newHealth)
    {
        // Changes within 0.001 are ignored. Health at or below zero marks the link for removal by
        // the manager.
        if (health.AlmostEquals(newHealth, 0.001f)) return;

        health = newHealth;

        if (health <= 0)
        {
            removed = true;
        }
    }

    public void SetDistance(float dist)
    {
        if (!distance.AlmostEquals(dist, 0.001f))
        {
            distance = dist;

            // Waking both ends lets sleeping parts respond to the new rest length.
            p1.Awaken();
            p2.Awaken();
        }
    }

    public void Init(ConstructManager parent)
    {
        // A second call with a parent already set does nothing.
        if (this.parent) return;
        this.parent = parent;
        parent.constraints.Add(this);

        if (p1 == null)
        {
            p1 = ConstructUtils.GetPart(parent.parts, P1Id);
        }
        if (p2 == null)
        {
            p2 = ConstructUtils.GetPart(parent.parts, P2Id);
        }

        if (p1 == null)
        {
            Debug.LogWarning("Constraint Init: p1 not found - index " + P1Id);
            return;
        }
        if (p2 == null)
        {
            Debug.LogWarning("Constraint Init: p2 not found - index " + P2Id);
            return;
        }

        originalDistance = distance;
        collides = !pull;

        p1.constraints.Add(this);
        p2.constraints.Add(this);

        // Ids are refreshed from the resolved parts so that serialized ids match them.
        P1Id = p1.refId;
        P2Id = p2.refId;

        parent.islandsNeedUpdate = true;
        parent.UpdateStructure(p1);

        if (parent.syncEnabled)
        {
            parent.sync.Master_SendConstraint(this);
        }

        Construct.Island island = parent.IslandUnsleep(p1);

        if (island != null)
        {
            island.needsSync = true;
        }

        // Keeps conIndex above every registered id. For example, refId 7 raises it to at least 8,
        // so later AddConstraint ids do not clash with loaded ones.
        if (refId + 1 > parent.conIndex)
        {
            parent.conIndex = (ushort)(refId + 1);
        }

        // Listeners fire only after the parts, island flags and sync have been updated.
        parent.NewConstraint.Invoke(this);
    }
}
