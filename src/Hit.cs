/*
 * Raycast and blast helpers for 2D bullets and explosions. Raycast rewinds remote players for lag,
 * filters hits, publishes a global hit event, then hands each accepted hit to a callback. Blast
 * turns an explosion into one filtered Raycast per reachable collider, plus direct 3D ragdoll
 * callbacks. Impact and HitBody then apply damage and physics to the collider that was hit. The
 * static hit buffers are shared between all calls.
 */
using System.Linq;
using UnityEngine;
using UnityEngine.Events;

[System.Serializable]
public class HitEvent : UnityEvent<HitData> { }
/// <summary>
/// Global version of a hit, published through EventAggregator before the caller's callback runs.
/// </summary>
public class GlobalHitEvent : BaseGameEvent
{
    public HitData Data { get; private set; }

    public GlobalHitEvent(GameObject sender, HitData data) : base(sender)
    {
        Data = data;
    }

    private GlobalHitEvent() { }
}
public class HitData
{
    public RaycastHit2D hit;
    public RaycastHit hit3D;
    public Collider collider3D;
    /// <summary>
    /// Raycast checks this after publishing, so an event subscriber can clear it to stop the
    /// callback for that hit.
    /// </summary>
    public bool collides;
    public bool multipleHits = false;
    public Vector3 velocity;
    public int bulletId;

    public HitData(RaycastHit2D hit, RaycastHit hit3D, bool collides, bool multipleHits, Vector3 velocity)
    {
        this.hit = hit;
        this.hit3D = hit3D;
        this.collides = collides;
        this.multipleHits = multipleHits;
        this.velocity = velocity;
    }
}

public static class Hit
{
    /// <summary>
    /// Shared buffer: at most 15 hits per raycast are seen, and later calls overwrite it.
    /// </summary>
    public static RaycastHit2D[] hits = new RaycastHit2D[15];
    static Collider2D[] cols;
    static Transform lastRootTransformHit;
    static RaycastHit dummyHit3d = default(RaycastHit);

    public static void Raycast(Vector3 origin, Vector3 direction, float distance, LayerMask collisionLayer, bool multipleHits, GameObject hitter, UnityEvent<HitData> callback, float lagSecs, Collider2D onlyCollider = null)
    {
        // Remote players are moved back by lagSecs for the test and restored at the end, so every
        // path through the loop must reach the restore call.
        AntiLag.RewindRemotePlayers(lagSecs);
        int hitCount = Physics2D.RaycastNonAlloc(origin, direction, hits, distance, collisionLayer);
        lastRootTransformHit = null;
        if (hitCount > 0)
        {
            cols = hitter.transform.GetComponentsInChildren<Collider2D>();
            hits.OrderBy(h => h.distance).ToArray();
        }
        for (int i = 0; i < hitCount; i++)
        {
            RaycastHit2D hit = hits[i];
            // With onlyCollider set, Blast limits the ray to one target and every other collider
            // is ignored.
            if (hit.collider == null || ((onlyCollider != null) && (hit.collider != onlyCollider)))
                continue;
            // Triggers are ignored except on the Platform layer.
            if (hit.collider.isTrigger && hit.collider.gameObject.layer != (int)Layer.Platform)
                continue;
            bool skip = false;
            // A hit is skipped when its root transform equals the stored transform of the
            // previously accepted hit.
            if (hit.collider != null && lastRootTransformHit != hit.collider.transform.root)
            {
                // Colliders on the hitter and its children never count as hits.
                foreach (Collider2D col in cols)
                {
                    if (hit.collider == col)
                    {
                        skip = true;
                        break;
                    }
                }
                if (!skip)
                {
                    // Stores the collider's parent, or its own transform when it has none, for the
                    // comparison above.
                    lastRootTransformHit = hit.collider.transform.parent ? hit.collider.transform.parent : hit.collider.transform;
                    HitData data = new HitData(hit, dummyHit3d, true, multipleHits, direction);
                    EventAggregator.Publish(EventAggregator.Events.HitEvent, new GlobalHitEvent(hitter, data));
                    if (data.collides)
                    {
                        callback?.Invoke(data);
                        // Without multipleHits only the first accepted, colliding hit reaches the
                        // callback.
                        if (!data.multipleHits)
                            break;
                    }
                }
            }
        }
        AntiLag.RemotePlayersBackToCurrent();
    }

