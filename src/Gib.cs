/*
 * Breaks an object apart when its StandardObject reports death. It spawns gib prefabs around it,
 * stops the original's physics, collider and skinned meshes, bursts its particle systems and plays
 * a sound. The listener is added in Awake and removed in OnDestroy.
 */
using UnityEngine;

public class Gib : MonoBehaviour {
    public bool gibOnDie = true;
    public ParticleSystem system;
    public string gibSound = "Sheep:Die";
    public GameObject[] gibs;
    public float explosionForce = 100;
    public float upwardExplosionModifier = 10;
    public float secsToStay = 4;

    private StandardObject standard;

    private void Awake() {
        standard = GetComponent<StandardObject>();
        standard.Died.AddListener(OnDied);
    }

    private void OnDestroy() {
        standard.Died.RemoveListener(OnDied);
    }

    private void OnDied(StandardObject died, Player damageOwner) {
        if (!gibOnDie) {
            return;
        }

        Collider2D collider = GetComponent<Collider2D>();
        Rigidbody2D body = GetComponent<Rigidbody2D>();

        foreach (var item in gibs) {
            // Each gib starts at a random point within the collider's bounds, or at the centre
            // when there is no collider, with a random rotation.
            GameObject gib = Instantiate(item, transform.position + (collider != null ? new Vector3(Random.Range(-collider.bounds.extents.x, collider.bounds.extents.x), Random.Range(-collider.bounds.extents.y, collider.bounds.extents.y)) : Vector3.zero), Quaternion.Euler(Maths.Random(360), Maths.Random(360), Maths.Random(360)));
            Rigidbody gibBody = gib.GetComponent<Rigidbody>();
            // Gibs use 3D rigidbodies: they inherit the 2D body's velocity and are pushed out from
            // the centre with a radius equal to the collider's width.
            if (gibBody && body) {
                gibBody.velocity += body.velocity.AsVector3();
                if (collider != null) {
                    gibBody.AddExplosionForce(explosionForce, transform.position, collider.bounds.size.x, upwardExplosionModifier);
                }
            }

            Destroy(gib, secsToStay);
        }

        if (GetComponent<Rigidbody2D>()) {
            GetComponent<Rigidbody2D>().simulated = false;
        }

        if (GetComponent<Collider2D>()) {
            GetComponent<Collider2D>().enabled = false;
        }

        foreach (var meshRenderer in GetComponentsInChildren<SkinnedMeshRenderer>()) {
            meshRenderer.enabled = false;
        }

        // Each system emits its first burst's maximum count, so every system needs at least one
        // burst configured.
        system.Emit((int)system.emission.GetBurst(0).maxCount);

        foreach (var item in system.GetComponentsInChildren<ParticleSystem>()) {
            item.Emit((int)item.emission.GetBurst(0).maxCount);
        }

        // The particle object is detached so it keeps playing apart from this object, and it is
        // destroyed after its main duration.
        system.transform.parent = null;
        Destroy(system.gameObject, system.main.duration);

        UberAudio.AudioManager.Instance.Play(gibSound, gameObject, true);
    }
}
