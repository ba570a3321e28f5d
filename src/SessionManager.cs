/*
 * Drives one dungeon room session. PrepareRoomSession settles the boss fight, builds a fresh
 * SessionData with a zeroed tally for each coin and item type, adds up room bonuses and derives
 * the session values, then publishes the result to StateManager. LoadRoom and RestartLevel then
 * run LoadGameplayScene. It shows the session popups, waits 0.75 s, shows at most one tutorial and
 * finally the start info; confirming that opens looting and raises SessionStarted. Coin, item, XP
 * and kill handlers record only while looting is open. SessionEnd closes looting, runs a final
 * LootingDone pass and shows the end summary.
 */
using System.Collections;
using System.Linq;
using Unity.VisualScripting;
using UnityEngine;

public class SessionData
{
    public System.Collections.Generic.List<Balance> loots;
    public System.Collections.Generic.List<SessionItem> items;
    public int GatheredEXP;
    public int GatheredKills;
    public BossFightTier DefeatedBossTier;
    public float PendingFractionalEXP;

    /// <summary>
    /// Percentages add up and always scale BaseKillXP, not the current KillXP; e.g. base 10 at 20%,
    /// adding 30 gives 50% and KillXP 15. Zero or negative input is ignored.
    /// </summary>
    public void AddKillXPBonusPercentage(float percentage)
    {
        if (percentage <= 0f) return;
        Values.KillXPBonusPercentage += percentage;
        Values.KillXP = Values.BaseKillXP * (1f + Values.KillXPBonusPercentage / 100f);
    }
    public SessionBonuses Bonuses = new SessionBonuses();
    public SessionValues Values = new SessionValues();
}

public class SessionBonuses
{
    public float XP;                 // flat kill XP bonus
    /// <summary>
    /// Seconds added to the SessionDuration shared value.
    /// </summary>
    public float Duration;
    /// <summary>
    /// Added to the room's skeleton limit before the spawn cap is applied.
    /// </summary>
    public int SkeletonLimit;
    public float Coin;               // coin amount bonus
    public float ItemDrop;           // item drop chance bonus
    public float PartyXP;            // party XP bonus percentage per party member
    public float MoveSpeed;
}

public class SessionValues
{
    public float BaseKillXP;         // kill XP before percentage kill-XP bonuses
    public float KillXP;             // current kill XP after percentage bonuses
    public float KillXPBonusPercentage;
    public float ItemDropChance;     // current item drop chance, clamped to 0-100
    public float BaseCoinDropAmount; // room base for coin reward formula
    public int CoinValue;            // coin drop value
    public float Duration;           // total session timer seconds
    public int SkeletonSpawnCount;   // initial skeleton spawn cap
}




public class SessionManager : MonoBehaviour
{
    /// <summary>
    /// Set by the latest Awake and cleared only by that same instance.
    /// </summary>
    public static SessionManager Instance;
    private SessionData sessionData;
    /// <summary>
    /// Static so a request survives until the next load, which consumes it once.
    /// </summary>
    private static bool showGameplayTutorialOnNextLoad;
    private Coroutine gameplayLoadRoutine;
    /// <summary>
    /// Stops SessionEnd from processing the same run twice; it is reset when a session is prepared
    /// and when it starts.
    /// </summary>
    private bool hasEndedCurrentSession;
    public static bool IsLootingActive { get; private set; }
    // True only during the SessionEnded->LootingDone window, so the final
    // looting pass can still record pickups. Stray kills before a run starts stay ignored.
    public static bool IsFinalizingLooting { get; private set; }
    public static bool CanRecordLoot => IsLootingActive || IsFinalizingLooting;
    public GameObject hoverAttacker;
    /// <summary>
    /// Spawned when the session starts and destroyed in SessionEnd.
    /// </summary>
    GameObject attackerOBJ;

