/*
 * Drives the level designer. UpdateScene starts an import when the map settings name a build scene
 * other than the last one. ImportScene loads that scene additively, keeps only its object tagged
 * Map, copies that map's component values into mapSettings, and then regenerates or refreshes.
 * Regenerate, Refresh and ReloadNongenerated are MEC coroutines that each call UpdateScene first
 * and wait on loadingScene until any import finishes, so they work on the current Map.instance.
 * FixedUpdate enables the transform gizmo only in the Prefabs style and refreshes the map while
 * the mouse drags inside the settings inspector.
 */
using MEC;
using RuntimeGizmos;
using RuntimeInspectorNamespace;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

public class DesignerControl : MonoBehaviour
{
    public enum ControlStyle { None, Tiles, Terrain, Prefabs, Play }

    /// <summary>
    /// Set in Awake; DesignerFile, DesignerPrefabs and DesignerOnlySprite reach this object through
    /// it.
    /// </summary>
    public static DesignerControl instance;

    public RuntimeInspector mapSettingsInspector;
    public MapSettings mapSettings;

    public Button regenerateButton;
    public Button refreshButton;
    public Button seedButton;

    Vector3 lastMousePos;
    public int seed = 1;
    /// <summary>
    /// Name of the last scene imported; UpdateScene skips the import while the settings still name
    /// it.
    /// </summary>
    string lastScene;
    /// <summary>
    /// True from the start to the end of ImportScene; the other coroutines wait on it.
    /// </summary>
    bool loadingScene;

    [HideInInspector]
    public TransformGizmo transformGizmo;

    public ControlStyle control = ControlStyle.None;

    void Awake()
    {
        instance = this;
        regenerateButton.onClick.AddListener(Regenerate);
        refreshButton.onClick.AddListener(Refresh);
        seedButton.onClick.AddListener(OnSeedClicked);
    }

    void Start()
    {
        UpdateScene();
    }

    void FixedUpdate()
    {
        // Fetched from the main camera on first use and kept from then on.
        if (transformGizmo == null)
        {
            transformGizmo = Camera.main.GetComponent<TransformGizmo>();
        }
        transformGizmo.enabled = control == ControlStyle.Prefabs;
        if (Input.GetMouseButton((int)MouseButton.LeftMouse))
        {
            // Squared pixel distance since the previous physics step: a move of (1,1) gives 2 and
            // counts, while a still mouse gives 0, so a click without motion never refreshes.
            float d = (lastMousePos - Input.mousePosition).sqrMagnitude;
            if (d > 1)
            {
                GameObject s = EventSystem.current.currentSelectedGameObject;
                // Refreshes only when the focused UI element belongs to the map settings
                // inspector, so dragging one of its fields rebuilds the map on each step in which
                // the mouse moves.
                if (s && s.GetComponentInParent<RuntimeInspector>() == mapSettingsInspector)
                {
                    Refresh();
                }
            }
            lastMousePos = Input.mousePosition;
        }
    }

    public void UpdateScene()
    {
        string mapSettingsScene = mapSettings.GetSceneName();
        bool exists = false;
        // Scene names are matched against the build list without regard to case; with no match
        // nothing is imported and loadingScene stays false, so waiting coroutines continue at
        // once.
        int c = SceneManager.sceneCountInBuildSettings;
        string[] scenes = new string[c];
        for (int i = 0; i < c; i++)
        {
            scenes[i] = Path.GetFileNameWithoutExtension(SceneUtility.GetScenePathByBuildIndex(i));

            if (scenes[i].ToLower() == mapSettingsScene.ToLower())
            {
                exists = true;
            }
        }
        // Importing only when the name differs from lastScene lets the Regenerate and Refresh
        // paths call UpdateScene every time without reloading the scene.
        if (exists && lastScene != mapSettingsScene)
        {
            Timing.RunCoroutine(ImportScene());
        }
    }

