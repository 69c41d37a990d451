/*
 * Drives the local player's cursor interactions: picking up, manipulating and dropping bodies,
 * using room items, and dashing toward the aim point. FixedUpdate clears its cursor flags each
 * step and rebuilds them from what lies under the aim. It then reacts to Fire1 by showing buttons,
 * to Jets by dropping or dashing, and to room items by dashing with a follow-up coroutine. Dashes
 * run in the _DashUse coroutine, which turns physics off, moves the transform directly and then
 * starts a success or failure coroutine. Grab and drop requests go out through NetworkRPC to
 * RPC_UseBody, and Lock makes FixedUpdate skip its work until Unlock runs or two seconds pass.
 * LateUpdate and OnGUI only read the flags FixedUpdate left behind, to pick the cursor icon and
 * draw the out-of-range arc and the item text.
 */
using UnityEngine;
using Rewired;
using System.Collections;
using GraphicDNA;
using CodeStage.AntiCheat.ObscuredTypes;
using UberAudio;
using DarkRift;
using System;
using Beebyte.Obfuscator;

[DisallowMultipleComponent]
public class GostekUse : Modifiable {
	public bool allowUse = true;
	public bool dashUse = true;
	/// <summary>
	/// Base dash duration; _DashUse scales it by sqrt(distance * dashDistanceScale), so an 8-unit
	/// dash with scale 0.25 takes 0.25 * sqrt(2), about 0.35 s.
	/// </summary>
	public float dashSecs = 0.25f;
	/// <summary>
	/// Reach without dashing: the aim counts as in distance below this value, plus the grabbed
	/// collider's extents, and it is also the arrival radius handed to _DashUse.
	/// </summary>
	public float dashMinDistance = 2f;
	/// <summary>
	/// Free Jets dashes are clamped to this length along the aim direction.
	/// </summary>
	public float dashJumpDistance = 10f;
	/// <summary>
	/// Beyond this cursor distance grabbing and using are refused and OnGUI draws the range arc;
	/// Awake also copies it into the grab component's maxDistance.
	/// </summary>
	public float tooFarDistance = 10f;
	public float dashDistanceScale = 0.25f;
	public float defaultPreserveMomentum = 0.15f;
	public bool dashMove = true;
	/// <summary>
	/// Counts against airDashes, which resets only when grounded or climbing and not mid-dash.
	/// </summary>
	public int maxDashes = 2;

	[Header("Dash")]
	public LayerMask dashCollisionLayer;
    int airDashes;
    
    [Header("Grab")]
	public bool canClickGrab = true;
	public string grabTag = "Pickable";
	public float cursorSearchRadius = 0.8f;

	[Header("UI")]
	public int canUseCursorId = 20;
	public int cannotUseCursorId = 20;
	public int canGrabCursorId = 20;
	public int grabbingCursorId = 20;

	public Color canUseColor = Color.green;
	public Color cannotUseColor = Color.red;

    /// <summary>
    /// The fields from here to maxDistanceCrossed are per-step state: FixedUpdate resets or
    /// recomputes them, and LateUpdate and OnGUI only read them.
    /// </summary>
    string cursorText;
    Color cursorTextColor;
    GameObject cursorObject;
    bool inDistance;
	bool canGrab;
	bool canUse;
    bool maxDistanceCrossed;
    [NonSerialized]
    public GameObject attachButtonObject;
    /// <summary>
    /// Time of the last Lock; FixedUpdate unlocks once this is more than two seconds old.
    /// </summary>
    float rpcSentTime;
    [NonSerialized]
    public bool rpcLocked;

    /// <summary>
    /// Set by ClickUndo so the manipulate branch waits 0.5 s before offering Undo again.
    /// </summary>
    float lastButtonsTime;

    /// <summary>
    /// Fixed buffers for the non-allocating physics queries; hits beyond 20 are not returned.
    /// </summary>
    RaycastHit2D[] colResults = new RaycastHit2D[20];
    Collider2D[] hitColliders = new Collider2D[20];

