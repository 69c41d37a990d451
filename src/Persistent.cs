using UnityEngine;
using UnityEngine.SceneManagement;

/// <summary>
/// The root kept over scene loads. DESTROYED turns true when it goes away, that is when the
/// game shuts down; firstSceneLoaded is the scene the game started in.
/// </summary>
public class Persistent : MonoBehaviour {
    public static bool DESTROYED;
    public static string firstSceneLoaded;

    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
    static void Init() {
        DESTROYED = false;
        firstSceneLoaded = null;
        SceneManager.sceneLoaded -= OnSceneLoaded;
        SceneManager.sceneLoaded += OnSceneLoaded;
    }

    static void OnSceneLoaded(Scene scene, LoadSceneMode mode) {
        if (string.IsNullOrEmpty(firstSceneLoaded)) {
            firstSceneLoaded = scene.name;
        }
    }

    void Awake() {
        DontDestroyOnLoad(gameObject);
    }

    void OnApplicationQuit() {
        DESTROYED = true;
    }

    void OnDestroy() {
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
