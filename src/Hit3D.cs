/*
 * 3D counterparts of the Hit helpers, aimed at 3D ragdoll physics. Raycast sorts hits and passes
 * the nearest valid one to a callback, and Impact builds ImpactData for it. HitBody pushes a
 * Rigidbody, and the ragdoll helpers spread damage over Ragdoll3DLimb components. Forces are
 * scaled by a shared multiplier.
 */
using System.Linq;
using UnityEngine;

public static class Hit3D
{
    /// <summary>
    /// Scales 3D forces: the along-velocity push in HitBody and the force in Impact.
    /// </summary>
    private static float force3DMultiply = 2.5f;
    public static RaycastHit2D dummyHit2D;
    static RaycastHit[] hits = new RaycastHit[10];

    public static RaycastHit Raycast(Vector3 origin, Vector3 direction, float distance, LayerMask collisionLayer, GameObject hitter, UnityEngine.Events.UnityEvent<HitData> callback)
    {
        RaycastHit hit3D = new RaycastHit();

        int hitCount = Physics.RaycastNonAlloc(origin, direction, hits, distance, collisionLayer);
        // Sorted so the nearest valid hit is the one handled.
        if (hitCount > 0)
            System.Array.Sort(hits, 0, hitCount, System.Collections.Generic.Comparer<RaycastHit>.Create((a, b) => a.distance.CompareTo(b.distance)));
        for (int i = 0; i < hitCount; i++)
        {
            RaycastHit hit = hits[i];
            if (hit.collider == null || hit.collider.isTrigger || hit.collider.transform.root.gameObject == hitter)
                continue;
            // With no callback the loop goes on, so the returned hit is the farthest valid one;
            // with a callback it is the nearest.
            hit3D = hit;
            HitData data = new HitData(dummyHit2D, hit, true, false, direction);
            if (data.collides)
            {
                if (callback != null)
                {
                    callback.Invoke(data);
                    break;
                }
            }
        }

        return hit3D;
    }

    public static void HitBody(Collider collider, Vector3 point, Vector3 velocity, float force, float knockOut, float upwardsPercent)
    {
        if (collider)
        {
            var rb = collider.GetComponent<Rigidbody>();
            if (rb)
            {
                rb.AddForceAtPosition(velocity.normalized * force * (1f - upwardsPercent) * force3DMultiply, point);
                // Only the along-velocity part gets the 2.5 multiplier; force 10 and
                // upwardsPercent 0.2 give 20 along the travel direction and 2 upward.
                rb.AddForceAtPosition(Vector2.up * force * upwardsPercent, point);
                // Damping changes the current velocity, not the forces just queued.
                rb.velocity *= knockOut;
                rb.angularVelocity *= knockOut;
            }
        }
    }

    public static ImpactData Impact(HitData data, float damage, float force, bool penetrate, ImpactEffectMask effectMask, GameObject hitter, Player damageOwner)
    {
        if (data.hit3D.collider)
        {
            var impact = data.hit3D.collider.GetComponent<Impact>();
            if (impact)
            {
                // 3D impacts are always marked as penetrating, and their force is multiplied by
                // 2.5.
                ImpactData id = new ImpactData(data.hit3D.collider.gameObject, hitter, data.hit3D.point, data.hit3D.normal, data.velocity, damage, force * force3DMultiply, damageOwner, true, effectMask);
                id.bulletId = data.bulletId;
                impact.Hit(id);
                return id;
            }
        }
        return null;
    }

    public static Ragdoll3DLimb GetClosestLimb(GameObject go, Vector2 hitPos)
    {
        // Returns null when the object has no limbs.
        var limbs = go.GetComponentsInChildren<Ragdoll3DLimb>();
        Ragdoll3DLimb closestLimb = null;
        float closestDist = Mathf.Infinity;
        float dist;
        Vector2 limbPos = new Vector2();
        foreach (var limb in limbs)
        {
            limbPos.x = limb.transform.position.x;
            limbPos.y = limb.transform.position.y;
            // Uses only x and y, so the depth of a limb is ignored.
            dist = (hitPos - limbPos).sqrMagnitude;
            if (dist < closestDist)
            {
                closestDist = dist;
                closestLimb = limb;
            }

        }
        return closestLimb;
    }

    public static void HitRagdollWhileAlive(GameObject go, Vector2 hitPos, float damage, ImpactEffectMask effectsMask)
    {
        // Both flags can be set, and then both branches run.
        int mask = (int)ImpactEffectMask.Bullet & (int)effectsMask;
        int explo = (int)ImpactEffectMask.Explosion & (int)effectsMask;
        if (mask != 0)
        {
            var limb = GetClosestLimb(go, hitPos);
            if (limb)
            {
                // A bullet hit doubles the damage on the closest limb only.
                damage *= 2;
                // damage is changed here, so with both flags set, 10 becomes 20 on the closest
                // limb and then 40 on every limb.
                limb.HealthHit(damage, hitPos);
            }
        }
        if (explo != 0)
        {
            var limbs = go.GetComponentsInChildren<Ragdoll3DLimb>();
            foreach (var limb in limbs)
            {
                // For explosions every limb takes double the damage.
                limb.HealthHit(damage * 2, hitPos);
            }
        }
    }
}
