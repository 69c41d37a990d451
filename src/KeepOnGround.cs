/*
 * Each frame snaps the object onto Platform-tagged ground found by downward rays that widen on
 * each attempt, then stops its Rigidbody2D from simulating.
 */
using UnityEngine;

public class KeepOnGround : MonoBehaviour
{
    public float distance = 1;

    float height;
    Rigidbody2D body;

    void Start()
    {
        height = Helper.GetRenderBounds(gameObject).size.y;
        body = GetComponentInChildren<Rigidbody2D>();
    }

    void Update()
    {
        for(int i = 1; i<10; ++i) //search up to 10 platforms down
        {
            // Despite the name, halfHeight is height plus distance. Attempt i casts from
            // halfHeight*i above the object down 2*halfHeight*i, so with height 2 and distance 1,
            // the first ray covers y+3 to y-3 and the last y+27 to y-27.
            float halfHeight = (height + distance);
            Vector2 ground;
            if (GetGroundPos(transform.position + new Vector3(0, halfHeight * i, 0), halfHeight * 2 * i, out ground))
            {
                //position on top of platform
                transform.position = ground;
                break;
            }
        }

        //disable rigidbody to prevent sinking
        if (body)
        {
            body.simulated = false;
        }
    }


    public bool GetGroundPos(Vector3 pos, float distance, out Vector2 groundPos)
    {
        int hits = Physics2D.RaycastNonAlloc(pos, Vector2.down, PhysUtils.colResults, distance, Map.instance.groundLayer);
        for(int i=0; i<hits; ++i)
        {
            RaycastHit2D hit = PhysUtils.colResults[i];
            // Hits on this object's own collider, or on colliders whose parent is this transform,
            // are skipped, as are untagged ground colliders.
            if (hit.collider != null && hit.collider.gameObject != gameObject && hit.collider.transform.parent != transform
                && hit.collider.gameObject.HasTag("Platform"))
            {
                groundPos = hit.point;
                return true;
            }
        }

        // On failure groundPos is the cast origin.
        groundPos = pos;
        return false;
    }
}
