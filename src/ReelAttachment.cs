/*
 * Turns the spin of a wheel body into reeling: ropes held by this attachment and pull-only
 * constraints on its attached part get shorter or longer, and the command spreads to every other
 * ReelAttachment reachable through those ropes and constraints. A pass is ReelClear followed by
 * Reel(this, ref amount). ReelClear resets the shared reeled marks across that network, and Reel
 * sets each mark as it visits, so each reel is entered at most once per pass and cycles end.
 * FixedUpdate damps the spin and drives the spin, ground and rope sounds from angular velocity.
 * Construct attach and detach events add ropes or break them.
 */
using System;

using UnityEngine;

public class ReelAttachment : RopeAttachment
{
    /// <summary>
    /// When true, Reel(float) acts on any velocity; otherwise only on magnitudes above 50.
    /// </summary>
    public bool stopWhenStopped = false;
    /// <summary>
    /// Called once per rope pair when a reel applies its step; Awake points it at OnReel, and it
    /// can be replaced to change how a rope is shortened.
    /// </summary>
    public Action<RopePair, ReelAttachment, float> ReelFunc;
    /// <summary>
    /// Visited mark for the current pass; only ReelClear resets it, so a Reel call without a
    /// preceding ReelClear returns at once.
    /// </summary>
    private bool reeled = false;

    [Header("Reel")]
    public float angularTransfer = 1f;
    public float angularDamping = 0.99f;
    public float maxAngularVelocity = 1200f;
    public float minDistance = 0.3f;
    public float reelRate = 0.03f;

    public float constructReelModifier = 0.5f;
    /// <summary>
    /// Fraction of amount that a reel consumes after applying its step; at the default 1 the
    /// remaining amount becomes zero.
    /// </summary>
    protected float reelTakePercent = 1f;

    public AudioSource spinSound;
    public AudioSource spinGroundSound;
    public AudioSource ropeSound;
    public float debugReel = 0;

    protected override void Awake()
    {
        base.Awake();
        ReelFunc = OnReel;
    }

    protected override void Start()
    {
        base.Start();
        if (attachment)
        {
            attachment.Detached.AddListener(OnConstructDetached);
            attachment.Attachd.AddListener(OnConstructAttached);
        }
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();
        if (attachment)
        {
            attachment.Detached.RemoveListener(OnConstructDetached);
            attachment.Attachd.RemoveListener(OnConstructAttached);
        }
    }

    protected override void FixedUpdate()
    {
        base.FixedUpdate();
        if (body == null)
            return;

        // Debug keys reel without a grabber, after clearing the visited marks: Keypad7 passes
        // angularTransfer * debugReel, and Keypad9 passes its negative.
        if (Global.Debug && !grabber)
        {
            if (Input.GetKey(KeyCode.Keypad7) || Input.GetKey(KeyCode.Keypad9))
            {
                ReelClear(this);
                float angTransfer = angularTransfer * (Input.GetKey(KeyCode.Keypad7) ? debugReel : -debugReel);
                Reel(this, ref angTransfer);
            }
        }

        // Damping is multiplicative per physics step, e.g. 0.99 turns 1000 into 990 on the next
        // step.
        body.angularVelocity *= angularDamping;
        if (attachment && attachment.IsAttached())
        {
            if (spinGroundSound)
            {
                // Bridge collisions pick the ground spin sound and pause the air one, otherwise
                // the reverse.
                if (bridge.collisions > 0)
                {
                    SpinSounds(spinGroundSound);
                    spinSound.Pause();
                }
                else
                {
                    SpinSounds(spinSound);
                    spinGroundSound.Pause();
                }
            }
            else
            {
                SpinSounds(spinSound);
            }

            // Rope sound plays while any rope or pull-only construct constraint is attached.
            if (ropes.Count + GetConstructRopes() > 0)
            {
                SpinSounds(ropeSound);
            }
            else if (ropeSound)
            {
                ropeSound.Pause();
            }
        }
        else
        {
            if (spinSound)
            {
                spinSound.Pause();
            }
            if (spinGroundSound)
            {
                spinGroundSound.Pause();
            }
            if (ropeSound)
            {
                ropeSound.Pause();
            }
        }
    }

