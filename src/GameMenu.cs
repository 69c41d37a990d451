/*
 * In-game pause menu, opened and closed with Escape, that on a server also drives admin actions
 * (kick, team change, respawn, map change or restart) and opens GameMenuSettings on settings
 * objects. Start subscribes to server messages and client disconnects, and OnDestroy removes both
 * listeners. On a disconnect the map and players are cleared, and the menu scene is loaded
 * asynchronously, either directly or after the player confirms a popup. lastEscTime debounces the
 * Escape toggle. clickedExit, set by ExitToMenu, lets a requested disconnect skip the popup.
 */
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using UnityEngine.SceneManagement;
using System.Collections.Generic;
using System.Collections;
using System;
using MEC;
using GraphicDNA;
using UberAudio;
using SickDev.DevConsole;


[DisallowMultipleComponent]
public class GameMenu : MonoBehaviour {

    /// <summary>
    /// Set in Awake only when exactly one GameMenu exists, and cleared in OnDestroy if it still
    /// points here.
    /// </summary>
    public static GameMenu instance;
    public GameObject menuObject;
    public GameObject mainMenu;
    public GameObject adminMenu;
    public GameObject configsMenu;
    public Dropdown playersDropdown;
    public Button adminButton;
    public Button teamButton;
    public Button suicideButton;
    public Dropdown objectsDropdown;

    [HideInInspector]
    public float lastEscTime;

    public string menuScene = Global.MainMenuScene;
    bool connectionFail = false;
    GameChat chat;
    Popup popup;
    GameCamera cam;
    Players players;
    GamesCycle cycle;
    Match match;
    Help help;

    [HideInInspector]
    public UnityEvent showMenu;

    [HideInInspector]
    public UnityEvent hideMenu;

    public bool disableAdminMenu = false;

    /// <summary>
    /// True between ExitToMenu and ReturnToMenu, so a disconnect without an exception goes straight
    /// to the menu scene instead of showing a popup.
    /// </summary>
    bool clickedExit = false;
    public static bool returnedToMenu;


    /// <summary>
    /// Cached by FillObjects and searched by OnObjectFromDropdownClicked; stays null until the menu
    /// has been shown on a server.
    /// </summary>
    private ItemIcon[] objectsWithIcons;

    void Awake() {
        if (FindObjectsOfType<GameMenu>().Length == 1) {
            instance = this;
        }
    }

    void OnDestroy() {
        // When Persistent.DESTROYED is set, all of this is skipped, including clearing instance.
        if (!Persistent.DESTROYED) {
            GameServer.instance.Messaged.RemoveListener(OnMessageFromClient);
            GameClient.instance.DisconnectedFromServer.RemoveListener(OnDisconnectedFromServer);
            CleanUp();

            Debug.Log("CLEANUP");
            if (instance == this) {
                instance = null;
            }
        }
    }

	// Use this for initialization
	void Start () {
        chat = this.GetComponent<GameChat>();
        popup = Popup.instance;
        help = this.GetComponent<Help>();
        players = FindObjectOfType<Players>();
        cycle = FindObjectOfType<GamesCycle>();
        // The menu starts hidden; ShowMenu is the only place in this class that activates it.
        menuObject.SetActive(false);

        DisableAll();

        GameServer.instance.Messaged.AddListener(OnMessageFromClient);
        GameClient.instance.DisconnectedFromServer.AddListener(OnDisconnectedFromServer);
            
    }
	
	// Update is called once per frame
	void Update () {
        // A dedicated server has no local player input.
        if (Net.IsDedicated) return;

        // Looked up every frame because Camera.main can change; the result is null when there is
        // no main camera.
        cam = Camera.main  ? Camera.main.GetComponentInChildren<GameCamera>() : null;
        if (cam && !cam.outOfFocus && !chat.IsTyping() && Input.GetKeyDown(KeyCode.Escape) && Time.time >= lastEscTime + Popup.doubleKeyDelay*Time.timeScale) {
            if (menuObject.activeInHierarchy) {
                HideMenu();
            }else {
                ShowMenu();
            }
        }
    
	}

