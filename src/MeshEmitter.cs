/*
 * While emitting, spawns a copy of its own GameObject under Map.instance.particlesTemp every
 * coolDown seconds. Each copy shows one particle shaped like a mesh snapshot and destroys itself
 * after the particle system's duration.
 */
using UnityEngine;

public class MeshEmitter : MonoBehaviour
{
    public SkinnedMeshRenderer skin;
    public MeshFilter mesh;
    public float coolDown = 0.5f;

    Mesh baked;
    ParticleSystem particle;
    ParticleSystemRenderer render;

    bool emit;
    float interval;
    MaterialPropertyBlock props;

    void Start()
    {
        // Without a source mesh the component disables itself and never spawns copies.
        if (!skin && !mesh)
        {
            enabled = false;
        }

        particle = GetComponent<ParticleSystem>();
        render = GetComponent<ParticleSystemRenderer>();
    }

    void Update()
    {
        if (emit)
        {
            interval -= Time.deltaTime;
            if (interval < 0)
            {
                if (baked)
                {
                    MeshEmitter m = Instantiate(gameObject, transform.position, transform.rotation, Map.instance.particlesTemp).GetComponent<MeshEmitter>();
                    m.EmitMesh(baked);
                    interval = coolDown;
                }
            }
        }else{
            // Resetting while idle means the first copy appears coolDown after StartEmit, for
            // example 0.5 s later.
            interval = coolDown;
        }
    }

    public void StartEmit()
    {
        if(QualitySettings.GetQualityLevel() == 0)
        {
            return;
        }

        if (skin)
        {
            baked = new Mesh();
            // Baking captures the skinned pose at this moment, and every copy in this run reuses
            // it.
            skin.BakeMesh(baked);
        }
        else if (mesh)
        {
            baked = mesh.mesh;
        }
        emit = (baked != null);
    }

    public void EndEmit()
    {
        emit = false;
    }

    public void EmitMesh(Mesh mesh)
    {
        // Clearing emit means the copy never spawns copies of its own.
        emit = false;
        // Components are fetched here because this runs straight after Instantiate, before the
        // copy's Start.
        particle = GetComponent<ParticleSystem>();
        render = GetComponent<ParticleSystemRenderer>();
        render.mesh = mesh;
        if (skin && skin.GetComponent<ColorMaterial>())
        {
            if (props == null)
            {
                props = new MaterialPropertyBlock();
            }
            render.GetPropertyBlock(props);
            ColorMaterial.SetPropertyBlock(props, skin.GetComponent<ColorMaterial>());
            render.SetPropertyBlock(props);
        }
        particle.Play();
        particle.Emit(1);
        Destroy(gameObject, particle.main.duration);
    }
}
