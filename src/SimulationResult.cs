/*
 * Accumulates statistics while a simulation runs. RunData holds run-wide totals and is
 * serializable. SessionSimulationStats collects one session's counters, keyed by coin, item,
 * weapon, hero, ability and blessing type. AbilityUnlockData records when an ability became
 * available. All keyed counters go through AddValue, which creates a missing key at zero and skips
 * zero amounts.
 */
using System;
using System.Collections.Generic;
using System.Linq;

[Serializable]
public class RunData {
    /// <summary>
    /// Run-wide totals. Only the two coin dictionaries and abilityUnlocks have helper methods here;
    /// the plain counters are set directly by callers.
    /// </summary>
    public int runID;
    public float runStartTime;
    public float runEndTime;
    public int sessionCount;
    public int kills;    
    public int xp;
    public int roomXPEvents;
    public Dictionary<CoinType, long> expeditionCoins = new Dictionary<CoinType, long>();
    public Dictionary<CoinType, long> activeSessionCoins = new Dictionary<CoinType, long>();
    public long playerWeaponDamage;
    public int playerWeaponHits;
    public int playerCriticalHits;
    public int playerWeaponKills;
    public int heroDamage;
    public int abilityUses;
    public int abilityDamage;
    public int expeditionKills;
    public int expeditionChests;
    public List<AbilityUnlockData> abilityUnlocks = new List<AbilityUnlockData>();

    /// <summary>
    /// Repeated calls accumulate. Adding 5 and then 7 of the same coin type stores 12.
    /// </summary>
    public void AddExpeditionCoin(CoinType type, long amount) => AddValue(expeditionCoins, type, amount);

    /// <summary>
    /// Merges a session's coin totals into the run totals, key by key. A null dictionary is
    /// ignored.
    /// </summary>
    public void AddActiveSessionCoins(Dictionary<CoinType, long> coins) {
        if (coins == null)
            return;

        foreach (var coin in coins)
            AddValue(activeSessionCoins, coin.Key, coin.Value);
    }

    /// <summary>
    /// A zero amount returns before any key is created, so a dictionary only holds types that
    /// received a non-zero amount. Negative amounts are added as given.
    /// </summary>
    void AddValue<TKey>(Dictionary<TKey, long> values, TKey key, long amount) {
        if (amount == 0)
            return;

        if (!values.ContainsKey(key))
            values[key] = 0;

        values[key] += amount;
    }

    void AddValue<TKey>(Dictionary<TKey, int> values, TKey key, int amount) {
        if (amount == 0)
            return;

        if (!values.ContainsKey(key))
            values[key] = 0;

        values[key] += amount;
    }
}

[Serializable]
public class AbilityUnlockData {
    public PlayerAbilityType type;
    public float elapsedTime;
    public int completedSessions;
}

/// <summary>
/// The index, start time and room type are fixed by the constructor. Duration, the counters and the
/// end snapshots are filled in while the session runs and when it ends.
/// </summary>
public class SessionSimulationStats {
    public readonly int sessionIndex;
    public readonly float startTime;
    public readonly DungeonRoomType roomType;
    public float duration;
    public readonly Dictionary<CoinType, long> coins = new Dictionary<CoinType, long>();
    public readonly Dictionary<CoinType, long> expeditionCoins = new Dictionary<CoinType, long>();
    /// <summary>
    /// Coin amounts that set a new best in this session, kept alongside the best values they
    /// replaced.
    /// </summary>
    public readonly Dictionary<CoinType, long> newBestCoins = new Dictionary<CoinType, long>();
    public readonly Dictionary<CoinType, long> previousBestCoins = new Dictionary<CoinType, long>();
    public readonly Dictionary<ItemType, int> items = new Dictionary<ItemType, int>();
    public readonly Dictionary<WeaponType, int> playerWeaponDamage = new Dictionary<WeaponType, int>();
    public readonly Dictionary<HeroType, int> heroDamage = new Dictionary<HeroType, int>();
    public int kills;
    public int xp;
    public int roomXPEvents;
    /// <summary>
    /// Guild token balances read at the start and end of the session, so the difference is what the
    /// session earned.
    /// </summary>
    public long startGuildTokens;
    public long endGuildTokens;

    public readonly Dictionary<PlayerAbilityType, int> abilityUses = new Dictionary<PlayerAbilityType, int>();
    public readonly Dictionary<PlayerAbilityType, int> abilityDamage = new Dictionary<PlayerAbilityType, int>();
    public int expeditionKills;
    public int expeditionChests;
    public int playerWeaponHits;
    public int playerCriticalHits;
    public int playerWeaponKills;
    public readonly Dictionary<BlessingType, int> blessingsUsed = new Dictionary<BlessingType, int>();

    /// <summary>
    /// These totals are summed from the dictionaries on every read. Enumerable.Sum over ints is
    /// checked, so a total beyond the int range throws OverflowException.
    /// </summary>
    public int TotalPlayerWeaponDamage => playerWeaponDamage.Values.Sum();
    public int TotalHeroDamage => heroDamage.Values.Sum();
    public int TotalAbilityUses => abilityUses.Values.Sum();
    public int TotalAbilityDamage => abilityDamage.Values.Sum();
    /// <summary>
    /// Snapshots of coin and item holdings at the end of the session. Unlike the other dictionaries
    /// they are not readonly and can be replaced.
    /// </summary>
    public Dictionary<CoinType, long> endCoins = new Dictionary<CoinType, long>();
    public Dictionary<ItemType, int> endItems = new Dictionary<ItemType, int>();

    public SessionSimulationStats(int sessionIndex, float startTime, DungeonRoomType roomType) {
        this.sessionIndex = sessionIndex;
        this.startTime = startTime;
        this.roomType = roomType;
    }

    /// <summary>
    /// The int amount widens to long, so this goes through the long overload into the long-valued
    /// coins dictionary.
    /// </summary>
    public void AddCoin(CoinType type, int amount) => AddValue(coins, type, amount);
    public void AddExpeditionCoin(CoinType type, long amount) => AddValue(expeditionCoins, type, amount);
    /// <summary>
    /// Each call counts one item of that type.
    /// </summary>
    public void AddItem(ItemType type) => AddValue(items, type, 1);
    public void AddHeroDamage(HeroType type, int damage) => AddValue(heroDamage, type, damage);

    /// <summary>
    /// A hit, and a critical hit when flagged, is counted even when damage is 0. Zero damage still
    /// adds no weapon key.
    /// </summary>
    public void AddPlayerWeaponDamage(WeaponType type, int damage, bool isCritical) {
        AddValue(playerWeaponDamage, type, damage);
        playerWeaponHits++;

        if (isCritical)
            playerCriticalHits++;
    }

    /// <summary>
    /// Ability uses and blessing uses are counted one per call, while ability damage adds the given
    /// amount.
    /// </summary>
    public void AddAbilityUse(PlayerAbilityType type) => AddValue(abilityUses, type, 1);
    public void AddAbilityDamage(PlayerAbilityType type, int damage) => AddValue(abilityDamage, type, damage);
    public void AddBlessingUse(BlessingType type) => AddValue(blessingsUsed, type, 1);

    void AddValue<TKey>(Dictionary<TKey, long> values, TKey key, long amount) {
        if (amount == 0)
            return;

        if (!values.ContainsKey(key))
            values[key] = 0;

        values[key] += amount;
    }

    void AddValue<TKey>(Dictionary<TKey, int> values, TKey key, int amount) {
        if (amount == 0)
            return;

        if (!values.ContainsKey(key))
            values[key] = 0;

        values[key] += amount;
    }
}
