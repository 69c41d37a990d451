/*
 * Keeps the rules modifier read from a default rules.json, writing the file first if absent, and
 * applies it to the current rules object. LoadRules destroys existing objects tagged Rules and
 * instantiates the named rules prefab. When modifiers are enabled and the rules modifier has an
 * entry for that prefab, it then calls ApplyModifiers. That method copies the rules entry onto the
 * object, then applies the current game's modifier list from the sibling Modifiers component. It
 * does this first under the shared name "Rules" and then under the object's own name.
 * OnReceiveObjects repeats this for the object tagged Rules when the server sends new rules.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.SceneManagement;

public class RulesSettings : ObjectSerializer
{
    public static RulesSettings instance = null;
    /// <summary>
    /// Prefab names kept out of the editable rules list.
    /// </summary>
    public static readonly List<string> reserved = new List<string>
    {
        "BASE"
    };

    public GameObject rulesBase = null;
    private GamesCycle cycle;
    private Modifiers modifiers;
    private string GetFile()
    {
        return Helper.GetFilenameInBasePath("Modifiers/Global/Default/rules.json");
    }

    /////////////////////////////////////////////////////////
    public override void Init()
    {
        e.objectsFile = GetFile();
        e.networkEvent = Net.Events.Rules;
        e.headerComment =  "RULES\n" +
                            "Remove variable for default value\n" +
                            "All times are in seconds\n" +
                            "Colors are #RRGGBBAA, #RRGGBB with alpha FF or names eg. red, cyan, blue";
        objectsList = Editor_GetPrefabsFromFolder("Assets/Rules");
        //Reserved
        for (int i = objectsList.Count - 1; i >= 0; i--)
        {
            // Walking backwards keeps RemoveAt from shifting entries not yet checked; only
            // non-reserved prefabs with StandardGameplay remain.
            if (reserved.Contains(objectsList[i].name) || objectsList[i].GetComponent<StandardGameplay>() == null)
            {
                objectsList.RemoveAt(i);
            }
        }
    }
    /////////////////////////////////////////////////////////

    private void Awake()
    {
        if (FindObjectsOfType<RulesSettings>().Length == 1)
            instance = this;

        cycle = GetComponent<GamesCycle>();
        // The sibling Modifiers component supplies the game-specific modifiers used in
        // ApplyModifiers.
        modifiers = GetComponent<Modifiers>();

        if (File.Exists(GetFile()) == false)
        {
            this.SaveObjectsToFile();
        }
        LoadObjectsFromFile();
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();

        if (instance == this)
            instance = null;
    }

    public void LoadRules(string rulesName) {

        //destroy all with tag "Rules"
        Persistent.DestroyExcess("Rules");
        Prefabs.instance.InstantiateFromPrefabName(rulesName, Vector3.zero, Vector3.zero, Vector3.zero, (rules) =>
        {
            Debug.Log("Loaded Rules: " + rulesName);
            // The rename matters because ApplyModifiers looks up entries by rulesObject.name.
            rules.name = rulesName;

            if (Global.Use_Modifiers == false)
                return;
            
            if (modifier != null && modifier.objects != null && modifier.objects.ContainsKey(rulesName))
                ApplyModifiers(rules);
        });
    }

    public void ApplyModifiers(GameObject rulesObject)
    {
        if (modifier == null || rulesObject == null)
        {
            Debug.LogError("ApplyModifiers: rules or modifier null");
            return;
        }
        // Unlike LoadRules, this logs an error when the name has no entry instead of silently
        // skipping.
        if (modifier.objects.ContainsKey(rulesObject.name) == false)
        {
            Debug.LogError("ApplyModifiers: No rules found with name: " + rulesObject.name);
            return;
        }

        var serializeObject = modifier.objects[rulesObject.name];
        Serialization.CopyJsonObjectToGameObject(rulesObject, serializeObject, true);

        // Game modifiers need cycle.game; without it only the rules file entry is applied.
        if (cycle.game != null)
        {
            // The generic "Rules" entry goes first, so the entry named after this rules object is
            // written last.
            modifiers.ApplyModifiersToObject(rulesObject.gameObject, "Rules", cycle.game.modifiers, true);
            modifiers.ApplyModifiersToObject(rulesObject.gameObject, rulesObject.name, cycle.game.modifiers, true);
        }
        else Debug.LogError("ApplyModifiers: cycle.game == null");
    }


    public override void OnReceiveObjects()
    {
        Debug.Log("RulesSettings: OnReceiveObjects");
        var rules = GameObject.FindGameObjectWithTag("Rules");
        if (rules) ApplyModifiers(rules);
    }
}
