/*
 * Plays particles and sounds when an object is hit and passes the hit on to listeners. Hit
 * publishes a global impact event, invokes Impacted, then calls HitEffects with the effect mask.
 * HitEffects filters each configured Effect by its rate limit, mask, family filter and the
 * object's dead state, then spawns a pooled particle and a sound, either at once or after a delay.
 * Objects with no effects of their own take the Map's effect list.
 */
using MEC;
using System;
using System.Collections.Generic;
using UberAudio;
using UnityEngine;

[DisallowMultipleComponent]
public class Impact : MonoBehaviour
{
    [Serializable]
    public class Effect
    {
        /// <summary>
        /// One prefab is chosen at random for each play.
        /// </summary>
        public GameObject[] particle;
        public string sound;
        /// <summary>
        /// Cap on sounds of this name that are still playing from this Impact; zero or less means
        /// no cap.
        /// </summary>
        public int maxPlayedSounds;

        [SerializeField, EnumFlags]
        public ImpactEffectMask mask;

        public float delaySecs;
        /// <summary>
        /// Spread of the delay: delaySecs 1 and 0.2 give a random delay from 0.8 to 1.2 seconds.
        /// </summary>
        public float variancePercent;

        [NonSerialized]
        public float lastTime;
        /// <summary>
        /// Minimum gap between plays; lastTime is only updated when a particle is spawned.
        /// </summary>
        public float onceEverySecs;
    }

    /// <summary>
    /// Emitters per sound name, so PlayLimitedSound can count the ones still playing.
    /// </summary>
    public class Sounds : Dictionary< string, List<AudioEmitter> > { }

    public bool normalFromVelocity;
    public List<Effect> effects;

    [HideInInspector]
    public ImpactEvent Impacted;

    // cache
    StandardObject standard;
    Sounds sounds;

    void Awake()
    {
        // Created in Awake so Health can subscribe in Start.
        Impacted = new ImpactEvent();

        standard = GetComponent<StandardObject>();

        sounds = new Sounds();
    }
	
	public bool takeDefault = true;
	
	void Start()
	{
		if (takeDefault && effects.Count == 0)
		{
			Map map = GameObject.FindObjectOfType<Map>();
			
			if (map)
			{
				Impact mapImpact = map.GetComponent<Impact>();
				
				if (mapImpact)
				{
					// The list is shared with the map's Impact, so lastTime limits also apply
					// across both.
					effects = mapImpact.effects;
				}
			}
		}
	}

    public Quaternion GetRotation( Vector2 normal, Vector2 velocity )
    {
        // A zero normal gives identity. Otherwise the effect faces against the velocity, or
        // halfway between the normal and the reversed velocity.
        return normal.sqrMagnitude > 0 ? Quaternion.LookRotation( normalFromVelocity ? -velocity.normalized : (normal + -velocity.normalized) * 0.5f ) : Quaternion.identity;
    }
    

    public void Hit( ImpactData data )
    {
        // Subscribers to the global event see the same ImpactData object that Impacted listeners
        // then receive.
        EventAggregator.Publish( EventAggregator.Events.Impact, new GlobalImpactEvent( gameObject, ref data ) );

        Impacted.Invoke( data );

        if (data.effectMask != ImpactEffectMask.None)
        {
            // The square root of the speed is passed as the effect size: speed 16 gives 4.
            HitEffects( data.position, Mathf.Sqrt( data.velocity.magnitude ), data.normal, GetRotation( data.normal, data.velocity ), data.effectMask );
        }
    }

