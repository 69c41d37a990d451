/*
 * Turns on a marker sprite only over the character assigned to the local player, hiding it while
 * that character shows an emoticon. Assign and unassign events set a flag, and Update applies it
 * to the sprite each frame. Static helpers build or set up UIFollow indicators on the HUD canvas
 * with a label, an optional per-frame callback, an optional lifetime and a cleared sub-text.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;

[DisallowMultipleComponent]
public class PlayerIndicator : MonoBehaviour
{
    /// <summary>
    /// Set only by assign and unassign events that name this root's Controls and a local player.
    /// </summary>
    bool on = false;
    SpriteRenderer sprite;
	Controls controls;
	PlayerEmoticon emoticon;

    void Awake()
    {
        sprite = GetComponent<SpriteRenderer>();
        controls = transform.root.GetComponent<Controls>();
        emoticon = transform.root.GetComponentInChildren<PlayerEmoticon>();
        EventAggregator.AddListener(EventAggregator.Events.Assign, OnPlayerAssigned);
        EventAggregator.AddListener(EventAggregator.Events.Unassign, OnPlayerUnassigned);
    }
    
    void OnDestroy()
    {
        EventAggregator.RemoveListener(EventAggregator.Events.Assign, OnPlayerAssigned);
        EventAggregator.RemoveListener(EventAggregator.Events.Unassign, OnPlayerUnassigned);
    }
    
    void Update()
    {
        if (!on)
        {
            sprite.enabled = false;
            return;
        }

		// hide when emoting
		if (emoticon.IsShowing())
		{
			sprite.enabled = false;
			return;
		}

        sprite.enabled = true;
    }

    void OnPlayerAssigned(IGameEvent e)
    {
		// Unity reports a destroyed component as equal to null, so a handler called after
		// destruction leaves at once.
		if (this == null)
		{
			return;
		}

        GlobalAssignPlayerEvent assigned = e as GlobalAssignPlayerEvent;
		if (assigned.Controls == controls && assigned.Player.IsLocal())
        {
            on = true;
        }
    }

    void OnPlayerUnassigned(IGameEvent e)
    {
		if (this == null)
		{
			return;
		}

        // Unassign events are read as the same assign event type as in OnPlayerAssigned.
        GlobalAssignPlayerEvent unassigned = e as GlobalAssignPlayerEvent;
        if (unassigned.Controls == controls && unassigned.Player.IsLocal())
        {
			on = false;
        }
    }

	public static TMP_Text AddIndicator(GameObject prefab, GameObject followObject, string text, System.Action<UIFollow> customUpdate = null, float timeOutSecs = 0)
	{
		Canvas canvas = HUD.instance.GetComponent<Canvas>();
		// The prefab is placed under the HUD canvas and needs a UIFollow on its root object.
		UIFollow newFollow = Object.Instantiate(prefab, canvas.transform).GetComponent<UIFollow>();
		return SetupIndicator(newFollow, followObject, text, customUpdate, timeOutSecs);
	}

	public static TMP_Text SetupIndicator(UIFollow follow, GameObject followObject, string text, System.Action<UIFollow> customUpdate = null, float timeOutSecs = 0)
	{
		TMP_Text textMesh = follow.GetComponentInChildren<TMP_Text>();
		// The label text may be absent; the method then returns null.
		if (textMesh)
		{
			textMesh.text = text;
			textMesh.enabled = true;
		}

		if (follow)
		{
			follow.Set(followObject);
		}

		if (customUpdate != null)
		{
			follow.customUpdate = customUpdate;
		}

		// A time of 0 or less leaves the indicator with no timed destruction.
		if (timeOutSecs > 0)
		{
			Destroy(follow.gameObject, timeOutSecs);
		}

		// A legacy Text child serves as sub-text: cleared here and set later through
		// SetIndicatorSubText.
		Text subText = follow.GetComponentInChildren<Text>();
		if (subText)
		{
			subText.text = "";
			subText.enabled = true;
		}

		follow.gameObject.SetActive(true);

		return textMesh;
	}

	public static void SetIndicatorSubText(UIFollow follow, string text)
	{
		Text subText = follow.GetComponentInChildren<Text>();
		if (subText)
		{
			subText.text = text;
		}
	}
}
