/*
 * Plays the menu intro. It fades in from black, hides the menu, and slowly moves the main camera
 * to the home screen. After introTime it restores the normal camera speed, then shows the title
 * and, 0.2 s later, the remaining menu. OnMainMenuScreenShow must run before IntroEnd, because it
 * sets the screens reference and saves the default speed.
 */
using Beebyte.Obfuscator;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Experimental.PlayerLoop;
using UnityEngine.UI;

public class MainMenuIntro : MonoBehaviour
{
    public Animator animator;
    public GameObject buttonsMenu;
    public GameObject title;
    public GameObject subtitle;
    public GameObject handyMenu;
    public Image fade;
    public float introTime = 2f;
    public float cameraSpeed = 0.01f;
    public float fadeInAmount = 0.96f;
    public float fadeWaitSecs = 1f;

    private MainMenuScreens screens;
    private float defaultCameraTransitionSpeed;

    private void Awake()
    {
        fade.color = Color.black;
        // The fade waits fadeWaitSecs seconds, then multiplies alpha by fadeInAmount each frame.
        // With 0.96, alpha halves after about 17 frames (0.96^17 ≈ 0.50).
        StartCoroutine(FadeIn(fadeWaitSecs, fadeInAmount));
    }

    [SkipRename]
    public void OnMainMenuScreenShow()
    {
        handyMenu.SetActive(false);
        buttonsMenu.SetActive(false);
        title.SetActive(false);
        subtitle.SetActive(false);

        Invoke("IntroEnd", introTime);

        var mainCamera = Camera.main;

        screens = FindObjectOfType<MainMenuScreens>();
        // The main camera snaps to the current screen's camera so the slow transition starts from
        // where that screen shows it.
        mainCamera.transform.position = screens.currentScreenCamera.transform.position;
        mainCamera.transform.rotation = screens.currentScreenCamera.transform.rotation;
        mainCamera.fieldOfView = screens.currentScreenCamera.fieldOfView;

        // The default speed is saved before being overwritten, so IntroEnd can restore it.
        defaultCameraTransitionSpeed = screens.cameraTransitionSpeed;
        screens.cameraTransitionSpeed = cameraSpeed;
        screens.ChangeCameraTo(Global.HomeMenuScreen);
    }

    private void IntroEnd()
    {
        animator.SetTrigger("IntroEnd");

        screens.cameraTransitionSpeed = defaultCameraTransitionSpeed;

        title.SetActive(true);
        Invoke("TitleIn", 0.2f);
    }

    private void TitleIn()
    {
        subtitle.SetActive(true);
        buttonsMenu.SetActive(true);
        handyMenu.SetActive(true);
        // Clicking the second screen's button requires the screens list to hold at least two
        // entries.
        screens.ClickButton(screens.screens[1].button, "Click Menu Button");
    }

    private IEnumerator FadeIn(float waitSecs, float amount)
    {
        yield return new WaitForSeconds(waitSecs);

        while (fade.color.a > 0f)
        {
            var col = fade.color;
            col.a *= amount;
            fade.color = col;
            yield return null;
        }
    }
}
