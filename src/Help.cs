/*
 * Toggles a help overlay. It is shown only when Global.ShowHelp is set and the scene name contains
 * Global.LevelPrefix, and this is rechecked on each non-additive scene load. F1 without Left
 * Control flips the shared flag. On a dedicated server the component is disabled and the overlay
 * hidden.
 */
using UnityEngine;
using UnityEngine.SceneManagement;

public class Help : MonoBehaviour
{
    public GameObject helpUI;
    public KeyCode onOffKey = KeyCode.F1;

    void Awake()
    {
		SceneManager.sceneLoaded += OnSceneLoaded;

		Set(SceneManager.GetActiveScene().name);

		if (Net.IsDedicated)
        {
			enabled = false;
			helpUI.SetActive(false);
			return;
		}
    }

	void OnDestroy()
	{
		SceneManager.sceneLoaded -= OnSceneLoaded;
    }

	void Update()
    {
        if (Input.GetKeyDown(onOffKey) && !Input.GetKey(KeyCode.LeftControl))
        {
            Global.ShowHelp = !Global.ShowHelp;
            helpUI.SetActive(Global.ShowHelp);
        }
    }

	void Set(string sceneName)
	{
		if (helpUI && !string.IsNullOrEmpty(sceneName))
		{
			helpUI.SetActive(Global.ShowHelp && sceneName.Contains(Global.LevelPrefix));
		}
    }

	void OnSceneLoaded(Scene scene, LoadSceneMode mode)
	{
		if (mode == LoadSceneMode.Additive)
		{
			return;
		}

		Set(scene.name);
    }
}