    public void HitEffects( Vector2 position, float damage, Vector2 normal, Quaternion rotation, ImpactEffectMask effectsMask )
    {
        if (Net.IsDedicated) // no effects on dedicated servers
            return;

        // Effects stay null when the component is added at runtime without a map to copy from.
        if (effects == null)
        {
            Debug.LogError("No effect  - auto added impact?" + this + " " + gameObject.name);
            return;
        }

        var dead = standard && standard.Dead;

        foreach (Effect e in effects)
        {
            if (Time.time - e.lastTime < e.onceEverySecs)
            {
                continue;
            }

            int maskInt = (int)e.mask >> 1;

            if ((maskInt & (int)effectsMask) == 0)
            {
                continue;
            }

            int flagFamilyFriendly = maskInt & (int)ImpactEffectMask.FamilyFriendly;
            int flagAdult = maskInt & (int)ImpactEffectMask.FamilyUnfriendly;
            int flagDead = maskInt & (int)ImpactEffectMask.Dead;
            float delaySecs = e.delaySecs + UnityEngine.Random.Range(-e.delaySecs * e.variancePercent, e.delaySecs * e.variancePercent);

            // Family-friendly effects play only with the filter on, and adult ones only with it
            // off.
            if (flagFamilyFriendly != 0 && GameSettings.instance.FamilyFilter == false)
                continue;

            if (flagAdult != 0 && GameSettings.instance.FamilyFilter == true)
                continue;

            // Effects without the Dead flag are skipped once the object is dead.
            if (flagDead == 0 && dead)
                continue;
      

            if (e.particle != null && e.particle.Length != 0)
            {
                int particleIndex = Maths.Random(e.particle.Length);

                if (particleIndex < e.particle.Length)
                {
                    GameObject particlePrefab = e.particle[particleIndex];

                    if (particlePrefab == null)
                    {
                        Debug.LogWarning("Particle prefab not found " + gameObject.name + " " + e.sound + " " + e.mask );
                        continue;
                    }

                    if ( delaySecs > 0 )
                    {
                        Timing.RunCoroutine( _SpawnParticleAfterSecs( particlePrefab, position, damage, normal, rotation, delaySecs ), Segment.FixedUpdate );
                    }
                    else
                    {
                        HitParticle( particlePrefab, damage, position, normal, rotation );
                    }
                    e.lastTime = Time.time;
                }
                else
                {
                    Debug.LogWarning("e.particle.Length " + particleIndex  + " / " + e.particle.Length );
                }
            }

            if (string.IsNullOrEmpty( e.sound ) == false)
            {
                if (delaySecs > 0)
                {
                    Timing.RunCoroutine( _PlaySoundAfterSecs( e, position, delaySecs ), Segment.FixedUpdate );
                }
                else
                {
                    PlayLimitedSound( e, position );
                }
            }
        }   
    }


    public static ParticleSystem HitParticle(GameObject prefab, float size, Vector2 position, Vector2 normal, Quaternion rotation, bool limit = true)
    {
        if (limit && FracturedObject.LimitEffects())
        {
            return null;
        }

        // Offset 0.01 along the normal so the effect sits in front of the surface.
        var instance = prefab.transform.PoolInstantiate( prefab, (position + normal * 0.01f), rotation, null );

        if (instance)
        {
            var particles = instance.GetComponentsInChildren<ParticleSystem>();

            float maxDuration = 3;

            for (int i = 0; i < particles.Length; i++)
            {
                ParticleSystem particle = particles[i];

                particle.Clear();
                particle.Play();

                var mainModule = particle.main;

                // The pooled instance is kept for at least 3 seconds, or for about the longest
                // system duration.
                maxDuration = Mathf.Max(maxDuration, mainModule.duration * 0.99f);
            }

            prefab.transform.PoolDestroy( instance, maxDuration );
            
            if (particles.Length > 0)
                return particles[0];
        }

        return null;
    }

    IEnumerator<float> _SpawnParticleAfterSecs(GameObject particle, Vector3 position, float damage, Vector2 normal, Quaternion rotation, float waitSecs)
    {
        yield return Timing.WaitForSeconds( waitSecs );

        HitParticle( particle, damage, position, normal, rotation );
    }

    IEnumerator<float> _PlaySoundAfterSecs(Effect e, Vector3 position, float waitSecs)
    {
        yield return Timing.WaitForSeconds( waitSecs );

        PlayLimitedSound( e, position );
    }


    void PlayLimitedSound( Effect e, Vector3 position )
    {
        if (e.maxPlayedSounds <= 0)
        {
            AudioManager.Instance.Play( e.sound, position );
        }
        else
        {
            List<AudioEmitter> ae;

            if (sounds.TryGetValue( e.sound, out ae ))
            {
                // Emitters that have finished or been destroyed compare equal to null and no
                // longer count toward the cap.
                ae.RemoveAll( (emitter) => emitter == null );

                if (ae.Count < e.maxPlayedSounds)
                {
                    ae.Add( AudioManager.Instance.Play( e.sound, position ) );
                }
            }
            else
            {
                // The first play of a name creates its list, so it is never capped.
                sounds.Add( e.sound, new List<AudioEmitter> { AudioManager.Instance.Play( e.sound, position ) } );
            }
        }
    }

}