    Controls controls;
	Rigidbody2D body;
	GostekGrab gostekGrab;
	ItemPickup itemPickup;
	GostekMovement movement;
    
	// Use this for initialization
	protected void Awake() {
		// GetComponent returns null when a component is absent, and the maxDistance assignment
		// below would then throw, so GostekGrab must be on the same object.
		controls = GetComponent<Controls>();
		body = GetComponentInChildren<Rigidbody2D>();
		gostekGrab = GetComponent<GostekGrab>();
		itemPickup = GetComponent<ItemPickup>();
		movement = GetComponent<GostekMovement>();

        gostekGrab.maxDistance = tooFarDistance;
    }

    protected void FixedUpdate () {
		cursorObject = null;
		canUse = canGrab = false;
        cursorText = "";

        // The flags were already cleared, so remote players and missing cursors leave every cursor
        // state empty.
        if(controls.IsLocal() == false || GameCursor.instance == null) {
			return;
		}

		// Open UI buttons, a visible system cursor, an active dash or cursor id 0 all suspend
		// interaction for this step.
		if(allowUse == false || GameCursor.instance.IsCursorEnabled() == false || Cursor.visible || InGameUI.instance.buttons.Count > 0
            || dashing || GameCursor.instance.GetCursor() == 0) {
			return;
		}

        // The lock is released after two seconds even if no reply ever calls Unlock.
        if(Time.time - rpcSentTime > 2f) {
            Unlock();
        }
        if(rpcLocked) {
            return;
        }

        // Standing still means both axes under 0.1 and neither crouch nor jump held; the grab and
        // room-item searches only run while halted.
        bool halt = Mathf.Abs(controls.input.h) < 0.1f && Mathf.Abs(controls.input.v) < 0.1f &&
            !controls.IsPressed(InputCode.Crouch) && !controls.IsPressed(InputCode.Jump);

        float distance = GetDistanceToCursor();
        maxDistanceCrossed = distance > tooFarDistance;

        if(canClickGrab && !gostekGrab.IsGrabbing() && gostekGrab.CanGrab() && halt) {
			cursorObject = ConstructUtils.GetObjectFromPosition(controls.input.aimWorld, cursorSearchRadius, grabTag);

			if(cursorObject) {
				ButtonsItem buttonsItem = cursorObject.GetComponent<ButtonsItem>();

                Rigidbody2D cursorBody = cursorObject.GetComponentInParent<Rigidbody2D>();

                // Reach grows with object size: dashMinDistance 2 and extents magnitude 0.5 give
                // 2.5.
                float minDistance = (dashMinDistance + cursorObject.GetComponent<Collider2D>().bounds.extents.magnitude);
                inDistance = distance < minDistance;

                // A disabled buttons item blocks grabbing, but Glow below still runs for it.
                if(buttonsItem && buttonsItem.disabled) {
                    canGrab = false;
                } else if(cursorBody && CanGrab(cursorBody)) {
                    // Grab 
                    if((dashUse || inDistance) && maxDistanceCrossed == false) {
						canUse = true;
						canGrab = true;
						// Fire1 opens a button menu instead of grabbing; buttons are looked up by
						// callback name, which matches ClickGrab, ClickManipulate and ClickUndo
						// below.
						if(buttonsItem && controls.JustPressed(InputCode.Fire1)) {
							RopeAttachment ropeAttachment = cursorBody.GetComponent<RopeAttachment>();
                            ReelAttachment reelAttachment = cursorBody.GetComponent<ReelAttachment>();
                            ConstructAttachment constructAttachment = cursorBody.GetComponent<ConstructAttachment>();

                            buttonsItem.ShowButton(buttonsItem.GetButtonForCallback("ClickGrab"), gameObject);
                            if(constructAttachment && constructAttachment.IsAttached()) {
                                buttonsItem.ShowButton(buttonsItem.GetButtonForCallback("ClickManipulate"), gameObject);
                            } 
                            if(ropeAttachment && ropeAttachment.CanAttach() && itemPickup.GetItemWithName("Hammer")) {
                                buttonsItem.ShowButton(buttonsItem.GetButtonForCallback("ClickAttach"), attachButtonObject);
                            }
                            if(reelAttachment && constructAttachment && constructAttachment.IsAttached() && reelAttachment.GetConstructRopes() > 0) {
                                buttonsItem.ShowButton(buttonsItem.GetButtonForCallback("ClickUndo"), gameObject);
                            }
                        }
                    }

				} else {
                    // Objects that cannot be grabbed are only usable within reach, with no dash.
                    if(inDistance) {
                        canUse = true;
                        if(buttonsItem && controls.JustPressed(InputCode.Fire1)) {
                            buttonsItem.ShowButton(buttonsItem.GetButtonForCallback("ClickOpen"), gameObject);
                        }
                    } 
				}
                Glow(maxDistanceCrossed == false);
            }
        }

        if(gostekGrab.IsGrabbing()) {
			// Drop
            Rigidbody2D grabBody = gostekGrab.GetGrabbedBody(0);
            if(grabBody) {
				// The iterator body does not run until StartCoroutine, so building it every step
				// sends nothing unless Jets is pressed.
				IEnumerator dropEnumerator = DropBody(grabBody, grabBody.position, grabBody.rotation, false);
				// While manipulating, Jets drops without the CanDrop placement check.
				if(gostekGrab.IsManipulating()) {
					if(controls.JustPressed(InputCode.Jets)) {
						StartCoroutine(dropEnumerator);
					}
                    // Undo
                    if(Time.time - lastButtonsTime > 0.5f) {
                        ButtonsItem buttonsItem = grabBody.GetComponent<ButtonsItem>();
                        ReelAttachment reelAttachment = buttonsItem ? buttonsItem.GetComponent<ReelAttachment>() : null;

                        if(buttonsItem && reelAttachment) {
                            if((controls.input.aimWorld - grabBody.position).magnitude < 1f && reelAttachment.GetConstructRopes() > 0) {
                                buttonsItem.ShowButton(buttonsItem.GetButtonForCallback("ClickUndo"), gameObject, Vector2.zero);
                            }
                        }
                    }
                } else if(!gostekGrab.overridePlacement && gostekGrab.CanDrop(gostekGrab.cantDropOn) && controls.JustPressed(InputCode.Jets)) {
                    StartCoroutine(dropEnumerator);
                }
            }
		}

        // Use room item
        if(cursorObject == null && halt && !gostekGrab.IsGrabbing()) {
			cursorObject = ConstructUtils.GetObjectFromPosition(controls.input.aimWorld, cursorSearchRadius, "Room Item", false);

			if(cursorObject) {
				RoomItem roomItem = cursorObject.GetComponentInParent<RoomItem>();
				// Unlike grabs, this reach uses bare dashMinDistance with no collider extents.
				inDistance = GetDistanceToCursor() < dashMinDistance;
				canUse = true;
				if(roomItem) {
					RoomBase roomBase = roomItem.GetComponentInParent<RoomBase>();
                    if(dashUse || inDistance || roomBase == RoomBase.controlled) {
                        if(maxDistanceCrossed == false && controls.JustPressed(InputCode.Fire1)) {
							// On completion ClickRoomItem runs; if blocked, OnRoomItemBlocked
							// tints the room red.
							DashUse(roomItem.transform.position, dashSecs, DashType.StopOnObstacles, defaultPreserveMomentum, dashMinDistance, ClickRoomItem(roomBase, roomItem), OnRoomItemBlocked(roomBase));
						}
					}
				}
                Glow(maxDistanceCrossed == false);
            }
		}
        
        if(dashMove && !gostekGrab.IsGrabbing() && CanDash() && controls.JustPressed(InputCode.Jets)) {
            Vector2 end = controls.input.aimWorld;
            // Example: aim 15 units away with dashJumpDistance 10 puts the end point 10 units
            // along the same direction.
            if(distance > dashJumpDistance) {
                Vector2 dir = (end - body.position).normalized;
                end = body.position + dir * dashJumpDistance;
            }
            DashUse(end, dashSecs, DashType.StopOnObstacles, defaultPreserveMomentum, dashMinDistance,  OnDashBlocked(), OnDashBlocked());
            // CanDash already ruled out an active dash, so DashUse starts here and the count stays
            // in step with real dashes.
            airDashes++;
        }

        if(movement.v.grounded || movement.v.climbing) {
            if(dashing == false) {
                airDashes = 0;
            }
        }
    }

