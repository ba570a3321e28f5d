/*
 * Inventory slot that shows one item's icon and count. Items the player lacks get a separate
 * material and no count. Clicking a slot hands its item to the popup's ItemSellUI, and Init does
 * the same while that panel has no item. Between Start and OnDestroy the slot listens to ItemSold
 * to refresh its count.
 */
using DG.Tweening;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Debug = UnityEngine.Debug;
using Utils.Extensions;

public class ItemUI : DefaultButton
{
    private PlayerItem item;
    private InventoryPopup popup;
    
    [Header("Item")]
    public Image icon;
    public TextMeshProUGUI count;
    public Material unknownItemMat;

    private void Start()
    {
        GameEvents.UpgradeEvents.ItemSold += UpdateItemCount;
    }

    private void OnDestroy()
    {
        GameEvents.UpgradeEvents.ItemSold -= UpdateItemCount;
    }

    public void UpdateItemCount(ItemType type)
    {
        if (item == null)
        {
            return;
        }

        if (item.type != type)
        {
            return;
        }
        
        // Re-reads the count from the stored item reference without fetching the item again.
        count.text = $"x{item.count.FormatBigNumber()}";
    }

    public void Init(InventoryPopup popup, ItemType type)
    {
        this.popup = popup;

        icon.sprite = ItemExtension.GetItemData(type).icon;
        if (!ItemExtension.HasItem(type))
        {
            icon.material = unknownItemMat;
            count.gameObject.SetActive(false);
            return;
        }

        item = ItemExtension.GetItem(type);
        count.text = $"x{item.count.FormatBigNumber()}";

        // Auto-selects only when the stock is above 1 and the sell panel is empty, so the first
        // such slot to initialize fills the panel.
        if(item.count > 1 && popup.itemSellUI.item.type == ItemType.None)
            SelectToSell();
    }

    public override void OnClick()
    {
        base.OnClick();
        SelectToSell();
    }

    public void SelectToSell()
    {
        // Skips unowned slots, where item stays null, and sold-out items.
        if (item == null || item.count == 0)
        {
            return;
        }
        
        popup.itemSellUI.SetItem(item.type);
    }
}