    public bool IsVisible() {
        return menuObject.activeInHierarchy;
    }

    void ShowMenu() {
        showMenu.Invoke();
        // Hiding the main menu before reactivating it resets the submenu state whenever the menu
        // opens.
        DisableAll();
        menuObject.SetActive(true);
        mainMenu.SetActive(true);
        EscCancel();

        lastEscTime = Time.time;
        // The admin panel appears only on a server and only when disableAdminMenu is false.
        adminMenu.SetActive(!disableAdminMenu && Net.IsServer);

        Teams teams = FindObjectOfType<Teams>();
        if (teamButton) {
            // The team button only makes sense with more than one team, since OnTeamClicked cycles
            // a player through teams.
            teamButton.gameObject.SetActive( Net.IsServer && teams && teams.GetTeamsCount()>1);
        }

        help.helpUI.SetActive(true);


        if (Net.IsServer) {
            // Both dropdowns are rebuilt each time the menu opens, so they reflect players and
            // objects present right now.
            FillPlayers();
            FillObjects();
        }else {
            configsMenu.SetActive(false);
        }

        if (Net.IsLocalhost) {
            // Only localhost pauses the simulation, and HideMenu restores it.
            Time.timeScale = 0;
        }
    }

    void HideMenu() {
        hideMenu.Invoke();
        menuObject.SetActive(false);
        EscCancel();
        lastEscTime = Time.time;
        // Help stays visible after closing when Global.ShowHelp is on.
        if (!Global.ShowHelp) {
            help.helpUI.SetActive(false);
        }

        if (Net.IsLocalhost) {
            Time.timeScale = 1;
        }
    }

    void DisableAll() {
        mainMenu.SetActive(false);
    }

    [Beebyte.Obfuscator.SkipRename]
    public void OnBackClicked() {
        HideMenu();
    }

    [Beebyte.Obfuscator.SkipRename]
    public void OnAdminBackClicked() {
        DisableAll();
        mainMenu.SetActive(true);
    }
        
    [Beebyte.Obfuscator.SkipRename]
    public void OnSettingsClicked() {
        GameMenuSettings s = FindObjectOfType<GameMenuSettings>();
        if (s) {
            // GameMenuSettings.Show toggles, so clicking again while its panel is open closes it.
            s.Show(GameSettings.instance.gameObject);
        }
    }

    [Beebyte.Obfuscator.SkipRename]
    public void OnConfigClicked() {
        if (!Net.IsServer) return;

        GameMenuSettings s = FindObjectOfType<GameMenuSettings>();
        if (s) {
            s.Show(GameplaySettings.instance.gameObject);
        }
    }

    [Beebyte.Obfuscator.SkipRename]
    public void OnGamemodeConfigClicked() {
        if (!Net.IsServer) return;

        GameMenuSettings s = FindObjectOfType<GameMenuSettings>();
        if (s) {
            s.Show(Players.instance.teams.gameObject);
        }
    }

    void FillObjects() {
        if (objectsDropdown == null || !Net.IsServer) return;
        objectsDropdown.options.Clear();

        objectsWithIcons = FindObjectsOfType<ItemIcon>();
        foreach (ItemIcon pw in objectsWithIcons) {
            // Objects named "core settings", compared case-insensitively, are left out of the
            // list.
            if ((pw.gameObject).name.ToLower() !="core settings" )
                objectsDropdown.options.Add(new Dropdown.OptionData((pw.gameObject).name, pw.GetComponent<ItemIcon>().icon));
        }
    }

