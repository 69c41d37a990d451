/*
 * Builds a rope as a chain of parts between the rope1 and rope2 objects. The end parts are
 * immovable and are re-pinned to those objects on every FixedUpdate, and each pull-only link owns
 * a copy of ropeModel under rootModels, posed from the link's ends. With dynamicTension, the link
 * rest lengths follow the distance between the ends and the tension value. Break disables a middle
 * link, pushes its ends apart, stops collision and destroys the object, while other methods
 * insert, merge, reposition or copy parts.
 */
using System;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Serialization;

[Serializable]
public class VerletRopeEvent : UnityEvent<VerletRope> {
}

public class VerletRope : Verlet {
    [Header("Rope")]
    public int   segments = 10;
    public float segmentLengthModifier = 1;

    public GameObject rope1;
    public GameObject rope2;

    public GameObject ropeModel;

    public float dontCollideForSecs = 1;

    public float breakVelocity = 0.2f;

    [NonSerialized]
    public RopeAttachment ropeAttachment;
    [NonSerialized]
    public RopeAttachment ropeAttachment2;

    public bool  dynamicTension = true;
    public float tension        = 1;

    public bool  updatePhysics = true;

    [NonSerialized]
    public int partAttachmentId;

    [NonSerialized]
    public GameObject rootModels;

    [NonSerialized]
    public bool broken;

    public string destructSound = "Destruct:Rope";

    [NonSerialized]
    public VerletRopeEvent OnBreak;

    float startTime;

    Collider2D collider;

    public bool recreateOnEnable = false;
    float createTime;


    void Awake() {
        collider = GetComponentInChildren<Collider2D>();
        OnBreak = new VerletRopeEvent();
    }

    void Start() {
        createTime = Time.time;
        // ropeModel is a template; AddConstraint activates each copy it makes.
        ropeModel.SetActive(false);

        if (rope1 && rope2 && parts.Count == 0) {
            CreateSegments();
        }
    }

    void OnDestroy() {
        // rootModels sits under Map.instance.constructTemp rather than under this object, so it
        // has to be destroyed here.
        if (rootModels && !Persistent.DESTROYED)
            Destroy(rootModels);
    }

    void OnEnable() {
        if (rootModels && updatePhysics) {
            rootModels.SetActive(true);
            if (recreateOnEnable) {
                CreateSegments();
            }
        }
    }

    void OnDisable() {
        if (rootModels && updatePhysics) {
            rootModels.SetActive(false);
        }
    }

    void ClearModels() {
        if (rootModels) {
            Destroy(rootModels);
            rootModels = null;
        }
    }

    public void Break() {
        if (rootModels == null || broken || gameObject == null || Persistent.DESTROYED || GamesCycle.ChangingLevel)
            return;

        for (int i = 0; i < cons.Count; i++) {
            // Shortening every rest length to 90% of its current length makes both pieces
            // contract.
            cons[i].distance = (cons[i].p2.pos - cons[i].p1.pos).magnitude * 0.9f;
        }

        Vector3 breakVel = breakVelocity * GetRopeDirection();

        int n = segments / 2;

        // With segments 10 there are 9 links and n is 5, so link 5 is cut and its ends get
        // opposite velocities along the rope.
        if (cons.Count > 3 && n < cons.Count) {
            cons[n].constraint = 0;
            cons[n].model.SetActive(false);
            cons[n].p1.SetVelocity(-breakVel);
            cons[n].p2.SetVelocity(breakVel);
        }

        collides = false;

        // Ends parented to this object are dropped so that FixedUpdate stops pinning to them; the
        // end parts then stay at their last local anchor.
        if (rope1 && rope1.transform.parent == transform)
            rope1 = null;
        if (rope2 && rope2.transform.parent == transform)
            rope2 = null;

        broken = true;

        // Gravity is divided by mass, so this makes the gravity term about 2.9 times larger.
        mass *= 0.35f;

        gravityScale = 1;

        if (gameObject.activeInHierarchy)
            Destroy(gameObject, gameObject.HasTag(StandardObject.IMMEDIATE_DEATH) ? 0 : 1);

        // Keeps FixedUpdate running until the delayed destroy.
        updatePhysics = true;
        enabled = true;

        if (!string.IsNullOrEmpty(destructSound))
            UberAudio.AudioManager.Instance.Play(destructSound, gameObject, true);

        OnBreak.Invoke(this);
    }

