/*
 * Plays impact effects and an optional drop sound the first time a fallen chunk hits something
 * that has an Impact component, either on that collider or on its parent. After that it stops.
 */
using UnityEngine;
using UberAudio;

public class BrokenChunk : MonoBehaviour
{
    public string dropSound;
    bool effected;
    Collider collider;
    void Awake()
    {
        collider = GetComponent<Collider>();
    }

    void OnCollisionEnter(Collision col)
    {
        if (effected)
            return;

        // The first contact is used, and whichever of its two colliders is not this chunk's own is
        // taken as the thing it hit.
        var other = (collider == col.GetContact(0).thisCollider ? col.GetContact(0).otherCollider : col.GetContact(0).thisCollider);
        var impact = other.GetComponent<Impact>();
        if (impact == null && other.transform.parent)
            impact = other.transform.parent.GetComponent<Impact>();

        if (impact && !FracturedObject.LimitEffects())
        {
            impact.HitEffects(col.GetContact(0).point, col.relativeVelocity.magnitude, col.GetContact(0).normal, Quaternion.identity, ImpactEffectMask.Collide);
            if (!string.IsNullOrEmpty(dropSound))
                AudioManager.Instance.Play(dropSound, gameObject, true);
            effected = true;
            enabled = false;
        }
    }
}