    /// <summary>
    /// Looks for Impact on the collider, then on its root, and returns the ImpactData passed to it,
    /// or null when there is none.
    /// </summary>
    public static ImpactData Impact(HitData data, float damage, float force, bool penetrate, ImpactEffectMask effectMask, GameObject hitter, Player damageOwner)
    {
        if (data.hit.collider)
        {
            var impact = data.hit.collider.GetComponent<Impact>();
            if (!impact)
                impact = data.hit.collider.transform.root.GetComponent<Impact>();
            if (impact)
            {
                ImpactData id = new ImpactData(data.hit.collider.gameObject, hitter, data.hit.point, data.hit.normal, data.velocity, damage, force, damageOwner, penetrate, effectMask);
                id.bulletId = data.bulletId;
                id.hitData = data;
                impact.Hit(id);
                return id;
            }
        }
        return null;
    }

    public static void HitBody(Collider2D collider, Vector2 point, Vector2 velocity, float force, float knockOut, bool onlyDead, float upwardsPercent)
    {
        if (collider)
        {
            // Colliders tagged "HitBox" take the Rigidbody2D from their parent transform.
            var rb = collider.gameObject.HasTag("HitBox") ? collider.transform.parent.GetComponent<Rigidbody2D>() : collider.GetComponent<Rigidbody2D>();
            if (rb)
            {
                StandardObject standard = rb.GetComponent<StandardObject>();
                bool isBody = rb.bodyType == RigidbodyType2D.Dynamic;
                bool isDead = standard && standard.Dead;

                if (isBody && !isDead)
                {
                    // knockOut scales the current motion of living dynamic bodies: 0.5 halves both
                    // linear and angular velocity.
                    rb.velocity *= knockOut;
                    rb.angularVelocity *= knockOut;
                }

                // With onlyDead, living bodies get the damping above but no push.
                if (isBody && (!onlyDead || isDead))
                {
                    if (isDead)
                        force *= 0.8f;

                    // The force is split by upwardsPercent: force 100 and 0.25 give 75 along the
                    // travel direction and 25 straight up. Dead bodies use 80% of the force.
                    var pushVector = velocity.normalized * force * (1f - upwardsPercent);
                    rb.AddForceAtPosition(pushVector, point);

                    var pushVectorUp = Vector2.up * force * upwardsPercent;
                    rb.AddForceAtPosition(pushVectorUp, point);

                    if (isDead)
                    {
                        var ragdoll = rb.GetComponentInChildren<Ragdoll3D>();
                        if (ragdoll && ragdoll.enabled)
                        {
                            // An enabled ragdoll on a dead body gets half of the combined push.
                            ragdoll.ApplyForceAtPosition((pushVector + pushVectorUp) * 0.5f, point);
                        }
                    }
                }
            }
            // ConstructBody constraints get the full force along the velocity, whether or not a
            // Rigidbody2D was found.
            var cBody = collider.GetComponentInParent<ConstructBody>();
            if (cBody)
                ConstructUtils.ApplyForceToConstraint(velocity.normalized * force, cBody.constraint, point);

        }
    }

