/*
 * Drives the expedition idle loop. It binds to the player's saved ExpeditionState and keeps its
 * IsActive flag in step with the assigned hero, the chosen room and the upgrade-derived cooldown
 * and multiplier. While the expedition is active, a coroutine waits one reward cooldown per cycle,
 * asks ExpeditionSimulationService for the current encounter's rewards, and grants them as coins
 * and XP. Hero, room and upgrade changes update the state, recompute IsActive, restart the
 * coroutine, raise GameEvents and save. Player-data, unlock and ascension events rebind the state.
 * The encounter is previewed on demand and cleared each cycle, and popup open or closed tracking
 * decides whether coin gains are flagged as muted.
 */
using System.Collections;
using System.Linq;
using UnityEngine;
using Utils.Coins;
using Utils.Progression;

public class ExpeditionRuntimeManager : MonoBehaviour
{
    /// <summary>
    /// Set to true only around GrantRewards and only while no expedition popup is open; it is reset
    /// in a finally block and on ascension.
    /// </summary>
    public static bool IsRewardCoinGainMuted { get; private set; }

    /// <summary>
    /// This serialized default is replaced in BindPlayerState by the player's own ExpeditionState
    /// once the expedition is unlocked.
    /// </summary>
    [SerializeField] private ExpeditionState state = new ExpeditionState();
    private ExpeditionSimulationService simulationService;
    private Coroutine productionRoutine;
    /// <summary>
    /// AssignHero raises AssignmentChanged, which this component also handles; the flag makes
    /// OnAssignmentChanged skip that self-raised call.
    /// </summary>
    private bool isApplyingLocalAssignment;
    private bool isPopupOpen;
    /// <summary>
    /// Time.time when the current cycle began; CreateSnapshot measures progress from it.
    /// </summary>
    private float cycleStartedAt;

    /// <summary>
    /// A RewardType of None marks that no encounter has been previewed yet for the running cycle.
    /// </summary>
    private ExpeditionEncounter currentEncounter = ExpeditionEncounter.None;
    public ExpeditionState State => state;
    public bool IsUnlocked => StateManager.PlayerData?.Expedition != null;
    public ExpeditionRuntimeSnapshot Snapshot => CreateSnapshot();
    public ExpeditionEncounter CurrentEncounter => currentEncounter;
    public CoinType CurrentRewardType => currentEncounter.RewardType;
    public bool IsCurrentEncounterChest => currentEncounter.IsChest;
    public float CoinMultiplier => GetCoinMultiplier();
    public float RewardCooldown => GetRewardCooldown();
    public float ChestDropRate => GetChestDropRate();

    private void Awake()
    {
        InitializeState();
    }

    /// <summary>
    /// OnEnable initializes again because the component may be re-enabled after the player data
    /// changed; every subscription here is removed in OnDisable.
    /// </summary>
    private void OnEnable()
    {
        InitializeState();
        GameEvents.AscensionEvents.AscensionPerformed += OnAscensionPerformed;
        GameEvents.HasGameplayData += OnPlayerDataAvailable;
        GameEvents.ExpeditionEvents.Unlocked += OnExpeditionUnlocked;
        GameEvents.ExpeditionEvents.AssignmentChanged += OnAssignmentChanged;
        GameEvents.ExpeditionEvents.HeroSelectionRequested += AssignHero;
        GameEvents.ExpeditionEvents.RoomSelectionRequested += SetRoom;
        GameEvents.ExpeditionEvents.PopupOpened += OnPopupOpened;
        GameEvents.ExpeditionEvents.PopupClosed += OnPopupClosed;
    }

    private void OnDisable()
    {
        GameEvents.AscensionEvents.AscensionPerformed -= OnAscensionPerformed;
        GameEvents.HasGameplayData -= OnPlayerDataAvailable;
        GameEvents.ExpeditionEvents.Unlocked -= OnExpeditionUnlocked;
        GameEvents.ExpeditionEvents.AssignmentChanged -= OnAssignmentChanged;
        GameEvents.ExpeditionEvents.HeroSelectionRequested -= AssignHero;
        GameEvents.ExpeditionEvents.RoomSelectionRequested -= SetRoom;
        GameEvents.ExpeditionEvents.PopupOpened -= OnPopupOpened;
        GameEvents.ExpeditionEvents.PopupClosed -= OnPopupClosed;
        StopProductionRoutine();
    }

