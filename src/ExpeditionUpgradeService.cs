/*
 * Computes expedition upgrade values, level caps and prices, and performs purchases. Definitions
 * come from the upgrade data on StateManager, and levels come from the expedition state. Cost
 * tiers sit end to end, each covering the levels from one past the previous tier's maxLevel up to
 * its own. TryPurchase runs CanPurchase, GetNextCost and the coin purchase before raising the
 * stored level by one.
 */
using UnityEngine;
using Utils.Ascension;
using Utils.Coins;

public static class ExpeditionUpgradeService
{
    public static ExpeditionUpgradeDefinition GetDefinition(ExpeditionUpgradeType type)
    {
        return StateManager.ExpeditionUpgradeData != null ? StateManager.ExpeditionUpgradeData.GetDefinition(type) : null;
    }

    public static int GetLevel(ExpeditionState state, ExpeditionUpgradeType type)
    {
        return state?.Upgrades != null ? state.Upgrades.GetLevel(type) : 0;
    }

    public static float GetCurrentValue(ExpeditionState state, ExpeditionUpgradeType type)
    {
        ExpeditionUpgradeDefinition definition = GetDefinition(type);
        // Without a definition, each type falls back to a fixed value instead of a level-based
        // one.
        if (definition == null)
        {
            switch (type)
            {
                case ExpeditionUpgradeType.CoinMultiplier:
                    return 1f;
                case ExpeditionUpgradeType.RewardCooldown:
                    return 2f;
                case ExpeditionUpgradeType.ChestDropRate:
                    return 2f;
                default:
                    return 0f;
            }
        }

        // For example, startValue 1 and valueStep 0.25 at level 2 give 1.5; a purchased
        // DistantRiches node then adds its first value as a percent, so 20 adds 0.2.
        float value = definition.startValue + (GetLevel(state, type) * definition.valueStep);
        if (type == ExpeditionUpgradeType.CoinMultiplier && AscensionExtension.IsPurchased(AscensionNodeType.DistantRiches))
        {
            float[] values = AscensionExtension.GetNode(AscensionNodeType.DistantRiches)?.values;
            if (values != null && values.Length > 0)
                value += values[0] / 100f;
        }

        return Mathf.Max(0f, value);
    }

    /// <summary>
    /// The cap is the highest maxLevel among non-null tiers, not their sum, and with no usable
    /// tiers it is 0.
    /// </summary>
    public static int GetMaxLevel(ExpeditionUpgradeDefinition definition)
    {
        if (definition == null)
            return 0;

        int maxLevel = 0;
        bool hasTier = false;
        if (definition.costTiers != null)
        {
            for (int i = 0; i < definition.costTiers.Count; i++)
            {
                ExpeditionUpgradeCostTier tier = definition.costTiers[i];
                if (tier == null)
                    continue;

                hasTier = true;
                maxLevel = Mathf.Max(maxLevel, tier.GetMaxLevel());
            }
        }

        return hasTier ? maxLevel : 0;
    }

    public static bool IsMaxLevel(ExpeditionState state, ExpeditionUpgradeType type)
    {
        ExpeditionUpgradeDefinition definition = GetDefinition(type);
        // A missing definition counts as maxed, which blocks both pricing and purchase.
        if (definition == null)
            return true;

        return GetLevel(state, type) >= GetMaxLevel(definition);
    }

    public static Balance GetNextCost(ExpeditionState state, ExpeditionUpgradeType type)
    {
        ExpeditionUpgradeDefinition definition = GetDefinition(type);
        if (definition == null || IsMaxLevel(state, type))
            return null;

        int currentLevel = GetLevel(state, type);
        ExpeditionUpgradeCostTier tier = GetCostTier(definition, currentLevel);
        if (tier == null || tier.cost == null)
            return null;

        // Cost grows only within the current tier: with tiers ending at 4 and 9, a base cost of
        // 100 and growth of 1.25 for the second tier, level 6 is one step into it and costs
        // round(100 × 1.25) = 125.
        int tierStartLevel = GetTierStartLevel(definition, currentLevel);
        int tierLevel = Mathf.Max(0, currentLevel - tierStartLevel);
        int value = Mathf.Max(0, Mathf.RoundToInt(tier.cost.value * Mathf.Pow(tier.costGrowth, tierLevel)));
        return new Balance(tier.cost.type, value);
    }

    private static ExpeditionUpgradeCostTier GetCostTier(ExpeditionUpgradeDefinition definition, int level)
    {
        if (definition?.costTiers == null)
            return null;

        int minLevel = 0;
        for (int i = 0; i < definition.costTiers.Count; i++)
        {
            ExpeditionUpgradeCostTier tier = definition.costTiers[i];
            if (tier == null)
                continue;

            // A tier whose maxLevel is below the running start is clamped to that start, so it
            // covers exactly one level; null tiers are skipped and take no range.
            int maxLevel = Mathf.Max(minLevel, tier.GetMaxLevel());
            if (level >= minLevel && level <= maxLevel)
                return tier;

            minLevel = maxLevel + 1;
        }

        return null;
    }

    /// <summary>
    /// Walks the same ranges as GetCostTier but returns the start of the matching range, or 0 when
    /// none matches.
    /// </summary>
    private static int GetTierStartLevel(ExpeditionUpgradeDefinition definition, int level)
    {
        if (definition?.costTiers == null)
            return 0;

        int minLevel = 0;
        for (int i = 0; i < definition.costTiers.Count; i++)
        {
            ExpeditionUpgradeCostTier tier = definition.costTiers[i];
            if (tier == null)
                continue;

            int maxLevel = Mathf.Max(minLevel, tier.GetMaxLevel());
            if (level >= minLevel && level <= maxLevel)
                return minLevel;

            minLevel = maxLevel + 1;
        }

        return 0;
    }

    public static bool CanPurchase(ExpeditionState state, ExpeditionUpgradeType type)
    {
        Balance nextCost = GetNextCost(state, type);
        // Needs a price, a coin of the price's type, and a balance of that coin at least equal to
        // the price.
        return nextCost != null
            && CoinExtension.HasCoin(nextCost.type)
            && CoinExtension.GetCoinValue(nextCost.type) >= nextCost.value;
    }

    public static bool TryPurchase(ExpeditionState state, ExpeditionUpgradeType type)
    {
        if (!CanPurchase(state, type))
            return false;

        Balance nextCost = GetNextCost(state, type);
        if (nextCost == null)
            return false;

        CoinExtension.Purchase(new Cost(nextCost.type, nextCost.value));
        // Coins are deducted before the level rises, and the level read here is the one from
        // before the purchase, so each successful call adds exactly one level.
        state.Upgrades.SetLevel(type, GetLevel(state, type) + 1);
        return true;
    }
}