    /// <summary>
    /// Reports whether the local player's input is currently aimed at UI or interaction rather than
    /// play: a visible cursor, used controls, a usable target, an open radial menu or a designer
    /// mode other than Play.
    /// </summary>
    public bool IsUI() {
        return controls.IsLocal() && allowUse && (Cursor.visible || controls.used > 0 || canUse || (RadialMenu.instance && RadialMenu.instance.IsVisible()) || (DesignerControl.instance && DesignerControl.instance.control != DesignerControl.ControlStyle.Play));
    }

    /// <summary>
    /// Only a non-server local player locks; the lock stamps the time so FixedUpdate can expire it.
    /// </summary>
    public void Lock() {
        if(Net.IsServer == false && controls && controls.IsLocal()) {
            rpcLocked = true;
            rpcSentTime = Time.time;
        }
    }

    public void Unlock() {
        if(rpcLocked) {
            rpcLocked = false;
        }
    }

    /// <summary>
    /// Runs as the success step of DashGrab, so the grab request is sent only after the dash ends.
    /// </summary>
    IEnumerator GrabBody(Rigidbody2D grabBody, bool manipulate) {
		NetworkRPC.Call(this, "RPC_UseBody", grabBody.GetComponent<NetworkObject>().Id, manipulate, false, false, Vector2.zero, 0f);
        Lock();
        yield return null;
	}

