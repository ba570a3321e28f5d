/*
 * Runs at most one boss encounter at a time, as static state shared with the session code.
 * RequestBossFight or RequestCurrentBossFight stores a pending tier on the player data.
 * SessionManager.PrepareRoomSession then asks ShouldStartForRoom and calls either Begin or End.
 * Begin hooks mob deaths and session end, and SetBoss shows the health popup. When the boss
 * reports its encounter defeated, OnMobDied records progress and starts a two-second victory
 * coroutine on the boss. That coroutine ends the session and calls End, which resets all state and
 * unhooks every handler.
 */
using System;
using System.Collections;
using System.Linq;
using UnityEngine;

public static class BossFightRuntime
{
    /// <summary>
    /// Runs on the Boss component, so it can only be stopped while Boss is still assigned.
    /// </summary>
    private static Coroutine victoryRoutine;
    /// <summary>
    /// Set by RequestTier2TestFight and cleared by Begin; while set, ShouldStartForRoom and Begin
    /// ignore the pending tier and the ascension match.
    /// </summary>
    private static bool tier2TestPending;
    /// <summary>
    /// Copied from the test flag in Begin, so that a test victory does not write completion flags
    /// or clear the pending tier.
    /// </summary>
    private static bool isTestEncounter;

    public static bool Tier2TestPending => tier2TestPending;

    public static bool TestControlsAvailable =>
        Application.isEditor || Debug.isDebugBuild || TestEnvironmentService.CanApplyInCurrentBuild();

    /// <summary>
    /// Only arms the flag and leaves PendingBossTier alone; it fails while a fight is active,
    /// without player data, or when the tier 2 boss data does not validate.
    /// </summary>
    public static bool RequestTier2TestFight()
    {
        if (!TestControlsAvailable || IsActive || StateManager.PlayerData == null)
        {
            return false;
        }

        if (!TryGetBossData(2, out _))
        {
            Debug.LogError("Tier 2 test requires the configured Demon King prefab in EnemyData.");
            return false;
        }

        tier2TestPending = true;
        return true;
    }

    public static bool IsActive { get; private set; }
    public static BossBase Boss { get; private set; }
    public static int ActiveAscensionStage { get; private set; }
    public static EnemyType ActiveEnemyType { get; private set; }
    public static BossFightTier ActiveBossTier { get; private set; }
    public static event Action<BossFightTier> BossTierDefeated;
    public static event Action<BossFightTier> BossTierCompleted;

    /// <summary>
    /// Any tier other than Tier1 and Tier2 maps to None, which every caller here treats as "no
    /// boss".
    /// </summary>
    public static EnemyType GetBossTypeForTier(BossFightTier tier)
    {
        return tier switch
        {
            BossFightTier.Tier1 => EnemyType.DemonicSkeletonLord,
            BossFightTier.Tier2 => EnemyType.DemonKing,
            _ => EnemyType.None
        };
    }

    public static EnemyType GetBossTypeForAscension(int ascensionCount)
    {
        return ascensionCount switch
        {
            1 => EnemyType.DemonicSkeletonLord,
            2 => EnemyType.DemonKing,
            _ => EnemyType.None
        };
    }

    public static bool RequestCurrentBossFight()
    {
        PlayerData playerData = StateManager.PlayerData;
        // The cast assumes tier values equal ascension counts, so RequestBossFight's ascension
        // check always holds here and only its other guards can reject.
        return playerData != null && RequestBossFight((BossFightTier)playerData.AscensionCount);
    }

    public static bool RequestBossFight(BossFightTier tier)
    {
        PlayerData playerData = StateManager.PlayerData;
        if (playerData == null || IsActive || GetBossTypeForTier(tier) == EnemyType.None || playerData.AscensionCount != (int)tier)
        {
            return false;
        }

        // A different tier already pending blocks the request, while asking for the same tier
        // again succeeds and changes nothing.
        if (playerData.PendingBossTier != BossFightTier.None && playerData.PendingBossTier != tier)
        {
            return false;
        }

        // Only records the request; the fight starts when the player next enters the Sanctum room
        // and the boss data validates.
        playerData.PendingBossTier = tier;
        return true;
    }

    /// <summary>
    /// Valid only if EnemyData has an entry of the mapped type whose prefab carries a BossBase with
    /// the same stage and unit type, and HP above zero. For example, stage 2 needs a DemonKing
    /// entry with AscensionStage 2. data can be non-null even when this returns false.
    /// </summary>
    public static bool TryGetBossData(int stage, out Enemy data)
    {
        EnemyType bossType = GetBossTypeForTier((BossFightTier)stage);
        data = bossType != EnemyType.None
            ? StateManager.EnemyData?.Enemies?.FirstOrDefault(x => x != null && x.type == bossType)
            : null;

        BossBase bossPrefab = data?.prefab != null ? data.prefab.GetComponent<BossBase>() : null;
        return bossPrefab != null
            && bossPrefab.AscensionStage == stage
            && bossPrefab.unitType == bossType
            && data.HP > 0f;
    }

    public static bool ShouldStartForRoom(DungeonRoomType roomType)
    {
        PlayerData playerData = StateManager.PlayerData;
        if (tier2TestPending && playerData != null && roomType == DungeonRoomType.SanctumOfTheDeadKing)
        {
            // The test path is checked first and needs only valid tier 2 data, whatever the
            // player's ascension or pending tier.
            return TryGetBossData(2, out _);
        }

        if (playerData == null
            || playerData.PendingBossTier == BossFightTier.None
            || roomType != DungeonRoomType.SanctumOfTheDeadKing
            || GetBossTypeForTier(playerData.PendingBossTier) == EnemyType.None
            || playerData.AscensionCount != (int)playerData.PendingBossTier)
        {
            return false;
        }
        // On failure the pending tier is deliberately kept, so the next entry to the room tries
        // again.
        if (TryGetBossData((int)playerData.PendingBossTier, out _)) { return true; }

        Debug.LogWarning(
            $"Ascension {playerData.AscensionCount} boss is not configured yet. " +
            "Add its EnemyData entry and matching BossBase prefab. The room will use normal spawning; the request stays pending.");
        return false;
    }

