/*
 * Gives an object hit points that only the server lowers from Impact events. Hits at or below
 * fromDamage are ignored. When health reaches zero, the object breaks through its Break component
 * and reports the new health to its StandardObject.
 */
using UnityEngine;

public class Health : MonoBehaviour
{
    public float defaultHealth = 1f;
    public bool setChildren;
    float health;
    /// <summary>
    /// Threshold: only hits whose damage is strictly greater than this count. With setChildren, it
    /// is copied to every Health in the children.
    /// </summary>
    public float fromDamage;

    [System.NonSerialized]
    public float lastDamage;
    [System.NonSerialized]
    public Vector2 lastPosition;

    Impact impact;
    Break breakComp;
    StandardObject standard;

    void Awake()
    {
        impact = GetComponent<Impact>();
        breakComp = GetComponent<Break>();
        standard = GetComponent<StandardObject>();
        if (setChildren)
        {
            foreach (Health health in GetComponentsInChildren<Health>())
            {
                health.fromDamage = fromDamage;
            }
        }
    }

    void Start()
    {
        // Health is reset from defaultHealth in Start, so Awake must not rely on it.
        health = defaultHealth;
        if (Net.IsServer && impact)
            impact.Impacted.AddListener(OnImpact);
    }

    public void OnImpact(ImpactData data)
    {
        if (!Net.IsServer)
            return;

        if (data.damage > fromDamage)
        {
            // The full damage is subtracted, not the part above the threshold: with default 1 and
            // fromDamage 0.5, two hits of 0.6 leave 0.4 and then -0.2, which breaks the object.
            health -= data.damage;
            if (health <= 0f)
            {
                lastDamage = data.damage;
                lastPosition = data.position;
                if (breakComp)
                {
                    breakComp.Explode(lastPosition, lastDamage);
                    // Disabling does not detach the listener, so later impacts still run this
                    // method.
                    enabled = false;
                }
                if (standard)
                {
                    standard.Master_SetHealth(health, null);
                }
            }
        }
    }
}
