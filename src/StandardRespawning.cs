/*
 * Wires the standard respawn rules into a shared static helper and forwards global game events to
 * it. Awake installs a respawn chooser on the Respawning component and fills
 * RespawningCommon.setup, including a delegate to GetRespawnTime. It then subscribes to the join,
 * death, player-added and weapon-select events, and OnDestroy unsubscribes from the same four.
 * Each handler returns early when the component is destroyed or inactive, and otherwise passes the
 * player to RespawningCommon. Start finds or builds the weaponry UI, and Update closes that UI on
 * a right click, Escape or an exit tag.
 */
using Newtonsoft.Json;
using UnityEngine;

[DisallowMultipleComponent]
public class StandardRespawning : Modifiable {
    [JsonProperty("JoinDelaySecs")]
    public float joinDelaySecs = 2f;

    [JsonProperty("RespawnSecs")]
    public float respawnSecs = 0.5f;

    [JsonProperty("WeaponryPrefab")]
    public string weaponryPrefab = "StandardWeaponry";

    /// <summary>
    /// Copied into RespawningCommon.setup during Awake, so a change made after Awake does not reach
    /// it.
    /// </summary>
    [JsonProperty("ShowWeaponry")]
    public bool showWeaponry = true;

    protected Respawning respawning;
    protected GameObject weaponryUI;

    protected virtual void Awake() {
        respawning = GetComponent<Respawning>();
        respawning.defaultRespawnChooser = RespawningCommon.GetNonVisibleWaypointRespawn;

        // Set up the dynamic parts of the RespawningCommon script
        RespawningCommon.setup = new RespawningCommon.Setup {
            respawning = respawning,
            teams = GetComponent<Teams>(),
            showWeaponry = showWeaponry,
            GetRespawnTime = GetRespawnTime
        };

        EventAggregator.AddListener(EventAggregator.Events.Player_Joined, OnPlayerJoined);
        EventAggregator.AddListener(EventAggregator.Events.GlobalDie, OnDied);
        EventAggregator.AddListener(EventAggregator.Events.OnGlobalPlayerAdded, OnLevelLoaded);
        EventAggregator.AddListener(EventAggregator.Events.WeaponSelect, OnWeaponSelected);
    }

    protected virtual void OnDestroy() {
        EventAggregator.RemoveListener(EventAggregator.Events.Player_Joined, OnPlayerJoined);
        EventAggregator.RemoveListener(EventAggregator.Events.GlobalDie, OnDied);
        EventAggregator.RemoveListener(EventAggregator.Events.OnGlobalPlayerAdded, OnLevelLoaded);
        EventAggregator.RemoveListener(EventAggregator.Events.WeaponSelect, OnWeaponSelected);
    }

    protected virtual void Start() {
        weaponryUI = SpawnWeaponry(weaponryPrefab);
    }

    /// <summary>
    /// RespawningCommon calls this through the delegate stored in Awake; because the method is
    /// virtual, that delegate runs a subclass override such as TeamRespawning's wave timer.
    /// </summary>
    protected virtual float GetRespawnTime() {
        return respawnSecs;
    }

    /// <summary>
    /// Unity's overloaded equality makes a destroyed component compare equal to null, so an event
    /// raised after destruction, or while the object is inactive, is ignored.
    /// </summary>
    private void OnPlayerJoined(IGameEvent e) {
        if (this == null || (!this.gameObject.activeInHierarchy))
            return;

        var args = e as GlobalPlayerEvent;

        RespawningCommon.PlayerJoin(args.Player, joinDelaySecs);
    }

    private void OnLevelLoaded(IGameEvent e) {
        if (this == null || (!this.gameObject.activeInHierarchy))
            return;

        var args = e as GlobalPlayerEvent;

        RespawningCommon.StandardOnJoined(args.Player, joinDelaySecs);
    }

    private void OnDied(IGameEvent e) {
        if (this == null || (!this.gameObject.activeInHierarchy))
            return;

        // A death of an object without Controls, or whose Controls has no player, is ignored.
        var controls = e.Sender.GetComponent<Controls>();
        if (controls && controls.player) {
            RespawningCommon.StandardOnDied(controls.player);
        }
    }

    private void OnWeaponSelected(IGameEvent e) {
        if (this == null || (!this.gameObject.activeInHierarchy))
            return;

        var args = e as GlobalWeaponSelectEvent;
        if (args.Player) {
            // Respawns with the time already left on the player's timer, so picking a weapon
            // doesn't restart the wait.
            RespawningCommon.SpawnPlayer(args.Player, RespawningCommon.GetTimeRemaining(args.Player));
        }
    }

    private void Update() {
        HideWeaponryInUpdate(weaponryUI);
    }

    /// <summary>
    /// Static so other components can reuse it with their own weaponry object; it does nothing
    /// while that object is missing or inactive.
    /// </summary>
    public static void HideWeaponryInUpdate(GameObject weaponryUI) {
        if (weaponryUI && weaponryUI.activeInHierarchy) {
            if (Input.GetMouseButtonDown(1) || Input.GetKeyDown(KeyCode.Escape) || (weaponryUI && weaponryUI.activeInHierarchy && weaponryUI.HasTag("exit"))) {
                // OnHideUI is sent before deactivation, the exit tag is cleared so the next
                // opening isn't closed at once, and the EventSystem selection is dropped.
                weaponryUI.SendMessage("OnHideUI", SendMessageOptions.DontRequireReceiver);
                weaponryUI.SetActive(false);
                weaponryUI.RemoveTag("exit");
                UnityEngine.EventSystems.EventSystem.current.SetSelectedGameObject(null);
            }
        }
    }

    /// <summary>
    /// Reuses a child of the rooms root whose name equals the prefab name; otherwise it
    /// instantiates the prefab, deactivates it and parents it without keeping world position.
    /// Returns null when there is no InGameUI or rooms root, or when the prefab name isn't
    /// registered.
    /// </summary>
    public static GameObject SpawnWeaponry(string weaponryPrefab) {
        GameObject weaponryUI = null;

        var ui = InGameUI.instance;
        if (ui && ui.roomsRoot) 
        {            
            var existingWeaponryRoot = ui.roomsRoot.Find(weaponryPrefab);
            if (existingWeaponryRoot != null) {
                weaponryUI = existingWeaponryRoot.gameObject;
            }
            if (weaponryUI == null) {
                if (Prefabs.instance.objects.ContainsKey(weaponryPrefab))
                {
                    Debug.Log("Creating weaponry " + weaponryPrefab);
                    Prefabs.instance.InstantiateFromPrefabName(
                        weaponryPrefab,
                        Vector3.zero,
                        Vector3.zero,
                        Vector3.zero,
                        delegate (GameObject g) {
                            g.SetActive(false);
                            g.transform.SetParent(ui.roomsRoot, false);                            
                            // weaponryUI is assigned inside the callback, so the returned value is
                            // non-null only if the callback ran before InstantiateFromPrefabName
                            // returned.
                            weaponryUI = g;
                        }
                    );
                }
                else {
                    Debug.LogError("Weaponry UI not found " + weaponryPrefab);
                }
            }
        }
        return weaponryUI;
    }
}