    void Awake()
    {
        Instance = this;
        GameEvents.GameplayEvents.CollectCoin += AddLootedCoin;
        GameEvents.GameplayEvents.CollectItem += AddLootedItem;
        GameEvents.LoadRoom += LoadRoom;
        GameEvents.GameplayEvents.SessionRestart += RestartLevel;
        GameEvents.GameplayEvents.SessionEnded += SessionEnd;
        GameEvents.GameplayEvents.SessionXPGained += AddXP;
        GameEvents.CombatEvents.MobDied += OnMobDied;
    }

    void OnDestroy()
    {
        StopGameplayLoadRoutine();
        // Only the registered instance resets the static flags, so destroying a stale duplicate
        // leaves the live session's state untouched.
        if (Instance == this)
        {
            Instance = null;
            IsLootingActive = false;
            IsFinalizingLooting = false;
        }
        GameEvents.GameplayEvents.CollectCoin -= AddLootedCoin;
        GameEvents.GameplayEvents.CollectItem -= AddLootedItem;
        GameEvents.LoadRoom -= LoadRoom;
        GameEvents.GameplayEvents.SessionRestart -= RestartLevel;
        GameEvents.GameplayEvents.SessionEnded -= SessionEnd;
        GameEvents.GameplayEvents.SessionXPGained -= AddXP;
        GameEvents.CombatEvents.MobDied -= OnMobDied;
    }

    public void LoadRoom(DungeonRoom room)
    {
        PrepareRoomSession(room.type);
        StartGameplayLoad();
    }

    public void RestartLevel()
    {
        // Restarts whichever room the player data currently records.
        PrepareRoomSession(StateManager.PlayerData.RoomType);
        StartGameplayLoad();
    }

    private void StartGameplayLoad()
    {
        // Stopping first keeps two loads from running side by side when a room is loaded or
        // restarted mid-load.
        StopGameplayLoadRoutine();
        gameplayLoadRoutine = StartCoroutine(LoadGameplayScene());
    }

    private void StopGameplayLoadRoutine()
    {
        if (gameplayLoadRoutine == null)
        {
            return;
        }

        StopCoroutine(gameplayLoadRoutine);
        gameplayLoadRoutine = null;
    }

    public static void RequestGameplayTutorialOnNextLoad()
    {
        showGameplayTutorialOnNextLoad = true;
    }

    /// <summary>
    /// At most one tutorial is shown, checked in this order, and ShowSessionStartInfo runs as its
    /// close callback. The routine field is cleared on every exit so a later stop does not target a
    /// finished coroutine.
    /// </summary>
    public IEnumerator LoadGameplayScene()
    {
        RefreshAndShowSessionPopups();
        yield return new WaitForSeconds(0.75f);
        if (ShouldShowGameplayTutorial())
        {
            gameplayLoadRoutine = null;
            Viewers.Popups.TutorialPopup().Show(TutorialType.Gameplay, ShowSessionStartInfo);
            yield break;
        }

        if (ShouldShowAbilityUse1Tutorial())
        {
            gameplayLoadRoutine = null;
            Viewers.Popups.TutorialPopup().Show(TutorialType.AbilityUse1, ShowSessionStartInfo);
            yield break;
        }

        if (ShouldShowAbilityUse2Tutorial())
        {
            gameplayLoadRoutine = null;
            Viewers.Popups.TutorialPopup().Show(TutorialType.AbilityUse2, ShowSessionStartInfo);
            yield break;
        }
        gameplayLoadRoutine = null;
        ShowSessionStartInfo();
    }

    private static void RefreshAndShowSessionPopups()
    {
        CancelExistingSessionInfoPopup();

        // Boss fights run without the session timer.
        if (!BossFightRuntime.IsActive)
        {
            var timerPopup = Viewers.Popups.SessionTimerPopup();
            timerPopup.Reset();
            timerPopup.Show();
        }

        var resourcePopup = Viewers.Popups.SessionResourcePopup();
        resourcePopup.RefreshForSession();
        resourcePopup.Show();

        var experiencePopup = Viewers.Popups.SessionExperiencePopup();
        experiencePopup.RefreshForSession();
        experiencePopup.Show();

        var partyPopup = Viewers.Popups.SessionPartyPopup();
        partyPopup.RefreshForSession();
        partyPopup.Show();

        var roomPopup = Viewers.Popups.SessionRoomInfoPopup();
        roomPopup.RefreshForSession();
        roomPopup.Show();

        var zoomPopup = Viewers.Popups.ZoomPopup();
        zoomPopup.RefreshForSession();
        zoomPopup.Show();

        RefreshAbilityPopup();
        RefreshInventoryPopup();
    }

