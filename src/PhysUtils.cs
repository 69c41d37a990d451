/*
 * Shared 2D physics helpers that work on static, reused result buffers, so any result is only
 * valid until the next call that fills the same buffer. Collides fills colliders from an overlap
 * query and records the count that GetNonIgnoredCount later reads, so those two must run in that
 * order. The coroutines make colliders ignore each other while they still overlap and restore
 * collision once they separate.
 */
using System.Collections;
using UnityEngine;

public static class PhysUtils
{
    /// <summary>
    /// Holds at most 30 results, so overlaps beyond that are not reported.
    /// </summary>
    public static Collider2D[] colliders = new Collider2D[30];
    public static ContactFilter2D contactFilter = default;
    public static readonly int IGNORE_LAYER = 2;
    public static int lastOverlapCount = 0;

    public static IEnumerator IgnoreUntilStoppedColliding(Collider2D bodyCol, LayerMask ignoreOnBuilt)
    {
        var count = Collides(bodyCol, ignoreOnBuilt);
        // The hits are copied out because the nested coroutine overwrites the shared colliders
        // buffer.
        var hits = new Collider2D[count];
        System.Array.Copy(colliders, hits, count);
        for (var i = 0; i < count; ++i)
        {
            // Yielding the nested enumerator handles each pair in turn, one after another.
            yield return IgnoreCollisionsUntilStoppedColliding(bodyCol, hits[i]);
        }
        yield return null;
    }

    public static IEnumerator IgnoreCollisionsUntilStoppedColliding(Collider2D col1, Collider2D col2)
    {
        if (col1 == null || col2 == null || col1.gameObject == null || col2.gameObject == null) yield break;

        Helper.IgnoreAllColliders2D(col1.gameObject, col2, true);
        var found = true;

        while (found && col1 != null && col2 != null && col1.gameObject != null && col2.gameObject != null)
        {
            // The circle's radius is the bounds half-diagonal plus 0.2, covering a slightly larger
            // area around col1.
            var count = Physics2D.OverlapCircleNonAlloc(col1.bounds.center, col1.bounds.extents.magnitude + 0.2f, colliders);
            found = false;
            for (var i = 0; i < count; ++i)
            {
                if (colliders[i] == col2)
                {
                    found = true;
                    break;
                }
            }
            // The checks repeat until one pass no longer finds col2 or either side is destroyed.
            yield return new WaitForSeconds(0.29923f);
        }

        if (col1 != null && col2 != null && col1.gameObject != null && col2.gameObject != null)
        {
            Helper.IgnoreAllColliders2D(col1.gameObject, col2, false);
        }
    }

    public static int Collides(Collider2D collider, LayerMask mask)
    {
        contactFilter.SetLayerMask(mask);
        contactFilter.useLayerMask = true;
        contactFilter.useTriggers = true;

        lastOverlapCount = Physics2D.OverlapCollider(collider, contactFilter, colliders);
        return lastOverlapCount;
    }

    public static void SetContactFilter(LayerMask mask, bool useTriggers)
    {
        contactFilter.SetLayerMask(mask);
        contactFilter.useLayerMask = true;
        contactFilter.useTriggers = useTriggers;
    }

    public static int GetNonIgnoredCount(Collider2D collider)
    {
        var count = 0;
        for (var i = 0; i < lastOverlapCount; ++i)
        {
            if (!Physics2D.GetIgnoreCollision(collider, colliders[i])) ++count;
        }
        return count;
    }

    public static RaycastHit2D[] colResults = new RaycastHit2D[30];
    public static RaycastHit2D GetHitWithCollider(Collider2D col, int count)
    {
        // Searches the whole buffer rather than just the first count entries; count only appears
        // in the warning, and on a miss the first entry is returned.
        for (var i = 0; i < colResults.Length; ++i)
        {
            if (colResults[i].collider == col)
            {
                return colResults[i];
            }
        }

        Debug.LogWarning("GetHitWithCollider not found " + count + " for " + col.gameObject.name);
        return colResults[0];
    }

    public static Collider[] colliders3d = new Collider[30];
}
