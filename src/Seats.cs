/*
 * Lets bodies with Controls ride on this object. A collision from above, or an AddSeat call, pins
 * the rider with a FixedJoint2D, can change its layer, colliders, body state and parent, and
 * records a Seat keyed by its Rigidbody2D. RemoveSeat only starts leaving: it stamps timeLeft,
 * drops the joint and restores physics. FixedUpdate later deletes the entry and fires Unseated
 * once leftSeatSecs have passed. Seats are written to network create data by network id so a
 * receiver can rebuild them. A rider's death ends its seat, and this object's death releases all
 * joints and disables the component.
 */
using Newtonsoft.Json;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Events;
using ZionBandwidthOptimizer.BitPacking;

public class Seats : Modifiable
{
    public class Seat
    {
        public Rigidbody2D connectedBody;
        public bool setPhysics;
        public Joint2D joint;
        /// <summary>
        /// Zero while seated; RemoveSeat sets it to the Time.time of leaving, which both blocks a
        /// second removal and times the entry's deletion.
        /// </summary>
        public float timeLeft;
        public float timeSeated;
        public LayerMask originalLayer;
        /// <summary>
        /// Forces deletion on the next FixedUpdate; RemoveSeat resets it to false.
        /// </summary>
        public bool remove;
    }

    public class SeatedEvent : UnityEvent<Seat>
    {
    }

    [Header("Enter")]
    public bool enterOnCollision = true;
    public bool onlyFromAbove = true;
    public string seatTag = "Seat";
    public string seaterTag = "";

    [Header("Exit")]
    public float leftSeatSecs = 1f;
    /// <summary>
    /// InputCode.Count means no exit key is configured.
    /// </summary>
    public InputCode exitKey = InputCode.Count;

    [Header("Physics")]
    public bool attachSeatedAsParent = true;
    public float anchorFrequency = 10f;
    public float anchorDamping = 1f;

    protected Dictionary<Rigidbody2D, Seat> seats;
    public LayerMask seatedLayer;
    public bool disableFixedJoint = false;
    public bool ignoreRaycastsForSeated = false;
    public bool disablePhysicsForSeated = false;
    public bool disableCollidersForSeated = false;
    public bool enableTriggerForSeated = false;
    public bool ignoreSeatedCollider = false;
    public bool seatedBecomesKinematic = false;

    [Header("Other")]
    public float destroyIfNobodySeatedSecs;
    /// <summary>
    /// Time the last seat entry was deleted, and zero until the first deletion; the self-destroy
    /// timer counts from it.
    /// </summary>
    private float lastSeatedTime;

    [HideInInspector]
    public SeatedEvent Seated;
    [HideInInspector]
    public SeatedEvent Unseated;

    protected StandardObject standard;
    protected Rigidbody2D body;
    protected Collider2D collider;

    protected virtual void Awake()
    {
        seats = new Dictionary<Rigidbody2D, Seat>();
        standard = GetComponent<StandardObject>();
        body = GetComponent<Rigidbody2D>();
        collider = GetComponent<Collider2D>();
        Seated = new SeatedEvent();
        Unseated = new SeatedEvent();

        NetworkObject.AssignEvents(this, WriteCreateData, ReadCreateData);
    }

    private void Start()
    {
        if (standard)
        {
            standard.Died.AddListener(OnDied);
        }
    }

    protected virtual void OnDestroy()
    {
        if (standard)
        {
            standard.Died.RemoveListener(OnDied);
        }
    }