    private static void RefreshAbilityPopup()
    {
        // Without selected abilities an existing popup is only refreshed, never shown.
        if (!SessionAbilityPopup.HasSelectedSessionAbilities())
        {
            if (!Viewers.IsNull(ViewerType.SessionAbilityPopup))
            {
                Viewers.FindPopup<SessionAbilityPopup>(ViewerType.SessionAbilityPopup).RefreshForSession();
            }
            return;
        }

        var abilityPopup = Viewers.Popups.SessionAbilityPopup();
        bool couldRefresh = abilityPopup.RefreshForSession();
        if (couldRefresh)
        {
            abilityPopup.Show();
        }
    }

    private static void RefreshInventoryPopup()
    {
        var inventoryPopup = Viewers.Popups.SessionInventoryPopup();
        bool couldRefresh = inventoryPopup.RefreshForSession();
        if (couldRefresh)
        {
            inventoryPopup.Show();
        }
    }

    private static void CancelExistingSessionInfoPopup()
    {
        if (!Viewers.IsNull(ViewerType.SessionInfoPopup))
        {
            Viewers.FindPopup<SessionInfoPopup>(ViewerType.SessionInfoPopup).CancelForSessionRestart();
        }
    }

    /// <summary>
    /// The flag is cleared on the first check even when the tutorial was already seen, so each
    /// request covers one load only.
    /// </summary>
    private static bool ShouldShowGameplayTutorial()
    {
        if (!showGameplayTutorialOnNextLoad)
        {
            return false;
        }

        showGameplayTutorialOnNextLoad = false;

        return StateManager.PlayerData?.PlayerTutorials != null &&
            !StateManager.PlayerData.PlayerTutorials.Contains(TutorialType.Gameplay);
    }

    private static bool ShouldShowAbilityUse1Tutorial()
    {
        // Once the slot's ability has been used, the tutorial is marked as seen without being
        // shown.
        if (IsSelectedAbilityValid(PlayerAbilitySlotType.Primary) &&
            Utils.PlayerAbilities.PlayerAbilityExtension.GetSlotAbilityUseCount(PlayerAbilitySlotType.Primary) > 0)
        {
            if (!StateManager.PlayerData.PlayerTutorials.Contains(TutorialType.AbilityUse1))
            {
                StateManager.PlayerData.PlayerTutorials.Add(TutorialType.AbilityUse1);
            }
            return false;
        }

        if (IsSelectedAbilityValid(PlayerAbilitySlotType.Primary))
        {
            return StateManager.PlayerData?.PlayerTutorials != null &&
                !StateManager.PlayerData.PlayerTutorials.Contains(TutorialType.AbilityUse1);
        }

        return false;
    }

    private static bool ShouldShowAbilityUse2Tutorial()
    {
        if (IsSelectedAbilityValid(PlayerAbilitySlotType.Secondary) &&
            Utils.PlayerAbilities.PlayerAbilityExtension.GetSlotAbilityUseCount(PlayerAbilitySlotType.Secondary) > 0)
        {
            if (!StateManager.PlayerData.PlayerTutorials.Contains(TutorialType.AbilityUse2))
            {
                StateManager.PlayerData.PlayerTutorials.Add(TutorialType.AbilityUse2);
            }
            return false;
        }

        if (IsSelectedAbilityValid(PlayerAbilitySlotType.Secondary))
        {
            return StateManager.PlayerData?.PlayerTutorials != null &&
                !StateManager.PlayerData.PlayerTutorials.Contains(TutorialType.AbilityUse2);
        }

        return false;
    }

