/*
 * Actions are collected with Add2DIcon or Add3DIcon and turned into scene objects only by
 * PopulateMenu, so it must run again after the action list changes. While the menu is active,
 * HandleSelectorMovement maps the mouse offset from screen centre to an action index and Click
 * fires that action. ActivateMenu and DisableMenu each open a timed animation window, so IsVisible
 * stays true for animationSecs after disabling.
 */
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Ring of icons around the screen centre (weapons, emotes). The mouse direction selects an icon; a click
/// remembers its index in lastClickedTarget and sends the icon's message to its target.
/// </summary>
public class RadialMenu : MonoBehaviour {
    public static RadialMenu instance;

    public class Action {
        public string name;
        public Sprite icon;
        public GameObject model;
        public GameObject target;
        public string message;
        public Tran? tran;
    }

    [System.NonSerialized]
    public List<Action> actions = new List<Action>();
    public float itemDistanceRadius = 5f;
    public float itemScale = 1f;
    public float animationSecs = 0.2f;
    public float deadZonePixels = 20f;
    public Transform itemsHolder;
    public Renderer ring;
    [HideInInspector]
    public int lastClickedTarget = -1;
    [HideInInspector]
    public bool isAnimating;

    bool active;
    int selected = -1;
    float animationStart;
    readonly List<GameObject> items = new List<GameObject>();

    void Awake() {
        // The singleton is claimed only when this is the sole active RadialMenu found at Awake;
        // with two present, neither sets instance.
        if (FindObjectsOfType<RadialMenu>().Length == 1) {
            instance = this;
        }
        if (!itemsHolder) {
            itemsHolder = transform;
        }
    }

    void OnDestroy() {
        if (instance == this) {
            instance = null;
        }
    }

    void Update() {
        // Unscaled time keeps the animation window running while the game's time scale is zero,
        // e.g. when paused.
        isAnimating = Time.unscaledTime - animationStart < animationSecs;
    }

    public void ClearActions() {
        actions.Clear();
    }

    public void Add2DIcon(string name, Sprite icon, GameObject target, string message) {
        actions.Add(new Action { name = name, icon = icon, target = target, message = message });
    }

    public void Add3DIcon(string name, GameObject model, GameObject target, string message, Tran tran) {
        actions.Add(new Action { name = name, model = model, target = target, message = message, tran = tran });
    }

    public void SetRingMaterial(Material material) {
        if (ring) {
            ring.sharedMaterial = material;
        }
    }

    /// <summary>Places one item an action on the ring, clockwise from the top.</summary>
    public void PopulateMenu() {
        foreach (var item in items) {
            Destroy(item);
        }
        items.Clear();
        for (int i = 0; i < actions.Count; i++) {
            var a = actions[i];
            var item = new GameObject(string.IsNullOrEmpty(a.name) ? "Item" + i : a.name);
            item.transform.SetParent(itemsHolder, false);
            // Item 0 sits at 90 degrees (the top), and each next item steps clockwise; with 4
            // actions, i=1 gives 0 degrees (right) and i=2 gives -90 (bottom).
            float angle = (90f - i * 360f / actions.Count) * Mathf.Deg2Rad;
            item.transform.localPosition = new Vector3(Mathf.Cos(angle), Mathf.Sin(angle)) * itemDistanceRadius;
            item.transform.localScale = Vector3.one * itemScale;
            if (a.tran.HasValue) {
                Tran tran = a.tran.Value;
                // The optional Tran is applied on top of the ring layout: its position is an
                // offset, and its scale multiplies itemScale.
                item.transform.localPosition += tran.position;
                item.transform.localRotation = Quaternion.Euler(tran.angles);
                item.transform.localScale = Vector3.Scale(item.transform.localScale, tran.scale);
            }
            if (a.icon) {
                item.AddComponent<SpriteRenderer>().sprite = a.icon;
            }
            items.Add(item);
        }
    }

    public void ActivateMenu() {
        active = true;
        // Clearing the selection means a click before the mouse leaves the dead zone does nothing.
        selected = -1;
        StartAnimation();
    }

    public void DisableMenu() {
        // The fade only restarts on a change from active to inactive, so repeated calls don't
        // extend it.
        if (active) {
            StartAnimation();
        }
        active = false;
    }

    void StartAnimation() {
        animationStart = Time.unscaledTime;
        isAnimating = true;
    }

    public bool IsActive() {
        return active;
    }

    public bool IsVisible() {
        return active || isAnimating;
    }

    /// <summary>Selects the item in the direction of the mouse from the screen centre.</summary>
    public void HandleSelectorMovement() {
        if (actions.Count == 0) {
            return;
        }
        Vector2 dir = (Vector2)Input.mousePosition - new Vector2(Screen.width, Screen.height) * 0.5f;
        // Near the centre the previous selection is kept rather than cleared.
        if (dir.magnitude < deadZonePixels) {
            return;
        }
        float step = 360f / actions.Count;
        // Mouse straight right gives atan2 0, so fromTop is 90 and with 4 actions the index is 1,
        // the right item. Just left of the top gives about -10, which Repeat turns into 350, which
        // rounds to 4, and the modulo wraps that to 0.
        float fromTop = Mathf.Repeat(90f - Mathf.Atan2(dir.y, dir.x) * Mathf.Rad2Deg, 360f);
        selected = Mathf.RoundToInt(fromTop / step) % actions.Count;
    }

    public void Click() {
        // The bounds check also covers actions cleared after an index was selected.
        if (!active || selected < 0 || selected >= actions.Count) {
            return;
        }
        lastClickedTarget = selected;
        var a = actions[selected];
        if (a.target && !string.IsNullOrEmpty(a.message)) {
            a.target.SendMessage(a.message, SendMessageOptions.DontRequireReceiver);
        }
    }
}
