/*
 * Runs a character's melee attacks. FixedUpdate reads Fire1 on the local authority while the
 * character is free to punch, and sends RPC_Melee through NetworkRPC with a speed-based
 * multiplier. Melee starts the timer, back-dated by the player's lag. After attackSecs,
 * FixedUpdate calls MeleeHit once, and its raycast reports through MeleeCollided to
 * OnMeleeCollided, which applies damage, force and sound. The attack clears after recoverySecs
 * more. A fast landing collision switches to the drop-kick melee and raycasts along the previous
 * velocity through the same handler.
 */
using UberAudio;
using Newtonsoft.Json;
using UnityEngine;
using UnityEngine.Events;

[DisallowMultipleComponent]
public class GostekMelee : Modifiable
{
    /// <summary>
    /// Compared against gostekMovement.prev.velMag in OnCollisionEnter2D; only collisions faster
    /// than this can start a drop kick.
    /// </summary>
    [JsonProperty("MinDropKickVelocity")]
    public float minDropKickVelocity = 9; // from GostekMovement velMag

    [JsonProperty("DefaultMelee")]
    public Melee defaultMelee;
    [JsonProperty("DropKickMelee")]
    public Melee dropKickMelee;

    /// <summary>
    /// AbuseDetection queries this with a count of 1 and the current attackSecs to reject punches
    /// requested too often.
    /// </summary>
    FloodDetector meleeFlood = new FloodDetector();

    /// <summary>
    /// Active attack settings: set to defaultMelee in Awake and by each Melee call, and switched to
    /// dropKickMelee by a fast collision.
    /// </summary>
    [HideInInspector]
    public Melee melee;
    [HideInInspector]
    public HitEvent MeleeCollided;
    [HideInInspector]
    public HitEvent MeleePreCollided;
    [HideInInspector]
    public MeleeWeapon weapon;

    Controls controls;
    GostekWeapon gostekWeapon;
    GostekChange gostekChange;
    GostekAnimation gostekAnim;
    GostekMovement gostekMovement;
    GostekGrenade gostekGrenade;
    GostekBot gostekBot;
    GostekUse gostekUse;
    ItemPickup itemPickup;

    [HideInInspector]
    public UnityEvent startHitEvent, startHitEvent2, endHitEvent;

    public bool IsHitting()
    {
        return melee.hitting;
    }

    public float GetSecsSinceHitting()
    {
        return Time.time - melee.startTime;
    }

    public bool Locked { get; set; } // If true, may not punch

    void Awake()
    {
        controls = GetComponent<Controls>();
        gostekWeapon = GetComponent<GostekWeapon>();
        gostekChange = GetComponent<GostekChange>();
        gostekAnim = GetComponent<GostekAnimation>();
        gostekMovement = GetComponent<GostekMovement>();
        gostekGrenade = GetComponent<GostekGrenade>();
        gostekBot = GetComponent<GostekBot>();
        itemPickup = GetComponent<ItemPickup>();
        gostekUse = GetComponent<GostekUse>();

        if (itemPickup)
        {
            itemPickup.slots[0].AssignEvents(AttachedToHand1, DetachedFromHand1);
        }

        melee = defaultMelee;

        MeleePreCollided = new HitEvent();
        MeleeCollided = new HitEvent();
    }

    private void Start()
    {
        // Registered in Start, after Awake has created MeleeCollided.
        MeleeCollided.AddListener(OnMeleeCollided);
    }

    private void FixedUpdate()
    {
        // Punches start only on the local authority, only with no gun held and no attack running,
        // and only if a melee type is set and no grenade throw, item change or UI is active.
        if (!Locked && !gostekWeapon.weapon && controls.IsLocalAuthority() && !melee.hitting && melee.type != MeleeType.None &&
            !gostekGrenade.IsThrowingGrenade() && !gostekChange.IsChanging() && !gostekUse.IsUI())
        {
            // Speed raises the punch: at rest the multiplier is 1 and at maxVelocity it is 2, e.g.
            // velMag 4 with maxVelocity 8 gives 1.5.
            float multiplier = 1 + (gostekMovement.prev.velMag / gostekMovement.maxVelocity);

            if ((KeyCode)melee.hit1Key != KeyCode.None && controls.JustPressed(InputCode.Fire1) && !AbuseDetection())
            {
                NetworkRPC.Call(this, "RPC_Melee", multiplier);
            }
        }

        // Phases run on time since startTime. With attackSecs 0.2 and recoverySecs 0.3, the hit
        // lands in the first step after 0.2s and the attack clears after 0.5s.
        if (melee.hitting && Time.time - melee.startTime > melee.attackSecs)
        {
            if (!melee.hit)
            {
                MeleeHit();
                melee.hit = true;
            }
            else if (Time.time - melee.startTime > melee.attackSecs + melee.recoverySecs)
            {
                melee.hit = melee.hitting = false;
            }
        }

        // When Maths.Random(10000) returns 0, the crypto keys of the default attack time and
        // distance are re-randomized.
        if(Maths.Random(10000) == 0)
        {
            defaultMelee.attackSecs.RandomizeCryptoKey();
            defaultMelee.distance.RandomizeCryptoKey();
        }
    }