    public void CreateSegments() {
        Clear();
        ClearModels();

        Vector3 start = rope1.transform.position;
        Vector3 direction = rope2.transform.position - start;
        float   length = Maths.Normalize(ref direction);
        // A length of 9 with 10 segments gives a step of 0.9, so the parts run from 0 to 8.1, and
        // the last one reaches rope2 only when FixedUpdate pins it.
        Vector3 step = direction * (length / segments);
        Vector3 pos = start;

        for (int i = 0; i < segments; i++) {
            Part newPart = new Part(pos);
            parts.Add(newPart);
            pos += step;
            if (i == 0 || i == segments - 1) {
                newPart.immovable = true;
            }
        }

        // Zeroing the delay keeps the timed re-enable in FixedUpdate from turning collision on.
        if (!collides)
            dontCollideForSecs = 0;

        if (dontCollideForSecs > 0) {
            collides  = false;
            startTime = Time.time;
        }

        rootModels = new GameObject("Verlet Rope");
        rootModels.transform.parent = Map.instance.constructTemp;

        for (int i = 0; i < segments - 1; i++) {
            cons.Add(AddConstraint(parts[i], parts[i + 1]));
        }
    }
    
    void FixedUpdate() {
        if (rootModels == null || Net.IsDedicated) return;

        if (parts.Count > 1) {
            if (parts[0].immovable && rope1) {
                // SetPosition stores the local point in oldPos, which PhysicsUpdate turns back
                // into the attachment's world position.
                parts[0].SetPosition(transform.InverseTransformPoint(rope1.transform.position));
            }

            if (parts[parts.Count - 1].immovable && rope2) {
                parts[parts.Count - 1].SetPosition(transform.InverseTransformPoint(rope2.transform.position));
            }

            if (dynamicTension && rope2 && rope1) {
                float dist = (rope2.transform.position - rope1.transform.position).magnitude;
                for (int i = 0; i < cons.Count; i++) {
                    // With modifier 1, ends 9 apart and 9 links give a rest length of 1 at tension
                    // 1 and 0.81 at tension 0.9, which keeps the pull-only links taut.
                    cons[i].distance = segmentLengthModifier * tension * tension * dist / cons.Count;
                }

                gravityScale = 1 * Mathf.Min(tension, 1);
            }
        }

        // PhysicsUpdate gets the fixed timeStep field, not the frame time.
        PhysicsUpdate(timeStep);

        UpdateModel();

        if (dontCollideForSecs > 0 && startTime > 0 && Time.time - startTime > dontCollideForSecs) {
            collides = true;
        }

        // Without updatePhysics the rope settles for two seconds after creation and then stops
        // updating.
        if (Time.time - createTime > 2f && !updatePhysics) {
            enabled = false;
        }
    }

    public void UpdateModel() {
        if (!visible) return;

        for (int i = 0; i < cons.Count; i++) {
            UpdateSegment(cons[i]);
        }

        if (rope1 && rope2 && collider) {
            Vector2 p1 = rope1.transform.position;
            Vector2 p2 = rope2.transform.position;
            ConstructUtils.SetModelTransform(collider.gameObject, p1, p2);
        }
    }

    public void UpdateSegment(Constraint con) {
        if (!visible) return;
        Vector3 delta = con.p2.pos - con.p1.pos;
        con.model.transform.position = con.p1.pos;

        // Very short links keep their last rotation.
        if (delta.sqrMagnitude > 0.001f) {
            con.model.transform.localRotation = Quaternion.LookRotation(delta, Vector3.up);
        }

        Vector3 scale = transform.localScale;
        // The model is stretched along its local z by the link's length, on top of the rope's own
        // scale.
        scale.z *= delta.magnitude;
        con.model.transform.localScale = scale;

        if (con.segment)
            con.segment.transform.localRotation = VerletRopeSegment.rotation;
    }

    public float GetDistance() {
        float dist = 0;

        for (int i = 0; i < cons.Count; i++) {
            dist += (cons[i].p2.pos - cons[i].p1.pos).magnitude;
        }

        return dist;
    }

