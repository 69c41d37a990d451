/*
 * Plays bump sounds and impact effects when this 2D body starts touching something, and drives a
 * scrape sound with periodic scrape puffs from contact speed. Each entry in effects picks its
 * sounds by the other object's layer. OnCollisionEnter2D filters contacts by contact count, a
 * per-object cooldown, the previous impact normal and speed, then hands a volume to PlaySound,
 * which adds a further throttle shared by every instance through static fields. Scrape and
 * ScrapeExit share scrapeEmitter and scrapeCollider, so one scrape sound at a time belongs to one
 * collider.
 */
using System;
using UnityEngine.Audio;
using UnityEngine;
using UberAudio;

[DisallowMultipleComponent]
public class CollisionEffects : Modifiable {
    [Serializable]
    public class Effect {
        public LayerMask collisionLayer;
        public string bumpSound;
        public string smallBumpSound;
        public string scrapeSound;
    }

    public ImpactEffectMask impactEffectMask;
    public ImpactEffectMask scrapeEffectMask;

    public bool bump = true;
    public bool scrape = true;
    public bool limitEffects = true;

    public Effect[] effects;
    /// <summary>
    /// Relative speed is scaled by this for both bump volume and impact effect size.
    /// </summary>
    private float bumpVelocityCoef = 0.2f;
    private float minBumpVelocity = 0.15f;
    private float smallBumpVelocity = 0.8f;

    /// <summary>
    /// Cooldown used by the bump check; Awake copies minTimeBetweenSounds into it.
    /// </summary>
    private float modTimeBetweenSounds = 0;
    private float minTimeBetweenSounds = 0.3f;
    /// <summary>
    /// Static, so this gap and lastGeneralSoundTime are shared by every CollisionEffects instance.
    /// </summary>
    private static float minGeneralTimeBetweenSounds = 0.05f;
    private float lastDropSoundTime = 0;
    private static float lastGeneralSoundTime = 0;

    private float minScrapeVelocity = 0.5f;
    /// <summary>
    /// Counts scrape updates so puffs fire only on every scrapePuffLimitStep-th one.
    /// </summary>
    private int scrapePuffLimiter = 0;
    private int scrapePuffLimitStep = 3;
    private AudioEmitter scrapeEmitter;
    private Collider2D scrapeCollider;

    private void Awake() {
        modTimeBetweenSounds = minTimeBetweenSounds;
    }

    private int collidedCount;
    private Vector2 lastImpactNormal;

    private void OnCollisionEnter2D(Collision2D col) {
        if (Net.IsDedicated) {
            return;
        }
        collidedCount++;
        float timeSinceDropSound = Time.time - lastDropSoundTime;

        // After 1.5 s without a bump, the stored normal is halved on each new contact. A unit
        // normal (0,1) becomes (0,0.5): its squared length 0.25 is not under 0.1, and a
        // same-direction dot of 0.5 is not under 0.5, so it still blocks. A second halving gives
        // 0.0625, which clears the check.
        if (timeSinceDropSound > 1.5f) {
            lastImpactNormal *= 0.5f;
        }
        // Only the first of overlapping contacts can bump, and a contact along nearly the same
        // normal as the last bump is ignored until the stored normal decays.
        if (collidedCount <= 1 && bump && timeSinceDropSound > modTimeBetweenSounds
            && (lastImpactNormal.sqrMagnitude < 0.1f || Vector2.Dot(lastImpactNormal, col.GetContact(0).normal) < 0.5f)
            ) {
            Vector2 relativeVel = col.relativeVelocity;
            float magnitude = relativeVel.magnitude;
            if (magnitude > minBumpVelocity) {
                // Rejects glancing contacts: the unit relative velocity must line up with the
                // contact normal by more than 0.1.
                if (Vector2.Dot(col.relativeVelocity.normalized, col.GetContact(0).normal) > 0.1f) {
                    Impact hit = col.collider.GetComponentInChildren<Impact>();
                    foreach (Effect group in effects) {
                        if (Helper.IsInLayer(group.collisionLayer, col.gameObject.layer)) {
                            // hit is cleared after use, so the impact effect runs once even when
                            // several groups match; a sound still plays for each matching group.
                            if (hit && impactEffectMask != ImpactEffectMask.None) {
                                hit.HitEffects(col.GetContact(0).point, Mathf.Sqrt(magnitude) * bumpVelocityCoef, col.GetContact(0).normal, transform.rotation, impactEffectMask);
                                hit = null;
                            }
                            // Magnitude 3 gives volume 0.6 and an effect size of sqrt(3)*0.2 ≈
                            // 0.35. Above magnitude 0.8 the full bump sound is chosen instead of
                            // the small one.
                            float soundVolume = Mathf.Min(1, magnitude * bumpVelocityCoef);
                            PlaySound(magnitude > smallBumpVelocity ? group.bumpSound : group.smallBumpSound, soundVolume);
                            // The cooldown restarts here even if PlaySound then drops the sound.
                            lastDropSoundTime = Time.time;
                            lastImpactNormal = col.GetContact(0).normal;
                        }
                    }
                }
            }
        }
    }