    void Melee(float multiplier)
    {
        // Every punch resets to defaultMelee, so drop-kick settings never carry into a normal
        // punch.
        melee = defaultMelee;
        melee.hitting = true;
        melee.hit = false;
        melee.multiplier = multiplier;
        melee.lagSecs = AntiLag.GetLagSecs(controls.player);
        // Back-dating by lagSecs shortens the wind-up for a lagged player; the same lagSecs goes
        // to Hit.Raycast in MeleeHit.
        melee.startTime = Time.time - melee.lagSecs;

        AudioManager.Instance.Play(melee.sparSound, gameObject, true);
    }

    [PunRPC]
    void RPC_Melee(float multiplier)
    {
        Melee(multiplier);
        startHitEvent.Invoke();
    }

    [PunRPC]
    void RPC_Melee2(float multiplier)
    {
        Melee(multiplier);
        startHitEvent2.Invoke();
    }

    public void MeleeHit()
    {
        // With no aim origin nothing is cast and endHitEvent is not raised either.
        if(gostekWeapon.aimOrigin == null)
        {
            return;
        }

        // A zero-damage melee casts no ray but still raises endHitEvent.
        if(melee.damage > 0)
        {
            Debug.DrawRay(gostekWeapon.aimOrigin.position, gostekWeapon.GetAimVector().normalized * melee.distance, Color.yellow, 0.4f);
            Hit.Raycast(gostekWeapon.aimOrigin.position, gostekWeapon.GetAimVector().normalized, melee.distance, melee.collisionLayer, melee.penetrate, gameObject, MeleeCollided, melee.lagSecs, null);
        }

        endHitEvent.Invoke();
    }

    void OnMeleeCollided(HitData data)
    {
        // Pre-collision listeners receive every result, misses included.
        MeleePreCollided.Invoke(data);

        if(!data.collides)
        {
            return;
        }

        // E.g. damage 20, velocityDamage 0.5 and multiplier 1.5 give 20 × 1.75 = 35. For drop
        // kicks the multiplier is the raw speed, so values grow much faster.
        float damage = melee.damage * (1 + (melee.velocityDamage * melee.multiplier));
        float force = melee.force * melee.multiplier;

        // 2D and 3D hits are handled separately, and a single result may apply both.
        if (data.hit.collider)
        {
            ImpactData impact = Hit.Impact(data, damage, force, false, ImpactEffectMask.Melee, gameObject, controls.player);
            Hit.HitBody(data.hit.collider, data.hit.point, data.velocity, force, melee.velocityKnockOut, false, melee.upwardsPercent);
  
            Debug.DrawRay(gostekMovement.groundPoint.position, data.hit.normal * damage, Color.yellow, 2.4f);
            gostekBot.hitImpacted.Invoke(impact);
        }

        if (data.hit3D.collider)
        {
            ImpactData impact = Hit3D.Impact(data, damage, force, true, ImpactEffectMask.Melee, gameObject, controls.player);

            Hit3D.HitBody(data.hit3D.collider, data.hit3D.point, data.velocity, force, melee.velocityKnockOut, melee.upwardsPercent);

            gostekBot.hitImpacted.Invoke(impact);
        }

        AudioManager.Instance.Play(melee.hitSound, gameObject, true);
    }

    /// <summary>
    /// A true result suppresses the RPC_Melee call in FixedUpdate.
    /// </summary>
    bool AbuseDetection()
    {
        if (meleeFlood.IsFlooding(1, melee.attackSecs))
        {
            Debug.LogWarning("Punch sent too frequently");
            return true;
        }

        return false;
    }

    void AttachedToHand1(ItemSlot slot)
    {
    }

    void DetachedFromHand1(ItemSlot slot)
    {
    }


    private void OnCollisionEnter2D(Collision2D col)
    {
        // A drop kick needs previous speed above the threshold, a character not in ragdoll and a
        // drop-kick melee with positive damage.
        if (gostekMovement.prev.velMag > minDropKickVelocity && !gostekAnim.ragdoll && dropKickMelee.damage > 0)
        {
            melee = dropKickMelee;
            // Here the multiplier is the speed itself, not the 1 + ratio used for punches.
            melee.multiplier = gostekMovement.prev.velMag;

            // A short, penetrating 0.5-unit ray from the ground point along the previous direction
            // of motion, with zero lag compensation; its results reach OnMeleeCollided.
            Hit.Raycast(gostekMovement.groundPoint.position, gostekMovement.prev.velNorm, 0.5f, melee.collisionLayer,
                        true, gameObject, MeleeCollided, 0f, null);
        }
    }
}
