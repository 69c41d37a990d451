/*
 * Loads every top-level JSON file in the modifiers folder into a dictionary of Modifier objects
 * keyed by name, and copies their per-object serialized data onto GameObjects. On the server,
 * Master_SyncObjects packs each entry's name and raw bytes into one message. On clients,
 * OnMessageFromServer clears the dictionary, rebuilds it from that message, and then calls
 * OnReceiveObjects and PostInit. Loading from disk is skipped when Global.Use_Modifiers is off,
 * and sending is refused. Awake fills the dictionary before Start subscribes to server messages.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

public class Modifiers : ObjectSerializer
{
    /// <summary>
    /// Relative folder under the base path; GetCategoryFromFileName also uses it to find where the
    /// category part of a path begins.
    /// </summary>
    public static readonly string ModifiersPath = "Modifiers/";
    /// <summary>
    /// Set in Awake only when exactly one Modifiers exists in the scene, and cleared in OnDestroy
    /// only by that same instance.
    /// </summary>
    public static Modifiers instance = null;

    /// <summary>
    /// On disk loads the key is the file's full path; on clients it is whatever name the server
    /// sent.
    /// </summary>
    public Dictionary<string, Modifier> modifiers = new Dictionary<string, Modifier>();
    private List<string> jsonsFiles = new List<string>();

    /////////////////////////////////////////////////////////
    public override void Init()
    {
        e.networkEvent = Net.Events.Modifiers;
    }
    /////////////////////////////////////////////////////////

    public static FileInfo[] GetJsons()
    {
        return new DirectoryInfo(Helper.GetFilenameInBasePath(ModifiersPath)).GetFiles("*.json", SearchOption.TopDirectoryOnly);
    }

    private void Awake()
    {   
        // If more than one instance exists, none of them claims the static reference.
        if (FindObjectsOfType<Modifiers>().Length == 1)
            instance = this;
        
        modifiers = new Dictionary<string, Modifier>();
        jsonsFiles = new List<string>();
        LoadObjectsFromFile();
    }

    protected override void Start()
    {
        GameClient.instance.Messaged.AddListener(OnMessageFromServer);
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();

        if (instance == this)
            instance = null;
    }

    public override void LoadObjectsFromFile()
    {
        // Init sets e.networkEvent, so it runs first whenever no objects file has been set yet.
        if (string.IsNullOrEmpty(e.objectsFile))
            Init();

        if (Global.Use_Modifiers == false)
        {
            return;
        }

        modifiers.Clear();
        jsonsFiles.Clear();

        //Jsons list
        foreach (var fi in GetJsons())
        {
            jsonsFiles.Add(fi.FullName);
        }
        // Files whose name begins with an underscore are left out of loading.
        jsonsFiles = jsonsFiles.Where(s => !Path.GetFileName(s).StartsWith("_")).ToList();
        //Add
        foreach (var json in jsonsFiles)
        {
            var name = json;
            int i = 0;
            // Full paths are normally unique, so this loop only runs on a repeated key; each pass
            // appends the path and a counter, e.g. "a.json" becomes "a.jsona.json0".
            while (modifiers.ContainsKey(name))
            {
                name = name + json + (i++);
            }

            modifiers.Add(name, LoadModifierFromFile(json));
        }

        PostInit();
    }

    public Modifier LoadModifierFromFile(string json)
    {
        Debug.Log("Loading modifier: " + json);

        // The whole file is read as bytes and handed to LoadObjectsFromRaw to fill the new
        // Modifier.
        Raw raw = new Raw() { bytes = File.ReadAllBytes(json) };
        Modifier result = new Modifier();
        LoadObjectsFromRaw(ref result, raw);

        result.category = GetCategoryFromFileName(json);

        return result;
    }

    private string GetCategoryFromFileName(string filename)
    {
        // Backslashes are normalised so the search for ModifiersPath also matches Windows paths.
        // For example, ".../Modifiers/Global/x.json" leaves "Global/x.json", the last slash is at
        // 6, and the category is "Global". A file directly in the folder has no slash, so the
        // result is empty.
        filename = filename.Replace("\\", "/");
        var cat = filename.Substring(filename.LastIndexOf(ModifiersPath) + ModifiersPath.Length);
        var slash = cat.LastIndexOf("/");
        if (slash <= 0)
            return "";
        var result = cat.Substring(0, slash);
        return result;
    }

    public void ApplyModifiersToObject(GameObject obj, string objectName, List<string> modifierNames, bool createComponents = true)
    {
        foreach (var modName in modifierNames)
        {
            // Empty or unknown names are logged and skipped, and the rest of the list is still
            // applied.
            if (string.IsNullOrEmpty(modName) || modifiers.ContainsKey(modName) == false)
            { 
                Debug.LogWarning("Modifier not found: " + modName);
                continue;
            }

            ApplyModifierToObject(obj, modifiers[modName], objectName, createComponents);
        }
    }

    public void ApplyModifierToObject(GameObject obj, Modifier m, string objectName, bool createComponents)
    {
        // A modifier only touches object names it has an entry for and, when its meta tag is set,
        // only objects carrying that tag.
        if (m == null || m.objects.ContainsKey(objectName) == false)
        {
            return;
        }

        if (string.IsNullOrEmpty(m.meta.tag) == false && obj.HasTag(m.meta.tag) == false)
        {
            return;
        }

        var serialization = m.objects[objectName];
        Serialization.CopyJsonObjectToGameObject(obj, serialization, createComponents);
    }

    public override bool Master_SyncObjects(ushort playerId)
    {
        // Only the server sends, and only with modifiers enabled; false tells the caller nothing
        // was sent.
        if (Net.IsServer == false || Global.Use_Modifiers == false) return false;

        Debug.Log("Sending " + modifiers.Count + " modifiers");

        // Pump.temp is a shared buffer, so it is cleared first. The layout is an int count, then
        // an ASCII name and the raw bytes for each modifier, which OnMessageFromServer reads back
        // in the same order.
        var pump = Pump.temp; pump.Clear();
        pump.WriteInt(modifiers.Count);
        foreach (var modifier in modifiers)
        {
            pump.WriteStringASCII(modifier.Key);
            pump.WriteBytes(modifier.Value.raw.bytes, 0);
        }

        Master_SendObjs(pump.Pack(), playerId);        
        return true;
    }
    
    
    private void OnMessageFromServer(Net.Events eventCode, byte[] data)
    {
        if (eventCode == e.networkEvent)
        {
            var pump = Pump.temp; pump.Unpack(data, data.Length);
            // The dictionary is rebuilt from scratch, so anything loaded from disk on this client
            // is dropped.
            modifiers.Clear();

            var len = pump.ReadInt();
            Debug.Log("Modifiers received (count " + len + ")");

            Init();
            for (int i = 0 ; i < len ; i++)
            {   
                var name = pump.ReadStringASCII();
                var m = ReceiveModifier(data);

                // Null entries are not stored; the warning is only logged when modifiers are
                // enabled locally.
                if (m != null)
                {
                    Debug.Log(" Adding modifier: " + name);
                    modifiers.Add(name, m);
                }
                else if (Global.Use_Modifiers) 
                {
                    Debug.LogWarning(" Null modifier: " + name);
                }
            }

            Debug.Log("Modifiers: OnReceiveObjects");
            // Both callbacks run only after every received entry has been added.
            OnReceiveObjects();
            PostInit();
        }   
    }
}
