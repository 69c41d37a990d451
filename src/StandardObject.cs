/*
 * Health and death for a networked game object. Health lives in an ObscuredFloat, set from
 * defaultHealth at start and again after the creation event. Every change ends in RPC_SetHealth,
 * reached locally through SetHealth or broadcast by the server through Master_SetHealth. When
 * health first reaches zero, Die marks the object dead and, on the server, schedules its
 * destruction after deadTime seconds; the IMMEDIATE_DEATH tag forces a zero delay. Creation, death
 * and destruction are announced both through the UnityEvents and through EventAggregator.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using CodeStage.AntiCheat.ObscuredTypes;
using MEC;
using Newtonsoft.Json;

[DisallowMultipleComponent]
public class StandardObject : Modifiable
{
    /// <summary>
    /// Tag strings: the first forces a zero death delay, and the second marks objects GetRidOf has
    /// already handled.
    /// </summary>
    public static readonly string IMMEDIATE_DEATH = "dienow";
    public static readonly string DESTROYED = "destroyed";
    [Header("Set prefab name if map object")]
    public string prefabName;


    [JsonProperty("DefaultHealth"),CustomRange(0.01f,1,0.01f,999)]
    public ObscuredFloat defaultHealth = 1f;
    public float deadTime = 0;

    [HideInInspector]
    public float createTime;

    private Vector3 center;

    private bool customCenter;


    /// <summary>
    /// Falls back to the transform's position until a value is assigned. After that, the stored
    /// point is returned even if the object moves.
    /// </summary>
    public Vector3 Center
    {
        get
        {
            if (customCenter) return center;
            return transform.position;
        }
        set
        {
            center = value;
            customCenter = true;
        }
    }

    public ObscuredFloat Health { get; private set; }
    [ReadOnly]
    public float healthDisplay; // to see in inspector

    public bool Dead { get; private set; }

    [HideInInspector]
    public DieEvent Died;

    [HideInInspector]
    public UnityEvent Destroyed;

    [HideInInspector]
    public HealthEvent HealthChanged;

    private Controls controls;

    private void Awake()
    {
        NetworkObject.AssignEvents(this, WriteCreateData, ReadCreateData); // must be first
        Died = new DieEvent();
        HealthChanged = new HealthEvent();
        Destroyed = new UnityEvent();
    }

    private void Start()
    {
        Health = defaultHealth;
        createTime = Time.time;
        Timing.RunCoroutine(PublishCreated(),Segment.FixedUpdate);
    }

    /// <summary>
    /// Waits one frame after Start before publishing; the null check returns early if the object
    /// was destroyed during that wait.
    /// </summary>
    private IEnumerator<float> PublishCreated() {
        yield return Timing.WaitForOneFrame;
        if (this == null || gameObject == null) yield break;
        EventAggregator.Publish(EventAggregator.Events.StandardObjectCreated, new BaseGameEvent(gameObject));
        Health = defaultHealth; // the object modifiers applied on that event may have changed it
    }

    private void Update()
    {
        healthDisplay = Health;
        if (Maths.Random(10000) == 0) // prevent memory dumping hack to change health
        {
            Health.RandomizeCryptoKey();
            defaultHealth.RandomizeCryptoKey();
        }
    }

    /// <summary>
    /// Skipped while GamesCycle.ChangingLevel is set, so listeners hear nothing about objects torn
    /// down with the level.
    /// </summary>
    private void OnDestroy()
    {
        if (!GamesCycle.ChangingLevel)
        {
            EventAggregator.Publish(EventAggregator.Events.StandardObjectDestroyed, new BaseGameEvent(gameObject));
            Destroyed.Invoke();
        }
    }

    /// <summary>
    /// Creation data carries only the decrypted health. ReadCreateData applies it through
    /// SetHealth, so a received health of zero or less kills the object at once.
    /// </summary>
    private void WriteCreateData(ZionBandwidthOptimizer.BitPacking.BitPacker cd)
    {
        cd.WriteFloat(Health.GetDecrypted());
    }


    private void ReadCreateData(ZionBandwidthOptimizer.BitPacking.BitPacker cd)
    {
        SetHealth( cd.ReadFloat());
    }

    /// <summary>
    /// diff is old minus new, so damage is positive: health going from 1 to 0.25 gives 0.75. An
    /// unchanged value returns before any event fires. Die runs only on the first drop to zero or
    /// below, and only while Players.instance exists; HealthChanged fires after it.
    /// </summary>
    [PunRPC]
    private void RPC_SetHealth(float newHealth, ushort damagePlayerId, float newDeadTime)
    {
        if (newHealth == Health) return;
        float diff = Health - newHealth;
        Health = newHealth;
        deadTime = newDeadTime;

        if (!Dead && Health <= 0 && Players.instance)
            Die(Players.instance.GetPlayerByID(damagePlayerId));

        HealthChanged.Invoke(diff);
    }

    /// <summary>
    /// Local only, with no network call. ushort.MaxValue is sent when there is no player, and the
    /// current deadTime is passed through unchanged.
    /// </summary>
    public void SetHealth(float newHealth, Player player = null)
    {
        RPC_SetHealth(newHealth, player ? player.id : ushort.MaxValue, deadTime);
    }

    /// <summary>
    /// Server only, and any change within 0.001 of the current health is dropped. An object tagged
    /// IMMEDIATE_DEATH gets deadTime 0 before that value goes out in the RPC arguments.
    /// </summary>
    public void Master_SetHealth(float newHealth, Player damagePlayer = null)
    {
        if (!Net.IsServer || Extensions.AlmostEquals(newHealth, Health, 0.001f)) return;
        if (gameObject.HasTag(IMMEDIATE_DEATH) )
            deadTime = 0;
        object[] arg = {newHealth, damagePlayer ? damagePlayer.id : ushort.MaxValue, deadTime};
        NetworkRPC.Call(this, nameof(RPC_SetHealth), arg);
    }

    /// <summary>
    /// Credits the death to the object's own player, or to none if it has no Controls.
    /// </summary>
    public void Master_Death() {
        if (!Net.IsServer) return;
        Master_SetHealth(0, GetPlayer());
    }

    /// <summary>
    /// Adding the tag first makes Master_SetHealth send a zero deadTime.
    /// </summary>
    public void Master_DeathAndDestroy()
    {
        if (!Net.IsServer) return;
        gameObject.AddTag(IMMEDIATE_DEATH);
        Master_Death();
    }

    /// <summary>
    /// Also tags the object IMMEDIATE_DEATH when deadTime is about zero. Only the server schedules
    /// destruction, and only for an object active in the hierarchy; CancelWith stops the wait if
    /// the object goes away first.
    /// </summary>
    private void Die( Player damagePlayer)
    {
        if (this == null || gameObject == null) return; // already destroyed
        this.Dead = true;
        if (Mathf.Approximately(deadTime, 0))
            gameObject.AddTag(IMMEDIATE_DEATH);
        if (Net.IsServer)
         if ( gameObject.activeInHierarchy)
            Timing.RunCoroutine(DestroyInTime(deadTime).CancelWith(gameObject));
        Died.Invoke(this, damagePlayer);
        EventAggregator.Publish(EventAggregator.Events.GlobalDie, new GlobalDieEvent(gameObject,damagePlayer));
    }

    private IEnumerator<float> DestroyInTime(float secs)
    {
        yield return Timing.WaitForSeconds(secs);
        if (this != null && Prefabs.instance && gameObject) {
            Prefabs.instance.Master_Destroy(gameObject);
        }
    }
    public int GetPlayerID()
    {
        // Caches the Controls component. When there is none, the lookup repeats on each call and
        // -1 is returned.
        if (controls == null) controls = GetComponent<Controls>();
        if (controls) return controls.GetPlayerId();
        return -1;
    }

    public Player GetPlayer()
    {
        if (controls == null) controls = GetComponent<Controls>();
        if (controls) return controls.player;
        return null;
    }

    public float GetTimeSinceCreated()
    {
        return Time.time - createTime;
    }

    /// <summary>
    /// Both objects need a StandardObject, since the result of GetComponent is used without a
    /// check.
    /// </summary>
    public static bool IsSameKindOfObject(GameObject obj1, GameObject ob2)
    {
        return obj1.GetComponent<StandardObject>().prefabName == ob2.GetComponent<StandardObject>().prefabName;
    }

    /// <summary>
    /// The DESTROYED tag makes repeat calls return early. DestroyImmediate removes the object
    /// within this call, so its OnDestroy handlers run before GetRidOf returns.
    /// </summary>
    public static void GetRidOf(GameObject go)
    {
        if (go == null || go.HasTag(DESTROYED)) return;
        go.AddTag(IMMEDIATE_DEATH);
        go.AddTag(DESTROYED);
        DestroyImmediate(go);
    }

}
