/*
 * Editor-only capture helper. Pressing A once hands the main camera to this script, which pans and
 * turns it and turns the sun every frame. Meanwhile a coroutine regenerates the map with a fresh
 * seed every second for a fixed number of rounds. Waypoint generation, the HUD and the Rules
 * object are switched off at start so only the generated terrain shows.
 */
using UnityEngine;
using Beebyte.Obfuscator;
using System.Collections.Generic;
using MEC;

public class GeneratorScreenshots : MonoBehaviour {
    Map map;
	Camera cam;

    public float rotate = 0f;
	public float horizontalMove = 0.4f;
	public float sunRotate = 0.03f;
	float delay = 1f;
	int rounds = 32;
	int round = 0;

    void Awake() {
        if( !Net.IsEditor )
            enabled = false;
    }

    void Start() {
		map = Map.instance;
		map.GetComponentInChildren<GenerateWaypoints>().enabled = false;
		Global.NoHUD = true;

		var rules = GameObject.FindGameObjectWithTag("Rules");
		if(rules) {
			rules.gameObject.SetActive(false);
		}
	}

    // Update is called once per frame
    bool started = false;
    void Update() {
        if (!started && Input.GetKeyDown(KeyCode.A)) {
			SetCam();
			started = true;
			// Game camera scripts are disabled so they stop overwriting the transform that is
			// moved below.
			foreach(BaseCamera baseCam in GameCamera.instance.transform.GetComponentsInChildren<BaseCamera>()) {
				baseCam.enabled = false;
			}
			Timing.RunCoroutine(Random());
			Timing.RunCoroutine(CameraMove());
		}

		if(started) {
			cam.transform.eulerAngles += new Vector3(0, rotate, 0);
			cam.transform.position += new Vector3(horizontalMove, 0, 0);
			RenderSettings.sun.transform.Rotate(new Vector3(sunRotate, 0, 0));
		}
       
    }
	
	IEnumerator<float> Random() {
		round = 0;
		while(round < rounds) {
			yield return Timing.WaitForSeconds(delay);
			map.Generate(++Map.RandomSeed);
			round++;
		}
	}

	IEnumerator<float> CameraMove() {
		yield return Timing.WaitForSeconds(delay);
		while(round < rounds) {
			yield return float.NegativeInfinity;
		}
	}

	void SetCam() {
		cam = Camera.main;

	}
}
