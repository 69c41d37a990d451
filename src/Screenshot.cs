/*
 * On F4 or Print Screen, saves a PNG of the screen into the next free numbered file, at double
 * resolution while Left Control is held.
 */
using UnityEngine;

public class Screenshot : MonoBehaviour {
    static public string path = "Screenshots";
    static public string fileName = "";

    void Update() {
        if(Input.GetKeyDown(KeyCode.F4) || Input.GetKeyDown(KeyCode.Print)) {
            TakeScreenshot(Input.GetKey(KeyCode.LeftControl) ? 2 : 1);
            UberAudio.AudioManager.Instance.Play("Screenshot");
        }
    }

    static public void TakeScreenshot(int size = 1) {
        var screenshotname = GetScreenshotFilename(fileName);
        ScreenCapture.CaptureScreenshot(screenshotname, size);
        Debug.Log("Capturing screenshot " + screenshotname);
    }

    static public string GetScreenshotFilename(string fileName) {

        var path = Helper.GetFilenameInDataPath(Screenshot.path);
        if(!System.IO.Directory.Exists(path))
            System.IO.Directory.CreateDirectory(path);

        // The name is fileName plus the scene name plus a number starting at 1. With scene Level
        // and files Level1.png and Level2.png already present, the result is Level3.png.
        int number = 1;
        string fullname = path + "/" + fileName + Map.GetSceneName();
        string realname = fullname + number;
        while(System.IO.File.Exists(realname + ".png")) {
            number++;
            realname = fullname + number;
        }
        realname += ".png";
        return realname;
    }
}
