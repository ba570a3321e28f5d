/*
 * Sizes and serves a pool of enemy objects. UpdateEnemyPool works out a target size from the
 * shared initial spawn count and the enemy's spawn chance. When that size is positive it records
 * the pool in EnemyExtension.currentEnemyPools, and it then resizes through ResizePool. Random
 * picks return only active mobs that are not in the Die state. New entries are created inactive
 * and linked to their pool parent.
 */
using UnityEngine;
using System.Linq;

public class EnemyPoolObject : PoolObject
{
    public void UpdateEnemyPool(RoomEnemy enemy)
    {
        int count = CalculateEnemyPoolCount(enemy);
        if (count > 0)
        {
            EnemyExtension.currentEnemyPools.Add(this);
        }
        // ResizePool also runs when count is 0, which happens for a null enemy or a zero spawn
        // chance.
        ResizePool(count, transform);
    }

    public void Increase(int count)
    {        
        ResizePool(count, transform);
    }

    public void Decrease(int count)
    {
        ResizePool(count, transform);
    }

    public int CalculateEnemyPoolCount(RoomEnemy enemy)
    {
        if (enemy == null)
            return 0;

        // A missing InitialSpawnCount entry counts as 0, which makes the pool size 0.
        float initialSpawnCount = StateManager.PlayerData.SharedValues
            .FirstOrDefault(x => x.type == SharedValueType.InitialSpawnCount)?.value ?? 0f;

        if (initialSpawnCount <= 0f || enemy.spawnChance <= 0f)
            return 0;

        // Takes twice the expected spawn share, rounds up, and keeps at least 1. For example, 10
        // initial spawns at 25% gives ceil(5) = 5, and 3 at 5% gives ceil(0.3) = 1.
        return Mathf.Max(1, Mathf.CeilToInt(2f * initialSpawnCount * (enemy.spawnChance / 100f)));
    }

    public override T GetRandomizedActiveObjFromPool<T>()
    {
        if (poolList == null)
            CreatePool(transform);

        // Makes Count random picks that can repeat, so some entries may never be tried and a
        // matching object can go unfound. An empty pool returns default at once.
        for (int attempt = 0; attempt < poolList.Count; attempt++)
        {
            int randomIndex = Random.Range(0, poolList.Count);

            if (poolList[randomIndex] == null)
                continue;

            if (!poolList[randomIndex].activeInHierarchy)
                continue;

            Mob mob = poolList[randomIndex].GetComponent<Mob>();
            // Skips entries that have no Mob or whose Mob is in the Die state.
            if (mob == null || mob.currentState == UnitState.Die)
                continue;

            return poolList[randomIndex].GetComponent<T>();
        }

        return default(T);
    }

    public override void CreateObject(int index, Transform parentT = null, bool handleTransform = false)
    {
        // Without a prefab, an empty GameObject is named from the 1-based index, so index 0 gives
        // Object 1.
        GameObject obj = prefab == null ? new GameObject($"Object {index + 1}") : Instantiate(prefab);

        Mob mob = obj.GetComponent<Mob>();
        if (mob != null)
        {
            // The Mob gets its pool parent before reparenting, even when parentT is null.
            mob.SetPoolParent(parentT);
        }

        if (parentT != null)
            obj.transform.SetParent(parentT);

        // Position and rotation are reset relative to the new parent, so each object starts at the
        // parent's origin.
        obj.transform.localPosition = Vector3.zero;
        obj.transform.localRotation = Quaternion.Euler(0, 0, 0);

        if (handleTransform)
            obj.transform.localScale = Vector3.one;

        // Objects enter the pool inactive, and poolList must be non-null by this point.
        obj.SetActive(false);
        poolList.Add(obj);
    }
}
