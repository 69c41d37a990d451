/*
 * Lets a character pick up and hold a physics body, using the seats inherited from Seats.
 * Master_Grab and Master_Drop run only on the server and send RPCs. The RPC handlers add or remove
 * a seat, which fires OnSeated or OnUnSeated to adjust the body's mass, joint, collision damage,
 * team and constraints. While grabbing, FixedUpdate drives the first seated body each physics
 * step. It either carries the body toward the aim point or, in manipulate mode, spins it with
 * horizontal input while the character is pinned to it. The manipulate flag is set in OnSeated and
 * cleared in OnUnSeated, and the private canDrop timer gates CanDrop.
 */
using System.Linq;
using UnityEngine;

[DisallowMultipleComponent]
public class GostekGrab : Seats
{
    [Header("Grab")]
    public bool onlyWithEmptyHands = true;
    public bool cursorCarry = true;
    public bool physicsCarry = true;
    public LayerMask cantDropOn;
    public LayerMask cantRotateOn;
    /// <summary>
    /// Multiplies the character's velocity on every physics step while grabbing, so 0.1 keeps a
    /// tenth of the speed each step.
    /// </summary>
    public float speedModifier = 0.1f;
    public float searchRadius = 0.6f;
    /// <summary>
    /// Caps how far from the character, along the aim vector, a carried body is placed.
    /// </summary>
    public float maxDistance = 5f;
    /// <summary>
    /// Multiplied into the grabbed body's mass on seating and divided back out on unseating, so it
    /// must not be zero.
    /// </summary>
    public float massChange = 1f;
    public float anchorForce = 200f;
    public float maxGrabbedVelocity = 5f;
    public float maxRotateSpeed = 600f;
    public float reelModifier = 0.5f;
    public float cameraFocusMod = 0.02f;
    public bool changeWeaponIfNotEmpty = false;

    /// <summary>
    /// False until 0.25 s after seating; recomputed each physics step and checked first by CanDrop.
    /// </summary>
    bool canDrop;

    [System.NonSerialized]
    public bool manipulate;
    [System.NonSerialized]
    public bool overridePlacement;
    [System.NonSerialized]
    public Color overrideColor;

    ItemPickup itemPickup;
    Controls controls;
    GostekWeapon gostekWeapon;
    GostekMovement movement;
    [System.NonSerialized]
    public GostekUse gostekUse;
    GostekChange gostekChange;

    protected override void Awake()
    {
        base.Awake();
        itemPickup = GetComponent<ItemPickup>();
        controls = GetComponent<Controls>();
        gostekWeapon = GetComponent<GostekWeapon>();
        movement = GetComponent<GostekMovement>();
        gostekUse = GetComponent<GostekUse>();
        gostekChange = GetComponent<GostekChange>();
        Seated.AddListener(OnSeated);
        Unseated.AddListener(OnUnSeated);
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();
    }

