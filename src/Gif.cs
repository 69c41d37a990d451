/*
 * Keeps rolling GIF recordings running and lets the player save the last seconds with a key.
 * SetupCameras registers one recorder per camera, keyed by the camera's GameObject name, and runs
 * again half a second after each scene load. Update handles the key press, positions the extra
 * camera or crops the main one, and stops recording when the frame rate stays low. canSave and
 * lastSavedCam link SaveRecord to OnPreProcessingDone: a save must finish preprocessing before the
 * next is accepted, and that callback resumes the saved recorder.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using MEC;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

public class Gif : MonoBehaviour {

	public KeyCode key = KeyCode.F3;
	public string saveFolder = "Gifs";

	public GameObject statusPanel;
	public Text statusText;

	public GameObject previewPanel;
	public Image previewImage;

	bool canSave;
	string lastSavedCam;
	
	string currentCam;
	List<string> cams = new List<string>();

	Camera gifCam;

	int tooSlowCount;
	bool tooSlow;

    [Config]
    static public float Scale = 0.5f;
    [Config]
    static public bool AutoAspect = true;
    [Config]
    static public int Width = 200;
    [Config]
    static public int Height = 200;
    [Config]
    static public float Duration = 5f; // Keep this low for consumer gear. I know we're in 2018, but there are bloated PCs and boxed CPUs few years old phones too. Your wrist doesn't even count!
    [Config]
    static public int Fps = 20;
    [Config]
    static public float DelayScale = 0.7f;
    [Config]
    static public int Loop = 0;
    [Config]
    static public int Quality = 90;

    void Awake() {
        if (Net.IsDedicated) {
            enabled = false;
        }
    }

    // Use this for initialization
    void Start() {
		SceneManager.sceneLoaded += OnSceneLoaded;
		SetStatus("", 3.8f);
		previewPanel.SetActive(false);
		SetupCameras();
	}

	void OnDestroy() {
		SceneManager.sceneLoaded -= OnSceneLoaded;
	}

	void SetupCameras() {
		if(!GraphicSettings.instance.GifRecording)
			return;

		// Recorders from the previous setup are cleared by name before the list is rebuilt, so
		// each scene starts with fresh buffers.
		foreach(string cam in cams) {
			PGif.iClearRecorder(cam);
		}

		cams.Clear();

		List<Camera> cameras = new List<Camera>();
		cameras.Add(Camera.main);

		currentCam = "";
		gifCam = null;
		if(GameCamera.instance) {
			// Collect the other active cameras
			foreach(Camera cur in Extensions.FindObjectsOfType<Camera>(gameObject)) {
				if(cur.gameObject.activeInHierarchy) {
					cameras.Add(cur);
				
				// Copy main camera components
					foreach(MonoBehaviour comp in Camera.main.GetComponents<MonoBehaviour>()) {
						if(comp.GetType() == typeof(VolumetricFogAndMist.VolumetricFog))
							continue;
						if(comp.GetType() == typeof(VolumetricFogAndMist.VolumetricFogPreT))
							continue;
						if(comp.GetType() == typeof(UnityStandardAssets.CinematicEffects.DepthOfField))
							continue;
						if(comp.GetType() == typeof(UnityStandardAssets.ImageEffects.DepthOfField))
							continue;
						if(comp.GetType() == typeof(GlowComposite))
							continue;
						comp.CopyComponent<MonoBehaviour>(cur.gameObject, true);
					}

				}
			}

			// The first camera found after the main one becomes gifCam and the default save
			// target; without one, the main camera's name is used.
			if(cameras.Count > 1) {
				// Add the second camera (should our UI camera) to the gif
				gifCam = cameras[1];
				currentCam = gifCam.gameObject.name;
			}
		}

		foreach(Camera cam in cameras) {
			// Settings are applied before every start, so all recorders share the same configured
			// size, duration, rate, loop and quality.
			PGif.iSetRecordSettings(AutoAspect, Width, Height, Duration, Fps, Loop, Quality);
			PGif.iStartRecord(cam, cam.gameObject.name, OnRecordProgress, OnRecordDurationMax, OnPreProcessingDone, OnFileSaveProgress, OnFileSaved);

			SetupCameraRecorder(cam);
			cams.Add(cam.gameObject.name);
			canSave = true;
		}

		if(string.IsNullOrEmpty(currentCam))
			currentCam = Camera.main.gameObject.name;
	}

    // Update is called once per frame
    void Update() {
        if (Camera.main == null)
            return;

        // While recording is off, too slow or the HUD is hidden, the current recorder is stopped
        // every frame and nothing else runs.
        if (!GraphicSettings.instance.GifRecording || tooSlow || Global.NoHUD) {
            if (!string.IsNullOrEmpty(currentCam)) {
                PGif.iStopRecord(currentCam);
            }
            return;
        }

        if (Input.GetKeyDown(key)) {
            SaveRecord(currentCam);
        }

        if (GameCamera.instance) {
            var gameCam = GameCamera.instance;
            if (gifCam) {
                // gifCam sits over the target at -ZDistance on z, plus the current shake vector.
                if (gameCam.Target) { // Follow target, in case it's disabled
					var pos = gameCam.Target.transform.position;
					pos.z = -gameCam.ZDistance;
					gifCam.transform.position = pos + gameCam.shakeVector;
                } else // AT and OT share the same transform
                {
                    gifCam.transform.position = gameCam.cam.transform.position;
                }
            } else {
                var aimMouse = gameCam.aimCenterVector;
                // Aim is divided by the screen size and clamped to -1..1 on each axis.
                aimMouse.x = Mathf.Clamp( aimMouse.x / Screen.width, -1f, 1f );
                aimMouse.y = Mathf.Clamp( aimMouse.y / Screen.height, -1f, 1f );

                // The crop is centred, then shifted against the aim: with Scale 0.5 the base
                // offset is 0.25 per axis, and an aim of (1, 0) moves it to (0.125, 0.25).
                var offset = Vector2.one * 0.5f * (1f - Scale);
                offset -= aimMouse * 0.25f * (1f - Scale);
                var recorder = Camera.main.GetComponent<ProGifRecorderComponent>();
                if (recorder)
                    recorder.SetScaleAndOffset( Vector2.one * Scale, offset );
            }

        }

		// Below 51 fps a frame counts as slow; after more than 500 net slow frames tooSlow is set,
		// and recording stops through the check above. Fast frames pay the count back only one at
		// a time, and nothing here clears tooSlow.
		if(1/Time.deltaTime < 51) {
			tooSlowCount++;
			if(tooSlowCount > 500) {
				SetStatus("Too low FPS for GIF recording", 3.8f);
				tooSlow = true;
			}
		}
		else {
			if(tooSlowCount > 0)
				tooSlowCount--;
		}

	}

	/// <summary>
	/// Cameras change with the scene, so recorders are rebuilt half a second after each load. When
	/// Maths.Random(2) is 0 the music hint shows; otherwise level scenes with recording on get the
	/// save hint, e.g. "save last 5 seconds" for Duration 5.
	/// </summary>
	void OnSceneLoaded(Scene scene, LoadSceneMode mode) {
		Timing.RunCoroutine(DelayedSetupCamera());

		// GIF recording available
		if(Maths.Random(2) == 0)
			SetStatus("[F5] stop/play music", 3.8f);

		else if(scene.name.Contains(Global.LevelPrefix) && GraphicSettings.instance.GifRecording)
			SetStatus("[F3] save last " + Mathf.RoundToInt(Duration) + " seconds to GIF", 3.8f);

	}

	IEnumerator<float /*wait*/> DelayedSetupCamera() {
		yield return Timing.WaitForSeconds(0.5f);
		SetupCameras();
	}

	void SetupCameraRecorder(Camera cam) {
		var gifRecorder = cam.GetComponent<ProGifRecorderComponent>();
		gifRecorder.SaveFolder = Helper.GetDataPath() + "Gifs";
		if(!System.IO.Directory.Exists(gifRecorder.SaveFolder))
			System.IO.Directory.CreateDirectory(gifRecorder.SaveFolder);

		gifRecorder.SetOverrideFrameDelay(DelayScale);
	}

	public void SaveRecord(string cam) {
		// canSave goes false on a save and true again in OnPreProcessingDone, so key presses
		// during preprocessing are ignored.
		if(!canSave) {
			Debug.Log("Can't save waiting for preprocessing for " + lastSavedCam);
			return;
		}

		PGif.iGetRecorder(cam).recorderCom.m_EncodePlayMode = default(ProGifRecorderComponent.EncodePlayMode);
		PGif.iSaveRecord(cam);

		canSave = false;
		Debug.Log("Saved the recorder: " + cam);

		// Preview
		ShowPreview(cam, Duration * 1f);

		// Status
		SetStatus("Saving gif...", Duration * 1f);
		lastSavedCam = cam;
	}

	public void OnRecordProgress(float progress) {
	}

	public void OnRecordDurationMax() {
	}

	public void OnPreProcessingDone() {
		// Recording restarts on the camera that was last saved, and saving is allowed again.
		PGif.iResumeRecord(lastSavedCam);
		canSave = true;
	}

	public void OnFileSaveProgress(int id, float progress) {
		SetStatus("Saving gif... " + progress.ToString("P0"), 3.8f);
	}

	public void OnFileSaved(int id, string path) {
		Debug.Log("Saved gif to : " + path);

		SetStatus(path);
	}

	void SetStatus(string text, float durationSecs = 3.8f) {
		// Empty text hides the panel at once without starting a timer.
		if(string.IsNullOrEmpty(text)) {
			statusPanel.SetActive(false);
			return;
		}

		// The previous timer is killed so that only the newest message decides when the panel
		// hides.
		if(settimedstatus.IsValid) {
			Timing.KillCoroutines(settimedstatus);
		}
		settimedstatus = Timing.RunCoroutine(SetTimedStatus(text, durationSecs));
	}

	CoroutineHandle settimedstatus;
	IEnumerator<float> SetTimedStatus(string text, float durationSecs) {
		statusPanel.SetActive(true);
		statusText.text = text;
		yield return Timing.WaitForSeconds(durationSecs);
		statusPanel.SetActive(false);
	}

	CoroutineHandle settimedpreview;
	void ShowPreview(string cam, float durationSecs = 3f) {
		if(settimedpreview.IsValid) {
			Timing.KillCoroutines(settimedpreview);
		}
		settimedpreview = Timing.RunCoroutine(SetTimedPreview(cam, durationSecs));	
	}

	IEnumerator<float> SetTimedPreview(string cam, float durationSecs = 3f) {
		previewPanel.SetActive(true);
		// Plays the saved recorder's frames into previewImage until the wait below ends and the
		// panel hides.
		PGif.iPlayGif(PGif.iGetRecorder(cam), previewImage, "GifPreviewPlayer", progress => {
		});
		

		yield return Timing.WaitForSeconds(durationSecs);
		previewPanel.SetActive(false);
	}

	/// <summary>
	/// Fits destination inside its current size at the GIF's width/height ratio: from 200x200,
	/// ratio 2 gives 200x100, ratio 0.5 gives 100x200, and ratio 1 leaves it unchanged.
	/// </summary>
	void _SetDisplaySize(float gifWHRatio, Image destination) {
		var preferWidth = (int)destination.rectTransform.sizeDelta.x;
		var preferHeight = (int)destination.rectTransform.sizeDelta.y;
		var w = preferWidth;
		var h = preferHeight;
		if(gifWHRatio > 1f) {
			w = preferWidth;
			h = (int)(w / gifWHRatio);
		}
		else if(gifWHRatio < 1f) {
			h = preferHeight;
			w = (int)(h * gifWHRatio);
		}
		destination.rectTransform.sizeDelta = new Vector2(w, h);
	}
}
