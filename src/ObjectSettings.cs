/*
 * Keeps the game-object modifier read from a default objects.json, writing that file first if it
 * is missing, and pushes its per-prefab settings onto objects. It applies them to each newly
 * created standard object or bullet through event listeners. It also applies them to all existing
 * standard objects, client settings components and bullets after a non-additive scene load, or
 * when the server sends new object settings. Each time, it then hands the object or the whole
 * scene to the GamesCycle component on the same GameObject.
 */
using UnityEngine;
using System.Collections.Generic;
using System.IO;
using UnityEngine.SceneManagement;
using UnityEngine.Events;

public class ObjectSettings : ObjectSerializer
{
    public static ObjectSettings instance = null;
    private GamesCycle cycle;

    private string GetFile()
    {
        return Helper.GetFilenameInBasePath("Modifiers/Global/Default/objects.json");
    }

    /////////////////////////////////////////////////////////
    public override void Init()
    {
        // The editable objects list holds the editor prefabs under Assets/Objects that pass
        // IsObject.
        e.objectsFile = GetFile();
        e.networkEvent = Net.Events.Objects;
        e.headerComment = "GAME OBJECTS";
        objectsList = new List<Transform>();

        foreach (var t in Editor_GetPrefabsFromFolder("Assets/Objects"))
        {
            if (IsObject(t))
            {
                objectsList.Add(t);
            }
        }
    }
    /////////////////////////////////////////////////////////

    private void Awake()
    {
        if (FindObjectsOfType<ObjectSettings>().Length == 1)
            instance = this;

        cycle = GetComponent<GamesCycle>();

        // A missing file is written out from the current prefabs first, so LoadObjectsFromFile
        // always has a file to read.
        if (File.Exists(GetFile()) == false)
        {
            this.SaveObjectsToFile();
        }
        LoadObjectsFromFile();

        // Subscriptions made here are removed in OnDestroy in the same set.
        SceneManager.sceneLoaded += OnSceneLoaded;

        EventAggregator.AddListener(EventAggregator.Events.StandardObjectCreated, OnCreateGameObject);
        EventAggregator.AddListener(EventAggregator.Events.OnBulletCreated, OnCreateGameObject);
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();

        if (instance == this)
            instance = null;

        SceneManager.sceneLoaded -= OnSceneLoaded;
        EventAggregator.RemoveListener(EventAggregator.Events.StandardObjectCreated, OnCreateGameObject);
        EventAggregator.RemoveListener(EventAggregator.Events.OnBulletCreated, OnCreateGameObject);
    }

    private void OnCreateGameObject(IGameEvent ev)
    {
        // Unity's overloaded null check catches events that arrive after this component has been
        // destroyed.
        if (this == null || this.modifier == null) return;
        ApplyModifiersToObject(ev.Sender, Prefabs.GetName(ev.Sender));
        // GamesCycle modifiers are applied after this component's own settings.
        cycle.ApplyModifiers(ev.Sender);
    }

    public static bool IsObject(Transform t)
    {
        // A prefab counts as a game object if it carries any one of these three components.
        return t.GetComponent<StandardBullet>() != null ||
               t.GetComponent<StandardObject>() != null ||
               t.GetComponent <Physics2DSettings>() != null;
    }

    public bool ApplyModifiersToObject(GameObject go, string objectName)
    {
        // Returns true only when the modifier has an entry for the name and the tag check passes;
        // ApplyToExisting uses this to decide whether a ClientSettingsComponent must re-run Apply.
        if (this.modifier != null && this.modifier.objects.ContainsKey(objectName))
        {
            if (string.IsNullOrEmpty(this.modifier.meta.tag) == false && go.HasTag(this.modifier.meta.tag) == false)
            {
                return false;
            }

            Serialization.DictObject serializeObject = this.modifier.objects[objectName];
            Serialization.CopyJsonObjectToGameObject(go, serializeObject, true);

            return true;
        }
        return false;
    }
    
    private void ApplyToExisting()
    {
        foreach (var obj in FindObjectsOfType<StandardObject>())
        {
            ApplyModifiersToObject(obj.gameObject, obj.prefabName);
        }

        foreach (var obj in FindObjectsOfType<ClientSettingsComponent>())
        {
            var go = obj.gameObject;
            // Apply pushes the changed fields into the engine; for example, Physics2DSettings
            // writes them to Physics2D.
            if (ApplyModifiersToObject(go, Prefabs.GetName(go)))
                obj.Apply();
        }


        foreach (var obj in FindObjectsOfType<StandardBullet>())
        {
            ApplyModifiersToObject(obj.gameObject, Prefabs.GetName(obj.gameObject));
        }

        cycle.ApplyModifiersToAll();
    }

    public override void OnReceiveObjects()
    {
        Debug.Log("ObjectSettings: OnReceiveObjects");
        ApplyToExisting();
    }

    private void OnSceneLoaded(Scene scene, LoadSceneMode mode)
    {
        // Additive loads are ignored; only a scene that replaces the others triggers
        // re-application.
        if (mode == LoadSceneMode.Additive)
            return;

        ApplyToExisting();
    }

}
