/*
 * A list entry the user can drag between ScrollableList containers. Pressing on it moves it under
 * the canvas, and it then follows the mouse each frame. Releasing over a different list removes it
 * from the old list and adds it to the new one; otherwise it is re-added to its own list. A
 * release within removeSecs of the press counts as a click and, when canRemove is set, removes the
 * item and raises OnRemoved.
 */
using System;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Events;

[Serializable]
public class DraggableItemEvent : UnityEvent<DraggableItem> { }

public class DraggableItem : MonoBehaviour, IPointerDownHandler, IPointerUpHandler
{
    public Transform canvas;
    public ScrollableList list;
    public bool canRemove;
    public DraggableItemEvent OnRemoved;
    private RectTransform rectTransform;
    private bool dragging;
    private float dragTime;
    private float removeSecs = 0.2f;
    public object tagObject;

    private void Awake()
    {
        // Replaced at Awake, so listeners have to be added from code after that.
        OnRemoved = new DraggableItemEvent();
        rectTransform = GetComponent<RectTransform>();
    }

    private void Update()
    {
        if (dragging)
        {
            Vector3 mousePosition = Input.mousePosition;
            // Offset by half of sizeDelta: a 200 by 40 item sits 100,20 from the cursor.
            transform.position = mousePosition.AsVector2() + (rectTransform.sizeDelta * 0.5f);
        }
    }

    public void OnPointerDown(PointerEventData pointerEventData)
    {
        if (dragging || !enabled)
        {
            return;
        }

        var raycastResult = Helper.GetUIUnderMouse();
        foreach (var rr in raycastResult)
        {
            // A hit on the item or on one of its direct children starts the drag.
            if (rr.gameObject == gameObject || rr.gameObject.transform.parent.gameObject == gameObject)
            {
                rectTransform.SetParent(canvas.transform);
                dragging = true;
                dragTime = Time.time;
            }
        }
    }

    public void OnPointerUp(PointerEventData pointerEventData)
    {
        if (dragging)
        {
            GameObject newPrefab = rectTransform.gameObject;

            var raycastResult = Helper.GetUIUnderMouse();
            foreach (var rr in raycastResult)
            {
                ScrollableList newList = rr.gameObject.GetComponent<ScrollableList>();
                if (newList == null)
                {
                    newList = rr.gameObject.transform.parent.GetComponent<ScrollableList>();
                }

                // The first hit belonging to a different list wins. The new list receives a null
                // prefab, while the same list receives the item's own object.
                if (newList && list != newList)
                {
                    list.Remove(rectTransform);
                    list = newList;
                    newPrefab = null;
                    break;
                }
            }

            list.Add(rectTransform.gameObject.name, newPrefab);
            // Example: a release 0.15 s after the press, with removeSecs 0.2, removes the item
            // right after it was added.
            if (canRemove && Time.time - dragTime <= removeSecs)
            {
                list.Remove(rectTransform);
                InvokeRemove();
            }
            dragging = false;
        }
    }

    public void InvokeRemove()
    {
        if (OnRemoved != null)
            OnRemoved.Invoke(this);
    }
}