    public void AddPart(Constraint inbetween, Vector3 pos) {
        for (int i = 0; i < cons.Count; i++) {
            Constraint con = cons[i];
            if (con == inbetween) {
                Part newPart = new Part(pos);
                // The new part goes into parts just before con.p2, so it lies between the link's
                // ends.
                for (int j = 0; j < parts.Count; j++) {
                    if (parts[j] == con.p2) {
                        parts.Insert(j, newPart);
                        break;
                    }
                }
                
                var oldP1 = con.p1;
                
                con.p1       = newPart;
                con.distance = (con.p2.pos - con.p1.pos).magnitude * segmentLengthModifier;

                // The new link joins the new part back to the old p1 and is placed before the
                // split link in cons.
                Constraint newCon = AddConstraint(newPart, oldP1);
                cons.Insert(i, newCon);

                Debug.Log("ADD PART " + i);
                break;
            }
        }
    }

    Constraint AddConstraint(Part p1, Part p2) {
        Constraint con = new Constraint(p1, p2);
        con.onlyPull = true;
        // Requires rootModels, which CreateSegments creates before calling this.
        con.distance *= segmentLengthModifier;
        con.model = Instantiate(ropeModel, rootModels.transform);
        con.model.SetActive(true);
        con.segment = con.model.GetComponentInChildren<VerletRopeSegment>();
        if (con.segment) {
            con.segment.Setup(this, con, collisionLayer);
        }

        return con;
    }

    public bool IsPartInRadius(Vector3 pos, float radius) {
        for (int i = 0; i < parts.Count; i++) {
            if ((parts[i].pos - pos).magnitude < radius) return true;
        }

        return false;
    }

    /// <summary>
    /// Merges link b into a when a and b are nearly aligned and all four of their ends move less
    /// than 1 per step. a's far end becomes c.p1, and b's model and middle part are removed, with
    /// at most one merge per call.
    /// </summary>
    void RemoveStraight() {
        float minVel = 1;

        for (int i = 1; i < cons.Count - 2; i++) {
            Constraint a = cons[i];
            Constraint b = cons[i + 1];
            Constraint c = cons[i + 2];

            // The 0.99 test uses unnormalised link vectors, so it depends on their lengths as well
            // as their angle.
            if (Vector3.Dot(a.GetDelta(), b.GetDelta()) > 0.99f) {
                if (a.p1.GetVelocity().sqrMagnitude < minVel) {
                    if (a.p2.GetVelocity().sqrMagnitude < minVel) {
                        if (b.p1.GetVelocity().sqrMagnitude < minVel) {
                            if (b.p2.GetVelocity().sqrMagnitude < minVel) {
                                a.p2 = c.p1;
                                a.distance = (a.p2.pos - c.p1.pos).magnitude;
                                Destroy(b.model);
                                cons.RemoveAt(i + 1);
                                parts.Remove(b.p1);
                                Debug.Log("remove " + (i + 1));
                                return;
                            }
                        }
                    }
                }
            }
        }
    }

    Vector2 GetRopeDirection() {
        return (parts[parts.Count - 1].pos - parts[0].pos).normalized;
    }

    public void CalcTension(float delta) {
        // With modifier 1, a delta of 0.2 gives 0.8, and a delta of -1 gives 2, which is clamped
        // to 1.5.
        tension = Mathf.Clamp(1 - delta / (segmentLengthModifier), 0.01f, 1.5f / segmentLengthModifier);
    }

    public void RandomBump(float force) {
        if (rootModels == null || broken) return;
        // Random.Range with int bounds excludes the maximum, so only interior parts are bumped.
        int i = UnityEngine.Random.Range(1, parts.Count - 1);
        parts[i].AddForce(Vector2.Perpendicular(GetRopeDirection()) * force);
    }

    public void CopyPositions(VerletRope other) {
        if (parts.Count > other.parts.Count) {
            return;
        }

        for (int i = 0; i < parts.Count; i++) {
            // oldPos equals pos, so the copied rope starts at rest.
            parts[i].oldPos = parts[i].pos = other.parts[i].pos;
        }

        for (int i = 0; i < cons.Count; i++) {
            cons[i].distance = other.cons[i].distance;
        }
    }

    public void EvenPosition() {
        if (parts.Count <= 1) return;

        Vector2 d = parts[parts.Count - 1].pos - parts[0].pos;
        float totalDist = Maths.Normalize(ref d);

        for (int i = 0; i < parts.Count; i++) {
            // The spacing is the total length over the part count, so 4 parts over 9 sit at 0,
            // 2.25, 4.5 and 6.75, and all velocities are zeroed.
            parts[i].oldPos = parts[i].pos = parts[0].pos + d.AsVector3() * i * totalDist / parts.Count;
        }
    }
}