    private void OnCollisionExit2D(Collision2D col) {
        collidedCount--;
    }

    private void Scrape(Collision2D col) {
        Vector2 relativeVel = col.relativeVelocity;
        float magnitude = relativeVel.magnitude;

        if (scrape) {
            // A new emitter starts only when none exists or the contact is a different collider;
            // the first group whose layer matches and has a scrape sound wins.
            if (!scrapeEmitter || scrapeCollider != col.collider) {
                foreach (Effect group in effects) {
                    if (Helper.IsInLayer(group.collisionLayer, col.gameObject.layer) && !string.IsNullOrEmpty(group.scrapeSound)) {
                        if (scrapeEmitter) {
                            AudioManager.Instance.Stop(scrapeEmitter);
                        }
                        scrapeCollider = col.collider;
                        scrapeEmitter = AudioManager.Instance.Play(group.scrapeSound, gameObject, true);
                        break;
                    }
                }
            }
            if (scrapeEmitter && scrapeCollider == col.collider && scrapeEffectMask != ImpactEffectMask.None) {
                // Volume grows with speed: magnitude 25 gives 0.5, and it reaches 1 at 50.
                scrapeEmitter.SetVolume(Mathf.Min(0.02f * magnitude, 1));
                scrapePuffLimiter++;
                // With a step of 3, puffs fire on every third update while speed stays above
                // minScrapeVelocity.
                if (magnitude > minScrapeVelocity && scrapePuffLimiter % scrapePuffLimitStep == 0) {
                    Impact hit = col.collider.GetComponentInChildren<Impact>();
                    if (hit) {
                        hit.HitEffects(col.GetContact(0).point, magnitude * bumpVelocityCoef, col.GetContact(0).normal, transform.rotation, scrapeEffectMask);
                    }
                }
            }
        }
        // Slowing below minScrapeVelocity stops the sound even if contact continues, so the next
        // faster update starts a fresh emitter.
        if (magnitude < minScrapeVelocity && (scrapeEmitter)) {
            AudioManager.Instance.Stop(scrapeEmitter);
            scrapeEmitter = null;
        }
    }

    private void ScrapeExit(Collision2D col) {
        // Ends the scrape only for the collider that owns the emitter; leaving any other collider
        // leaves it running.
        if (scrapeEmitter && scrapeCollider == col.collider) {
            AudioManager.Instance.Stop(scrapeEmitter);
            scrapeEmitter = null;
        }
    }

    private void PlaySound(string sound, float volume) {
        // Volumes of 0.05 or less are dropped, which with the 0.2 coefficient means bump speeds up
        // to 0.25.
        if (volume > 0.05f) {
            if (Time.time - lastGeneralSoundTime > minGeneralTimeBetweenSounds) {
                AudioEmitter emitter = UberAudio.AudioManager.Instance.Play(sound, gameObject, true);
                if (emitter) {
                    // The requested volume scales the emitter's existing volume rather than
                    // replacing it.
                    emitter.SetVolume(emitter.GetVolume() * volume);
                }
                lastGeneralSoundTime = Time.time;
            }
        }
    }
}
