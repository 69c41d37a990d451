/*
 * Draws UI icons over objects that carry configured tags and keeps them positioned on the canvas.
 * Each Icon setting holds a tag and its Tracked pairs of world object and created icon. Pairs are
 * added by a tag scan in Start, by object-created events and by a rescan after each non-additive
 * scene load; they are removed by object-destroyed events, and all of them are cleared on such
 * loads. Update moves each icon every frame and can clamp and rotate it, while FixedUpdate picks
 * its sprite and visibility from HUD state, alert tags, teams and flag capture state.
 */
using System.Collections.Generic;
using System.Collections;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.SceneManagement;


public class ScreenIcons : MonoBehaviour {

    /// <summary>
    /// Canvas rect that icon positions are computed in and clamped to.
    /// </summary>
    public RectTransform canvasRect;
    /// <summary>
    /// Parent for every created icon object.
    /// </summary>
    public Transform root;

    /// <summary>
    /// Inspector settings for one tracked tag; its flags are read every frame by Update or
    /// FixedUpdate.
    /// </summary>
    [System.Serializable]
    public class Icon
    {
        public string tag;
        public Sprite sprite;
        public Sprite spriteAlert;
        public Vector2 scale = Vector2.one;
        public bool hideOnScreen;
        public bool clampToEdges;
        public bool rotateTowards;
        public bool useTeamColors;
        /// <summary>
        /// If both dontShowOwnTeam and showOnlyOwnTeam are set, showOnlyOwnTeam wins because
        /// FixedUpdate evaluates it second.
        /// </summary>
        public bool dontShowOwnTeam;
        public bool showOnlyOwnTeam;

        /// <summary>
        /// Filled at runtime; AddExisting creates it before any event can add to it.
        /// </summary>
        [HideInInspector] public List<Tracked> tracked;
    }

    public List<Icon> icons;
    private Teams teams;

    public class Tracked
    {
        public GameObject trackedObject;
        public GameObject iconObject;
    }

	/// <summary>
	/// Objects that carry this tag blink between the alert sprite and the normal sprite.
	/// </summary>
	public static readonly string ALERT_TAG = "alert";

    void Awake()
    {
        // Registered before the dedicated check, so teams is still kept up to date; Unity does not
        // call Start on a disabled component, so dedicated servers never scan or listen for object
        // events.
        EventAggregator.AddListener(EventAggregator.Events.OnRulesReloaded, OnRulesLoaded);

        if (Net.IsDedicated)
        {
            enabled = false;
            return;
        }
    }

	void Start () {
        // The tag scan runs before the create and destroy listeners are added, so every tracked
        // list exists by the time an event arrives.
        SceneManager.sceneLoaded += OnSceneLoaded;
        AddExisting();

        EventAggregator.AddListener(EventAggregator.Events.StandardObjectCreated, OnCreateGameObject);
        EventAggregator.AddListener(EventAggregator.Events.StandardObjectDestroyed, OnDestroyGameObject);
    }

    void OnDestroy()
    {
        SceneManager.sceneLoaded -= OnSceneLoaded;

        EventAggregator.RemoveListener(EventAggregator.Events.StandardObjectCreated, OnCreateGameObject);
        EventAggregator.RemoveListener(EventAggregator.Events.StandardObjectDestroyed, OnDestroyGameObject);
        EventAggregator.RemoveListener(EventAggregator.Events.OnRulesReloaded, OnRulesLoaded);
    }

    void OnRulesLoaded(IGameEvent e)
    {
        if (this == null)
            return;

        // Null when the rules object has no Teams, which turns off the team filters in
        // FixedUpdate.
        teams = e.Sender.GetComponent<Teams>();
    }

