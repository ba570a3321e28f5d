/*
 * Serializable data for an expedition. ExpeditionState groups an unlock flag, an active flag, the
 * slot assignment and the upgrade levels. The definition and cost-tier classes hold designer-set
 * values that the upgrade service reads to compute upgrade values and prices. Constructors create
 * empty nested state, so callers can read Slot and Upgrades right away.
 */
using System;
using UnityEngine.Localization;
using System.Collections.Generic;
using UnityEngine;

[Serializable]
public class ExpeditionState
{
    public bool IsUnlocked;
    public bool IsActive;
    public ExpeditionSlotState Slot;
    public ExpeditionUpgradeState Upgrades;

    public ExpeditionState()
    {
        IsActive = false;
        Slot = new ExpeditionSlotState();
        Upgrades = new ExpeditionUpgradeState();
    }
}

[Serializable]
public class ExpeditionSlotState
{
    public HeroType AssignedHero;
    public DungeonRoomType SelectedRoomType;

    public ExpeditionSlotState()
    {
        AssignedHero = HeroType.None;
        SelectedRoomType = DungeonRoomType.None;
    }
}

[Serializable]
public class ExpeditionUpgradeState
{
    public int CoinMultiplierLevel;
    public int RewardCooldownLevel;
    public int ChestDropRateLevel;

    public ExpeditionUpgradeState()
    {
        CoinMultiplierLevel = 0;
        RewardCooldownLevel = 0;
        ChestDropRateLevel = 0;
    }

    /// <summary>
    /// Maps an upgrade type to its stored level, and any type without its own field reads as level
    /// 0.
    /// </summary>
    public int GetLevel(ExpeditionUpgradeType type)
    {
        switch (type)
        {
            case ExpeditionUpgradeType.CoinMultiplier:
                return CoinMultiplierLevel;
            case ExpeditionUpgradeType.RewardCooldown:
                return RewardCooldownLevel;
            case ExpeditionUpgradeType.ChestDropRate:
                return ChestDropRateLevel;
            default:
                return 0;
        }
    }

    /// <summary>
    /// Stores the level clamped to at least 0, so -3 is saved as 0, and types without a field are
    /// ignored.
    /// </summary>
    public void SetLevel(ExpeditionUpgradeType type, int level)
    {
        switch (type)
        {
            case ExpeditionUpgradeType.CoinMultiplier:
                CoinMultiplierLevel = UnityEngine.Mathf.Max(0, level);
                break;
            case ExpeditionUpgradeType.RewardCooldown:
                RewardCooldownLevel = UnityEngine.Mathf.Max(0, level);
                break;
            case ExpeditionUpgradeType.ChestDropRate:
                ChestDropRateLevel = UnityEngine.Mathf.Max(0, level);
                break;
        }
    }
}

[Serializable]
public class ExpeditionUpgradeCostTier
{
    /// <summary>
    /// The last upgrade level this tier covers, counted across all tiers rather than within this
    /// one; a negative value reads as 0 through GetMaxLevel.
    /// </summary>
    public int maxLevel;
    public Balance cost;
    /// <summary>
    /// The multiplier applied per level inside the tier: the base cost is multiplied by costGrowth
    /// raised to the level's offset from the tier start.
    /// </summary>
    public float costGrowth = 1.25f;

    public int GetMaxLevel()
    {
        return Mathf.Max(0, maxLevel);
    }
}

[Serializable]
public class ExpeditionUpgradeDefinition
{
    public ExpeditionUpgradeType type;
    public LocalizedString name;
    public float startValue = 1f;
    public float valueStep = 0.25f;
    public List<ExpeditionUpgradeCostTier> costTiers;
}
