/*
 * On a dedicated server, sets the game up as a headless host: Awake disables the audio manager,
 * Discord and screenshot components, ties the frame rate to the fixed timestep and hooks scene
 * loads, while on any other build the component disables itself. Update tries the self-patcher
 * every 120 real seconds, but CheckPatcher starts it only when no clients are connected, the last
 * patch run has finished and the scene is not the main menu.
 */
using MEC;
using SimplePatchToolUnity;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.SceneManagement;

public class DedicatedServerConfig : MonoBehaviour
{
    private int defaultTargetFrameRate;
    private SelfPatching patcher;
    private float lastCheckPatcherTime;
    private int clients = 0;
    readonly float checkPatcherFrequencySecs = 120f;

    void Awake()
    {
        if (Net.IsDedicated)
        {
            patcher = FindObjectOfType<SelfPatching>();

            FindObjectOfType<UberAudio.AudioManager>().enabled = false;
            FindObjectOfType<DiscordIntegration>().enabled = false;
            FindObjectOfType<Screenshot>().enabled = false;

            SceneManager.sceneLoaded += OnSceneLoaded;

            // Renders one frame per physics step: a fixed step of 0.02 s gives 1 / 0.02 = 50
            // frames per second. vSync is cleared next because Unity ignores targetFrameRate while
            // vSync is on.
            Application.targetFrameRate = Mathf.RoundToInt(1f / Time.fixedUnscaledDeltaTime);
            QualitySettings.vSyncCount = 0;
            Time.maximumParticleDeltaTime = 1f;
            // OnClientConnected restores this value whenever a client joins.
            defaultTargetFrameRate = Application.targetFrameRate;
            Debug.Log("Dedicated server targetFrameRate " + Application.targetFrameRate);

            SlowServer();

            lastCheckPatcherTime = Time.realtimeSinceStartup;
        }
        else
        {
            this.enabled = false;
        }
    }

    private void Start()
    {
        Application.SetStackTraceLogType(LogType.Log, StackTraceLogType.ScriptOnly);
        Application.SetStackTraceLogType(LogType.Warning, StackTraceLogType.ScriptOnly);
        Application.SetStackTraceLogType(LogType.Exception, StackTraceLogType.ScriptOnly);

        // No need for these on the dedicated server (no UI)
        GameSettings.instance.UseForcedBackground = true;
    }

    void Update()
    {
        if (Global.Use_Patcher && Time.realtimeSinceStartup - lastCheckPatcherTime > checkPatcherFrequencySecs)
        {
            CheckPatcher();
            // The timer restarts after every check, even when CheckPatcher declines to start, so
            // the next try is another 120 seconds away.
            lastCheckPatcherTime = Time.realtimeSinceStartup;
        }
    }

    void OnSceneLoaded(Scene scene, LoadSceneMode mode)
    {
        // Additive loads keep the previous scene, so stripping runs only on full scene changes.
        if (mode == LoadSceneMode.Additive) return;

        foreach (AudioSource audio in FindObjectsOfType<AudioSource>())
            audio.enabled = false;

        Debug.Log("Unloading assets...");


        // Destroys the shader, texture and audio clip objects found after the load, unloading clip
        // data first; UnloadUnusedAssets then releases assets nothing references.
        foreach (Object shader in FindObjectsOfType(typeof(Shader)))
            DestroyImmediate(shader);
        foreach (Object texture in FindObjectsOfType(typeof(Texture2D)))
            DestroyImmediate(texture);
        foreach (Object clip in FindObjectsOfType(typeof(AudioClip)))
        {
            ((AudioClip)clip).UnloadAudioData();
            DestroyImmediate(clip);
        }
        Resources.UnloadUnusedAssets();
    }

    private void NullifyCamera(Camera camera)
    {
        // Only an enabled camera is handled, so a disabled camera's child behaviours are left as
        // they are.
        if (camera.enabled)
        {
            Debug.Log("Disabling camera " + camera.name);
            camera.enabled = false;
            Debug.Log("Disabling camera components");
            foreach (MonoBehaviour behaviour in camera.GetComponentsInChildren<MonoBehaviour>())
            {
                behaviour.enabled = false;
            }
        }
    }

    void OnClientConnected(ushort id)
    {
        clients++;
        Application.targetFrameRate = defaultTargetFrameRate;
    }

    void OnClientDisconnected(ushort id)
    {
        clients--;
        if (clients <= 0)
        {
            SlowServer();
        }
    }

    void SlowServer()
    {
    }

    void CheckPatcher()
    {
        if (clients == 0 && patcher.allDone && Map.GetSceneName() != Global.MainMenuScene)
        {
            patcher.StartPatcher();
        }
    }
}
