/*
 * Turns trigger input into pooled projectiles and mirrors each shot over the network, while
 * tracking ammo, fire cooldown, spin-up and reloads. Fire runs while the trigger is held and first
 * handles spin-up for weapons with a startup time. It then checks CanFire and, on the
 * local-authority side, NetFire works out the spawn point, stores the shot in the net_* fields and
 * spawns bullets through FireBullet. SendPump serialises those fields; ReceivePump on other peers
 * replays FireBullet, and on the server re-arms net_fire so the shot is relayed. FixedUpdate
 * advances the reload and cooldown timers. Reload and Reloaded refill either a whole magazine or,
 * for pump weapons, one shell per cycle.
 */
using CodeStage.AntiCheat.ObscuredTypes;
using System;
using UnityEngine;
using UnityEngine.Events;
using UberAudio;
using ZionBandwidthOptimizer.BitPacking;
using ZionBandwidthOptimizer.Compression;
using Newtonsoft.Json;

[DisallowMultipleComponent]
public class Weapon : PumpObject
{

    /// <summary>
    /// Spawned from the pool once per pellet in FireBullet; if it is null, the shot still costs
    /// ammo and plays its effects but launches nothing.
    /// </summary>
    public GameObject bulletPrefab;

    [Header("Points of interest")]
    [HideInInspector]
    public Transform muzzle;
    [HideInInspector]
    public Transform handle;
    public Transform flash;
    public Transform flashLight;
    [HideInInspector]
    public float weaponLength;

    [Header("Firing specs")]
    [JsonProperty("MuzzleVelocity")]
    public ObscuredFloat muzzleVelocity = 10;
    [JsonProperty("FireIntervalSecs")]
    public ObscuredFloat fireIntervalSecs = 0.3f;
    [JsonProperty("BulletDamage")]
    public ObscuredFloat bulletDamage = 0.1f;
    [JsonProperty("BulletForce")]
    public ObscuredFloat bulletForce = 50;
    [JsonProperty("BulletForceUpwardsPercent")]
    public ObscuredFloat bulletForceUpwardsPercent = 0;
    [JsonProperty("BulletForceOnlyDead")]
    public ObscuredBool bulletForceOnlyDead = true;
    [JsonProperty("BulletKnockOut")]
    public ObscuredFloat bulletKnockOut = 0.75f;
    [JsonProperty("BulletKickBack")]
    public ObscuredFloat bulletKickBack = 10;
    [JsonProperty("MassAdd")]
    public ObscuredFloat massAdd = 0;
    [JsonProperty("CamShake")]
    public ObscuredFloat camShake = 0.3f;
    [JsonProperty("AutoFire")]
    public ActionType action;
    [JsonProperty("StartupSecs")]
    public ObscuredFloat startUpSecs = 0;
    [JsonProperty("BulletTimeOutSecs")]
    public float bulletTimeOutSecs = 1;
    [JsonProperty("BulletGravity")]
    public float bulletGravity = 1;
    [JsonProperty("BulletDamp")]
    public float bulletDamp = 1;
    [JsonProperty("BulletMass")]
    public float bulletMass = 1;
    [JsonProperty("BulletDropAfterScreenPercent")]
    public float bulletDropAfterScreenPercent = 1;
    [JsonProperty("BulletDropGravityScalePercent")]
    public float bulletDropGravityScalePercent = 1.1f;
    [JsonProperty("BulletDropDamp")]
    public float bulletDropDampPercent = 0.99f;
    [JsonProperty("BulletDamageDropPercent")]
    public float bulletDamageDropPercent = 0.5f;
    [JsonProperty("BulletRicochetCoef")]
    public float bulletRicochetCoef = -0.2f;
    [JsonProperty("BulletTrailTime")]
    public float bulletTrailTime = 1;
    [JsonProperty("BulletTrailWidth")]
    public float trailTrailWidth = 1;
    [JsonProperty("SprayPercent")]
    public ObscuredFloat sprayPercent = 0;
    [JsonProperty("FlashSecs")]
    public float flashSecs = 0.1f;
    [JsonProperty("BulletsInShot")]
    public ObscuredInt bulletsInShot = 1;
    [JsonProperty("InheritedVelocityMuliplier")]
    public ObscuredFloat inheritedVelocityMuliplier = 0.5f;
    public Gradient bulletGradient;
    [JsonProperty("BowType")]
    public BowType bowType;
    [JsonProperty("BowFullSecs")]
    public ObscuredFloat bowFullSecs = 0;
    [JsonProperty("BowMinStrength")]
    public ObscuredFloat bowMinStrength = 0;
    [JsonProperty("BowAnimation")]
    public bool bowAnimation = false;
    public string bowDrawSound = "Bow:Draw";
    /// <summary>
    /// Played once, when the cooldown counter passes fireIntervalSecs.
    /// </summary>
    public string fireReadySound = "";

