/*
 * Each frame while a map exists, outlines two rectangles from the origin: the voxel world size
 * scaled by the voxel transform's local scale, and the map bounds size.
 */
using UnityEngine;

public class DesignerDraw : MonoBehaviour
{
    public LineRenderer boundsLine;
    public LineRenderer heightAddLine;

    // Update is called once per frame
    void Update()
    {
        Map map = Map.instance;
        if (map == null)
        {
            return;
        }
        boundsLine.widthMultiplier = 0.3f;
        boundsLine.positionCount = 5;
        Vector3 size = Vector3.Scale(map.voxels.transform.localScale, map.voxels.worldBounds.size);
        DrawBox(boundsLine, size, 0.3f);

        DrawBox(heightAddLine, map.bounds.size, 0.2f);
    }

    void DrawBox(LineRenderer line, Vector3 size, float width)
    {
        line.widthMultiplier = width;
        line.positionCount = 5;
        // Five points close the loop, so size (10, 4) gives (0,0), (10,0), (10,4), (0,4), (0,0); z
        // is ignored.
        Vector3[] positions = new Vector3[]
        {
            Vector3.zero,
            new Vector3(size.x, 0),
            new Vector3(size.x, size.y),
            new Vector3(0, size.y),
            Vector3.zero
        };
        line.SetPositions(positions);
    }
}
