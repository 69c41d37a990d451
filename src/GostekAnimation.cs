/*
 * Drives a character's Animator from its movement, weapon, grenade, melee and other gameplay
 * components, and plays short gesture animations such as idle, injured and cheering ones on their
 * own animator layer. Awake caches sibling components and subscribes to
 * GostekAppearance.OnModelLoaded, which supplies the Animator; until that event arrives Update
 * does nothing. Each frame Update decides visibility and culling, pushes every animator parameter
 * and ends gestures whose time is up, while FixedUpdate tracks idle time and health loss to start
 * or cancel gestures. Global flag-capture and match-end events also start gestures, and OnDestroy
 * removes those listeners.
 */
using UnityEngine;
using Rewired;

[RequireComponent(typeof(Controls))]
[RequireComponent(typeof(GostekMovement))]
[RequireComponent(typeof(GostekWeapon))]
[DisallowMultipleComponent]
public class GostekAnimation : MonoBehaviour
{
    /// <summary>
    /// Turned about its Y axis toward the aim point each frame in UpdateAnimationParameters.
    /// </summary>
    public Transform model;

    [Header("Aiming")]
    public float aimAngleOffset;                        // Offset for g_Prototyp_SkellAnimMik2 from default 0
    public float aimMoveAngleOffset = 15f;              // Offset if gostek is moving
    public float fireAngleOffset = 10f;                 // Offset if gostek is firing
    /// <summary>
    /// Horizontal world distance between the character and its rotated aim point that gives a full
    /// 90 degree turn; e.g. with 8, an aim point 4 units to the left gives rot 0.5 and a yaw of
    /// 225.
    /// </summary>
    public float rotatingSpan = 8f;
    /// <summary>
    /// When set, the yaw is -rot * 90 around 0 instead of 180 + rot * 90.
    /// </summary>
    public bool inverseRotation;
    /// <summary>
    /// Any value not close to zero replaces both the leg speed coefficient and the horizontal
    /// velocity used to pick leg direction.
    /// </summary>
    public float overrideLegsSpeed;

    [Header("Speeds")]
    public float fullVelocity = 20f;
    public float minLegSpeed = 0.75f;                   // Min animation speed
    public float maxLegSpeed = 1.5f;                    // Max animation speed
    public float airLegsSpeedPercent = 0.5f;

    [System.NonSerialized]
    public bool visible = true;

    [System.NonSerialized]
    public int deathAnim;

    [System.NonSerialized]
    public bool ragdoll;

    [Header("Spawn")]
    public GameObject spawnEffectPrefab;

    [Space(10)]
    public Transform groundPoint;

    /// <summary>
    /// Taken from the loaded model in OnModelLoaded and null before that, so Update returns early
    /// until the model exists.
    /// </summary>
    public Animator anim;

    private GostekMovement movement;
    private GostekWeapon gostekWeapon;
    private Controls controls;
    private StandardObject standard;
    private GostekAnimationEvents animEvents;
    private GostekMelee gostekMelee;
    private GostekChange gostekChange;
    private GostekGrenade gostekGrenade;
    private PlayerEmoticon playerEmoticon;
    private GostekGrab gostekGrab;
    private GostekShield gostekShield;
    private GostekPush gostekPush;
    private GostekBow gostekBow;
    private GostekAppearance gostekAppearance;
    private Team team;

    /// <summary>
    /// Negated facing coefficient from the previous frame, used to derive
    /// DirectionRotationVelocity.
    /// </summary>
    private float lastDirectionRotation;
    /// <summary>
    /// Model container's local position at Awake; its x is scaled by the facing coefficient to
    /// shift the model sideways.
    /// </summary>
    private Vector3 initModelOffset;

    /// <summary>
    /// Update stops the current gesture once more than gestureDuration seconds have passed since
    /// gestureTime; gestureInterruptible lets FixedUpdate cancel it early on damage or input.
    /// </summary>
    private float gestureTime;
    private float gestureDuration;
    private bool gesture;
    private bool gestureInterruptible;