    void Update () {
        // Positions are not updated while a level changes or while the game camera is off.
        if (icons == null || GamesCycle.ChangingLevel || !GameCamera.IsEnabled())
            return;

        foreach (Icon icon in icons)
        {
            if (icon.tracked == null)
                continue;

            foreach (Tracked item in icon.tracked)
            {
                if (item.trackedObject == null)
                    continue;

                RectTransform itemRect = item.iconObject.GetComponent<RectTransform>();
                Image itemImage = item.iconObject.GetComponent<Image>();

                Vector2 itemPos = Helper.WorldToCanvasPosition (item.trackedObject.transform.position, canvasRect);
                Rect itemRectXY = Helper.RectTransformToScreenSpace(itemRect);

                // Keeps the whole icon inside the canvas rect. With rect x at -960, width 1920 and
                // a 40-wide icon, a point at x = -1000 moves to -940.
                if (icon.clampToEdges)
                {
                    if (itemPos.x - itemRectXY.width / 2 < canvasRect.rect.x)
                    {
                        itemPos.x = canvasRect.rect.x + itemRectXY.width / 2;
                    }
                    else if (itemPos.x + itemRectXY.width / 2 > canvasRect.rect.x + canvasRect.rect.width)
                    {
                        itemPos.x = canvasRect.rect.x + canvasRect.rect.width - itemRectXY.width / 2;
                    }
                    if (itemPos.y - itemRectXY.height / 2 < canvasRect.rect.y)
                    {
                        itemPos.y = canvasRect.rect.y + itemRectXY.height / 2;
                    }
                    else if (itemPos.y + itemRectXY.height / 2 > canvasRect.rect.y + canvasRect.rect.height)
                    {
                        itemPos.y = canvasRect.rect.y + canvasRect.rect.height - itemRectXY.height / 2;
                    }
                }
                if (icon.rotateTowards)
                {
                    // Rotates about z by the angle of the camera-to-object direction in the xy
                    // plane.
                    Quaternion q = Quaternion.Euler (0, 0, (item.trackedObject.transform.position - GameCamera.instance.cam.transform.position).AsVector2().Angle());
                    itemRect.localRotation = q;
                }

                // Position and rotation are set here every frame; visibility is left to
                // FixedUpdate.
                itemRect.localPosition = itemPos;
            }
        }
	}

    void FixedUpdate()
    {
        if (icons == null || GamesCycle.ChangingLevel)
            return;

        foreach (Icon icon in icons)
        {
            if (icon.tracked == null)
                continue;

            foreach (Tracked item in icon.tracked)
            {
                if (item.trackedObject == null)
                    continue;

                Image itemImage = item.iconObject.GetComponent<Image>();
				
				bool playerControlled = Players.instance.GetLocalPlayerControlled () != null;
				// Icons are hidden when no locally controlled player exists, the HUD is off or the
				// tracked object is inactive.
				if (!playerControlled || Global.NoHUD || HUD.disableHUD || !item.trackedObject.activeInHierarchy) {
					itemImage.enabled = false;
					continue;
				}

				bool isAlert = item.trackedObject.HasTag(ALERT_TAG);
                Team team = item.trackedObject.GetComponentInChildren<Team>();
                int itemTeam = team != null ? team.Number : 0;
                // Both team numbers default to 0 when there is no Team component or no local
                // player.
                int localTeam = Players.instance.GetLocalPlayer() != null ? (int)Players.instance.GetLocalPlayer().props["team"] : 0;
                bool visible = true;

                if (icon.spriteAlert)
                {
                    if (isAlert)
                    {
                        // Alert objects blink: the alert sprite shows for the first 0.18 s of each
                        // 0.35 s cycle, so at t = 1.0 s (1.0 mod 0.35 = 0.30) the normal sprite
                        // shows. The continue skips every on-screen, team and flag check.
                        itemImage.sprite = Mathf.Repeat(Time.time, 0.35f) < 0.18f ? icon.spriteAlert : icon.sprite;
                        itemImage.enabled = true;
                        continue;
                    }
                    else
                    {
                        itemImage.sprite = icon.sprite;
                    }
                }
                if (icon.hideOnScreen)
                {
                    RectTransform itemRect = item.iconObject.GetComponent<RectTransform>();

                    Vector2 itemPos = Helper.WorldToCanvasPosition(item.trackedObject.transform.position, canvasRect);
                    Rect itemRectXY = Helper.RectTransformToScreenSpace(itemRect);

                    // Hides the icon when its position lies more than one full icon width and
                    // height inside every canvas edge.
                    if ((itemPos.x - itemRectXY.width / 1 > canvasRect.rect.x) && (itemPos.x + itemRectXY.width / 1 < canvasRect.rect.x + canvasRect.rect.width) && (itemPos.y - itemRectXY.height / 1 > canvasRect.rect.y) && (itemPos.y + itemRectXY.height / 1 < canvasRect.rect.y + canvasRect.rect.height))
                    {
                        item.iconObject.GetComponent<Image>().enabled = false;
                        continue;
                    }
                    visible = true;
                }

                // Team colors are applied only when the object has a Team component.
                if (icon.useTeamColors && team)
                {
                    itemImage.color = team.GetColor();
                }
                if (teams)
                {
                    if (icon.dontShowOwnTeam)
                    {
                        visible = !playerControlled || !teams.IsSameTeamAs(itemTeam, localTeam);
                    }
                    if (icon.showOnlyOwnTeam)
                    {
                        visible = !playerControlled || teams.IsSameTeamAs(itemTeam, localTeam);
                    }
                }

                // A flag icon that passed the team checks is shown only while the flag can be
                // captured.
                Flag flag = item.trackedObject.GetComponent<Flag>();
				if (flag && visible)
                {
                    visible = !playerControlled || flag.Capturable;
                }

                itemImage.enabled = visible;
            }
        }
    }

