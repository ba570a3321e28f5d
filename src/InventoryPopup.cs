/*
 * Shows the player's items by creating one ItemUI per entry in StateManager.ItemData.Items under
 * content, each linked back to this popup. Show moves the popup to the first sibling, opens it,
 * fills the list and opens the inventory tutorial if the player has not completed it.
 */
using UnityEngine;
using UnityEngine.UI;

public class InventoryPopup : Popup
{
    public GameObject itemUIPrefab;
    public Transform content;
    public ItemSellUI itemSellUI;

    public override void Show()
    {
        transform.SetAsFirstSibling();
        base.Show();
        InitItems();

        if (!StateManager.PlayerData.PlayerTutorials.Contains(TutorialType.Inventory))
        {
            OpenTutorial();
            return;
        }
    }

    public void OpenTutorial()
    {
        // Opens the tutorial only when no tutorial popup is already open, so repeated calls don't
        // stack a second one.
        if (Viewers.IsNull(ViewerType.TutorialPopup))
            Viewers.Popups.TutorialPopup().Show(TutorialType.Inventory, null);
    }

    public void InitItems()
    {
        for (int i = 0; i < StateManager.ItemData.Items.Count; i++)
        {
            var ui = Instantiate(itemUIPrefab, content);
            var items = ui.GetComponent<ItemUI>();
            items.Init(this, StateManager.ItemData.Items[i].type);
        }
    }
}