    /// <summary>
    /// FixedUpdate seconds spent standing still; not changed while a gesture plays, so it keeps
    /// growing across idle gestures.
    /// </summary>
    private float idleTime;
    /// <summary>
    /// Random threshold between idleAfterSecsMin and idleAfterSecsMax, drawn again after each idle
    /// gesture.
    /// </summary>
    private float idleAfterSecs;
    public float idleAfterSecsMin = 4;
    public float idleAfterSecsMax = 10;
    public string[] idleAnimations;
    public string[] injuredAnimations;
    public string[] happyAnimations;
    public string[] noticeEnemyAnimations;
    public string[] noticeFriendlyAnimations;
    public float defaultGestureSpace = 5f;

    /// <summary>
    /// Time.time stamps spacing out gestures; lastHealth is the health baseline that FixedUpdate
    /// compares against to detect damage.
    /// </summary>
    public float lastIdleAnimTime;
    public float lastHealth;
    public float lastHappyAnimTime;
    public float lastNoticeEnemyAnimTime;
    public float lastNoticeFriendlyAnimTime;

    private void Awake()
    {
        movement = GetComponent<GostekMovement>();
        gostekWeapon = GetComponent<GostekWeapon>();
        controls = GetComponent<Controls>();
        standard = GetComponent<StandardObject>();

        gostekChange = GetComponent<GostekChange>();
        gostekMelee = GetComponent<GostekMelee>();
        gostekGrenade = GetComponent<GostekGrenade>();
        playerEmoticon = GetComponentInChildren<PlayerEmoticon>();
        gostekGrab = GetComponent<GostekGrab>();
        gostekShield = GetComponent<GostekShield>();
        gostekPush = GetComponent<GostekPush>();
        gostekBow = GetComponent<GostekBow>();
        team = GetComponent<Team>();
        gostekAppearance = GetComponentInChildren<GostekAppearance>();
        // Subscribed in Awake so the listener is in place before GostekAppearance.Start sets up
        // the model and raises the event.
        gostekAppearance.OnModelLoaded.AddListener(OnModelLoaded);

        initModelOffset = gostekAppearance.modelContainer.transform.localPosition;

        // Dedicated servers don't subscribe, so they never create the spawn effect or play the
        // spawn sound.
        if (!Net.IsDedicated)
            controls.Assigned.AddListener(OnPlayerAssigned);

        idleAfterSecs = Maths.RandomRange(idleAfterSecsMin, idleAfterSecsMax);
        gestureTime = -100;

        EventAggregator.AddListener(EventAggregator.Events.GlobalFlagCapturedEvent, OnFlagCaptured);
        EventAggregator.AddListener(EventAggregator.Events.MatchEnd, OnMatchEnded);
    }

    private void Start()
    {
        // Baseline taken from the spawned health; it changes again only when an injured gesture
        // plays, so after any smaller loss FixedUpdate keeps seeing damaged as true.
        lastHealth = standard.Health;
    }

    void OnDestroy()
    {
        EventAggregator.RemoveListener(EventAggregator.Events.GlobalFlagCapturedEvent, OnFlagCaptured);
        EventAggregator.RemoveListener(EventAggregator.Events.MatchEnd, OnMatchEnded);
    }

    private void OnModelLoaded(GameObject m)
    {
        anim = m.GetComponent<Animator>();
        animEvents = m.GetComponent<GostekAnimationEvents>();
    }

    /// <summary>
    /// Spawns the effect at the character, tints its light and every particle system with the
    /// player's jets colour, destroys it after 5 seconds and plays the spawn sound.
    /// </summary>
    private void OnPlayerAssigned(Player player)
    {
        GameObject effectInstance = (GameObject)Instantiate(spawnEffectPrefab, transform.position, Quaternion.identity);
        Light effectLight = effectInstance.GetComponentInChildren<Light>();
        if (effectLight)
            effectLight.color = player.GetColor("jets");
        ParticleSystem[] ps = effectInstance.GetComponentsInChildren<ParticleSystem>();
        foreach (ParticleSystem p in ps)
        {
            // MainModule is a struct view onto the particle system, so writing through this copy
            // still changes the system.
            ParticleSystem.MainModule main = p.main;
            main.startColor = player.GetColor("jets");
        }
        Destroy(effectInstance, 5f);

        UberAudio.AudioManager.Instance.Play("Gostek:Spawn", gameObject, true);
    }