    /// <summary>
    /// Entry point for a grabber. It needs an attached part, ignores |vel| of 50 or less unless
    /// stopWhenStopped, and clamps to ±maxAngularVelocity (e.g. 2000 becomes 1200) before starting
    /// a fresh pass.
    /// </summary>
    public void Reel(float vel)
    {
        if (GetAttachedPart() != null && grabber)
        {
            if (stopWhenStopped || Mathf.Abs(vel) > 50)
            {
                ReelClear(this);
                float v = Mathf.Clamp(vel, -maxAngularVelocity, maxAngularVelocity);
                Reel(this, ref v);
            }
        }
    }

    /// <summary>
    /// Undoes reeling: rope joints shorter than their pair's distance go back to it, and pull-only
    /// constraints shorter than originalDistance are reset after waking the part.
    /// </summary>
    public void Unreel()
    {
        foreach (var pair in ropes)
        {
            if (pair.joint && pair.distance > pair.joint.distance)
            {
                pair.joint.distance = pair.distance;
            }
        }
        Part p = GetAttachedPart();
        if (p != null && p.constraints.Count > 0)
        {
            p.Awaken();
            foreach (var c in p.constraints)
            {
                if (c.pull && !c.push && c.originalDistance > c.distance)
                {
                    c.SetDistance(c.originalDistance);
                }
            }
        }
    }

    /// <summary>
    /// Recurses into neighbouring reels first: other rope ends, reels on a rope's part, and reels
    /// on the far parts of pull-only constraints. It then applies its own step if amount is still
    /// outside 0.01 of zero. Because amount is passed by ref, a reel that applies with
    /// reelTakePercent 1 sets it to zero, so later neighbours and the callers up the chain return
    /// without change.
    /// </summary>
    public void Reel(ReelAttachment fromReel, ref float amount)
    {
        if (reeled || amount.AlmostEquals(0, 0.01f))
        {
            return;
        }
        reeled = true;
        Part p = GetAttachedPart();
        foreach (var pair in ropes)
        {
            // A rope to a part walks that part's reels; otherwise the other end is whichever of
            // ropeAttachment1/2 isn't this, and a non-reel end casts to null and is ignored.
            if (pair.partAttachment2 != null)
            {
                ReelFromPart(fromReel, pair.partAttachment2, ref amount);
            }
            else if (pair.ropeAttachment2 == this)
            {
                ReelFromAttachment(fromReel, pair.ropeAttachment1 as ReelAttachment, ref amount);
            }
            else
            {
                ReelFromAttachment(fromReel, pair.ropeAttachment2 as ReelAttachment, ref amount);
            }
        }
        if (p != null)
        {
            foreach (var c in p.constraints)
            {
                if (c.pull && !c.push)
                {
                    if (c.p1 != p)
                    {
                        ReelFromPart(fromReel, c.p1, ref amount);
                    }
                    if (c.p2 != p)
                    {
                        ReelFromPart(fromReel, c.p2, ref amount);
                    }
                }
            }
        }
        if (!amount.AlmostEquals(0, 0.01f))
        {
            foreach (var pair in ropes)
            {
                ReelFunc(pair, fromReel, amount);
            }
            if (p != null)
            {
                foreach (var c in p.constraints)
                {
                    if (c.pull && !c.push)
                    {
                        // Constraints move by a scaled step, 0.03 * 0.5 = 0.015 per pass by
                        // default, and are kept between minDistance and twice originalDistance.
                        c.distance = Mathf.Clamp(
                            c.distance - GetReelAmount(amount) * constructReelModifier,
                            minDistance,
                            c.originalDistance * 2);
                        c.p1.Awaken();
                        c.p2.Awaken();
                    }
                }
            }
            amount = amount * (1 - reelTakePercent);
        }
    }

    private void ReelFromPart(ReelAttachment fromReel, Part p, ref float pull)
    {
        foreach (var att in p.attachments)
        {
            ReelFromAttachment(fromReel, att.GetComponent<ReelAttachment>(), ref pull);
        }
    }

    private void ReelFromAttachment(ReelAttachment fromReel, ReelAttachment ra, ref float pull)
    {
        if (ra && !ra.reeled)
        {
            ra.Reel(fromReel, ref pull);
        }
    }