    /// <summary>
    /// Last body released; OnUnSeated skips its weapon change when the same body is dropped again,
    /// and OnSeated clears it when the hands are not empty.
    /// </summary>
    Rigidbody2D lastDrop;
    protected override void FixedUpdate()
    {
        base.FixedUpdate();

        // True when the game cursor is active and the system cursor is hidden; only then does a
        // local player turn the carried body toward the aim point.
        var cursor = GameCursor.instance && GameCursor.instance.IsCursorEnabled() && !Cursor.visible;
        if (CanGrab())
        {
            if (IsGrabbing())
            {
                var seat = seats.ElementAt(0);
                var grabbedBody = seat.Key;
                // Within the first quarter second after seating, CanDrop refuses.
                canDrop = Time.time - seat.Value.timeSeated > 0.25f;

                if (manipulate)
                {
                    var reel = grabbedBody.GetComponent<ReelAttachment>();
                    if (controls.IsPressed(InputCode.Move))
                    {
                        // Horizontal input becomes an angular speed: h of 1 with maxRotateSpeed
                        // 600 gives -600 degrees per second.
                        var newRot = -controls.input.h * maxRotateSpeed;

                        // The body is turned by one step's worth as a probe, its overlap with
                        // cantRotateOn is queried, and the turn is undone below. At 600 deg/s and
                        // a 0.02 s step, the probe is 12 degrees.
                        PhysUtils.SetContactFilter(cantRotateOn, true);
                        grabbedBody.rotation += newRot * Time.fixedDeltaTime;
                        var col = grabbedBody.GetComponent<Collider2D>();
                        PhysUtils.Collides(col, cantRotateOn);
                        // The spin applies only if the body is not itself on a cantRotateOn layer,
                        // or if the probed pose overlaps no non-ignored collider.
                        if (!Helper.IsInLayer(cantRotateOn, grabbedBody.gameObject.layer) || PhysUtils.GetNonIgnoredCount(col) == 0)
                        {
                            grabbedBody.angularVelocity = newRot;
                            if (reel)
                            {
                                // For reel attachments, the spin is scaled by the reel's
                                // angularTransfer and also passed to Reel, scaled by reelModifier.
                                grabbedBody.angularVelocity *= reel.angularTransfer;
                                reel.Reel(grabbedBody.angularVelocity * reelModifier);
                            }
                        }
                        grabbedBody.rotation -= newRot * Time.fixedDeltaTime;
                    }
                    else
                    {
                        // Without input the spin halves every step, so it dies out within a few
                        // steps.
                        grabbedBody.angularVelocity *= 0.5f;
                    }

                    // OnSeated made the character kinematic with its collider off; here it is
                    // snapped onto the grabbed body.
                    if (body.simulated)
                    {
                        body.position = grabbedBody.position;
                        body.angularVelocity = 0f;
                    }
                }

                if (cursorCarry && !manipulate)
                {
                    Vector2 dirToPos = gostekWeapon.GetAimVector();

                    // The aim vector is split into a direction and the returned distance, and that
                    // distance is clamped to maxDistance. An aim 8 units away with maxDistance 5
                    // places the body 5 units out.
                    float distToPos = Maths.Normalize(ref dirToPos);
                    if (!overridePlacement)
                    {
                        SetGrabbedBodyPosition(grabbedBody, transform.position + dirToPos.AsVector3() * Mathf.Min(distToPos, maxDistance));
                    }

                    var vel = grabbedBody.velocity;
                    // A body moving at 8 with maxGrabbedVelocity 5 is rescaled to 5 in the same
                    // direction.
                    if (vel.magnitude > maxGrabbedVelocity)
                        grabbedBody.velocity = grabbedBody.velocity.normalized * maxGrabbedVelocity;

                    Vector2 playerPos = overridePlacement ? (Vector2)grabbedBody.position : (Vector2)body.position;
                    Vector2 dirToCursor = (Vector2)controls.input.aimWorld - playerPos;
                    float distToCursor = Maths.Normalize(ref dirToCursor);
                    // For characters not controlled locally, the turn applies regardless of cursor
                    // state.
                    if (cursor || !controls.IsLocal())
                    {
                        // An aim point within 0.35 leaves the rotation alone. Within maxDistance
                        // the body turns only under overridePlacement.
                        if (distToCursor > 0.35f)
                        {
                            if (overridePlacement || distToCursor > maxDistance)
                                grabbedBody.rotation = -Maths.Angle(dirToCursor) + 90f;
                        }
                    }
                    grabbedBody.angularVelocity = 0f;

                    overridePlacement = false;
                }
                else
                {
                    // In manipulate mode, or with cursor carry off, the weapon aims at the held
                    // body instead.
                    gostekWeapon.AimOverride(grabbedBody.position);
                }

                movement.body.velocity *= speedModifier;
            }
            else
            {
                // Grabbing is allowed but nothing is held, so any aim override is released; when
                // CanGrab is false nothing here runs.
                gostekWeapon.StopAimOverride();
            }
        }
    }

    /// <summary>
    /// Server only; the body needs a NetworkObject, whose id is sent to RPC_Grab.
    /// </summary>
    public void Master_Grab(Rigidbody2D b, bool manipulate)
    {
        if (!Net.IsServer) return;
        ushort id = b.GetComponent<NetworkObject>().Id;

        Net.Log("Master_Grab " + id);
        NetworkRPC.Call(this, "RPC_Grab", id, manipulate);
    }

    [PunRPC]
    void RPC_Grab(ushort viewId, bool manipulate)
    {
        Net.Log("RPC_Grab " + viewId);
        if (controls && controls.IsLocal())
        {
            gostekUse.Unlock();
        }
        var go = NetworkObject.GetGameObjectFromId(viewId);
        if (go)
        {
            var bodyToGrab = go.GetComponent<Rigidbody2D>();
            if (bodyToGrab)
            {
                Grab(bodyToGrab, manipulate);
                return;
            }
        }
        else if (viewId != NetworkObject.INVALID_ID)
        {
            Debug.LogWarning("RPC_Grab: Object not found " + viewId);
        }
    }

    /// <summary>
    /// The seat's physics flag is the inverse of manipulate, and OnSeated reads it back from the
    /// seat.
    /// </summary>
    void Grab(Rigidbody2D b, bool manipulate)
    {
        AddSeat(b, !manipulate);
    }

    /// <summary>
    /// Sends the server's current position and rotation, so receivers place the body at that pose
    /// before dropping it.
    /// </summary>
    public void Master_Drop(Rigidbody2D b, bool unreel = false)
    {
        if (!Net.IsServer) return;
        ushort id = b.GetComponent<NetworkObject>().Id;

        Net.Log("Master_Drop " + id + " unreel " + unreel);
        NetworkRPC.Call(this, "RPC_GrabDrop", id, b.position, b.rotation, unreel);
    }

