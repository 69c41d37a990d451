/*
 * Drives the jet visuals at the character's feet. When the model loads it instantiates the jets
 * prefab twice and attaches one copy to each named foot point, keeping its particle system and
 * trail. Update turns particles, trails and lights on while movement reports jetting and the
 * character is alive. FixedUpdate spawns puff or smoke particles on a step counter. None of this
 * runs on a dedicated server.
 */
using UnityEngine;

[DisallowMultipleComponent]
public class GostekJets : Modifiable
{
    [System.NonSerialized]
    public GameObject jetsEffectLeft;
    [System.NonSerialized]
    public GameObject jetsEffectRight;
    [System.NonSerialized]
    public Transform leftJetTransform;
    [System.NonSerialized]
    public Transform rightJetTransform;

    ParticleSystem jetsLeftEmission;
    ParticleSystem jetsRightEmission;
    TrailRenderer jetsLeftTrail;
    TrailRenderer jetsRightTrail;
    /// <summary>
    /// Throttles the manual particle emission in SetJetsEnabled to once per 0.05 seconds.
    /// </summary>
    float lastJetsEmitTime;

    public string jetsEffectPrefab = "Jets Effect";
    public string leftJetPoint = "left foot";
    public string rightJetPoint = "right foot";

    public GameObject puffPrefab;
    /// <summary>
    /// Puffs and smoke spawn on every Nth fixed step; 3 means one step in three.
    /// </summary>
    public int jetsPuffLimitStep = 3;
    int jetsPuffLimiter;
    public float jetsPuffSize = 2.6f;
    public float jetsPuffMaxDistance = 5.0f;
    public GameObject smokePrefab;
    public float jetsSmokeSize = 3.5f;

    GostekMovement movement;
    Controls controls;
    StandardObject standard;

    void Awake()
    {
        movement = GetComponent<GostekMovement>();
        controls = GetComponent<Controls>();
        standard = GetComponent<StandardObject>();
        GetComponentInChildren<GostekAppearance>().OnModelLoaded.AddListener(OnModelLoaded);
    }

    void OnModelLoaded(GameObject m)
    {
        if (string.IsNullOrEmpty(jetsEffectPrefab) || Prefabs.instance == null)
        {
            return;
        }

        // Each instantiation callback finds its foot point by name and attaches the new copy
        // there.
        Prefabs.instance.InstantiateFromPrefabName(jetsEffectPrefab, Vector3.zero, Vector3.zero, Vector3.zero, (jets) =>
        {
            leftJetTransform = GetComponentInChildren<PointsOfInterest>().GetTransformByName(leftJetPoint);
            jetsEffectLeft = SetupJets(jets, leftJetTransform, out jetsLeftEmission, out jetsLeftTrail);
        });

        Prefabs.instance.InstantiateFromPrefabName(jetsEffectPrefab, Vector3.zero, Vector3.zero, Vector3.zero, (jets) =>
        {

            rightJetTransform = GetComponentInChildren<PointsOfInterest>().GetTransformByName(rightJetPoint);
        
            jetsEffectRight = SetupJets(jets, rightJetTransform, out jetsRightEmission, out jetsRightTrail);
        });

        // Applied here but skipped inside SetJetsEnabled until both particle systems have been
        // stored.
        SetJetsEnabled(false);
    }

    GameObject SetupJets(GameObject jets, Transform parent, out ParticleSystem ps, out TrailRenderer trail)
    {
        // Zeroed local offsets place the effect exactly at the foot point.
        jets.transform.parent = parent;
        jets.transform.localPosition = Vector3.zero;
        jets.transform.localScale = new Vector3(1, 1, 1);
        jets.transform.localRotation = Quaternion.identity;
        ps = jets.GetComponentInChildren<ParticleSystem>();
        trail = jets.GetComponentInChildren<TrailRenderer>();
        // Trails start off and only emit while jetting.
        trail.emitting = false;
        return jets;
    }

    void Update()
    {
        if (!Net.IsDedicated)
        {
            SetJetsEnabled(movement.IsJetting() && !standard.Dead);
        }
    }

    void FixedUpdate()
    {
        if (!Net.IsDedicated)
        {
            if (!standard.Dead)
            {
                if (GraphicSettings.instance.DecorativeParticles)
                {
                    jetsPuffLimiter++;
                    // The counter only advances while decorative particles are on and the
                    // character is alive.
                    if (jetsPuffLimiter % jetsPuffLimitStep == 0)
                    {
                        if (movement.IsJetting())
                        {
                            // One puff at the midpoint between the two feet instead of one per
                            // foot.
                            Impact.HitParticle(puffPrefab, jetsPuffSize,
                                0.5f * (jetsEffectLeft.transform.position + jetsEffectRight.transform.position),
                                Vector2.zero, transform.rotation);
                        }
                        else if (movement.jetsAmount < movement.jetsDefaultAmount)
                        {
                            Impact.HitParticle(smokePrefab, jetsSmokeSize, jetsEffectLeft.transform.position, Vector2.zero, transform.rotation);
                            Impact.HitParticle(smokePrefab, jetsSmokeSize, jetsEffectRight.transform.position, Vector2.zero, transform.rotation);
                        }
                    }
                }
            }

        }
    }

    void SetJetsEnabled(bool enabled)
    {
        // Both emission references exist only after both instantiation callbacks have run.
        if (jetsLeftEmission && jetsRightEmission) 
        {
            // Emits one particle per system at most every 0.05 seconds, about 20 per second while
            // jetting.
            if (enabled && (Time.time - lastJetsEmitTime) > 0.05f)
            {
                ParticleSystem[] emittersLeft = leftJetTransform.GetComponentsInChildren<ParticleSystem>();
                foreach (ParticleSystem ps in emittersLeft){ ps.Emit(1); }

                ParticleSystem[] emittersRight = rightJetTransform.GetComponentsInChildren<ParticleSystem>();
                foreach (ParticleSystem ps in emittersRight){ ps.Emit(1); }

                lastJetsEmitTime = Time.time;
            }

            // The colour is read once at the start of each jetting burst, when the trail is not
            // yet emitting, from the player's "jets" colour.
            if (controls.player && !jetsLeftTrail.emitting && enabled)
            {
                jetsLeftTrail.startColor = jetsRightTrail.startColor = controls.player.GetColor("jets");
                ParticleSystem[] emittersLeft = leftJetTransform.GetComponentsInChildren<ParticleSystem>();
                foreach (ParticleSystem ps in emittersLeft){ var e = ps.main; e.startColor = jetsLeftTrail.startColor; }
                
                ParticleSystem[] emittersRight = rightJetTransform.GetComponentsInChildren<ParticleSystem>();
                foreach (ParticleSystem ps in emittersRight){ var e = ps.main; e.startColor = jetsRightTrail.startColor; }
            }

            Light[] lightsLeft = leftJetTransform.GetComponentsInChildren<Light>();
            foreach (Light l in lightsLeft)
            {
                l.enabled = enabled;
                // Lights follow the trail colour set at the start of the burst.
                l.color = jetsLeftTrail.startColor;
            }
            Light[] lightsRight = rightJetTransform.GetComponentsInChildren<Light>();
            foreach (Light l in lightsRight)
            {
                l.enabled = enabled;
                l.color = jetsRightTrail.startColor;
            }

            jetsLeftTrail.emitting = jetsRightTrail.emitting = enabled;
        }
    }
} // GostekJets