    [Beebyte.Obfuscator.SkipRename]
    public void OnObjectFromDropdownClicked(int value) {
            // The value argument is unused; the selection is read from objectsDropdown.value and
            // matched on both name and icon, because two objects can share a name.
            foreach (ItemIcon pw in objectsWithIcons) {
                if (objectsDropdown.options[objectsDropdown.value].text == (pw.gameObject).name && pw.icon==objectsDropdown.options[objectsDropdown.value].image) {
                    GameMenuSettings s = FindObjectOfType<GameMenuSettings>();
                    if (s) {
                        s.Show(pw.gameObject);
                    }
                    return;
                }
            }
        // Reached only when nothing matched, leaving the dropdown with no selection.
        objectsDropdown.value = -1;
    }

    string GetPlayerNameForDropdown(Player player) {
        // Nick "p1" with id 3 gives "p1(3)"; GetSelectedPlayer matches players back by this exact
        // string.
        return player.nick + "(" + player.id + ")";
    }

    void FillPlayers() {
        if (playersDropdown == null) return;
        playersDropdown.options.Clear();
        foreach (Player p in players.players) {
            playersDropdown.AddOptions(new List<string> { GetPlayerNameForDropdown(p) } );
        }
    }

    Player GetSelectedPlayer() {
        if (playersDropdown.value >= 0 && playersDropdown.value < playersDropdown.options.Count) {
            string name = playersDropdown.options[playersDropdown.value].text;

            foreach (Player p in players.players) {
                if (GetPlayerNameForDropdown(p) == name) {
                    Global.DebugLog("Selected player " + name);
                    return p;
                }
            }
        }
        // Also reached when the selected player left after FillPlayers built the list.
        return null;
    }

    [Beebyte.Obfuscator.SkipRename]
    public void OnKickClicked() {
        Player p = GetSelectedPlayer();
        // The local player cannot be kicked.
        if (p && !p.IsLocal())
            FindObjectOfType<Kicking>().Master_Kick(p, Kicking.Reason.KickedByMaster, 100, GameServer.DefaultKickSecs);
    }

    [Beebyte.Obfuscator.SkipRename]
    public void OnTeamClicked() {
        Player p = GetSelectedPlayer();
        if (p) {
            // Cycles teams: with 3 teams, team 2 becomes (2+1)%3 = 0. The respawn then applies the
            // change.
            p.props["team"] = ((int)p.props["team"] + 1) % FindObjectOfType<Teams>().GetTeamsCount();
            Master_Respawn(p.id);
        }
    }

    [Beebyte.Obfuscator.SkipRename]
    public void OnChangeMapClicked() {
        cycle.Master_LoadNext();
        HideMenu();
    }

    [Beebyte.Obfuscator.SkipRename]
    public void OnRestartMapClicked() {
        match = FindObjectOfType<Match>();
        // The menu stays open when no Match exists.
        if (match) {
            match.Master_Restart();
            HideMenu();
        }
    }

    


    public bool IsFocusOnGame() {
        if (Net.IsDedicated) return false;
        cam = Camera.main ? Camera.main.GetComponentInChildren<GameCamera>() : null;
        // True only when no camera focus loss, popup, chat typing, other UI, developer console or
        // this menu is taking input.
        return cam && !cam.outOfFocus && !popup.IsOpen() && !chat.IsTyping() && !Helper.IsUIActive() &&  !DevConsole.singleton.isOpen && !IsVisible();
    }

    [Beebyte.Obfuscator.SkipRename]
    public void ExitToMenu() {
        // Restores time in case the menu had paused it on localhost.
        Time.timeScale = 1;
        Debug.Log("Leaving game...");

        clickedExit = true;
        // The disconnect raises OnDisconnectedFromServer, which, with clickedExit set and no
        // exception, calls ReturnToMenu.
        GameClient.instance.Disconnect();

    }


    [Beebyte.Obfuscator.SkipRename]
    public void OnSuicide() {
        if (Net.IsClient) {
            // The server handles this event in OnMessageFromClient, which calls Master_Respawn
            // with the sender's id.
            GameClient.instance.Send(Net.Events.Suicide, null, Net.SendFlags.Reliable);
            HideMenu();
        }
    }