    void Update()
    {
        // Viewport coordinates: x and y within 0..1 are on screen and z below 0 is behind the
        // camera. The game camera is used when enabled, otherwise Camera.main.
        Vector3 screenPoint = GameCamera.IsEnabled() ? GameCamera.instance.cam.WorldToViewportPoint(transform.position) : Camera.main.WorldToViewportPoint(transform.position);
        visible = !Net.IsDedicated && screenPoint.z >= 0 && screenPoint.x >= 0 && screenPoint.x <= 1 && screenPoint.y >= 0 && screenPoint.y <= 1;
        if (standard.GetTimeSinceCreated() < 0.15f) // Always update after spawn
            visible = true;

        if (anim != null)
            anim.cullingMode = visible ? AnimatorCullingMode.AlwaysAnimate : AnimatorCullingMode.CullCompletely;
        // Nothing to drive until the model has loaded and its Animator is active and enabled.
        if (anim == null || !anim.gameObject.activeInHierarchy || !anim.enabled)
            return;

        UpdateAnimationParameters();

        // Timed gestures end here whether interruptible or not; dead characters keep theirs, and
        // StopGesture refuses when dead anyway.
        if (!standard.Dead && gesture && (Time.time - gestureTime > gestureDuration))
            StopGesture();
    }

    void FixedUpdate()
    {
        // Dead characters neither count idle time nor start or cancel gestures.
        if (standard.Dead)
            return;

        bool damaged = standard.Health < lastHealth;
        // Only interruptible gestures are cancelled, by damage, firing, item use, reloading, stun,
        // superman mode or crouching.
        if (IsGestureAnimation())
            if (gestureInterruptible)
                if (damaged || controls.IsPressed(InputCode.Fire1) || controls.IsPressed(InputCode.Item) || gostekWeapon.IsReloading() || movement.IsStunned() || movement.v.superman || movement.v.crouch)
                    StopGesture();

        if (!IsGestureAnimation())
        {
            if (!damaged && !movement.v.move && !movement.v.jump && !movement.v.crouch && !movement.v.superman &&
                !controls.IsPressed(InputCode.Fire1) && !controls.IsPressed(InputCode.Jets))
                idleTime += Time.fixedDeltaTime; // Gostek standing still
            else
                idleTime = 0; // Gostek moved

            // An idle gesture plays after the random threshold, or after 1.5 s still when the last
            // idle gesture was over 15 s ago; e.g. with idleAfterSecs 7 and the last one 20 s ago,
            // one plays after 1.5 s.
            if ((idleTime > idleAfterSecs || (idleTime > 1.5f && Time.time - lastIdleAnimTime > 15)))
            {
                if (!IsGestureAnimation())
                {
                    // Because idleTime carries over between idle gestures, a long stillness
                    // eventually passes 15 s and switches to the 5 second Smoking gesture.
                    if (idleTime > 15)
                        PlayGesture("Smoking", true, 5);
                    else
                        PlayGesture(idleAnimations[Maths.Random(idleAnimations.Length)], true, 1.1f);
                    idleAfterSecs = Maths.RandomRange(idleAfterSecsMin, idleAfterSecsMax);
                    lastIdleAnimTime = Time.time;
                }
            }
            // A loss above 0.25 while grounded plays an injured gesture and resets the baseline;
            // an airborne loss keeps the old baseline, so the gesture plays on landing.
            if (damaged && lastHealth - standard.Health > 0.25f && movement.v.grounded)
            {
                PlayGesture(injuredAnimations[Maths.Random(injuredAnimations.Length)], true, 1.0f);
                lastHealth = standard.Health;
            }
            // Runs only while standard.createTime is below 3 and at most once every 40 s, when
            // moving without firing or damage.
            if (!damaged && movement.v.move && !controls.IsPressed(InputCode.Fire1) && standard.createTime < 3 && Time.time - lastNoticeFriendlyAnimTime > 40)
            {
                PlayGesture(noticeFriendlyAnimations[Maths.Random(noticeFriendlyAnimations.Length)], true, 1.0f);
                lastNoticeFriendlyAnimTime = Time.time;
            }
        }
    }

