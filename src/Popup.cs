/*
 * Provides one shared dialog for the scene. The popup window shows a plain message (optionally
 * closed by a timer or a condition), an OK box or a Yes/No box, and the input window asks for
 * text. Each show clears the previous dialog and callbacks before storing new ones. Enter and
 * Escape map onto the visible buttons in Update. ClearPopup stamps lastEscTime, and every button
 * handler and key is ignored for doubleKeyDelay after it, so a key press that closed or opened one
 * dialog does not answer the next.
 */
using System;
using System.Collections.Generic;
using Beebyte.Obfuscator;
using MEC;
using UnityEngine;
using UnityEngine.UI;

public class Popup : MonoBehaviour
{
	public static Popup instance;

	public static float doubleKeyDelay = 0.2f;

	[Header("Popup")]
	public GameObject popupWindow;

	public Button popupOKButton;

	public Button popupYESButton;

	public Button popupNOButton;

	public Text popupText;

	private Action PopupYesEvent;

	private Action PopupNoEvent;

	private Action PopupOKEvent;

	[Header("Input")]
	public GameObject inputWindow;

	public Button inputOKButton;

	public Button inputBackButton;

	public Text inputText;

	public InputField input;

	private Action InputBackEvent;

	private Action<string> InputOKEvent;

	private CoroutineHandle lastPopopWaitFunc;

	private float lastEscTime;

	[HideInInspector]
	public float lastPopupTime;

	private void Awake()
	{
		// The static instance is set only when this is the sole Popup in the scene.
		if (UnityEngine.Object.FindObjectsOfType<Popup>().Length == 1)
		{
			instance = this;
		}
	}

	private void OnDestroy()
	{
		instance = null;
		// Hands the instance to another remaining Popup, skipping this one, which may still be
		// found while it is being destroyed.
		foreach (Popup popup in UnityEngine.Object.FindObjectsOfType<Popup>())
		{
			if (popup != this)
			{
				instance = popup;
			}
		}
	}

	private void Start()
	{
		popupWindow.SetActive(false);
		inputWindow.SetActive(false);
	}

