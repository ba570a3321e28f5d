/*
 * Simulates one expedition encounter at a time for the hero and room in an ExpeditionState slot. A
 * coin type is rolled from the room's unlocked drop rates with guild tokens filtered out, and a
 * chest is rolled from the upgrade rate plus the bonus rate. ProduceReward turns an encounter into
 * a result holding one kill and one Balance. The coin value is the room's base drop amount scaled
 * by upgrade, bonus and room-bonus multipliers, and a rolled bonus can double it. Each entry point
 * checks CanSimulate and returns None or an empty result when the state cannot run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Utils.Coins;
using Utils.Progression;

public class ExpeditionSimulationService
{
    /// <summary>
    /// Reward factor applied to a chest encounter; plain encounters use 1.
    /// </summary>
    private const int ChestRewardMultiplier = 10;

    private ExpeditionState state;

    public ExpeditionSimulationService(ExpeditionState state)
    {
        SetState(state);
    }

    /// <summary>
    /// Swaps the state used by later reads; no values taken from it are cached.
    /// </summary>
    public void SetState(ExpeditionState state)
    {
        this.state = state;
    }

    /// <summary>
    /// Each call rolls again, so a preview need not match a later ProduceReward.
    /// </summary>
    public CoinType PreviewRewardType()
    {
        if (!CanSimulate())
        {
            return CoinType.None;
        }

        return RollRoomCoinType(state.Slot.SelectedRoomType);
    }

    /// <summary>
    /// The chest rate is a percentage: a roll from 0 to 100 at or under it makes a chest, so a rate
    /// of 100 or more always gives one. An encounter with no coin type is never a chest.
    /// </summary>
    public ExpeditionEncounter PreviewEncounter()
    {
        if (!CanSimulate())
        {
            return ExpeditionEncounter.None;
        }

        CoinType rewardType = RollRoomCoinType(state.Slot.SelectedRoomType);
        float chestDropRate = GetChestDropRate();
        bool isChest = rewardType != CoinType.None && UnityEngine.Random.Range(0f, 100f) <= chestDropRate;
        return new ExpeditionEncounter(rewardType, isChest, isChest ? ChestRewardMultiplier : 1);
    }

    /// <summary>
    /// Rolls a fresh encounter and rewards it in one step.
    /// </summary>
    public ExpeditionSimulationResult ProduceReward()
    {
        return ProduceReward(PreviewEncounter());
    }

    /// <summary>
    /// Gives the reward for a fixed coin type; the encounter is never a chest and its multiplier is
    /// 1.
    /// </summary>
    public ExpeditionSimulationResult ProduceReward(CoinType rewardType)
    {
        return ProduceReward(new ExpeditionEncounter(rewardType, false, 1));
    }

    /// <summary>
    /// Returns an empty result, with no kills and no rewards, when simulation is not possible or
    /// the encounter has no coin. For example, a value of 20, the chest multiplier of 10 and a
    /// DoubleReward hit give 400.
    /// </summary>
    public ExpeditionSimulationResult ProduceReward(ExpeditionEncounter encounter)
    {
        ExpeditionSimulationResult result = new ExpeditionSimulationResult();
        if (!CanSimulate() || encounter.RewardType == CoinType.None)
        {
            return result;
        }

        result.KillCount = 1;
        result.IsChest = encounter.IsChest;
        // Floored at 1 again because a default-constructed encounter struct carries 0.
        result.RewardMultiplier = Mathf.Max(1, encounter.RewardMultiplier);

        int rewardValue = GetRewardValue() * result.RewardMultiplier;
        if (ExpeditionBonusService.RollActiveBonus(state, ExpeditionBonusType.DoubleReward))
        {
            rewardValue *= 2;
        }

        result.Rewards.Add(new Balance(encounter.RewardType, rewardValue));
        return result;
    }

    /// <summary>
    /// Simulation needs an active state with a slot, an assigned hero, a chosen room, a positive
    /// coin multiplier and a positive reward-cooldown value.
    /// </summary>
    private bool CanSimulate()
    {
        if (state == null || !state.IsActive || state.Slot == null)
        {
            return false;
        }

        ExpeditionSlotState slot = state.Slot;
        return slot.AssignedHero != HeroType.None
            && slot.SelectedRoomType != DungeonRoomType.None
            && GetCoinMultiplier() > 0f
            && ExpeditionUpgradeService.GetCurrentValue(state, ExpeditionUpgradeType.RewardCooldown) > 0f;
    }

    /// <summary>
    /// Rolls against a running sum of unlocked rates, with negatives counted as 0; a roll equal to
    /// a boundary goes to the earlier coin. No room, no rates or a zero total gives None.
    /// </summary>
    private CoinType RollRoomCoinType(DungeonRoomType roomType)
    {
        DungeonRoom room = StateManager.DungeonData?.Rooms.FirstOrDefault(x => x.type == roomType);
        if (room?.coinDropRates == null)
        {
            return CoinType.None;
        }

        var unlockedRates = room.GetUnlockedCoinDropRates(IsExpeditionRewardCoin);
        float totalRate = 0f;
        for (int i = 0; i < unlockedRates.Count; i++)
        {
            totalRate += Math.Max(0f, unlockedRates[i].rate);
        }

        if (totalRate <= 0f)
        {
            return CoinType.None;
        }

        float roll = UnityEngine.Random.Range(0f, totalRate);
        float current = 0f;
        for (int i = 0; i < unlockedRates.Count; i++)
        {
            current += Math.Max(0f, unlockedRates[i].rate);
            if (roll <= current)
            {
                return unlockedRates[i].type;
            }
        }

        return CoinType.None;
    }

    /// <summary>
    /// Filter passed to the room's drop rates so that guild tokens are kept out of expedition
    /// rewards.
    /// </summary>
    private static bool IsExpeditionRewardCoin(CoinType coinType)
    {
        return coinType != CoinType.GuildToken;
    }

    /// <summary>
    /// Takes the drop value for the room's base amount with 0 as the second argument, multiplies it
    /// by the coin multiplier, rounds it and floors it at 0.
    /// </summary>
    private int GetRewardValue()
    {
        int coinDropValue = CoinExtension.GetCoinDropValue(GetRoomBaseCoinDropAmount(), 0f);
        float coinMultiplier = GetCoinMultiplier();
        return Mathf.Max(0, Mathf.RoundToInt(coinDropValue * coinMultiplier));
    }

    /// <summary>
    /// Uses the enum's default room when the state or slot is null. A missing room or a base amount
    /// below 1 gives 1.
    /// </summary>
    private float GetRoomBaseCoinDropAmount()
    {
        DungeonRoomType roomType = (state?.Slot?.SelectedRoomType).GetValueOrDefault();
        DungeonRoom room = StateManager.DungeonData?.Rooms.FirstOrDefault(x => x.type == roomType);
        return Mathf.Max(1f, room != null ? room.baseCoinDropAmount : 1f);
    }

    /// <summary>
    /// Upgrade value times one plus the summed bonus and room-bonus percentages. For example, an
    /// upgrade of 1.5 with 20 and 10 percent gives 1.5 × 1.3 = 1.95.
    /// </summary>
    private float GetCoinMultiplier()
    {
        float upgradeMultiplier = ExpeditionUpgradeService.GetCurrentValue(state, ExpeditionUpgradeType.CoinMultiplier);
        float bonusPercent = ExpeditionBonusService.GetActiveBonusValue(state, ExpeditionBonusType.CoinMultiplier);
        float roomBonusPercent = (state?.Slot?.SelectedRoomType).GetValueOrDefault().GetUnlockedRoomBonusValue(RoomBonusType.ExpeditionCoinBonus);
        return upgradeMultiplier * (1f + (bonusPercent + roomBonusPercent) / 100f);
    }

    /// <summary>
    /// Upgrade rate plus active bonus rate, both in percent.
    /// </summary>
    private float GetChestDropRate()
    {
        return ExpeditionUpgradeService.GetCurrentValue(state, ExpeditionUpgradeType.ChestDropRate)
            + ExpeditionBonusService.GetActiveBonusValue(state, ExpeditionBonusType.ChestDropRate);
    }
}

/// <summary>
/// Immutable description of one encounter; its constructor floors the multiplier at 1.
/// </summary>
[Serializable]
public readonly struct ExpeditionEncounter
{
    public readonly CoinType RewardType;
    public readonly bool IsChest;
    public readonly int RewardMultiplier;

    public ExpeditionEncounter(CoinType rewardType, bool isChest, int rewardMultiplier)
    {
        RewardType = rewardType;
        IsChest = isChest;
        RewardMultiplier = Mathf.Max(1, rewardMultiplier);
    }

    /// <summary>
    /// Encounter meaning nothing was rolled.
    /// </summary>
    public static ExpeditionEncounter None => new ExpeditionEncounter(CoinType.None, false, 1);
}

/// <summary>
/// Defaults to no kills, no chest, multiplier 1 and an empty reward list, which is what the early
/// returns hand back.
/// </summary>
[Serializable]
public class ExpeditionSimulationResult
{
    public int KillCount;
    public bool IsChest;
    public int RewardMultiplier;
    public List<Balance> Rewards;

    public ExpeditionSimulationResult()
    {
        KillCount = 0;
        IsChest = false;
        RewardMultiplier = 1;
        Rewards = new List<Balance>();
    }

    /// <summary>
    /// False for each empty result from the early returns.
    /// </summary>
    public bool HasRewards => Rewards.Count > 0;
}