	/// <summary>
	/// Sends the body's current pose so that the receiver can snap the body into place before
	/// dropping it.
	/// </summary>
	IEnumerator DropBody(Rigidbody2D grabBody, Vector2 pos, float rot, bool unreel) {
        NetworkRPC.Call(this, "RPC_UseBody", grabBody.GetComponent<NetworkObject>().Id, false, true, unreel, pos, rot);
        Lock();
        yield return null;
	}

	[PunRPC]
	void RPC_UseBody(ushort bodyId, bool manipulate, bool drop, bool unreel, Vector2 pos, float rot) {
        Net.Log("RPC_UseBody " + bodyId);
		GameObject go = NetworkObject.GetGameObjectFromId(bodyId);
		if(go) {
			Rigidbody2D grabBody = go.GetComponent<Rigidbody2D>();
			if(grabBody) {
				if(drop == false && CanGrab(grabBody)) {
					gostekGrab.Master_Grab(grabBody, manipulate);
				} else if(drop) {
					if(gostekGrab.IsGrabbing() && gostekGrab.GetGrabbedBody(0) == grabBody) {
						grabBody.position = pos;
						grabBody.rotation = rot;
					}
					gostekGrab.Master_Drop(grabBody, unreel);
				}
			}
		} else if(bodyId != 0) {
            Debug.LogWarning("RPC_UseBody: Object not found " + bodyId);
        }
    }

	IEnumerator ClickRoomItem(RoomBase room, RoomItem roomItem) {
        yield return null;
    }

