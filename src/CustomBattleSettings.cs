/*
 * Builds the custom battle setup screen, where the player picks a rules set, then a level allowed
 * by those rules, optionally tweaks objects and bots, and starts a game. Each selectable prefab is
 * instantiated once as an inactive dummy under dummiesHolder. The runtime inspector edits these
 * dummies directly, and presets are JSON files storing a dummy's difference from its prefab. Start
 * wires the UI and launches LoadAsync, which must fill the lists and dummies before anything can
 * be picked. Static fields keep the menu index, picks and inspected dummies between instances of
 * this component. Play saves and reloads a LastUsed global preset before handing the chosen rules
 * and level to the game cycle.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Events;
using DarkRift.Client;
using DarkRift.Client.Unity;
using System.Linq;
using System.IO;
using Random=UnityEngine.Random;
using RuntimeInspectorNamespace;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using MEC;
using UnityEngine.EventSystems;


public class CustomBattleSettings : MonoBehaviour
{
    /// <summary>
    /// One entry in a choice list. Its name starts as the prefab name, but UpdateList may replace
    /// name, sprite and description with values read from the dummy's RulesSetup or MapSettings.
    /// </summary>
    [Serializable]
    public class Item
    {
        public string name;
        public Sprite sprite;
        public string description;
        /// <summary>
        /// Inactive instance set by the CreateDummies callback; it stays null until that callback
        /// has run.
        /// </summary>
        public GameObject dummy;
    };

    public GameObject menu;
    public ScrollableList rulesList;
    public ScrollableList levelsList;
    public ScrollableList objectsList;
    public RuntimeInspector inspector;

    public Dropdown presets;
    public Button savePresetButton;
    public Button loadPresetButton;
    public Button renamePresetButton;
    public Text presetsCaption;

    public Dropdown globalPresets;
    public Button saveGlobalPresetButton;
    public Button loadGlobalPresetButton;
    public Button renameGlobalPresetButton;

    public Transform dummiesHolder;
    public Text caption;
    public Button play;

    public Toggle botsButton;
    public Toggle levelsButton;
    public Toggle configsButton;

    public GameObject botsPanel;
    public GameObject inspectorPanel;
    public GameObject configsPanel;
    public Button inspectorExitButton;
    public Button botsExitButton;
    public Button configsExitButton;
    public Text warningCaption;
    public Sprite bulletIcon;

    /// <summary>
    /// FillLists replaces these three lists during loading, so any contents assigned in the editor
    /// are discarded.
    /// </summary>
    public List<Item> rules = new List<Item>();
    public List<Item> levels = new List<Item>();
    public List<Item> objects = new List<Item>();
    public List<string> initialPicks = new List<string>();

    /// <summary>
    /// The dummy currently shown in the inspector; the preset buttons act on it and return early
    /// while it is null.
    /// </summary>
    [NonSerialized]
    public GameObject dummy;
    /// <summary>
    /// The menu toggle or list parent whose lowercased name gives the list key; its unchanged name
    /// is also used as the preset subfolder.
    /// </summary>
    GameObject menuButton;
    GameObject choice;

    /// <summary>
    /// Keyed by "rules", "levels" and "objects", filled in that order by LoadAsync.
    /// </summary>
    Dictionary<string, List<Item>> itemLists = new Dictionary<string, List<Item>>();
    /// <summary>
    /// Keyed by prefab name; Dictionary.Add throws if two prefabs share a name.
    /// </summary>
    Dictionary<string, GameObject> dummies = new Dictionary<string, GameObject>();
    Dictionary<string, ScrollableList> itemScrollableList = new Dictionary<string, ScrollableList>();

    MainMenuJoin join;
    CustomBattleBots bots;
    public int defaultBotsCount = 7;

    /// <summary>
    /// Holds the menu's own toggles first, then bots and configs. savedMenuIndex and
    /// OnChoiceClicked index into it, assuming its first entries follow the order of
    /// itemScrollableList.
    /// </summary>
    List<RectTransform> menuButtons = new List<RectTransform>();

    public static readonly string presetFolder = "Modifiers";
    public static readonly string newPresetName = "NewModifier";

    /// <summary>
    /// Static, so these values persist when this component is recreated; savedPick being null marks
    /// the first load.
    /// </summary>
    private static int savedMenuIndex;
    private static Dictionary<string, string> savedPick;
    /// <summary>
    /// Every dummy that has been passed to Inspect.
    /// </summary>
    private static HashSet<GameObject> modified;

    void Start ()
    {
        // Every menu toggle starts unhighlighted, so that only the saved index is highlighted
        // afterwards.
        foreach (Toggle toggle in menu.GetComponentsInChildren<Toggle>())
        {
            toggle.onValueChanged.AddListener(OnMenuClicked);
            menuButtons.Add(toggle.GetComponent<RectTransform>());
            SetItemSelected(toggle.GetComponent<RectTransform>(), false);
        }

        // Appended after the menu's toggles so that the indexes of the list menus stay unchanged.
        menuButtons.Add(botsButton.GetComponent<RectTransform>());
        menuButtons.Add(configsButton.GetComponent<RectTransform>());

        // savedMenuIndex is 0 on the first run.
        SetItemSelected(menuButtons[savedMenuIndex], true);

        inspector.transform.parent.gameObject.SetActive(false);

        // Runs as a MEC coroutine; the wiring below happens immediately, while loading continues
        // over later frames.
        Timing.RunCoroutine(LoadAsync());

        savePresetButton.onClick.AddListener(SavePreset);
        loadPresetButton.onClick.AddListener(LoadPresetFromDropdown);
        renamePresetButton.onClick.AddListener(RenamePreset);
        presets.onValueChanged.AddListener(OnPresetDropdown);
        saveGlobalPresetButton.onClick.AddListener(SaveGlobalPreset);
        loadGlobalPresetButton.onClick.AddListener(LoadGlobalPresetFromDropdown);
        renameGlobalPresetButton.onClick.AddListener(RenameGlobalPreset);
        globalPresets.onValueChanged.AddListener(OnGlobalPresetDropdown);

        // Fills the global dropdown before UpdateDropdown so that "Default" can be found in it.
        // UpdateDropdown leaves the value unchanged when no option matches.
        FillGlobalPresets();

        play.onClick.AddListener(Play);

        join = GetComponentInParent<MainMenuJoin>();
        bots = GetComponent<CustomBattleBots>();

        UpdateDropdown(presets, "Default");
        UpdateDropdown(globalPresets, "Default");

        warningCaption.enabled = false;
    }


    /// <summary>
    /// Fills the item lists, creates the dummies and restores or initialises the picks. It yields
    /// between heavy steps, and each extra dot in the popup text marks progress.
    /// </summary>
    IEnumerator<float> LoadAsync ()
    {
        Popup.instance.Show("Loading...", new System.Func<bool>(MainMenuAuth.HandleConnectPopUp));
        // In MEC this yields for one frame, which lets the popup draw before the blocking work.
        yield return float.NegativeInfinity;
        FillLists();
        // Insertion order matters: OnMenuClicked uses an entry's position as savedMenuIndex, and
        // OnChoiceClicked maps itemScrollableList positions onto menuButtons.
        itemLists.Add("rules", rules);
        itemLists.Add("levels", levels);
        itemLists.Add("objects", objects);

        foreach (KeyValuePair<string, List<Item>> pair in itemLists)
        {
            Popup.instance.Show("Loading....", new System.Func<bool>(MainMenuAuth.HandleConnectPopUp));
            yield return float.NegativeInfinity;

            // UpdateList below reads item.dummy, so the instantiation callbacks must have
            // completed by then.
            CreateDummies(pair.Key, pair.Value);
        }

        itemScrollableList.Add("rules", rulesList);
        itemScrollableList.Add("levels", levelsList);
        itemScrollableList.Add("objects", objectsList);

        // On the first visit picks are empty, the preset controls are hidden and play is disabled.
        // Later visits keep the earlier picks.
        if (savedPick == null)
        {
            savedPick = new Dictionary<string, string>();

            foreach (KeyValuePair<string, List<Item>> pair in itemLists)
            {
                // An empty string means nothing is picked; every enable check below uses
                // IsNullOrEmpty.
                savedPick[pair.Key] = "";
            }

            ActivatePresets(false);

            renamePresetButton.gameObject.SetActive(false);
            renameGlobalPresetButton.gameObject.SetActive(false);

            play.interactable = false;
            caption.text = "CUSTOM BATTLE";

            modified = new HashSet<GameObject>();
        }

        menuButton = menuButtons[savedMenuIndex].gameObject;
        // The toggle's lowercased name must equal one of the list keys, for example "Rules"
        // becomes "rules".
        UpdateList(menuButton.name.ToLower());

        // Gating chain: levels need a rules pick, while configs and bots need a level pick.
        levelsButton.interactable = !string.IsNullOrEmpty(savedPick["rules"]);
        configsButton.interactable = !string.IsNullOrEmpty(savedPick["levels"]);

        botsPanel.SetActive(false);
        botsButton.interactable = levelsButton.interactable && !string.IsNullOrEmpty(savedPick["levels"]);
        if (menuButtons[savedMenuIndex] == botsButton.GetComponent<RectTransform>())
        {
            bots.Show(ShouldShowBotsTeams());
        }

        // These listeners are added only after loading, so the panels cannot be opened before the
        // dummies exist.
        botsExitButton.onClick.AddListener(OnBotsExit);
        inspectorPanel.SetActive(false);
        inspectorExitButton.onClick.AddListener(OnConfigExit);
        configsPanel.SetActive(false);
        configsExitButton.onClick.AddListener(OnConfigsExit);
        botsButton.onValueChanged.AddListener(OnBotsClick);
        configsButton.onValueChanged.AddListener(OnConfigsClick);

        Popup.instance.ClearPopup();
    }


    /// <summary>
    /// For each item, instantiates its prefab by name. The callback hides the instance, registers
    /// it, snapshots it as the Default preset and then applies the current modifiers from the
    /// matching settings singleton.
    /// </summary>
    void CreateDummies (string key, List<Item> list)
    {
        Debug.Log("Creating settings dummies... " + key);
        TimeMeasure.Start();
        for (int i = 0; i < list.Count; i++)
        {
            Item item = list[i];
            string prefab = item.name;
            Prefabs.instance.InstantiateFromPrefabName(prefab, Vector3.zero, Vector3.zero, Vector3.zero, (r) =>
            {
                r.transform.parent = dummiesHolder;
                r.SetActive(false);
                r.name = prefab;
                // Stored under the prefab name, which is also what the clicked list entries carry
                // when looked up later.
                dummies.Add(r.name, r);
                item.dummy = r;
                // Saved before any modifiers are applied, so Default records the plain prefab
                // state. The title-cased key names the folder, so "rules" maps to a Rules
                // subfolder.
                SavePreset(RuntimeInspectorUtils.ToTitleCase(key), "Default", r);

                if (key == "rules")
                {
                    RulesSettings.instance.ApplyModifiers(r);
                }
                else if (key == "objects")
                {
                    ObjectSettings.instance.ApplyModifiersToObject(r, prefab);
                }
                else if (key == "levels")
                {
                    LevelSettings.instance.ApplyModifiersToObject(r, prefab);
                }
            });
        }
        TimeMeasure.End("Created settings dummies in");
    }


    /// <summary>
    /// Rebuilds the visible list for a menu key from its items, refreshing icons and names from
    /// each dummy. It then marks the saved pick and wires the per-entry config buttons.
    /// </summary>
    void UpdateList (string menu)
    {
        ScrollableList list = itemScrollableList[menu];
        List<Item> items = itemLists[menu];

        list.Clear();
        for (int i = 0; i < items.Count; i++)
        {
            Item item = items[i];
            ItemIcon itemIcon = item.dummy.GetComponent<ItemIcon>();
            // Cleared on every rebuild so that an icon from an earlier pass is not kept.
            item.sprite = null;

            if (itemIcon)
            {
                item.sprite = itemIcon.icon;
            }
            
            // A StandardBullet dummy takes bulletIcon even when it also has an ItemIcon, because
            // this check runs afterwards.
            if (item.dummy.GetComponent<StandardBullet>())
            {
                item.sprite = bulletIcon;
            }

            else if (item.dummy.GetComponent<RulesSetup>())
            {
                RulesSetup rules = item.dummy.GetComponent<RulesSetup>();
                if (rules.icon)
                {
                    item.sprite = rules.icon;
                }
                if (!string.IsNullOrEmpty(rules.name))
                {
                    item.name = rules.name;
                }
                if (!string.IsNullOrEmpty(rules.description))
                {
                    item.description = rules.description;
                }
            }
            else if (item.dummy.GetComponent<MapSettings>())
            {
                MapSettings ms = item.dummy.GetComponent<MapSettings>();
                // Once rules are picked, levels whose prefix those rules do not allow are skipped
                // entirely; with no rules picked, all levels are listed.
                if (GetSelectedRules() && !IsLevelForRules(item.name, GetSelectedRules()))
                    continue;
                item.sprite = GetLevelIcon(ms);
                if (!string.IsNullOrEmpty(ms.name))
                    item.name = ms.name;
            }

            // The label is title-cased and upper-cased for display, while the entry object keeps
            // item.name so that clicks can find its dummy.
            GameObject itemObject = EditChoiceItem(list.Add(RuntimeInspectorUtils.ToTitleCase(item.name).ToUpper(), null), item.sprite, item.description, OnChoiceClicked);
            itemObject.name = item.name;
        }

        if (!string.IsNullOrEmpty(menu))
        {
            foreach (RectTransform rt in list.items)
            {
                Button button = Extensions.FindObject(rt.gameObject, "Config").GetComponentInChildren<Button>();
                // Objects have no single pick: the config button is hidden, and the entry toggle
                // itself opens the inspector in place of the selection handler.
                if (menu == "objects")
                {
                    button.gameObject.SetActive(false);
                    rt.GetComponent<Toggle>().onValueChanged.RemoveAllListeners();
                    rt.GetComponent<Toggle>().onValueChanged.AddListener(OnConfigClicked);
                }
                else
                {
                    button.onClick.AddListener(OnConfigClicked);
                    // Only the entry matching the saved pick is highlighted and has a usable
                    // config button.
                    if (savedPick[menu] == rt.gameObject.name)
                    {
                        SetItemSelected(rt, true);
                        button.interactable = true;
                    }
                    else
                    {
                        SetItemSelected(rt, false);
                        button.interactable = false;
                    }
                }
            }
        }
    }


    /// <summary>
    /// Radio-style highlighting: it clears every button, highlights the currently selected object
    /// and writes it back through lastClicked.
    /// </summary>
    void OnItemClickedSingle (List<RectTransform> list, ref GameObject lastClicked)
    {
        GameObject selected = EventSystem.current.currentSelectedGameObject;

        foreach (RectTransform rt in list)
        {
            SetItemSelected(rt, false);
        }

        SetItemSelected(selected.GetComponent<RectTransform>(), true);

        // Clearing the EventSystem selection leaves the highlight to the normalColor set by
        // SetItemSelected.
        EventSystem.current.SetSelectedGameObject(null);

        lastClicked = selected;
    }


    /// <summary>
    /// Toggle listener; isOn is ignored and the clicked entry is taken from the EventSystem.
    /// </summary>
    void OnChoiceClicked (bool isOn)
    {
        OnChoiceClicked(EventSystem.current.currentSelectedGameObject);
    }
    void OnChoiceClicked (GameObject clicked)
    {
        ScrollableList list = clicked.GetComponentInParent<ScrollableList>();
        foreach (RectTransform rt in menuButtons)
        {
            SetItemSelected(rt, false);
        }

        // Highlights the menu button at the list's position, for example a click in levelsList
        // (index 1) highlights menuButtons[1].
        for (int i = 0; i < itemScrollableList.Count; i++)
        {
            if (itemScrollableList.ElementAt(i).Value == list)
            {
                SetItemSelected(menuButtons[i], true);
                break;
            }
        }

        // The list's parent must be named after its key, since it becomes menuButton and supplies
        // the savedPick key.
        menuButton = list.transform.parent.gameObject;
        string menu = menuButton.name.ToLower();
        string name = clicked.name;
        Inspect(dummies[name]);

        // Stored before OnChoiceSelected, which reads savedPick to update the gating and caption.
        savedPick[menu] = name;
        OnChoiceSelected(clicked);
        // Both lists are rebuilt so that highlights and the rules-based level filter reflect the
        // new pick.
        UpdateList("rules");
        UpdateList("levels");
    }


    /// <summary>
    /// Makes g the current dummy, shows it in the inspector and records it in modified.
    /// </summary>
    void Inspect (GameObject g)
    {
        dummy = g;

        inspector.transform.parent.gameObject.SetActive(true);
        // Stops any earlier inspection before starting on g.
        inspector.StopInspect();
        inspector.Inspect(g);
        modified.Add(g);
        presetsCaption.text = g.name + " modifier";
        warningCaption.enabled = true;
    }


    /// <summary>
    /// Applies the consequences of a new pick: it resets the level if the rules no longer allow it,
    /// enables buttons along the gating chain, clears bots when the rules cannot manage them, and
    /// reloads the preset list.
    /// </summary>
    void OnChoiceSelected (GameObject clicked)
    {
        string menu = menuButton.name.ToLower();
        choice = clicked;

        ActivatePresets(true);

        GameObject rules = GetSelectedRules();

        if (menu == "rules")
        {
            // Changing the rules can invalidate the level: with rules allowing only "ctf" and
            // level "oma_jarhead", the prefix "oma" fails, so the level pick is cleared and play
            // is disabled.
            if (!string.IsNullOrEmpty(savedPick["levels"]) && !IsLevelForRules(savedPick["levels"], rules))
            {
                savedPick["levels"] = "";
                play.interactable = false;
            }
        }

        if (!string.IsNullOrEmpty(savedPick["rules"]))
        {
            levelsButton.interactable = true;

            if (!string.IsNullOrEmpty(savedPick["levels"]))
            {
                botsButton.interactable = true;
                configsButton.interactable = true;
                play.interactable = true;
            }
        }

        if (rules)
        {
            RulesSetup rs = rules.GetComponentInChildren<RulesSetup>();

            // Bot setup is cleared for rules whose RulesSetup cannot manage bots.
            if (rs && !rs.canManageBots)
            {
                bots.Clear();
            }
        }

        // Caption reads like "Rules Name / level name", and the level part comes from
        // Map.GetLevelName.
        caption.text = RuntimeInspectorUtils.ToTitleCase(savedPick["rules"]) + " / " + Map.GetLevelName(savedPick["levels"]);
        FillPresets(menuButton.name, choice.name);
    }


    /// <summary>
    /// Saves the current dummy under the dropdown's name. The empty name and "Default" are
    /// redirected to newPresetName, so Default is never overwritten from here.
    /// </summary>
    void SavePreset ()
    {
        if (dummy == null)
        {
            return;
        }

        string presetName = presets.options[presets.value].text;

        if (string.IsNullOrEmpty(presetName) || presetName == "Default")
        {
            presetName = newPresetName;
        }

        SavePreset(menuButton.name, presetName, dummy);

        // Refills the dropdown to show a newly created file, then selects it.
        FillPresets(menuButton.name, dummy.name);

        UpdateDropdown(presets, presetName);
    }


    /// <summary>
    /// Writes go's state to Modifiers/&lt;key&gt;/&lt;prefab&gt;/&lt;presetName&gt;.json. For
    /// Default no reference prefab is passed; other presets are compared against the prefab
    /// registered under go's name.
    /// </summary>
    void SavePreset (string key, string presetName, GameObject go)
    {
        if (go == null)
        {
            return;
        }

        List<Transform> gos = new List<Transform>()
        {
            go.transform
        };

        List<Transform> defaults = presetName == "Default" ? null : new List<Transform>()
        {
            Prefabs.instance.objects[go.name]
        };

        string folder = Helper.GetDataPath() + presetFolder + "/" + key + "/" + go.name;

        // Created on demand, so the first save for an object also creates its folder.
        if (!Directory.Exists(folder))
        {
            Directory.CreateDirectory(folder);
        }

        ObjectSerializer.SaveObjectsDifferenceToFile(folder + "/" + presetName + ".json", GetMeta(go), gos, defaults, "generated");
    }


    /// <summary>
    /// Lists the preset JSON files for one object, without extensions, skipping names that start
    /// with "_". Option order follows GetFiles.
    /// </summary>
    void FillPresets (string menu, string objectName)
    {
        presets.ClearOptions();

        List<string> list = new List<string>();

        foreach (FileInfo file in new DirectoryInfo(Helper.GetDataPath() + presetFolder + "/" + menu + "/" + objectName + "/").GetFiles("*.json"))
        {
            if (Path.GetFileName(file.Name).StartsWith("_"))
            {
                continue;
            }
            list.Add(Path.GetFileNameWithoutExtension(file.Name));
        }

        presets.AddOptions(list);

        // Called directly to hide the rename button, since option 0 is treated as not renamable.
        OnPresetDropdown(0);
    }


    void LoadPresetFromDropdown ()
    {
        if (menuButton == null || dummy == null || presets.options.Count == 0)
        {
            return;
        }

        string presetName = presets.options[presets.value].text;
        LoadPreset(menuButton.name, presetName, dummy);
    }


    /// <summary>
    /// Loads Modifiers/&lt;key&gt;/&lt;prefab&gt;/&lt;presetName&gt;.json and applies it to go. A
    /// missing or unreadable file is logged and go is left unchanged.
    /// </summary>
    void LoadPreset (string key, string presetName, GameObject go)
    {
        if (go == null)
        {
            return;
        }

        TimeMeasure.Start();
        string modifier = Helper.GetDataPath() + presetFolder + "/" + key + "/" + go.name + "/" + presetName + ".json";

        if (!File.Exists(modifier))
        {
            Debug.LogWarning("Modifier file not found " + modifier);
            return;
        }

        ObjectSerializer.Modifier m = Modifiers.instance.LoadModifierFromFile(modifier);

        if (m == null)
        {
            Debug.LogError("Error loading preset " + modifier);
            return;
        }

        Modifiers.instance.ApplyModifierToObject(go, m, go.name, false);

        // Re-inspecting refreshes the inspector so it shows the loaded values.
        Inspect(go);

        UpdateDropdown(presets, presetName);
        TimeMeasure.End("Applied preset in");
    }


    /// <summary>
    /// Selects the first option whose text matches exactly; when none matches, the value stays as
    /// it was.
    /// </summary>
    void UpdateDropdown (Dropdown dropdown, string preset)
    {
        for (int i = 0; i < dropdown.options.Count; i++)
        {
            if (dropdown.options[i].text == preset)
            {
                dropdown.value = i;
                return;
            }
        }
    }


    /// <summary>
    /// The rename button is not included here; OnPresetDropdown manages it.
    /// </summary>
    void ActivatePresets (bool active)
    {
        savePresetButton.gameObject.SetActive(active);
        loadPresetButton.gameObject.SetActive(active);
        presetsCaption.gameObject.SetActive(active);
        presets.gameObject.SetActive(active);
    }


    /// <summary>
    /// Asks for a new name and renames the preset file within the same object folder. The option
    /// text is then updated in place, without refilling the dropdown.
    /// </summary>
    void RenamePreset ()
    {
        string presetName = presets.options[presets.value].text;
        Popup.instance.TakeInput(string.Format("Rename '{0}' modifier to:", presetName), presetName, (input) =>
        {
            // A change only in case, such as "Fast" to "fast", is ignored.
            if (presetName.ToLower() == input.ToLower())
            {
                return;
            }

            if (!IsValidPresetName(input))
            {
                Popup.instance.ShowOK(string.Format("Invalid modifier name {0}. Try a different name", input));
                return;
            }

            string folder = Helper.GetDataPath() + presetFolder + "/" + menuButton.name + "/" + dummy.name + "/";
            Debug.Log("Rename " + folder + presetName + ".json to " + folder + input + ".json");
            Directory.Move(folder + presetName + ".json", folder + input + ".json");

            presets.options[presets.value].text = input;
            presets.RefreshShownValue();
        });
    }


    /// <summary>
    /// Option 0 cannot be renamed; every later index can.
    /// </summary>
    void OnPresetDropdown (int index)
    {
        renamePresetButton.gameObject.SetActive(index > 0);
    }


    /// <summary>
    /// Same flow as SavePreset, but for the global preset covering every dummy.
    /// </summary>
    void SaveGlobalPreset ()
    {
        string presetName = globalPresets.options[globalPresets.value].text;
        if (string.IsNullOrEmpty(presetName) || presetName == "Default")
        {
            presetName = newPresetName;
        }

        SaveGlobalPreset(presetName);

        FillGlobalPresets();
        UpdateDropdown(globalPresets, presetName);
    }


    /// <summary>
    /// Writes rules.json, levels.json and objects.json into Modifiers/Global/&lt;presetName&gt;/.
    /// Each file holds every dummy of that kind compared with its prefab, and each settings
    /// singleton is then pointed at its new file.
    /// </summary>
    void SaveGlobalPreset (string presetName)
    {
        string folder = Helper.GetDataPath() + presetFolder + "/Global/" + presetName + "/";

        if (!Directory.Exists(folder))
        {
            Directory.CreateDirectory(folder);
        }

        // GetMeta(null) gives global metadata, shared by all three files.
        ObjectSerializer.Modifier.Meta meta = GetMeta(null);
        string history = "generated";
        string defaultFile = folder + "rules.json";

        List<Transform> gos = new List<Transform>();
        List<Transform> defaults = new List<Transform>();

        foreach (Item i in rules)
        {
            gos.Add(i.dummy.transform);
            defaults.Add(Prefabs.instance.objects[i.name]);
        }

        ObjectSerializer.SaveObjectsDifferenceToFile(defaultFile, meta, gos, defaults, history);

        RulesSettings.instance.e.objectsFile = defaultFile;

        defaultFile = folder + "levels.json";

        // Both lists start fresh for each file: defaults is cleared and gos is replaced.
        defaults.Clear();
        gos = new List<Transform>();

        foreach (Item i in levels)
        {
            gos.Add(i.dummy.transform);
            defaults.Add(Prefabs.instance.objects[i.name]);
        }

        ObjectSerializer.SaveObjectsDifferenceToFile(defaultFile, meta, gos, defaults, history);

        LevelSettings.instance.e.objectsFile = defaultFile;
        // Levels are reloaded at once, while rules and objects only receive the new path here.
        LevelSettings.instance.LoadObjectsFromFile();

        defaultFile = folder + "objects.json";

        defaults.Clear();
        gos = new List<Transform>();

        foreach (Item i in objects)
        {
            gos.Add(i.dummy.transform);
            defaults.Add(Prefabs.instance.objects[i.name]);
        }

        ObjectSerializer.SaveObjectsDifferenceToFile(defaultFile, meta, gos, defaults, history);

        ObjectSettings.instance.e.objectsFile = defaultFile;
    }


    void LoadGlobalPresetFromDropdown ()
    {
        if (globalPresets.options.Count == 0)
        {
            return;
        }

        string presetName = globalPresets.options[globalPresets.value].text;
        LoadGlobalPreset(presetName);
    }


    /// <summary>
    /// Points the three settings singletons at the preset's files, reloads them, then reapplies
    /// modifiers to every dummy so that the inspector objects match the preset.
    /// </summary>
    void LoadGlobalPreset (string presetName)
    {
        TimeMeasure.Start();
        string folder = Helper.GetDataPath() + presetFolder + "/Global/" + presetName + "/";

        RulesSettings.instance.e.objectsFile = folder + "rules.json";
        RulesSettings.instance.LoadObjectsFromFile();

        if (presetName == "Default")
        {
            // Default levels are reloaded from LevelSettings' own files in place of a single
            // levels.json.
            LevelSettings.instance.LoadObjectsFromFiles();
        }
        else
        {
            LevelSettings.instance.e.objectsFile = folder + "levels.json";
            LevelSettings.instance.LoadObjectsFromFile();
        }

        ObjectSettings.instance.e.objectsFile = folder + "objects.json";
        ObjectSettings.instance.LoadObjectsFromFile();

        foreach (KeyValuePair<string, GameObject> pair in dummies)
        {
            string prefab = pair.Key;
            GameObject go = pair.Value;

            // Dispatch by type: a Rules tag or StandardGameplay means rules, MapSettings means a
            // level, and anything else is treated as an object.
            if (go.HasTag("Rules") || go.GetComponent<StandardGameplay>() != null)
            {
                RulesSettings.instance.ApplyModifiers(go);
            }
            else if (go.GetComponent<MapSettings>() != null)
            {
                LevelSettings.instance.ApplyModifiersToObject(go, prefab);
            }
            else
            {
                ObjectSettings.instance.ApplyModifiersToObject(go, prefab);
            }
        }

        TimeMeasure.End("Applied global preset in");
    }


    /// <summary>
    /// Fills the global dropdown from the subfolders of Modifiers/Global, seeding that folder on
    /// first use.
    /// </summary>
    void FillGlobalPresets ()
    {
        globalPresets.ClearOptions();
        
        List<string> list = new List<string>();
        string folder = Helper.GetDataPath() + presetFolder + "/Global/";

        if (!Directory.Exists(folder))
        {
            // A new user's list starts with the game's own Default, which SaveGlobalPreset expects first.
            Directory.CreateDirectory(folder + "Default");
            // Copies the Default preset shipped in the base path into the user's data folder.
            foreach (string file in Directory.GetFiles(Helper.GetFilenameInBasePath(presetFolder + "/Global/Default")))
                File.Copy(file, folder + "Default/" + Path.GetFileName(file));
        }

        string[] dirs = Directory.GetDirectories(folder);

        foreach (string dir in dirs)
        {
            // Folders whose name starts with "_" are hidden, matching the rule in IsValidPresetName.
            if (Path.GetFileName(dir).StartsWith("_"))
            {
                continue;
            }
            list.Add(Path.GetFileName(dir));
        }

        globalPresets.AddOptions(list);

        return;
    }


    /// <summary>
    /// Asks for a new name and renames the whole preset folder, with the same checks as
    /// RenamePreset.
    /// </summary>
    void RenameGlobalPreset ()
    {
        string presetName = globalPresets.options[globalPresets.value].text;

        Popup.instance.TakeInput(string.Format("Rename '{0}' global modifier to:", presetName), presetName, (input) =>
        {
            if (input.ToLower() == presetName.ToLower())
            {
                return;
            }

            if (!IsValidPresetName(input))
            {
                Popup.instance.ShowOK(string.Format("Invalid modifier name {0}. Try a different name", input));
                return;
            }

            string folder = Helper.GetDataPath() + presetFolder + "/Global/";

            Debug.Log("Rename " + folder + presetName + " to " + folder + input);
            Directory.Move(folder + presetName, folder + input);

            globalPresets.options[globalPresets.value].text = input;
            globalPresets.RefreshShownValue();
        });
    }


    void OnGlobalPresetDropdown (int index)
    {
        renameGlobalPresetButton.gameObject.SetActive(index > 0);
    }


    /// <summary>
    /// Case-insensitive check. "default" and "lastused" are reserved, a leading "_" would hide the
    /// preset, and dots or slashes would change the file or folder path, so "my.set" is rejected.
    /// </summary>
    bool IsValidPresetName (string input)
    {
        input = input.ToLower();
        return input != "default" && input != "lastused" && !input.StartsWith("_") && !input.Contains(".") && !input.Contains("/") && !input.Contains("\\");
    }


    /// <summary>
    /// Moves the highlight to the clicked menu button and rebuilds its list. It records
    /// savedMenuIndex only for list menus, then closes the bots, inspector and configs panels.
    /// </summary>
    void OnMenuClicked (bool isOn)
    {
        OnItemClickedSingle(menuButtons, ref menuButton);

        for (int i = 0; i < itemLists.Count; i++)
        {
            KeyValuePair<string, List<Item>> pair = itemLists.ElementAt(i);
            string menu = menuButton.name.ToLower();
            if (menu == pair.Key)
            {
                UpdateList(menu);
                savedMenuIndex = i;
                break;
            }
        }

        OnBotsExit();

        inspectorPanel.SetActive(false);
        configsPanel.SetActive(false);
    }


    /// <summary>
    /// Rebuilds the three item lists from the settings singletons' prefab lists, sorted by name. In
    /// demo mode, rules and levels are narrowed by substring to two each.
    /// </summary>
    void FillLists ()
    {
        rules = new List<Item>();
        foreach (Transform t in RulesSettings.instance.objectsList)
        {
            rules.Add(new Item()
            {
                name = t.name
            });
        }
        rules = rules.OrderBy(i => i.name).ToList();

        levels = new List<Item>();
        foreach (Transform t in LevelSettings.instance.levelPrefabs)
        {
            levels.Add(new Item()
            {
                name = t.name
            });
        }
        levels = levels.OrderBy(i => i.name).ToList();

        objects = new List<Item>();
        foreach (Transform t in ObjectSettings.instance.objectsList)
        {
            objects.Add(new Item()
            {
                name = t.name
            });
        }
        objects = objects.OrderBy(i => i.name).ToList();

        if (Global.Demo)
        {
            rules = rules.Where(x => x.name.Contains("OneManArmy") || x.name.Contains("CaptureTheFlag")).ToList();
            levels = levels.Where(x => x.name.Contains("ctf_cobra") || x.name.Contains("oma_jarhead")).ToList();
        }
    }


    /// <summary>
    /// Reached from an entry's config button or from an object entry's toggle. GetComponentInParent
    /// finds the entry itself, whose name is the dummy key.
    /// </summary>
    void OnConfigClicked ()
    {
        inspectorPanel.SetActive(true);
        OnChoiceClicked(EventSystem.current.currentSelectedGameObject.GetComponentInParent<Toggle>().gameObject);
    }
    void OnConfigClicked (bool isOn)
    {
        OnConfigClicked();
    }


    void OnConfigExit ()
    {
        inspectorPanel.SetActive(false);
    }


    /// <summary>
    /// Toggles the bots panel and always closes the configs and inspector panels.
    /// </summary>
    void OnBotsClick (bool isOn)
    {
        if (botsPanel.activeSelf)
        {
            OnBotsExit();
        }
        else
        {
            bots.Show(ShouldShowBotsTeams());
        }
        configsPanel.gameObject.SetActive(false);
        inspectorPanel.SetActive(false);
    }


    /// <summary>
    /// Toggles the configs panel and rebuilds the objects list each time.
    /// </summary>
    void OnConfigsClick (bool isOn)
    {
        configsPanel.gameObject.SetActive(!configsPanel.gameObject.activeSelf);
        UpdateList("objects");
        OnBotsExit();
        inspectorPanel.SetActive(false);
    }


    /// <summary>
    /// Hides bots and shows the rules and levels lists again.
    /// </summary>
    void OnBotsExit ()
    {
        botsPanel.gameObject.SetActive(false);
        rulesList.gameObject.SetActive(true);
        levelsList.gameObject.SetActive(true);
    }


    void OnConfigsExit ()
    {
        configsPanel.gameObject.SetActive(false);
    }


    /// <summary>
    /// Fills a list entry's icon and hidden description, and adds click as a listener. The icon is
    /// disabled when sprite is null, and its sizeDelta is restored after the sprite is assigned.
    /// </summary>
    public static GameObject EditChoiceItem (GameObject item, Sprite sprite, string description, UnityAction<bool> click)
    {
        Image itemIcon = item.transform.FindDeepChild("Item Icon").GetComponent<Image>();
        if (itemIcon)
        {
            itemIcon.sprite = sprite;
            Vector2 prevSizeDelta = itemIcon.GetComponent<RectTransform>().sizeDelta;
            if (!sprite)
            {
                itemIcon.enabled = false;
            }
            itemIcon.GetComponent<RectTransform>().sizeDelta = prevSizeDelta;
        }

        Text itemDescription = GetItemDescription(item);
        if (itemDescription)
        {
            itemDescription.text = description;
            // The description stays hidden until Update finds the entry under the mouse.
            itemDescription.enabled = false;
        }

        item.GetComponentInChildren<Toggle>().onValueChanged.AddListener(click);
        return item;
    }


    /// <summary>
    /// Looks only at direct children; returns null when the entry has no "Item Description".
    /// </summary>
    public static Text GetItemDescription (GameObject item)
    {
        if (!item.transform.Find("Item Description"))
        {
            return null;
        }
        return item.transform.Find("Item Description").GetComponent<Text>();
    }


    /// <summary>
    /// Selection is shown by swapping normalColor with selectedColor or pressedColor; the toggle's
    /// isOn state is not changed.
    /// </summary>
    public static void SetItemSelected (RectTransform rt, bool selected)
    {
        Toggle tb = rt.GetComponent<Toggle>();
        ColorBlock colors = tb.colors;
        colors.normalColor = selected ? colors.selectedColor : colors.pressedColor;
        
        tb.colors = colors;
    }


    List<RaycastResult> mouseHoverList = new List<RaycastResult>();
    /// <summary>
    /// Hover descriptions: each frame it hides those under last frame's hits, then shows those
    /// under the current hits. A hit counts only when its direct parent has a Toggle. Hiding first
    /// keeps an entry that stays under the mouse visible.
    /// </summary>
    void Update ()
    {
        List<RaycastResult> list = Helper.GetUIUnderMouse();
        if (mouseHoverList != null)
        {
            foreach (RaycastResult rr in mouseHoverList)
            {
                if (rr.gameObject && rr.gameObject.transform.parent && rr.gameObject.transform.parent.GetComponent<Toggle>())
                {
                    Text text = GetItemDescription(rr.gameObject.transform.parent.gameObject);
                    if (text)
                    {
                        text.enabled = false;
                    }
                }
            }
        }
        foreach (RaycastResult rr in list)
        {
            if (rr.gameObject && rr.gameObject.transform.parent && rr.gameObject.transform.parent.GetComponent<Toggle>())
            {
                Text text = GetItemDescription(rr.gameObject.transform.parent.gameObject);
                if (text)
                {
                    text.enabled = true;
                }
            }
        }
        mouseHoverList = list;
    }


    /// <summary>
    /// Snapshots all dummies as LastUsed and loads it back so that the settings singletons hold the
    /// current state. It then creates bots and starts the game with the picked rules and level.
    /// </summary>
    void Play ()
    {
        TimeMeasure.Start();
        Debug.Log ("Saving modifiers...");
        SaveGlobalPreset("LastUsed");
        LoadGlobalPreset("LastUsed");

        // Applies the object modifiers stored under "Core Settings" to the gameplay settings
        // object.
        ObjectSettings.instance.ApplyModifiersToObject(GameplaySettings.instance.gameObject, "Core Settings");

        TimeMeasure.End("Saved modifiers in");

        bots.Show(true);
        bots.CreateBots();

        join.StartGame( () =>
        {
            // Runs when join starts the game, and uses the names stored in savedPick.
            GamesCycle.instance.Master_LoadGame(savedPick["rules"], savedPick["levels"]);
        });
    }


    /// <summary>
    /// For example, the level prefix followed by the MapSettings scene name.
    /// </summary>
    public string GetLevelName (GameObject level)
    {
        return Global.LevelPrefix + level.GetComponent<MapSettings>().scene;
    }


    /// <summary>
    /// Returns null when no rules are picked, since "" is never a dummies key.
    /// </summary>
    public GameObject GetSelectedRules ()
    {
        return dummies.ContainsKey(savedPick["rules"]) ? dummies[savedPick["rules"]] : null;
    }


    public GameObject GetSelectedLevel ()
    {
        return dummies.ContainsKey(savedPick["levels"]) ? dummies[savedPick["levels"]] : null;
    }


    /// <summary>
    /// Expects a rules pick whose dummy has a RulesSetup.
    /// </summary>
    public bool ShouldShowBotsTeams ()
    {
        return GetSelectedRules().GetComponent<RulesSetup>().canManageBots;
    }


    /// <summary>
    /// Falls back to the icon of any level prefab sharing the same scene; returns null when none
    /// has one.
    /// </summary>
    Sprite GetLevelIcon (MapSettings ms)
    {
        if (ms.icon)
        {
            return ms.icon;
        }
        foreach (Transform t in LevelSettings.instance.levelPrefabs)
        {
            MapSettings k = t.GetComponent<MapSettings>();
            if (k && k.icon && k.scene == ms.scene)
            {
                return k.icon;
            }
        }
        return null;
    }


    /// <summary>
    /// Compares the text before the first underscore with the rules' allowed prefixes, so
    /// "ctf_cobra" needs "ctf". Null rules or null prefixes give false.
    /// </summary>
    public static bool IsLevelForRules (string levelName, GameObject rules)
    {
        if (rules == null) 
        {
            return false;
        }
        string[] prefixes = rules.GetComponent<RulesSetup>().levelsPrefixes;
        if (prefixes != null)
        {
            string prefix = levelName.Substring(0, levelName.IndexOf("_"));
            if (prefixes.Contains(prefix))
            {
                return true;
            }
        }
        return false;
    }


    /// <summary>
    /// Metadata for saved presets: the description names the object, or says global when go is
    /// null, and adds the local short date and time.
    /// </summary>
    ObjectSerializer.Modifier.Meta GetMeta (GameObject go)
    {
        return new ObjectSerializer.Modifier.Meta()
        {
            description = (go ? "Modifier for " + go.name + " " : "Global modifier ") + DateTime.Now.ToShortDateString() + " " + DateTime.Now.ToShortTimeString(),
            version = "N/A",
            game = SystemFunctions.GetGameName(),
            gameVersion = SystemFunctions.GetVersion(),
            author = "local"
        };
    }
}