    protected virtual void FixedUpdate()
    {
        var remove = false;
        for (var i = seats.Count - 1; i >= 0; --i)
        {
            var de = seats.ElementAt(i);
            remove = false;

            // An entry is deleted when its body is gone, when its body stopped simulating while
            // seated physics are not disabled here, when it is flagged, or when leftSeatSecs have
            // passed since leaving. For example, a rider who left at 10.0 with leftSeatSecs 1 is
            // deleted on the first step after 11.0.
            if (de.Key == null || (!de.Key.simulated && !disablePhysicsForSeated) || de.Value.remove ||
                (de.Value.timeLeft > 0.0f && Time.time - de.Value.timeLeft > leftSeatSecs))
            {
                remove = true;
            }
            else if (de.Value.timeLeft <= 0)
            {
                // Riders still seated start leaving when they press the exit key, or when
                // onlyFromAbove is set and they drop below this body's position; this only starts
                // the timer.
                if (exitKey != InputCode.Count)
                {
                    var ctrls = de.Key.GetComponent<Controls>();
                    if (ctrls && ctrls.IsPressed(exitKey))
                    {
                        RemoveSeat(de.Value);
                    }
                }
                if (onlyFromAbove && de.Key.position.y < body.position.y)
                {
                    RemoveSeat(de.Value);
                }
            }

            if (remove)
            {
                Unseated.Invoke(de.Value);
                seats.Remove(de.Key);
                lastSeatedTime = Time.time;
            }
        }

        // Self-destruct needs a positive delay, at least one past deletion, no seats, and this
        // body moving slowly for longer than the delay.
        if (standard && destroyIfNobodySeatedSecs > 0 && lastSeatedTime > 0 && seats.Count == 0)
        {
            if (body.velocity.sqrMagnitude < 0.1f && body.angularVelocity < 0.1f && Time.time - lastSeatedTime > destroyIfNobodySeatedSecs)
            {
                standard.Master_Death();
            }
        }
    }

    private void OnCollisionStay2D(Collision2D col)
    {
        if (!enterOnCollision) return;

        var body = col.gameObject.GetComponent<Rigidbody2D>();
        if (body && Helper.IsInLayer(seatedLayer, col.gameObject.layer) && body.GetComponent<Controls>())
        {
            // Entering from above needs the first contact point to be lower than the rider's
            // position minus 0.65 of its collider height; for example, a rider at y 5 with height
            // 2 needs a contact below 3.7.
            if (!onlyFromAbove || (col.GetContact(0).point.y < (body.position.y - body.GetComponent<Collider2D>().bounds.size.y * 0.65f)))
            {
                // Empty tags skip the tag checks; seatTag is tested on this object's collider and
                // seaterTag on the rider.
                if (string.IsNullOrEmpty(seatTag) || MultiTagsHelperMethods.HasTag(col.otherCollider.gameObject, seatTag))
                {
                    if (string.IsNullOrEmpty(seaterTag) || MultiTagsHelperMethods.HasTag(col.gameObject, seaterTag))
                    {
                        // With an exit key set, a rider holding it is not seated, so it can get
                        // off without being seated again at once.
                        if (exitKey != InputCode.Count)
                        {
                            var ctrls = body.GetComponent<Controls>();
                            if (ctrls == null || ctrls.IsPressed(exitKey)) return;
                        }

                        AddSeat(body, true);
                    }
                }
            }
        }
    }

    public void AddSeat(Rigidbody2D otherBody, bool setPhysics)
    {
        // Duplicates are ignored, and only bodies with a NetworkObject are seated, because create
        // data refers to riders by network id.
        if (HasSeat(otherBody)) return;
        if (otherBody.GetComponent<NetworkObject>() == null)
        {
            Debug.LogWarning("Seats: can't add non NetworkObject object " + otherBody.gameObject.name);
            return;
        }

        var seat = new Seat();
        seat.setPhysics = setPhysics;
        seat.connectedBody = otherBody;
        seat.timeSeated = Time.time;

        if (!disableFixedJoint)
        {
            FixedJoint2D joint = gameObject.AddComponent<FixedJoint2D>();
            joint.connectedBody = otherBody;
            joint.frequency = anchorFrequency;
            joint.dampingRatio = anchorDamping;
            joint.anchor = otherBody.GetComponent<Collider2D>().transform.position.AsVector2() - otherBody.position;
            joint.autoConfigureConnectedAnchor = false;
            seat.joint = joint;
        }

        // The rider's layer is stored before SetPhysics may move it, so leaving can restore it.
        seat.originalLayer = otherBody.gameObject.layer;
        if (setPhysics)
        {
            SetPhysics(seat, false);
        }

        if (ignoreSeatedCollider)
        {
            Helper.IgnoreAllColliders2D(otherBody.gameObject, collider, true);
        }

        // The rider must have a StandardObject, whose death ends the seat through OnSeatedDied.
        otherBody.GetComponent<StandardObject>().Died.AddListener(OnSeatedDied);

        seats.Add(otherBody, seat);
        Seated.Invoke(seat);
    }

