/*
 * Runs a character's grenade throw as the step sequence Nothing, Take, Took, Aim, Throw and back
 * to Nothing, advanced in FixedUpdate and by RPCs. The locally authoritative controller starts a
 * take when the item input is held and grenades remain; RPC_StartTakeGrenade stamps the time and
 * spends a grenade. Partway through the take, Master_CreateGrenade spawns a networked grenade, and
 * InitGrenade parents it to the hand with physics off. Releasing the input during Aim starts the
 * throw. After throwGrenadeSecs the owner computes a launch position and velocity and sends
 * RPC_ThrowGrenade, which frees the grenade via NullGrenade and applies lag values. Counts and
 * prefab name travel in create data and RPC_SetGrenades.
 */
using CodeStage.AntiCheat.ObscuredTypes;
using Newtonsoft.Json;
using UberAudio;
using UnityEngine;

public class GostekGrenade : Modifiable
{
    [JsonProperty("ThrowSpeed")]
    public ObscuredFloat throwSpeed = 27;
    [JsonProperty("ThrowForceTimeWindow")]
    public ObscuredFloat throwForceTimeWindow = 0.5f; //seconds to hold to throw max distance
    [JsonProperty("ThrowerVelocityMultiplier")]
    public ObscuredFloat throwerVelocityMultiplier = 1.5f; //how much thrower velocity is added
    [JsonProperty("ThrowerAddVelocityPercent")]
    public ObscuredFloat throwerAddVelocityPercent = 0.5f; //how much thrower velocity is added
    [JsonProperty("TakeGrenadeSecs")]
    public ObscuredFloat takeGrenadeSecs = 0.25f;
    [JsonProperty("ThrowGrenadeSecs")]
    public ObscuredFloat throwGrenadeSecs = 0.15f;
    public string grenadePrefabName = "RGD5";
    public int grenadesMax = 3;
    /// <summary>
    /// Copied into grenadesAmount in Awake.
    /// </summary>
    public int grenadesOnSpawn;

    [HideInInspector]
    public ObscuredInt grenadesAmount;
    /// <summary>
    /// Point names looked up on the loaded model's PointsOfInterest; FixedUpdate does nothing until
    /// both resolve.
    /// </summary>
    public string aimOriginPoint = "neck";
    public string holderPoint = "left hand";
    public string emptySound = "NoAmmo";

    [HideInInspector]
    public Transform aimOrigin;
    [HideInInspector]
    public Transform holder;

    [HideInInspector]
    public Step step;
    /// <summary>
    /// Set when the take starts; also the start of the throw-strength ramp.
    /// </summary>
    float takeGrenadeTime;
    float throwGrenadeTime;
    [HideInInspector]
    public GameObject grenade;
    [HideInInspector]
    public StandardObject standard;

    Controls controls;
    GostekMelee gostekMelee;
    GostekWeapon gostekWeapon;
    GostekAppearance gostekAppearance;
    Rigidbody2D body;
    GostekMovement gostekMovement;

    void Awake()
    {
        controls = GetComponent<Controls>();
        gostekMelee = GetComponent<GostekMelee>();
        gostekWeapon = GetComponent<GostekWeapon>();
        standard = GetComponent<StandardObject>();
        body = GetComponent<Rigidbody2D>();
        gostekMovement = GetComponent<GostekMovement>();
        NetworkObject.AssignEvents(this, WriteCreateData, ReadCreateData);

        gostekAppearance = GetComponentInChildren<GostekAppearance>();
        if (gostekAppearance)
        {
            gostekAppearance.OnModelLoaded.AddListener(OnModelLoaded);
        }

        grenadesAmount = grenadesOnSpawn;
    }

    void OnModelLoaded(GameObject m)
    {
        aimOrigin = m.GetComponent<PointsOfInterest>().GetTransformByName(aimOriginPoint);
        holder = m.GetComponent<PointsOfInterest>().GetTransformByName(holderPoint);
    }

    public void WriteCreateData(ZionBandwidthOptimizer.BitPacking.BitPacker cd)
    {
        // Amount and max are written as 16-bit values; ReadCreateData must read the same fields in
        // the same order.
        cd.WriteUShort((ushort)(int)grenadesAmount);
        cd.WriteUShort((ushort)grenadesMax);
        cd.WriteStringASCII(grenadePrefabName);
    }

    public void ReadCreateData(ZionBandwidthOptimizer.BitPacking.BitPacker cd)
    {
        grenadesAmount = cd.ReadUShort();
        grenadesMax = cd.ReadUShort();
        grenadePrefabName = cd.ReadStringASCII();
    }

