/*
 * Drives the local player's radial menu. Pressing Emotes opens the emote menu, filled by
 * onEmotesMenuShow listeners. Releasing or pressing again clicks the selection and closes it, and
 * Escape closes it unless a popup is open. LateUpdate tells GameCursor whether the menu is closed.
 * The component disables itself on dedicated servers and listens for the global death event for
 * its lifetime.
 */
using UberAudio;
using UnityEngine;

public class GostekMenu : Modifiable
{
    /// <summary>
    /// When left unassigned, Awake falls back to the shared RadialMenu.instance.
    /// </summary>
    public RadialMenu menu;
    /// <summary>
    /// Listeners add actions to the passed menu; the menu opens only if they added at least one.
    /// </summary>
    [System.NonSerialized]
    public RadialMenuEvent onWeaponsMenuShow;
    [System.NonSerialized]
    public RadialMenuEvent onWeaponsMenuQuickShow;
    [System.NonSerialized]
    public RadialMenuEvent onEmotesMenuShow;

    Controls controls;
    ItemPickup pickup;
    GostekChange gostekChange;
    GostekGrab gostekGrab;
    StandardObject standard;
    PlayerEmoticon emoticon;

    void Awake()
    {
        standard = GetComponent<StandardObject>();
        controls = GetComponent<Controls>();
        pickup = GetComponent<ItemPickup>();
        gostekGrab = GetComponent<GostekGrab>();
        gostekChange = GetComponent<GostekChange>();
        emoticon = GetComponentInChildren<PlayerEmoticon>();
        onWeaponsMenuShow = new RadialMenuEvent();
        onWeaponsMenuQuickShow = new RadialMenuEvent();
        onEmotesMenuShow = new RadialMenuEvent();

        if (menu == null)
        {
            menu = RadialMenu.instance;
        }

        if (Net.IsDedicated) // If on a dedicated server, don't show cursor
        {
            // Disabling stops Update and LateUpdate, so no menu input or cursor changes happen on
            // the server.
            enabled = false;
        }
    }

    void Start()
    {
        EventAggregator.AddListener(EventAggregator.Events.GlobalDie, OnDied);
    }

    void OnDestroy()
    {
        // Removes the listener added in Start so the global event no longer reaches a destroyed
        // component.
        EventAggregator.RemoveListener(EventAggregator.Events.GlobalDie, OnDied);
    }

    private void Update()
    {
        // Input is ignored for non-local characters, without a menu, and while chat is being
        // typed.
        if (!controls.IsLocal() || menu == null || GameChat.instance.IsTyping())
        {
            return;
        }

        if (InputHelper.GetButtonDown("Emotes"))
        {
            // A press toggles: it opens a closed menu, otherwise it clicks the current selection
            // and closes.
            if (!menu.IsActive())
            {
                ShowEmoteMenu();
            }
            else
            {
                menu.Click();
                HideMenu();
            }
        }

        // Holding Emotes lets the selector move, and releasing it clicks and closes, so
        // hold-and-release picks an item.
        if (menu.IsActive())
        {
            menu.HandleSelectorMovement();

            if (InputHelper.GetButtonUp("Emotes"))
            {
                menu.Click();
                HideMenu();
            }
        }

        if (Input.GetKeyDown(KeyCode.Escape))
        {
            // Escape is left to an open popup instead of closing the menu.
            if (!Popup.instance.IsOpen())
            {
                HideMenu();
            }
        }
    }

    private void LateUpdate()
    {
        if (!controls.IsLocal() || menu == null || GameCursor.instance == null)
        {
            return;
        }

        // Runs in LateUpdate, after every Update, so it sees the menu state left by this frame's
        // opening or closing.
        GameCursor.instance.SetCursor(!menu.IsActive());
    }

    void HideMenu()
    {
        menu.DisableMenu();
    }

    void ShowWeaponsMenu()
    {
        // No weapons menu while grabbing; otherwise the actions are cleared and rebuilt on each
        // show.
        if (gostekGrab.IsGrabbing())
        {
            return;
        }

        menu.ClearActions();
        onWeaponsMenuShow.Invoke(menu);

        // A menu with no actions is never opened.
        if (menu.actions.Count == 0)
        {
            return;
        }

        menu.PopulateMenu();
        menu.ActivateMenu();
    }
    
    void ShowEmoteMenu()
    {
        menu.ClearActions();
        onEmotesMenuShow.Invoke(menu);

        if (menu.actions.Count == 0)
        {
            return;
        }

        // The emote menu sets itemScale to 2; ShowWeaponsMenu leaves itemScale as it was.
        menu.itemScale = 2;
        menu.PopulateMenu();
        menu.ActivateMenu();
    }

    void ClickItem()
    {
        menu.ActivateMenu();
    }

    public void ChangeItem()
    {
        gostekGrab.IsGrabbing();
    }
    
    public void ChangeToWeapon()
    {
        if (gostekChange.HasEmptyHands())
        {
            ChangeItem();
        }
    }

    public void FreeHands()
    {
        if (!gostekChange.HasEmptyHands())
        {
            ChangeItem();
        }
    }

    void OnDied(IGameEvent e)
    {
        controls.IsLocal();
    }
}