    IEnumerator<float> ImportScene()
    {
        loadingScene = true;

        string newScene = mapSettings.GetSceneName();
        SceneManager.GetSceneByName(newScene);

        // The frame yielded after the popup gives the message a frame to appear before the old map
        // is destroyed.
        Popup.instance.Show("Loading... " + newScene, 0, null);
        yield return Timing.WaitForOneFrame;

        if (Map.instance)
        {
            // Destroyed at once rather than at the end of the frame, so the old map is not among
            // the objects searched below.
            DestroyImmediate(Map.instance.gameObject);
        }

        Camera mainCam = Camera.main;
        // Additive loading keeps the designer scene, and the new scene's objects appear only after
        // the next frame, hence the yield.
        SceneManager.LoadScene(newScene, LoadSceneMode.Additive);
        lastScene = newScene;

        yield return Timing.WaitForOneFrame;

        List<GameObject> destroyList = new List<GameObject>();
        GameObject newMap = null;

        // Root objects of the imported scene are collected unless they are tagged Map; any object
        // tagged Map, root or not, becomes newMap, with the last one found winning.
        foreach (var go in (GameObject[])FindObjectsOfType(typeof(GameObject)))
        {
            if (go && go.transform.root == go.transform)
            {
                if (go.scene.name.ToLower() == newScene.ToLower() && !go.HasTag("Map"))
                {
                    destroyList.Add(go);
                }
            }
            if (go && go.HasTag("Map"))
            {
                newMap = go;
            }
        }
        // Destroying after the scan leaves the iterated array unchanged, and the null check skips
        // objects that are already gone.
        foreach (var go in destroyList)
        {
            if (go)
            {
                DestroyImmediate(go);
            }
        }

        // The light on the object tagged Sun, when the import has one, becomes the render sun.
        GameObject sunObject = GameObject.FindGameObjectWithTag("Sun");
        if (sunObject)
        {
            RenderSettings.sun = sunObject.GetComponent<Light>();
        }

        yield return Timing.WaitForOneFrame;

        // Copies the JSON-visible values of four map components onto the settings object, so the
        // inspector and later ApplyTo calls start from the imported scene's values.
        if (newMap)
        {
            Serialization.CopyComponentJsonProperties(newMap.GetComponent<MapObjects>(), mapSettings.gameObject);
            Serialization.CopyComponentJsonProperties(newMap.GetComponent<VoxelMap3D>(), mapSettings.gameObject);
            Serialization.CopyComponentJsonProperties(newMap.GetComponent<MapBoundsHandling>(), mapSettings.gameObject);
            Serialization.CopyComponentJsonProperties(newMap.GetComponent<TerrainGenerator>(), mapSettings.gameObject);
        }

        // show the new settings in the map settings inspector
        mapSettingsInspector.Inspect(mapSettings.gameObject);

        // Regenerate and Refresh call UpdateScene again, but lastScene now matches, so there is no
        // second import; they wait until loadingScene is cleared below.
        if (mapSettings.generate)
        {
            Regenerate();
        }
        else
        {
            Refresh();
        }
        Popup.instance.ClearPopup();
        loadingScene = false;
    }

    public void Regenerate()
    {
        Timing.RunCoroutine(_Regenerate());
    }

    IEnumerator<float> _Regenerate()
    {
        Popup.instance.Show("Regen...", 0, null);
        yield return Timing.WaitForOneFrame;

        UpdateScene();
        yield return Timing.WaitForOneFrame;

        // Waits out any import started by UpdateScene, so that Map.instance is the newly imported
        // map.
        while (loadingScene)
        {
            yield return Timing.WaitForOneFrame;
        }
        Map map = Map.instance;
        TerrainGenerator terrain = Map.instance.GetComponentInChildren<TerrainGenerator>();

        // Settings go onto the map first, and a frame passes before Map.Regenerate uses them with
        // the current seed.
        MapSettings.ApplyTo(mapSettings, map.gameObject, true);
        yield return Timing.WaitForOneFrame;

        Map.Regenerate(map, mapSettings, terrain, seed);
        Popup.instance.ClearPopup();
    }

    public void Refresh()
    {
        Timing.RunCoroutine(_Refresh());
    }

    IEnumerator<float> _Refresh()
    {
        UpdateScene();
        yield return Timing.WaitForOneFrame;

        while (loadingScene)
        {
            yield return Timing.WaitForOneFrame;
        }
        Map map = Map.instance;

        TerrainGenerator terrain = Map.instance.GetComponentInChildren<TerrainGenerator>();
        // Refresh turns off random prefab generation on the terrain before applying the settings;
        // only Regenerate goes through Map.Regenerate.
        terrain.generateRandomPrefabs = false;

        MapSettings.ApplyTo(mapSettings, map.gameObject, true);
        // The chunk list is rebuilt when it is missing or its count no longer fits the world size:
        // a 4 x 2 x 1 world needs 8 chunks, so a list of 6 triggers New.
        if (map.voxels.chunks == null || map.voxels.worldWidth * map.voxels.worldHeight * map.voxels.worldDepth != map.voxels.chunks.Count)
        {
            map.voxels.New();
        }

        map.UpdateTerrain();
        map.CalculateLocalBounds();

        yield return Timing.WaitForOneFrame;
    }

    public void OnSeedClicked()
    {
        // Seeds Unity's random state from the clock (12 s and 345 ms give 357), then draws a seed
        // from 1 to 9999999, since the int upper bound is exclusive.
        UnityEngine.Random.InitState(DateTime.Now.Second + DateTime.Now.Millisecond);
        seed = UnityEngine.Random.Range(1, 10000000);
        Regenerate();
    }

    public void ReloadNongenerated()
    {
        // DesignerFile sends generated levels through Regenerate, and this returns at once for
        // them.
        if (mapSettings.generate)
        {
            return;
        }
        Timing.RunCoroutine(_ReloadNongenerated());
    }

    IEnumerator<float> _ReloadNongenerated()
    {
        // Settings are applied to the current map before UpdateScene and again after it, since an
        // import can replace Map.instance.
        MapSettings.ApplyTo(mapSettings, Map.instance.gameObject, true);

        UpdateScene();
        yield return Timing.WaitForOneFrame;

        while (loadingScene)
        {
            yield return Timing.WaitForOneFrame;
        }
        Map map = Map.instance;
        TerrainGenerator terrain = map.GetComponentInChildren<TerrainGenerator>();

        MapSettings.ApplyTo(mapSettings, map.gameObject, true);

        Map.Reload(map, mapSettings, terrain);
    }
}
