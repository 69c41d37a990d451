using Steamworks;
using UnityEngine;

/// <summary>
/// The game's link to Steam. Steam is not running here, so nothing is owned and the store stays shut.
/// </summary>
public class Steam : MonoBehaviour {
    public static Steam instance;

    public class Manager {
        public void OpenStore() {
            if (!SteamAPI.IsSteamRunning()) {
                Debug.LogWarning("Steam is not running: the store can't be opened");
            }
        }
    }

    public Manager mgr = new Manager();

    void Awake() {
        if (FindObjectsOfType<Steam>().Length == 1) {
            instance = this;
        }
        SteamAPI.Init();
    }

    void OnDestroy() {
        if (instance == this) {
            instance = null;
        }
    }
}