	[PunRPC]
	void RPC_ClickRoomItem(ushort roomId, string roomItemName) {
        Net.Log("RPC_ClickRoomItem " + roomId + " " + roomItemName);
        Unlock();
        GameObject go = NetworkObject.GetGameObjectFromId(roomId);
		if(go) {
            RoomBase room = go.GetComponent<RoomBase>();
            if(room) {
                RoomItem roomItem = room.GetRoomItemByName(roomItemName);
                if(roomItem) {
                    ChangeTool.ClickItem(gameObject, room, roomItem);
                } else {
                    Debug.LogWarning("Room item not found " + roomItemName + " in " + room.name);
                }
            }
        } else {
            Debug.LogWarning("RPC_ClickRoomItem: Object not found " + roomId);
        }
    }

    IEnumerator OnRoomItemBlocked(RoomBase room) {
        if(room && controls.IsLocal()) {
            GlowObject.SetObjectGlow(room.gameObject, cannotUseColor, 0.15f);
        }
        yield return null;
    }


    IEnumerator OnObjectBlocked(GameObject go) {
        if(go && controls.IsLocal()) {
            GlowObject.SetObjectGlow(go, cannotUseColor, 0.15f);
        }
        yield return null;
    }

    /// <summary>
    /// Yields once and does nothing; the free dash passes it as both outcome coroutines.
    /// </summary>
    IEnumerator OnDashBlocked() {
        yield return null;
    }

    /// <summary>
    /// Room items also set the cursor text to their name plus the resource string, colored white or
    /// red by HasResources. The 0.1 s glow is renewed every physics step, so it lasts only while
    /// the item stays hovered.
    /// </summary>
    void Glow(bool can) {
        if(cursorObject && can && controls.IsLocal()) {
            bool enough = true;
            RoomItem roomItem = cursorObject.GetComponent<RoomItem>();
            if(roomItem) {
                enough = roomItem.roomBase.HasResources(roomItem.gameObject.name);
                cursorText = cursorObject.gameObject.name;
                cursorText += roomItem.roomBase.GetResourcesString(cursorText);
                cursorTextColor = enough ? Color.white : Color.red;
            }
            foreach(GlowObject glowObject in cursorObject.gameObject.GetComponentsInChildren<GlowObject>()) {
                glowObject.GlowColor = enough ? Color.white : Color.red;
                glowObject.GlowFor(0.1f);
            }
        }
    }

    /// <summary>
    /// Priority is held body, then grabbable target, then usable target or both hand slots empty;
    /// in any other case the cursor is left unchanged.
    /// </summary>
    void LateUpdate() {
		if(controls.IsLocal() == false || GameCursor.instance == null) {
			return;
		}

		// Update cursor
		if(gostekGrab.IsGrabbing()) {
			GameCursor.instance.ChangeCursor(grabbingCursorId);
		} else if(canGrab) {
			GameCursor.instance.ChangeCursor(canGrabCursorId);
		} else if(canUse || (itemPickup.slots[0].IsEmpty() && itemPickup.slots[1].IsEmpty())) {
			GameCursor.instance.ChangeCursor(canUseCursorId);
		}
	}

	public bool CanUse() {
		return canUse && cursorObject != null;
	}

	float GetDistanceToCursor() {
		return (controls.input.aimWorld - body.position).magnitude;
	}

	/// <summary>
	/// A body is grabbable when no seat uses it and it is either a root object or an attached
	/// construct that nobody else is holding.
	/// </summary>
	bool CanGrab(Rigidbody2D b) {
		ConstructAttachment constructAttachment = b.GetComponent<ConstructAttachment>();
		return b && !gostekGrab.HasSeat(b) && (b.transform.parent == null || (constructAttachment && constructAttachment.IsAttached() && !constructAttachment.IsGrabbed()));
	}

	public bool IsDashing() {
		return dashing;
	}

	public bool CanDash() {
		return dashing == false && airDashes < maxDashes;
	}    

