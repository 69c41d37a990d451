/*
 * Shows who killed the local player: a panel slides in from above while stretching out
 * horizontally, waits, then slides back up and hides. SetStatus fills in the name, label and
 * colours, cancels any running slide and starts a new Slide coroutine on the MEC FixedUpdate
 * segment. While the panel grows and the killer has a controlled character, a disabled camera is
 * rendered by hand onto the mugshot image. A full (non-additive) scene load cancels the slide and
 * hides the panel.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using TMPro;

[DisallowMultipleComponent]
public class KillStatus : MonoBehaviour
{
	public static KillStatus instance;
	public bool on = true;
	public float slideSpeed = 0.08f;
	public float staySecs = 3.5f;

	public Color killColor = Color.red;
	public Color killedColor = Color.white;
	public RectTransform killerStatus;
	public TextMeshProUGUI labelText;
	public TextMeshProUGUI killerText;
	Vector3 initialPos;
	Vector3 hidePos;
	public float hideOffset = 800f;
    /// <summary>
    /// Handle of the running Slide; each new status and each full scene load kills it first, so
    /// only one slide moves the panel.
    /// </summary>
    MEC.CoroutineHandle slideHandle;

	public RectTransform killCamHolder;
	public RectTransform killCamImage;
	public Camera killCam;
	public float killCamLerp = 0.25f;
	Controls killerControlled;

	void Awake()
	{
		// only one instance in a scene
		if (FindObjectsOfType<KillStatus>().Length == 1)
		{
			// Set only when this is the sole KillStatus found; with duplicates the static is left
			// as it was.
			instance = this;
		}

		killerStatus.gameObject.SetActive(false);

		if (Net.IsDedicated)
		{
			this.enabled = false;
			return;
		}

		SceneManager.sceneLoaded += OnSceneLoaded;
	}

	void OnDestroy()
	{
		// release
		if (instance == this)
		{
			instance = null;
		}
	}

	void Start ()
	{
		initialPos = killerStatus.localPosition;
		// The hidden spot is hideOffset (800 by default) local units above the resting spot; z
		// becomes 0.
		hidePos = new Vector3(initialPos.x, initialPos.y + hideOffset);
		killerStatus.gameObject.SetActive(false);
	}
	
	void OnSceneLoaded(Scene scene, LoadSceneMode mode)
	{
		if (mode == LoadSceneMode.Additive)
		{
			return;
		}

		if (killerStatus)
		{
			MEC.Timing.KillCoroutines(slideHandle);
			killerStatus.gameObject.SetActive(false);
		}
	}

    public void SetStatus(Player killer, Player killed, float timeSecs, string label, Color labelColor)
    {
		// a length of 0 or less is ignored
		if (timeSecs <= 0f)
		{
			return;
		}

		if (Global.NoHUD || HUD.disableHUD || Net.IsDedicated || !on)
        {
            killerStatus.gameObject.SetActive(false);
            return;
        }

        // A null killer cancels any slide in progress and hides the panel.
        if(killer == null)
        {
            MEC.Timing.KillCoroutines(slideHandle);
            killerStatus.gameObject.SetActive(false);
            return;
        }

        killerText.text = killer.nick;
		labelText.text = label;
		labelText.color = labelColor;

		VertexGradient grad = killerText.colorGradient;
		grad.topLeft = killer.GetColor("jets");
		grad.topRight = killer.GetColor("jets");
		killerText.colorGradient = grad;
		
		killerText.color = grad.topRight;

		// HACK: want the mugshot gloating for a while
		killerControlled = killer.controlled;
		if (killerControlled)
		{
			// With a controlled killer the stay is stretched, e.g. 3.5 s becomes 5.25 s.
			timeSecs *= 1.5f;
		}

        MEC.Timing.KillCoroutines(slideHandle);
        slideHandle = MEC.Timing.RunCoroutine(Slide(slideSpeed, timeSecs), MEC.Segment.FixedUpdate);
	}

	IEnumerator<float> Slide(float speed, float timeTilHide)
	{
		float startTime = Time.time;
		killerStatus.gameObject.SetActive(true);
		killCamImage.gameObject.SetActive(false);
		killCam.enabled = false;
		killerStatus.localPosition = hidePos;

		Vector3 localScale = killerStatus.localScale;
		localScale.x = 0;
		killerStatus.localScale = localScale;

		// lerp in, shot mugshot lerp in + out
		while (killerStatus && killerStatus.localScale.x < 0.999f)
		{
			killerStatus.localPosition = Vector3.Lerp(killerStatus.localPosition, initialPos, speed);

			localScale = killerStatus.localScale;
			localScale.x = Mathf.Lerp(localScale.x, 1f, speed);
			killerStatus.localScale = localScale;

			// The kill cam is placed at the killer's center, pulled back to the game camera's z
			// distance and rendered by hand, since it was disabled above; this stops once scale x
			// reaches 0.99, after about 56 steps.
			if (killerControlled && localScale.x < 0.99)
			{
				Vector3 pos = killerControlled.GetComponent<StandardObject>().Center;
				pos.z = -GameCamera.instance.ZDistance;
				killCam.transform.position = pos;
				killCamImage.gameObject.SetActive(true);

				killCam.Render();
			}

			yield return MEC.Timing.WaitForOneFrame;
		}

		// stay
		while (Time.time - startTime < timeTilHide)
		{
			// Time is counted from startTime, so the slide-in counts toward timeTilHide.
			yield return MEC.Timing.WaitForOneFrame;
		}

		// lerp out
		while (killerStatus && killerStatus.localScale.x > 0.25f)
		{
			killerStatus.localPosition = Vector3.Lerp(killerStatus.localPosition, hidePos, speed);

			localScale = killerStatus.localScale;
			localScale.x = Mathf.Lerp(localScale.x, 0, speed);
			killerStatus.localScale = localScale;

			yield return MEC.Timing.WaitForOneFrame;
		}

		// The panel may have been destroyed while the coroutine waited, hence the null checks here
		// and in the loops.
		if (killerStatus)
		{
			killerStatus.gameObject.SetActive(false);
		}
	}
}