    [Header("Clip specs")]
    [JsonProperty("ClipCount")]
    public ObscuredInt clipCount = 30;
    /// <summary>
    /// Lifetime of a dropped clip before it is destroyed.
    /// </summary>
    private readonly float clipTimeoutSecs = 8;
    [JsonProperty("StartLoaded")]
    public bool startLoaded = true;
    [HideInInspector]
    public ObscuredInt ammo = 0;
    [HideInInspector]
    public float reloadTime;
    [JsonProperty("ReloadSecs")]
    public ObscuredFloat reloadSecs = 3;
    public Transform clip;

    [Header("Animation")]
    [Range(0, 1)]
    public float rifleCoef;
    [Range(0, 1)]
    public float recoilCoef;

    [HideInInspector]
    public ObscuredFloat fireTime;
    [HideInInspector]
    public ObscuredFloat triggerTime;
    private float lastFireTime;
    /// <summary>
    /// Lets a pump weapon rack only after it has actually fired during the current trigger pull.
    /// </summary>
    private bool firedBeforeTriggerReleased = false;
    /// <summary>
    /// Keeps a pump reload loading shell after shell until the clip is full or firing interrupts
    /// it.
    /// </summary>
    private bool shotgunReloading = false;
    /// <summary>
    /// True only while the weapon sits in a hand slot; reload time advances only then.
    /// </summary>
    private bool used;
    private float startupTime = 0;
    private AudioEmitter spinningSound;
    private AudioEmitter startupSound;
    private AudioEmitter endSound;

    /// <summary>
    /// Non-automatic weapons need this true to fire, so each shot needs a fresh pull.
    /// </summary>
    private bool triggerReleased = true;

    [Space(10)]
    public LayerMask muzzleCollisionLayer;

    public ParticleSystem shells;

    [Space(10)]
    [HideInInspector]
    public WeaponEvent fireEvent;
    [HideInInspector]
    public WeaponEvent reloadedEvent;
    [HideInInspector]
    public WeaponEvent beforeDropClipEvent;
    [HideInInspector]
    public WeaponEvent afterDropClipEvent;
    [HideInInspector]
    public StandardBulletEvent bulletEvent;

    /// <summary>
    /// Guards that play the clip-out and clip-in sounds once per reload; Reload clears both.
    /// </summary>
    private bool clipOutStarted, clipInStarted;

    /// <summary>
    /// When set, IsReady fails regardless of ammo or cooldown.
    /// </summary>
    [HideInInspector]
    public bool locked;

    [HideInInspector]
    public Collider2D col;

    [HideInInspector]
    public Rigidbody2D body;

    Animator animator;

    public string soundPrefix;

    private FloodDetector fireFloodCount = new FloodDetector();
    /// <summary>
    /// Pending outgoing shot; SendPump consumes it and clears it.
    /// </summary>
    bool net_fire = false;
    Vector2 net_origin;
    float net_velocity;
    float net_angle;
    Vector2 net_addVelocity;
    Vector2 net_aim;
    /// <summary>
    /// Nonzero random id for the shot; each pellet registers as bulletId + i.
    /// </summary>
    int net_bulletid;
    /// <summary>
    /// Aim offset received from the network, relative to the weapon's position.
    /// </summary>
    Vector2 targetAimDelta;

    /// <summary>
    /// Automatic refires while the trigger is held; SemiAutomatic needs a new pull; Pump also
    /// reloads shell by shell and racks on release; Bow fires on release.
    /// </summary>
    public enum ActionType
    {
        Automatic,
        SemiAutomatic,
        Pump,
        Bow
    };

    public enum BowType
    {
        Normal,
        Timeout,
        Accuracy
    }

    /// <summary>
    /// Caches components, registers the spawn-state serialisers and hooks item attach and detach.
    /// It also disables the clip's physics so it rides on the weapon until dropped, scales and
    /// hides the muzzle flash, and measures the weapon length. Children named "Muzzle" and "Handle"
    /// must exist, or the length calculation throws.
    /// </summary>
    protected override void Awake()
    {
        base.Awake();

        col = GetComponent<Collider2D>();
        standard = GetComponent<StandardObject>();
        body = GetComponent<Rigidbody2D>();
        animator = GetComponent<Animator>();
        // New peers receive the ammo count through WriteCreateData and ReadCreateData.
        NetworkObject.AssignEvents(this, WriteCreateData, ReadCreateData);

        item = GetComponent<Item>();
        if (item)
        {
            item.Attached.AddListener(OnAttached);
            item.Detached.AddListener(OnDetached);
        }

        if (clip)
        {
            clip.GetComponent<Rigidbody2D>().simulated = false;
            clip.GetComponent<Collider2D>().enabled = false;
        }

        if (flashLight)
        {
            Light light = flashLight.GetComponent<Light>();
            light.intensity *= (float)GameplaySettings.instance.weaponLightIntensityScale;
            light.range *= (float)GameplaySettings.instance.weaponLightRangeScale;

            // Hidden until FireBullet shows it; FixedUpdate hides it again after flashSecs.
            flashLight.gameObject.SetActive(false);
        }

        if (flash)
        {
            flash.gameObject.SetActive(false);
        }

        muzzle = transform.Find("Muzzle");
        handle = transform.Find("Handle");
        weaponLength = (muzzle.transform.position - handle.transform.position).magnitude;
    }