    /// <summary>
    /// Does not validate boss data itself; PrepareRoomSession calls it only after
    /// ShouldStartForRoom returned true. A second call while active does nothing.
    /// </summary>
    public static void Begin()
    {
        if (IsActive) { return; }

        PlayerData playerData = StateManager.PlayerData;
        BossFightTier pendingTier = tier2TestPending ? BossFightTier.Tier2 : playerData != null ? playerData.PendingBossTier : BossFightTier.None;
        if (playerData == null || pendingTier == BossFightTier.None
            || (!tier2TestPending && playerData.AscensionCount != (int)pendingTier)
            || GetBossTypeForTier(pendingTier) == EnemyType.None)
        {
            return;
        }

        // The test flag is consumed here, so one test request yields one encounter.
        isTestEncounter = tier2TestPending;
        tier2TestPending = false;
        IsActive = true;
        ActiveBossTier = pendingTier;
        ActiveAscensionStage = (int)ActiveBossTier;
        ActiveEnemyType = GetBossTypeForTier(ActiveBossTier);
        // Boss stays null until SetBoss, and until then OnMobDied ignores every death.
        Boss = null;
        GameEvents.CombatEvents.MobDied += OnMobDied;
        // Hooking End to SessionEnded tears the fight down if the session ends before victory.
        GameEvents.GameplayEvents.SessionEnded += End;
    }

    public static void SetBoss(BossBase boss)
    {
        Boss = boss;
        if (ActiveBossTier == BossFightTier.Tier2)
        {
            Viewers.Popups.Tier2BossHealthPopup().Show(boss);
        }
        else
        {
            Viewers.Popups.BossHealthPopup().Show(boss);
        }
        GameEvents.GameplayEvents.BossSpawned?.Invoke(boss);
    }

    /// <summary>
    /// Runs for every mob death and proceeds only once the boss reports the whole encounter
    /// defeated.
    /// </summary>
    private static void OnMobDied(Mob mob)
    {
        if (!IsActive || Boss == null || !Boss.IsEncounterDefeated) { return; }

        // Progress is written only for real fights whose ascension still matches the stage that
        // began.
        if (!isTestEncounter && StateManager.PlayerData != null && StateManager.PlayerData.AscensionCount == ActiveAscensionStage)
        {
            if (ActiveBossTier == BossFightTier.Tier1)
            {
                StateManager.PlayerData.BossTier1Completed = true;
            }
            if (ActiveBossTier == BossFightTier.Tier2)
            {
                StateManager.PlayerData.BossTier2Completed = true;
            }
            StateManager.PlayerData.PendingBossTier = BossFightTier.None;
            BossTierDefeated?.Invoke(ActiveBossTier);
        }

        // Unhooking makes the victory run once; from here ClearMobs ends the fight and stops the
        // pending coroutine.
        GameEvents.CombatEvents.MobDied -= OnMobDied;
        GameEvents.GameplayEvents.ClearMobs += End;
        victoryRoutine = Boss.StartCoroutine(FinishAfterDeathAnimation(Boss));
    }

    private static IEnumerator FinishAfterDeathAnimation(Mob defeatedBoss)
    {
        yield return new WaitForSeconds(2f);

        // Cleared before the checks, so the End call below never tries to stop this running
        // coroutine.
        victoryRoutine = null;
        // Bails out if the fight ended, or the boss was replaced, destroyed or disabled during the
        // wait.
        if (!IsActive || Boss != defeatedBoss || defeatedBoss == null || !defeatedBoss.isActiveAndEnabled) { yield break; }

        if (StateManager.SessionData != null)
        {
            StateManager.SessionData.DefeatedBossTier = ActiveBossTier;
        }

        BossTierCompleted?.Invoke(ActiveBossTier);
        // Raising SessionEnded also reaches End through Begin's subscription, and the direct call
        // below then returns at End's IsActive guard.
        GameEvents.GameplayEvents.SessionEnded?.Invoke();
        End();
    }

    /// <summary>
    /// Idempotent: it returns at once when no fight is active.
    /// </summary>
    public static void End()
    {
        if (!IsActive) { return; }

        // Must run before Boss is cleared, because the coroutine can only be stopped through the
        // boss that owns it.
        if (victoryRoutine != null && Boss != null)
        {
            Boss.StopCoroutine(victoryRoutine);
        }
        victoryRoutine = null;
        if (Boss != null)
        {
            Boss.CancelBossActions();
        }

        IsActive = false;
        isTestEncounter = false;
        Boss = null;
        ActiveAscensionStage = 0;
        ActiveEnemyType = EnemyType.None;
        ActiveBossTier = BossFightTier.None;
        GameEvents.CombatEvents.MobDied -= OnMobDied;
        GameEvents.GameplayEvents.SessionEnded -= End;
        GameEvents.GameplayEvents.ClearMobs -= End;
        // IsNull is checked first, so only popups that are present get closed.
        if (!Viewers.IsNull(ViewerType.BossHealthPopup))
        {
            Viewers.Popups.BossHealthPopup().Close();
        }
        if (!Viewers.IsNull(ViewerType.Tier2BossHealthPopup))
        {
            Viewers.Popups.Tier2BossHealthPopup().Close();
        }
    }
}
