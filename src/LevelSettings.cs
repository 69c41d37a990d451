/*
 * Loads per-level modifier data from JSON files in the Levels folder and applies the matching data
 * to MapSettings objects. Each load first removes custom prefabs left by the previous load, then
 * reads every file into a Modifier and maps each level name it contains to that Modifier; the
 * first file naming a level wins. A level with no Resources asset of that name is built from its
 * JSON as a custom prefab and registered in Prefabs. GamesCycle calls ApplyModifiersToObject on
 * each level prefab it instantiates.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;

/// <summary>
/// Loads level prefab modifiers from levels.json
/// </summary>
public class LevelSettings : ObjectSerializer
{
    public static LevelSettings instance;
    public static readonly string levelsPath = "Levels/";
    public static readonly string defaultPath = "Global/Default/";
    /// <summary>
    /// Prefabs registered by the last load. Custom ones are children of customLevelsHolder and are
    /// destroyed on the next load.
    /// </summary>
    public List<Transform> levelPrefabs = new List<Transform>();
    /// <summary>
    /// Level name to the Modifier from the first file that named it.
    /// </summary>
    Dictionary<string, Modifier> levels = new Dictionary<string, Modifier>();
    GamesCycle cycle;
    public Transform customLevelsHolder;

    string GetFile()
    {
        return Helper.GetFilenameInBasePath(Modifiers.ModifiersPath + defaultPath + "levels.json");
    }

    /// <summary>
    /// Fills objectsList with prefabs under Assets/Levels that carry MapSettings;
    /// SaveObjectsToSeparateFiles writes one file per entry.
    /// </summary>
    public override void Init()
    {
        e.objectsFile = GetFile();
        e.networkEvent = Net.Events.Objects;
        e.headerComment = "LEVELS";
        objectsList = new List<Transform>();
        foreach (Transform t in Editor_GetPrefabsFromFolder("Assets/Levels"))
        {
            if (t.GetComponent<MapSettings>() != null)
            {
                objectsList.Add(t);
            }
        }
    }
    private void Awake()
    {
        if (FindObjectsOfType<LevelSettings>().Length == 1)
        {
            instance = this;
        }
        cycle = GetComponent<GamesCycle>();
        // First run: writes the default levels.json and one file per level so the load below finds
        // JSON files.
        if (!File.Exists(GetFile()))
        {
            SaveObjectsToFile();
            SaveObjectsToSeparateFiles(Helper.GetFilenameInBasePath(levelsPath));
        }
        LoadObjectsFromFiles();
        SceneManager.sceneLoaded += OnSceneLoaded;
    }
    protected override void OnDestroy()
    {
        base.OnDestroy();
        if (instance == this)
        {
            instance = null;
        }
        SceneManager.sceneLoaded -= OnSceneLoaded;
    }
    public static string[] GetJsons()
    {
        return Directory.GetFiles(Helper.GetFilenameInBasePath(levelsPath), "*.json");
    }
    public void LoadObjectsFromFiles()
    {
        if (!Global.Use_Modifiers)
        {
            return;
        }
        if (string.IsNullOrEmpty(e.objectsFile))
        {
            Init();
        }
        if (string.IsNullOrEmpty(e.objectsFile))
        {
            Debug.LogError("LoadObjectsFromFile: No objects filename specified");
            return;
        }
        levels.Clear();
        objectsList.Clear();

        //Remove old perfabs
        foreach (Transform t in levelPrefabs)
        {
            // Only custom prefabs under the holder that were still registered in Prefabs are
            // destroyed; Resources assets are left alone.
            if (customLevelsHolder != null
                && t.parent == customLevelsHolder
                && Prefabs.instance.objects.Remove(t.gameObject.name))
            {
                Destroy(t.gameObject);
            }
        }
        levelPrefabs.Clear();

        //Read all levels files
        string[] jsonFiles = GetJsons();
        foreach (string jsonFile in jsonFiles)
        {
            Debug.Log("Reading file: " + jsonFile);
            Raw raw = new Raw();
            raw.bytes = File.ReadAllBytes(jsonFile);
            Modifier newMod = new Modifier();

            LoadObjectsFromRaw(ref newMod, raw);

            foreach (string levelName in newMod.objects.Keys)
            {
                //Instatiate level prefab if custom
                Transform t = Resources.Load<Transform>(levelName);
                // A custom level is built only when no Resources asset exists and no earlier file
                // already registered the name.
                if (t == null && !levels.ContainsKey(levelName))
                {
                    t = AddCustomLevel(levelName, newMod).transform;
                    if (t)
                    {
                        Prefabs.instance.objects.Add(levelName, t);
                    }
                    else
                    {
                        Debug.LogError("Error adding custom level " + levelName);
                    }
                }

                if (!levels.ContainsKey(levelName))
                {
                    levels.Add(levelName, newMod);
                    objectsList.Add(t);
                    levelPrefabs.Add(t);
                }
                else
                {
                    Debug.LogWarning("Duplicate level name " + levelName + ". Ignoring.");
                }
            }
        }
        
        PostInit();
    }
    public override void LoadObjectsFromFile()
    {
        // Clears per-level entries after the base load, so ApplyModifiersToObject falls back to
        // the inherited modifier.
        base.LoadObjectsFromFile();
        levels.Clear();
    }

    //MODIFIERS
    public void ApplyModifiersToObject(GameObject go, string objectName)
    {
        // Uses the level's own Modifier, or the inherited one if none is registered. Data is
        // copied only if the Modifier names this object and its tag is empty or present on the
        // object, and no components are created.
        Modifier mod;
        if (levels.ContainsKey(objectName))
        {
            mod = levels[objectName];
        }
        else
        {
            mod = modifier;
        }
        if (mod != null && mod.objects.ContainsKey(objectName))
        {
            if (string.IsNullOrEmpty(mod.meta.tag)
                || MultiTagsHelperMethods.HasTag(go, mod.meta.tag))
            {
                Serialization.DictObject newValue = mod.objects[objectName];
                Serialization.CopyJsonObjectToGameObject(go, newValue, createComponents: false);
            }
        }
    }
    /// <summary>
    /// Returns an inactive object under customLevelsHolder, or null if the Modifier has no entry
    /// for the name. CreateMapSettingsFromName activates the clone it makes from it.
    /// </summary>
    public GameObject AddCustomLevel(string objectName, Modifier mod)
    {
        if (mod != null && mod.objects.ContainsKey(objectName))
        {
            Debug.Log("Adding custom level " + objectName);
            Serialization.DictObject obj = mod.objects[objectName];
            GameObject go = Serialization.CreateGameObjectFromJsonObject(objectName, obj);
            go.transform.parent = customLevelsHolder;
            go.SetActive(false);
            return go;
        }
        return null;
    }
    public void ApplyToExisting()
    {
        // Matching uses each object's current name.
        foreach (MapSettings ms in FindObjectsOfType<MapSettings>())
        {
            ApplyModifiersToObject(ms.gameObject, ms.name);
        }
    }

    //NETWORK EVENT - THE MEAT OF THIS SCRIPT
    public override void OnReceiveObjects()
    {
        Debug.Log("LevelSettings: OnReceiveObjects");
        ApplyToExisting();
    }

    void OnSceneLoaded(Scene scene, LoadSceneMode mode)
    {
    }

    public void SaveObjectsToSeparateFiles(string path)
    {
        Init();
        if (!Directory.Exists(path))
        {
            Directory.CreateDirectory(path);
        }
        Debug.Log("Saving levels to " + path);
        foreach (Transform t in objectsList)
        {
            // Leaves e.objectsFile pointing at the last file written.
            e.objectsFile = path + "/" + t.name + ".json";
            Debug.Log("Saving " + e.objectsFile);
            SaveObjectsToFile(e, null, new List<Transform> { t });
        }
    }

    public Transform GetLevelPrefab(string name)
    {
        // The match ignores case and returns the matched level prefab.
        foreach (Transform t in LevelSettings.instance.levelPrefabs)
        {
            if (t.name.ToLower() == name.ToLower())
            {
                // Returns the first case-insensitive match from the static instance's list, or
                // null when nothing matches.
                return t;
            }
        }
        return null;
    }
}
