/*
 * Keeps a rolling history of a physics object's pose and capsule collider shape, one entry per
 * fixed tick, so hit checks can be made against where the object was some seconds ago. The static
 * helpers rewind every player's controlled object (or only the local one) by a lag time, the
 * caller does its checks, and the matching restore call puts each object back to the state saved
 * at rewind time. Rewind must come before BackToCurrent, because only Rewind saves the live state
 * that BackToCurrent writes back. ShouldEffect decides on clients whether a collider's rewound
 * state is close enough to rely on.
 */
using UnityEngine;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;

public class AntiLag : MonoBehaviour {

    [Config]
    public static float AntiLagAdjustment = 0f;

    [HideInInspector]
    public List<Position> positions;
    const int maxPositions = 50;
    /// <summary>
    /// Live state saved by Rewind and written back by BackToCurrent; also returned by
    /// GetPositionTicksBack while the history is still empty.
    /// </summary>
    Position current;

    public struct Position
    {
        public Vector2 position, size, offset;
        public float rotation;
	}

    public GameObject lagDebug;
    Rigidbody2D body;
    StandardObject standard;
    public CapsuleCollider2D collision;

    /// <summary>
    /// Tick count from the most recent Rewind, so the debug box shows the snapshot that was
    /// actually used for hit checks.
    /// </summary>
    int lastRewindTicks = 0;

    Vector2 debugScale;

    void Awake()
    {
        body = GetComponentInChildren<Rigidbody2D>();
        standard = GetComponent<StandardObject>();
        positions = new List<Position>(maxPositions);
        if (lagDebug)
            debugScale = lagDebug.transform.localScale;
    }

    void FixedUpdate()
    {
        // The count is checked before the add, so the list grows to 51 and then drops its oldest
        // entry each tick.
        if (positions.Count > maxPositions) positions.RemoveAt(0);
        positions.Add(new Position() { position = body.position, rotation = body.rotation, offset = collision.offset, size = collision.size });

        if (lagDebug)
        {
            // Shown only when hitboxes or net debugging are on, and hidden once the object has a
            // StandardObject that reports Dead.
            lagDebug.SetActive((GameSettings.instance.ShowHitBoxes || Global.NetDebug) && (standard == null  || (!standard.Dead)));
            if (lagDebug.activeSelf)
            {
                Position p = GetPositionTicksBack(lastRewindTicks);

                lagDebug.transform.position = p.position + p.offset;
                Vector3 s = lagDebug.transform.localScale;
                s.x = p.size.x;
                // Height is set to half the collider height while width is used in full.
                s.y = p.size.y * 0.5f;
                lagDebug.transform.localScale = s;
                lagDebug.transform.rotation = Quaternion.Euler(0, 0, p.rotation);
            }
        }
	}

    /// <summary>
    /// Saves the live pose first, then moves the body, transform and collider to the snapshot
    /// nearest to secs ago.
    /// </summary>
    public void Rewind(float secs)
    {
        this.current.position = body.position;
        this.current.rotation = body.rotation;
        this.current.offset = collision.offset;
        this.current.size = collision.size;

        // Rounds down to whole fixed ticks, so with secs 0.11 and a fixed step of 0.02 the result
        // is 5 ticks back.
        lastRewindTicks = Mathf.FloorToInt(secs / Time.fixedDeltaTime);
        SetFromPosition(GetPositionTicksBack(lastRewindTicks));
    }

    public Position GetPositionTicksBack(int ticks)
    {
        // Lag longer than the history clamps to the oldest entry; for example, with 51 entries and
        // 10 ticks this reads index 40, and with 80 ticks it reads index 0.
        int i = Mathf.Max(0, positions.Count - 1 - ticks);
        if (i >= 0 && i < positions.Count)
        {
            return positions[i];
        }
        else
        {
            // Reached only when the list is empty, because the clamp keeps i at 0 or above.
            return current;
        }
    }
    
    public void BackToCurrent()
    {
        SetFromPosition(current);
    }

