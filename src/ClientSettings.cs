/*
 * Persists the client's settings components to client.json and pushes them into the game. In
 * Awake, every ClientSettingsComponent on the holder runs Create. The file is written if it does
 * not exist, then loaded, and the loaded entry is copied back onto the holder. After that, each
 * full scene load calls Apply on every component. Settings are saved again in OnDestroy, and the
 * scene-load handler is removed there.
 */
using System.IO;
using UnityEngine;
using UnityEngine.SceneManagement;

public class ClientSettings : ObjectSerializer
{
    public GameObject clientSettingsHolder;

    public override void Init()
    {
        // Must stay the same path that Awake checks for, or the first-run save and the load would
        // use different files.
        this.e.objectsFile = Helper.GetFilenameInDataPath("client.json");
        this.e.headerComment = "CLIENT SETTINGS";
        this.e.client = true;
    }

    void Awake()
    {
        CallOnAllComponents(clientSettingsHolder, "Create");
        // Saving first when the file is absent seeds it with the values the components hold right
        // after Create, so the load below has something to read.
        if (!File.Exists(Helper.GetFilenameInDataPath("client.json")))
        {
            SaveObjectsToFile();
        }
        LoadObjectsFromFile();
        ApplyToExisting();
        SceneManager.sceneLoaded += OnSceneLoaded;
    }

    protected override void OnDestroy()
    {
        SceneManager.sceneLoaded -= OnSceneLoaded;
        SaveObjectsToFile();
    }

    /// <summary>
    /// Overrides the base Start with an empty body, so all setup runs from Awake.
    /// </summary>
    protected override void Start()
    {
    }

    void ApplyToExisting()
    {
        // The holder becomes the only tracked transform before its data is copied.
        objectsList.Clear();
        objectsList.Add(clientSettingsHolder.transform);
        // The loaded entry is looked up by the holder's GameObject name, so renaming the holder
        // changes which key in the file is used.
        Serialization.CopyJsonObjectToGameObject(clientSettingsHolder, modifier.objects[clientSettingsHolder.name]);
    }

    public void Apply()
    {
        CallOnAllComponents(clientSettingsHolder, "Apply");
    }

    public static void CallOnAllComponents(GameObject clientSettingsHolder, string callName)
    {
        var components = clientSettingsHolder.GetComponents<ClientSettingsComponent>();
        foreach (var c in components)
        {
            // Any callName other than "Apply" runs Create, including a misspelled one.
            if (callName == "Apply")
                c.Apply();
            else
                c.Create();
        }
    }

    void OnSceneLoaded(Scene scene, LoadSceneMode mode)
    {
        // Additive loads are ignored, so settings are reapplied only when the whole scene is
        // replaced.
        if (mode == LoadSceneMode.Additive) return;
        Apply();
    }
}
