/*
 * Lets the soldier fall through one-way platforms. Every fifth FixedUpdate, two rays cast from the
 * left and right edges of its collider collect platform colliders within 2 units below it, or
 * along its up axis in superman mode. A double-tapped crouch or superman mode makes the collider
 * ignore each gathered platform, and a coroutine restores collision after
 * removePlatformIgnoreSecs. ignoredColliders keeps a platform that is still ignored from being
 * scheduled twice.
 */
using System;
using MEC;
using UnityEngine;
using System.Collections.Generic;
using Newtonsoft.Json;

[DisallowMultipleComponent]
public class GostekPlatforms : Modifiable {

    //JSON modifiables
    [JsonProperty("DoubleTapCrouchSecs"), CustomRange(0f, 1f, 0f, 2f)]
    public float doubleTapCrouchSecs = 0.3f;
    [JsonProperty("RemovePlatformIgnoreSecs"), CustomRange(0f, 1f, 0f, 2f)]
    public float removePlatformIgnoreSecs = 1.5f;

    public LayerMask platformsLayer;

    /// <summary>
    /// Rebuilt on each gather; it can hold the same collider twice when both rays hit it.
    /// </summary>
    [NonSerialized] public List<Collider2D> platforms = new List<Collider2D>();
    [HideInInspector] public List<Collider2D> ignoredColliders;

    float dropKeyTime;
    bool onPlatform;

    GostekMovement movement;
    Collider2D collider;
    Controls controls;

    int opt;

    void Awake() {

        collider = GetComponent<Collider2D>();
        ignoredColliders = new List<Collider2D>();
        controls = GetComponent<Controls>();
        movement = GetComponent<GostekMovement>();

    }


    void FixedUpdate() {

        if (controls.JustReleased(InputCode.Crouch))
            dropKeyTime = Time.time;

        // Gathers only on every fifth step, so platforms can be up to four steps old.
        if (++opt % 5 == 0)
        GatherPlatforms(movement.v.superman ? transform.TransformDirection(Vector2.up).AsVector2() : Vector2.down);

        // && binds tighter than ||, so superman alone triggers this on every step, regardless of
        // crouch input.
        if (controls.JustPressed(InputCode.Crouch) && (dropKeyTime > 0f && Time.time - dropKeyTime < doubleTapCrouchSecs) || movement.v.superman)
            GoThroughPlatform();

    }

    /// <summary>
    /// Only colliders used by an effector count as platforms.
    /// </summary>
    public bool IsOnPlatform() {

        foreach(Collider2D col in platforms)
            if(col != null && col.usedByEffector)
                return true;

        return false;
        
    }

    void GatherPlatforms(Vector2 direction) {

        platforms.Clear();

        //Left ground check
        Vector2 leftGround = transform.position + new Vector3(-collider.bounds.extents.x, 0f, 0f);
        // The shared colResults buffer is copied into platforms before the second raycast
        // overwrites it.
        int resultCount = Physics2D.RaycastNonAlloc(leftGround, direction, PhysUtils.colResults, 2f, platformsLayer.value);
        for (int i = 0; i < resultCount; i++) {
            platforms.Add(PhysUtils.colResults[i].collider);
        }

        Vector2 rightGround = transform.position + new Vector3(collider.bounds.extents.x, 0f, 0f);
        resultCount = Physics2D.RaycastNonAlloc(rightGround, direction, PhysUtils.colResults, 2F, platformsLayer.value);
        for (int i = 0; i < resultCount; i++) {
            platforms.Add(PhysUtils.colResults[i].collider);
        }

    }

    void GoThroughPlatform() {

        foreach (Collider2D col in platforms) {

            // Platforms that are already ignored are skipped, so each has at most one pending
            // restore.
            if (ignoredColliders.Find(x => x == col) == null) {

                ignoredColliders.Add(col);
                Physics2D.IgnoreCollision(collider, col, true);
                Timing.RunCoroutine(CollideAgain(col), Segment.FixedUpdate);

            }

        }

    }

    IEnumerator<float> CollideAgain(Collider2D collider) {

        yield return Timing.WaitForSeconds(removePlatformIgnoreSecs);

        // The component or its collider can be destroyed during the wait.
        if (this == null || this.collider == null)
            yield break;

        if (this.collider != null && collider != null)
            Physics2D.IgnoreCollision(this.collider, collider, false);

        // Removal after restoring lets a later go-through ignore this platform again.
        ignoredColliders.Remove(collider);

    }

}