    protected override void Start()
    {
        base.Start();

        int startAmmo = clipCount;
        // Fills the clip at spawn only when startLoaded is set.
        ammo = (ObscuredInt)(startLoaded ? startAmmo : 0);

        if (string.IsNullOrEmpty(soundPrefix))
        {
            // Sound keys are built as prefix plus a suffix such as ":Fire", defaulting to the
            // prefab name.
            soundPrefix = standard.prefabName;
        }
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();
    }

    public void WriteCreateData(BitPacker cd)
    {
        // While reloading, the full clip count is sent, since the reload will refill it; the value
        // is packed as an unsigned short, so it must fit in 0 to 65535.
        PumpExtensions.WriteUShort(cd, (ushort)(IsReloading() ? clipCount.GetDecrypted() : ammo.GetDecrypted()));
    }

    public void ReadCreateData(BitPacker cd)
    {
        ammo = PumpExtensions.ReadUShort(cd);
    }

    public bool IsReady()
    {
        return fireTime >= fireIntervalSecs && ammo > 0 && !locked && !IsReloading();
    }

    /// <summary>
    /// Only Automatic may fire with the trigger still held from the previous call.
    /// </summary>
    public bool CanFire()
    {
        return (triggerReleased || action == ActionType.Automatic) && IsReady();
    }

    /// <summary>
    /// Each call adds one fixed step to the spin-up time, so it is meant to run once per physics
    /// step while the trigger is held.
    /// </summary>
    public void Fire(Vector2 origin, float velocity, float angle, Vector2 addVelocity, Vector2 aim)
    {
        // A pump weapon with at least one shell loaded can interrupt its shell-by-shell reload by
        // firing.
        if (IsReloading() && (action == ActionType.Pump) && (ammo > 0))
        {
            CancelReload();
        }

        if (!IsReloading())
        {
            if (startUpSecs > 0)
            {
                // With startUpSecs 0.5 and a fixed step of 0.02, about 25 calls return here before
                // the first shot.
                if (startupTime < startUpSecs)
                {
                    // On the first spin-up call, any lingering wind-down sound is cut and the
                    // startup sound begins.
                    if (startupTime <= 0)
                    {
                        if (endSound)
                        {
                            endSound.Stop();
                            
                        }
                        startupSound = AudioManager.Instance.Play(soundPrefix + ":Startup", gameObject);
                
                    }
                    startupTime += Time.fixedDeltaTime;

                    return;
                } else if (spinningSound == null || spinningSound.Source == null)
                {
                    // Once spun up, the looping sound is restarted whenever it has been cleared or
                    // has lost its audio source.
                    spinningSound = AudioManager.Instance.Play(soundPrefix + ":Spinning", gameObject);
                }
            }
        }

        if (CanFire())
        {
            //only owner has authority of who hit
            if (controls && controls.IsLocalAuthority() && action != ActionType.Bow)
            {
                NetFire(origin, velocity, angle, addVelocity, aim);

                // Restarts the cooldown, which FixedUpdate counts back up.
                fireTime = 0;
                lastFireTime = Time.time;
            }

            triggerTime = 0;
        }
        else
        {
            // The empty click plays only on a fresh pull when CanFire fails for any reason, not on
            // every step the trigger stays held.
            if (triggerReleased)
            {
                AudioManager.Instance.Play(soundPrefix + ":EmptyPull", gameObject);
            }
        }

        // Marks the trigger as held, so the next shot needs ReleasedTrigger or ReleaseTrigger
        // first unless the weapon is automatic.
        triggerReleased = false;
    }

