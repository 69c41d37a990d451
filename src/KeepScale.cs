/*
 * Cancels root scaling by setting local scale to the reciprocal of the root's scale, recomputed
 * only when that scale changes.
 */
using UnityEngine;

public class KeepScale : MonoBehaviour {

    Vector3 scale;
    float prev;

    void Update()
    {
        scale = transform.root.localScale;

        float total = scale.sqrMagnitude;

        if (total != prev && scale.sqrMagnitude > 0)
        {
            transform.localScale = new Vector3(1/scale.x, 1/scale.y, 1/scale.z);
            prev = total;
        }
    }
}