    private static bool IsSelectedAbilityValid(PlayerAbilitySlotType slotType)
    {
        // The secondary slot counts only when the player has one.
        if (slotType == PlayerAbilitySlotType.Secondary && !Utils.PlayerAbilities.PlayerAbilityExtension.HasSecondarySlot())
        {
            return false;
        }

        return Utils.PlayerAbilities.PlayerAbilityExtension.IsSelectable(Utils.PlayerAbilities.PlayerAbilityExtension.GetSelectedAbility(slotType));
    }

    private void ShowSessionStartInfo()
    {
        // In a normal room with no unlocked enemies the warning replaces the start; SessionEnd
        // handles that case on its own.
        if (!BossFightRuntime.IsActive && EnemyExtension.HasNoUnlockedEnemies(StateManager.PlayerData.RoomType))
        {
            Viewers.Popups.NoEnemyWarningPopup().Show();
            return;
        }

        // Looting opens only after the player dismisses the start info, not when the scene loads.
        Viewers.Popups.SessionInfoPopup().Show(() =>
            {
                IsLootingActive = true;
                IsFinalizingLooting = false;
                hasEndedCurrentSession = false;
                GameEvents.GameplayEvents.SessionStarted?.Invoke();
                attackerOBJ = Instantiate(hoverAttacker);
            },
            "Info_SessionStart", true);
    }

    private void OnMobDied(Mob mob)
    {
        // Kills during the ending finale are not counted either.
        if (!IsLootingActive || EndingFinaleRuntime.IsActive || sessionData == null) return;
        // Only deaths inside the live, un-ended run count, so the summary
        // grants exactly one kill per enemy actually killed.
        sessionData.GatheredKills++;
    }

    public void SessionEnd()
    {
        // An open warning bypasses the already-ended guard, so the way back out always works.
        bool hasWarningOpen = !Viewers.IsNull(ViewerType.NoEnemyWarningPopup);
        if (!hasWarningOpen && hasEndedCurrentSession) return;
        hasEndedCurrentSession = true;
        IsLootingActive = false;
        Destroy(attackerOBJ);

        // Warning path: no summary is shown; the session popups close and the game moves to the
        // Upgrade state.
        if (hasWarningOpen)
        {
            Viewers.FindPopup<NoEnemyWarningPopup>(ViewerType.NoEnemyWarningPopup)?.Close();
            SceneTransition.instance.LoadScene(() =>
            {
                Viewers.Popups.SessionPartyPopup()?.Close();
                Viewers.Popups.SessionInventoryPopup()?.Close();
                Viewers.Popups.SessionTimerPopup()?.Close();
                Viewers.Popups.SessionResourcePopup()?.Close();
                Viewers.Popups.SessionExperiencePopup()?.Close();
                Viewers.Popups.SessionRoomInfoPopup()?.Close();
                // The ability popup may never have been created, so it is checked as both
                // registered and present.
                if (Viewers.IsRegistered(ViewerType.SessionAbilityPopup) && !Viewers.IsNull(ViewerType.SessionAbilityPopup))
                {
                    Viewers.Popups.SessionAbilityPopup().Close();
                }
                Viewers.Popups.ZoomPopup()?.Close();
                Viewers.Popups.UpgradePopup()?.Show();
            }, GameState.Upgrade);
            return;
        }

        // Flip the guard window open then fire the existing LootingDone path —
        // subscribers react to LootingDone, not to this flag, which only the
        // guard checks so normal gameplay pickups stay blocked.
        IsFinalizingLooting = true;
        GameEvents.GameplayEvents.LootingDone?.Invoke();
        // The flag is closed right after the synchronous invoke, so only pickups handled during
        // LootingDone are recorded.
        IsFinalizingLooting = false;

        Viewers.Popups.SessionInfoPopup().Show(() =>
            {
                // BossFightRuntime sets this after a boss victory; a tier 2 win shows the
                // game-completed popup instead of the usual summary.
                BossFightTier defeatedBossTier = sessionData.DefeatedBossTier;
                if (defeatedBossTier == BossFightTier.Tier2)
                {
                    Viewers.Popups.GameCompletedPopup().Show(sessionData);
                    return;
                }

                Viewers.Popups.SessionEndPopup().Show(sessionData);
            },
            "Info_SessionEnd",
            false);
    }

