/*
 * Turns the creature into a loose physics body when its StandardObject reports death. It
 * subscribes to Died in Start and unsubscribes on destroy.
 */
using UnityEngine;
using UnityEngine.Events;

[DisallowMultipleComponent]
public class StworekHit : MonoBehaviour {
    private StworekMovement movement;
    private Collider2D collider;
    private Rigidbody2D body;
    private StandardObject standard;

    private void Awake() {
        movement = GetComponent<StworekMovement>();
        collider = GetComponent<Collider2D>();
        body = GetComponent<Rigidbody2D>();
        standard = GetComponent<StandardObject>();
    }

    private void Start() {
        standard.Died.AddListener(OnDied);
    }

    private void OnDestroy() {
        standard.Died.RemoveListener(OnDied);
    }

    /// <summary>
    /// Frees rotation and restores gravity so the body tumbles. It then moves the body to the Dead
    /// layer and disables both movement and the collider.
    /// </summary>
    private void OnDied(StandardObject died, Player damageOwner) {
        body.freezeRotation = false;
        body.gravityScale = 1f;
        body.angularDrag = 0.05f;
        gameObject.layer = LayerMask.NameToLayer("Dead");
        movement.enabled = false;
        collider.enabled = false;
    }
}