    private void NetFire(Vector2 origin, float velocity, float angle, Vector2 addVelocity, Vector2 aim)
    {
        if (!controls.IsLocalAuthority())
        {
            return;
        }

        // Spread for a single pellet is applied here; multi-pellet spread is applied per pellet in
        // FireBullet.
        if (bulletsInShot == 1)
        {
            angle += UnityEngine.Random.Range(-45 * sprayPercent, 45 * sprayPercent);
        }

        Vector2 pos = origin + Vector2.right.Rotate(angle) * weaponLength;
        // Casts from the origin to the spawn point plus two fixed steps of the shooter's motion;
        // if that path is blocked, the bullet spawns at the origin instead of beyond the obstacle.
        pos = IsMuzzleCollided(origin, pos + (addVelocity * Time.fixedDeltaTime * 2)) ? origin : pos;
        addVelocity *= inheritedVelocityMuliplier;
        angle = Maths.ClampRotation(angle);

        // The shot is stored for SendPump so other peers can replay it with the same values.
        net_fire = true;
        net_origin = pos;
        net_velocity = velocity;
        net_angle = angle;
        net_addVelocity = addVelocity;
        net_aim = aim;
        net_bulletid = 0;

        // Zero is excluded, so the loop redraws until the id is nonzero.
        while (net_bulletid == 0)
        {
            net_bulletid = UnityEngine.Random.Range(int.MinValue, int.MaxValue);
        }

        FireBullet(net_origin, net_velocity, net_addVelocity, net_angle, net_aim, net_bulletid);
        
    }

    /// <summary>
    /// Shared by local shots and network replays. It spawns and configures each pellet, applies
    /// recoil, lag compensation and camera shake, and plays the shot's one-time effects.
    /// </summary>
    private void FireBullet(Vector2 pos, float velocity, Vector2 addVelocity, float angle, Vector2 aim, int bulletId)
    {
        if (controls == null)
        {
            return;
        }
        
        GameObject owner = controls.gameObject;
        Player ownerPlayer = controls ? controls.player : null;

        fireEvent.Invoke(this);
        Weapon used = this;
        EventAggregator.Publish(EventAggregator.Events.OnUseWeapon, new GlobalWeaponEvent(gameObject, ref used));

        bool playedFireSounds = true;

        for (int i = 0; i < bulletsInShot; i++)
        {
            float finalAngle = angle;

            if (bulletsInShot > 1)
            {
                // Reseeds Unity's global random generator from the rounded angle plus the pellet
                // index. Every peer replaying the same transmitted angle therefore gets the same
                // pellet spread.
                UnityEngine.Random.InitState(Mathf.RoundToInt(angle) + i);
                finalAngle = angle + UnityEngine.Random.Range(-45 * sprayPercent, 45 * sprayPercent);
            }

            // Ammo, flash, sound, shell and animation run only for the first pellet, so a
            // multi-pellet shot costs one round.
            if (playedFireSounds)
            {
                ammo--;
                firedBeforeTriggerReleased = true;
                shotgunReloading = false;

                if (flashLight)
                {
                    flashLight.gameObject.SetActive(true);
                }

                if (flash)
                {
                    flash.gameObject.SetActive(true);
                    ParticleSystem[] particles = flash.gameObject.GetComponentsInChildren<ParticleSystem>();

                    foreach (ParticleSystem p in particles)
                    {
                        p.Emit(1);
                    }
                }
                
                AudioManager.Instance.Play(soundPrefix + ":Fire", gameObject);

                // Pump weapons eject their shell when racked in ShotgunPump instead.
                if (action != ActionType.Pump && shells)
                {
                    shells.Emit(1);
                }

                Animate("Fire", owner);
                playedFireSounds = false;
            }

            if (bulletPrefab)
            {
                GameObject clone = PoolExtensionMethods.PoolInstantiate(this, bulletPrefab, pos, Quaternion.Euler(0, 0, finalAngle));

                if (clone)
                {
                    VerletProjectile verletProjectile = clone.GetComponent<VerletProjectile>();
                    StandardBullet bullet = clone.GetComponent<StandardBullet>();

                    if (bullet)
                    {
                        bullet.damage = bulletDamage;
                        bullet.force = bulletForce;
                        bullet.upwardsPercent = bulletForceUpwardsPercent;
                        bullet.onlyDead = bulletForceOnlyDead;
                        bullet.knockOut = bulletKnockOut;
                        bullet.owner = owner;
                        bullet.damagePlayer = ownerPlayer;
                        // These lines scale the prefab's values by the weapon's multipliers rather
                        // than replacing them.
                        bullet.timeOutSecs *= bulletTimeOutSecs;
                        bullet.aimPos = aim;
                        bullet.dropAfterDistanceScreenPercent *= bulletDropAfterScreenPercent;
                        bullet.dropGravityScalePercent *= bulletDropGravityScalePercent;
                        bullet.dropDampPercent *= bulletDropDampPercent;
                        bullet.damageDropPercent *= bulletDamageDropPercent;
                        bullet.ricochetCoef = bulletRicochetCoef;
                        bullet.AddToBulletList(bulletId + i);

                        if (bullet.trail)
                        {
                            bullet.trailTimeScale *= bulletTrailTime;
                            bullet.trailWidthScale *= trailTrailWidth;
                            bullet.trail.colorGradient = bulletGradient;
                        }
                    }

                    // Velocity points along the bullet's rotated x axis. At 20 and 90 degrees that
                    // is (0,20,0); an addVelocity of (2,0) with a 0.02 step then adds (0.04,0,0).
                    Vector3 vel = new Vector3(velocity, 0, 0);
                    vel = clone.transform.rotation * vel;
                    vel += new Vector3(addVelocity.x, addVelocity.y, 0) * Time.fixedDeltaTime;

                    Vector3 velNorm = vel.normalized;

                    if (ownerPlayer && ownerPlayer.controlled)
                    {
                        // Recoil is applied once per pellet.
                        ownerPlayer.controlled.GetComponent<Rigidbody2D>().AddForce(-velNorm * bulletKickBack);
                    }

                    //update
                    bullet.ManualStart();

                    if (verletProjectile)
                    {
                        verletProjectile.gravityScale *= bulletGravity;
                        verletProjectile.damp *= bulletDamp;
                        verletProjectile.mass *= bulletMass;

                        // A colliding projectile first takes a short hop sized to the weapon
                        // collider's width and checks collisions, catching hits right at the
                        // muzzle, before its real velocity is set.
                        if (verletProjectile.collides)
                        {
                            verletProjectile.SetVelocity(velNorm * col.bounds.size.x);
                            verletProjectile.Collide();
                        }

                        verletProjectile.SetVelocity(vel);
                    }

                    // Remote human shooters get lag compensation. The server uses the shooter's
                    // lag; a client adds its own lag and the interpolation delay. Local players
                    // and bots get none.
                    if (ownerPlayer && !ownerPlayer.IsLocal() && !ownerPlayer.IsBot())
                    {
                        if (Net.IsServer)
                        {
                            verletProjectile.lagSecs = AntiLag.GetLagSecs(ownerPlayer);
                        }
                        else
                        {
                            verletProjectile.lagSecs = AntiLag.GetLagSecs(ownerPlayer) + AntiLag.GetLagSecs(Players.instance.GetLocalPlayer()) + SmoothSync.interpolationBackTime;
                        }

                        if (i == 0)
                        {
                            // Done for the first pellet only, to point the remote player's aim
                            // along the shot.
                            UpdateAim(ownerPlayer, velNorm);
                        }
                    }
                    else
                    {
                        verletProjectile.lagSecs = 0;
                    }

                    Explosion explosion = clone.GetComponent<Explosion>();
                    if (explosion)
                    {
                        explosion.explodeOnDestroy = true;
                        explosion.damageOwner = ownerPlayer;
                    }

                    // Shake is split across pellets; camShake 0.3 with a scale of 1 and 6 pellets
                    // gives 0.05 each.
                    GameCamera.instance.Shake(clone.transform.position, -velNorm, camShake * GameplaySettings.instance.weaponcamShakeScale / bulletsInShot);

                    //add to temp
                    if (!PoolExtensionMethods.PoolEnabled)
                    {
                        // Without pooling, clones are parented under the map's temporary bullet
                        // container.
                        clone.transform.parent = Map.instance.bulletsTemp;
                    }

                    bulletEvent.Invoke(bullet);
                }
            }
        }
    }

