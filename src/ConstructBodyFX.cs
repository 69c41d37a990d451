/*
 * Gives a construct body's constraint its stress tint and creak or squeal sounds. When the body is
 * built, each mesh renderer that is not a fractured chunk gets a second material, which is
 * recoloured by stress on every frame the renderer is visible. Visible frames also sample stress
 * and angular velocity into 10-slot buffers. Each full buffer compares averages with the previous
 * window and may start a sound, sharing the emitter with bodies of links at both ends so they hold
 * off starting their own. On destruct, sounds stop, the destruct sound plays and the camera
 * shakes.
 */
using Newtonsoft.Json;
using System.Collections.Generic;
using UberAudio;
using UnityEngine;

[DisallowMultipleComponent]
public class ConstructBodyFX : Modifiable
{
    [JsonProperty("Element")] public Construct.Effects effects;
    public Material effectMaterial;
    [JsonProperty("StressShowThreshold")] public float stressShowThreshold = 0.5f;

    [JsonProperty("CreakModifier")] public float creakModifier = 1;

    /// <summary>
    /// Number of frames averaged per sound decision.
    /// </summary>
    readonly int ChangesCount = 10;

    List<Material> stressMaterials;
    int changesCounter;
    /// <summary>
    /// Sample buffers filled one slot per visible frame and cleared after a sound starts.
    /// </summary>
    float[] stresses;
    float[] angVels;

    float lastStressesAvg = 0;
    float lastAngVelsAvg = 0;

    /// <summary>
    /// A non-null emitter blocks this body from starting another sound of the same kind.
    /// </summary>
    AudioEmitter creakEmitter;
    AudioEmitter squealEmitter;
    
    ConstructBody body;
    MeshRenderer renderer;

    void Awake()
    {
        stressMaterials = new List<Material>();
        stresses = new float[ChangesCount];
        angVels = new float[ChangesCount];

        // Expects a ConstructBody on the same object, since both listeners are hooked up here.
        body = GetComponent<ConstructBody>();
        renderer = GetComponentInChildren<MeshRenderer>();

        body.OnBuild.AddListener(OnBuild);
        body.OnDestruct.AddListener(OnDestruct);
    }

    void Update()
    {
        if (body.constraint == null) return;
        // Off-screen bodies skip both tinting and sound sampling.
        if (!renderer.isVisible) return;

        foreach (Material mat in stressMaterials)
        {
            float s = Mathf.Min(1f, body.constraint.GetStress());

            // Stress below the threshold shows nothing. For s = 1, sin is about 0.84, giving
            // colour (0.92, 0.16, 0) and alpha 0.84. For s = 0, alpha is 0.
            if (s < stressShowThreshold) s = 0;

            float sin = Mathf.Sin(s);
            mat.color = new Color(0.5f * (1 + sin), 1 - sin, 0, sin * s * s);
        }

        Creaks();
    }

    float GetChangesAvg(float[] changes)
    {
        float avg = 0;
        for (int i = 0; i < ChangesCount; i++)
        {
            avg += changes[i];
        }
        return avg / ChangesCount;
    }

    void ResetChangesAvg(float[] changes)
    {
        for (int i = 0; i < ChangesCount; i++)
        {
            changes[i] = 0;
        }
    }

