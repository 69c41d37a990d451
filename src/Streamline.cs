/*
 * Sets up a streamlined game flow: Awake finds the FlowScreens and Start shows the configured
 * start screen. Update pushes the HUD, chat and admin-menu disable flags every frame, overwriting
 * other writers while this component lives. OnDestroy turns all three back on and reactivates the
 * HUD.
 */
using CodeStage.AntiCheat.ObscuredTypes;
using Newtonsoft.Json;
using UnityEngine;
using Rewired;

public class Streamline : Modifiable {
    [JsonProperty("StartScreen")]
    public string startScreen = "Title";

    [JsonProperty("DisableHUD")]
    public bool disableHUD = true;

    [JsonProperty("DisableChat")]
    public bool disableChat = true;

    [JsonProperty("DisableAdminMenu")]
    public bool disableAdminMenu = true;

    private FlowScreens screens;

    void Awake() {
        screens = FindObjectOfType<FlowScreens>();
    }

    void Start() {
        if (screens) {
            screens.ShowScreen(startScreen);
        }
    }

    void OnDestroy() {
        if (HUD.instance) {
            HUD.disableHUD = false;
            HUD.instance.gameObject.SetActive(true);
        }
        if (GameMenu.instance) {
            GameMenu.instance.disableAdminMenu = false;
        }
        GameChat.disableChat = false;
    }

    void Update() {
        HUD.disableHUD = disableHUD;
        GameChat.disableChat = disableChat;
        if (GameMenu.instance) {
            GameMenu.instance.disableAdminMenu = disableAdminMenu;
        }
    }
}
