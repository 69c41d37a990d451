/*
 * Applies hits and death to the character. An impact becomes an RPC_ImHit call: the server
 * broadcasts it while the target is alive, and once dead it runs only locally. The call applies
 * the new health, bullet force, hit effects, sounds, decals and the ragdoll reaction at the
 * position and rotation sent with it. On death the body is switched to free dead physics, action
 * components are disabled, a death or scream sound plays, and a coroutine enables the ragdoll once
 * secsTilRagdoll has passed and a collision has marked the corpse as dropped. Update keeps the
 * health bar current, and OnHealthChanged flashes the local player's screen.
 */
using UnityEngine;
using System.Collections.Generic;
using MEC;
using Newtonsoft.Json;

[DisallowMultipleComponent]
public class GostekHit : Modifiable
{
    /// <summary>
    /// Used twice: the ragdoll coroutine waits this long before polling droppedAfterDeath, and
    /// collisions only count as landing once this much time has passed since timeOfDeath.
    /// </summary>
    public float secsTilRagdoll = 0.5f;
    [JsonProperty("DeadAngularDrag")]
    public float deadAngularDrag = 0.2f;
    public TMPro.TMP_Text hitIndicator;

    public Color hitScreenColor;
    public Color deathScreenColor;

    public PhysicsMaterial2D deadMaterial;

    StandardObject standard;
    Impact impact;
    Rigidbody2D body;
    Collider2D col;
    GostekMovement movement;
    GostekPickup gostekPickup;
    GostekWeapon gostekWeapon;
    GostekAnimation gostekAnim;

    [HideInInspector]
    public Ragdoll3D ragdoll;
    Controls controls;
    public HealthBar healthBar;
    public GameObject hitPrefab;

    [HideInInspector]
    public bool droppedAfterDeath = false;
    float timeOfDeath;

    /// <summary>
    /// Ensures the scream fade and the follow-up death sound happen once.
    /// </summary>
    bool stoppedDeathSound;
    UberAudio.AudioEmitter deathSound;
    public string hitSound = "Notify:Hit";

    public kTools.Decals.ScriptableDecal decalNonFF;
    public kTools.Decals.ScriptableDecal decalFF;
    public Vector3 decalScale = Vector3.one;
    public LayerMask decalIgnoreLayers;

    void Awake()
    {
        standard = GetComponent<StandardObject>();
        impact = GetComponent<Impact>();
        body = GetComponent<Rigidbody2D>();
        col = GetComponent<Collider2D>();
        movement = GetComponent<GostekMovement>();
        gostekPickup = GetComponent<GostekPickup>();
        gostekWeapon = GetComponent<GostekWeapon>();
        gostekAnim = GetComponent<GostekAnimation>();
        controls = GetComponent<Controls>();
    }

    void Start()
    {
        impact.Impacted.AddListener(OnImpact);
        standard.Died.AddListener(OnDied);
        standard.HealthChanged.AddListener(OnHealthChanged);
        healthBar = GetComponentInChildren<HealthBar>();

        if (healthBar)
        {
            healthBar.Show(0.0001f);
        }
    }

    void OnDestroy()
    {
        impact.Impacted.RemoveListener(OnImpact);
        standard.Died.RemoveListener(OnDied);
    }

    void OnImpact(ImpactData data)
    {
        // Health is sent as an absolute value, so every receiver sets the same health instead of
        // subtracting damage again; RPC_ImHit derives the damage back from it.
        float health = standard.Health - data.damage;

        if (standard.Dead)
        {
            // Dead targets apply the hit only locally, e.g. to push the corpse; ushort.MaxValue is
            // passed when there is no damage owner.
            RPC_ImHit(
                health, 
                data.position, 
                data.normal,
                data.velocity,
                data.damageOwner ? data.damageOwner.id : ushort.MaxValue, 
                data.effectMask, 
                data.bulletId, 
                data.penetrate, body.position, body.rotation);            
        }
        else
        {
            // While alive only the server broadcasts the hit, so a client applies nothing here and
            // waits for the server's call.
            if (Net.IsServer)
            {
                NetworkRPC.Call(this, "RPC_ImHit", 
                    health, 
                    data.position, 
                    data.normal,
                    data.velocity,
                    data.damageOwner ? data.damageOwner.id : ushort.MaxValue, 
                    data.effectMask, 
                    data.bulletId, 
                    data.penetrate, body.position, body.rotation);
            }
            else
            {
                data.effectMask = ImpactEffectMask.None;
            }
        }
    }

