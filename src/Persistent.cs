using UnityEngine;

/// <summary>
/// The root kept over scene loads. DESTROYED turns true when the game shuts down; firstSceneLoaded
/// is the scene the game started in.
/// </summary>
public class Persistent : MonoBehaviour {
    public static bool DESTROYED;
    public static string firstSceneLoaded;

    /// <summary>
    /// The first object of the first scene, so that the others see firstSceneLoaded in their Awake.
    /// </summary>
    void Awake() {
        if (string.IsNullOrEmpty(firstSceneLoaded)) {
            firstSceneLoaded = gameObject.scene.name;
        }
        DESTROYED = false;
        DontDestroyOnLoad(gameObject);
    }

    void OnApplicationQuit() {
        DESTROYED = true;
    }

    /// <summary>
    /// Keeps the first `keep` active objects with this tag and removes the others at once from
    /// the finds (deactivated now, destroyed at the end of the frame).
    /// </summary>
    public static void DestroyExcess(string tag, int keep = 0) {
        var all = GameObject.FindGameObjectsWithTag(tag);
        for (int i = keep; i < all.Length; i++) {
            all[i].SetActive(false);
            Destroy(all[i]);
        }
    }
}
