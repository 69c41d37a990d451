/*
 * Each frame, moves a UI element toward the canvas position of a followed world object. That
 * position includes an offset that drifts by velocity and a vertical cosine bob. The element can
 * also blink its text and background for a while after Set is called. A customUpdate callback, if
 * set, runs in both Update and FixedUpdate. Start reads the Canvas from HUD.instance, so that
 * instance must already exist.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using System;

// Makes attached game object follow another object. Useful for FPS crosshair but also for healthbars and nameplates follow
// Can blink up to a time
// Follows offset
[RequireComponent(typeof(RectTransform))]
[DisallowMultipleComponent]
public class UIFollow : MonoBehaviour {
	public GameObject followObject;
    public Vector3 offset;
    public Vector3 velocity;
    public float floatSpeed = 0.1f;
    public float floatAmount = 0.1f;
    public float posLerp = 0.1f;
    public float blinkRateSecs;
	public float blinkOnStartSecs;
    private float timeCreated;
	private float lastBlinkTime;
    public Action<UIFollow> customUpdate;
	RectTransform canvasRect;
	RectTransform rect;
	[HideInInspector]public TMP_Text text;
	Image bg;

	void Awake () {
		rect = GetComponent<RectTransform>();
		text = GetComponentInChildren<TMP_Text>();
		bg = GetComponent<Image>();
	}

	void Start () {
		Canvas canvas = HUD.instance.GetComponent<Canvas>();
		canvasRect = canvas.GetComponent<RectTransform>();
		text.enabled = true;
		if(bg) bg.enabled = true;
	}

	public void Set(GameObject followObject){
		this.followObject = followObject;
		this.timeCreated = Time.time;
	}

	void FixedUpdate () {
        if(customUpdate!=null) customUpdate(this);

	}

	void Update () {
		if(followObject) {
            // With posLerp at 0.1 the element covers a tenth of the remaining gap each frame, so
            // it trails its target smoothly. The bob moves the target up and down by up to
            // floatAmount.
            rect.localPosition = Vector3.Lerp(rect.localPosition,
                                              Helper.WorldToCanvasPosition( followObject.transform.position + offset + new Vector3( 0, Mathf.Cos( Time.time*floatSpeed )*floatAmount, 0 ), canvasRect ),
                                              posLerp );
            offset += velocity*Time.deltaTime;
        }
        if(customUpdate != null)  customUpdate(this);
		if(blinkRateSecs>0) Blink();
    }

	private void Blink() {
		float timeIntro = Time.time - timeCreated;

		// Blinking runs only from 0.2 s after Set until blinkOnStartSecs. Outside that window both
		// text and background are forced visible, so the element never ends up hidden.
		if(timeIntro > 0.20f && timeIntro < blinkOnStartSecs) {
			if(Time.time - lastBlinkTime > blinkRateSecs) {
				text.enabled = !text.enabled;
				if(bg) bg.enabled = !bg.enabled;
				lastBlinkTime = Time.time;
			}
		} else {
			text.enabled = true;
			if(bg) bg.enabled = true;
		}
	}

    public void SetFont(TMP_FontAsset font){
        if(text) text.font = font;
    }
}
