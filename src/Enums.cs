/*
 * Shared enums, small serializable structs, damage interfaces and a static registry used across
 * the game. Unity serializes enum fields by their number, and several enums here pin explicit
 * numbers, so a stored value follows the number rather than the name or the declared position.
 * Most enums start with None, which is 0 and therefore the default of any new field of that type.
 * IAttacker and IDamagable describe the damage exchange, in which the Attacker is passed along
 * with the target or the amount. StateManager holds static references that other code reads
 * directly.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.Localization;

/// <summary>
/// Members take implicit numbers from None 0 to AttackRun 9, so inserting a member in the middle
/// renumbers every member after it.
/// </summary>
[System.Serializable]
public enum AnimationType
{
    None,
    Idle,
    Walk,
    Run,
    Attack,
    Skill,
    GetHit,
    Die,
    HiddenWalk,
    AttackRun
}
/// <summary>
/// Nodes are spaced by ten, and GoldenInstinct at 45 sits between GuildFavor 40 and ReapersReach
/// 50. The gaps leave unused numbers, so a node can be inserted without renumbering the others.
/// </summary>
[Serializable]
public enum AscensionNodeType
{
    None,
    FortunesFavor = 10,
    TwinCoinage = 20,
    DistantRiches = 30,
    GuildFavor = 40,
    GoldenInstinct = 45,
    ReapersReach = 50,
    RapidOnslaught = 60,
    ArcaneMastery = 70,
    BattleHardened = 80,
    RaiseTheDead = 90,
    Reinforcement = 100,
    RangersWelcome = 110,
    VeteransGround = 120,
    TwinArcana = 130,
}
/// <summary>
/// The implicit members run from None 0 to InitialSpawnCount 9. The last three are pinned out of
/// declared order: HeroDamage is 10, HeroSpeed is 11 and CoinValue is 12. Swapping their lines does
/// not change their stored values.
/// </summary>
[Serializable]
public enum AscensionValueType
{
    None,
    ItemDropChance,
    DoubleDropChance,
    WeaponDamage,
    WeaponAreaSize,
    WeaponAttackSpeed,
    WeaponCritChance,
    AbilityDamage,
    AbilityCooldown,
    InitialSpawnCount,
    CoinValue = 12,
    HeroDamage = 10,
    HeroSpeed = 11
}

public enum AudioType
{
    Gameplay,
    Music,
}

public enum BatFlightZone
{
    Left,
    Right,
    Top,
    Bottom,
}

[Serializable]
public enum BatType
{
    None,
    GuildXP,
    RoomXP
}

/// <summary>
/// Every member uses an implicit sequential number, and class prefixes are interleaved rather than
/// kept in blocks. Appending a new blessing at the end keeps all existing values, while inserting
/// one shifts every later value.
/// </summary>
[Serializable]
public enum BlessingType
{
    None,

    TalismanOfRage,
    CrimsonGrips,
    QuickstepBoots,

    Ranger_DoubleShot,
    Ranger_Scavenger,
    Ranger_CleanShot,
    Ranger_Execution,

    Shaman_BaseSkill,

    Barbarian_ScaledSword,

    Pyromancer_FlamePulse,
    Pyromancer_GrowingFlame,
    Pyromancer_ScorchingAura,

    Barbarian_WarCry,
    Barbarian_RisingFury,

    Ranger_TreasureInstinct,
    Ranger_RicochetShot,

    Pyromancer_Combustion,
    Pyromancer_Ignite,
    Pyromancer_Flamekeeper,

    Shaman_BraveryPotion,
    Shaman_DeathOffering,
    Shaman_SpiritChain,
    Shaman_MindHex,
    Shaman_GravePact,
    Shaman_CursedFortune,

    Paladin_SacredTeachings,
    Paladin_DivineThunder,
    Paladin_DivineOath,
    Paladin_HolyPrecision,
    Paladin_SecondJudgment,
    Paladin_HolyFocus,

    Crusader_SwordCall,
    Crusader_KingsDecree,
    Crusader_RoyalTreasure,
    Crusader_RoyalGuard,
    Crusader_WarBanner,
    Crusader_ChargeCommand,

    Barbarian_AncientPillage,
    Barbarian_Hullbreaker,
    Ranger_RangersCall,
    Ranger_RapidReload,
    Shaman_MythicBreath,
    Pyromancer_CursedFire,
    Pyromancer_HungryFlame,
    Paladin_Enlightened,
    Paladin_SacredBounty,
    Crusader_FirstCommand,
    Crusader_KnightsLegacy,
    Shaman_SpiritWalk,
}

public enum BossFightTier
{
    None,
    Tier1,
    Tier2
}

[Serializable]
public enum ChestType
{
    None,
    WoodenChest,    // Ahşap kasa
    GoldenChest     // Altın kasa
}
public interface CodexPanel
{
    void Refresh();
}

/// <summary>
/// None is declared last, so its value is 5 and not 0. A default CodexTab field is therefore
/// Overview, not None.
/// </summary>
public enum CodexTab
{
    Overview,
    Heroes,
    Abilities,
    Bestiary,
    Rooms,
    None,
}
/// <summary>
/// Numbers ascend from Bronze 1 to Diamond 6, then GuildToken 7 and AscensionToken 8.
/// </summary>
[Serializable]
public enum CoinType
{
    None,
    Bronze,
    Silver,
    Gold,
    Emerald,
    Ruby,
    Diamond,
    GuildToken,
    AscensionToken,
}
/// <summary>
/// These numbers do not follow the SkillType room unlocks. For example, CrystalHollows is 2 and
/// RustyMines is 3 here, but their unlock entries are 610 and 600, so the two enums cannot be
/// mapped onto each other by arithmetic.
/// </summary>
public enum DungeonRoomType
{
    None,
    MossyAntechamber,
    CrystalHollows,
    RustyMines,
    BuriedCatacombs,
    SwampedCrypt,
    AltarOfAshes,
    ObsidianCaverns,
    SanctumOfTheDeadKing
}
/// <summary>
/// Implicit values run from None 0 to DemonKing 13. DemonicSkeletonLord and DemonKing also appear
/// as SkillType members, at 1200 and 1210.
/// </summary>
[Serializable]
public enum EnemyType
{
    None,
    Warrior,
    Archer,
    Brute,
    Wizard,
    Berserker,
    DarkArcher,
    Knight,
    Necromancer,
    DeathLord,
    DemonicSkeletonLord,
    SecondAscensionBoss,
    Imp,
    DemonKing,
}

[Serializable]
public enum ExpeditionBonusType
{
    None,
    CoinMultiplier,
    Speed,
    DoubleReward,
    ChestDropRate,
    GuildXP,
    RoomXP
}

public enum ExpeditionProjectileType
{
    None,
    RangerArrow,
    PyromancerFireball
}

/// <summary>
/// Unlike the other serializable enums here, this one has no None member, so a default field reads
/// as CoinMultiplier.
/// </summary>
[Serializable]
public enum ExpeditionUpgradeType
{
    CoinMultiplier,
    RewardCooldown,
    ChestDropRate
}

[Serializable]
public enum GameState
{
    None,
    Menu,
    Play,
    Upgrade,
    Map,
    EndingFinale
}

public enum GameplaySimulationStyle
{
    Balanced,
    Combat,
    Economy,
    RoomRush,
}
/// <summary>
/// Each of Barbarian through Crusader has an UnlockHero entry in SkillType, but RoyalGuard does
/// not.
/// </summary>
[Serializable]
public enum HeroType
{
    None,

    Barbarian,
    Shaman,
    Ranger,
    Paladin,
    Pyromancer,
    Crusader,
    RoyalGuard,
}

/// <summary>
/// This interface is representing player and enemies which can give damage to others
/// </summary>
public interface IAttacker
{
    /// <summary>
    /// The Attacker that deals the damage is passed in together with its target.
    /// </summary>
    void GiveDamage(Attacker attacker, IDamagable damagable);
}

/// <summary>
/// HP and maxHP are read-only through this interface, so any change to them goes through Heal,
/// GetDamage or Die.
/// </summary>
public interface IDamagable
{
    float HP { get; }
    float maxHP { get; }

    void Heal(float amount);
    /// <summary>
    /// The amount and the critical flag arrive as separate arguments, so an implementer can react
    /// to a critical hit without inspecting the amount.
    /// </summary>
    void GetDamage(Attacker attacker, float amount, bool isCritical);
    void Die();
}

public interface ITreeViewportPopup
{
    void HandleViewportDragStarted();
    void HandleViewportDrag();
    void HandleViewportDragEnded();
}

[Serializable]
public enum ItemType
{
    None,

    BoneShards,
    LeatherBracelet,
    CrackedIronHelm,
    SpellScroll,
    BloodfangAmulet,
    RingOfAccuracy,
    InfernalSkull,
    NecroticTome,
    GobletofRadiantSouls
}

/// <summary>
/// Links a Unity Localization locale to the TextMesh Pro font used for it and to a display name.
/// </summary>
[Serializable]
public struct LanguageFontPair
{
    public Locale locale;
    public TMP_FontAsset fontAsset;
    public string languageName;
}
/// <summary>
/// PlayerAbilityExtension reads any value other than Secondary as the primary slot.
/// </summary>
public enum PlayerAbilitySlotType
{
    Primary,
    Secondary
}

/// <summary>
/// Each non-None member is mapped one-to-one to a skill WeaponType in PlayerAbilityExtension, and
/// each has an UnlockAbility entry in SkillType.
/// </summary>
[Serializable]
public enum PlayerAbilityType
{
    None,
    Lightning,
    FallenSwords,
    ArrowRain,
    Tornado,
    Meteor,
    WarHorn,
    Necromancy,
}

/// <summary>
/// Each stat is a separate bit, so several stats combine into one value. For example, Damage |
/// Cooldown is 1 + 4 = 5, and None (0) means no stat at all.
/// </summary>
[Flags]
public enum PlayerAbilityUpgradeStat
{
    None = 0,
    Damage = 1 << 0,
    Area = 1 << 1,
    Cooldown = 1 << 2,
    Duration = 1 << 3
}

/// <summary>
/// There is no None member, so a default field is DamagePercent.
/// </summary>
public enum PlayerAbilityValueType
{
    DamagePercent,
    Area,
    Duration,
    SkeletonCount,
    CombatSpeedPercent,
    SwordCount
}

public enum RandomPitch
{
    None,
    Low,
    Medium,
    High,
    NotRandomHigh
}
[Serializable]
public enum RoomBonusType
{
    None,
    CoinBonus,
    EXPBonus,
    DurationBonus,
    SkeletonLimitBonus,
    ItemDropBonus,
    PartyXPBonus,
    MoveSpeedBonus,
    ExpeditionCoinBonus,
}
/// <summary>
/// Bundles a clip with its playback volume and a priority.
/// </summary>
[Serializable]
public struct SFX
{
    public AudioClip clip;
    public float volume;
    /// <summary>
    /// Range limits the inspector control for priority to values from 0 to 256.
    /// </summary>
    [Range(0, 256)]
    public int priority;
}
public enum SandboxBuildMode
{
    Production,
    Sandbox,
}
/// <summary>
/// The explicit values put the side in bit 1 and the height in bit 0. Right regions are 2 and 3,
/// and top regions are 1 and 3.
/// </summary>
public enum ScreenRegion
{
    LeftBot = 0,
    LeftTop = 1,
    RightBot = 2,
    RightTop = 3
}
/// <summary>
/// Implicit values continue from each pinned member, and the pinned members leave gaps at 14, 20
/// and 21.
/// </summary>
[Serializable]
public enum SharedValueType
{
    None,
    InitialSpawnCount,
    SessionDuration,
    /// <summary>
    /// This member holds value 3, so KillXP and every member after it keep their numbers.
    /// </summary>
    DungeonRoomSize_deleted,
    KillXP,
    CoinValue,
    ItemDropChance,
    ItemValue,
    ChanceToSpawnSkeletonOnDeath,
    WeaponAreaSize,
    WeaponDamage,
    WeaponAttackDuration,
    WeaponCritChance,
    LightningSpawnChanceAfterKill,
    /// <summary>
    /// Pinned to 15, which leaves 14 unused. The next four members count up from here to 19.
    /// </summary>
    WoodenChestChance = 15,
    WoodenChestRewardBonus,
    MagicalAttackChance,
    NecroticRitual,
    FallenSwordsChanceEverySecond,
    /// <summary>
    /// Pinned to 22, so AbilityArea is 23 and the members after it follow in order.
    /// </summary>
    AbilityDamage = 22,
    AbilityArea,
    AbilityCooldownReduction,
    AbilityDuration,
    ExecutionChance,
    DoubleDropChance,
    DoubleXPChance,
    EchoCastChance,
    TwinCastChance,
    CooldownResetChance,
    GoldenChestChance,
    GoldenChestRewardBonus,
    MeteorChanceEverySecond,
    WarHornKillInterval,
    AbyssalCallCount,
    GuildBatCount,
    GuildBatBonus,
    RoomBatCount,
    RoomBatBonus,
    FallenSwordCount,
    TornadoChance
}

[Serializable]
public enum SkillCategory
{
    None,
    Progression,
    Combat,
    Loot
}
/// <summary>
/// Each skill line gets a block of ten, and its tiers are numbered consecutively inside that block;
/// MoreSkeletons1 is 10 and MoreSkeletons10 is 19. A block therefore holds at most ten tiers before
/// it runs into the next line. Unlock entries use their own hundreds ranges from 500 upward.
/// </summary>
[Serializable]
public enum SkillType
{
    None,
    MoreSkeletons1 = 10,
    MoreSkeletons2 = 11,
    MoreSkeletons3 = 12,
    MoreSkeletons4 = 13,
    MoreSkeletons5 = 14,
    MoreSkeletons6 = 15,
    MoreSkeletons7 = 16,
    MoreSkeletons8 = 17,
    MoreSkeletons9 = 18,
    MoreSkeletons10 = 19,


    ChanceToSpawnSkeletonOnDeath1 = 20,
    ChanceToSpawnSkeletonOnDeath2 = 21,
    ChanceToSpawnSkeletonOnDeath3 = 22,
    ChanceToSpawnSkeletonOnDeath4 = 23,
    ChanceToSpawnSkeletonOnDeath5 = 24,
    ChanceToSpawnSkeletonOnDeath6 = 25,


    WeaponAreaSize1 = 30,
    WeaponAreaSize2 = 31,
    WeaponAreaSize3 = 32,
    WeaponAreaSize4 = 33,
    WeaponAreaSize5 = 34,

    WeaponDamage1 = 40,
    WeaponDamage2 = 41,
    WeaponDamage3 = 42,
    WeaponDamage4 = 43,
    WeaponDamage5 = 44,
    WeaponDamage6 = 45,

    WeaponAttackSpeed1 = 50,
    WeaponAttackSpeed2 = 51,
    WeaponAttackSpeed3 = 52,

    WeaponCritChance1 = 60,
    WeaponCritChance2 = 61,
    WeaponCritChance3 = 62,


    CoinDropValue1 = 70,
    CoinDropValue2 = 71,
    CoinDropValue3 = 72,
    CoinDropValue4 = 73,
    CoinDropValue5 = 74,
    CoinDropValue6 = 75,
    CoinDropValue7 = 76,
    CoinDropValue8 = 77,
    CoinDropValue9 = 78,
    CoinDropValue10 = 79,


    MoreXPOnKill1 = 80,
    MoreXPOnKill2 = 81,
    MoreXPOnKill3 = 82,
    MoreXPOnKill4 = 83,
    MoreXPOnKill5 = 84,
    MoreXPOnKill6 = 85,
    MoreXPOnKill7 = 86,
    MoreXPOnKill8 = 87,



    SessionDuration1 = 90,
    SessionDuration2 = 91,
    SessionDuration3 = 92,
    SessionDuration4 = 93,
    SessionDuration5 = 94,

    ItemDropChance1 = 100,
    ItemDropChance2 = 101,
    ItemDropChance3 = 102,

    ItemValueBonus1 = 110,
    ItemValueBonus2 = 111,
    ItemValueBonus3 = 112,
    ItemValueBonus4 = 113,
    ItemValueBonus5 = 114,
    ItemValueBonus6 = 115,


    /// <summary>
    /// Automatically pick the item when touch
    /// </summary>
    AutoLoot = 120,


    MagicalAttack1 = 130,
    MagicalAttack2 = 131,
    MagicalAttack3 = 132,
    MagicalAttack4 = 133,
    MagicalAttack5 = 134,
    MagicalAttack6 = 135,


    NecroticRitual1 = 140,
    NecroticRitual2 = 141,
    NecroticRitual3 = 142,
    NecroticRitual4 = 143,
    NecroticRitual5 = 144,

    BoneHarvest1 = 150,
    BoneHarvest2 = 151,
    BoneHarvest3 = 152,
    BoneHarvest4 = 153,
    BoneHarvest5 = 154,

    Execution1 = 160,
    Execution2 = 161,
    Execution3 = 162,

    AbilityDamage1 = 170,
    AbilityDamage2 = 171,
    AbilityDamage3 = 172,

    AbilityArea1 = 180,
    AbilityArea2 = 181,
    AbilityArea3 = 182,

    AbilityCooldown1 = 190,
    AbilityCooldown2 = 191,
    AbilityCooldown3 = 192,

    AbilityDuration1 = 200,
    AbilityDuration2 = 201,
    AbilityDuration3 = 202,

    UnlockWoodenChest = 210,

    WoodenChest_Spawn1 = 220,
    WoodenChest_Spawn2 = 221,

    WoodenChest_Bonus1 = 230,
    WoodenChest_Bonus2 = 231,

    UnlockGoldenChest = 240,

    GoldenChest_Spawn1 = 250,
    GoldenChest_Spawn2 = 251,

    GoldenChest_Bonus1 = 260,
    GoldenChest_Bonus2 = 261,

    DoubleDropChance1 = 270,
    DoubleDropChance2 = 271,
    DoubleDropChance3 = 272,
    DoubleDropChance4 = 273,
    DoubleDropChance5 = 274,

    DoubleXPChance1 = 280,
    DoubleXPChance2 = 281,
    DoubleXPChance3 = 282,
    DoubleXPChance4 = 283,
    DoubleXPChance5 = 284,

    EchoCastChance1 = 290,
    EchoCastChance2 = 291,

    TwinCastChance1 = 300,
    TwinCastChance2 = 301,

    CooldownResetChance1 = 310,
    CooldownResetChance2 = 311,
    CooldownResetChance3 = 312,

    UnlockExpeditions = 320,

    AbyssalCall1 = 330,
    AbyssalCall2 = 331,
    AbyssalCall3 = 332,

    GuildBatCount1 = 340,
    GuildBatCount2 = 341,

    GuildBatBonus1 = 350,
    GuildBatBonus2 = 351,

    RoomBatCount1 = 360,
    RoomBatCount2 = 361,

    RoomBatBonus1 = 370,
    RoomBatBonus2 = 371,

    SecondaryAbilitySlot = 380,

    /// <summary>
    /// Party slot unlocks step by ten rather than one: 500, 510, 520 and 530.
    /// </summary>
    UnlockPartySlot1 = 500,
    UnlockPartySlot2 = 510,
    UnlockPartySlot3 = 520,
    UnlockPartySlot4 = 530,

    UnlockRoom_RustyMines = 600,
    UnlockRoom_CrystalHollows = 610,
    UnlockRoom_BuriedCatacombs = 620,
    UnlockRoom_SwampedCrypt = 630,
    UnlockRoom_AltarOfAshes = 640,
    UnlockRoom_ObsidianCaverns = 650,
    UnlockRoom_SanctumOfTheDeadKing = 660,

    UnlockHero_Barbarian = 700,
    UnlockHero_Shaman = 710,
    UnlockHero_Ranger = 720,
    UnlockHero_Paladin = 730,
    UnlockHero_Pyromancer = 740,
    UnlockHero_Crusader = 750,


    UnlockEnemy_Archer = 810,
    UnlockEnemy_Brute = 820,
    UnlockEnemy_Wizard = 830,
    UnlockEnemy_Berserker = 840,
    UnlockEnemy_DarkArcher = 850,
    UnlockEnemy_Knight = 860,
    UnlockEnemy_Necromancer = 870,
    UnlockEnemy_DeathLord = 880,


    UnlockCoin_Silver = 900,
    UnlockCoin_Gold = 910,
    UnlockCoin_Emerald = 920,
    UnlockCoin_Ruby = 930,
    UnlockCoin_Diamond = 940,


    /// <summary>
    /// Each ability unlock ends in 0, and its follow-up entries take the next numbers in the same
    /// ten, such as FallenSwords at 1010 to 1012.
    /// </summary>
    UnlockAbility_Lightning = 1000,
    Lightning_Spawn = 1001,


    UnlockAbility_FallenSwords = 1010,
    FallenSwords_Spawn = 1011,
    FallenSwords_Upgrade = 1012,


    UnlockAbility_ArrowRain = 1020,

    UnlockAbility_Tornado = 1030,
    Tornado_Spawn = 1031,


    UnlockAbility_Meteor = 1040,
    Meteor_Spawn = 1041,

    UnlockAbility_WarHorn = 1050,
    WarHorn_Spawn = 1051,

    UnlockAbility_Necromancy = 1060,


    Ending1 = 1100,
    Ending2 = 1110,

    DemonicSkeletonLord = 1200,
    DemonKing = 1210
}
/// <summary>
/// Global static registry, and every field is shared by all callers. Reference fields start as null
/// until code elsewhere assigns them, which is why PlayerAbilityExtension null-checks PlayerData,
/// PlayerAbilityData and WeaponsData before using them.
/// </summary>
public static class StateManager
{
    public static GameObject Canvas;
    public static PlayerData PlayerData;
    public static List<RoomEnemy> currentEnemyList;
    public static CameraController cameraController;
    public static HoverAttacker attacker;
    public static PlayerAbilityManager playerAbilityManager;
    public static TutorialData TutorialData;
    public static SkillTreeData SkillTreeData;
    public static AscensionTreeData AscensionTreeData;
    public static ExpeditionUpgradeData ExpeditionUpgradeData;
    public static ExpeditionBonusData ExpeditionBonusData;
    public static PlayerAbilityData PlayerAbilityData;
    public static SpriteData SpriteData;
    public static SharedValueData SharedValueData;
    public static DungeonData DungeonData;
    public static RoomBonusData RoomBonusData;
    public static EnemyData EnemyData;
    public static HeroesData HeroesData;
    public static HeroWeaponData HeroWeaponData;
    public static ItemData ItemData;
    /// <summary>
    /// PlayerAbilityExtension.GetSkillWeapon reads the skills list from this field.
    /// </summary>
    public static EquipmentData WeaponsData;
    public static LanguageData LanguageData;
    public static SessionData SessionData;
    public static SandboxBuildSettings sandboxBuildSettings;
    public static List<string> SupportedResolutions;
}