    /// <summary>
    /// Writes every animator parameter from current gameplay state and eases the model toward the
    /// aim direction; Update calls it only once anim is usable.
    /// </summary>
    private void UpdateAnimationParameters()
    {
        anim.SetBool("Grounded", movement.v.grounded);
        anim.SetBool("RotoMovement", movement.v.rotoMovement);
        anim.SetFloat("DistanceToGround", movement.v.distanceToGround);

        // Velocity raw (can be negative)
        float vel = movement.v.surfaceVelocity;
        // Velocity - 1 if greater than 1
        float velocityAbsMin1 = Mathf.Min(1f, Mathf.Abs(vel) / fullVelocity); // 0 - 1

        // During a wall run leg speed follows vertical speed with a 0.33 floor and direction
        // follows horizontal input; e.g. vertical speed 10 with fullVelocity 20 gives 0.83.
        if (movement.v.wallRun)
        {
            velocityAbsMin1 = Mathf.Min(1f, 0.33f + Mathf.Abs(movement.v.velocity.y) / fullVelocity); // 0 - 1
            vel = controls.input.h * velocityAbsMin1;
        }
        if (!Extensions.AlmostEquals(overrideLegsSpeed, 0f, 0.001f))
        {
            vel = controls.input.h * overrideLegsSpeed;
            velocityAbsMin1 = overrideLegsSpeed;
        }

        // velocityCoefH is +1 when moving the way the weapon aims and -1 otherwise, including when
        // vel is 0, so legs play backwards while retreating.
        Vector3 aimVector = gostekWeapon.GetAimVector();
        // Sign for animation's speed
        float velocityCoefH = ((vel > 0 && aimVector.x > 0) || (vel < 0 && aimVector.x < 0)) ? 1 : -1;
        // LegsSpeed runs from minLegSpeed at rest up to maxLegSpeed; e.g. coefficient 0.5 gives
        // 1.25, while coefficient 1 gives 1.75, clamped to 1.5.
        anim.SetFloat("LegsSpeed", Mathf.Min(minLegSpeed + velocityAbsMin1, maxLegSpeed));
        anim.SetFloat("VelocityCoefH", velocityCoefH * velocityAbsMin1);
        anim.SetFloat("VelocityH", movement.v.velocity.x); // Real horizontal velocity
        anim.SetFloat("VelocityV", movement.v.velocity.y); // Real vertical velocity

        // Overwritten below with a sign taken from vel alone when the model is not turned fully
        // sideways.
        anim.SetFloat("VelocitySignedCoefH", velocityCoefH * velocityAbsMin1);
        anim.SetFloat("AngularVelocity", movement.v.angularVelocity);

        // Aiming direction in 3D
        float rot = Mathf.Clamp((transform.position.x - gostekWeapon.GetRotatedAimWorld().x) / rotatingSpan, -1, 1);
        // rot lies in -1..1, so the target yaw spans 90..270, or 90..-90 when inverted.
        Vector3 newRotation = model.localRotation.eulerAngles;
        // The derived directionRotation is 0 at yaw 180, -1 at 90 and 1 at 270; e.g. rot 0.5 gives
        // yaw 225 and a coefficient of 0.5.
        newRotation = new Vector3(newRotation.x, inverseRotation ? -rot * 90f : 180f + rot * 90f, newRotation.z);

        // Direction rotation coef
        float directionRotation = (Mathf.Abs(newRotation.y) - 180f) / 90f;

        // Offset lower gun in animation
        if (!Extensions.AlmostEquals(initModelOffset.x, 0f, 0.001f))
        {
            // Shifts the model container sideways by the facing coefficient times its initial x
            // offset, centring it while rolling; skipped when that offset is zero.
            Vector3 modelLocalPosition = gostekAppearance.modelContainer.transform.localPosition;
            modelLocalPosition.x = directionRotation * (movement.v.rolling ? 0f : initModelOffset.x);
            gostekAppearance.modelContainer.transform.localPosition = modelLocalPosition;
        }

        // Change of the negated coefficient since the previous frame.
        anim.SetFloat("DirectionRotationVelocity", -directionRotation - lastDirectionRotation);
        lastDirectionRotation = -directionRotation;
        // From here 1 means yaw 180 and 0 means a full side turn.
        directionRotation = 1f - Mathf.Abs(directionRotation);
        anim.SetFloat("DirectionRotation", directionRotation);

        // Above 0.2 the model still faces partly forward, so the signed coefficient follows the
        // movement direction instead of the aim.
        if (directionRotation > 0.2f)
            anim.SetFloat("VelocitySignedCoefH", Mathf.Sign(vel) * velocityAbsMin1);

        // Aiming animation
        float targetAimAngle = gostekWeapon.GetNormalizedWorldAimAngle(); // 0 if player is focused right, 360 if left, 180 if up (normalized)
        bool animateToUp = false;
        // In superman mode an aim opposite to the facing direction mirrors the angle around 180:
        // 170 becomes 190 and is kept, while 30 becomes 330, which exceeds 205, so the raw 30 is
        // restored and the model may turn.
        if (movement.v.superman)
        {
            if ((gostekWeapon.GetAimPoint().x > transform.position.x && controls.direction < 0) ||
                (gostekWeapon.GetAimPoint().x < transform.position.x && controls.direction > 0))
            {
                targetAimAngle = 180 + (180 - targetAimAngle);
                if (targetAimAngle > 205)
                {
                    animateToUp = true;
                    targetAimAngle = gostekWeapon.GetNormalizedWorldAimAngle(); // Back to value
                }
            }
            else if (gostekWeapon.GetAimPoint().y < transform.position.y && targetAimAngle <= 160)
                animateToUp = true;     // Diving
        }

        // True if in normal mode or (super mode and backward weapon action [manipulating with squad leader])
        if (movement.v.animateDirection && (!movement.v.superman || animateToUp))
        {
            // Rotate model to rigth direction
            Quaternion targetRot = model.localRotation;
            targetRot.eulerAngles = newRotation;
            // Eases 20% of the way per frame, scaled by time scale, so the model stops turning
            // while the game is paused.
            model.localRotation = Quaternion.Lerp(model.localRotation, targetRot, Time.timeScale * 0.2f);
        }

        // Ramps from 0 at the moment of the weapon's fireTime to 1 a second later; 0 with no
        // weapon.
        anim.SetFloat("Firing", gostekWeapon.weapon ? Mathf.Min(1, Time.time - gostekWeapon.weapon.fireTime) : 0);

        // The angle only updates when the aim vector is longer than about 1.41 units, so aim
        // points very close to the character keep the last angle.
        if (gostekWeapon.GetAimVector().sqrMagnitude > 2.0f)
        {
            // Adds aimMoveAngleOffset while moving and fireAngleOffset while firing, then eases
            // AimAngle halfway toward the target each frame.
            float angleFromForward = !movement.v.move ? 0 : aimMoveAngleOffset;
            if (controls.IsPressed(InputCode.Fire1))
                angleFromForward += fireAngleOffset;

            float aimAngle = anim.GetFloat("AimAngle");
            aimAngle = Mathf.Lerp(aimAngle, targetAimAngle + aimAngleOffset + angleFromForward, Time.timeScale * 0.5f);
            anim.SetFloat("AimAngle", aimAngle);
        }

        anim.SetFloat("BreathSpeed", 0.5f);
        anim.SetBool("Dead", standard.Dead);
        anim.SetBool("Ragdoll", ragdoll);
        anim.SetInteger("DeathAnim", deathAnim);
        anim.SetBool("Reloading", gostekWeapon.weapon && gostekWeapon.weapon.IsReloading());
        // Scales the clip so one playback lasts reloadSecs; e.g. 2 s gives 0.5.
        if (gostekWeapon.weapon)
            anim.SetFloat("ReloadSpeed", 1f / (float)gostekWeapon.weapon.reloadSecs);
        // -1 means no weapon change is in progress.
        anim.SetInteger("ChangeType", gostekChange.IsChanging() ? (int)gostekChange.change.type : -1);
        anim.SetBool("Jump", movement.v.jump);
        anim.SetFloat("JumpTime", Time.time - movement.v.jumpTime);
        anim.SetBool("Jet", movement.v.jet);
        anim.SetBool("Move", movement.v.move);
        anim.SetBool("Climbing", movement.v.climbing);
        anim.SetBool("FireKey", controls.IsPressed(InputCode.Fire1));
        anim.SetBool("JumpKey", movement.jumpAllowed && controls.IsPressed(InputCode.Jump));
        anim.SetBool("MoveKey", controls.IsPressed(InputCode.Move));
        anim.SetBool("JetsKey", movement.jetsAllowed && movement.JetsPressed() && movement.CanJet());
        anim.SetBool("WallJumped", movement.v.wallJumped);
        anim.SetBool("WallClimbJumped", movement.v.wallClimbJumped);
        anim.SetBool("Crouch", movement.v.crouch); 
        anim.SetBool("Rolling", movement.v.rolling);
        anim.SetFloat("CrouchFloat", (movement.v.crouch || movement.v.rolling) ? 1 : 0);
        if (gostekWeapon.weapon)
        {
            anim.SetFloat("RiflePistol", gostekWeapon.weapon.rifleCoef);
            anim.SetFloat("Recoil", gostekWeapon.weapon.recoilCoef);
            anim.SetInteger("WeaponAction", (int)gostekWeapon.weapon.action);
            anim.SetBool("BowAnimation", gostekWeapon.weapon.bowAnimation);
            anim.SetInteger("BowType", (int) gostekWeapon.weapon.bowType);
        }
        else
        {
            anim.SetFloat("RiflePistol", 0);
            anim.SetFloat("Recoil", 0);
            anim.SetInteger("WeaponAction", -1);
            anim.SetBool("BowAnimation", false);
            anim.SetInteger("BowType", -1);
        }
            
        anim.SetBool("Superman", movement.v.superman);
        anim.SetFloat("SupermanTime", Time.time - movement.v.supermanTime);
        // IsAimAnimation reads Rest and Melee back from the Animator, and both are written after
        // this line, so it sees their values from the previous call.
        anim.SetBool("Aiming", IsAimAnimation());
        anim.SetBool("Melee", gostekWeapon.weapon == null);
        anim.SetInteger("MeleeType", (int) gostekMelee.melee.type);
        anim.SetBool("MeleeHit", gostekMelee.melee.hitting);
        anim.SetBool("Rest", playerEmoticon.IsShowing() && playerEmoticon.IsCurrentReservered());
        anim.SetInteger("Grenade", (int)gostekGrenade.step);
        // Same inverse-duration scaling as ReloadSpeed, for the throw and take phases.
        anim.SetFloat("GrenadeThrowSpeed", 1f / (float)gostekGrenade.throwGrenadeSecs);
        anim.SetFloat("GrenadeTakeSpeed", 1f / (float)gostekGrenade.takeGrenadeSecs);
        anim.SetBool("AimAnimation", anim.GetCurrentAnimatorStateInfo(1).IsName("Aim")); // Used by GrenadeThrowStart/FittingStart
        anim.SetInteger("Gesture", gesture ? 1 : 0);
        anim.SetBool("Grabbing", gostekGrab && gostekGrab.IsGrabbing());
        anim.SetBool("Manipulating", gostekGrab && Mathf.Abs(gostekGrab.GetManipulatingSpeed()) > 10f);
        // Divided by -150, so a speed of 150 maps to -1; Manipulating turns on only above an
        // absolute speed of 10.
        anim.SetFloat("ManipulatingSpeed", gostekGrab ? gostekGrab.GetManipulatingSpeed() / -150f : 0f);
        anim.SetBool("Shielding", gostekShield && gostekShield.IsShielding());
        anim.SetBool("Pushing", gostekPush && gostekPush.IsPushing());
        anim.SetFloat("BowStrength", gostekBow && controls.IsPressed(InputCode.Fire1) ? gostekBow.GetBowStrength() : 0f);
        anim.SetBool("Stunned", movement.v.stunned);
        anim.SetInteger("StunStyle", (int)movement.v.stunStyle);
        anim.SetBool("Tipped", movement.IsTippedOver());
        anim.SetBool("WallRun", movement.v.wallRun);
    }

