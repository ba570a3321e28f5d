/// <summary>
/// Holds the achievement keys as compile-time string constants, so callers use a member name
/// instead of repeating the text. Because these are const, each string is copied into the code that
/// uses it when that code is compiled. Editing a value changes the key callers pass, and code built
/// separately keeps the old text until it is rebuilt. Values follow the pattern ACH_ plus the
/// member name in upper snake case.
/// </summary>
public static class SteamAchievementIds
{
    /// <summary>
    /// Unlike an enum member, a constant is used by its text and not by its position, so reordering
    /// or inserting members here changes nothing.
    /// </summary>
    public const string FirstSteps = "ACH_FIRST_STEPS";
    public const string UnlockFirstHero = "ACH_UNLOCK_FIRST_HERO";
    public const string UnlockFirstAbility = "ACH_UNLOCK_FIRST_ABILITY";
    /// <summary>
    /// There is one key per named room. Nothing in this class links a key to any room value, so a
    /// new room needs its own constant added by hand.
    /// </summary>
    public const string UnlockRoomRustyMines = "ACH_UNLOCK_ROOM_RUSTY_MINES";
    public const string UnlockRoomCrystalHollows = "ACH_UNLOCK_ROOM_CRYSTAL_HOLLOWS";
    public const string UnlockRoomBuriedCatacombs = "ACH_UNLOCK_ROOM_BURIED_CATACOMBS";
    public const string UnlockRoomSwampedCrypt = "ACH_UNLOCK_ROOM_SWAMPED_CRYPT";
    public const string UnlockRoomAltarOfAshes = "ACH_UNLOCK_ROOM_ALTAR_OF_ASHES";
    public const string UnlockRoomObsidianCaverns = "ACH_UNLOCK_ROOM_OBSIDIAN_CAVERNS";
    public const string UnlockRoomSanctumOfTheDeadKing = "ACH_UNLOCK_ROOM_SANCTUM_OF_THE_DEAD_KING";
    public const string MaxRoomLevel = "ACH_MAX_ROOM_LEVEL";
    /// <summary>
    /// The counts 100 and 1000 appear only in the name and the text. This class defines no
    /// threshold, so changing a required count elsewhere leaves these strings as they are.
    /// </summary>
    public const string Destroy100WoodenChests = "ACH_DESTROY_100_WOODEN_CHESTS";
    public const string Destroy1000GoldenChests = "ACH_DESTROY_1000_GOLDEN_CHESTS";
    /// <summary>
    /// The three coin tiers, 100K, 1M and 1B, differ only by the suffix in their key text.
    /// </summary>
    public const string Collect100KCoins = "ACH_COLLECT_100K_COINS";
    public const string Collect1MCoins = "ACH_COLLECT_1M_COINS";
    public const string Collect1BCoins = "ACH_COLLECT_1B_COINS";
    public const string UnlockFirstCoin = "ACH_UNLOCK_FIRST_COIN";
    public const string UnlockAllCoins = "ACH_UNLOCK_ALL_COINS";
    /// <summary>
    /// The guild tiers 5, 50 and 100 are text too; no level number is stored here.
    /// </summary>
    public const string GuildLevel5 = "ACH_GUILD_LEVEL_5";
    public const string GuildLevel50 = "ACH_GUILD_LEVEL_50";
    public const string GuildLevel100 = "ACH_GUILD_LEVEL_100";
    public const string UnlockAllPartySlots = "ACH_UNLOCK_ALL_PARTY_SLOTS";
    public const string UnlockRanger = "ACH_UNLOCK_RANGER";
    public const string UnlockShaman = "ACH_UNLOCK_SHAMAN";
    public const string UnlockPyromancer = "ACH_UNLOCK_PYROMANCER";
    public const string UnlockPaladin = "ACH_UNLOCK_PALADIN";
    public const string UnlockCrusader = "ACH_UNLOCK_CRUSADER";
    public const string UnlockAllHeroes = "ACH_UNLOCK_ALL_HEROES";
    public const string MaxHeroLevel = "ACH_MAX_HERO_LEVEL";
    public const string UnlockAllWeapons = "ACH_UNLOCK_ALL_WEAPONS";
    /// <summary>
    /// The session, kill and ability-use keys form stepped tiers, each a separate constant with no
    /// link to the others.
    /// </summary>
    public const string Play50Sessions = "ACH_PLAY_50_SESSIONS";
    public const string Play100Sessions = "ACH_PLAY_100_SESSIONS";
    public const string Play250Sessions = "ACH_PLAY_250_SESSIONS";
    public const string Kill1000Enemies = "ACH_KILL_1000_ENEMIES";
    public const string Kill10000Enemies = "ACH_KILL_10000_ENEMIES";
    public const string Kill100000Enemies = "ACH_KILL_100000_ENEMIES";
    /// <summary>
    /// These keys name amounts within a session, unlike the running totals named in the kill keys
    /// above.
    /// </summary>
    public const string DamageSession10K = "ACH_DAMAGE_SESSION_10K";
    public const string DamageSession100K = "ACH_DAMAGE_SESSION_100K";
    public const string DamageSession5M = "ACH_DAMAGE_SESSION_5M";
    public const string UnlockAllAbilities = "ACH_UNLOCK_ALL_ABILITIES";
    public const string UnlockSecondAbilitySlot = "ACH_UNLOCK_SECOND_ABILITY_SLOT";
    public const string Use100Abilities = "ACH_USE_100_ABILITIES";
    public const string Use1000Abilities = "ACH_USE_1000_ABILITIES";
    public const string Purchase25Skills = "ACH_PURCHASE_25_SKILLS";
    public const string Purchase100Skills = "ACH_PURCHASE_100_SKILLS";
    public const string PurchaseAllSkills = "ACH_PURCHASE_ALL_SKILLS";
    public const string Expedition1MCoins = "ACH_EXPEDITION_1M_COINS";
    public const string Expedition50MCoins = "ACH_EXPEDITION_50M_COINS";
    public const string MaxExpeditionUpgrades = "ACH_MAX_EXPEDITION_UPGRADES";
    /// <summary>
    /// The ending and ascension keys close the list. Their place in it has no effect, since each
    /// key is used by its text.
    /// </summary>
    public const string CompleteEnding = "ACH_COMPLETE_ENDING";
    public const string StartAscension = "ACH_START_ASCENSION";
    public const string DefeatDemonicSkeletonLord = "ACH_DEFEAT_DEMONIC_SKELETON_LORD";
    public const string DefeatDemonKing = "ACH_DEFEAT_DEMON_KING";
    public const string PurchaseAllAscensionNodes = "ACH_PURCHASE_ALL_ASCENSION_NODES";
}
