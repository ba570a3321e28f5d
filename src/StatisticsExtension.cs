/*
 * Keeps lifetime counters and codex discoveries on StateManager.PlayerData, and builds the rows
 * and tab states that a codex overview reads from them. The Statistics and Codex properties create
 * any missing containers on the player data and write them back, so the Register* counters and
 * Discover* methods can add to them directly; when no player data is loaded they return null and
 * callers do nothing. Discover* methods add a type at most once and raise
 * GameEvents.CodexEvents.NewDiscovery for heroes, enemies, rooms and abilities.
 * ReconcileCodexDiscoveries fills the codex from what the player already owns. GetOverviewGroups
 * and IsTabUnlocked read these lists and hide anything not yet discovered behind a placeholder
 * entry.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Utils.Extensions;
using Utils.Skills;

public static class StatisticsExtension
{
    /// <summary>
    /// Label key and display value that Unknown() puts on every entry the player has not discovered
    /// yet.
    /// </summary>
    private const string UnknownLabelKey = "Overview_Unknown";
    private const string UnknownValue = "??";

    /// <summary>
    /// Returns null when no player data is loaded. Otherwise it creates the PlayerStatistics object
    /// and each of its five lists if they are missing, and stores them on PlayerData so later reads
    /// get the same instances. Callers therefore only null-check the result, never its lists.
    /// </summary>
    public static PlayerStatistics Statistics
    {
        get
        {
            if (StateManager.PlayerData == null) { return null; }
            if (StateManager.PlayerData.Statistics == null)
            {
                StateManager.PlayerData.Statistics = new PlayerStatistics();
            }
            if (StateManager.PlayerData.Statistics.CoinsCollected == null)
            {
                StateManager.PlayerData.Statistics.CoinsCollected = new List<CoinCollectedStatistic>();
            }
            if (StateManager.PlayerData.Statistics.HeroStatistics == null)
            {
                StateManager.PlayerData.Statistics.HeroStatistics = new List<HeroStatistic>();
            }
            if (StateManager.PlayerData.Statistics.AbilityStatistics == null)
            {
                StateManager.PlayerData.Statistics.AbilityStatistics = new List<AbilityStatistic>();
            }
            if (StateManager.PlayerData.Statistics.EnemyStatistics == null)
            {
                StateManager.PlayerData.Statistics.EnemyStatistics = new List<EnemyStatistic>();
            }
            if (StateManager.PlayerData.Statistics.RoomSessions == null)
            {
                StateManager.PlayerData.Statistics.RoomSessions = new List<RoomSessionStatistic>();
            }
            return StateManager.PlayerData.Statistics;
        }
    }

    /// <summary>
    /// Adds to the codex every owned hero, enemy, room, coin, ability and weapon it does not
    /// already hold, skipping each enum's None value. It only appends and never removes an entry.
    /// Unlike the Discover* methods, it raises no NewDiscovery events. A null playerData is
    /// ignored.
    /// </summary>
    public static void ReconcileCodexDiscoveries(PlayerData playerData)
    {
        if (playerData == null) { return; }
        // Creates and stores an empty codex when the player data has none, so each merge below has
        // a target.
        var codex = playerData.Codex ?? (playerData.Codex = new CodexDiscoveries());

        codex.Heroes = MergeDiscoveries(codex.Heroes, playerData.Heroes?.Where(x => x != null).Select(x => x.heroType), HeroType.None);
        codex.Enemies = MergeDiscoveries(codex.Enemies, playerData.Enemies?.Where(x => x != null).Select(x => x.type), EnemyType.None);
        // A DemonKing skill entry with level 0 or above counts as the Demon King being met; the
        // `== true` makes a null Skills list count as false.
        if (playerData.Skills?.Any(x => x != null && x.type == SkillType.DemonKing && x.level >= 0) == true)
        {
            _ = RecordDiscovery(codex.Enemies, EnemyType.DemonKing);
        }
        // Matches DiscoverEnemy: once the Demon King is in the bestiary, whether it was just added
        // or recorded earlier, the Imp is recorded too.
        if (codex.Enemies.Contains(EnemyType.DemonKing))
        {
            _ = RecordDiscovery(codex.Enemies, EnemyType.Imp);
        }
        codex.Rooms = MergeDiscoveries(codex.Rooms, playerData.Rooms?.Where(x => x != null).Select(x => x.type), DungeonRoomType.None);
        codex.Coins = MergeDiscoveries(codex.Coins, playerData.Coins?.Where(x => x != null).Select(x => x.type), CoinType.None);
        codex.Abilities = MergeDiscoveries(codex.Abilities, playerData.PlayerAbilities, PlayerAbilityType.None);
        codex.Weapons = MergeDiscoveries(codex.Weapons, playerData.Weapons, WeaponType.None);
    }

    /// <summary>
    /// Returns known, or a new list when known is null, with each value of unlocked appended once
    /// in enumeration order, skipping the none sentinel. For example, known [A] and unlocked [None,
    /// B, A, B] give [A, B]. Callers assign the result back to the codex field, so a null list
    /// becomes a real one. A null unlocked sequence leaves known unchanged.
    /// </summary>
    private static List<T> MergeDiscoveries<T>(List<T> known, IEnumerable<T> unlocked, T none)
    {
        known = known ?? new List<T>();
        if (unlocked == null) { return known; }
        foreach (var value in unlocked)
        {
            if (!EqualityComparer<T>.Default.Equals(value, none) && !known.Contains(value))
            {
                known.Add(value);
            }
        }
        return known;
    }

    /// <summary>
    /// Creates a missing CodexDiscoveries object the same way Statistics does, but not its
    /// individual lists. Those may still be null, and RecordDiscovery and the Is*Discovered checks
    /// both handle that.
    /// </summary>
    private static CodexDiscoveries Codex
    {
        get
        {
            if (StateManager.PlayerData == null) { return null; }
            if (StateManager.PlayerData.Codex == null)
            {
                StateManager.PlayerData.Codex = new CodexDiscoveries();
            }
            return StateManager.PlayerData.Codex;
        }
    }

    /// <summary>
    /// Returns true only when the value was newly added. A null list, which comes from no player
    /// data or an unset codex list, returns false, and so does a duplicate. The Discover* methods
    /// use that result to decide whether to raise NewDiscovery.
    /// </summary>
    private static bool RecordDiscovery<T>(List<T> list, T type)
    {
        if (list == null || list.Contains(type)) { return false; }
        list.Add(type);
        return true;
    }

    public static void DiscoverHero(HeroType type)
    {
        if (RecordDiscovery(Codex?.Heroes, type))
        {
            GameEvents.CodexEvents.NewDiscovery?.Invoke(CodexTab.Heroes);
        }
    }

    /// <summary>
    /// Discovering the Demon King also records the Imp, and the Imp is checked even when the Demon
    /// King was already known. The |= raises a single Bestiary event if either one was new.
    /// </summary>
    public static void DiscoverEnemy(EnemyType type)
    {
        bool discoveredEnemy = RecordDiscovery(Codex?.Enemies, type);
        if (type == EnemyType.DemonKing)
        {
            discoveredEnemy |= RecordDiscovery(Codex?.Enemies, EnemyType.Imp);
        }
        if (discoveredEnemy)
        {
            GameEvents.CodexEvents.NewDiscovery?.Invoke(CodexTab.Bestiary);
        }
    }

    public static void DiscoverRoom(DungeonRoomType type)
    {
        if (RecordDiscovery(Codex?.Rooms, type))
        {
            GameEvents.CodexEvents.NewDiscovery?.Invoke(CodexTab.Rooms);
        }
    }

    public static void DiscoverAbility(PlayerAbilityType type)
    {
        if (RecordDiscovery(Codex?.Abilities, type))
        {
            GameEvents.CodexEvents.NewDiscovery?.Invoke(CodexTab.Abilities);
        }
    }
    /// <summary>
    /// Coins and weapons are recorded silently: no NewDiscovery event is raised and the
    /// added-or-duplicate result is discarded.
    /// </summary>
    public static void DiscoverCoin(CoinType type) => RecordDiscovery(Codex?.Coins, type);
    public static void DiscoverWeapon(WeaponType type) => RecordDiscovery(Codex?.Weapons, type);

    /// <summary>
    /// Each check is false when there is no player data, no codex or no list for that kind; `==
    /// true` turns the nullable result into a plain bool.
    /// </summary>
    public static bool IsHeroDiscovered(this HeroType type) => Codex?.Heroes?.Contains(type) == true;
    public static bool IsEnemyDiscovered(this EnemyType type) => Codex?.Enemies?.Contains(type) == true;
    public static bool IsRoomDiscovered(this DungeonRoomType type) => Codex?.Rooms?.Contains(type) == true;
    public static bool IsCoinDiscovered(CoinType type) => Codex?.Coins?.Contains(type) == true;
    public static bool IsAbilityDiscovered(this PlayerAbilityType type) => Codex?.Abilities?.Contains(type) == true;
    public static bool IsWeaponDiscovered(WeaponType type) => Codex?.Weapons?.Contains(type) == true;

    /// <summary>
    /// Adds a StatisticsEventBridge to the GameEvents object unless one is already attached, and
    /// adds a SteamAchievementTracker only when Steam is initialized. TryGetComponent keeps
    /// repeated calls from adding duplicates. When StatisticsEventBridge.Instance is already set,
    /// the method returns at once and the Steam tracker is not checked either. GameEvents.instance
    /// must exist before this is called.
    /// </summary>
    public static void EnsureEventTracking()
    {
        if (StatisticsEventBridge.Instance != null) { return; }

        var host = GameEvents.instance.gameObject;
        if (!host.TryGetComponent(out StatisticsEventBridge _))
        {
            host.AddComponent<StatisticsEventBridge>();
        }
        if (SteamManager.Initialized && !host.TryGetComponent(out SteamAchievementTracker _))
        {
            host.AddComponent<SteamAchievementTracker>();
        }
    }

    /// <summary>
    /// These counters fetch Statistics and ignore the call when no player data is loaded or the
    /// amount is zero or negative, so totals only grow.
    /// </summary>
    public static void RegisterDamage(long value)
    {
        var statistics = Statistics;
        if (statistics == null || value <= 0L) { return; }
        statistics.TotalDamageDealt += value;
    }

    public static void RegisterEnemiesKilled(int value = 1)
    {
        var statistics = Statistics;
        if (statistics == null || value <= 0) { return; }
        statistics.TotalEnemiesKilled += value;
    }

    /// <summary>
    /// Per-enemy counters go through GetEnemyStatistic, which returns null for EnemyType.None. The
    /// lookup runs before the value check, so a call with value 0 still adds an empty entry for a
    /// type not seen before.
    /// </summary>
    public static void RegisterEnemyKill(EnemyType type, int value = 1)
    {
        var enemyStatistic = GetEnemyStatistic(type);
        if (enemyStatistic == null || value <= 0) { return; }
        enemyStatistic.TotalKills += value;
    }

    public static void RegisterEnemyItemDropped(EnemyType type, int value = 1)
    {
        var enemyStatistic = GetEnemyStatistic(type);
        if (enemyStatistic == null || value <= 0) { return; }
        enemyStatistic.DroppedItems += value;
    }

    public static void RegisterXPGained(long value)
    {
        var statistics = Statistics;
        if (statistics == null || value <= 0L) { return; }
        statistics.TotalXPGained += value;
    }

    /// <summary>
    /// Adds value to the overall coin total and to the entry for this type. The entry is found by a
    /// linear search that skips null items, or created with value 0 when absent. For example, calls
    /// of 5 and then 3 for a new type leave one entry with value 8 and raise TotalCoinsCollected by
    /// 8. CoinType.None and non-positive amounts are ignored.
    /// </summary>
    public static void RegisterCoinCollected(CoinType type, long value)
    {
        var statistics = Statistics;
        if (statistics == null || type == CoinType.None || value <= 0L) { return; }

        statistics.TotalCoinsCollected += value;
        CoinCollectedStatistic collectedStatistic = null;
        var coinStatistics = statistics.CoinsCollected;
        if (coinStatistics != null)
        {
            for (int i = 0; i < coinStatistics.Count; i++)
            {
                var statistic = coinStatistics[i];
                if (statistic != null && statistic.type == type)
                {
                    collectedStatistic = statistic;
                    break;
                }
            }
        }

        if (collectedStatistic == null)
        {
            collectedStatistic = new CoinCollectedStatistic(type, 0);
            if (coinStatistics == null)
            {
                coinStatistics = statistics.CoinsCollected = new List<CoinCollectedStatistic>();
            }
            coinStatistics.Add(collectedStatistic);
        }
        collectedStatistic.value += value;
    }

    public static void RegisterExpeditionCoinCollected(long value)
    {
        var statistics = Statistics;
        if (statistics == null || value <= 0L) { return; }
        statistics.ExpeditionCoinsCollected += value;
    }

    /// <summary>
    /// Each call is floored on its own: 2.7 adds 2 and 0.9 adds 0, so fractional remainders are not
    /// carried between calls.
    /// </summary>
    public static void RegisterLootingSeconds(float seconds)
    {
        var statistics = Statistics;
        if (statistics == null || seconds <= 0f) { return; }
        statistics.TotalLootingSeconds += Mathf.FloorToInt(seconds);
    }

    public static void RegisterSpawnedEnemies(int value)
    {
        var statistics = Statistics;
        if (statistics == null || value <= 0) { return; }
        statistics.TotalSpawnedEnemies += value;
    }

    /// <summary>
    /// SessionsPlayed is the divisor for the per-session averages in GetOverviewGroups.
    /// </summary>
    public static void RegisterSessionPlayed()
    {
        var statistics = Statistics;
        if (statistics == null) { return; }
        statistics.SessionsPlayed++;
    }

    /// <summary>
    /// Only wooden and golden chests are counted; any other ChestType leaves the statistics
    /// unchanged.
    /// </summary>
    public static void RegisterChestDestroyed(ChestType type)
    {
        var statistics = Statistics;
        if (statistics == null) { return; }

        switch (type)
        {
            case ChestType.WoodenChest:
                statistics.WoodenChestsDestroyed++;
                break;
            case ChestType.GoldenChest:
                statistics.GoldenChestsDestroyed++;
                break;
        }
    }

    /// <summary>
    /// Finds or creates the entry for this room type, then increments it, so the first session of a
    /// room leaves SessionsPlayed at 1.
    /// </summary>
    public static void RegisterRoomSessionPlayed(DungeonRoomType type)
    {
        var statistics = Statistics;
        if (statistics == null || type == DungeonRoomType.None) { return; }

        var roomStatistic = statistics.RoomSessions.FirstOrDefault(x => x.type == type);
        if (roomStatistic == null)
        {
            roomStatistic = new RoomSessionStatistic(type);
            statistics.RoomSessions.Add(roomStatistic);
        }
        roomStatistic.SessionsPlayed++;
    }
    /// <summary>
    /// Reads without creating an entry: DungeonRoomType.None, an unseen room or missing player data
    /// all return 0.
    /// </summary>
    public static long GetRoomSessionsPlayed(DungeonRoomType type)
    {
        var statistics = Statistics;
        if (statistics == null || type == DungeonRoomType.None) { return 0L; }

        return statistics.RoomSessions.FirstOrDefault(x => x.type == type)?.SessionsPlayed ?? 0L;
    }

    /// <summary>
    /// Hero counters use GetHeroStatistic, which creates an entry on first use even when the value
    /// is then rejected.
    /// </summary>
    public static void RegisterHeroDamage(HeroType type, long value)
    {
        var heroStatistic = GetHeroStatistic(type);
        if (heroStatistic == null || value <= 0L) { return; }
        heroStatistic.TotalDamageDealt += value;
    }

    public static void RegisterHeroDamageBoosted(HeroType type, long value)
    {
        var heroStatistic = GetHeroStatistic(type);
        if (heroStatistic == null || value <= 0L) { return; }
        heroStatistic.TotalDamageBoosted += value;
    }

    public static void RegisterHeroAssignedToParty(HeroType type)
    {
        var heroStatistic = GetHeroStatistic(type);
        if (heroStatistic == null) { return; }
        heroStatistic.TimesAssignedToParty++;
    }

    public static void RegisterHeroKill(HeroType type, int value = 1)
    {
        var heroStatistic = GetHeroStatistic(type);
        if (heroStatistic == null || value <= 0) { return; }
        heroStatistic.TotalKills += value;
    }

    public static void RegisterAbilityDamage(PlayerAbilityType type, long value)
    {
        var abilityStatistic = GetAbilityStatistic(type);
        if (abilityStatistic == null || value <= 0L) { return; }
        abilityStatistic.TotalDamageDealt += value;
    }

    public static void RegisterAbilityUse(PlayerAbilityType type, int value = 1)
    {
        var abilityStatistic = GetAbilityStatistic(type);
        if (abilityStatistic == null || value <= 0) { return; }
        abilityStatistic.UseCount += value;
    }

    /// <summary>
    /// Find-or-create: returns the existing entry for type, or appends a new HeroStatistic so later
    /// calls get the same instance. Returns null for HeroType.None or when no player data is
    /// loaded. GetAbilityStatistic and GetEnemyStatistic follow the same pattern.
    /// </summary>
    public static HeroStatistic GetHeroStatistic(HeroType type)
    {
        var statistics = Statistics;
        if (statistics == null || type == HeroType.None) { return null; }

        var heroStatistic = statistics.HeroStatistics.FirstOrDefault(x => x.type == type);
        if (heroStatistic != null) { return heroStatistic; }

        heroStatistic = new HeroStatistic(type);
        statistics.HeroStatistics.Add(heroStatistic);
        return heroStatistic;
    }

    public static AbilityStatistic GetAbilityStatistic(PlayerAbilityType type)
    {
        var statistics = Statistics;
        if (statistics == null || type == PlayerAbilityType.None) { return null; }

        var abilityStatistic = statistics.AbilityStatistics.FirstOrDefault(x => x.type == type);
        if (abilityStatistic != null) { return abilityStatistic; }

        abilityStatistic = new AbilityStatistic(type);
        statistics.AbilityStatistics.Add(abilityStatistic);
        return abilityStatistic;
    }

    /// <summary>
    /// Sums UseCount over all ability entries, skipping null ones. Returns 0 when no player data is
    /// loaded; the sum is a long so large totals do not overflow int.
    /// </summary>
    public static long GetTotalAbilityUseCount()
    {
        var statistics = Statistics;
        if (statistics?.AbilityStatistics == null) { return 0L; }

        long totalUseCount = 0L;
        for (int i = 0; i < statistics.AbilityStatistics.Count; i++)
        {
            var abilityStatistic = statistics.AbilityStatistics[i];
            if (abilityStatistic != null)
            {
                totalUseCount += abilityStatistic.UseCount;
            }
        }
        return totalUseCount;
    }

    /// <summary>
    /// Declared as an extension on EnemyType, so callers can write type.GetEnemyStatistic(); the
    /// Register* enemy methods call it in plain form.
    /// </summary>
    public static EnemyStatistic GetEnemyStatistic(this EnemyType type)
    {
        var statistics = Statistics;
        if (statistics == null || type == EnemyType.None) { return null; }

        var enemyStatistic = statistics.EnemyStatistics.FirstOrDefault(x => x.type == type);
        if (enemyStatistic != null) { return enemyStatistic; }

        enemyStatistic = new EnemyStatistic(type);
        statistics.EnemyStatistics.Add(enemyStatistic);
        return enemyStatistic;
    }

    /// <summary>
    /// Builds three groups for the overview: lifetime totals, progression and economy. Chest counts
    /// stay hidden until at least one chest of that kind is destroyed. Progression counts render as
    /// "current/total", with totals taken from the game data lists on StateManager. Reading
    /// Statistics here also creates any missing statistics lists.
    /// </summary>
    public static CodexStatGroup[] GetOverviewGroups()
    {
        // PlayerData may be null. Every read below falls back to 0 or false, so the overview still
        // builds, showing zeros and Unknown placeholders.
        var playerData = StateManager.PlayerData;
        var statistics = Statistics;
        long sessionsPlayed = statistics?.SessionsPlayed ?? 0L;
        long totalDamageDealt = statistics?.TotalDamageDealt ?? 0L;
        long totalEnemiesKilled = statistics?.TotalEnemiesKilled ?? 0L;

        // Visibility thresholds match IsTabUnlocked. Rooms and enemies need at least two known
        // entries, heroes and abilities need one, and weapons depend on the blacksmith skill, not
        // on the weapon list.
        return new[]
        {
            new CodexStatGroup(
                "Overview_Group_Lifetime",
                new CodexStatEntry[]
                {
                    Known("Overview_SessionsPlayed", FormatNumber(sessionsPlayed)),
                    Known("Overview_TotalLootingSeconds", FormatDuration(statistics?.TotalLootingSeconds ?? 0L)),
                    Known("Overview_TotalDamageDealt", FormatNumber(totalDamageDealt)),
                    Known("Overview_AverageDamagePerSession", FormatAverage(totalDamageDealt, sessionsPlayed)),
                    Known("Overview_TotalEnemiesKilled", FormatNumber(totalEnemiesKilled)),
                    Known("Overview_TotalSpawnedEnemies", FormatNumber(statistics?.TotalSpawnedEnemies ?? 0L)),
                    Known("Overview_AverageEnemiesKilledPerSession", FormatAverage(totalEnemiesKilled, sessionsPlayed)),
                    CountWhenDiscovered((statistics?.WoodenChestsDestroyed ?? 0L) > 0L, "Overview_WoodenChestsDestroyed", statistics?.WoodenChestsDestroyed ?? 0L),
                    CountWhenDiscovered((statistics?.GoldenChestsDestroyed ?? 0L) > 0L, "Overview_GoldenChestsDestroyed", statistics?.GoldenChestsDestroyed ?? 0L)
                }),
            new CodexStatGroup(
                "Overview_Group_Progression",
                new CodexStatEntry[]
                {
                    Known("Overview_GuildLevel", FormatNumber(playerData?.XP?.level ?? 0)),
                    Known("Overview_TotalXPGained", FormatNumber(statistics?.TotalXPGained ?? 0L)),
                    Known("Overview_HighestSkeletonsKilled", FormatNumber(playerData?.BestSkeletonsKilled ?? 0)),
                    CountWhenDiscovered(HasUnlockedAdditionalRoom(playerData), "Overview_RoomsUnlocked", playerData?.Codex?.Rooms?.Count(x => x != DungeonRoomType.None) ?? 0, GetTotalRoomCount()),
                    CountWhenDiscovered(HasDiscoveredAdditionalEnemy(playerData), "Overview_EnemiesDiscovered", playerData?.Codex?.Enemies?.Count(x => x != EnemyType.None) ?? 0, GetTotalEnemyCount()),
                    CountWhenDiscovered(HasUnlockedHero(playerData), "Overview_TotalHeroesUnlocked", playerData?.Codex?.Heroes?.Count(IsCodexHero) ?? 0, GetTotalHeroCount()),
                    CountWhenDiscovered(HasUnlockedAbility(playerData), "Overview_TotalAbilitiesUnlocked", playerData?.Codex?.Abilities?.Count(x => x != PlayerAbilityType.None) ?? 0, GetTotalAbilityCount()),
                    CountWhenDiscovered(HasUnlockedBlacksmith(), "Overview_WeaponsUnlocked", playerData?.Codex?.Weapons?.Count(IsRealWeapon) ?? 0, GetTotalWeaponCount())
                }),
            new CodexStatGroup("Overview_Group_Economy", BuildEconomyEntries(statistics))
        };
    }

    /// <summary>
    /// Overview is always open. Other tabs use the same tests as the overview counts: one codex
    /// hero or ability, or at least two enemies or rooms. Any tab without a case here is locked,
    /// and null player data locks every tab except Overview.
    /// </summary>
    public static bool IsTabUnlocked(CodexTab tab)
    {
        var playerData = StateManager.PlayerData;
        return tab switch
        {
            CodexTab.Overview => true,
            CodexTab.Heroes => HasUnlockedHero(playerData),
            CodexTab.Abilities => HasUnlockedAbility(playerData),
            CodexTab.Bestiary => HasDiscoveredAdditionalEnemy(playerData),
            CodexTab.Rooms => HasUnlockedAdditionalRoom(playerData),
            _ => false
        };
    }

    /// <summary>
    /// Starts with the coin total, then adds one row per CoinType except None, in Enum.GetValues
    /// order. An undiscovered coin still gets a row, as the Unknown placeholder, so the row count
    /// stays the same. GuildToken is treated as discovered once any amount has been collected,
    /// regardless of the codex list.
    /// </summary>
    private static CodexStatEntry[] BuildEconomyEntries(PlayerStatistics statistics)
    {
        var entries = new List<CodexStatEntry> { Known("Overview_TotalCoinsCollected", FormatNumber(statistics?.TotalCoinsCollected ?? 0L)) };
        foreach (CoinType type in Enum.GetValues(typeof(CoinType)))
        {
            if (type == CoinType.None) { continue; }
            long value = statistics?.CoinsCollected?.FirstOrDefault(x => x.type == type)?.value ?? 0L;
            bool isDiscovered = type == CoinType.GuildToken
                ? value > 0L
                : IsCoinDiscovered(type);
            entries.Add(isDiscovered ? Known(GetCoinStatKey(type), FormatNumber(value)) : Unknown());
        }
        return entries.ToArray();
    }

    /// <summary>
    /// Marks the entry as revealed; fallback is passed through to CodexStatEntry, and no caller in
    /// this class sets it.
    /// </summary>
    private static CodexStatEntry Known(string key, string value, string fallback = null)
    {
        return new CodexStatEntry(key, value, true, fallback);
    }

    private static CodexStatEntry Unknown()
    {
        return new CodexStatEntry(UnknownLabelKey, UnknownValue, false, null);
    }

    /// <summary>
    /// Formats "current/total" with each side clamped to at least 0, so 3 of 12 rooms gives "3/12".
    /// When not discovered, the whole entry becomes the Unknown placeholder, hiding both the label
    /// and the number.
    /// </summary>
    private static CodexStatEntry CountWhenDiscovered(bool isDiscovered, string key, int current, int total)
    {
        return isDiscovered
            ? Known(key, string.Format("{0}/{1}", Mathf.Max(0, current), Mathf.Max(0, total)))
            : Unknown();
    }

    /// <summary>
    /// Long overload used for the chest counts: shows a single formatted number instead of a ratio.
    /// </summary>
    private static CodexStatEntry CountWhenDiscovered(bool isDiscovered, string key, long value)
    {
        return isDiscovered
            ? Known(key, FormatNumber(value))
            : Unknown();
    }

    private static bool HasUnlockedHero(PlayerData playerData) => playerData?.Codex?.Heroes?.Any(IsCodexHero) == true;

    private static bool HasUnlockedAbility(PlayerData playerData) => playerData?.Codex?.Abilities?.Any(x => x != PlayerAbilityType.None) == true;
    
    /// <summary>
    /// Needs at least two non-None entries, so a single recorded room or enemy keeps both the count
    /// and the tab hidden.
    /// </summary>
    private static bool HasUnlockedAdditionalRoom(PlayerData playerData) => playerData?.Codex?.Rooms?.Count(x => x != DungeonRoomType.None) > 1;

    private static bool HasDiscoveredAdditionalEnemy(PlayerData playerData) => playerData?.Codex?.Enemies?.Count(x => x != EnemyType.None) > 1;

    /// <summary>
    /// Weapon counts become visible by owning the WeaponAreaSize1 skill, not by having any weapon
    /// in the codex.
    /// </summary>
    private static bool HasUnlockedBlacksmith() => SkillExtension.HasSkill(SkillType.WeaponAreaSize1);

    /// <summary>
    /// Totals are filtered by the same rule as the unlocked counts, so None and RoyalGuard are left
    /// out of both sides of the ratio.
    /// </summary>
    private static int GetTotalHeroCount()
    {
        return StateManager.HeroesData?.Heroes?.Count(IsCodexHero) ?? 0;
    }

    public static bool IsCodexHero(PlayerHero hero)
    {
        return hero != null && IsCodexHero(hero.heroType);
    }

    public static bool IsCodexHero(this HeroData hero)
    {
        return hero != null && IsCodexHero(hero.heroType);
    }
    /// <summary>
    /// None and RoyalGuard are excluded from hero counts and from unlocking the Heroes tab.
    /// DiscoverHero and ReconcileCodexDiscoveries still record them, and only the counting filters
    /// them out. The two overloads above add a null check before calling this one.
    /// </summary>
    public static bool IsCodexHero(HeroType type)
    {
        return type != HeroType.None && type != HeroType.RoyalGuard;
    }

    private static int GetTotalAbilityCount()
    {
        return StateManager.PlayerAbilityData?.abilities?.Count(x => x != null && x.type != PlayerAbilityType.None) ?? 0;
    }

    private static int GetTotalRoomCount()
    {
        return StateManager.DungeonData?.Rooms?.Count(x => x != null && x.type != DungeonRoomType.None) ?? 0;
    }

    private static int GetTotalWeaponCount()
    {
        return StateManager.WeaponsData?.weapons?.Count(x => x != null && IsRealWeapon(x.weaponType)) ?? 0;
    }

    private static int GetTotalEnemyCount()
    {
        return StateManager.EnemyData?.Enemies?.Count(x => x != null && x.type != EnemyType.None) ?? 0;
    }

    /// <summary>
    /// None and the skill-named weapon types are left out of both the unlocked and the total weapon
    /// counts. Every other WeaponType counts, including members later added to the enum, through
    /// the default arm.
    /// </summary>
    private static bool IsRealWeapon(WeaponType type)
    {
        return type switch
        {
            WeaponType.None or WeaponType.LightningSkill or WeaponType.FallenSwordsSkill or WeaponType.ArrowRainSkill or WeaponType.TornadoSkill or WeaponType.MeteorSkill or WeaponType.WarHornSkill or WeaponType.NecromancySkill => false,
            _ => true
        };
    }

    /// <summary>
    /// Builds the label key from the enum member name: a member named X gives
    /// "Overview_CoinCollected_X". Renaming a CoinType member therefore changes its key.
    /// </summary>
    private static string GetCoinStatKey(CoinType type) => $"Overview_CoinCollected_{type}";

    private static string FormatNumber(long value)
    {
        return value.FormatBigNumber(2);
    }

    /// <summary>
    /// Uses integer division, which truncates: 1000 damage over 3 sessions shows 333. A count of
    /// zero or less returns "0" instead of dividing by zero.
    /// </summary>
    private static string FormatAverage(long total, long count)
    {
        if (count <= 0L) { return "0"; }
        return FormatNumber(total / count);
    }

    /// <summary>
    /// Shows at most two units. 3725 seconds is 1h 2m 5s and renders "1h 2m" with the seconds
    /// dropped, 125 renders "2m 5s", 45 renders "45s", and zero or negative input gives "0s".
    /// </summary>
    private static string FormatDuration(long totalSeconds)
    {
        if (totalSeconds <= 0L) { return "0s"; }

        long hours = totalSeconds / 3600L;
        long minutes = totalSeconds % 3600L / 60L;
        long seconds = totalSeconds % 60L;
        if (hours > 0L) { return $"{hours}h {minutes}m"; }
        if (minutes > 0L) { return $"{minutes}m {seconds}s"; }
        return $"{seconds}s";
    }
}