    private void OnPlayerDataAvailable(bool hasPlayerData)
    {
        InitializeState();
        GameEvents.ExpeditionEvents.StateChanged?.Invoke(state);
    }

    private void OnAscensionPerformed()
    {
        // Popup and mute flags are cleared directly, and PopupClosed is also raised so listeners
        // close any open popup.
        isPopupOpen = false;
        isApplyingLocalAssignment = false;
        IsRewardCoinGainMuted = false;
        GameEvents.ExpeditionEvents.PopupClosed?.Invoke();

        if (StateManager.PlayerData?.Expedition != null)
        {
            // A fresh state is only installed when the expedition is already unlocked, so a locked
            // save keeps a null Expedition.
            StateManager.PlayerData.Expedition = new ExpeditionState();
        }

        InitializeState();
        GameEvents.ExpeditionEvents.StateChanged?.Invoke(state);
    }

    private void OnAssignmentChanged()
    {
        if (isApplyingLocalAssignment)
        {
            return;
        }

        // Handles assignment changes made elsewhere, for example
        // RemoveHeroFromExpeditionIfAssigned, by re-deriving IsActive and restarting production.
        EnsureState();
        UpdateActiveState();
        RefreshProductionRoutine();
        GameEvents.ExpeditionEvents.StateChanged?.Invoke(state);
    }

    private void OnExpeditionUnlocked()
    {
        InitializeState();
        GameEvents.ExpeditionEvents.StateChanged?.Invoke(state);
    }

    /// <summary>
    /// Order matters: the state is bound and its null parts are filled before a room is validated.
    /// The simulation service is rebuilt because the state object may have been replaced. IsActive
    /// is computed before the coroutine is restarted.
    /// </summary>
    private void InitializeState()
    {
        BindPlayerState();
        EnsureState();
        ClearInvalidSelections();
        simulationService = new ExpeditionSimulationService(state);
        UpdateActiveState();
        RefreshProductionRoutine();
    }

    public void AssignHero(HeroType heroType)
    {
        if (!IsUnlocked)
        {
            return;
        }

        EnsureState();
        EnsureSimulationService();
        // True when the hero was taken out of the party; PartyChanged is raised below only in that
        // case.
        bool removedFromParty = ExpeditionAssignmentService.AssignHeroToExpedition(state, heroType);

        UpdateActiveState();
        RefreshProductionRoutine();

        if (heroType == HeroType.None)
        {
            GameEvents.ExpeditionEvents.HeroRemoved?.Invoke();
        }
        else
        {
            GameEvents.ExpeditionEvents.HeroAssigned?.Invoke(heroType);
        }

        // The flag is held only for the synchronous invoke, so this component's own handler
        // returns without restarting production a second time.
        isApplyingLocalAssignment = true;
        GameEvents.ExpeditionEvents.AssignmentChanged?.Invoke();
        isApplyingLocalAssignment = false;
        if (removedFromParty)
        {
            GameEvents.GameplayEvents.PartyChanged?.Invoke();
        }

        GameEvents.ExpeditionEvents.StateChanged?.Invoke(state);
        // Saves once, after every event has been raised.
        SaveManager.Save();
    }

    public void RemoveHero()
    {
        AssignHero(HeroType.None);
    }

    public void SetCoinType(CoinType coinType)
    {
    }

    /// <summary>
    /// Unlike CanPurchaseUpgrade, this does not check IsUnlocked.
    /// </summary>
    public Balance GetUpgradeCost(ExpeditionUpgradeType type)
    {
        return ExpeditionUpgradeService.GetNextCost(state, type);
    }

