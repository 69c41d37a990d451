/*
 * Moves a platform between foreground and background by its layer. On BackPlatform it gets the
 * background chunk material, no collision or physics, and a z behind the play plane. Any other
 * layer restores the normal material at z 0. FixedUpdate reapplies this when the layer changes.
 */
using UnityEngine;

public class ForeOrBackground : MonoBehaviour
{
    public float backgroundDistance = 7;

    int prevLayer;
    MeshRenderer[] renderers;
    Collider2D col;
    Rigidbody2D body;

    void Start()
    {
        col = GetComponent<Collider2D>();
        body = GetComponent<Rigidbody2D>();
        renderers = GetComponentsInChildren<MeshRenderer>();
        SetupPlatform();
    }

    void FixedUpdate()
    {
        if(gameObject.layer != prevLayer)
        {
            SetupPlatform();
        }
    }

    void SetupPlatform()
    {
        bool background = IsBackground();

        foreach (MeshRenderer renderer in renderers)
        {
            renderer.sharedMaterial = background ? Map.instance.voxels.chunkBackMaterial : Map.instance.voxels.chunkMaterial;
        }
        
        if (col)
        {
            col.enabled = !background;
        }
        if(body)
        {
            body.simulated = !background;
        }

        Vector3 pos = transform.position;
        // Background depth is 0.6 chunk depths: chunkSize 8 with z scale 1 gives z 4.8.
        pos.z = background ? 0.6f * Map.instance.voxels.chunkSize * Map.instance.voxels.transform.localScale.z : 0;
        transform.position = pos;

        prevLayer = gameObject.layer;
    }

    public bool IsBackground()
    {
        return gameObject.layer == (int)Layer.BackPlatform;
    }
}