	/// <summary>
	/// IgnoreObstacles skips overlap tests; StopOnObstacles ends at the first blocking collider;
	/// UntilNoObstacles shifts both ends forward by the whole dash vector and halves progress each
	/// time it overlaps.
	/// </summary>
	public enum DashType : byte {
		IgnoreObstacles,
		StopOnObstacles,
		UntilNoObstacles
	}

	bool dashing;
	/// <summary>
	/// Refuses and returns false while a dash is running; otherwise it starts the coroutine and
	/// returns true, and the outcome coroutines run once the dash ends.
	/// </summary>
	public bool DashUse(Vector2 position, float timeToMove, DashType type, float preserveMomentum, float inDistance, IEnumerator success = null, IEnumerator failure = null) {
		if(dashing) {
			return false;
		}

		StartCoroutine(_DashUse(position, timeToMove, type, preserveMomentum, inDistance, success, failure));
		return true;
	}

	[PunRPC]
	void RPC_DashUse(Vector2 position, float timeToMove, DashType type, float preserveMomentum, float inDistance) {
        StartCoroutine(_DashUse(position, timeToMove, type, preserveMomentum, inDistance, null, null));
    }

    IEnumerator _DashUse(Vector2 position, float timeToMove, DashType type, float preserveMomentum, float inDistance, IEnumerator success = null, IEnumerator failure = null) {
        dashing = true;

        Vector2 start = this.transform.position;

        // Shorten dash if object is close
        Vector2 startPos = this.transform.position;
        Vector2 dir = (position - startPos);
        float distance = Maths.Normalize(ref dir);

        CapsuleCollider2D collider2D = this.GetComponent<Collider2D>() as CapsuleCollider2D;
        bool hitObject = false;
        Collider2D hit = null;

        // At or inside the arrival radius nothing moves, and the flag is set and cleared in the
        // same step.
        if(distance > inDistance) {
            timeToMove *= Mathf.Sqrt(distance * dashDistanceScale);

            // Sound
            ModelVariations mv = GetComponentInChildren<ModelVariations>();
            if(mv && mv.activeBody) {
                MeshEmitter[] meshEmitters = GetComponentsInChildren<MeshEmitter>();
                foreach(MeshEmitter emitter in meshEmitters) {
                    if(emitter.mesh == null) {
                        emitter.skin = mv.activeBody.GetComponentInChildren<SkinnedMeshRenderer>();
                    }
                    emitter.StartEmit();
                }
            }

            // The sound clip depends on length: under 2 units, under 5.5, or longer.
            if(distance < 2f) {
                UberAudio.AudioManager.Instance.Play("Dash:Short", this.gameObject, true);
            } else if(distance < 5.5f) {
                UberAudio.AudioManager.Instance.Play("Dash:Quick", this.gameObject, true);
            } else {
                UberAudio.AudioManager.Instance.Play("Dash:Long", this.gameObject, true);
            }

            // Find if starting point is above a block
            int results = Physics2D.RaycastNonAlloc(start, Vector2.down, colResults, collider2D.size.y * 1.1f, dashCollisionLayer);
            float gap = 0f;
            for(int i=0; i<results; ++i) {
                RaycastHit2D r = colResults[i];
                if(r.collider != collider2D && Physics2D.GetIgnoreCollision(collider2D, r.collider) == false) {
                    if(r.collider != null) {
                        gap = (start - r.point).magnitude;
                        break;
                    }
                }
            }
            // Modify end pos so we don't collide with the block
            results = Physics2D.RaycastNonAlloc(position, Vector2.down, colResults, collider2D.size.y * 1.1f, dashCollisionLayer);
            for(int i=0; i<results; ++i) {
                RaycastHit2D r = colResults[i];
                if(r.collider != collider2D && Physics2D.GetIgnoreCollision(collider2D, r.collider) == false) {
                    if(r.collider != null) {
                        position = r.point + Vector2.up * gap;
                        break;
                    }
                }
            }

            // With simulation off the transform is moved by hand; velocity is zeroed first so no
            // motion from before the dash remains afterward.
            body.velocity = Vector2.zero;
            body.angularVelocity = 0f;
            collider2D.enabled = false;
            body.simulated = false;
            movement.v.grounded = false;

            for(float i = 0; i < 1f; ) {
                // Progress can pass 1 on the last frame; Vector3.Lerp clamps it, so the final
                // position is the end point.
                i += Time.deltaTime / timeToMove;

                // Lerp to new position
                Vector2 p = Vector3.Lerp(start, position, i);

                // Find if there is an object that can stop the player
                if(type != DashType.IgnoreObstacles) {

                    // Find if we crossed anything mid-flight
                    int num = Physics2D.OverlapCapsuleNonAlloc(p, collider2D.size * 0.99f, CapsuleDirection2D.Vertical, body.rotation, hitColliders, dashCollisionLayer);

                    for(int j=0; j<num; ++j) {
                        if(hitColliders[j].isTrigger == false && hitColliders[j].gameObject != gameObject && Physics2D.GetIgnoreCollision(collider2D, hitColliders[j]) == false) {
                            hit = hitColliders[j];
                            if(type == DashType.StopOnObstacles) {
                                hitObject = true;
                                break;
                            } else if(type == DashType.UntilNoObstacles) {
                                Vector2 diff = dir * distance;
                                position += diff;
                                start += diff;
                                i /= 2f;
                            }
                        }
                    }

                    if(hitObject) {
                        break;
                    }
                }

                // The aim is pinned to the end point during the dash, and a held body is placed at
                // the end point rather than following the player.
                controls.input.aimWorld = position;
                this.transform.position = p;
                if(gostekGrab.GetGrabbedBody(0)) {
                    gostekGrab.GetGrabbedBody(0).transform.position = position;
                }
                yield return null;
            }

            foreach(MeshEmitter emitter in GetComponentsInChildren<MeshEmitter>()) {
                emitter.EndEmit();
            }

            collider2D.enabled = true;
            body.simulated = true;

            // Momentum is kept only when nothing on the Pressure stick layer overlaps the capsule
            // at the landing spot.
            int num2 = Physics2D.OverlapCapsuleNonAlloc(this.transform.position, collider2D.size, CapsuleDirection2D.Vertical, body.rotation, hitColliders, GetComponent<Pressure>().stickLayer);

            if(hitObject == false && preserveMomentum > 0f && num2 == 0) {
                // Preserve momentum
                body.velocity = dir / Time.fixedDeltaTime * timeToMove * preserveMomentum;
            }

            // Reached destination
            if((((Vector2)this.transform.position) - position).magnitude < inDistance) {
                hitObject = false;
            }
        }

        // Cleared before the outcome starts, so code run by the outcome coroutine sees the dash as
        // finished.
        dashing = false;

        if(hitObject && success != null && (((Vector2)this.transform.position) - position).magnitude < tooFarDistance) {
            StartCoroutine(success);
        } else if(failure != null && success != null) {
            if(hitObject && hit != null && controls.IsLocal()) {
                GlowObject.SetObjectGlow(hit.gameObject, Color.red, 0.5f);
                GlowObject.SetObjectGlow(this.gameObject, Color.red, 0.5f);
            }
            StartCoroutine(hitObject ? failure : success);
        }
    }
    