    public bool CanPurchaseUpgrade(ExpeditionUpgradeType type)
    {
        return IsUnlocked && ExpeditionUpgradeService.CanPurchase(state, type);
    }

    public bool PurchaseUpgrade(ExpeditionUpgradeType type)
    {
        if (!IsUnlocked)
        {
            return false;
        }

        EnsureState();
        EnsureSimulationService();

        if (!ExpeditionUpgradeService.TryPurchase(state, type))
        {
            return false;
        }

        UpdateActiveState();
        RefreshProductionRoutine();
        GameEvents.ExpeditionEvents.UpgradePurchased?.Invoke(state);
        GameEvents.ExpeditionEvents.StateChanged?.Invoke(state);
        SaveManager.Save();
        return true;
    }

    public void SetRoom(DungeonRoomType roomType)
    {
        // A locked or None room is rejected silently, with no event and no save.
        if (!IsUnlocked || !IsRoomUnlocked(roomType))
        {
            return;
        }

        EnsureState();
        EnsureSimulationService();

        state.Slot.SelectedRoomType = roomType;
        UpdateActiveState();
        RefreshProductionRoutine();
        GameEvents.ExpeditionEvents.RoomChanged?.Invoke(roomType);
        GameEvents.ExpeditionEvents.StateChanged?.Invoke(state);
        SaveManager.Save();
    }

    /// <summary>
    /// The cooldown is read once, when the coroutine starts. Every change path calls
    /// RefreshProductionRoutine, which restarts it with the new value. For example, a base cooldown
    /// of 10 with a 25% speed bonus gives 8 seconds per cycle. IsActive is checked only between
    /// cycles, so if it is cleared mid-wait, one more reward is still produced.
    /// </summary>
    private IEnumerator ProductionRoutine()
    {
        WaitForSeconds waitForSpawn = new WaitForSeconds(RewardCooldown);
        cycleStartedAt = Time.time;

        while (state.IsActive)
        {
            EnsureCurrentEncounter();
            yield return waitForSpawn;
            ProduceReward(currentEncounter);
            // Clearing the encounter makes the next cycle preview a new one.
            currentEncounter = ExpeditionEncounter.None;
            cycleStartedAt = Time.time;
        }

        productionRoutine = null;
    }

    private void ProduceReward(ExpeditionEncounter encounter)
    {
        // A result without rewards skips both the grants and the kill events and bonuses.
        ExpeditionSimulationResult result = simulationService.ProduceReward(encounter);

        if (!result.HasRewards)
        {
            return;
        }

        // Gains are muted only while the popup is closed; the finally block resets the flag even
        // if granting throws.
        IsRewardCoinGainMuted = !isPopupOpen;
        try
        {
            GrantRewards(result);
        }
        finally
        {
            IsRewardCoinGainMuted = false;
        }

        GameEvents.ExpeditionEvents.SkeletonKilled?.Invoke(result.KillCount);
        ApplyKillBonuses(result.KillCount);
        GameEvents.ExpeditionEvents.RewardGenerated?.Invoke(result);
        GameEvents.ExpeditionEvents.StateChanged?.Invoke(state);
    }

    public ExpeditionEncounter EnsureCurrentEncounter()
    {
        EnsureSimulationService();

        // Previews a new encounter only when none is pending, so repeated calls during a cycle
        // return the same encounter.
        if (currentEncounter.RewardType == CoinType.None)
        {
            currentEncounter = simulationService.PreviewEncounter();
        }

        return currentEncounter;
    }

    public void SetCurrentEncounterChest(bool isChest)
    {
        EnsureSimulationService();
        // Keeps the pending reward type when there is one and only changes the chest flag; the
        // third constructor argument is 10 for a chest and 1 otherwise.
        CoinType rewardType = currentEncounter.RewardType != CoinType.None
            ? currentEncounter.RewardType
            : simulationService.PreviewRewardType();
        currentEncounter = new ExpeditionEncounter(rewardType, isChest, isChest ? 10 : 1);
    }

