/*
 * Data types shared by the hit and impact code: the EnumFlags marker attribute, the ImpactData
 * record built by Hit.Impact and Hit3D.Impact, its global event wrapper, and the serialisable
 * UnityEvent that Impact exposes as Impacted.
 */
using UnityEngine;

/// <summary>
/// A marker with no data, placed as [EnumFlags] on Impact.Effect.mask.
/// </summary>
public class EnumFlagsAttribute : PropertyAttribute
{
    public EnumFlagsAttribute()
    {

    }
}
public class ImpactData
{
    public GameObject hit;
    public GameObject hitter;
    public Vector2 position;
    public Vector2 normal;
    public Vector2 velocity;
    public float damage;
    public float force;
    public Player damageOwner;
    public bool penetrate;
    public ImpactEffectMask effectMask;
    /// <summary>
    /// Copied from HitData by both Impact helpers after construction.
    /// </summary>
    public int bulletId;
    /// <summary>
    /// Set by the 2D Hit.Impact only; the 3D path leaves it null.
    /// </summary>
    public HitData hitData;

    public ImpactData(GameObject hit, GameObject hitter, Vector2 position, Vector2 normal, Vector2 velocity, float damage, float force, Player damageOwner, bool penetrate, ImpactEffectMask effectMask)
    {
        this.hit = hit;
        this.hitter = hitter;
        this.position = position;
        this.normal = normal;
        this.velocity = velocity;
        this.damage = damage;
        this.force = force;
        this.damageOwner = damageOwner;
        this.penetrate = penetrate;
        this.effectMask = effectMask;
    }
}
public class GlobalImpactEvent : BaseGameEvent
{
    public ImpactData Data { get; private set; }

    public GlobalImpactEvent(GameObject sender, ref ImpactData data) : base(sender)
    {
        // ImpactData is a class, so the event holds the same object the caller keeps using.
        Data = data;
    }

    private GlobalImpactEvent() { }
}
[System.Serializable]
public class ImpactEvent : UnityEngine.Events.UnityEvent<ImpactData> { }