	[SkipRename]
	public void ClickGrab(GameObject buttonsItem) {
		DashGrab(buttonsItem, false);
	}

	[SkipRename]
	public void ClickManipulate(GameObject buttonsItem) {
		DashGrab(buttonsItem, true);
	}

    [SkipRename]
    public void ClickUndo(GameObject buttonsItem) {
        // Drops the reel body with unreel set, then clears its buttons and stamps the time the
        // manipulate branch uses to delay re-showing them.
        Rigidbody2D bodyUsed = buttonsItem.GetComponent<Rigidbody2D>();

        if(bodyUsed == null) {
            return;
        }

        if(bodyUsed.GetComponent<ReelAttachment>() == null) {
            return;
        }

        StartCoroutine(DropBody(bodyUsed, bodyUsed.position, bodyUsed.rotation, true));
        ButtonsItem bi = bodyUsed.GetComponent<ButtonsItem>();
        if(bi) {
            bi.ClearButtons();
            lastButtonsTime = Time.time;
        }
    }

	void DashGrab(GameObject buttonsItem, bool manipulate) {
		if(gostekGrab.IsGrabbing()) {
			return;
		}

		ButtonsItem buttons = buttonsItem.GetComponent<ButtonsItem>();
		if(buttons) {
			buttons.ClearButtons();
			Rigidbody2D cursorBody = buttonsItem.GetComponentInParent<Rigidbody2D>();
			DashGrab(cursorBody, manipulate);
		}
	}

