/*
 * Shows a RuntimeInspector panel for one GameObject and keeps applying its edits. Show toggles the
 * panel. While it is open, Apply calls "Apply" on the inspected object's components every 15th
 * frame, and again after each non-additive scene load.
 */
using RuntimeInspectorNamespace;
using UnityEngine;
using UnityEngine.SceneManagement;

public class GameMenuSettings : MonoBehaviour {

    public RuntimeInspector inspector;
    public GameObject holder;

    GameObject inspected;

    /// <summary>
    /// Static, so it is shared by all instances and counts only frames with the panel open; Apply
    /// runs when it is 0, 15, 30 and so on.
    /// </summary>
    static int opt = 0;

    void Start() {
        SceneManager.sceneLoaded += OnSceneLoaded;
        Hide();
    }

    void OnDestroy() {
        SceneManager.sceneLoaded -= OnSceneLoaded;
    }

    [Beebyte.Obfuscator.SkipRename]
    public void Show() {
        Show(GameSettings.instance.gameObject);
    }

    [Beebyte.Obfuscator.SkipRename]
    public void Hide() {
        holder.SetActive(false);
    }

    public void Show(GameObject inspect) {
        // When the panel is already open, this closes it and ignores inspect.
        if (holder.activeSelf) {
            Hide();
            return;
        }
        holder.SetActive(true);
        this.inspected = inspect;
        inspector.Inspect(inspect);
    }

    void Update() {
        if (holder.activeSelf) {
            if ((opt++ % 15) == 0) {
                Apply();
            }
            // Escape is ignored while a popup is open, so the popup receives it.
            if (Input.GetKeyDown(KeyCode.Escape) && !Popup.instance.IsOpen()) {
                Hide();
            }
        }
    }

    void Apply() {
        if (inspected) {
            ClientSettings.CallOnAllComponents(inspected, "Apply");
        }
    }

    void OnSceneLoaded(Scene scene, LoadSceneMode mode) {
        // Additive loads leave the current scene in place, so settings are not reapplied.
        if (mode == LoadSceneMode.Additive) return;

        Apply();
    }
}
