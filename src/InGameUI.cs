/*
 * Keeps screen-space buttons pinned to world transforms. AddButton instantiates a prefab, wires
 * its click callback and records the target transform and offset; each Update then repositions
 * every recorded button via Helper.WorldToCanvasPosition and hides them while the HUD is
 * suppressed. Clear, run in Awake and on each non-additive scene load, destroys the recorded
 * buttons and every child of buttonsRoot and roomsRoot.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.SceneManagement;
using System.Collections.Generic;
using System;

public class InGameUI : MonoBehaviour
{
    public static InGameUI instance;

    /// <summary>
    /// Handle returned by AddButton and taken by RemoveButton: the button, the transform it
    /// follows, the offset added to that transform's position, and the button's rect.
    /// </summary>
    public class InGameButton
    {
        public Button button;
        public Transform parent;
        public Vector2 offset;
        public RectTransform rect;
    }    
    [NonSerialized]
    public List<InGameButton> buttons = new List<InGameButton>();

    RectTransform canvasRect;

    public RectTransform root;
    public RectTransform buttonsRoot;
    public RectTransform roomsRoot;

    public GameObject buttonPrefab;

	void Awake()
	{	
		if (FindObjectsOfType<InGameUI>().Length == 1)
		{
			instance = this;
		}

		canvasRect = transform.root.GetComponent<RectTransform>();
		Clear();

		// On a dedicated server the list has already been cleared, and no scene-load listener is
		// added.
		if (Net.IsDedicated)
		{
			enabled = false;
			return;
		}

		SceneManager.sceneLoaded += OnSceneLoaded;
    }

	void OnDestroy()
	{
		if (instance == this)
		{
			instance = null;
		}

		SceneManager.sceneLoaded -= OnSceneLoaded;
    }

	void OnSceneLoaded(Scene scene, LoadSceneMode mode)
	{
		if (mode == LoadSceneMode.Additive)
		{
			return;
		}

		Clear();
    }

    void Update()
    {
        UpdateButtons();
    }

    /// <summary>
    /// An explicit prefab overrides buttonPrefab. It needs a Text, a Button and a direct child
    /// named Icon, and the icon is shown only when that child has an Image.
    /// </summary>
    public InGameButton AddButton(Transform parent, Vector2 offset, string name, string label, UnityEngine.Events.UnityAction clickCallback, Sprite spriteIcon, GameObject prefab = null)
    {
        // Buttons are parented next to buttonsRoot, not inside it; Clear destroys them through the buttons list.
        var go = GameObject.Instantiate(prefab ? prefab : buttonPrefab, buttonsRoot.transform.parent);
        go.name = name;
        var text = go.GetComponentInChildren<Text>();
        var button = go.GetComponentInChildren<Button>();
        var icon = go.transform.Find("Icon").GetComponent<Image>();
        text.text = label;
        button.onClick.AddListener(clickCallback);
        if (icon)
        {
            icon.sprite = spriteIcon;
            icon.enabled = true;
        }

        var b = new InGameButton();
        b.button = button;
        b.parent = parent;
        b.offset = offset;
        b.rect = button.GetComponent<RectTransform>();
        buttons.Add(b);

        return b;
    }

    /// <summary>
    /// Returns false for a null handle or a button already destroyed; otherwise it destroys the
    /// object and reports whether the handle was still listed.
    /// </summary>
    public bool RemoveButton(InGameButton button)
    {
        if (button == null || button.button == null)
        {
            return false;
        }

        Destroy(button.button.gameObject);
        return buttons.Remove(button);
    }

    void UpdateButtons()
    {
        foreach (var b in buttons)
        {
            b.button.gameObject.SetActive(!Global.NoHUD && !HUD.disableHUD);
            // Recomputed every frame so buttons follow moving targets.
            b.rect.localPosition = Helper.WorldToCanvasPosition(b.parent.position + b.offset.AsVector3(), canvasRect);
        }
    }

	void Clear()
	{
		foreach (var b in buttons)
		{
			if (b.button)
			{
				// Recorded buttons sit next to buttonsRoot, so the child sweeps below do not reach
				// them and they are destroyed here.
				Destroy(b.button.gameObject);
			}
		}
		buttons.Clear();

		if (buttonsRoot)
		{
			// Runs backwards because DestroyImmediate detaches each child at once, which would
			// shift later indices.
			for (int i = buttonsRoot.childCount - 1; i >= 0; i--)
			{
				DestroyImmediate(buttonsRoot.GetChild(i).gameObject);
			}
		}

		if (roomsRoot)
		{
			for (int i = roomsRoot.childCount - 1; i >= 0; i--)
			{
				DestroyImmediate(roomsRoot.GetChild(i).gameObject);
			}
		}
	}
}