    void Creaks()
    {
        stresses[changesCounter] = body.constraint.GetStress();
        angVels[changesCounter] = body.constraint.GetAngularVelocity();
        changesCounter++;

        // Runs once per 10 samples.
        if (changesCounter == ChangesCount)
        {
            float s;
            float d;
            float vols = 1;
            float vold = 1;
            Construct.Island island = body.constraint.parent.GetIsland(body.constraint.p1);
            // In an ungrounded island the measured change is scaled down, to 0.2 for creaks and
            // 0.1 for squeals, so loose pieces trigger less.
            if (island != null && !island.grounded)
            {
                vols *= 0.2f;
                vold *= 0.1f;
            }

            if (creakEmitter == null && !string.IsNullOrEmpty(effects.creakSound))
            {
                s = GetChangesAvg(stresses);
                // Example: average stress rising from 0.1 to 0.4 with modifier 1 on a grounded
                // island gives d = 0.3, which plays the Medium creak. A d between 0.1 and 0.2
                // plays Small.
                d = Mathf.Abs(s - lastStressesAvg) * creakModifier * vols;
                lastStressesAvg = s;
                if (d > 0.1f)
                {
                    if (d > 0.2f)
                    {
                        creakEmitter = AudioManager.Instance.Play(effects.creakSound + ":Medium", gameObject, true);
                        ResetChangesAvg(stresses);
                    }
                    else
                    {
                        creakEmitter = AudioManager.Instance.Play(effects.creakSound + ":Small", gameObject, true);
                        ResetChangesAvg(stresses);
                    }
                    if (creakEmitter)
                    {
                        SetSound(body.constraint, creakEmitter, 0);
                    }
                }
                else
                {
                    if (creakEmitter)
                    {
                        creakEmitter.Stop();
                    }
                }
            }

            if (squealEmitter == null && !string.IsNullOrEmpty(effects.squealSound))
            {
                s = GetChangesAvg(angVels);
                d = Mathf.Abs(s - lastAngVelsAvg) * creakModifier * vold;
                lastAngVelsAvg = s;
                if (d > 0.2f)
                {
                    // Large plays only when d is at least 0.4, both ends have more than two links
                    // and neither end is immovable.
                    if (d < 0.4f || body.constraint.p1.constraints.Count <= 2 || body.constraint.p2.constraints.Count <= 2 || body.constraint.p1.immovable || body.constraint.p2.immovable)
                    {
                        squealEmitter = AudioManager.Instance.Play(effects.squealSound + ":Small", gameObject, true);
                        ResetChangesAvg(angVels);
                    }
                    else
                    {
                        squealEmitter = AudioManager.Instance.Play(effects.squealSound + ":Large", gameObject, true);
                        ResetChangesAvg(angVels);
                    }
                    if (squealEmitter)
                    {
                        SetSound(body.constraint, squealEmitter, 1);
                    }
                }
                else
                {
                    if (squealEmitter)
                    {
                        squealEmitter.Stop();
                    }
                }
            }

            // The window restarts whether or not a sound played.
            changesCounter = 0;
        }
    }

    /// <summary>
    /// sound 0 sets the creak slot and any other value the squeal slot, on every link body touching
    /// either end, including this body.
    /// </summary>
    static void SetSound(Constraint con, AudioEmitter snd, int sound)
    {
        foreach (Constraint c in con.p1.constraints)
        {
            if (c.body)
            {
                if (sound == 0) c.body.fx.creakEmitter = snd;
                else c.body.fx.squealEmitter = snd;
            }
        }
        foreach (Constraint c in con.p2.constraints)
        {
            if (c.body)
            {
                if (sound == 0) c.body.fx.creakEmitter = snd;
                else c.body.fx.squealEmitter = snd;
            }
        }
    }

    public void AddStressMaterial()
    {
        MeshRenderer[] rends = gameObject.GetComponentsInChildren<MeshRenderer>();

        foreach (MeshRenderer rend in rends)
        {
            if (!rend.GetComponent<FracturedChunk>())
            {
                // Keeps the first existing material and adds effectMaterial, starting fully
                // transparent, then stores the second slot for Update to tint.
                rend.materials = new List<Material>
                {
                    rend.materials[0],
                    effectMaterial
                }.ToArray();
                rend.materials[1].color = new Color(0, 0, 0, 0);
                stressMaterials.Add(rend.materials[1]);
            }
        }
    }

    void OnBuild()
    {
        AddStressMaterial();
    }

    void OnDestruct()
    {
        // Disabling the component stops Update from tinting or sampling a destroyed link.
        enabled = false;
        if (creakEmitter) creakEmitter.Stop();
        if (squealEmitter) squealEmitter.Stop();
        AudioManager.Instance.Play(effects.destructSound, gameObject, true);
        GameCamera.instance.Shake(transform.position, Vector2.zero, effects.camShakeAmount);
    }
}