    /// <summary>
    /// Clears this reel's mark before recursing so cycles stop, then clears every still-marked reel
    /// reached via ropes and via both ends of pull-only constraints.
    /// </summary>
    public void ReelClear(ReelAttachment fromReel)
    {
        reeled = false;
        foreach (var pair in ropes)
        {
            if (pair.partAttachment2 != null)
            {
                ReelClearFromPart(fromReel, pair.partAttachment2);
            }
            if (pair.ropeAttachment1)
            {
                var ra = pair.ropeAttachment1 as ReelAttachment;
                if (ra && ra.reeled)
                {
                    ra.ReelClear(fromReel);
                }
            }
            if (pair.ropeAttachment2)
            {
                var ra = pair.ropeAttachment2 as ReelAttachment;
                if (ra && ra.reeled)
                {
                    ra.ReelClear(fromReel);
                }
            }
        }
        Part p = GetAttachedPart();
        if (p != null)
        {
            foreach (var c in p.constraints)
            {
                if (c.pull && !c.push)
                {
                    ReelClearFromPart(fromReel, c.p1);
                    ReelClearFromPart(fromReel, c.p2);
                }
            }
        }
    }

    private void ReelClearFromPart(ReelAttachment fromReel, Part p)
    {
        if (p == null)
        {
            return;
        }
        foreach (var att in p.attachments)
        {
            var ra = att.GetComponent<ReelAttachment>();
            if (ra && ra.reeled)
            {
                ra.ReelClear(fromReel);
            }
        }
    }

    private void OnConstructAttached(ConstructAttachment ca)
    {
        AddRopeToExistingAttachment(ca.GetAttachedPart());
    }

    /// <summary>
    /// Breaks each unbroken rope that has no partAttachment2, that is, ropes to another rope
    /// attachment.
    /// </summary>
    private void OnConstructDetached(ConstructAttachment ca)
    {
        for (int i = 0; i < ropes.Count; ++i)
        {
            var pair = ropes[i];
            if (!pair.broken && pair.partAttachment2 == null)
            {
                PairBreak(pair);
            }
        }
    }

    /// <summary>
    /// Only the sign of amount matters: any positive amount shortens by reelRate (0.03 by default),
    /// and any negative one lengthens by it.
    /// </summary>
    private float GetReelAmount(float amount)
    {
        return reelRate * Mathf.Sign(amount);
    }

    /// <summary>
    /// Default ReelFunc: a joint distance of 1.0 and a reel amount of 500 give 0.97, clamped
    /// between minDistance and twice the pair's distance (3.0 for a distance of 1.5).
    /// </summary>
    private void OnReel(RopePair pair, ReelAttachment fromReel, float amount)
    {
        if (pair != null && pair.joint)
        {
            pair.joint.distance = Mathf.Clamp(
                pair.joint.distance - GetReelAmount(amount),
                minDistance,
                pair.distance * 2);
        }
    }

    /// <summary>
    /// Volume and pitch follow the square root of spin speed. Angular velocity 400 gives 20, volume
    /// 0.6 and pitch 1.0. Below about 2.8 the volume falls under 0.05 and the sound pauses.
    /// </summary>
    private void SpinSounds(AudioSource snd)
    {
        if (snd == null)
        {
            return;
        }
        float rawRpmScale = Mathf.Sqrt(Mathf.Abs(body.angularVelocity));
        float vol = Mathf.Clamp(rawRpmScale * 0.03f, 0, 1);
        float pitch = Mathf.Clamp(rawRpmScale * 0.05f, 0.75f, 1.25f);
        snd.volume = vol;
        snd.pitch = pitch;
        if (snd.volume < 0.05f)
        {
            snd.Pause();
        }
        else
        {
            // A newly started clip begins at a random time within its first two seconds.
            if (!snd.isPlaying)
            {
                snd.Play();
                snd.time = UnityEngine.Random.Range(0f, 2f);
            }
            snd.UnPause();
        }
    }

    /// <summary>
    /// Counts pull-only constraints on the attached part; FixedUpdate adds these to the rope count
    /// for the rope sound.
    /// </summary>
    public int GetConstructRopes()
    {
        int i = 0;
        Part p = GetAttachedPart();
        if (p != null)
        {
            foreach (var c in p.constraints)
            {
                if (c.pull && !c.push)
                {
                    ++i;
                }
            }
        }
        return i;
    }
}
