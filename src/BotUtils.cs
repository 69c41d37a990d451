/*
 * Geometry helpers for bots: whether a point has been passed along a horizontal direction, and
 * whether a straight 2D ray reaches a point without meeting a surface that faces it.
 */
using UnityEngine;

public static class BotUtils
{
    /// <summary>
    /// Shared buffer for every visibility cast, so at most 50 hits are seen per cast.
    /// </summary>
    public static RaycastHit2D[] hits = new RaycastHit2D[50];

    public static bool HasMovedPassedPoint(Vector3 mypos, Vector3 point, Vector3 direction)
    {
        // Compares x signs only; with mypos.x 5, point.x 3 and direction.x 1 the signs are -1 and
        // 1, so the point counts as passed. Mathf.Sign treats 0 as positive.
        return !(Mathf.Sign(point.x - mypos.x) == Mathf.Sign(direction.x));
    }

    public static bool IsPointVisible(Vector3 mypos, Vector3 point, int collisionLayer, float maxDistance = Mathf.Infinity, GameObject self = null)
    {
        Vector3 heading = point - mypos;
        float distance = heading.magnitude;

        if (distance > maxDistance) {
            return false;
        }

        Vector3 direction = heading.normalized;

        int results = Physics2D.RaycastNonAlloc(mypos, direction, hits, distance, collisionLayer);

        for (int i = 0; i < results; i++) {
            Collider2D col = hits[i].collider;

            // Hits on self or its direct children are skipped, and only surfaces whose normal
            // faces back against the ray block sight.
            if (col != null && col.gameObject != self) {
                if (col.transform.parent == null || col.transform.parent.gameObject != self) {
                    if (Vector2.Dot(hits[i].normal, direction) < 0f) {
                        return false;
                    }
                }
            }
        }

        return true;
    }
}
