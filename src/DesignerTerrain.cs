/*
 * Lets the designer reshape the terrain height curve by dragging the mouse while the Terrain tool
 * is active. Each frame Update picks a key of the terrain's lengthAddCurve under the cursor. It
 * sets that key from the cursor height or, with Left Shift, nudges it by vertical mouse motion,
 * then regenerates the terrain. SetKey copies each change to the TerrainGenerator on mapSettings
 * and calls SaveCurve there. OnGUI marks the chosen key with a green point on the HUD canvas.
 */
using UnityEngine;
using GraphicDNA;

public class DesignerTerrain : MonoBehaviour
{
    public MapSettings mapSettings;

    TerrainGenerator terrain;
    /// <summary>
    /// Key index held during a Shift drag; it is reset to -1 whenever the left button is up, which
    /// lets GetKeyPos follow the cursor again.
    /// </summary>
    int lockedKeyPos;
    Vector2 prevMouse;

    void Update()
    {
        if(DesignerControl.instance.control != DesignerControl.ControlStyle.Terrain || Helper.GetUIUnderMouse().Count > 0 || Map.instance == null)
        {
            return;
        }

        terrain = Map.instance.terrain;

        Vector2 mousePos = Input.mousePosition;
        if(Input.GetMouseButtonDown(0))
        {
            // Resetting on press gives the first frame of a drag zero movement instead of a jump
            // from the last release position.
            prevMouse = mousePos;
        }

        Vector2 mouseDif = mousePos - prevMouse;
        prevMouse = mousePos;

        if(Input.GetMouseButton(0))
        {
            int key = GetKeyPos();
            Vector2 worldMouse = Helper.GetMousePosWorld() - terrain.transform.localPosition.AsVector2();
            if(Input.GetKey(KeyCode.LeftShift))
            {
                // Shift mode adds a tenth of the vertical mouse motion in pixels: dragging up 20
                // pixels raises the key by 2.
                float addHeight = terrain.lengthAddCurve[key].value + mouseDif.y * 0.1f;
                SetKey(key, addHeight);
                // Locking keeps the same key under edit even if the cursor drifts sideways.
                lockedKeyPos = key;
            }
            else
            {
                // The bounds height cancels out, leaving cursor height times 1.75 divided by
                // vertical scale and steepnessm. With y 4, scale 2 and steepnessm 1, the key
                // becomes 3.5.
                float addHeight = worldMouse.y / Map.instance.bounds.size.y * 1.75f * Map.instance.bounds.size.y / terrain.transform.localScale.y / terrain.steepnessm;
                SetKey(key, addHeight);

                if(key > 0 && key < terrain.lengthAddCurve.length)
                {
                    // Each neighbouring key moves to the average of the new height and its own
                    // value, softening the step around the edited key.
                    float next = terrain.lengthAddCurve.keys[key - 1].value;
                    SetKey(key - 1, (addHeight + next) / 2f);
                    
                }
                if (key >= 0 && key < terrain.lengthAddCurve.length - 1)
                {
                    float next = terrain.lengthAddCurve.keys[key + 1].value;
                    SetKey(key + 1, (addHeight + next) / 2f);

                }
            }
            
            // Random prefabs are switched off before Refresh rebuilds the terrain.
            terrain.generateRandomPrefabs = false;
            terrain.Refresh();
        }
        else
        {
            lockedKeyPos = -1;
        }
    }

    int GetKeyPos()
    {
        if(lockedKeyPos >= 0)
        {
            return lockedKeyPos;
        }

        Vector2 worldMouse = Helper.GetMousePosWorld() - terrain.transform.localPosition.AsVector2();
        // Maps the cursor's x across the map width onto key indices: with width 100, 20 keys and x
        // 25, the index is floor(25/100*20) = 5.
        return Mathf.FloorToInt(worldMouse.x / Map.instance.bounds.size.x * terrain.lengthAddCurve.length);
    }

    void SetKey(int i, float value)
    {
        // Out-of-range indices are ignored, so callers may pass key-1 or key+1 without checking.
        if(i >= 0 && i < terrain.lengthAddCurve.length)
        {
            // Keys cannot be changed through the copied keys array, so the key is removed and
            // added again with the terrain's curvesTangent on both sides.
            terrain.lengthAddCurve.RemoveKey(i);
            terrain.lengthAddCurve.AddKey(new Keyframe((float)i / terrain.lengthAddCurve.keys.Length, value,
                    terrain.curvesTangent, terrain.curvesTangent));

            if (mapSettings.GetComponent<TerrainGenerator>())
            {
                mapSettings.GetComponent<TerrainGenerator>().lengthAddCurve = terrain.lengthAddCurve;
                mapSettings.GetComponent<TerrainGenerator>().SaveCurve();
            }
        }
    }

    void OnGUI()
    {
        if (DesignerControl.instance.control != DesignerControl.ControlStyle.Terrain || Helper.GetUIUnderMouse().Count > 0 || Map.instance == null)
        {
            return;
        }

        GameObject hudObj = HUD.instance ? HUD.instance.gameObject : null;
        // Without a HUD there is no canvas to draw on, so the viewport is cleared and nothing is
        // drawn.
        if (Global.NoHUD || hudObj == null)
        {
            Drawing2D.ClearViewport();
            return;
        }

        // Resize and set the viewport
        RectTransform hud = hudObj.GetComponent<RectTransform>();
        Rect worldRect = Drawing2D.GetWorldRect(hud);
        Drawing2D.SetViewport(worldRect.position, Screen.width, Screen.height, true);


        int key = GetKeyPos();
        if (key >= 0 && key < terrain.lengthAddCurve.keys.Length)
        {
            float time = terrain.lengthAddCurve.keys[key].time;
            float value = terrain.lengthAddCurve.keys[key].value;
            // The key's time, from 0 to 1, is scaled by the map width to get world x; its value is
            // used directly as world y.
            Drawing2D.DrawPoint(Drawing2D.WorldToCanvas(new Vector2(time * Map.instance.bounds.size.x, value), hud), Color.green, 8f);

            Drawing2D.ClearViewport();
        }
    }
}