    [PunRPC]
    void RPC_ImHit(float newHealth, Vector2 hitPos, Vector2 normal, Vector2 velocity, ushort damageOwnerId, 
        ImpactEffectMask effectsMask, int bulletId, bool penetrate, Vector2 bodyPosition, float bodyRotation)
    {
        // Damage is the drop from current to new health; 100 to 70 gives 30, which scales the hit
        // effects and the decal.
        float damage = standard.Health - newHealth;

        Vector2 startBodyPosition = transform.position;
        Quaternion startBodyRotation = transform.rotation;

        // Moves the body to the pose sent with the call, so force, effects and decal land where
        // the hit was computed; the start pose is restored at the end.
        body.position = transform.position = bodyPosition;
        body.rotation = bodyRotation;
        transform.rotation = Quaternion.Euler(0, 0, bodyRotation);

        Player damagePlayer = Players.instance.GetPlayerByID(damageOwnerId);

        Quaternion rotation = impact.GetRotation(normal, velocity);

        if (controls && controls.player)
        {
            controls.player.positionOnDeath = bodyPosition;
        }

        standard.SetHealth(newHealth, damagePlayer);

        // The bullet may not be found on this peer, in which case no force is applied and no
        // bullet is removed.
        StandardBullet bullet = StandardBullet.GetFromBulletList(bulletId);

        if (bullet)
        {
            Hit.HitBody(col, hitPos, velocity, bullet.force, bullet.knockOut, bullet.onlyDead, bullet.upwardsPercent);
        }

        impact.HitEffects(hitPos, damage, Vector2.up, rotation, effectsMask);

        // Sound, marks and decal are skipped once this hit has killed the character or when the
        // HUD is off.
        if (!Global.NoHUD && !standard.Dead)
        {
            if (damagePlayer && damagePlayer.IsLocal())
            {
                UberAudio.AudioManager.Instance.Play(hitSound);
            }
            
            // Hit particles appear only for the local attacker or the local victim, and never on
            // the server.
            if ((damagePlayer && damagePlayer.IsLocal()) || controls.IsLocal())
            {
                if (hitPrefab && GameSettings.instance.HitMarks && !Net.IsServer)
                {
                    Impact.HitParticle(hitPrefab, damage, hitPos, Vector2.up, rotation, false);
                }
            }
            
            kTools.Decals.ScriptableDecal decal = GameSettings.instance.FamilyFilter ? decalFF : decalNonFF;
            if (decal && GraphicSettings.instance.DecorativeDecals)
            {
                kTools.Decals.Decal proj = kTools.Decals.DecalSystem.GetDecal(
                    transform.position, 
                    Vector3.back, 
                    decalScale, 
                    decal);
                
                if (proj)
                {
                    // Scale grows with damage: damage 0.3 gives about 0.5 + 0.15 = 0.65 times
                    // decalScale, with the damage term jittered by up to 10 percent; the projector
                    // is offset 4 units along +z.
                    proj.SetTransform(transform.position + 4.0f * Vector3.forward, Vector3.back, decalScale * ( 0.5f + 0.5f * damage * Maths.RandomRange(0.9f, 1.1f)));
                    proj.GetComponent<Projector>().ignoreLayers = decalIgnoreLayers;
                }
            }
        }

        Hit3D.HitRagdollWhileAlive(standard.gameObject, hitPos, damage, effectsMask);

        gostekAnim.Trigger("Hit");

        // Clients remove the bullet at the hit point unless it penetrates.
        if (bullet && Net.IsClient && !penetrate)
        {
            StandardBullet.RemoveFromBulletList(bulletId, hitPos);
        }

        // reset so broadcast is done at a specific point
        transform.position = body.position = startBodyPosition;
        // The saved quaternion's z angle restores the 2D body's rotation.
        body.rotation = startBodyRotation.eulerAngles.z;

        transform.rotation = startBodyRotation;
    }

    void Update()
    {
        if (healthBar)
        {
            healthBar.UpdateHealth(standard.Health, standard.defaultHealth, false);
        }

        // A scream is cut short as soon as the ragdoll is dismembered.
        if (deathSound && !stoppedDeathSound && ragdoll.IsDismembered())
        {
            StopDeathSound();
        }

        if (Application.isEditor && !Helper.IsUIActive())
        {
            // Editor debug keys: Ctrl+K kills only bots, Ctrl+K on any other character does
            // nothing, and K alone kills while movement is enabled.
            if (Input.GetKey(KeyCode.LeftControl) && Input.GetKeyDown(KeyCode.K))
            {
                if (standard.GetPlayer() && standard.GetPlayer().IsBot())
                {
                    standard.Master_Death();
                }
            }
            else if (Input.GetKeyDown(KeyCode.K) && movement.enabled)
            {
                standard.Master_Death();
            }
        }
    }

