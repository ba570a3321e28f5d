/*
 * Tracks the enemy side of progression: which enemy types the player has unlocked, how much HP an
 * enemy gets in a given room, and a weighted spawn pool that is rebuilt for each room.
 * CreateEnemyPool fills the static enemyPool from the room's unlocked enemies, and UnitTypeToSpawn
 * rolls from that pool, so the pool must be built before spawning. Lookups scan StateManager's
 * enemy and dungeon data in order. Unlocking an enemy also unlocks its default drop item.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Utils.Progression;

public static class EnemyExtension
{
    #region Properties & Variables

    /// <summary>
    /// Weighted spawn entries for the current room, replaced on every CreateEnemyPool call. The
    /// entries are new RoomEnemy objects, so raising their chances leaves the room data untouched.
    /// </summary>
    public static List<RoomEnemy> enemyPool;
    public static List<EnemyPoolObject> currentEnemyPools;
    public static List<Mob> currentEnemies;

    #endregion

    #region Getter Methods

    /// <summary>
    /// An enemy counts as unlocked when the player's enemy list holds an entry of this type. A
    /// missing PlayerData or list counts as locked.
    /// </summary>
    public static bool IsEnemyUnlocked(this EnemyType type)
    {
        return StateManager.PlayerData?.Enemies != null && StateManager.PlayerData.Enemies.Any(x => x.type == type);
    }

    #endregion

    #region Action Methods

    /// <summary>
    /// None, already-unlocked types and types with no enemy data are ignored. The drop item is
    /// unlocked before the enemy is stored; discovery statistics and the EnemyUnlocked event
    /// follow.
    /// </summary>
    public static void UnlockEnemy(EnemyType type)
    {
        if (type == EnemyType.None || IsEnemyUnlocked(type))
        {
            return;
        }

        Enemy enemyData = StateManager.EnemyData.Enemies.FirstOrDefault(x => x.type == type);
        if (enemyData == null)
        {
            return;
        }

        PlayerEnemy playerEnemy = new(enemyData.type, enemyData.HP, enemyData.defaultItemDrop);
        ItemExtension.UnlockItem(enemyData.defaultItemDrop.type);

        StateManager.PlayerData.Enemies.Add(playerEnemy);
        StatisticsExtension.DiscoverEnemy(type);

        GameEvents.ProgressionEvents.EnemyUnlocked?.Invoke(type);
    }

    /// <summary>
    /// HP scales with the room, not the enemy's own HP. It is the room's base HP times the enemy's
    /// role multiplier (floored at 0.1), rounded and kept at 1 or more; a base of 36 and a
    /// multiplier of 1.5 give 54. An unknown enemy gives 1, and an unknown room falls back to the
    /// enemy's own HP, at least 1.
    /// </summary>
    public static float GetEnemyHP(EnemyType enemyType, DungeonRoomType roomType)
    {
        Enemy enemy = FindEnemy(enemyType);
        if (enemy == null)
        {
            return 1f;
        }

        DungeonRoom room = FindRoom(roomType);
        if (room == null)
        {
            return Mathf.Max(1f, enemy.HP);
        }

        float roleMultiplier = Mathf.Max(0.1f, enemy.hpRoleMultiplier);
        return Mathf.Max(1f, Mathf.Round(GetBaseEnemyHP(room) * roleMultiplier));
    }

    /// <summary>
    /// Base HP is the number of hits a normal enemy should take times the damage a player hit is
    /// expected to deal, each floored at 1. For example, damage 12 and 3 hits give 36.
    /// </summary>
    public static float GetBaseEnemyHP(this DungeonRoom room)
    {
        if (room == null)
        {
            return 1f;
        }

        float expectedPlayerHitDamage = Mathf.Max(1f, room.expectedPlayerHitDamage);
        float targetNormalEnemyHits = Mathf.Max(1f, room.targetNormalEnemyHits);
        return Mathf.Max(1f, Mathf.Round(expectedPlayerHitDamage * targetNormalEnemyHits));
    }

	#endregion

	#region Spawn Methods

	/// <summary>
	/// Weighted roll: a value from 0 to the total picks the first entry whose running sum of
	/// chances exceeds it, with negative chances counted as 0. With A at 60 and B at 40, rolls
	/// below 60 give A and the rest give B. An empty or all-zero pool yields None.
	/// </summary>
	public static EnemyType UnitTypeToSpawn()
    {
        if (enemyPool == null || enemyPool.Count == 0)
        {
            return EnemyType.None;
        }

        float totalSpawnChance = 0f;
        for (int i = 0; i < enemyPool.Count; i++)
        {
            totalSpawnChance += Mathf.Max(0f, enemyPool[i].spawnChance);
        }

        if (totalSpawnChance <= 0f)
        {
            return EnemyType.None;
        }

        float roll = Random.Range(0f, totalSpawnChance);
        float current = 0f;
        for (int i = 0; i < enemyPool.Count; i++)
        {
            current += Mathf.Max(0f, enemyPool[i].spawnChance);
            if (roll < current)
            {
                return enemyPool[i].type;
            }
        }

        return EnemyType.None;
    }

    /// <summary>
    /// Returns true when the room is missing, has no enemies, or none of its valid entries is
    /// unlocked.
    /// </summary>
    public static bool HasNoUnlockedEnemies(DungeonRoomType type)
    {
        DungeonRoom room = FindRoom(type);
        if (room == null || room.enemies == null || room.enemies.Count == 0)
        {
            return true;
        }

        return !room.enemies.Any(x => x != null && x.type != EnemyType.None && IsEnemyUnlocked(x.type));
    }

    public static void CreateEnemyPool(DungeonRoomType type)
    {
        enemyPool = new List<RoomEnemy>();

        DungeonRoom room = FindRoom(type);
        if (room == null)
        {
            // The pool-created event is raised on each of the three exit paths, including the ones
            // that leave the pool empty.
            GameEvents.PoolEvents.CreateEnemyPool?.Invoke();
            return;
        }

        if (room.enemies == null || room.enemies.Count == 0)
        {
            GameEvents.PoolEvents.CreateEnemyPool?.Invoke();
            return;
        }

        // The chance of locked enemies is collected here so it can be shared out among the
        // unlocked ones, and the pool keeps the room's total weight.
        float lockedChance = 0f;
        for (int i = 0; i < room.enemies.Count; i++)
        {
            RoomEnemy roomEnemy = room.enemies[i];
            if (roomEnemy == null || roomEnemy.type == EnemyType.None)
            {
                continue;
            }

            if (!IsEnemyUnlocked(roomEnemy.type))
            {
                lockedChance += Mathf.Max(0f, roomEnemy.spawnChance);
                continue;
            }

            RoomEnemy spawnedEnemy = new(roomEnemy.type, Mathf.Max(0f, roomEnemy.spawnChance));
            enemyPool.Add(spawnedEnemy);
        }

        // The locked chance is split equally: A 50 and B 30 unlocked with C 20 locked give A 60
        // and B 40. If every valid enemy is locked, the pool stays empty and the locked chance is
        // dropped.
        if (lockedChance > 0f && enemyPool.Count > 0)
        {
            float bonusPerItem = lockedChance / enemyPool.Count;
            for (int i = 0; i < enemyPool.Count; i++)
            {
                enemyPool[i].spawnChance += bonusPerItem;
            }
        }

        GameEvents.PoolEvents.CreateEnemyPool?.Invoke();
    }

    #endregion

    #region Drop Methods

    /// <summary>
    /// Returns None when no enemy data matches the type.
    /// </summary>
    public static ItemType GetItemDropType(EnemyType type)
    {
        Enemy enemy = FindEnemy(type);
        return enemy == null ? ItemType.None : enemy.defaultItemDrop.type;
    }

    /// <summary>
    /// Returns the first non-null entry of the type, or null when the data or its list is absent.
    /// </summary>
    private static Enemy FindEnemy(EnemyType type)
    {
        if (StateManager.EnemyData?.Enemies == null)
        {
            return null;
        }

        for (int i = 0; i < StateManager.EnemyData.Enemies.Count; i++)
        {
            Enemy enemy = StateManager.EnemyData.Enemies[i];
            if (enemy != null && enemy.type == type)
            {
                return enemy;
            }
        }

        return null;
    }

    /// <summary>
    /// Returns the first non-null room of the type, or null when the dungeon data or its room list
    /// is absent.
    /// </summary>
    private static DungeonRoom FindRoom(DungeonRoomType type)
    {
        if (StateManager.DungeonData?.Rooms == null)
        {
            return null;
        }

        for (int i = 0; i < StateManager.DungeonData.Rooms.Count; i++)
        {
            DungeonRoom room = StateManager.DungeonData.Rooms[i];
            if (room != null && room.type == type)
            {
                return room;
            }
        }

        return null;
    }

    #endregion
}
