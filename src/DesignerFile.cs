/*
 * Handles the designer's file buttons; each one opens a popup that takes a name and passes it to a
 * callback. Saving first copies the live voxel tiles and terrain curve into the settings object's
 * components, then writes that object to a JSON file in the levels folder. Loading finds a level
 * prefab, applies its settings and asks DesignerControl to regenerate or reload. Import builds a
 * 2D shape object from a PMS file, and Exit returns to the main menu scene.
 */
using MEC;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

public class DesignerFile : MonoBehaviour
{
    public Button saveButton;
    public Button loadButton;
    public Button newButton;
    public Button importPMSButton;
    public Button exitButton;
    public MapSettings mapSettings;
    public Material polyMaterial;

    // Start is called before the first frame update
    void Start()
    {
        saveButton.onClick.AddListener(OnSaveButtonClick);
        loadButton.onClick.AddListener(OnLoadButtonClick);
        newButton.onClick.AddListener(OnNewButtonClick);
        importPMSButton.onClick.AddListener(OnImportPMSButtonClick);
        exitButton.onClick.AddListener(OnExitButtonClick);
    }

    void OnSaveButtonClick()
    {
        Popup.instance.TakeInput("Save level", "new_level", OnSaveInput);
    }

    void OnSaveInput(string name)
    {
        if (string.IsNullOrEmpty(name))
        {
            return;
        }
        // Removing slashes keeps the name a single file name, so "a/b" saves as ab.json in the
        // levels folder.
        name = name.Replace("/", "");
        name = name.Replace("\\", "");
        Debug.Log("OnSaveInput " + name);
        mapSettings.name = name;
        // Only objectsFile is set on the otherwise default settings.
        ObjectSerializer.Essentials es = default(ObjectSerializer.Essentials);

        es.objectsFile = LevelSettings.levelsPath + "/" + name + ".json";

        // SaveTilemap runs before the tiles are copied, and SaveCurve before the curve, so the
        // copies carry the current edits.
        Map.instance.voxels.SaveTilemap();

        mapSettings.GetComponent<VoxelMap3D>().tiles = Map.instance.voxels.tiles;

        Map.instance.terrain.SaveCurve();
        mapSettings.GetComponent<TerrainGenerator>().terrainCurve = Map.instance.terrain.terrainCurve;

        mapSettings.GetComponent<MapObjects>().Refresh();
        List<Transform> comps = new List<Transform>();
        comps.Add(mapSettings.transform);
        // Only the settings object's transform is written.
        ObjectSerializer.SaveObjectsToFile(es, null, comps);
        LevelSettings.instance.LoadObjectsFromFiles(); // the saved level can be loaded at once
    }

    void OnLoadButtonClick()
    {
        Popup.instance.TakeInput("Load level", "new_level", OnLoadInput);
    }

    void OnLoadInput(string name)
    {
        if (string.IsNullOrEmpty(name))
        {
            return;
        }
        Debug.Log("OnLoadInput " + name);

        Transform prefab = LevelSettings.instance.GetLevelPrefab(name);
        if (prefab)
        {
            // The current map is cleared, then the prefab's settings are applied onto this
            // designer's settings object before rebuilding.
            Map.instance.Clear();
            MapSettings settings = prefab.GetComponent<MapSettings>();
            MapSettings.ApplyTo(settings, mapSettings.gameObject, false);
            // The prefab's own generate flag decides the branch; ReloadNongenerated would return
            // at once for a generated level.
            if (settings.generate)
            {
                DesignerControl.instance.Regenerate();
            }
            else
            {
                DesignerControl.instance.ReloadNongenerated();
            }
        }
        else
        {
            Popup.instance.ShowOK("Level " + name + " not found", null);
        }
    }


    void OnNewButtonClick()
    {
        Debug.Log("New");
        Map.instance.Clear();
        Map.instance.voxels.New();
        Map.instance.terrain.New();
        // The fresh curve is saved and copied into the settings so a later save or ApplyTo starts
        // from it, and then Refresh rebuilds the map.
        Map.instance.terrain.SaveCurve();
        mapSettings.GetComponent<TerrainGenerator>().terrainCurve = Map.instance.terrain.terrainCurve;
        DesignerControl.instance.Refresh();
    }

    void OnImportPMSButtonClick()
    {
        Popup.instance.TakeInput("Import PMS file", "ctf_ash", OnImportPMSInput);
    }

    void OnImportPMSInput(string name)
    {
        if (string.IsNullOrEmpty(name))
        {
            return;
        }
        Debug.Log("OnImportPMSInput " + name);

        // The extension is dropped and .pms appended: ctf_ash.txt becomes levelsPath followed
        // directly by ctf_ash.pms, with no separator added between them.
        string levelFile = LevelSettings.levelsPath + Path.GetFileNameWithoutExtension(name) + ".pms";
        if (!File.Exists(levelFile))
        {
            Popup.instance.ShowOK("PMS file " + levelFile + " not found", null);
            return;
        }

        // zoom scales the polygons and the offset alike, so extents of (1000, 500) give an offset
        // of (78, 39).
        float zoom = 0.078f;
        PolygonMapSoldat.pms pms = PolygonMapSoldat.Load(levelFile);
        GameObject go = new GameObject(pms.name)
        {
            transform = { parent = null }
        };
        Bounds bounds = PolygonMapSoldat.GetBounds(pms);
        PolygonMapSoldat.CreateProtoShape2DFromPMS(go.transform, pms, polyMaterial, new Vector2(bounds.extents.x, bounds.extents.y) * zoom, new Vector2(zoom, zoom));
        // DesignerDraggable makes the imported shape selectable in DesignerPrefabs.
        go.AddComponent<DesignerDraggable>();
    }

    void OnExitButtonClick()
    {
        Timing.RunCoroutine(ExitToMenu());
    }

    IEnumerator<float> ExitToMenu()
    {
        Popup.instance.Show("Returning to menu...", MainMenuAuth.HandleConnectPopUp);
        yield return Timing.WaitForSeconds(0.05f);
        SceneManager.LoadScene(Global.MainMenuScene);
    }
}
