/*
 * Lists the player's inventory items that enemies in the current room can drop, one slot per item,
 * and closes itself when there are none. RefreshForSession destroys the previous slots and
 * rebuilds them. Drop types come from the live enemy pool or, when that pool is empty, from the
 * configured room matching the player's room type.
 */
using UnityEngine;
using System.Linq;
using System.Collections.Generic;

public class SessionInventoryPopup : Popup
{
    public GameObject sessionItemUIPrefab;
    public Transform content;

    private RuntimeLayoutOptimizer layoutOptimizer;

    private void Awake()
    {
        layoutOptimizer = RuntimeLayoutOptimizer.GetOrAdd(content as RectTransform);
    }

    public override void Show()
    {
        base.Show();
    }

    public bool RefreshForSession()
    {
        ClearItems();
        return InitItems();
    }

    public bool InitItems()
    {
        HashSet<ItemType> availableDropTypes = GetAvailableSessionDropTypes();
        int itemCount = 0;

        // Create Item Slots
        for (int i = 0; i < StateManager.PlayerData.Inventory.Count; i++)
        {
            var item = StateManager.PlayerData.Inventory[i];
            // Slots follow inventory order. A type dropped by several enemies still produces one
            // slot per matching inventory entry.
            if(!availableDropTypes.Contains(item.type))
                continue;

            var slotObject = Instantiate(sessionItemUIPrefab, content);
            slotObject.GetComponent<SessionItemUI>().Init(item.type);
            itemCount++;
        }

        if(itemCount == 0)
        {
            CloseImmediately();
            return false;
        }

        layoutOptimizer?.RequestRebuild();

        // Listeners receive the content transform after the rebuild has been requested.
        GameEvents.GameplayEvents.InventoryCreated?.Invoke(content); 
        return true;
    }

    private void ClearItems()
    {
        // Destroy Slots
        for(var i=content.childCount-1; i>=0; i--) 
        {
            var child = content.GetChild(i).gameObject;
            // Deactivated before Destroy, which only takes effect at the end of the frame, so old
            // slots leave the layout before the new ones are added.
            child.SetActive(false);
            Destroy(child);
        }
    }

    private HashSet<ItemType> GetAvailableSessionDropTypes()
    {
        HashSet<ItemType> itemTypes = new();

        List<RoomEnemy> enemyPool = EnemyExtension.enemyPool;
        if(enemyPool == null || enemyPool.Count == 0)
        {
            var selectedRoom = StateManager.DungeonData?.Rooms?
                .FirstOrDefault(x => x.type == StateManager.PlayerData.RoomType);
            enemyPool = selectedRoom?.enemies;
        }

        if(enemyPool == null)
            return itemTypes;

        for(int i=0; i<enemyPool.Count; i++)
        {
            EnemyType enemyType = enemyPool[i].type;
            // Enemies with the default type, with no data entry or with a default item drop add
            // nothing.
            if(enemyType == default)
                continue;

            var enemyData = StateManager.EnemyData?.Enemies?
                .FirstOrDefault(x => x.type == enemyType);
            var itemType = enemyData?.defaultItemDrop?.type;
            if(itemType.HasValue && itemType.Value != default)
                itemTypes.Add(itemType.Value);
        }

        return itemTypes;
    }
}
