/*
 * Shows a set of preset UI buttons beside an object, each remembering the object that opened it,
 * and turns a click into a Unity message. ShowButton creates the button through InGameUI and
 * records when it appeared. Update makes buttons clickable and removes all of them once the player
 * clicks elsewhere, presses Jets or moves the cursor too far away. OnButtonClicked maps the
 * selected UI object back to its preset and sends the preset's callback name. Start must run
 * before any button is shown, because it fetches the UI.
 */
using System;
using UberAudio;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public class ButtonsItem : Modifiable
{
	public ButtonPreset[] buttons;
	/// <summary>
	/// Distance in the button rect's local space beyond which the cursor dismisses all buttons.
	/// Zero or less turns the check off.
	/// </summary>
	public float removeButtonsCursorDistance = 150f;
	[NonSerialized] public string lastClickedCallback;

	protected InGameUI ui;
	[NonSerialized] public bool disabled = false;

	protected virtual void Awake()
	{
	}

	protected virtual void Start()
	{
		ui = InGameUI.instance;
	}

	protected virtual void OnDestroy()
	{
		ClearButtons();
	}

	protected virtual void Update()
	{
		foreach (ButtonPreset b in buttons)
		{
			// Buttons shown less than 0.5 s ago are left untouched, so input in that window
			// neither dismisses them nor changes their interactable state.
			if (b.button == null || Time.time - b.showTime < 0.5f)
			{
				continue;
			}
			b.button.button.interactable = b.interactable;
			Vector2 localPoint = b.button.rect.InverseTransformPoint(Input.mousePosition);
			// remove buttons if clicked away
			if ((Input.GetButton("Fire1") && GameCursor.instance.IsCursorEnabled())
				|| Input.GetButton("Jets")
				|| (removeButtonsCursorDistance > 0 && (b.button.rect.rect.center - localPoint).magnitude > removeButtonsCursorDistance)
			)
			{
				// One dismissal clears every preset, so the loop stops here.
				ClearButtons();
				return;
			}
		}
	}

	protected virtual void FixedUpdate()
	{
	}

	public void ClearButton(ButtonPreset b)
	{
		if (b.button != null)
		{
			ui.RemoveButton(b.button);
			b.button = null;
			b.caller = null;
		}
	}

	public void ClearButtons()
	{
		foreach (ButtonPreset b in buttons)
		{
			ClearButton(b);
		}
	}

	public void ShowButton(ButtonPreset b, GameObject caller, Vector2 offset)
	{
		if (b == null)
		{
			return;
		}
		if (b.button != null)
		{
			return;
		}
		ClearButton(b);
		b.caller = caller;
		b.button = ui.AddButton(transform, offset, gameObject.name + " button", "", OnButtonClicked, b.icon);
		b.showTime = Time.time;
		b.interactable = true;
	}

	public void ShowButton(ButtonPreset b, GameObject caller)
	{
		if (b == null)
		{
			return;
		}
		if (b.button != null)
		{
			return;
		}
		ClearButton(b);
		b.caller = caller;
		b.button = ui.AddButton(transform, b.offset, gameObject.name + " button", "", OnButtonClicked, b.icon);
		b.showTime = Time.time;
		b.interactable = true;

		Global.DebugLog("show " + b.callback + " " + b.offset);
	}

	public void ShowAllButtons(GameObject caller)
	{
		foreach (ButtonPreset b in buttons)
		{
			// Passes each preset's own offset. Presets already showing are left as they are.
			ShowButton(b, caller, b.offset);
		}
	}

	public ButtonPreset GetButtonForCallback(string callback)
	{
		foreach (ButtonPreset b in buttons)
		{
			if (b.callback == callback)
			{
				return b;
			}
		}
		return null;
	}

	public ButtonPreset GetButtonOfGameObject(GameObject go)
	{
		foreach (ButtonPreset b in buttons)
		{
			if (b.button != null && b.button.rect.gameObject == go)
			{
				return b;
			}
		}
		return null;
	}

	protected virtual void OnButtonClicked()
	{
		var active = GetButtonOfGameObject(EventSystem.current.currentSelectedGameObject);
		if (active != null && active.interactable)
		{
            // With callbackOnCaller, the stored caller receives the message with this object as
            // its argument. Otherwise the roles swap.
            GameObject caller = active.callbackOnCaller ? active.caller : gameObject;
            if (caller) // caller can be invalidated meanwhile
            {
                lastClickedCallback = active.callback;
                if (SendMessage(active.callback, active.callbackOnCaller ? gameObject : active.caller, caller))
                {
                    EventSystem.current.SetSelectedGameObject(null);
                }
            }
		}
	}

	public bool IsShowingButtons()
	{
		foreach (ButtonPreset b in buttons)
		{
			if (b.button != null)
			{
				return true;
			}
		}

		return false;
	}

	public bool SendMessage(string function, GameObject caller, GameObject buttonObject)
	{
		if (string.IsNullOrEmpty(function))
		{
			return false;
		}

		if (caller == null)
		{
			Debug.LogWarning("ButtonsItem: Caller not set");
			return false;
		}

		// Unity's GameObject.SendMessage calls every method with this name on the object's
		// components, passing caller as the single argument.
		buttonObject.SendMessage(function, caller);

		return false;
	}

	[Serializable]
	public class ButtonPreset
	{
		public Sprite icon;
		public string callback;
		public bool callbackOnCaller;
		public Vector2 offset;

		[NonSerialized] public bool interactable;
		[NonSerialized] public InGameUI.InGameButton button;
		[NonSerialized] public float showTime;
		[NonSerialized] public GameObject caller;
	}
}