    public void AddLootedCoin(CoinType type, int amount)
    {
        // Only coin types seeded in CreateSessionData are tallied; other types are not recorded in
        // the summary.
        if (!CanRecordLoot || sessionData?.loots == null) return;

        // Track only the current run. Gold drained after the run ends belongs to
        // player progression, not to this session's loot summary.
        foreach(var c in sessionData.loots)
        {
            if (c != null && c.type == type)
            {
                c.value += amount;
                return;
            }
        }
    }

    public void AddLootedItem(ItemType type)
    {
        // Each call adds one to the matching seeded item type.
        if (!CanRecordLoot || sessionData?.items == null) return;

        // Track only the current run. Loot collected after the run ends should
        // affect player inventory but not this session's loot summary.
        foreach(var c in sessionData.items)
        {
            if (c != null && c.type == type)
            {
                c.count++;
                return;
            }
        }
    }

    public void AddXP(int value)
    {
        if (!CanRecordLoot || sessionData == null) return;
        sessionData.GatheredEXP += value;
    }

    /// <summary>
    /// The boss decision comes first because the popups and the start info read
    /// BossFightRuntime.IsActive; otherwise End clears any leftover fight. Both looting flags are
    /// reset, so nothing records until the player confirms the start.
    /// </summary>
    public static SessionData PrepareRoomSession(DungeonRoomType roomType)
    {
        if (BossFightRuntime.ShouldStartForRoom(roomType))
        {
            BossFightRuntime.Begin();
        }
        else
        {
            BossFightRuntime.End();
        }

        var sessionData = CreateSessionData();
        // Bonuses must be summed before ResolveSessionValues reads them.
        ComputeRoomBonuses(sessionData, roomType);
        ResolveSessionValues(sessionData, roomType);

        StatisticsExtension.RegisterRoomSessionPlayed(roomType);
        StateManager.SessionData = sessionData;

        if (Instance != null)
        {
            Instance.sessionData = sessionData;
            Instance.hasEndedCurrentSession = false;
        }
        IsLootingActive = false;
        IsFinalizingLooting = false;

        return sessionData;
    }

    private static void ComputeRoomBonuses(SessionData currentSessionData, DungeonRoomType roomType)
    {
        // Bonuses the player owns in this room are valued from the dungeon definition; if either
        // room is missing, every bonus stays at zero.
        PlayerRoom playerRoom = StateManager.PlayerData.Rooms.FirstOrDefault(x => x.type == roomType);
        DungeonRoom dungeonRoom = StateManager.DungeonData.Rooms.FirstOrDefault(x => x.type == roomType);
        if (playerRoom == null || dungeonRoom == null) return;
        foreach (RoomBonusType bonus in playerRoom.bonuses)
        {
            RoomBonusEntry entry = dungeonRoom.bonuses.FirstOrDefault(x => x.type == bonus);
            // Owned bonuses with no dungeon entry are skipped, and a bonus listed twice is added
            // twice.
            if (entry == null) continue;
            switch (bonus)
            {
                case RoomBonusType.EXPBonus:
                    currentSessionData.Bonuses.XP += entry.value;
                    break;
                case RoomBonusType.DurationBonus:
                    currentSessionData.Bonuses.Duration += entry.value;
                    break;
                case RoomBonusType.SkeletonLimitBonus:
                    // The fractional part of the value is dropped.
                    currentSessionData.Bonuses.SkeletonLimit += (int)entry.value;
                    break;
                case RoomBonusType.CoinBonus:
                    currentSessionData.Bonuses.Coin += entry.value;
                    break;
                case RoomBonusType.ItemDropBonus:
                    currentSessionData.Bonuses.ItemDrop += entry.value;
                    break;
                case RoomBonusType.PartyXPBonus:
                    currentSessionData.Bonuses.PartyXP += entry.value;
                    break;
                case RoomBonusType.MoveSpeedBonus:
                    currentSessionData.Bonuses.MoveSpeed += entry.value;
                    break;
            }
        }
    }