    public static void Blast(Vector2 blasPos, float radius, float force, LayerMask explodeLayers, LayerMask explodeBlockLayers, GameObject hitter, UnityEvent<HitData> callback, float lagSecs)
    {
        var count = Physics2D.OverlapCircleNonAlloc(blasPos, radius, PhysUtils.colliders, explodeLayers);
        for (int i = 0; i < count; i++)
        {
            var col = PhysUtils.colliders[i];
            // Aims at a point 40% of the half-height above the collider's centre.
            var hitPos = (Vector2)col.bounds.center + new Vector2(0, col.bounds.extents.y * 0.4f);
            if (IsBlocked(hitPos, col, blasPos, radius, explodeLayers, explodeBlockLayers))
                continue;
            // The ray is restricted to this collider, so it reports only the target and stops
            // after one hit.
            Raycast(blasPos, (hitPos - blasPos).normalized, radius, explodeLayers, multipleHits: false, hitter, callback, lagSecs, col);
        }
        // 3D ragdoll colliders are only handled when ragdolls are enabled in the graphics
        // settings, and they get the callback directly, without raycast or block test.
        if (GraphicSettings.instance.Ragdolls)
        {
            count = Physics.OverlapSphereNonAlloc(blasPos, radius, PhysUtils.colliders3d, explodeLayers);
            for (int i = 0; i < count; i++)
            {
                var col = PhysUtils.colliders3d[i];
                var hitPos = (Vector2)col.transform.position + new Vector2(0, col.bounds.extents.y * 0.5f);
                if (col == null || col.isTrigger || col.transform.root.gameObject == hitter)
                    continue;
                // The velocity is the offset from the blast to the point, not a normalised
                // direction.
                HitData data = new HitData(Hit3D.dummyHit2D, new RaycastHit(), true, false, hitPos - blasPos);
                if (data.collides)
                {
                    if (callback != null)
                    {
                        data.hit3D.point = hitPos;
                        data.collider3D = col;
                        callback.Invoke(data);
                    }
                }
            }
        }
    }

    public static bool IsBlocked(Vector3 hitPos, Collider2D hitCollider, Vector3 blastPos, float radius, int explodeLayers, LayerMask explodeBlockLayers)
    {
        // Normalised by hand because the distance is needed for the ray length.
        Vector3 dirToHit = hitPos - blastPos;
        float distance = dirToHit.magnitude;
        dirToHit /= distance;
        // The ray starts 0.1 out from the blast and is shortened by 0.1, so it ends at the hit
        // point; with distance 5 it covers 0.1 to 5.
        var count = Physics2D.RaycastNonAlloc(blastPos + 0.1f * dirToHit, dirToHit, PhysUtils.colResults, distance - 0.1f, explodeBlockLayers);
        for (int i = 0; i < count; i++)
        {
            // The target itself and anything within 0.2 of the ray start never block.
            if (PhysUtils.colResults[i].collider == hitCollider || PhysUtils.colResults[i].distance <= 0.2f)
                continue;
            if (PhysUtils.colResults[i].distance < distance)
                return true;
        }
        return false;
    }

    /// <summary>
    /// Decides whether a shot should stop on a one-way platform. Non-effector colliders always
    /// collide, and so do effector colliders whose mask excludes the layer.
    /// </summary>
    public static bool ShouldCollideWithPlatform(Collider2D collider, Vector2 startPos, Vector2 aimPos, Vector2 hitPoint, int layer)
    {
        if (collider && collider.usedByEffector)
        {
            var effector = collider.GetComponent<PlatformEffector2D>();

            if (effector && !Helper.IsInLayer(effector.colliderMask, layer))
                return true;

            Vector2 bulletDir = startPos;
            Vector2 pointToDir = aimPos - bulletDir;
            Vector2 pointToHit = hitPoint - bulletDir;
            float aDist = Maths.Normalize(ref pointToDir);
            float hitDist = Maths.Normalize(ref pointToHit);

            // No collision when aimPos is almost at the origin, or when the aim point is nearer to
            // startPos than the hit point, as compared through the values Maths.Normalize returns.
            if (aimPos.sqrMagnitude < 0.01f || (aDist < hitDist))
                return false;
        }
        return true;
    }
}