    [Beebyte.Obfuscator.SkipRename]
    public void LoadConstruction() {
        ConstructSerialization.LoadFromFile(FindObjectOfType<ConstructManager>(), "construct.json");
    }

    [Beebyte.Obfuscator.SkipRename]
    public void SaveConstruction() {
        GameChat.ChatOrLog("Construct saved to construct.json", Color.white, null);
        // Both construction buttons use the same file name, so loading reads back what saving
        // wrote.
        ConstructSerialization.SaveToFile(FindObjectOfType<ConstructManager>(), "construct.json");
    }
    

    void Master_Respawn(ushort playerId) {
        Debug.Log("Suicide/respawn " + playerId);
        if (!Net.IsServer) return;

        Player player = Players.instance.GetPlayerByID(playerId);
        if (player) {
            // A player controlling an object is killed through Master_Death; one with nothing
            // controlled is spawned with the configured respawn time, if that delegate is set.
            if (player.controlled) {
                player.controlled.GetComponent<StandardObject>().Master_Death();
            }else {
                if (RespawningCommon.setup.GetRespawnTime != null)
                    RespawningCommon.SpawnPlayer(player, RespawningCommon.setup.GetRespawnTime());
            }
        }
    }

    /// <summary>
    /// Makes sure esc press doesn't continue to work
    /// </summary>
    void EscCancel() {
        EventSystem.current.SetSelectedGameObject(null);
        // Restarts the Escape debounce from this moment.
        lastEscTime = Time.time;
    }

    void CleanUp() {
        // Runs from OnDestroy to release textures, sounds and 2D drawings left by the level.
        SwapTextureCache.Cleanup();
        if (AudioManager.Instance != null) {
            AudioManager.Instance.StopAllSounds();
        }
        Drawing2D.ClearViewport();
        
    }

    void ReturnToMenu() {
        // HideMenu runs first so a localhost pause is lifted before the scene changes.
        HideMenu();
        GamesCycle.ChangingLevel = true;
        EventAggregator.publish = false;
        // This stops the MEC coroutines; the scene load below uses Unity's StartCoroutine, so it
        // keeps running.
        Timing.KillCoroutines();
        Debug.Log("EVENTS OFF");
        StartCoroutine(LoadAsyncScene(menuScene));
        clickedExit = false;
        returnedToMenu = true;
    }

    IEnumerator LoadAsyncScene(string name) {
        // The popup stays up while the load runs; the coroutine only yields each frame until
        // isDone.
        Popup.instance.Show("Returning to menu...", 0, null);
        AsyncOperation asyncLoad = SceneManager.LoadSceneAsync(name);
        asyncLoad.allowSceneActivation = true;
        while (!asyncLoad.isDone) {
            yield return null;
        }
    }

    void OnDisconnectedFromServer(Exception e) {
        // Map and players are cleared on every disconnect, before any popup.
        if (Map.instance) {
            Map.instance.Clear();
        }
        Players.instance.Clear();
        if (e != null) {
            Popup.instance.ShowOK("Disconnected from server...\n" + e.Message, OnConfirmedPopup);
            Debug.Log(e.StackTrace);
        } else {
            // A server, or a client that chose to exit, returns to the menu at once; otherwise the
            // player confirms the popup first.
            if (!Net.IsServer && !clickedExit) {
                Popup.instance.ShowOK("Disconnected from server", OnConfirmedPopup);
            } else {
                OnConfirmedPopup();
            }
        }
    }

    void OnConfirmedPopup() {
        ReturnToMenu();
    }

    void OnMessageFromClient(Net.Events eventCode, byte[] data, ushort senderId) {
        // Only the Suicide event is handled here; all other codes are ignored.
        if (eventCode == Net.Events.Suicide) {
            Master_Respawn(senderId);
        }
    }

}