	private void Update()
	{
		if (!IsOpen() || !(Time.realtimeSinceStartup - lastEscTime > doubleKeyDelay))
		{
			return;
		}
		// Enter confirms through Yes, OK or input OK. Escape below answers No, OK or input Back,
		// so an OK box closes with either key.
		if (Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.KeypadEnter))
		{
			if (popupYESButton.gameObject.activeInHierarchy)
			{
				OnPopupYES();
			}
			if (popupOKButton.gameObject.activeInHierarchy)
			{
				OnPopupOK();
			}
			if (inputOKButton.gameObject.activeInHierarchy)
			{
				OnInputOK();
			}
		}
		if (Input.GetKeyDown(KeyCode.Escape))
		{
			if (popupNOButton.gameObject.activeInHierarchy)
			{
				OnPopupNO();
			}
			if (popupOKButton.gameObject.activeInHierarchy)
			{
				OnPopupOK();
			}
			if (inputBackButton.gameObject.activeInHierarchy)
			{
				OnInputBack();
			}
		}
	}

	public bool IsOpen()
	{
		return popupWindow.activeInHierarchy || inputWindow.activeInHierarchy;
	}

	private IEnumerator<float> WaitForPopup(float durationSecs, Action onDurationEnd)
	{
		// Real time is used, so the duration is unaffected by time scale.
		float durationEnd = Time.realtimeSinceStartup + durationSecs;
		while (Time.realtimeSinceStartup < durationEnd)
		{
			// Holding Escape ends the wait early only when a callback is waiting to run.
			if (onDurationEnd != null && Input.GetKey(KeyCode.Escape))
			{
				break;
			}
			// MEC treats NegativeInfinity as a wait of one frame.
			yield return float.NegativeInfinity;
		}
		popupWindow.SetActive(false);
		onDurationEnd?.Invoke();
	}

	private IEnumerator<float> WaitForPopup(Func<bool> failFunc)
	{
		// The message stays up as long as the condition returns true.
		while (failFunc())
		{
			yield return float.NegativeInfinity;
		}
		popupWindow.SetActive(false);
	}

	private void PopupInit(string text, bool OK, bool YESNO)
	{
		// Kills any timed or conditional close still running, and restarts the key guard window.
		ClearPopup();
		popupWindow.SetActive(true);
		popupText.text = text;
		PopupOKEvent = (PopupNoEvent = (PopupYesEvent = null));
		popupOKButton.gameObject.SetActive(OK);
		popupYESButton.gameObject.SetActive(YESNO);
		popupNOButton.gameObject.SetActive(YESNO);
		lastPopupTime = Time.realtimeSinceStartup;
		Debug.Log("Popup: " + text);
		// Forces layout now, so the new text and buttons are sized this frame.
		Canvas.ForceUpdateCanvases();
	}

	public void ClearPopup()
	{
		Timing.KillCoroutines(lastPopopWaitFunc);
		popupWindow.SetActive(false);
		lastEscTime = Time.realtimeSinceStartup;
	}

	public void ClearPopupIfNonModal()
	{
		// Only plain messages are cleared, while OK and Yes/No boxes stay open.
		if (!popupOKButton.gameObject.activeInHierarchy && !popupYESButton.gameObject.activeInHierarchy && !popupNOButton.gameObject.activeInHierarchy)
		{
			ClearPopup();
		}
	}

	public void Show(string text, float durationSecs = 0f, Action onDurationEnd = null)
	{
		Timing.KillCoroutines(lastPopopWaitFunc);
		PopupInit(text, OK: false, YESNO: false);
		// A duration of 0 leaves the message up until something clears it.
		if (durationSecs > 0f)
		{
			lastPopopWaitFunc = Timing.RunCoroutine(WaitForPopup(durationSecs, onDurationEnd));
		}
	}

	public void Show(string text, Func<bool> failFunc)
	{
		Timing.KillCoroutines(lastPopopWaitFunc);
		PopupInit(text, OK: false, YESNO: false);
		if (failFunc != null)
		{
			lastPopopWaitFunc = Timing.RunCoroutine(WaitForPopup(failFunc));
		}
	}

	public void ShowOK(string text, Action onOK = null)
	{
		PopupInit(text, OK: true, YESNO: false);
		// Callbacks are assigned after PopupInit because PopupInit resets them to null.
		PopupOKEvent = onOK;
	}

	public void ShowYesNo(string text, Action onYes, Action onNo)
	{
		PopupInit(text, OK: false, YESNO: true);
		PopupYesEvent = onYes;
		PopupNoEvent = onNo;
	}

	[SkipRename]
	public void OnPopupOK()
	{
		if (!(Time.realtimeSinceStartup - lastEscTime < doubleKeyDelay))
		{
			popupWindow.SetActive(false);
			PopupOKEvent?.Invoke();
		}
	}

	[SkipRename]
	public void OnPopupYES()
	{
		if (!(Time.realtimeSinceStartup - lastEscTime < doubleKeyDelay))
		{
			popupWindow.SetActive(false);
			PopupYesEvent?.Invoke();
		}
	}

	[SkipRename]
	public void OnPopupNO()
	{
		if (!(Time.realtimeSinceStartup - lastEscTime < doubleKeyDelay))
		{
			popupWindow.SetActive(false);
			PopupNoEvent?.Invoke();
		}
	}

	public void TakeInput(string text, string defalt, Action<string> onOK, Action onBack = null)
	{
		InputInit(text, defalt);
		InputOKEvent = onOK;
		InputBackEvent = onBack;
	}

	private void InputInit(string text, string defalt)
	{
		ClearPopup();
		inputWindow.SetActive(true);
		inputText.text = text;
		// An empty default keeps whatever text the field already holds.
		if (!string.IsNullOrEmpty(defalt))
		{
			input.text = defalt;
		}
		InputOKEvent = null;
		InputBackEvent = null;
		// Input times use Time.time while popup ones use realtimeSinceStartup; the guard compares
		// against lastEscTime set from realtimeSinceStartup.
		lastPopupTime = Time.time;
		input.Select();
		Debug.Log("Input: " + text);
		Canvas.ForceUpdateCanvases();
	}

	[SkipRename]
	public void OnInputOK()
	{
		if (!(Time.realtimeSinceStartup - lastEscTime < doubleKeyDelay))
		{
			inputWindow.SetActive(false);
			InputOKEvent?.Invoke(input.text);
		}
	}

	[SkipRename]
	public void OnInputBack()
	{
		if (!(Time.realtimeSinceStartup - lastEscTime < doubleKeyDelay))
		{
			inputWindow.SetActive(false);
			InputBackEvent?.Invoke();
		}
	}
}