    /// <summary>
    /// Switches the child Ragdoll3D on or off and does nothing without one. Enabling drops the held
    /// item through ItemPickup; disabling moves the movement body to the StandardObject centre.
    /// </summary>
    public void RagdollToggle()
    {
        Ragdoll3D ragdoll = gameObject.GetComponentInChildren<Ragdoll3D>();
        if (!ragdoll)
            return;
        if (!ragdoll.ragdollize)
        {
            ragdoll.Enable();
            GetComponent<ItemPickup>().Master_Drop(false);
            this.ragdoll = true;
        }
        else
        {
            ragdoll.Disable();
            movement.body.position = standard.Center;
            this.ragdoll = false;
        }
    }

    /// <summary>
    /// True unless rolling, death, a grenade step, a rest emote, melee, a weapon change, stun or a
    /// gesture overrides the aim pose. Reads Animator parameters, so anim must be set.
    /// </summary>
    public bool IsAimAnimation()
    {
        return !movement.v.rolling && !standard.Dead && gostekGrenade.step == GostekGrenade.Step.Nothing && !anim.GetBool("Rest") &&
            !anim.GetBool("Melee") && anim.GetInteger("ChangeType") < 0 && !movement.v.stunned && !IsGestureAnimation();
    }

    /// <summary>
    /// Cross-fades to gestureAnim over 0.4 s on animator layer 3 and records its timing, replacing
    /// any current gesture; ignored without a model, when dead or when stunned.
    /// </summary>
    public void PlayGesture(string gestureAnim, bool interruptible, float secs = 2)
    {
        if (anim == null || standard.Dead)
            return;

        if (movement.v.stunned)
            return;

        anim.CrossFadeInFixedTime(gestureAnim, 0.4f, 3);
        gestureTime = Time.time;
        gestureDuration = secs;
        gestureInterruptible = interruptible;
        gesture = true;
    }

