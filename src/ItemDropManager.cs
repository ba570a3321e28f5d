/*
 * Turns mob deaths and explicit requests into item drops. MobDied goes to CheckDrop and
 * BonusItemDropRequested goes to DropBonusItem. Each rolls a chance through ItemExtension before
 * DropMobItem looks up the enemy's item type, records the drop in statistics and calls DropItem.
 * ItemDropRequested calls DropItem directly. In simulation mode DropItem reports collection at
 * once; otherwise it spawns a pooled DropItem under the parent from the last InitialSpawn.
 */
using System.Collections.Generic;
using UnityEngine;

public class ItemDropManager : MonoBehaviour
{
    public PoolObject itemPool;
    /// <summary>
    /// When true, drops skip the pool and raise CollectItem immediately.
    /// </summary>
    [HideInInspector] public bool isSimulation = false;
    private Transform itemParent;
    public List<SessionItemUI> sessionItems;
    private DropItem item;

    void Start()
    {
        GameEvents.GameplayEvents.InitialSpawn += InitParent;
        GameEvents.CombatEvents.MobDied += CheckDrop;
        GameEvents.CombatEvents.ItemDropRequested += DropItem;
        GameEvents.CombatEvents.BonusItemDropRequested += DropBonusItem;
        GameEvents.GameplayEvents.InventoryCreated += Init;
    }

    private void OnDestroy()
    {
        GameEvents.GameplayEvents.InitialSpawn -= InitParent;
        GameEvents.CombatEvents.MobDied -= CheckDrop;
        GameEvents.CombatEvents.ItemDropRequested -= DropItem;
        GameEvents.CombatEvents.BonusItemDropRequested -= DropBonusItem;
        GameEvents.GameplayEvents.InventoryCreated -= Init;
    }

    public void InitParent(TileData tileData)
    {
        itemParent = tileData.itemParent;
    }

    public void Init(Transform parent)
    {
        sessionItems = new List<SessionItemUI>();
        for (int i = 0; i < parent.childCount; i++)
        {
            // A child without a SessionItemUI adds a null entry.
            sessionItems.Add(parent.GetChild(i).GetComponent<SessionItemUI>());
        }
    }

    public void CheckDrop(Mob mob)
    {
        if (EndingFinaleRuntime.SuppressProgressionRewards)
            return;

        if (ItemExtension.IsDropping())
        {
            DropMobItem(mob);
        }
    }

    private void DropBonusItem(Mob mob, float bonusDropChance)
    {
        if (EndingFinaleRuntime.SuppressProgressionRewards)
            return;

        // Null mobs and chests get no bonus roll; bosses are excluded later in DropMobItem.
        if (mob == null || mob is Chest)
            return;

        if (bonusDropChance <= 0f)
            return;

        if (!ItemExtension.IsDropping(bonusDropChance))
            return;

        DropMobItem(mob);
    }

    private void DropMobItem(Mob mob)
    {
        if (mob == null || mob is BossBase)
            return;

        ItemType type = EnemyExtension.GetItemDropType(mob.unitType);
        // Returns before statistics are recorded, so only actual drops are counted.
        if (type == ItemType.None)
            return;

        StatisticsExtension.RegisterEnemyItemDropped(mob.unitType, 1);
        DropItem(type, mob.aimPos.position);
    }

    public void DropItem(ItemType type, Vector3 worldPos)
    {
        // Checked again here because ItemDropRequested reaches DropItem without passing through
        // CheckDrop.
        if (EndingFinaleRuntime.SuppressProgressionRewards)
            return;

        if (type == ItemType.None)
            return;

        if (isSimulation)
        {
            GameEvents.GameplayEvents.CollectItem?.Invoke(type);
        }
        else
        {
            // itemParent is null until InitialSpawn has fired.
            item = itemPool.GetObjFromPool<DropItem>();
            item.gameObject.SetActive(true);
            item.Init(type, worldPos, itemParent);
        }
    }
}