    public bool RemoveSeat(Rigidbody2D otherBody)
    {
        // A seat that is already leaving is not removed again, and false is returned.
        if (seats.TryGetValue(otherBody, out Seat seat) && seat.timeLeft <= 0)
        {
            RemoveSeat(seat);
            return true;
        }
        return false;
    }

    public void RemoveSeat(Seat seat)
    {
        if (seat.timeLeft > 0) return;
        // Clearing remove and stamping the leave time lets FixedUpdate delete the entry after
        // leftSeatSecs rather than at once.
        seat.remove = false;
        seat.timeLeft = Time.time;

        if (seat.connectedBody)
        {
            var go = seat.connectedBody.gameObject;
            if (seat.joint)
            {
                Destroy(seat.joint);
                seat.joint = null;
            }

            SetPhysics(seat, true);

            if (ignoreSeatedCollider)
            {
                // Collision with this object stays ignored until the rider has moved clear of it.
                StartCoroutine(PhysUtils.IgnoreCollisionsUntilStoppedColliding(go.GetComponent<Collider2D>(), this.collider));
            }

            go.GetComponent<StandardObject>().Died.RemoveListener(OnSeatedDied);
        }
    }

    /// <summary>
    /// Passing on as true restores the rider and false puts it into the seated state; each option
    /// flag switches its setting accordingly, and velocities are zeroed either way.
    /// </summary>
    public void SetPhysics(Seat seat, bool on)
    {
        var body = seat.connectedBody;
        body.WakeUp();

        if (ignoreRaycastsForSeated)
        {
            // Seated riders move to layer PhysUtils.IGNORE_LAYER and return to their stored layer
            // when leaving.
            body.gameObject.layer = on ? seat.originalLayer : (LayerMask)PhysUtils.IGNORE_LAYER;
        }

        if (enableTriggerForSeated && body.gameObject.GetComponent<Collider2D>())
        {
            body.gameObject.GetComponent<Collider2D>().isTrigger = !on;
        }

        if (disableCollidersForSeated)
        {
            Helper.SetAllColliders2D(body.gameObject, on);
        }

        if (disablePhysicsForSeated)
        {
            Helper.SetAllJoints2D(body.gameObject, on);
            Helper.SetAllBodies2D(body.gameObject, on);
        }

        if (attachSeatedAsParent)
        {
            body.transform.parent = on ? null : transform;
        }

        if (seatedBecomesKinematic)
        {
            body.isKinematic = !on;
            body.useFullKinematicContacts = !on;
        }

        body.velocity = Vector2.zero;
        body.angularVelocity = 0;
    }

    public bool HasSeat(Rigidbody2D otherBody)
    {
        return seats.ContainsKey(otherBody);
    }

    private void OnDied(StandardObject died, Player damageOwner)
    {
        // Joints are destroyed but the entries stay in the dictionary, and disabling the component
        // stops FixedUpdate from processing them.
        foreach (var seat in seats)
        {
            Unseated.Invoke(seat.Value);

            if (seat.Value.joint)
            {
                Destroy(seat.Value.joint);
                seat.Value.joint = null;
            }
        }
        enabled = false;
    }

    private void OnSeatedDied(StandardObject died, Player damageOwner)
    {
        RemoveSeat(died.GetComponent<Rigidbody2D>());
    }


    public void WriteCreateData(BitPacker cd)
    {
        // Writes a count, then the rider's network id and setPhysics for each seat; ReadCreateData
        // reads them in the same order.
        cd.WriteUShort((ushort)seats.Count);
        foreach (var seat in seats)
        {
            cd.WriteUShort(seat.Key.GetComponent<NetworkObject>().Id);
            cd.WriteBool(seat.Value.setPhysics);
        }
    }

    public void ReadCreateData(BitPacker cd)
    {
        var seatCount = cd.ReadUShort();
        for (var i = 0; i < seatCount; ++i)
        {
            var seatId = cd.ReadUShort();
            var setPhysics = cd.ReadBool();
            var seatGO = NetworkObject.GetGameObjectFromId(seatId);
            // Riders whose id is not found here are skipped with a warning.
            if (seatGO && seatGO.GetComponent<Rigidbody2D>())
            {
                AddSeat(seatGO.GetComponent<Rigidbody2D>(), setPhysics);
            }
            else
            {
                Debug.LogWarning("Seats: Add object not found - id " + seatId);
            }
        }
    }
}