    private void StopGesture()
    {
        if (anim == null || standard.Dead)
            return;

        // Fades layer 3 back to its None state over 0.1 s.
        anim.CrossFadeInFixedTime("None", 0.1f, 3);
        gesture = false;
    }

    public bool IsGestureAnimation()
    {
        return gesture;
    }

    public bool IsMeleeAnimation()
    {
        // Checks only the current state of base layer 0.
        return anim.GetCurrentAnimatorStateInfo(0).IsName("Gostek_Torso_Punch");
    }

    public void Trigger(string trigger)
    {
        anim.SetTrigger(trigger);
    }

    private void OnFlagCaptured(IGameEvent ev)
    {
        // Unity's overloaded == is true for a destroyed component, so a global event arriving
        // after destruction is ignored.
        if (this == null)
            return;

        // Members of the capturing team cheer with a happy gesture; everyone else plays a
        // notice-enemy gesture.
        if (ev.Sender.GetComponent<Team>().Number == team.Number) // Friendly cheers
            PlayGesture(happyAnimations[Maths.Random(happyAnimations.Length)], true, 0.75f);
        else
            PlayGesture(noticeEnemyAnimations[Maths.Random(noticeEnemyAnimations.Length)], true, 0.7f);
    }

    private void OnMatchEnded(IGameEvent ev)
    {
        if (this == null)
            return;

        Match match = FindObjectOfType<Match>();
        // Only the winning team gestures, non-interruptibly so input cannot cancel it, for 2.5 s.
        if (match && team.Number == match.winnerTeam) // winners
            PlayGesture(happyAnimations[Maths.Random(happyAnimations.Length)], false, 2.5f);
    }
}
