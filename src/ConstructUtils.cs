/*
 * Static helpers for constructs made of parts joined by constraints. They find parts and
 * constraints by id, by pair, by body or by distance; place a stretched model between two points;
 * pick objects or components under a position; split a force across a constraint's two ends; and
 * switch collisions between colliders and constraint bodies. IgnoreCollisions builds on the
 * collision helpers. It queues a part's constraints, and its Update applies the ignore to each one
 * once its body exists, re-enabling the held colliders when the queue empties unless told to leave
 * them disabled.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class ConstructUtils
{
    /// <summary>
    /// Returns the part nearest pos among those within maxDist of rangePos, or null. Range is
    /// tested against rangePos but ranking against pos, so a qualifying part must satisfy both.
    /// Example: maxDist 2 becomes 4; a part at 1.5 from rangePos (2.25 ≤ 4) passes, and wins if its
    /// squared distance to pos is also ≤ 4 and the smallest so far.
    /// </summary>
    public static Part GetClosestPart(List<Part> parts, Vector2 pos, Vector2 rangePos, float maxDist, Part[] excludeList = null)
    {
        // Bails out when the exclude list has at least as many entries as there are parts, for
        // example 3 entries for 3 parts; it counts entries, not actual matches.
        if (excludeList != null && excludeList.Length > parts.Count - 1)
        {
            return null;
        }

        float smallestDistanceSq = Mathf.Infinity;
        Vector2 diff = new Vector2();
        Part part = null;
        maxDist = maxDist * maxDist; // We will work with the square of the distance in order to avoid root axpr calculation

        for (int i = 0; i < parts.Count; i++)
        {
            var target = parts[i];
            if ((rangePos - target.pos).sqrMagnitude > maxDist)
                continue;

            if (excludeList != null) // Check if the part is excluded
            {
                bool isExcluded = false;
                foreach (Part p in excludeList)
                {
                    if (target == p)
                    {
                        isExcluded = true;
                        break;
                    }
                }
                if (isExcluded)
                    continue;
            }

            //calculate sqaure distance
            diff = pos - target.pos;
            float dist = diff.sqrMagnitude;

            //if less than maxDist and smaller than the smallestDistance
            if (dist <= maxDist && dist < smallestDistanceSq)
            {
                smallestDistanceSq = dist;
                part = target;
            }
        }

        return part;
    }

    /// <summary>
    /// Matches on refId, not list position; a negative id returns null without searching.
    /// </summary>
    public static Part GetPart(List<Part> parts, int index)
    {
        if (index < 0)
            return null;

        return parts.Find(p => p.refId == index);
    }

    /// <summary>
    /// The order of the two parts does not matter; the first constraint joining them is returned.
    /// </summary>
    public static Constraint GetConstraint(List<Constraint> cons, Part p1, Part p2)
    {
        if (p1 == null || p2 == null)
            return null;

        for (int i = 0; i < cons.Count; i++)
        {
            if ((cons[i].p1 == p1 && cons[i].p2 == p2) || (cons[i].p1 == p2 && cons[i].p2 == p1))
                return cons[i];
        }
        return null;
    }

    /// <summary>
    /// Matches only when the body component sits on bodyRoot itself, not on one of its children.
    /// </summary>
    public static Constraint GetConstraint(List<Constraint> cons, GameObject bodyRoot)
    {
        if (bodyRoot == null)
            return null;

        for (int i = 0; i < cons.Count; i++)
        {
            if (cons[i].body && cons[i].body.gameObject == bodyRoot)
                return cons[i];
        }
        return null;
    }

    public static Constraint GetConstraint(List<Constraint> cons, int index)
    {
        if (index < 0)
            return null;
        
        return cons.Find(c => c.refId == index);
    }

    public static void SetModelLength(GameObject model, float length)
    {
        Vector3 sc = model.transform.localScale;
        sc.x = length;
        model.transform.localScale = sc;
    }

    /// <summary>
    /// Atan2 gives radians, and 57.29578 converts them to degrees for the z rotation.
    /// </summary>
    public static void SetModelAngle(GameObject model, Vector2 p1, Vector2 p2)
    {
        float angle = Mathf.Atan2((p2.y - p1.y), (p2.x - p1.x)) * 57.29578f;
        model.transform.localRotation = Quaternion.Euler(0f, 0f, angle);
    }

    /// <summary>
    /// Centres the model at the midpoint, turns its local x axis from p1 toward p2 and sets its x
    /// scale to the length. Example: p1 (0,0) and p2 (0,2) give position (0,1), angle 90 and x
    /// scale 2.
    /// </summary>
    public static void SetModelTransform(GameObject model, Vector2 p1, Vector2 p2)
    {
        Transform m = model.transform;
        Vector2 dif = p2 - p1;
        m.position = p1 + dif * 0.5f;
        ConstructUtils.SetModelAngle(m.gameObject, p1, p2);
        ConstructUtils.SetModelLength(m.gameObject, dif.magnitude);
    }

    /// <summary>
    /// Returns the first overlap whose own tag matches, or whose parent's tag matches, in which
    /// case the parent is returned. An empty tag accepts the first overlap. Hits go into the shared
    /// PhysUtils.colliders buffer, so at most as many overlaps as it holds are checked.
    /// </summary>
    public static GameObject GetObjectFromPosition(Vector2 pos, float radius, string tag = "", bool checkTagOnParent = true)
    {
        GameObject box = null;

        var cols = Physics2D.OverlapCircleNonAlloc(pos, radius, PhysUtils.colliders);

        for (int i = 0; i < cols; i++)
        {
            var c = PhysUtils.colliders[i];
            GameObject bo = c.gameObject;

            if (string.IsNullOrEmpty(tag) || bo.tag == tag)
            {
                box = bo;
                break;
            }
            else if (checkTagOnParent && bo.transform.parent && bo.transform.parent.tag == tag)
            {
                box = bo.transform.parent.gameObject;
                break;
            }
        }

        return box;
    }

    /// <summary>
    /// Unlike the radius overload, a parent tag match here returns the hit object itself, not its
    /// parent.
    /// </summary>
    public static GameObject GetObjectFromPosition(Vector2 pos, string tag = "", bool checkTagOnParent = true)
    {
        GameObject box = null;

        foreach (var hit in Helper.GetObjectsAtPosition(pos))
        {
            if (hit.collider != null)
            {
                GameObject bo = hit.collider.gameObject;

                if (string.IsNullOrEmpty(tag)
                    || bo.tag == tag
                    || (checkTagOnParent && bo.transform.parent && bo.transform.parent.tag == tag))
                {
                    box = bo;
                    break;
                }
            }
        }

        return box;
    }

    /// <summary>
    /// Search a component within radius
    /// </summary>
    public static T GetComponentFromPosition<T>(Vector2 pos, float radius) where T : Component
    {
        // GetComponentInParent also checks the hit object itself, and the component is looked up
        // again from the object that passed.
        GameObject box = null;

        var cols = Physics2D.OverlapCircleNonAlloc(pos, radius, PhysUtils.colliders);

        for (int i = 0; i < cols; i++)
        {
            var c = PhysUtils.colliders[i];
            GameObject bo = c.gameObject;

            if (bo.GetComponentInParent<T>() != null)
            {
                box = bo;
                break;
            }
        }

        return (box != null) ? box.GetComponentInParent<T>() : null;
    }

    /// <summary>
    /// Don't use unless this is near client;
    /// </summary>
    public static T GetComponentFromPosition<T>(Vector2 pos) where T : Component
    {
        GameObject box = null;

        foreach (var hit in Helper.GetObjectsAtPosition(pos))
        {
            if (hit.collider != null)
            {
                GameObject bo = hit.collider.gameObject;

                if (bo.GetComponentInParent<T>() != null)
                {
                    box = bo;
                    break;
                }
            }
        }

        return (box != null) ? box.GetComponentInParent<T>() : null;
    }

    /// <summary>
    /// False when the constraint has no body; otherwise the body element's behavior decides.
    /// </summary>
    public static bool CanBeReplaced(Constraint con)
    {
        return con.body && con.body.element.behavior.canBeReplaced;
    }

    public static void ApplyForceToConstraint(Vector2 force, Constraint con, Vector2 point)
    {
        if (con == null || con.p1 == null || con.p2 == null)
            return;

        // Each end gets the share measured from the other end, so the nearer end takes more.
        // Example: distance 4, point 1 from p1 and 3 from p2 gives f 0.25 and f2 0.75, so p1 gets
        // 0.75 of the force and p2 0.25. The shares add to 1 only when the point lies on the
        // segment.
        float f = (point - con.p1.pos).magnitude / con.distance;
        float f2 = (point - con.p2.pos).magnitude / con.distance;
        con.p1.AddForce(force * f2);
        con.p2.AddForce(force * f);
    }

    public static Part GetPartAtPositionFromObject(GameObject buildable, Vector2 position)
    {
        return GetPartAtPositionFromBody(buildable.GetComponentInChildren<ConstructBody>(), position);
    }

    /// <summary>
    /// Returns whichever end of the body's constraint is nearer to position, with ties going to p2;
    /// a null body gives null.
    /// </summary>
    public static Part GetPartAtPositionFromBody(ConstructBody body, Vector2 position)
    {
        if (body)
        {
            if ((body.constraint.p1.pos - position).sqrMagnitude < (body.constraint.p2.pos - position).sqrMagnitude)
                return body.constraint.p1;
            else return body.constraint.p2;
        }

        return null;
    }

    /// <summary>
    /// Sets ignore for every pairing of a collider on the constraint's body or its children with
    /// one of the given colliders; enabled true makes them ignore each other.
    /// </summary>
    public static void IgnoreConstraintColliders(Collider2D[] colliders, Constraint con, bool enabled)
    {
        Collider2D[] cn = con.body.GetComponentsInChildren<Collider2D>();

        foreach (Collider2D c in cn)
        {
            foreach (Collider2D value in colliders)
            {
                Physics2D.IgnoreCollision(c, value, enabled);
            }
        }
    }

    /// <summary>
    /// Only records the colliders in the part's ignoreColliders collection; it does not call
    /// Physics2D itself.
    /// </summary>
    public static void PartIgnoreColliders(Part part, Collider2D[] colliders, bool ignore = true)
    {
        if (part == null)
            return;

        foreach (var col in colliders)
        {
            if (ignore)
                part.ignoreColliders.Add(col);
            else
                part.ignoreColliders.Remove(col);
        }
    }
}

public class IgnoreCollisions
{
    /// <summary>
    /// Constraints waiting for a body before their colliders can be ignored; emptying this set is
    /// what triggers re-enabling.
    /// </summary>
    HashSet<Constraint> ignoreConstraints = new HashSet<Constraint>();
    Rigidbody2D body;
    bool leaveCollidersDisabled;
    Collider2D[] colliders;

    public IgnoreCollisions(Collider2D[] colliders, bool leaveCollidersDisabled, Rigidbody2D body)
    {
        this.leaveCollidersDisabled = leaveCollidersDisabled;
        this.colliders = colliders;
        this.body = body;
    }

    public void IgnoreConstraint(Constraint c)
    {
        ignoreConstraints.Add(c);
    }

    /// <summary>
    /// Meant to be called repeatedly: drops null or removed constraints, applies the ignore to
    /// those that now have a body, and leaves bodiless ones queued for a later call.
    /// </summary>
    public void Update()
    {
        for (int i = ignoreConstraints.Count - 1; i >= 0; i--)
        {
            Constraint c = ignoreConstraints.ElementAt(i);

            if (c == null || c.removed)
                RemoveIgnoreConstraint(c);
            else if (c.body)
            {
                ConstructUtils.IgnoreConstraintColliders(colliders, c, true);
                RemoveIgnoreConstraint(c);
            }
        }
    }

    /// <summary>
    /// With ignore, the passed colliders go through Helper.SetColliders with false, get recorded on
    /// the part, and the part's constraints are queued for Update. Without it, the ignores are
    /// lifted on the part and on each constraint body straight away, and the queue is cleared. The
    /// attachment step and the re-enabling use the colliders given to the constructor, not this
    /// parameter.
    /// </summary>
    public void IgnoreConstructCollisions(Part part, Collider2D[] colliders, bool ignore)
    {
        if (part == null)
            return;

        IgnoreOtherAttachmentColliders(part, ignore);

        if (ignore)
        {
            Helper.SetColliders(colliders, false);
            ConstructUtils.PartIgnoreColliders(part, colliders, true);

            foreach (var com in part.constraints)
            {
                ignoreConstraints.Add(com);
            }
        }
        else
        {
            
            ConstructUtils.PartIgnoreColliders(part, colliders, false);

            foreach (Constraint com in part.constraints)
            {
                ConstructUtils.IgnoreConstraintColliders(colliders, com, false);
            }

            IgnoreCleanup();
        }
    }

    /// <summary>
    /// For each constraint of p, toggles collisions between the held colliders and every attachment
    /// on the constraint's other end, skipping attachments on this Rigidbody2D.
    /// </summary>
    void IgnoreOtherAttachmentColliders(Part p, bool ignore)
    {
        foreach (Collider2D c in colliders)
            foreach (var con in p.constraints)
            {
                if (con.p1 != p)
                    foreach (var a in con.p1.attachments)
                    {
                        if (a.body == body)
                            continue;

                        foreach (Collider2D ac in a.colliders)
                            Physics2D.IgnoreCollision(c, ac, ignore);
                    }

                if (con.p2 != p)
                    foreach (var a in con.p2.attachments)
                    {
                        if (a.body == body)
                            continue;

                        foreach (Collider2D ac in a.colliders)
                            Physics2D.IgnoreCollision(c, ac, ignore);
                    }
            }
    }

    /// <summary>
    /// Re-enables the colliders only if something was queued, so a call with nothing pending
    /// changes nothing.
    /// </summary>
    void IgnoreCleanup()
    {
        if (ignoreConstraints.Count > 0)
        {
            ignoreConstraints.Clear();

            if (!leaveCollidersDisabled)
                Helper.SetColliders(colliders, true);
        }
    }

    /// <summary>
    /// Colliders come back only when this removal empties the queue; removing a constraint that is
    /// not queued does nothing.
    /// </summary>
    void RemoveIgnoreConstraint(Constraint con)
    {
        if (ignoreConstraints.Remove(con))
        {
            if (this.ignoreConstraints.Count == 0 && !leaveCollidersDisabled)
            {
                Helper.SetColliders(colliders, true);
            }
        }
    }
}