    [PunRPC]
    void RPC_GrabDrop(ushort viewId, Vector2 pos, float rot, bool unreel)
    {
        Net.Log("RPC_GrabDrop " + viewId);
        if (controls && controls.IsLocal())
        {
            gostekUse.Unlock();
        }
        var go = NetworkObject.GetGameObjectFromId(viewId);
        if (go)
        {
            var bodyToDrop = go.GetComponent<Rigidbody2D>();
            if (bodyToDrop)
            {
                // Both transform and rigidbody are set, so the pose takes effect immediately
                // rather than on the next physics step.
                bodyToDrop.transform.position = bodyToDrop.position = pos;
                bodyToDrop.rotation = rot;
                bodyToDrop.transform.rotation = Quaternion.Euler(new Vector3(0, 0, rot));
                Drop(bodyToDrop, unreel);
                return;
            }
        }
        else if (viewId != NetworkObject.INVALID_ID)
        {
            Debug.LogWarning("RPC_GrabDrop: Object not found " + viewId);
        }
    }

    /// <summary>
    /// Optionally unreels, and pushes reel distances through the construct sync when a part is
    /// attached. If the body is still seated, it starts IgnoreUntilStoppedColliding on its collider
    /// with cantDropOn minus the map's ground layer, then removes the seat.
    /// </summary>
    public void Drop(Rigidbody2D b, bool unreel)
    {
        var reel = b.GetComponent<ReelAttachment>();
        if (reel)
        {
            if (unreel)
            {
                reel.Unreel();
            }

            if (reel.GetAttachedPart() != null)
                ConstructManager.instance.sync.Master_SendDistances(reel.GetAttachedPart());
        }

        if (seats.ContainsKey(b))
        {
            StartCoroutine(PhysUtils.IgnoreUntilStoppedColliding(b.GetComponent<Collider2D>(), cantDropOn & ~ConstructManager.instance.map.groundLayer));
            RemoveSeat(b);
        }
    }
    /// <summary>
    /// True when the empty-hands rule is off, the primary slot is empty, or weapon changing is
    /// allowed and the held item fits another slot.
    /// </summary>
    public bool CanGrab()
    {
        return !onlyWithEmptyHands || itemPickup.primarySlot.IsEmpty() || (changeWeaponIfNotEmpty && itemPickup.HasFreeSlotForItem(itemPickup.primarySlot.item));
    }

    public bool IsGrabbing()
    {
        return seats.Count > 0;
    }

    public bool IsManipulating()
    {
        return IsGrabbing() && manipulate;
    }

    public float GetManipulatingSpeed()
    {
        if (IsManipulating() && GetGrabbedBody())
        {
            return GetGrabbedBody().angularVelocity;
        }
        else
        {
            return 0;
        }
    }

    /// <summary>
    /// Returns null for an index out of range, a destroyed body, or a seat marked for removal;
    /// ElementAt walks the seats up to the index.
    /// </summary>
    public Rigidbody2D GetGrabbedBody(int index = 0)
    {
        if (index < seats.Count && seats.ElementAt(index).Key != null && !seats.ElementAt(index).Value.remove)
        {
            return seats.ElementAt(index).Key;
        }
        return null;
    }

    /// <summary>
    /// Checks in order: not grabbing allows a drop, the 0.25 s wait blocks it, and otherwise the
    /// held collider must overlap nothing non-ignored on the given layers.
    /// </summary>
    public bool CanDrop(LayerMask cant)
    {
        if (!IsGrabbing())
        {
            return true;
        }
        if (!this.canDrop)
        {
            return false;
        }

        var grabbed = GetGrabbedBody(0);
        if (!grabbed)
        {
            return true;
        }
        var grabCol = grabbed.GetComponent<Collider2D>();

        // Fills the PhysUtils shared buffers; lastOverlapCount and colliders are read below before
        // any other query can overwrite them.
        PhysUtils.Collides(grabCol, cant);

        var overlapCount = PhysUtils.GetNonIgnoredCount(grabCol);
        bool canDrop = overlapCount == 0;
        if (controls.IsLocal())
        {
            // Local feedback: the held body glows overrideColor, the use color, or red, and each
            // blocking collider also glows red.
            GlowObject.SetObjectGlow(grabbed.gameObject, overridePlacement ? overrideColor : canDrop ? gostekUse.canUseColor : Color.red, 0.15f);

            if (!canDrop && controls.IsLocal())
            {
                for (int i = 0; i < PhysUtils.lastOverlapCount; i++)
                {
                    if (!Physics2D.GetIgnoreCollision(grabCol, PhysUtils.colliders[i]))
                        GlowObject.SetObjectGlow(PhysUtils.colliders[i].gameObject, Color.red, 0.15f);
                }
            }
        }

        return canDrop;
    }