    /// <summary>
    /// Clears any pending trigger before setting it, so repeated calls leave at most one pending,
    /// on both the owner's animator and the weapon's own.
    /// </summary>
    private void Animate(string trigger, GameObject owner)
    {
        Animator ownerAnim = owner.GetComponentInChildren<Animator>();

        if (ownerAnim && ownerAnim.HasParam(trigger))
        {
            ownerAnim.ResetTrigger(trigger);
            ownerAnim.SetTrigger(trigger);
        }

        if (animator && animator.HasParam(trigger))
        {
            animator.ResetTrigger(trigger);
            animator.SetTrigger(trigger);
        }
    }

    public bool IsMuzzleCollided(Vector3 origin, Vector3 muzzlePos)
    {
        Vector3 dir = muzzlePos - origin;

        // A ray shorter than about 0.316 (squared length under 0.1) is replaced by one aimed at
        // the actual muzzle.
        if (dir.sqrMagnitude < 0.1f)
        {
            dir = muzzle.transform.position - origin;
        }


        // Results go into the shared PhysUtils.colResults buffer, so the hits found are limited to
        // its size.
        int c = Physics2D.RaycastNonAlloc(origin, dir, PhysUtils.colResults, dir.magnitude, muzzleCollisionLayer.value);

        for (int i = 0; i < c; i++)
        {
            RaycastHit2D col = PhysUtils.colResults[i];
            // Hits on the holder, on triggers and on one-way platforms are ignored.
            if (col.collider != null && col.collider.gameObject != item.holder.gameObject &&
                !col.collider.isTrigger && col.collider.GetComponent<PlatformEffector2D>() == null)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Advances reload time while the weapon is in a hand, or else counts the cooldown up, and
    /// hides the flash light after flashSecs.
    /// </summary>
    void FixedUpdate()
    {
        if (IsReloading())
        {
            if (used)
            {
                reloadTime += Time.fixedDeltaTime;

                if (reloadTime >= reloadSecs)
                {
                    Reloaded();
                }
            }

            // Reloading also cancels any spin-up.
            StopSpinning();
        }
        else if (fireTime < fireIntervalSecs)
        {
            fireTime += Time.fixedDeltaTime;

            // The cooldown counter stops once it reaches the interval, so the ready sound plays on
            // a single step per cooldown.
            if (fireTime > fireIntervalSecs && !string.IsNullOrEmpty(fireReadySound))
            {
                AudioManager.Instance.Play(fireReadySound, gameObject);
            }
        }

        if (flashLight)
        {
            // The light stays on for flashSecs plus two fixed steps after the last shot.
            if (flashLight.gameObject.activeSelf && Time.time - lastFireTime > flashSecs + (Time.fixedDeltaTime * 2))
            {
                flashLight.gameObject.SetActive(false);
            }
        }

        // Re-keys the encrypted values whenever Maths.Random(10000) returns 0.
        if (Maths.Random(10000) == 0)
        {
            muzzleVelocity.RandomizeCryptoKey();
            fireIntervalSecs.RandomizeCryptoKey();
            bulletDamage.RandomizeCryptoKey();
            bulletForce.RandomizeCryptoKey();
            clipCount.RandomizeCryptoKey();
            ammo.RandomizeCryptoKey();

        }

        if (animator && animator.HasParam("ReloadSpeed"))
        {
            // Scales the reload animation to the reload length; reloadSecs 3 gives a speed of
            // about 0.333.
            animator.SetFloat("ReloadSpeed", 1.0f / (float)reloadSecs);
        }
    }

    public void Reload()
    {
        if (!IsReloading())
        {
            // A magazine reload discards the rounds left in the clip, while a pump weapon keeps
            // its shells and loads more.
            if (action != ActionType.Pump)
            {
                ammo = 0;
            } else
            {
                shotgunReloading = true;
            }


            if (animator && animator.HasParam("Reload"))
            {
                animator.SetTrigger("Reload");
            }

            // Any positive value flags the reload; FixedUpdate adds time from here.
            reloadTime = 0.01f;

            DropClip();

            clipOutStarted = clipInStarted = false;
        }
    }

    /// <summary>
    /// For a pump weapon, adds one shell and restarts the timer if more are needed. For example,
    /// with clipCount 6 and ammo 4, two more cycles of reloadSecs run after this one. Other weapons
    /// refill the whole clip in one step.
    /// </summary>
    private void Reloaded()
    {
        if (action == ActionType.Pump)
        {
            ammo += 1;

            if (shotgunReloading && ammo < clipCount)
            {
                reloadTime = 0.01f;
            } 
            else
            {
                reloadTime = 0;
            }
        } 
        else
        {
            ammo = clipCount;
            reloadTime = 0;
        }


        reloadedEvent.Invoke(this);
    }

    public bool IsReloading()
    {
        return reloadTime > 0;
    }

    public bool ShouldReload()
    {
        if (action == ActionType.Pump)
        {
            // During a shell-by-shell reload the pump weapon wants more until full; otherwise it
            // wants a reload only when empty.
            return shotgunReloading ? ammo < clipCount : ammo == 0;
        }

        return ammo == 0;
    }

    public void ResetClip()
    {
        ammo = clipCount;
        CancelReload();
    }

    public void CancelReload()
    {
        reloadTime = 0;
        shotgunReloading = false;
    }

    public void ClipOutStart()
    {
        if (!clipOutStarted)
        {
            clipOutStarted = true;
            AudioManager.Instance.Play(soundPrefix + ":Clip Out", gameObject);
        }
    }

    /// <summary>
    /// Shows the replacement clip that DropClip left hidden.
    /// </summary>
    public void ClipInStart()
    {
        if (!clipInStarted)
        {
            clipInStarted = true;
            AudioManager.Instance.Play(soundPrefix + ":Clip In", gameObject);

            if (clip)
            {
                clip.gameObject.SetActive(true);
            }
        }
    }

    /// <summary>
    /// Plays only during an active shell-by-shell reload.
    /// </summary>
    public void BulletInStart()
    {
        if (shotgunReloading && IsReloading())
        {
            AudioManager.Instance.Play(soundPrefix + ":Bullet In", gameObject);
        }
    }

    /// <summary>
    /// Releases the current clip as a physics object and puts a hidden duplicate in its place. The
    /// duplicate must be made and positioned before the original is unparented, while the
    /// original's local transform still refers to the weapon.
    /// </summary>
    private void DropClip()
    {
        if (clip == null)
        { 
            return; 
        }

        beforeDropClipEvent.Invoke(this);

        GameObject duplicate = Instantiate<GameObject>(clip.gameObject, transform);
        duplicate.gameObject.name = clip.gameObject.name;
        duplicate.transform.localPosition = clip.transform.localPosition;
        duplicate.transform.localRotation = clip.transform.localRotation;
        duplicate.transform.localScale = clip.transform.localScale;
        duplicate.SetActive(false);

        clip.transform.parent = null;
        clip.GetComponent<Rigidbody2D>().simulated = true;
        clip.GetComponent<Collider2D>().enabled = true;
        Destroy(clip.gameObject, clipTimeoutSecs);

        clip = duplicate.transform;

        afterDropClipEvent.Invoke(this);
    }

    /// <summary>
    /// Ends a trigger pull. A pump weapon that fired during the pull racks now, unless it is
    /// reloading.
    /// </summary>
    public void ReleasedTrigger()
    {
        if (!triggerReleased)
        {
            triggerReleased = true;

            if (action == ActionType.Pump && firedBeforeTriggerReleased && !IsReloading())
            {
                ShotgunPump();
            }
        }

        StopSpinning();
    }

    /// <summary>
    /// Bows fire here, on release, with the velocity supplied by the caller; a zero velocity looses
    /// nothing. The cooldown and flash timer restart as they do in Fire.
    /// </summary>
    public void ReleaseTrigger(Vector2 origin, float velocity, float angle, Vector2 addVelocity, Vector2 aim)
    {
        if (!triggerReleased)
        {
            triggerReleased = true;

            if (action == ActionType.Bow && velocity > 0)
            {
                fireTime = 0;
                lastFireTime = Time.time;

                NetFire(origin, velocity, angle, addVelocity, aim);
            }
        }
    }

    private void ShotgunPump()
    {
        Animate("Pump", transform.root.gameObject);
        AudioManager.Instance.Play(soundPrefix + ":Pump", gameObject);
        firedBeforeTriggerReleased = false;

        if (shells)
        {
            shells.Emit(1);
        }
    }

    /// <summary>
    /// Cuts the startup and spinning sounds. The wind-down sound plays only if spin-up lasted over
    /// 0.05s, and startupTime is reset so the next Fire spins up again.
    /// </summary>
    private void StopSpinning()
    {
        if (startupSound)
        {
            startupSound.Stop();
        }

        if (startupTime > 0.05f)
        {
            endSound = AudioManager.Instance.Play(soundPrefix + ":End", gameObject);
            startupTime = 0;
        }

        if (spinningSound)
        {
            spinningSound.Stop();
            spinningSound = null;
        }
    }

    public float GetReloadingTimeRemaining()
    {
        if (action == ActionType.Pump)
        {
            int shellsLeft = clipCount - ammo;
            // With clipCount 6, ammo 4, reloadSecs 0.5 and reloadTime 0.2, this gives 0.8 seconds.
            return reloadSecs * shellsLeft - reloadTime;
        }

        return reloadSecs - reloadTime;
    }

    public int GetAmmoCount()
    {
        return ammo;
    }

    /// <summary>
    /// Returns 0 while reloading, otherwise the cooldown fraction capped at 1; a zero interval
    /// counts as always ready.
    /// </summary>
    public float GetFireIntervalPercent()
    {
        if (IsReloading())
        {
            return 0;
        }

        if (fireIntervalSecs > 0)
        {
            return Mathf.Min(1, (float)fireTime / fireIntervalSecs);
        }

        return 1;
    }

    private bool AbuseDetection()
    {
        // When this reports flooding, SendPump drops the shot; net_fire is already cleared, so it
        // is not resent.
        if (fireFloodCount.IsFlooding(1, 0.04f))
        {
            Debug.LogWarning("Fire weapon sent too frequently");

            return true;
        }

        return false;
    }

    /// <summary>
    /// Sends a pending or relayed shot. The aim is sent relative to the weapon's position. The
    /// write order must match the read order in ReceivePump exactly.
    /// </summary>
    public override bool SendPump(BitPacker state)
    {
        if (relay || net_fire)
        {
            net_fire = false;

            if (AbuseDetection())
            {
                return false;
            }

            Vector2 aimPos = net_aim - transform.position.AsVector2();

            state.WriteFloat(ref net_origin.x, state.floats["pos"]);
            state.WriteFloat(ref net_origin.y, state.floats["pos"]);
            state.WriteFloat(ref net_velocity, state.floats["vel"]);
            state.WriteFloat(ref net_addVelocity.x, state.floats["vel"]);
            state.WriteFloat(ref net_addVelocity.y, state.floats["vel"]);
            state.WriteFloat(ref aimPos.x, state.floats["aim"]);
            state.WriteFloat(ref aimPos.y, state.floats["aim"]);
            state.WriteFloat(ref net_angle, state.floats["rot"]);
            state.WriteInt(ammo.GetDecrypted(), state.ints["id"]);
            state.WriteInt(net_bulletid);
            WritePingCheck(state);
            return true;
        }

        return false;
    }

    /// <summary>
    /// Reads every field before any early return, keeping the stream aligned.
    /// </summary>
    public override void ReceivePump(BitPacker state)
    {
        float velocity;
        Vector2 addVelocity;
        Vector2 origin;
        
        origin.x = state.ReadFloat(state.floats["pos"]);
        origin.y = state.ReadFloat(state.floats["pos"]);
        velocity = state.ReadFloat(state.floats["vel"]);
        addVelocity.x = state.ReadFloat(state.floats["vel"]);
        addVelocity.y = state.ReadFloat(state.floats["vel"]);
        targetAimDelta.x = state.ReadFloat(state.floats["aim"]);
        targetAimDelta.y = state.ReadFloat(state.floats["aim"]);

        float angle = state.ReadFloat(state.floats["rot"]);
        int ammo = state.ReadInt(state.ints["id"]);
        int bulletId = (int)state.ReadInt();
        int pingCheck = ReadPingCheck(state);

        // The ping value updates the local player's ping.
        if (controls && controls.IsLocal())
        {
            controls.player.ping = pingCheck;
        }

        //only owner has authority of who hit
        if (controls && controls.IsLocalAuthority())
        {
            return;
        }

        // Rebuilds the world aim from the received offset and the weapon's position on this peer.
        Vector2 aim = transform.position.AsVector2() + targetAimDelta;

        if (controls && !controls.IsLocal())
        {
            controls.input.aimWorld = aim;
        }

        FireBullet(origin, velocity, addVelocity, angle, aim, bulletId);
        // Set after FireBullet, which decrements ammo, so the sender's count wins.
        this.ammo = ammo;


        // The server stores the shot so the next SendPump relays it to the other peers.
        if (Net.IsServer)
        {
            net_fire = true;
            net_origin = origin;
            net_velocity = velocity;
            net_angle = angle;
            net_addVelocity = addVelocity;
            net_aim = aim;
            net_bulletid = bulletId;
        }
    }

    public override void DebugLog()
    {
        base.DebugLog();
        Debug.Log("net_origin " + net_origin);
        Debug.Log("net_addVelocity " + net_addVelocity);
        Debug.Log("targetAimDelta " + targetAimDelta);
        Debug.Log("net_angle " + net_angle);
    }

    /// <summary>
    /// Keeps the player's aim distance but turns the aim to the shot's direction, and hands the
    /// previous aim offset to the player's ControlsPump.
    /// </summary>
    void UpdateAim(Player p, Vector3 velNorm)
    {
        if (p.controlled)
        {
            Vector2 currAim = p.controlled.input.aimWorld - (Vector2)p.controlled.transform.position;

            //update player input
            p.controlled.input.aimWorld = (p.controlled.transform.position + (velNorm * currAim.magnitude)).AsVector2();

            ControlsPump controlsPump = p.controlled.GetComponentInChildren<ControlsPump>();

            if (controlsPump)
            {
                controlsPump.targetAimDelta = currAim;
            }
        }
    }

    private void OnAttached(ItemSlot slot)
    {
        // Reloading progresses only while the weapon is in one of the two hand slots.
        used = slot.slotType == ItemSlotType.Hand1 || slot.slotType == ItemSlotType.Hand2;

        Rigidbody2D body = slot.parent.GetComponent<Rigidbody2D>();
        body.mass += massAdd;
    }

    private void OnDetached(ItemSlot slot)
    {
        used = false;

        Rigidbody2D body = slot.parent.GetComponent<Rigidbody2D>();
        body.mass -= massAdd;

        // Dropping the weapon stops any spin-up or spinning sound.
        StopSpinning();
    }

    public static bool IsWeapon(GameObject gameObject)
    {
        Weapon weapon = gameObject.GetComponent<Weapon>();
        return weapon != null;
    }

    public static bool IsWeapon(Item item)
    {
        return IsWeapon(item.gameObject);
    }
}
