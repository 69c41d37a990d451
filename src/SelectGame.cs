/*
 * Builds the pre-match picker from three scrollable lists (game modes, levels and modifiers),
 * filled from the inspector lists and the Modifiers registry, and only the server can change them.
 * Selection is stored in each item's Toggle colors rather than in its isOn state. SetItemSelected
 * writes that mark and IsItemSelected reads it back, and the other methods go through that pair.
 * Clicking a mode can restrict the levels, and clicking a modifier greys out the modifiers that
 * conflict with it. OK either opens the team screen or resets teams and starts the match. The
 * chosen names are kept in static fields, so the next visit to this screen restores them and plays
 * StartAll.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using Beebyte.Obfuscator;
using Newtonsoft.Json.Linq;

public class SelectGame : FlowScreen
{
    /// <summary>
    /// Inspector entry for a game mode or level. Its name is the key that list item GameObject
    /// names are compared against, and teams is read only for game modes, to send OK to the
    /// two-team screen.
    /// </summary>
    [Serializable]
    public class Item
    {
        public string name;
        public Sprite sprite;
        public TextAsset description;
        public bool teams;
    }

    public List<Item> allGamemodes = new List<Item>();
    public List<Item> allLevels = new List<Item>();
    /// <summary>
    /// Only modifiers whose category is listed here, and which have no meta tag, appear in the
    /// modifiers list.
    /// </summary>
    public List<string> modifierCategories = new List<string>();

    /// <summary>
    /// When false, FilterLevels returns at once and every level stays clickable.
    /// </summary>
    public bool filterLevels;
    public ScrollableList gamemodes;
    public ScrollableList levels;
    public ScrollableList modifiersList;
	public Button OK;
    public Sprite defaultGamemodeThumbnail;
    public Sprite defaultLevelThumbnail;
    public Sprite defaultModifierThumbnail;
    /// <summary>
    /// The name of lastClickedGamemode is what FilterLevels filters by.
    /// </summary>
    GameObject lastClickedGamemode;
    GameObject lastClickedLevel;
    /// <summary>
    /// Static so the last choice outlives this screen's GameObject. StartGame writes these fields,
    /// and Awake and Start read them on the next visit.
    /// </summary>
    static string savedGamemode;
    static string savedLevel;
    static List<string> savedModifiers = new List<string>();
    /// <summary>
    /// True only when both a saved mode and a saved level exist. It picks the start animation and
    /// whether OK is visible at once.
    /// </summary>
    bool saved;
    /// <summary>
    /// Last frame's UI hits, kept so Update can hide the descriptions of items the pointer has
    /// left.
    /// </summary>
    List<RaycastResult> mouseHoverList;

    protected override void Awake()
    {
        base.Awake();

        saved = !string.IsNullOrEmpty(savedGamemode) && !string.IsNullOrEmpty(savedLevel);

        // Coming back with a saved choice, or being a non-server client who cannot pick, both lead
        // to StartAll instead of the default start animation.
        if (saved || (Net.IsOnline && !Net.IsServer))
        {
            startAnimation = "StartAll";
        }

        EventAggregator.AddListener(EventAggregator.Events.Player_Joined, OnPlayerJoin);
    }

	void OnDestroy()
    {
        EventAggregator.RemoveListener(EventAggregator.Events.Player_Joined, OnPlayerJoin);
    }

    protected override void Start()
    {
        base.Start();

        // Must run before restoring, because SetSelected matches by GameObject name and
        // UpdateLists is what assigns those names.
        UpdateLists();

        if (saved)
        {
            SetSelected(gamemodes, savedGamemode, true);
            SetSelected(levels, savedLevel, true);

            foreach (var modifier in savedModifiers)
            {
                SetSelected(modifiersList, modifier, true);
            }
        }

        // On a first visit OK stays hidden until a level is clicked.
        OK.gameObject.SetActive(saved);
        GameChat.instance.Hide();
    }

    /// <summary>
    /// Each item shows a formatted label, but its GameObject name is set to the raw key. Selection,
    /// saving and conflict checks all compare against that key, never against the label.
    /// </summary>
    void UpdateLists()
    {
        gamemodes.Clear();
        for (int i = 0; i < allGamemodes.Count; i++)
        {
            // Every entry needs its description TextAsset assigned, since its text is read here
            // without a check.
            var item = EditLevelItem(gamemodes.Add(allGamemodes[i].name.ToUpper()), allGamemodes[i].sprite, allGamemodes[i].description.text);
            item.name = allGamemodes[i].name;
        }

        levels.Clear();
        for (int i = 0; i < allLevels.Count; i++)
        {
            var item = EditLevelItem(levels.Add(Map.GetLevelName(allLevels[i].name)), allLevels[i].sprite, allLevels[i].description.text);
            item.name = allLevels[i].name;
        }

        modifiersList.Clear();
        foreach (var modifierEntry in Modifiers.instance.modifiers)
        {
            // Tagged modifiers are left out of the picker.
            if (string.IsNullOrEmpty(modifierEntry.Value.meta.tag) &&
                modifierCategories.Contains(modifierEntry.Value.category))
            {
                var item = EditLevelItem(modifiersList.Add(Helper.GetSpacedStringBetweenCapitals(modifierEntry.Key).ToUpper()), defaultModifierThumbnail, modifierEntry.Value.meta.description);
                item.name = modifierEntry.Key;
            }
        }
    }

    /// <summary>
    /// Sets the first child Image's sprite and writes the description into the hidden text that
    /// Update shows on hover. Every list item must have an "Item Description" child with a Text,
    /// because the result is used without a null check.
    /// </summary>
    GameObject EditLevelItem(GameObject item, Sprite sprite, string description)
    {
        item.GetComponentInChildren<Image>().sprite = sprite;
        var text = GetItemDescription(item);
        text.text = description;
        text.enabled = false;
        return item;
    }

    /// <summary>
    /// Returns null when that child is missing, which the hover code in Update checks for.
    /// </summary>
    Text GetItemDescription(GameObject item)
    {
        if (!item.transform.Find("Item Description"))
        {
            return null;
        }

        return item.transform.Find("Item Description").GetComponent<Text>();
    }

    protected override void Update()
    {
        base.Update();

        // Check what mouse is hovering over
        var hits = Helper.GetUIUnderMouse();

        // Descriptions under last frame's hits are hidden first and those under this frame's hits
        // are shown afterwards. An item that is still hovered is therefore hidden and shown again
        // in the same frame, and it ends up visible. Only hits whose parent has a Toggle count,
        // i.e. graphics inside a list item.
        if (mouseHoverList != null)
        {
            foreach (var hit in mouseHoverList)
            {
                if (hit.gameObject &&
                    hit.gameObject.transform.parent &&
                    hit.gameObject.transform.parent.GetComponent<Toggle>())
                    {
                        var description = GetItemDescription(hit.gameObject.transform.parent.gameObject);

                        if (description)
                        {
                            description.enabled = false;
                        }
                    }
            }
        }

        foreach (var hit in hits)
        {
            if (hit.gameObject && 
                hit.gameObject.transform.parent &&
                hit.gameObject.transform.parent.GetComponent<Toggle>())
            {
                var description = GetItemDescription(hit.gameObject.transform.parent.gameObject);

                if (description)
                {
                    description.enabled = true;
                }
            }
        }

        mouseHoverList = hits;
    }

    /// <summary>
    /// Takes the EventSystem's current selection as the clicked item, unmarks every item in the
    /// list and marks only that one, so the list behaves like radio buttons.
    /// </summary>
    void OnItemClickedSingle(ScrollableList list, ref GameObject lastClicked)
    {
        GameObject item = EventSystem.current.currentSelectedGameObject;

        foreach (var child in list.items)
        {
            SetItemSelected(list, child, false);
        }

        SetItemSelected(list, item.GetComponent<RectTransform>(), true);
        lastClicked = item;
        EventSystem.current.SetSelectedGameObject(null);
    }

    /// <summary>
    /// Flips the clicked modifier, then rechecks every other modifier: one is made non-interactable
    /// if any selected modifier conflicts with it. For example, if A conflicts with B, selecting A
    /// disables B, and deselecting A enables B again unless another selected modifier still
    /// conflicts with it. A modifier that is already selected can be disabled this way and still
    /// stay selected.
    /// </summary>
    void OnItemClickedMultiple(ScrollableList list)
    {
        GameObject item = EventSystem.current.currentSelectedGameObject;
        RectTransform child = item.GetComponent<RectTransform>();
        SetItemSelected(list, child, !IsItemSelected(child));

        EventSystem.current.SetSelectedGameObject(null);

        foreach (var child1 in modifiersList.items)
        {
            // The clicked item keeps its interactable state, so it can always be toggled back off.
            if (child1.gameObject == item)
            {
                // Skip self
                continue;
            }

            bool isInConflict = false;

            foreach (var child2 in modifiersList.items)
            {
                if (child1 != child2 && IsItemSelected(child2) && IsModifierInConflict(child1.gameObject.name, child2.gameObject.name))
                {
                    isInConflict = true;
                    break;
                }
            }

            child1.GetComponent<Toggle>().interactable = !isInConflict;
        }

        EventSystem.current.SetSelectedGameObject(null);
    }

    [SkipRename]
    public void OnGamemodeClicked(bool isOn)
    {
        // Clicks from clients are ignored, and the same guard appears in each handler below.
        if (!Net.IsServer) return;

        OnItemClickedSingle(gamemodes, ref lastClickedGamemode);
        animator.SetTrigger("GamemodeSelected");
        // Must come after OnItemClickedSingle, so that lastClickedGamemode is the item that was
        // just clicked.
        FilterLevels(lastClickedGamemode.name);
    }


    [SkipRename]
    public void OnLevelClicked(bool isOn)
    {
        if (!Net.IsServer) return;

        OnItemClickedSingle(levels, ref lastClickedLevel);
        animator.SetTrigger("LevelSelected");
        OK.gameObject.SetActive(true);
    }

    [SkipRename]
    public void OnModifierClicked(bool isOn)
    {
        if (!Net.IsServer) return;

        OnItemClickedMultiple(modifiersList);
    }

    [SkipRename]
	public void OnOKClicked()
    {
        if (!Net.IsServer) return;

        // Check if gamemode is teams
        foreach (var child in gamemodes.items)
        {
            if (IsItemSelected(child))
            {
                var itemData = GetItemByName(allGamemodes, child.gameObject.name);

                if (itemData.teams)
                {
                    nextScreen = "TwoTeams";
                    Next();
                    return;
                }
            }
        }

        // No teams
        foreach (var player in Players.instance.players)
        {
            player.props["team"] = 0;
        }

        PlaySoundEvent("Plus");
        StartGame();
    }

    void Next()
    {
        startAnimation = "StartAll";
        
        NextScreen();
        PlaySoundEvent("Plus");
    }

    /// <summary>
    /// With addDefault set, an empty selection yields the first item's name, so StartGame always
    /// gets a mode and a level. This needs the list to hold at least one item.
    /// </summary>
    List<string> GetSelectedItemsNames(ScrollableList list, bool addDefault)
    {
        var selectedItems = new List<string>();

        foreach (var child in list.items)
        {
            if (IsItemSelected(child))
            {
                selectedItems.Add(child.gameObject.name);
            }
        }

        if (addDefault && selectedItems.Count == 0)
        {
            Debug.Log("Nothing selected. Adding default");
            selectedItems.Add(list.items[0].gameObject.name);
        }

        return selectedItems;
    }

    List<string> GetItemsNames(ScrollableList list)
    {
        var names = new List<string>();

        foreach (var child in list.items)
        {
            names.Add(child.gameObject.name);
        }

        return names;
    }

    /// <summary>
    /// An item counts as selected when its normal color equals its selected color. This depends on
    /// each Toggle's selectedColor being different from its pressedColor, which SetItemSelected
    /// uses for unselected items.
    /// </summary>
    bool IsItemSelected(RectTransform rt)
    {
        var colors = rt.GetComponent<Toggle>().colors;
        return colors.normalColor == colors.selectedColor;
    }

    /// <summary>
    /// Returns null when no entry has that name.
    /// </summary>
    Item GetItemByName(List<Item> items, string name)
    {
        foreach (var item in items)
        {
            if (name == item.name) return item;
        }

        return null;
    }

    void SetItemSelected(ScrollableList list, RectTransform rt, bool selected)
    {
        var toggle = rt.GetComponent<Toggle>();
        // ColorBlock is a struct, so the changed copy has to be assigned back to the toggle before
        // it shows.
        var colors = toggle.colors;
        var oldColor = colors.normalColor;
        colors.normalColor = selected ? colors.selectedColor : colors.pressedColor;
        toggle.colors = colors;
        oldColor.IsEqual(colors.normalColor, 0.02f);
    }

    /// <summary>
    /// Two modifiers conflict when they touch the same object key and either of two things holds.
    /// One field may be the other's name with a leading '-', for example 'speed' against '-speed'.
    /// Or both may have the same field and share a subfield key that starts with no '-', for
    /// example both setting 'scale' under 'gravity'. A modifier never conflicts with itself, and
    /// both names must exist in Modifiers.instance.modifiers.
    /// </summary>
    bool IsModifierInConflict(string newModifierName, string selModifierName)
    {
        var newMod = Modifiers.instance.modifiers[newModifierName];
        var selMod = Modifiers.instance.modifiers[selModifierName];

        if (newMod == selMod)
        {
            return false;
        }

        // Check each object in existing modifier
        foreach (var selModEntry in selMod.objects)
        {
            // Check each object in new modifier
            foreach (var newModEntry in newMod.objects)
            {
                // Objects of same type as existing modifier?
                if (newModEntry.Key == selModEntry.Key)
                {
                    // Check each field in existing modifier
                    foreach (var selModEntryField in selModEntry.Value)
                    {
                        // Check each field in object
                        foreach (var newModEntryField in newModEntry.Value)
                        {
                            if ((selModEntryField.Key == "-" + newModEntryField.Key) ||
                                ("-" + selModEntryField.Key == newModEntryField.Key))
                            {
                                return true;
                            }

                            // Fields of existing modifier?
                            if (selModEntryField.Key == newModEntryField.Key)
                            {
                                // Fields with the same name must hold JSON objects here, because
                                // any other token type makes this cast throw.
                                var selModEntryFieldObj = (JObject)selModEntryField.Value;
                                var newModEntryFieldObj = (JObject)newModEntryField.Value;

                                // Check each subfield in existing modifier
                                foreach (var selModFieldProp in selModEntryFieldObj)
                                {
                                    // Check each subfield in new modifier
                                    foreach (var newModFieldProp in newModEntryFieldObj)
                                    {
                                        // Subfields of existing modifier?
                                        if ((selModFieldProp.Key == newModFieldProp.Key) &&
                                            !selModFieldProp.Key.StartsWith("-") &&
                                            !newModFieldProp.Key.StartsWith("-"))
                                        {
                                            // Conflict!
                                            return true;
                                        }
                                    }
                                }

                            }

                        }
                    }
                }
            }
        }

        return false;
    }

    /// <summary>
    /// Stores the selection in the statics before loading, so that returning to this screen
    /// restores it. Mode and level fall back to the first item when nothing is picked, while the
    /// modifier list may be empty. The two-team screen also calls this method.
    /// </summary>
    public void StartGame()
    {
        if (!Net.IsServer) return;

        savedGamemode = GetSelectedItemsNames(gamemodes, true)[0];
        savedLevel = GetSelectedItemsNames(levels, true)[0];
        savedModifiers = GetSelectedItemsNames(modifiersList, false);

        // Load game
        FindObjectOfType<GamesCycle>().Master_LoadGame(savedGamemode, savedLevel, savedModifiers);
    }

    /// <summary>
    /// Marks every item whose GameObject name matches, and names that match no item leave the list
    /// unchanged.
    /// </summary>
    void SetSelected(ScrollableList list, string itemName, bool selected)
    {
        Net.Log("* Limbo_Select " + itemName);

        foreach (var child in list.items)
        {
            if (itemName == child.gameObject.name)
            {
                SetItemSelected(list, child, selected);
            }
        }
    }

    /// <summary>
    /// Levels stay usable only when their name starts with Global.LevelPrefix followed by the game
    /// mode name. If the selected level becomes unusable, it is cleared and the first usable level
    /// is marked instead.
    /// </summary>
    void FilterLevels(string gamemode)
    {
        if (!filterLevels)
        {
            return;
        }

        var toDeselect = false;

        // Get selected
        foreach (var child in levels.items)
        {
            var toggle = child.GetComponent<Toggle>();

            // Show only items available in gamemode
            toggle.interactable = child.gameObject.name.StartsWith(Global.LevelPrefix + gamemode);

            // Selected something unavailable?
            if (!toggle.interactable && IsItemSelected(child))
            {
                // Deselect it
                SetItemSelected(levels, child, false);
                toDeselect = true;
            }
        }

        // Only the first interactable level gets marked. If none is interactable, nothing ends up
        // selected, and StartGame then falls back to the first level in the list.
        if (toDeselect)
        {
            foreach (var child in levels.items)
            {
                var toggle = child.GetComponent<Toggle>();

                if (toggle.interactable)
                {
                    SetItemSelected(levels, child, true);
                    break;
                }
            }
        }
    }

    void OnPlayerJoin(IGameEvent e)
    {
        if (this == null) { return; }
    }

    /// <summary>
    /// Maps 0 to game modes, 1 to levels and any other value to modifiers. GetIndexFromList does
    /// the reverse and returns 2 for any list that is neither of the first two.
    /// </summary>
    ScrollableList GetListByIndex(int index)
    {
        if (index == 0)
        {
            return gamemodes;
        }
        else if (index == 1)
        {
            return levels;
        }
        else
        {
            return modifiersList;
        }
    }

    int GetIndexFromList(ScrollableList list)
    {
        if (list == gamemodes)
        {
            return 0;
        }
        else if (list == levels)
        {
            return 1;
        }
        else
        {
            return 2;
        }
    }
}