	/// <summary>
	/// Grab dashes keep no momentum and stop within reach of the body, so GrabBody runs only on
	/// arrival; a blocked dash tints the body red.
	/// </summary>
	public void DashGrab(Rigidbody2D cursorBody, bool manipulate) {
		if(gostekGrab.IsGrabbing()) {
			return;
		}

		float minDistance = (dashMinDistance + cursorBody.GetComponent<Collider2D>().bounds.extents.magnitude);
		DashUse(cursorBody.position, dashSecs, DashType.StopOnObstacles, 0f, minDistance, GrabBody(cursorBody, manipulate), OnObjectBlocked(cursorBody.gameObject));
	}

	/// <summary>
	/// The point near lies l - maxDistance from me toward them, which puts it maxDistance from
	/// them; its canvas distance from them is the arc radius. With l = 14 and maxDistance 10, near
	/// is 4 units out and the radius is the canvas length of 10 units. The diff is then flipped to
	/// point back at the player, and the arc spans 120 degrees.
	/// </summary>
	public static void DrawTooFar(Vector2 myPos, Vector2 theirPos, float maxDistance, Color color, RectTransform rectTrans) {
        Vector2 diff = theirPos - myPos;
        float l = Maths.Normalize(ref diff);

        Vector2 near = Drawing2D.WorldToCanvas((myPos + diff * (l - maxDistance)).AsVector3(), rectTrans);

        theirPos = Drawing2D.WorldToCanvas(theirPos, rectTrans);
        myPos = Drawing2D.WorldToCanvas(myPos, rectTrans);

        // Difference between me and near
        float rad = (theirPos - near).magnitude;

        diff *= -1f;
        Drawing2D.DrawDashedArc(myPos, rad, 64, Maths.Angle(diff) + 30f, 120f, Color.white, 2f, 3f);

    }

    void OnGUI() {
        GameObject hud = HUD.instance ? HUD.instance.gameObject : null;

        // Clearing the viewport keeps a hidden HUD from leaving the previous drawing on screen.
        if(Global.NoHUD || hud == null || controls == null || controls.IsLocal() == false || Cursor.visible) {
            Drawing2D.ClearViewport();
            return;
        }

        if(cursorObject != null) {
			if(maxDistanceCrossed) {
                RectTransform rectTrans = hud.GetComponent<RectTransform>();
				Drawing2D.SetViewport(Drawing2D.GetWorldRect(rectTrans).position, Screen.width, Screen.height, true);
                DrawTooFar(this.transform.position, controls.input.aimWorld, tooFarDistance, Color.red, rectTrans);
            }

            if(string.IsNullOrEmpty(cursorText) == false) {
                // Aim is in screen pixels with the origin at the bottom, while GUI drawing has it
                // at the top, so y is flipped before the text is offset 26 px left and 78 px down.
                Drawing2D.DrawGUIText(cursorText, new Vector2(controls.input.aim.x - 26f, Screen.height - controls.input.aim.y + 78f), 16, cursorTextColor);
            }

            Drawing2D.ClearViewport();
        }
    }
}