    void OnCreateGameObject(IGameEvent ev)
    {
        // Unity reports a destroyed component as equal to null, so callbacks after destruction are
        // ignored.
        if (this == null)
            return;

        // Adds an icon for each setting whose tag the new object carries, so one object can get
        // several icons.
        foreach (Icon icon in icons)
        {
            if (ev.Sender.HasTag(icon.tag))
            {
                AddIconObject (icon, ev.Sender);

            }
        }
    }

    void AddIconObject (Icon icon, GameObject go)
    {
        // Each tracked object gets a new icon object of its own.
        Tracked t = new Tracked()
        {
            trackedObject = go,
            iconObject = GetIconObject(icon)
        };
        icon.tracked.Add(t);
    }
    void OnDestroyGameObject(IGameEvent ev)
    {
        if (this == null)
            return;

        foreach (Icon icon in icons)
        {
            if (icon.tracked == null)
                continue;

            // Walks backwards so RemoveAt does not skip the next element; every pair for the
            // sender is removed and its icon destroyed.
            for (int i = icon.tracked.Count - 1; i >= 0; i--)
            {
                Tracked t = icon.tracked[i];
                if (t.trackedObject == ev.Sender)
                {
                    if (t.iconObject != null)
                        Destroy(t.iconObject);
                    icon.tracked.RemoveAt(i);
                }
            }
        }
    }

    GameObject GetIconObject(Icon icon)
    {
        // Named after the tag, parented under root and scaled by the setting's scale.
        GameObject go = new GameObject("Icon for " + icon.tag)
        {
            transform = { parent = root, localScale = icon.scale }
        };
        go.AddComponent<RectTransform> ();
        Image image = go.AddComponent<Image>();
        image.sprite = icon.sprite;
        // Icons take no raycasts, so they never block clicks on the UI beneath them.
        image.raycastTarget = false;
        return go;
    }

    void AddExisting()
    {
        foreach (Icon icon in icons)
        {
            // Lists are created once and kept; later scans only append to them.
            if (icon.tracked == null)
                icon.tracked = new List<Tracked>();

            foreach (GameObject go in GameObject.FindGameObjectsWithTag(icon.tag))
            {
                AddIconObject(icon, go);
            }
        }
    }
    /// <summary>
    /// Destroys every icon object and empties all lists, but keeps the list objects themselves.
    /// </summary>
    void RemoveAll()
    {
        for (int i = 0; i < icons.Count; i++)
        {
            for (int j = 0; j < icons[i].tracked.Count; j++)
            {
                if (icons[i].tracked[j].iconObject != null)
                    Destroy(icons[i].tracked[j].iconObject);
            }
            icons[i].tracked.Clear();
        }
    }
    
    void OnSceneLoaded (Scene scene, LoadSceneMode mode)
	{
        if (this == null)
            return;
		
		// Additive loads keep existing icons; a single-mode load clears them all and rescans.
		if (mode == LoadSceneMode.Additive)
			return;

        RemoveAll();
        StartCoroutine(DelayAddExisting());
	}
    IEnumerator DelayAddExisting()
    {
        // The rescan runs 0.1 seconds of scaled time after the load rather than inside the load
        // callback.
        yield return new WaitForSeconds(0.1f);
        AddExisting();
    }
}
