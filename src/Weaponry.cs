/*
 * Handles weapon selection for the local player, plus its server-side check. On a client, OnShowUI
 * fills the radial menu from Available.primaryWeapons. A radial click, a primary button or number
 * keys 1–9 reach Client_SelectWeapon, which records the choice and writes it into the local
 * player's props. OnHideUI then sends both weapon names reliably as a WeaponChoice message and
 * publishes a WeaponSelect event. On the server, OnMessageFromClient reads that message, and
 * Master_SetWeapon replaces disallowed choices with the default weapon before rearming the player.
 */
using System;
using System.Collections.Generic;
using MEC;
using UberAudio;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

/// <summary>
/// This class handles the weapon select menu, including listening for clicks.
/// </summary>
public class Weaponry : MonoBehaviour
{
    /// <summary>
    /// The last time a weapon was selected, regardless of what hat you last had.
    /// Used by the Hats class to detect whether a weapon was selected since you last equipped this hat.
    /// </summary>
    public static float lastSelectedTime = -1000;

    /// <summary>
    /// Set only when exactly one Prefabs object exists at Awake, and cleared on destroy only by the
    /// same instance.
    /// </summary>
    public static Weaponry instance;
    public static bool showing;

    public Transform primary;
    public Transform secondary;
    /// <summary>
    /// Button names double as weapon keys; array order maps keys 1–9 to indices 0–8.
    /// </summary>
    private Button[] primaryButtons;
    public RadialMenu menu;
    public Material ringMaterial;

    private Animator animator;
    private float showTime;
    /// <summary>
    /// Looked up lazily with FindObjectOfType; UpdateAvailableWeapons, ClickWeapon and
    /// Master_SetWeapon each fill it when it is null.
    /// </summary>
    private Available available;

    public string defaultSoundOnSelect = "Weapon:Select";

    private string selectedWeapon = "";
    /// <summary>
    /// Second slot; Client_SelectWeapon always sets it to the default weapon, or to empty when no
    /// Available exists.
    /// </summary>
    private string selectedWeapon2 = "";

    private void Awake()
    {
        if (FindObjectsOfType<Prefabs>().Length == 1)
        {
            instance = this;
        }
        primaryButtons = primary.GetComponentsInChildren<Button>();
        foreach (var button in primaryButtons)
        {
            button.onClick.AddListener(OnPrimaryWeaponClicked);
        }
        animator = GetComponent<Animator>();
        if (menu == null)
        {
            menu = RadialMenu.instance;
        }

        // Both subscriptions are undone in OnDestroy.
        SceneManager.sceneLoaded += OnSceneLoaded;
        GameServer.instance.Messaged.AddListener(OnMessageFromClient);
    }