    void OnDied(StandardObject died, Player damageOwner)
    {
        // Dead physics: rotation is free, gravity is normal and drag uses deadAngularDrag, and the
        // Dead layer changes what the corpse collides with.
        body.freezeRotation = false;
        body.gravityScale = 1;
        body.angularDrag = deadAngularDrag;
        gameObject.layer = LayerMask.NameToLayer("Dead");
        timeOfDeath = Time.time;
        movement.enabled = false;
        gostekPickup.enabled = false;
        gostekWeapon.enabled = false;
        GetComponent<GostekBot>().enabled = false;
        GetComponent<GostekMelee>().enabled = false;
        GetComponent<GostekChange>().enabled = false;
        GetComponent<GostekGrenade>().enabled = false;
        GetComponent<GostekUse>().enabled = false;
        GetComponent<GostekPush>().enabled = false;
        GetComponent<GostekBow>().enabled = false;
        GetComponent<GostekGrab>().enabled = false;
        GetComponent<GostekAppearance>().enabled = false;

        ragdoll = GetComponentInChildren<Ragdoll3D>();

        if (ragdoll)
        {
            // Runs in the FixedUpdate segment, in step with the physics that sets
            // droppedAfterDeath.
            Timing.RunCoroutine(_Ragdollize(secsTilRagdoll), Segment.FixedUpdate);
        }

        if (Net.IsClient && !GraphicSettings.instance.Ragdolls)
        {
            // Clients without ragdolls keep corpses for a quarter of the time, e.g. 8 seconds
            // becomes 2.
            standard.deadTime /= 4;
        }
        
        GetComponent<NetworkObject>().enabled = false;

        col.sharedMaterial = deadMaterial;

        GostekAnimation gostekAnimation = GetComponentInChildren<GostekAnimation>();

        if (gostekAnimation)
        {
            gostekAnimation.deathAnim = Maths.Random(2);
        }

        if (ragdoll && !ragdoll.IsDismembered())
        {
            // A fall from more than 2 units above ground plays a scream that is kept so it can be
            // faded later; otherwise the normal death sound plays once.
            if (!movement.v.grounded && movement.v.distanceToGround > 2.0f)
            {
                deathSound = UberAudio.AudioManager.Instance.Play("Gostek:Scream", gameObject);
            }
            else
            {
                UberAudio.AudioManager.Instance.Play("Gostek:Death", gameObject);
            }
        }
    }

    IEnumerator<float> _Ragdollize(float waitSecs)
    {
        yield return Timing.WaitForSeconds(waitSecs);

        // Polls every frame until a collision marks the corpse as dropped, with no timeout.
        while (!droppedAfterDeath)
        {
            yield return Timing.WaitForOneFrame;
        }

        // Skipped if the ragdoll is already active.
        if (!ragdoll.ragdollize)
        {
            ragdoll.Enable();

            GostekAnimation gostekAnimation = GetComponentInChildren<GostekAnimation>();

            if (gostekAnimation)
            {
                gostekAnimation.ragdoll = true;
            }
        }

        // Does nothing when no scream is playing or it was already stopped.
        StopDeathSound();
    }

    // there are so many different ways to handle when a "corpse" is actually on the ground,
    // too bad none of them is reliable. After some trial and error, this approach should
    // be as failsafe as I could get it.
    void OnCollisionEnter2D(Collision2D collision)
    {
        // Entering a collision uses the same landing check as staying in one.
        OnCollisionStay2D(collision);
    }

    void OnCollisionStay2D(Collision2D collision)
    {
        // The first contact after secsTilRagdoll marks the corpse as dropped and resets
        // Time.timeScale to 1.
        if (standard.Dead && !droppedAfterDeath && (Time.time - timeOfDeath) > secsTilRagdoll)
        {
            droppedAfterDeath = true;
            Time.timeScale = 1;

            if (deathSound && !stoppedDeathSound)
            {
                for (int i = 0; i < collision.contactCount; i++)
                {
                    // A scream stops on the first contact whose relative speed exceeds 1.
                    if (collision.GetContact(i).relativeVelocity.sqrMagnitude > 1.0f)
                    {
                        StopDeathSound();
                        return;
                    }
                }
            }
        }
    }

    void StopDeathSound()
    {
        if (stoppedDeathSound || !deathSound)
        {
            return;
        }
        stoppedDeathSound = true;
        // Fades the scream over 0.2 seconds and plays the normal death sound in its place.
        Timing.RunCoroutine(FadeOut(deathSound.Source, 0.2f));

        UberAudio.AudioManager.Instance.Play("Gostek:Death", gameObject);
    }

    public static IEnumerator<float> FadeOut(AudioSource audioSource, float FadeTime)
    {
        if (audioSource == null)
        {
            yield break;
        }

        float startVolume = audioSource.volume;

        while (audioSource && audioSource.volume > 0)
        {
            // Linear fade: with FadeTime 0.2 at 60 fps each frame removes about 8 percent of
            // startVolume, reaching zero after about 12 frames.
            audioSource.volume -= startVolume * Time.deltaTime / FadeTime;

            yield return Timing.WaitForOneFrame;
        }

        // Stop the audio source
        if (audioSource)
        {
            audioSource.Stop();

            // Reset the audio source volume
            audioSource.volume = startVolume;
        }
    }

    void OnHealthChanged(float damage)
    {
        // The bar is only shown while health is above zero.
        if (healthBar && standard.Health > 0.0f)
        {
            healthBar.Show(damage);
        }

        if (standard.GetPlayer() && standard.GetPlayer().IsLocal() && standard.Health < standard.defaultHealth && GameCamera.instance)
        {
            Color flashColor = standard.Dead ? deathScreenColor : hitScreenColor;
            // Flash opacity equals damage capped at 1, so hits of 1 or more flash fully opaque.
            flashColor.a = Mathf.Min(1.0f, damage);

            GameCamera.instance.Flash(
                flashColor,
                0.1f);
        }
    }
}