    void FixedUpdate()
    {
        if (aimOrigin == null || holder == null) return;

        // Only the locally authoritative controller starts a take, and only from Nothing.
        if (step == Step.Nothing && controls.IsLocalAuthority())
        {
            if (controls.IsPressed(InputCode.Item) && !gostekMovement.IsStunned())
            {
                if ((int)grenadesAmount > 0)
                {
                    if (gostekWeapon.weapon)
                    {
                        gostekWeapon.weapon.CancelReload();
                    }
                    NetworkRPC.Call(this, "RPC_StartTakeGrenade");
                }
                else if (controls.JustPressed(InputCode.Item))
                {
                    AudioManager.Instance.Play(emptySound, null);
                }
            }
        }

        // The grenade spawns halfway through the take, earlier by the thrower's lag:
        // takeGrenadeSecs 0.25 with 0.05 s lag spawns after 0.075 s.
        if (grenade == null && step == Step.Take && Time.time - takeGrenadeTime >= (float)takeGrenadeSecs * 0.5f - AntiLag.GetLagSecs(controls.player))
        {
            Master_CreateGrenade();
            step = Step.Took;
        }

        if (step == Step.Took && Time.time - takeGrenadeTime >= (float)takeGrenadeSecs)
        {
            step = Step.Aim;
        }

        // Aim lasts for as long as the item input stays held.
        if (step == Step.Aim && controls.IsLocalAuthority() && !controls.IsPressed(InputCode.Item))
        {
            NetworkRPC.Call(this, "RPC_StartThrowGrenade");
        }

        if (step == Step.Throw && controls.IsLocalAuthority() && Time.time - throwGrenadeTime >= (float)throwGrenadeSecs && grenade)
        {
            var pos = (Vector2)grenade.transform.position;
            var dir = (Vector2)((Vector3)controls.input.aimWorld - aimOrigin.position).normalized;
            var vel = body.velocity;
            // Strength ramps with time since the take began, minus throwGrenadeSecs, over window
            // plus throwGrenadeSecs, capped at 1. With defaults, 0.475 s gives (0.475-0.15)/0.65 =
            // 0.5, or speed 13.5, and 0.8 s gives the full 27.
            float spdMult = (float)throwSpeed * Mathf.Min(((Time.time - (takeGrenadeTime + (float)throwGrenadeSecs)) / ((float)throwForceTimeWindow + (float)throwGrenadeSecs)), 1f);
            // Zero when the thrower moves away from the aim direction, so only aligned movement
            // adds the bonus below.
            float dot = Mathf.Max(0, Vector2.Dot(dir.normalized, vel.normalized));
            // Launch is aim speed, plus half the thrower's velocity, plus an aligned bonus of dot
            // × speed × 0.5 × 1.5 along the aim.
            var velocity = dir * spdMult + vel * (float)throwerAddVelocityPercent + dir * dot * vel.magnitude * 0.5f * (float)throwerVelocityMultiplier;
            // The start is nudged 0.1 along the aim plus one step of the thrower's motion.
            pos += dir * 0.1f + vel * Time.fixedDeltaTime;
            NetworkRPC.Call(this, "RPC_ThrowGrenade", pos, velocity, controls.input.aimWorld.GetDecrypted());
        }
    }

    public bool IsThrowingGrenade()
    {
        return step != Step.Nothing;
    }

    [PunRPC]
    void RPC_StartTakeGrenade()
    {
        // Runs on each receiver, so every copy starts its timers and spends the grenade together.
        step = Step.Take;
        takeGrenadeTime = Time.time;
        grenadesAmount = grenadesAmount - 1;
    }

    void Master_CreateGrenade()
    {
        Prefabs.instance.Master_InstantiateOnNetwork(new InstantiateParams
        {
            prefabName = grenadePrefabName,
            pos = holder.position,
            preSendInit = InitGrenade
        });
    }

    /// <summary>
    /// Passed as preSendInit. It falls back to the character's transform without a hand point,
    /// turns the grenade's physics off, and makes it ignore the thrower's collider.
    /// </summary>
    public void InitGrenade(GameObject g)
    {
        if (holder == null) holder = transform;
        grenade = g;
        grenade.transform.parent = holder;
        grenade.transform.position = holder.position;
        grenade.GetComponent<Grenade>().grenadeHolder = this;
        grenade.GetComponent<Explosion>().damageOwner = controls.player;
        Helper.SetPhysics(grenade, false);
        Physics2D.IgnoreCollision(gostekMovement.col, grenade.GetComponent<Collider2D>());
    }

    [PunRPC]
    void RPC_StartThrowGrenade()
    {
        step = Step.Throw;
        throwGrenadeTime = Time.time;
        AudioManager.Instance.Play("Grenade:Throw", gameObject);
    }

    [PunRPC]
    void RPC_ThrowGrenade(Vector2 throwPos, Vector2 throwVel, Vector2 aimPos)
    {
        if (!grenade)
        {
            return;
        }
        var g = grenade;
        var grenadeComp = g.GetComponent<Grenade>();
        NullGrenade();
        grenadeComp.startPos = throwPos;
        grenadeComp.aimPos = aimPos;
        if (controls.player)
        {
            if (controls.player.IsLocal())
            {
                grenadeComp.GetComponent<RigidbodyPump>().recSignificance *= 20;
            }
            else if (Net.IsServer)
            {
                grenadeComp.lagSecs = AntiLag.GetLagSecs(controls.player);
            }
            else
            {
                grenadeComp.lagSecs = (AntiLag.GetLagSecs(controls.player) + AntiLag.GetLagSecs(Players.instance.GetLocalPlayer())) + SmoothSync.interpolationBackTime;
            }
            if (!Net.IsServer)
            {
                grenadeComp.cookTime += AntiLag.GetLagSecs(Players.instance.GetLocalPlayer());
            }
        }
        var b = g.GetComponent<Rigidbody2D>();
        b.transform.position = b.position = throwPos;
        b.velocity = throwVel;
        b.angularVelocity = 0;
    }

    /// <summary>
    /// Ends the sequence only while a grenade is held: it unparents it and turns physics back on.
    /// </summary>
    public void NullGrenade()
    {
        if (grenade)
        {
            step = Step.Nothing;
            grenade.transform.parent = null;
            Helper.SetPhysics(grenade, true);
            grenade = null;
        }
    }

    [PunRPC]
    void RPC_SetGrenades(ushort amount, ushort max, string prefab)
    {
        grenadesAmount = amount;
        grenadesMax = max;
        grenadePrefabName = prefab;
    }

    public enum Step
    {
        Nothing,
        Take, Took,
        Aim, Throw
    }
}