    private void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
        showing = false;
        SceneManager.sceneLoaded -= OnSceneLoaded;
        GameServer.instance.Messaged.RemoveListener(OnMessageFromClient);
    }

    private void Update()
    {
        if (!Net.IsClient)
        {
            return;
        }
        // While the radial menu is open, selector movement and left clicks are forwarded to it.
        if (menu && menu.IsActive())
        {
            menu.HandleSelectorMovement();
            if (Input.GetMouseButtonDown(0))
            {
                menu.Click();
            }
        }
        // Keys 1–9 select primaryButtons[0..8] only when that button is interactable, which
        // UpdateAvailableWeapons sets from Available; the first pressed key found wins.
        if (Input.GetKeyDown(KeyCode.Alpha1) && primaryButtons.Length > 0 && primaryButtons[0].interactable)
        {
            Client_SelectWeapon(primaryButtons[0].name);
            return;
        }
        if (Input.GetKeyDown(KeyCode.Alpha2) && primaryButtons.Length > 1 && primaryButtons[1].interactable)
        {
            Client_SelectWeapon(primaryButtons[1].name);
            return;
        }
        if (Input.GetKeyDown(KeyCode.Alpha3) && primaryButtons.Length > 2 && primaryButtons[2].interactable)
        {
            Client_SelectWeapon(primaryButtons[2].name);
            return;
        }
        if (Input.GetKeyDown(KeyCode.Alpha4) && primaryButtons.Length > 3 && primaryButtons[3].interactable)
        {
            Client_SelectWeapon(primaryButtons[3].name);
            return;
        }
        if (Input.GetKeyDown(KeyCode.Alpha5) && primaryButtons.Length > 4 && primaryButtons[4].interactable)
        {
            Client_SelectWeapon(primaryButtons[4].name);
            return;
        }
        if (Input.GetKeyDown(KeyCode.Alpha6) && primaryButtons.Length > 5 && primaryButtons[5].interactable)
        {
            Client_SelectWeapon(primaryButtons[5].name);
            return;
        }
        if (Input.GetKeyDown(KeyCode.Alpha7) && primaryButtons.Length > 6 && primaryButtons[6].interactable)
        {
            Client_SelectWeapon(primaryButtons[6].name);
            return;
        }
        if (Input.GetKeyDown(KeyCode.Alpha8) && primaryButtons.Length > 7 && primaryButtons[7].interactable)
        {
            Client_SelectWeapon(primaryButtons[7].name);
            return;
        }
        if (Input.GetKeyDown(KeyCode.Alpha9) && primaryButtons.Length > 8 && primaryButtons[8].interactable)
        {
            Client_SelectWeapon(primaryButtons[8].name);
        }
    }

    public void Show()
    {
        if (showing)
        {
            return;
        }
        gameObject.SetActive(true);
        OnShowUI();
    }
    /// <summary>
    /// OnHideUI runs before deactivation because it returns early, without sending the choice, once
    /// the object is inactive in the hierarchy.
    /// </summary>
    public void Hide()
    {
        OnHideUI();
        gameObject.SetActive(false);
    }

    public void OnShowUI()
    {
        if (showing)
        {
            return;
        }
        // Also finds Available, which the block below needs.
        UpdateAvailableWeapons();
        animator.SetBool("Show", true);
        showing = true;
        showTime = Time.time;

        if (available)
        {
            menu.ClearActions();
            menu.itemDistanceRadius = 6.5f;
            menu.itemScale = 1.1f;
            menu.SetRingMaterial(ringMaterial);
            for (int i = 0; i < available.primaryWeapons.Count; ++i)
            {
                string wep = available.primaryWeapons[i];
                // Entries that are empty or have no prefab are skipped, and ClickWeapon skips
                // them the same way when it maps the radial index back to primaryWeapons.
                if (IsShown(wep))
                {
                    Tran tran = new Tran()
                    {
                        position = Vector3.zero,
                        angles = new Vector3(0, 0, 0),
                        scale = new Vector3(2, 2, 2)
                    };
                    // Disabled weapons still get an icon but an empty callback name, so only
                    // enabled ones route to ClickWeapon.
                    var disabled = available.disabledWeapons.Contains(wep);
                    menu.Add3DIcon(
                        wep,
                        Prefabs.instance.objects[wep].gameObject,
                        gameObject,
                        disabled ? "" : "ClickWeapon",
                        tran);
                }
            }
            menu.PopulateMenu();
            menu.ActivateMenu();
        }
    }

    public void OnHideUI()
    {
        // Hiding an already hidden or inactive menu just clears the flag; no choice is sent.
        if (!showing || !gameObject.activeInHierarchy)
        {
            showing = false;
            return;
        }
        animator.SetBool("Show", false);
        showing = false;
        // Stamped on every hide that gets past the check above, whether or not a new weapon was
        // picked.
        lastSelectedTime = Time.time;
        SendChoice();
        EventAggregator.Publish(EventAggregator.Events.WeaponSelect,
            new GlobalWeaponSelectEvent(
                gameObject,
                Players.instance.GetLocalPlayer(),
                selectedWeapon));
        menu.DisableMenu();
    }

    private void SendChoice()
    {
        // With nothing picked, selecting an empty name falls back to the default weapon, so the
        // message carries a name whenever Available exists.
        if (string.IsNullOrEmpty(selectedWeapon) && Players.instance.GetLocalPlayer())
        {
            Client_SelectWeapon("");
        }
        if (Players.instance.GetLocalPlayer())
        {
            // Two ASCII strings in this order; OnMessageFromClient reads them back in the same
            // order.
            Pump.temp.Clear();
            Pump.temp.WriteStringASCII(selectedWeapon);
            Pump.temp.WriteStringASCII(selectedWeapon2);
            GameClient.instance.Send(Net.Events.WeaponChoice, Pump.temp.Pack(), Net.SendFlags.Reliable);
        }
        Exit();
    }

    private void Exit()
    {
        MultiTagsHelperMethods.AddTag(gameObject, "exit");
        animator.SetBool("Show", false);
    }

    /// <summary>
    /// Clicks are ignored while the menu animates or within 0.5 s of showing: if the menu was shown
    /// at 10.0, a click at 10.3 is dropped and one at 10.6 passes.
    /// </summary>
    private bool TooFast()
    {
        return menu.isAnimating || (Time.time - showTime < 0.5f);
    }

    [Beebyte.Obfuscator.SkipRename]
    public void OnPrimaryWeaponClicked()
    {
        // The EventSystem's current selection is the button just clicked, and its name is the
        // weapon key. All buttons are unhighlighted before that one is highlighted.
        var obj = UnityEngine.EventSystems.EventSystem.current.currentSelectedGameObject;
        foreach (var button in primaryButtons)
        {
            SetItemSelected(button, false);
        }
        SetItemSelected(obj.GetComponent<Button>(), true);

        Client_SelectWeapon(obj.name);
    }

    [Beebyte.Obfuscator.SkipRename]
    public void OnCancelClicked()
    {
        if (TooFast())
        {
            return;
        }
        Exit();
    }

    [Beebyte.Obfuscator.SkipRename]
    /// <summary>Whether the radial menu shows an entry of primaryWeapons: empty ones and ones without a prefab are skipped.</summary>
    static bool IsShown(string wep) => !string.IsNullOrEmpty(wep) && Prefabs.instance.objects.ContainsKey(wep);

    /// <summary>
    /// Invoked by name from the radial menu. lastClickedTarget counts only shown icons, so the loop
    /// counts n over shown entries alone: with primaryWeapons [A, "", B], a click on index 1 skips
    /// the empty entry and picks B. No match leaves picked null, which Client_SelectWeapon turns
    /// into the default weapon.
    /// </summary>
    private void ClickWeapon()
    {
        if (TooFast())
        {
            return;
        }
        int i = menu.lastClickedTarget;
        if (available == null)
        {
            available = FindObjectOfType<Available>();
        }
        if (available)
        {
            string picked = null;
            for (int k = 0, n = 0; k < available.primaryWeapons.Count; ++k)
            {
                string wep = available.primaryWeapons[k];
                // n advances only for shown entries, because && skips n++ when IsShown is false.
                if (IsShown(wep) && n++ == i)
                {
                    picked = wep;
                    break;
                }
            }
            // The selection waits for the menu to vanish, while Exit starts the hide animation.
            Timing.RunCoroutine(SelectAfterMenuVanished(picked), Segment.FixedUpdate);
            Exit();
        }
    }

    /// <summary>
    /// Polls each frame until the menu is no longer visible or the left button is held, then
    /// selects.
    /// </summary>
    private IEnumerator<float> SelectAfterMenuVanished(string wep)
    {
        while (menu.IsVisible() && !Input.GetMouseButton(0))
        {
            yield return Timing.WaitForOneFrame;
        }
        Client_SelectWeapon(wep);
    }

    private void Client_SelectWeapon(string name)
    {
        Player local = Players.instance.GetLocalPlayer();
        UpdateAvailableWeapons();
        // Null or empty means take the default weapon when Available exists, because only
        // UpdateAvailableWeapons looks it up.
        if (string.IsNullOrEmpty(name) && available)
        {
            name = available.GetDefaultWeapon();
        }
        selectedWeapon = name;
        selectedWeapon2 = available ? available.GetDefaultWeapon() : "";

        // props holds the choice on the Player object; SendChoice sends the network message later.
        local.props["weapon"] = name;
        local.props["weapon2"] = selectedWeapon2;
        AudioManager.Instance.Play(defaultSoundOnSelect);
    }

    /// <summary>
    /// Runs on the server only. With Available present, a disallowed primary becomes the default
    /// and weapon2 is always forced to the default; without it, both pass unchanged. A player with
    /// a controlled body loses all pickups and is rearmed through SpawnLoadout with the object
    /// tagged Rules. The WeaponSelect event is published for any player that is found.
    /// </summary>
    private void Master_SetWeapon(string weapon, string weapon2, ushort playerId)
    {
        if (!Net.IsServer)
        {
            return;
        }
        if (available == null)
        {
            available = FindObjectOfType<Available>();
        }
        if (available)
        {
            string defaultWeapon = available.GetDefaultWeapon();
            if (!IsWeaponAllowed(weapon))
            {
                weapon = defaultWeapon;
            }
            if (weapon2 != defaultWeapon)
            {
                weapon2 = defaultWeapon;
            }
        }
        Net.Log("Master_SetWeapon " + weapon + " " + playerId);
        Player p = Players.instance.GetPlayerByID(playerId);
        if (p)
        {
            if (p.controlled)
            {
                p.controlled.GetComponent<ItemPickup>().DestroyAll();
                SpawnLoadout.Master_GiveWeapons(
                    GameObject.FindGameObjectWithTag("Rules"),
                    p.controlled.gameObject,
                    weapon,
                    weapon2);
            }

            EventAggregator.Publish(EventAggregator.Events.WeaponSelect,
                new GlobalWeaponSelectEvent(
                    gameObject,
                    p,
                    weapon));
        }
    }

    /// <summary>
    /// The caller must have set available. Empty is never allowed, and the default weapon is always
    /// allowed even if listed as disabled. Anything else must be available and not disabled.
    /// </summary>
    private bool IsWeaponAllowed(string weapon)
    {
        if (string.IsNullOrEmpty(weapon))
        {
            return false;
        }
        if (weapon == available.GetDefaultWeapon())
        {
            return true;
        }
        return available.IsPrimaryWeaponAvailable(weapon) && !available.disabledWeapons.Contains(weapon);
    }

    /// <summary>
    /// ColorBlock is a struct, so it is edited as a copy and assigned back. Selected buttons take
    /// pressedColor as their normal color; others take selectedColor.
    /// </summary>
    private void SetItemSelected(Button button, bool selected)
    {
        var cc = button.colors;
        if (selected)
        {
            cc.normalColor = cc.pressedColor;
        }
        else
        {
            cc.normalColor = cc.selectedColor;
        }
        button.colors = cc;
    }

    private void UpdateAvailableWeapons()
    {
        if (available == null)
        {
            available = FindObjectOfType<Available>();
        }
        if (available)
        {
            // Unavailable buttons become non-interactable, which also blocks their number key;
            // their icon is dimmed to alpha 0.1 and their label is hidden.
            foreach (var button in primaryButtons)
            {
                button.interactable = available.IsPrimaryWeaponAvailable(button.name);
                button.transform.Find("Image").GetComponentInChildren<Image>().SetAlpha(button.interactable ? 1f : 0.1f);
                var text = button.transform.Find("Text").GetComponentInChildren<Text>();
                text.enabled = button.interactable;
            }
        }
        var local = Players.instance.GetLocalPlayer();
        if (local && local.controlled)
        {
            var gostekweapon = local.controlled.GetComponent<GostekWeapon>();
            // Highlights the button named after the weapon the controlled body holds; other
            // highlights are left as they were.
            foreach (var button in primaryButtons)
            {
                if (gostekweapon.weapon && gostekweapon.weapon.name == button.name)
                {
                    SetItemSelected(button, true);
                }
            }
        }
    }

    //adjust stuff that only passes on one scene
    private void OnSceneLoaded(Scene scene, LoadSceneMode mode)
    {
        // showing is static, so it survives scene loads unless reset here.
        showing = false;
    }

    private void OnMessageFromClient(Net.Events eventCode, byte[] data, ushort senderId)
    {
        if (eventCode == Net.Events.WeaponChoice)
        {
            // Reads the two ASCII strings written by SendChoice; senderId serves as the player id.
            Pump.temp.Unpack(data, data.Length);
            string weapon = (string)Pump.temp.ReadStringASCII();
            string weapon2 = (string)Pump.temp.ReadStringASCII();
            Master_SetWeapon(weapon, weapon2, senderId);
        }
    }
}
