using System.Collections.Generic;
using DG.Tweening;

/// <summary>
/// Serialized as the whole save file, so renaming or retyping a field loses that value from
/// existing saves.
/// </summary>
public class PlayerData
{
    /// <summary>
    /// Compared against Application.version on load; any mismatch runs VersionMigrator before the
    /// profile becomes active.
    /// </summary>
    public string ApplicationVersion;    // Last loaded game version
    public SettingsData settingsData;    // User settings
    /// <summary>
    /// Defaults to WeaponType.None on a new profile until InitialAssignments equips the starting
    /// dagger.
    /// </summary>
    public WeaponType Weapon;   
    public PlayerAbilityType SelectedPlayerAbility;
    /// <summary>
    /// Only meaningful while HasSecondaryPlayerAbilitySlot is true; otherwise load resets it to
    /// None.
    /// </summary>
    public PlayerAbilityType SelectedSecondaryPlayerAbility;
    public bool HasSecondaryPlayerAbilitySlot;
    public DungeonRoomType RoomType;
    public List<TutorialType> PlayerTutorials;
    public List<PlayerSkill> Skills; 
    public List<PlayerAscensionNode> AscensionNodes;
    public List<AscensionValue> AscensionValues;
    public int AscensionCount;
    public bool AscensionTreeUnlocked;
    public List<PlayerAbilityType> PlayerAbilities;
    public List<WeaponType> Weapons; 
    public List<SharedValue> SharedValues;  
    public List<PlayerHero> Heroes;    
    public List<HeroType> Party;
    public List<PlayerEnemy> Enemies;      
    public List<Balance> Coins;    
    public List<CoinSessionHighScore> CoinSessionHighScores;
    public PlayerStatistics Statistics;
    public int BestSkeletonsKilled;   // Deprecated: kept only for save-file compatibility.
    public int BestGatheredEXP;       // Deprecated: kept only for save-file compatibility.
    public List<PlayerRoom> Rooms;
    public List<PlayerItem> Inventory;
    public Experience XP;
    /// <summary>
    /// Null means the expedition is still locked; UnlockExpedition checks this to unlock only once.
    /// </summary>
    public ExpeditionState Expedition;
    public bool isDemoCompleted;
    public bool isTutorialDone;
    public bool EndingSequenceCompleted;
    public BossFightTier PendingBossTier;
    public bool BossTier1Completed;
    public bool BossTier2Completed;
    public DungeonRoomType LastMusicRoom;
    public CodexDiscoveries Codex;
}

/// <summary>
/// Coin tipine gore kisisel en yuksek kazanim rekoru.
/// Oturum Sonuclarinda kredi oranina gore secilen coin'in bu degeri
/// gecilmisse Yeni Rekor banner'i gosterilir.
/// </summary>
[System.Serializable]
public class CoinSessionHighScore
{
    /// <summary>
    /// Callers keep type unique per entry; it is not enforced here.
    /// </summary>
    public CoinType type;
    public long value;

    public CoinSessionHighScore(CoinType type, long value)
    {
        this.type = type;
        this.value = value;
    }
}

/// <summary>
/// Player-facing aggregate statistics.
///
/// These values are intentionally persistent rather than session-only so the profile and
/// future Codex UI can use all-time facts. Keep names stable once released, because they are
/// saved into player JSON files.
/// </summary>
[System.Serializable]
public class PlayerStatistics
{
    /// <summary>
    /// Counters are long so all-time totals do not overflow an int over long play.
    /// </summary>
    public long TotalDamageDealt;
    public long TotalEnemiesKilled;
    public long TotalXPGained;
    public long TotalCoinsCollected;
    public long TotalLootingSeconds;
    public long TotalSpawnedEnemies;
    public long SessionsPlayed;
    public long WoodenChestsDestroyed;
    public long GoldenChestsDestroyed;
    public long ExpeditionCoinsCollected;
    public List<CoinCollectedStatistic> CoinsCollected = new List<CoinCollectedStatistic>();
    public List<HeroStatistic> HeroStatistics = new List<HeroStatistic>();
    public List<AbilityStatistic> AbilityStatistics = new List<AbilityStatistic>();
    public List<EnemyStatistic> EnemyStatistics = new List<EnemyStatistic>();
    public List<RoomSessionStatistic> RoomSessions = new List<RoomSessionStatistic>();
}

[System.Serializable]
public class CoinCollectedStatistic
{
    public CoinType type;
    public long value;

    /// <summary>
    /// Parameterless constructor lets the JSON deserializer build instances when loading saves.
    /// </summary>
    public CoinCollectedStatistic()
    {
    }

    public CoinCollectedStatistic(CoinType type, long value)
    {
        this.type = type;
        this.value = value;
    }
}

[System.Serializable]
public class HeroStatistic
{
    public HeroType type;
    public long TotalDamageDealt;
    public long TotalDamageBoosted;
    public int TimesAssignedToParty;
    public int TotalKills;

    /// <summary>
    /// Needed by the deserializer; the typed constructor leaves all counters at zero.
    /// </summary>
    public HeroStatistic()
    {
    }

    public HeroStatistic(HeroType type)
    {
        this.type = type;
    }
}

[System.Serializable]
public class AbilityStatistic
{
    public PlayerAbilityType type;
    public long TotalDamageDealt;
    public int UseCount;

    public AbilityStatistic()
    {
    }

    public AbilityStatistic(PlayerAbilityType type)
    {
        this.type = type;
    }
}

[System.Serializable]
public class EnemyStatistic
{
    public EnemyType type;
    public long TotalKills;
    public long DroppedItems;

    public EnemyStatistic()
    {
    }

    public EnemyStatistic(EnemyType type)
    {
        this.type = type;
    }
}

[System.Serializable]
public class RoomSessionStatistic
{
    public DungeonRoomType type;
    public long SessionsPlayed;

    public RoomSessionStatistic()
    {
    }

    public RoomSessionStatistic(DungeonRoomType type)
    {
        this.type = type;
    }
}
