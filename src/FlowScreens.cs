/*
 * At Awake, collects each child of screensHolder as a FlowScreen, links it back and hides it.
 * ShowScreen first ends the current screen. For a name containing "scene:" it then loads that
 * scene after half the current screen's transition time. Any other name is activated and begun
 * once the previous screen's transition time has passed. Screen names match case-insensitively,
 * and an empty name only ends the current screen.
 */
using UnityEngine;
using System.Collections.Generic;

[DisallowMultipleComponent]
public class FlowScreens : MonoBehaviour
{
    public Transform screensHolder;
    public List<FlowScreen> screens;
    [HideInInspector]
    public FlowScreen currentScreen;
    [HideInInspector]
    public FlowScreen prevScreen;
    string nextSceneName;

    private void Awake()
    {
        screens = new List<FlowScreen>();

        foreach (Transform child in screensHolder)
        {
            FlowScreen screen = child.GetComponent<FlowScreen>();
            screen.screens = this;
            screens.Add(screen);
            child.gameObject.SetActive(false);
        }
    }

    public void ShowScreen(string name)
    {
        if (currentScreen && !currentScreen.endTransitionStarted)
        {
            prevScreen = currentScreen;
            currentScreen.EndTransition();
        }

        if (string.IsNullOrEmpty(name))
        {
            return;
        }
        else if (IsSceneName(name))
        {
            // Drops the first six characters: "Scene:Arena" loads "Arena".
            nextSceneName = name.Substring(6);
            // Example: a 1 s transition loads the scene after 0.5 s.
            Invoke("NextScene", currentScreen.GetTransitionSecs() * 0.5f);
            Debug.Log("Next scene: " + nextSceneName);
        }
        else
        {
            FlowScreen foundScreen = GetScreen(name);
            if (foundScreen)
            {
                if (foundScreen.gameObject.activeInHierarchy)
                {
                    Debug.LogWarning("Screen already active " + name);
                }

                currentScreen = foundScreen;
                // The wait is the previous screen's transition time; when no screen was shown
                // before, the new screen begins without that delay.
                Invoke("BeginAnimation", prevScreen ? prevScreen.GetTransitionSecs() : 0);
                Debug.Log("Flow screen: " + name);
            }
            else
            {
                Debug.LogWarning("Can't show screen not found " + name);
            }
        }
    }

    /// <summary>
    /// Called by name through Invoke, so its name has to stay as it is.
    /// </summary>
    [Beebyte.Obfuscator.SkipRenameAttribute]
    void BeginAnimation()
    {
        currentScreen.gameObject.SetActive(true);
        currentScreen.BeginTransition();
    }

    public FlowScreen GetScreen(string name)
    {
        foreach (FlowScreen f in screens)
        {
            if (f.name.ToLower() == name.ToLower())
            {
                return f;
            }
        }

        return null;
    }

    bool IsSceneName(string name)
    {
        return name.ToLower().Contains("scene:");
    }

    [Beebyte.Obfuscator.SkipRenameAttribute]
    void NextScene()
    {
        // The main-menu scene goes through GameMenu.ExitToMenu rather than a direct scene load.
        if (nextSceneName == Global.MainMenuScene)
        {
            FindObjectOfType<GameMenu>().ExitToMenu();
        }
        else
        {
            UnityEngine.SceneManagement.SceneManager.LoadScene(nextSceneName);
        }
    }
}