    private static void ResolveSessionValues(SessionData currentSessionData, DungeonRoomType roomType)
    {
        SessionBonuses b = currentSessionData.Bonuses;
        SessionValues v = currentSessionData.Values;

        int baseKillXP = (int)GetSharedValue(SharedValueType.KillXP);
        int partyCount = StateManager.PlayerData.Party.Count(x => x != HeroType.None);
        // Scales with party size; e.g. base 10, PartyXP 5 and 3 heroes give 10 × 0.05 × 3 = 1.5.
        float partyBonusAmount = baseKillXP * (b.PartyXP / 100f) * partyCount;

        int baseSpawnCount = (int)GetSharedValue(SharedValueType.InitialSpawnCount);
        DungeonRoom room = StateManager.DungeonData.Rooms.FirstOrDefault(x => x.type == roomType);
        int roomSkeletonLimit = room != null ? room.skeletonLimit : 0;
        int ascensionSkeletonLimitBonus = Utils.Ascension.AscensionExtension.GetRaiseTheDeadSkeletonLimitBonus();

        float roomCoinBase = room != null ? room.baseCoinDropAmount : 1f;
        // Keeps the coin base at least 1, even when the room is missing or set to zero.
        float roomCoinBaseSafe = Mathf.Max(1f, roomCoinBase);

        float batCount = Mathf.Max(0f, GetSharedValue(SharedValueType.GuildBatCount));
        float batBonus = Mathf.Max(0f, GetSharedValue(SharedValueType.GuildBatBonus));

        v.BaseKillXP = baseKillXP + b.XP + partyBonusAmount;
        v.KillXPBonusPercentage = batCount * batBonus;
        // E.g. 10 + 2 flat + 1.5 party = 13.5 base, and 2 bats at 10% each give 20%, so KillXP is
        // 16.2.
        v.KillXP = v.BaseKillXP * (1f + v.KillXPBonusPercentage / 100f);
        v.ItemDropChance = Mathf.Clamp(GetSharedValue(SharedValueType.ItemDropChance) + b.ItemDrop, 0f, 100f);
        v.BaseCoinDropAmount = roomCoinBaseSafe;
        v.CoinValue = Utils.Coins.CoinExtension.GetCoinDropValue(roomCoinBaseSafe, b.Coin);

        v.Duration = GetSharedValue(SharedValueType.SessionDuration) + b.Duration;

        // The room limit plus bonus is capped by the shared spawn count, and the ascension bonus
        // then goes on top, uncapped; e.g. min(8, 5 + 2) + 1 = 8.
        v.SkeletonSpawnCount = Mathf.Min(baseSpawnCount, roomSkeletonLimit + b.SkeletonLimit) + ascensionSkeletonLimitBonus;
    }

    private static float GetSharedValue(SharedValueType type)
    {
        // A shared value the player does not have reads as 0.
        return StateManager.PlayerData.SharedValues.FirstOrDefault(x => x.type == type)?.value ?? 0f;
    }

    /// <summary>
    /// Seeds a zero entry for each coin and inventory type the player holds; the loot handlers only
    /// update these entries.
    /// </summary>
    static SessionData CreateSessionData()
    {
        SessionData sessionData = new SessionData();
        sessionData.loots = new System.Collections.Generic.List<Balance>();
        sessionData.items = new System.Collections.Generic.List<SessionItem>();
        for (int i = 0; i < StateManager.PlayerData.Coins.Count; i++)
        {
            Balance balance = new Balance(StateManager.PlayerData.Coins[i].type, 0);
            sessionData.loots.Add(balance);
        }
        for (int i = 0; i < StateManager.PlayerData.Inventory.Count; i++)
        {
            SessionItem item = new SessionItem(StateManager.PlayerData.Inventory[i].type, 0);
            sessionData.items.Add(item);
        }
        return sessionData;
    }
}
