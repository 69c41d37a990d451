/*
 * Lets the designer place and edit prefabs. FillList adds one list entry per non-null prefab.
 * Clicking an entry instantiates that prefab, which follows the mouse as dragPrefab until the left
 * button is held and is then recorded in added. A left click on a collider tagged Draggable
 * selects its parent, shown through a floating object menu whose delete, snap and background
 * controls act on the selection. While the transform gizmo is transforming, Update only clears
 * move.
 */
using RuntimeInspectorNamespace;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public class DesignerPrefabs : MonoBehaviour
{
    public GameObject[] prefabs;
    public ScrollableList choices;
    /// <summary>
    /// Instance following the mouse and not yet placed; a new choice destroys it before the next
    /// one is made.
    /// </summary>
    GameObject dragPrefab;
    /// <summary>
    /// Object picked by the last left click; cleared on release, delete or gizmo use.
    /// </summary>
    GameObject move;
    GameObject selected;
    List<GameObject> added = new List<GameObject>();

    Vector2 moveOffset;

    public GameObject objectMenu;
    public Button objectMenuDelete;
    public Text objectMenuCaption;
    public Toggle objectMenuSnap;
    public Toggle objectMenuBack;

    RectTransform canvasRect;
    // Start is called before the first frame update
    void Start()
    {
        FillList();
        objectMenu.SetActive(false);
        objectMenuDelete.onClick.AddListener(OnObjectMenuDeleteClicked);
        objectMenuSnap.onValueChanged.AddListener(OnObjectMenuSnapToggled);
        objectMenuBack.onValueChanged.AddListener(OnObjectMenuBackToggled);

        Canvas c = HUD.instance.GetComponent<Canvas>();
        canvasRect = c.GetComponent<RectTransform>();
    }

    // Update is called once per frame
    void Update()
    {
        if (DesignerControl.instance.transformGizmo && DesignerControl.instance.transformGizmo.isTransforming)
        {
            move = null;
            return;
        }

        bool overUI = Helper.GetUIUnderMouse().Count > 0;

        // The menu is shown whenever something is selected, even over UI, since the overUI check
        // comes later.
        objectMenu.SetActive(selected != null);

        if (selected)
        {
            objectMenuCaption.text = selected.name.ToUpper();
            // The toggles follow the selection each frame; setting isOn raises onValueChanged only
            // when the value changes, and the handler then writes back the same state.
            objectMenuSnap.enabled = selected.GetComponent<KeepOnGround>() != null;
            if (objectMenuSnap.enabled)
            {
                objectMenuSnap.isOn = selected.GetComponent<KeepOnGround>().enabled;
            }
            objectMenuBack.enabled = selected.HasTag("Platform");
            if (objectMenuBack.enabled)
            {
                objectMenuBack.isOn = selected.GetComponent<ForeOrBackground>().IsBackground();
            }
            RectTransform r = objectMenu.GetComponent<RectTransform>();
            // Eases 40% of the way each frame toward the canvas point above the object, raised by
            // twice the menu height in world units, so a height of 30 lifts it by 60.
            r.localPosition = Vector3.Lerp(r.localPosition, Helper.WorldToCanvasPosition(selected.transform.position + Vector3.up * r.sizeDelta.y * 2, canvasRect), 0.4f);
        }
        if (overUI)
        {
            return;
        }

        Vector2 pos = Helper.GetMousePosWorld();

        if (dragPrefab)
        {
            // The prefab tracks the mouse, and any frame with the left button held places it and
            // hands it to added.
            dragPrefab.transform.position = pos;
            // clicked on map, most likely
            if (Input.GetMouseButton((int)MouseButton.LeftMouse))
            {
                added.Add(dragPrefab);
                dragPrefab = null;
            }
            return;
        }

        if (move != null)
        {
            if (Input.GetMouseButtonUp((int)MouseButton.LeftMouse))
            {
                move = null;
            }
        }
        else
        {
            if (Input.GetMouseButtonDown((int)MouseButton.LeftMouse))
            {
                GameObject o = ConstructUtils.GetObjectFromPosition(pos, "Draggable", false);
                // The hit collider is the child made by DesignerDraggable, so its parent is the
                // object selected and moved.
                if (o && o.transform.parent)
                {
                    selected = move = o.transform.parent.gameObject;
                    moveOffset = o.transform.position.AsVector2() - pos;
                }
            }
        }
    }


    void FillList()
    {
        choices.Clear();

        for (int i = 0; i < prefabs.Length; i++)
        {
            GameObject p = prefabs[i];
            if (p == null)
            {
                continue;
            }
            ItemIcon itemIcon = p.GetComponent<ItemIcon>();
            // The label is title-cased and then upper-cased, so the entry object is renamed to the
            // raw prefab name, which OnChoiceClicked reads back.
            GameObject ch = CustomBattleSettings.EditChoiceItem(choices.Add(p.name.ToTitleCase().ToUpper()), itemIcon ? itemIcon.icon : null, "", OnChoiceClicked);
            ch.name = p.name;
        }
    }

    void OnChoiceClicked(bool toggle)
    {
        // The clicked list entry is the selected UI object, and its lower-cased name is the prefab
        // name used for the lookup; the toggle value is not used.
        GameObject current = EventSystem.current.currentSelectedGameObject;
        if (current)
        {
            if (dragPrefab)
            {
                Destroy(dragPrefab);
                dragPrefab = null;
            }
            string prefabPickName = current.name.ToLower();

            // The instance arrives through the callback, where it becomes the dragged prefab and
            // is prepared for the designer.
            Prefabs.instance.InstantiateFromPrefabName(prefabPickName, Vector3.zero, Vector3.zero, Vector3.zero, (r) =>
            {
                dragPrefab = r;
                MapObjects.PrepareDesignerObject(r, null);
            });
        }
    }

    void OnObjectMenuDeleteClicked()
    {
        if (selected == null)
        {
            return;
        }
        // Clearing move and selected hides the menu on the next Update.
        Destroy(selected);
        move = null;
        selected = null;
    }

    void OnObjectMenuSnapToggled(bool isOn)
    {
        if (selected == null)
        {
            return;
        }
        selected.GetComponent<KeepOnGround>().enabled = isOn;
    }

    void OnObjectMenuBackToggled(bool isOn)
    {
        if (selected == null)
        {
            return;
        }
        selected.layer = isOn ? (int)Layer.BackPlatform : (int)Layer.Platform;
    }
}