    private void GrantRewards(ExpeditionSimulationResult result)
    {
        for (int i = 0; i < result.Rewards.Count; i++)
        {
            Balance reward = result.Rewards[i];
            // Rewards that are null, zero or negative, or whose coin type fails HasCoin, are
            // skipped.
            if (reward == null || reward.value <= 0 || !reward.type.HasCoin())
            {
                continue;
            }

            // Adds to the existing balance by reading it and writing back the sum, then records
            // the amount in both statistics counters.
            reward.type.SetCoinBalance(reward.type.GetCoinValue() + reward.value);
            StatisticsExtension.RegisterCoinCollected(reward.type, reward.value);
            StatisticsExtension.RegisterExpeditionCoinCollected(reward.value);
        }
    }

    private void ApplyKillBonuses(int killCount)
    {
        if (killCount <= 0)
        {
            return;
        }

        ApplyGuildXPBonus(killCount);
        ApplyRoomXPBonus(killCount);
    }

    private void ApplyGuildXPBonus(int killCount)
    {
        // Nothing is added when the active GuildXP bonus is zero or negative.
        float guildXpBonus = ExpeditionBonusService.GetActiveBonusValue(state, ExpeditionBonusType.GuildXP);
        if (guildXpBonus <= 0f)
        {
            return;
        }

        LevelExtension.AddExpeditionXP(
            guildXpBonus,
            killCount
        );
    }

    private void ApplyRoomXPBonus(int killCount)
    {
        float roomXpBonus = ExpeditionBonusService.GetActiveBonusValue(state, ExpeditionBonusType.RoomXP);
        // Room XP also needs a selected room; with None, the bonus is dropped.
        if (roomXpBonus <= 0f || state?.Slot == null || state.Slot.SelectedRoomType == DungeonRoomType.None)
        {
            return;
        }

        RoomLevelExtension.AddExpeditionXP(
            state.Slot.SelectedRoomType,
            roomXpBonus,
            killCount
        );
    }

    /// <summary>
    /// Fills in any null parts so later code can read state.Slot and state.Upgrades without null
    /// checks.
    /// </summary>
    private void EnsureState()
    {
        if (state == null)
        {
            state = new ExpeditionState();
        }

        if (state.Slot == null)
        {
            state.Slot = new ExpeditionSlotState();
        }

        if (state.Upgrades == null)
        {
            state.Upgrades = new ExpeditionUpgradeState();
        }
    }

    private void BindPlayerState()
    {
        if (!IsUnlocked)
        {
            state = new ExpeditionState();
            return;
        }

        // Assigns the saved object itself, so changes made through state change
        // PlayerData.Expedition directly.
        state = StateManager.PlayerData.Expedition;
    }

    private void ClearInvalidSelections()
    {
        // A saved room that is missing from the player's rooms is reset to None.
        if (!IsRoomUnlocked(state.Slot.SelectedRoomType))
        {
            state.Slot.SelectedRoomType = DungeonRoomType.None;
        }
    }

    private void EnsureSimulationService()
    {
        if (simulationService == null)
        {
            simulationService = new ExpeditionSimulationService(state);
        }
    }

    private void RefreshProductionRoutine()
    {
        // Every refresh restarts the cycle from zero and discards the previewed encounter; for
        // example, setting a room 7 seconds into a 10-second cycle puts the next reward 10 seconds
        // after the change.
        StopProductionRoutine();
        currentEncounter = ExpeditionEncounter.None;
        cycleStartedAt = 0f;

        if (state.IsActive)
        {
            cycleStartedAt = Time.time;
            productionRoutine = StartCoroutine(ProductionRoutine());
        }
    }

    private void StopProductionRoutine()
    {
        if (productionRoutine == null)
        {
            return;
        }

        StopCoroutine(productionRoutine);
        productionRoutine = null;
    }