    /// <summary>
    /// Moves both the target joint's target and the body itself, so joint-carried and joint-free
    /// bodies land on the same point.
    /// </summary>
    public void SetGrabbedBodyPosition(Rigidbody2D grabbedBody, Vector2 cursorPos)
    {
        var target = grabbedBody.gameObject.GetComponent<TargetJoint2D>();
        if (target)
        {
            target.target = cursorPos;
        }

        grabbedBody.position = cursorPos;
    }

    /// <summary>
    /// In manipulate mode the character's collider is disabled and its body made kinematic until
    /// OnUnSeated. Carried bodies are detached from any construct and their collision damage is
    /// turned off. The body takes the grabber's team number and loses all constraints.
    /// </summary>
    void OnSeated(Seat seat)
    {
        Rigidbody2D b = seat.connectedBody;
        b.mass *= massChange;
        manipulate = !seat.setPhysics;
        canDrop = false;
        if (cursorCarry && physicsCarry && !manipulate)
        {
            AddTargetJoint(seat);
        }

        if (manipulate)
        {
            collider.enabled = false;
            body.isKinematic = true;
        }
        else
        {
            TryDetach(b);
        }

        if (b.GetComponent<ConstructAttachment>())
        {
            b.GetComponent<ConstructAttachment>().SetGrabber(controls);
        }

        if (!manipulate && b.GetComponent<CollisionDamage>())
        {
            b.GetComponent<CollisionDamage>().enabled = false;
        }
        if (b.GetComponent<RopeAttachment>())
        {
            b.GetComponent<RopeAttachment>().OnGrabbed(this);
        }

        // Holding an item: the server switches weapon via DoChange(-1) when changeWeaponIfNotEmpty
        // is set.
        if (!gostekChange.HasEmptyHands())
        {
            if (Net.IsServer && changeWeaponIfNotEmpty)
                gostekChange.DoChange(-1);
            lastDrop = null;
        }

        var team = b.GetComponent<Team>();
        if (team)
        {
            team.Number = GetComponent<Team>().Number;
        }

        b.constraints = RigidbodyConstraints2D.None;
    }

    /// <summary>
    /// The body may already be destroyed, so its restores are skipped when it is null. Its
    /// collision damage is re-enabled and credited to this player. A body with no parent and no
    /// ropes is left frozen in X and rotation.
    /// </summary>
    void OnUnSeated(Seat seat)
    {
        Rigidbody2D b = seat.connectedBody;
        if (b != null)
        {
            b.mass /= massChange;
            b.angularVelocity = 0f;
            if (b.GetComponent<ConstructAttachment>())
            {
                b.GetComponent<ConstructAttachment>().SetGrabber(null);
            }

            if (b.GetComponent<CollisionDamage>())
            {
                b.GetComponent<CollisionDamage>().enabled = true;
            }

            var rope = b.GetComponent<RopeAttachment>();
            if (rope) rope.OnUnGrabbed(this);

            var col = b.GetComponent<CollisionDamage>();
            if (col) col.damageOwner = controls.player;

            if (Net.IsServer && changeWeaponIfNotEmpty && lastDrop != b)
            {
                gostekChange.DoChange(-1);
            }

            if (b.transform.parent == null && (rope == null || rope.ropes.Count == 0))
            {
                b.constraints = RigidbodyConstraints2D.FreezeRotation | RigidbodyConstraints2D.FreezePositionX;
            }
            lastDrop = b;
        }

        // Restores the character after manipulating, even when the body is gone.
        if (manipulate)
        {
            collider.enabled = true;
            body.isKinematic = false;
            manipulate = false;
        }
    }

    /// <summary>
    /// Replaces any existing TargetJoint2D. The anchor is the aim point in the body's local space,
    /// so the grabbed spot follows the target set by SetGrabbedBodyPosition, pulled with at most
    /// anchorForce.
    /// </summary>
    void AddTargetJoint(Seat seat)
    {
        Rigidbody2D b = seat.connectedBody;
        var target = b.gameObject.GetComponent<TargetJoint2D>();
        if (target)
        {
            Destroy(target);
        }
        target = b.gameObject.AddComponent<TargetJoint2D>();
        target.maxForce = anchorForce;
        seat.joint = target;
        target.autoConfigureTarget = false;
        target.anchor = b.transform.InverseTransformPoint(controls.input.aimWorld);
    }

    void TryDetach(Rigidbody2D b)
    {
        var attach = b.GetComponent<ConstructAttachment>();
        if (attach)
        {
            attach.Detach();
        }
    }
}
