/*
 * Gives its object a child trigger BoxCollider2D tagged Draggable and sized to the object's render
 * bounds, which DesignerPrefabs finds under the mouse to select the parent.
 */
using System;
using UnityEngine;

public class DesignerDraggable : MonoBehaviour
{
    [NonSerialized]
    public Vector2 offset;
    BoxCollider2D draggableBox;
    [NonSerialized]
    public bool mirrored;

    void Awake()
    {
        BoxCollider2D box = new GameObject("draggable")
        {
            tag = "Draggable",
            transform = { parent = transform }
        }.AddComponent<BoxCollider2D>();
        box.isTrigger = true;
        draggableBox = box;
        UpdateBox(box);
    }

    void UpdateBox(BoxCollider2D box)
    {
        Bounds bounds = Helper.GetRenderBounds(gameObject);
        box.size = bounds.size;
        // offset keeps the bounds center as well.
        box.offset = offset = bounds.center;
    }
}