    private void UpdateActiveState()
    {
        // All six conditions must hold. A zero coin multiplier or a zero cooldown keeps the
        // expedition idle even with a hero and a room assigned.
        state.IsActive = IsUnlocked
            && state.Slot.AssignedHero != HeroType.None
            && IsRoomUnlocked(state.Slot.SelectedRoomType)
            && HasAnyAvailableRoomCoin()
            && CoinMultiplier > 0f
            && RewardCooldown > 0f;
    }

    private bool IsRoomUnlocked(DungeonRoomType roomType)
    {
        // A room counts as unlocked only when the player's Rooms list holds an entry of that type.
        return roomType != DungeonRoomType.None
            && StateManager.PlayerData?.Rooms != null
            && StateManager.PlayerData.Rooms.Any(room => room.type == roomType);
    }

    private bool HasAnyAvailableRoomCoin()
    {
        DungeonRoom selectedRoom = ResolveSelectedRoom();
        // Reads the room's drop table from DungeonData rather than from the player's rooms.
        // GuildToken and None entries, zero rates and coin types failing HasCoin do not count.
        return selectedRoom?.coinDropRates != null
            && selectedRoom.coinDropRates.Any(x =>
                x.type != CoinType.None
                && x.type != CoinType.GuildToken
                && x.rate > 0f
                && x.type.HasCoin());
    }

    private DungeonRoom ResolveSelectedRoom()
    {
        DungeonRoomType selectedRoom = state?.Slot != null
            ? state.Slot.SelectedRoomType
            : DungeonRoomType.None;

        DungeonData dungeonData = StateManager.DungeonData;
        if (dungeonData == null)
        {
            return null;
        }

        return dungeonData.Rooms.FirstOrDefault(x => x.type == selectedRoom);
    }

    private float GetCoinMultiplier()
    {
        float baseMultiplier = ExpeditionUpgradeService.GetCurrentValue(state, ExpeditionUpgradeType.CoinMultiplier);
        float bonusPercentage = ExpeditionBonusService.GetActiveBonusValue(state, ExpeditionBonusType.CoinMultiplier);
        // The bonus is a percentage applied on top of the upgrade value; for example, base 2 with
        // a 50 bonus gives 2 × 1.5 = 3.
        return baseMultiplier * (1f + bonusPercentage / 100f);
    }

    private float GetRewardCooldown()
    {
        float baseCooldown = ExpeditionUpgradeService.GetCurrentValue(state, ExpeditionUpgradeType.RewardCooldown);
        float speedBonus = ExpeditionBonusService.GetActiveBonusValue(state, ExpeditionBonusType.Speed);
        // The speed bonus divides the cooldown; for example, base 10 with a 25 bonus gives 10 /
        // 1.25 = 8. A bonus of zero or below leaves the base unchanged.
        return speedBonus > 0f
            ? baseCooldown / (1f + speedBonus / 100f)
            : baseCooldown;
    }

    private float GetChestDropRate()
    {
        // The upgrade value and the bonus are added directly, without scaling.
        return ExpeditionUpgradeService.GetCurrentValue(state, ExpeditionUpgradeType.ChestDropRate)
            + ExpeditionBonusService.GetActiveBonusValue(state, ExpeditionBonusType.ChestDropRate);
    }

    private ExpeditionRuntimeSnapshot CreateSnapshot()
    {
        float cycleDuration = RewardCooldown;
        // Elapsed time is clamped to between 0 and the cycle duration, and is 0 when inactive or
        // when no coroutine is running; for example, a cycle started 3 seconds ago with an
        // 8-second duration reports 3.
        float cycleElapsed = state != null && state.IsActive && productionRoutine != null
            ? Mathf.Clamp(Time.time - cycleStartedAt, 0f, cycleDuration)
            : 0f;

        return new ExpeditionRuntimeSnapshot
        {
            State = state,
            CycleElapsed = cycleElapsed,
            CycleDuration = cycleDuration
        };
    }

    private void OnPopupOpened(ExpeditionRuntimeSnapshot snapshot)
    {
        // The snapshot argument is not used; only the open flag is recorded.
        isPopupOpen = true;
    }

    private void OnPopupClosed()
    {
        isPopupOpen = false;
    }
}
