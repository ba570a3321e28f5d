/*
 * Shows an item icon for a drop, dimmed with the unknown-item material when the drop is locked or
 * ItemExtension.HasItem is false.
 */
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

public class ItemDropUI : MonoBehaviour
{
    private static readonly Color LockedIconColor = Color.black;
    private static readonly Color HiddenKnownIconColor = new Color32(73, 73, 73, 255);

    public Image icon;
    public Material unknownItemMat;
    public void Init(ItemType type, bool isLocked = false)
    {
        var item = StateManager.ItemData.Items.FirstOrDefault(x => x.type == type);
        icon.sprite = item.icon;

        bool hasItem = ItemExtension.HasItem(type);
        // Locked drops are black if the item is not held and grey if it is; an unlocked item that
        // is held keeps the prefab's colour and material.
        if (isLocked)
        {
            icon.color = hasItem ? HiddenKnownIconColor : LockedIconColor;
            icon.material = unknownItemMat;
            return;
        }

        if (!hasItem)
        {
            icon.color = HiddenKnownIconColor;
            icon.material = unknownItemMat;
        }
    }
}
