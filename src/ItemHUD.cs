/*
 * Shows a held item's count on the HUD every frame, but only while Set has given a positive
 * maximum, the holder is locally controlled, and the held slot matches slotType. The HUD colour
 * comes from count against maximum, and the item's child mesh and material are drawn with offset.
 */
using UnityEngine;

public class ItemHUD : Modifiable
{
    public HUD.Colors hudColors;

    int hudCount;
    int hudMaxCount;
    public ItemSlotType slotType;
    public Tran offset;

    // cache
    Item item;

    Mesh mesh;
    Material material;

    void Awake()
    {
        item = GetComponent< Item >();

        if (GetComponentInChildren<MeshFilter>())
        {
            mesh = GetComponentInChildren<MeshFilter>().mesh;
        }

        if (GetComponentInChildren<MeshRenderer>())
        {
            material = GetComponentInChildren<MeshRenderer>().material;
        }
    }

    void Update()
    {
        if (hudMaxCount > 0)
        {
            if (item.IsPicked() && item.IsHolderLocal())
            {
                if (item.GetHeldSlot() != null && item.GetHeldSlot().IsSlotType((int)slotType))
                {
                    HUD.instance.SetItem(hudCount.ToString(), HUD.GetColor(hudCount, hudMaxCount, hudColors), mesh, material, offset);
                }
            }
        }
    }

    /// <summary>
    /// A max of zero or less turns the HUD display off.
    /// </summary>
    public void Set(int count, int max)
    {
        hudCount = count;
        hudMaxCount = max;
    }
}
