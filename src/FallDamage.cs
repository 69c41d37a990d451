/*
 * Lowers health when this object hits something on damageLayers hard enough, after at least
 * minFallSecs without such a hit. Every hit on those layers restarts the timer, and Start starts
 * it too, so nothing is damaged in the first minFallSecs.
 */
using UnityEngine;

[DisallowMultipleComponent]
public class FallDamage : MonoBehaviour {
    public LayerMask damageLayers;
    public float minDamageVelocity = 10;
    public float minFallSecs = 2;
    public float fallDamageModifer = 0.035f;

    private float timeSinceLastCollision;
    private int collisions;
    private Collider2D collider;
    private Rigidbody2D body;
    private StandardObject standard;

    private void Awake() {
        collider = GetComponent<Collider2D>();
        body = GetComponent<Rigidbody2D>();
        standard = GetComponent<StandardObject>();
    }

    private void Start() {
        timeSinceLastCollision = Time.time;
    }

    private void OnCollisionEnter2D(Collision2D col) {
        if (Helper.IsInLayer(damageLayers, col.gameObject.layer)) {
            collisions++;
            // Of the two colliders in the pair, the one outside this object's root hierarchy is
            // passed on, and its layer is checked again.
            Damage(col.relativeVelocity, col.otherCollider.transform.root == collider.transform.root ? col.collider : col.otherCollider);
            timeSinceLastCollision = Time.time;
        }
    }

    private void OnCollisionExit2D(Collision2D col) {
        if (Helper.IsInLayer(damageLayers, col.gameObject.layer)) {
            collisions--;
        }
    }

    private void Damage(Vector2 vel, Collider2D col) {
        // Damage grows with squared speed: a 12 unit/s impact passes the threshold of 10 and
        // removes 144 * 0.035 = 5.04 health.
        if (Helper.IsInLayer(damageLayers, col.gameObject.layer) && Time.time - timeSinceLastCollision > minFallSecs && vel.sqrMagnitude > minDamageVelocity * minDamageVelocity) {
            standard.Master_SetHealth(standard.Health - vel.sqrMagnitude * fallDamageModifer, null);
        }
    }
}
