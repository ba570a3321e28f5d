/*
 * Keeps Steam achievements and stats in step with the saved game. One component becomes the
 * instance; in Awake it makes and refreshes one SteamAchievement per const id. While enabled it
 * listens to progression events, and nearly every handler just calls Track, which recomputes every
 * stat and achievement from current state and stores the stats once. Session damage is measured
 * between the session start and end events, and the skill purchase count lives only in the Steam
 * stat.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Steamworks;
using UnityEngine;
using Utils.Ascension;
using Utils.Coins;
using Utils.PlayerAbilities;
using Utils.Progression;
using Utils.Skills;
using static GameEvents;

/// <summary>
/// Ties the game to its Steam achievements and stats: keeps one SteamAchievement per id, copies
/// the game's statistics into the Steam stats and unlocks each achievement once the saved
/// progress meets it. Added beside the StatisticsEventBridge only while Steam is initialized.
/// </summary>
public sealed class SteamAchievementTracker : MonoBehaviour
{
    public static SteamAchievementTracker Instance { get; private set; }

    /// <summary>
    /// The achievement each hero unlocks when the guild gains it.
    /// </summary>
    private static readonly Dictionary<HeroType, string> HeroAchievements = new Dictionary<HeroType, string>
    {
        { HeroType.Ranger, SteamAchievementIds.UnlockRanger },
        { HeroType.Shaman, SteamAchievementIds.UnlockShaman },
        { HeroType.Pyromancer, SteamAchievementIds.UnlockPyromancer },
        { HeroType.Paladin, SteamAchievementIds.UnlockPaladin },
        { HeroType.Crusader, SteamAchievementIds.UnlockCrusader }
    };
    private static readonly Dictionary<DungeonRoomType, string> RoomAchievements = new Dictionary<DungeonRoomType, string>
    {
        { DungeonRoomType.RustyMines, SteamAchievementIds.UnlockRoomRustyMines },
        { DungeonRoomType.CrystalHollows, SteamAchievementIds.UnlockRoomCrystalHollows },
        { DungeonRoomType.BuriedCatacombs, SteamAchievementIds.UnlockRoomBuriedCatacombs },
        { DungeonRoomType.SwampedCrypt, SteamAchievementIds.UnlockRoomSwampedCrypt },
        { DungeonRoomType.AltarOfAshes, SteamAchievementIds.UnlockRoomAltarOfAshes },
        { DungeonRoomType.ObsidianCaverns, SteamAchievementIds.UnlockRoomObsidianCaverns },
        { DungeonRoomType.SanctumOfTheDeadKing, SteamAchievementIds.UnlockRoomSanctumOfTheDeadKing }
    };
    /// <summary>
    /// The coins the skill tree unlocks; Bronze is owned from the start and tokens are not coins
    /// the player unlocks.
    /// </summary>
    private static readonly CoinType[] UnlockableCoins = { CoinType.Silver, CoinType.Gold, CoinType.Emerald, CoinType.Ruby, CoinType.Diamond };

    /// <summary>
    /// Keyed by achievement id; UnlockWhen indexes it directly, so every id it gets must be a const
    /// of SteamAchievementIds.
    /// </summary>
    private readonly Dictionary<string, SteamAchievement> achievements = new Dictionary<string, SteamAchievement>();
    /// <summary>
    /// Total damage at the last session start; zero until a session starts.
    /// </summary>
    private long sessionStartDamage;

    private void Awake()
    {
        // A second tracker removes only its own component and leaves the first as Instance.
        if (Instance != null && Instance != this)
        {
            Destroy(this);
            return;
        }

        Instance = this;
        // Every const of SteamAchievementIds is one achievement; each reads its state from Steam once.
        foreach (var field in typeof(SteamAchievementIds).GetFields())
        {
            var achievement = new SteamAchievement((string)field.GetRawConstantValue());
            achievement.Refresh();
            achievements[achievement.Id] = achievement;
        }
    }

    private void OnEnable()
    {
        GameplayEvents.SessionStarted += OnSessionStarted;
        GameplayEvents.SessionEnded += OnSessionEnded;
        UpgradeEvents.PurchaseSkill += OnSkillPurchased;
        UpgradeEvents.WeaponUnlocked += OnWeaponUnlocked;
        UpgradeEvents.BlessingUnlocked += OnBlessingUnlocked;
        ProgressionEvents.OnHeroUnlocked += OnHeroUnlocked;
        ProgressionEvents.RoomLevelUp += OnRoomLevelUp;
        PlayerAbilityEvents.AbilityUnlocked += OnAbilityUnlocked;
        PlayerAbilityEvents.SecondarySlotUnlocked += Track;
        ExpeditionEvents.RewardGenerated += OnExpeditionReward;
        ExpeditionEvents.UpgradePurchased += OnExpeditionUpgradePurchased;
        AscensionEvents.PurchaseNode += OnAscensionNodePurchased;
        AscensionEvents.AscensionPerformed += Track;
        EndingEvents.FinaleCompleted += Track;
        BossFightRuntime.BossTierDefeated += OnBossTierDefeated;
        // LevelUp comes from the static GameEvents import.
        LevelUp += Track;
    }

    private void OnDisable()
    {
        // Mirrors OnEnable, so a disabled tracker receives no events.
        GameplayEvents.SessionStarted -= OnSessionStarted;
        GameplayEvents.SessionEnded -= OnSessionEnded;
        UpgradeEvents.PurchaseSkill -= OnSkillPurchased;
        UpgradeEvents.WeaponUnlocked -= OnWeaponUnlocked;
        UpgradeEvents.BlessingUnlocked -= OnBlessingUnlocked;
        ProgressionEvents.OnHeroUnlocked -= OnHeroUnlocked;
        ProgressionEvents.RoomLevelUp -= OnRoomLevelUp;
        PlayerAbilityEvents.AbilityUnlocked -= OnAbilityUnlocked;
        PlayerAbilityEvents.SecondarySlotUnlocked -= Track;
        ExpeditionEvents.RewardGenerated -= OnExpeditionReward;
        ExpeditionEvents.UpgradePurchased -= OnExpeditionUpgradePurchased;
        AscensionEvents.PurchaseNode -= OnAscensionNodePurchased;
        AscensionEvents.AscensionPerformed -= Track;
        EndingEvents.FinaleCompleted -= Track;
        BossFightRuntime.BossTierDefeated -= OnBossTierDefeated;
        LevelUp -= Track;
    }

    private void OnDestroy()
    {
        // A destroyed duplicate never clears the live instance.
        if (Instance == this)
        {
            Instance = null;
        }
    }

    private void OnSessionStarted()
    {
        sessionStartDamage = StatisticsExtension.Statistics?.TotalDamageDealt ?? 0L;
    }

    private void OnSessionEnded()
    {
        // The damage tiers count one session: what the total grew by since the session started.
        long sessionDamage = (StatisticsExtension.Statistics?.TotalDamageDealt ?? 0L) - sessionStartDamage;
        UnlockWhen(sessionDamage >= 10_000L, SteamAchievementIds.DamageSession10K);
        UnlockWhen(sessionDamage >= 100_000L, SteamAchievementIds.DamageSession100K);
        UnlockWhen(sessionDamage >= 5_000_000L, SteamAchievementIds.DamageSession5M);
        Track();
    }

    /// <summary>
    /// Skill purchases are counted on Steam only, since a purchase is undone by ascension but the
    /// stat is lifetime.
    /// </summary>
    private void OnSkillPurchased(SkillType type)
    {
        // Reads, increments and writes the Steam stat; Track then stores it.
        SteamUserStats.GetStat(SteamStatIds.SkillPurchases, out int purchases);
        SteamUserStats.SetStat(SteamStatIds.SkillPurchases, purchases + 1);
        Track();
    }

    /// <summary>
    /// These payloads are ignored; each event only re-runs Track.
    /// </summary>
    private void OnWeaponUnlocked(WeaponType type) => Track();
    private void OnBlessingUnlocked(BlessingUI blessingUI, HeroType heroType, BlessingType blessingType) => Track();
    private void OnHeroUnlocked(HeroType type) => Track();
    private void OnRoomLevelUp(DungeonRoomType type) => Track();
    private void OnAbilityUnlocked(PlayerAbilityType type) => Track();
    private void OnExpeditionReward(ExpeditionSimulationResult result) => Track();
    private void OnExpeditionUpgradePurchased(ExpeditionState state) => Track();
    private void OnAscensionNodePurchased(AscensionNodeType type) => Track();
    private void OnBossTierDefeated(BossFightTier tier) => Track();

    /// <summary>
    /// Copies the statistics into the Steam stats, unlocks what the progress has reached and
    /// stores the stats once.
    /// </summary>
    public void Track()
    {
        var playerData = StateManager.PlayerData;
        var statistics = StatisticsExtension.Statistics;
        // Until both the save and the statistics exist, nothing is written or unlocked.
        if (playerData == null || statistics == null) { return; }

        long abilitiesUsed = StatisticsExtension.GetTotalAbilityUseCount();
        SetStat(SteamStatIds.WoodenChestsDestroyed, statistics.WoodenChestsDestroyed);
        SetStat(SteamStatIds.GoldenChestsDestroyed, statistics.GoldenChestsDestroyed);
        SetStat(SteamStatIds.TotalCoins, statistics.TotalCoinsCollected);
        SetStat(SteamStatIds.GuildLevel, LevelExtension.GetLevel());
        SetStat(SteamStatIds.SessionsPlayed, statistics.SessionsPlayed);
        SetStat(SteamStatIds.EnemiesKilled, statistics.TotalEnemiesKilled);
        SetStat(SteamStatIds.AbilitiesUsed, abilitiesUsed);
        SetStat(SteamStatIds.ExpeditionCoins, statistics.ExpeditionCoinsCollected);
        // Read back from Steam because the game keeps no lifetime count of its own.
        SteamUserStats.GetStat(SteamStatIds.SkillPurchases, out int skillPurchases);

        UnlockWhen(statistics.SessionsPlayed >= 1L, SteamAchievementIds.FirstSteps);
        UnlockWhen(statistics.SessionsPlayed >= 50L, SteamAchievementIds.Play50Sessions);
        UnlockWhen(statistics.SessionsPlayed >= 100L, SteamAchievementIds.Play100Sessions);
        UnlockWhen(statistics.SessionsPlayed >= 250L, SteamAchievementIds.Play250Sessions);
        UnlockWhen(statistics.TotalEnemiesKilled >= 1_000L, SteamAchievementIds.Kill1000Enemies);
        UnlockWhen(statistics.TotalEnemiesKilled >= 10_000L, SteamAchievementIds.Kill10000Enemies);
        UnlockWhen(statistics.TotalEnemiesKilled >= 100_000L, SteamAchievementIds.Kill100000Enemies);
        UnlockWhen(statistics.TotalCoinsCollected >= 100_000L, SteamAchievementIds.Collect100KCoins);
        UnlockWhen(statistics.TotalCoinsCollected >= 1_000_000L, SteamAchievementIds.Collect1MCoins);
        UnlockWhen(statistics.TotalCoinsCollected >= 1_000_000_000L, SteamAchievementIds.Collect1BCoins);
        UnlockWhen(statistics.WoodenChestsDestroyed >= 100L, SteamAchievementIds.Destroy100WoodenChests);
        UnlockWhen(statistics.GoldenChestsDestroyed >= 1_000L, SteamAchievementIds.Destroy1000GoldenChests);
        UnlockWhen(statistics.ExpeditionCoinsCollected >= 1_000_000L, SteamAchievementIds.Expedition1MCoins);
        UnlockWhen(statistics.ExpeditionCoinsCollected >= 50_000_000L, SteamAchievementIds.Expedition50MCoins);
        UnlockWhen(abilitiesUsed >= 100L, SteamAchievementIds.Use100Abilities);
        UnlockWhen(abilitiesUsed >= 1_000L, SteamAchievementIds.Use1000Abilities);
        UnlockWhen(skillPurchases >= 25, SteamAchievementIds.Purchase25Skills);
        UnlockWhen(skillPurchases >= 100, SteamAchievementIds.Purchase100Skills);
        UnlockWhen(LevelExtension.GetLevel() >= 5, SteamAchievementIds.GuildLevel5);
        UnlockWhen(LevelExtension.GetLevel() >= 50, SteamAchievementIds.GuildLevel50);
        UnlockWhen(LevelExtension.GetLevel() >= 100, SteamAchievementIds.GuildLevel100);

        // Each dungeon room unlocks its achievement once the player owns it.
        foreach (var room in RoomAchievements)
        {
            UnlockWhen(room.Key.HasRoom(), room.Value);
        }
        UnlockWhen(playerData.Rooms.Any(x => x.type.IsMaxLevel()), SteamAchievementIds.MaxRoomLevel);

        foreach (var hero in HeroAchievements)
        {
            UnlockWhen(GuildExtension.HasHero(hero.Key), hero.Value);
        }
        UnlockWhen(playerData.Heroes.Any(StatisticsExtension.IsCodexHero), SteamAchievementIds.UnlockFirstHero);
        // Every codex hero in the hero data must be owned, and a list with no codex heroes never
        // unlocks this.
        UnlockWhen(AllOf(StateManager.HeroesData.Heroes.Where(StatisticsExtension.IsCodexHero), x => GuildExtension.HasHero(x.heroType)), SteamAchievementIds.UnlockAllHeroes);
        // A hero's level is one plus its blessings, so it is at max once it holds every blessing.
        UnlockWhen(playerData.Heroes.Any(x => x.blessings.Count > 0 && x.blessings.Count >= x.heroType.GetHeroData()?.blessings.Count), SteamAchievementIds.MaxHeroLevel);
        // Party size must reach the maximum slot count.
        UnlockWhen(playerData.Party.Count >= GuildExtension.MaxPartySlotCount, SteamAchievementIds.UnlockAllPartySlots);

        UnlockWhen(UnlockableCoins.Any(x => x.HasCoin()), SteamAchievementIds.UnlockFirstCoin);
        UnlockWhen(UnlockableCoins.All(x => x.HasCoin()), SteamAchievementIds.UnlockAllCoins);

        UnlockWhen(playerData.PlayerAbilities.Count > 0, SteamAchievementIds.UnlockFirstAbility);
        UnlockWhen(AllOf(StateManager.PlayerAbilityData.abilities, x => x.type.HasAbility()), SteamAchievementIds.UnlockAllAbilities);
        UnlockWhen(PlayerAbilityExtension.HasSecondarySlot(), SteamAchievementIds.UnlockSecondAbilitySlot);
        // Skill-driven weapons belong to the abilities, so only the forged weapons count.
        UnlockWhen(AllOf(StateManager.WeaponsData.weapons.Where(x => x.weaponType != WeaponType.None && x.weaponType.GetAbilityType() == PlayerAbilityType.None), x => x.weaponType.HasWeapon()), SteamAchievementIds.UnlockAllWeapons);

        var skillData = StateManager.SkillTreeData.skillData;
        // Every skill across the progression, combat and loot lists must be at max level.
        UnlockWhen(AllOf(skillData.ProgressionSkills.Concat(skillData.CombatSkills).Concat(skillData.LootSkills), x => x.type.IsMaxLevel()), SteamAchievementIds.PurchaseAllSkills);
        // The expedition must exist and be unlocked, with every upgrade type at its maximum.
        UnlockWhen(playerData.Expedition != null && playerData.Expedition.IsUnlocked && Enum.GetValues<ExpeditionUpgradeType>().All(x => ExpeditionUpgradeService.IsMaxLevel(playerData.Expedition, x)), SteamAchievementIds.MaxExpeditionUpgrades);

        UnlockWhen(playerData.BossTier1Completed, SteamAchievementIds.DefeatDemonicSkeletonLord);
        UnlockWhen(playerData.BossTier2Completed, SteamAchievementIds.DefeatDemonKing);
        UnlockWhen(EndingProgression.IsFinaleCompleted(), SteamAchievementIds.CompleteEnding);
        UnlockWhen(playerData.AscensionCount > 0, SteamAchievementIds.StartAscension);
        UnlockWhen(AllOf(StateManager.AscensionTreeData.Nodes, x => x.type.IsPurchased()), SteamAchievementIds.PurchaseAllAscensionNodes);

        // Stats and unlocks set above are sent together in one store.
        SteamUserStats.StoreStats();
    }

    /// <summary>
    /// "Everything of a kind" needs at least one of that kind, so empty data never unlocks it.
    /// </summary>
    private static bool AllOf<T>(IEnumerable<T> items, Func<T, bool> owned)
    {
        // The sequence is read once, so the count and the check see the same items.
        var list = items.ToList();
        return list.Count > 0 && list.All(owned);
    }

    /// <summary>
    /// A false condition never relocks; an achievement once unlocked stays so.
    /// </summary>
    private void UnlockWhen(bool reached, string id)
    {
        if (reached)
        {
            achievements[id].Unlock();
        }
    }

    /// <summary>
    /// Steam stats are ints: larger totals are held at int.MaxValue. The stats are lifetime, so a
    /// value is only ever raised.
    /// </summary>
    private static void SetStat(string id, long value)
    {
        // A total of 3,000,000,000 is sent as 2,147,483,647.
        int stat = (int)Math.Min(value, int.MaxValue);
        // A stored value that is already equal or higher is kept; when the read fails, the new
        // value is written.
        if (SteamUserStats.GetStat(id, out int current) && current >= stat) { return; }
        SteamUserStats.SetStat(id, stat);
    }
}
