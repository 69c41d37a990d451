/*
 * Turns impacts on this object into networked health changes. On the server, OnImpact computes the
 * new health from the damage and sends a reliable Hit message. That message carries the new health
 * with the hit position, normal, velocity, damage owner, effects, bullet id and penetration.
 * Clients instead clear the impact's effect mask and stop. ImHit applies the given health to the
 * StandardObject or construct constraint, plays hit effects and, on clients, drops a
 * non-penetrating bullet. Health changes show the health bar, flash the local player's screen and
 * play the hit sound.
 */
using Newtonsoft.Json;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Serialization;

[DisallowMultipleComponent]
public class StandardHit : Modifiable
{
    [JsonProperty("HitSound")]
    public string hitSound = "";
    private Color hitScreenColor = Color.red;
    private Color deathScreenColor = Color.black;

    private StandardObject standard;
    private Impact impact;
    private HealthBar healthBar;
    private ConstructBody cbody;

    private void Awake()
    {
        standard = GetComponentInParent<StandardObject>();
        impact = GetComponentInParent<Impact>();
        healthBar = GetComponentInChildren<HealthBar>();
        cbody = GetComponent<ConstructBody>();
    }

    private void Start()
    {
        if (impact)
        {
            impact.Impacted.AddListener(OnImpact);
        }

        if (standard)
        {
            standard.Died.AddListener(OnDied);
            standard.HealthChanged.AddListener(OnHealthChanged);
        }
    }

    private void OnDestroy()
    {
        if (impact && impact.Impacted != null)
        {
            impact.Impacted.RemoveListener(OnImpact);
        }

        if (standard)
        {
            standard.Died.RemoveListener(OnDied);
        }
    }

    /// <summary>
    /// StandardObject health takes priority over the construct constraint's, and with neither the
    /// health is 0.
    /// </summary>
    private float GetHealth()
    {
        if (standard) return standard.Health;
        if (cbody) return cbody.constraint.health;
        return 0;
    }

    /// <summary>
    /// Returns the network id if present, or else the constraint's refId; ushort.MaxValue means no
    /// id and suppresses the hit message.
    /// </summary>
    private ushort GetId()
    {
        if (!net)
        {
            if (!cbody) return ushort.MaxValue;
            return cbody.constraint.refId;
        }
        return net.Id;
    }

    private void OnDied(StandardObject died, Player damageOwner)
    {
        gameObject.layer = LayerMask.NameToLayer("Dead");
    }

    private void OnHealthChanged(float damage)
    {
        if (healthBar && standard.Health > 0)
        {
            healthBar.Show(damage, false);
        }

        if (standard.GetPlayer() && standard.GetPlayer().IsLocal())
        {
            var col = standard.Dead ? deathScreenColor : hitScreenColor;
            // Flash opacity equals the damage capped at 1; for example, damage 0.3 gives alpha 0.3
            // and damage 5 gives 1.
            col.a = Mathf.Min(1f, damage);
            GameCamera.instance.Flash(col, 0.1f);
        }

        if (!string.IsNullOrEmpty(hitSound))
            UberAudio.AudioManager.Instance.Play(hitSound, null, true);
    }

    public void OnImpact(ImpactData data)
    {
        if (standard && standard.Dead)
        {
            return;
        }

        if (!Net.IsServer)
        {
            // Clients clear the effect mask on the impact data and change no health here.
            data.effectMask = ImpactEffectMask.None;
            return;
        }

        float health = GetHealth();
        float newHealth = health - data.damage;

        // Changes within 0.001 are ignored, so zero-damage hits send nothing.
        if (newHealth.AlmostEquals(health, 0.001f))
        {
            return;
        }

        var id = GetId();
        if (id != ushort.MaxValue)
        {
            Pump.temp.Clear();
            // The leading bool records whether a ConstructBody is present.
            Pump.temp.WriteBool(cbody != null);
            Pump.temp.WriteUShort(id);
            Pump.temp.WriteFloat(newHealth);
            Pump.temp.WriteFloat(data.position.x);
            Pump.temp.WriteFloat(data.position.y);
            Pump.temp.WriteFloat(data.normal.x);
            Pump.temp.WriteFloat(data.normal.y);
            Pump.temp.WriteFloat(data.velocity.x);
            Pump.temp.WriteFloat(data.velocity.y);
            // Without a damage owner, Net.All is written as the owner id.
            Pump.temp.WriteUShort(data.damageOwner ? data.damageOwner.id : Net.All);
            Pump.temp.WriteInt((int)data.effectMask);
            Pump.temp.WriteInt(data.bulletId);
            Pump.temp.WriteBool(data.penetrate);
            GameClient.instance.Send(Net.Events.Hit, Pump.temp.Pack(), Net.SendFlags.Reliable);
        }
    }

    public void ImHit(float newHealth, Vector2 hitPos, Vector2 normal, Vector2 velocity, ushort damageOwnerId, ImpactEffectMask effectsMask, int bulletId, bool penetrate)
    {
        if (standard)
        {
            standard.SetHealth(newHealth, Players.instance.GetPlayerByID(damageOwnerId));
        }

        if (cbody)
        {
            cbody.constraint.SetHealth(newHealth);
        }

        // Effect strength uses the square root of speed; for example, a speed of 16 gives 4.
        var velMag = Mathf.Sqrt(velocity.magnitude);
        impact.HitEffects(hitPos, velMag, normal, impact.GetRotation(normal, velocity), effectsMask);

        if (Net.IsClient && !penetrate)
        {
            StandardBullet.RemoveFromBulletList(bulletId, hitPos, true);
        }
    }
}
