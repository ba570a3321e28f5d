/// <summary>
/// Holds the stat keys as const strings with a STAT_ prefix. Like any const, each value is compiled
/// into its callers, so editing one changes the key they send. Order carries no meaning.
/// </summary>
public static class SteamStatIds
{
    public const string WoodenChestsDestroyed = "STAT_WOODEN_CHESTS_DESTROYED";
    public const string GoldenChestsDestroyed = "STAT_GOLDEN_CHESTS_DESTROYED";
    public const string TotalCoins = "STAT_TOTAL_COINS";
    public const string GuildLevel = "STAT_GUILD_LEVEL";
    public const string SessionsPlayed = "STAT_SESSIONS_PLAYED";
    public const string EnemiesKilled = "STAT_ENEMIES_KILLED";
    public const string AbilitiesUsed = "STAT_ABILITIES_USED";
    public const string SkillPurchases = "STAT_SKILL_PURCHASES";
    public const string ExpeditionCoins = "STAT_EXPEDITION_COINS";
}