    private void SetFromPosition(Position pos)
    {
        // Moves both the rigidbody and this object's transform, so the transform is current before
        // the next physics step syncs them.
        body.position = this.transform.position = pos.position;
        body.rotation = pos.rotation;
        collision.offset = pos.offset;
        collision.size = pos.size;
    }

    /// <summary>
    /// Set by RewindRemotePlayers so that RemotePlayersBackToCurrent only restores after a rewind
    /// actually happened.
    /// </summary>
    static bool rewinded = false;

    public static void RewindRemotePlayers(float lagSecs)
    {
        // Zero or negative lag leaves everyone in place and the flag unset.
        if (lagSecs <= 0) return;

        rewinded = true;
        // Covers every player that has a controlled object with an AntiLag component.
        foreach (Player p in Players.instance.players)
        {
            if (p.controlled == null) continue;

            AntiLag a = p.controlled.gameObject.GetComponent<AntiLag>();
            if (a)
            {
                // The total rewind is ping plus SmoothSync's interpolation delay plus the config
                // adjustment.
                a.Rewind(lagSecs + SmoothSync.interpolationBackTime + AntiLagAdjustment);
            }
        }
    }
    
    public static void RemotePlayersBackToCurrent()
    {
        if (!rewinded) return;
        rewinded = false;

        foreach (Player p in Players.instance.players)
        {
            if (p.controlled == null) continue;

            AntiLag a = p.controlled.gameObject.GetComponent<AntiLag>();
            if (a)
            {
                a.BackToCurrent();
            }
        }
    }

    /// <summary>
    /// Returns the rewound component, or null if there is no local player, controlled object or
    /// AntiLag, so the caller knows what to call BackToCurrent on.
    /// </summary>
    public static AntiLag RewindLocalPlayer(float lagSecs)
    {
        Player p = Players.instance.GetLocalPlayer();
        if (!p) return null;
        
        Controls c = p.controlled;
        AntiLag a = c ? c.gameObject.GetComponent<AntiLag>() : null;
        if (a)
        {
            a.Rewind(lagSecs);
        }
        return a;
    }

    public static float GetLagSecs(Player player)
    {
        // Ping is in milliseconds: 150 becomes 0.15 s, negatives clamp to 0, and a null player
        // gives 0.
        return player ? Mathf.Max(0, player.ping / 1000f) : 0;
    }
    
    /// <summary>
    /// A null collider returns false. On the server every non-null collider returns true, and only
    /// clients run the checks below.
    /// </summary>
    public static bool ShouldEffect(Collider2D collider)
    {
        if (collider == null) return false;

        bool canAffect = true;
        if (!Net.IsServer)
        {
            Rigidbody2D rb = collider.attachedRigidbody;
            // Colliders without a rigidbody, or with a kinematic one, are not driven by network
            // smoothing, so they always count.
            if (rb == null || rb.isKinematic)
            {
                return true;
            }

            // Get Sync
            SmoothSync s = collider.GetComponent<SmoothSync>();
            // The SmoothSync may sit on the collider's parent rather than the collider itself.
            if (s == null && collider.transform.parent != null)
            {
                s = collider.transform.parent.GetComponent<SmoothSync>();
            }

            if (s == null)
            {
                return false;
            }

            // No rewinding is done for smooth sync, until extrapolation is above a certain threshold (0.8 * collider size)
            if (s && !s.IsMine() && rb)
            {
                if (rb.velocity.magnitude > 5f && s.stateBuffer != null && s.stateBuffer.Length > 0)
                {
                    // The threshold scales with collider size: extents of magnitude 1.25 allow up
                    // to 1.0 units between the body and the first buffered state.
                    if (s.extrapolatedLastFrame || (s.stateBuffer[0] != null && (s.stateBuffer[0].position - rb.position.AsVector3()).magnitude > collider.bounds.extents.magnitude * 0.8f))
                    {
                        canAffect = false;
                    }
                }
            }
            // Objects this side owns are excluded.
            if (s && s.IsMine())
            {
                canAffect = false;
            }
        }
        return canAffect;
    }
}
