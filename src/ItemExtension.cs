/*
 * Handles the player's item inventory: finding owned entries, unlocking items with a zero count
 * and a cloned default price, selling for coins, spending on item costs and rolling drop chances.
 * An item counts as owned once it has an inventory entry, even with a count of 0.
 */
using System.Linq;
using UnityEngine;
using Utils.Coins;
using Utils.Skills;

public static class ItemExtension
{
    public static bool HasItem(ItemType type)
    {
        return StateManager.PlayerData.Inventory.Any(x => x.type == type);
    }

    public static PlayerItem GetItem(this ItemType type)
    {
        return HasItem(type) ? StateManager.PlayerData.Inventory.FirstOrDefault(x => x.type == type) : null;
    }

    public static Item GetItemData(this ItemType type)
    {
        return StateManager.ItemData.Items.FirstOrDefault(x => x.type == type);
    }

    /// <summary>
    /// Returns the player's stored drop chance for this enemy, but only once the enemy's drop item
    /// is in the inventory; otherwise it returns 0.
    /// </summary>
    public static float GetItemDropChance(Mob mob)
    {
        return HasItem(EnemyExtension.GetItemDropType(mob.unitType)) ? StateManager.PlayerData.Enemies.FirstOrDefault(x => x.type == mob.unitType).itemDrop.dropChance : 0f;
    }

    /// <summary>
    /// Writes into the given balance instead of returning: price times count times one plus the
    /// sell bonus, rounded. For example, price 5, count 3 and a 20 percent bonus give 18.
    /// </summary>
    public static void GetItemPrice(this Balance balance, ItemType type, int count)
    {
        float itemMultiplier = 1f + GetItemSellBonusRate();
        balance.value = Mathf.RoundToInt(GetItem(type).price.value * count * itemMultiplier);
    }

    /// <summary>
    /// The ItemValue shared value is in percent, so 20 becomes 0.2.
    /// </summary>
    public static float GetItemSellBonusRate()
    {
        return SkillExtension.GetSharedValue(SharedValueType.ItemValue).value / 100f;
    }

    /// <summary>
    /// Credits price.value as given, without recomputing it. Nothing changes if stock is short or
    /// the coin type is not held.
    /// </summary>
    public static void SellItem(ItemType type, int count, Balance price)
    {
        if (GetItem(type).count < count || !CoinExtension.HasCoin(price.type))
        {
            return;
        }

        GetItem(type).count -= count;
        CoinExtension.SetCoinBalance(price.type, CoinExtension.GetCoinBalance(price.type).value + price.value);
        StatisticsExtension.RegisterCoinCollected(price.type, price.value);

        GameEvents.UpgradeEvents.ItemSold?.Invoke(type);
    }

    /// <summary>
    /// Subtracts cost.count from an owned item; IsAffordable is the method that compares the count.
    /// </summary>
    public static void UseItem(this ItemCost cost)
    {
        if (!HasItem(cost.type))
        {
            return;
        }

        GetItem(cost.type).count -= cost.count;
    }

    public static void UnlockItem(ItemType type)
    {
        if (type == ItemType.None
            || HasItem(type))
        {
            return;
        }

        Item itemData = StateManager.ItemData.Items.FirstOrDefault(x => x.type == type);
        if (itemData == null)
        {
            return;
        }

        // The price goes through Clone's JSON round trip rather than reusing itemData.defaultPrice
        // directly.
        PlayerItem playerItem = new()
        {
            type = type,
            count = 0,
            price = CloneExtension.Clone(itemData.defaultPrice)
        };

        StateManager.PlayerData.Inventory.Add(playerItem);
    }

    public static bool IsAffordable(this ItemCost cost)
    {
        if (!HasItem(cost.type))
        {
            return false;
        }

        return GetItem(cost.type).count >= cost.count;
    }

    /// <summary>
    /// The integer Range gives luck from 0 to 99, so a chance of 25 succeeds for 25 of the 100
    /// values. Session values are used first; the player's shared value and then 0 are fallbacks.
    /// </summary>
    public static bool IsDropping()
    {
        float luck = UnityEngine.Random.Range(0, 100);
        float chance = StateManager.SessionData?.Values.ItemDropChance
            ?? StateManager.PlayerData.SharedValues.FirstOrDefault(x => x.type == SharedValueType.ItemDropChance)?.value
            ?? 0f;

        return luck < chance;
    }

    /// <summary>
    /// Same roll, with bonusChance added to the threshold.
    /// </summary>
    public static bool IsDropping(float bonusChance)
    {
        float luck = UnityEngine.Random.Range(0, 100);
        float chance = StateManager.SessionData?.Values.ItemDropChance
            ?? StateManager.PlayerData.SharedValues.FirstOrDefault(x => x.type == SharedValueType.ItemDropChance)?.value
            ?? 0f;

        return luck < chance + bonusChance;
    }
}
