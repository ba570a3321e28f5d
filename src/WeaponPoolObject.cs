/*
 * Sizes a pool to the player's current weapon. On each CreateWeaponPool event it computes the
 * required count and destroys the pool when the player uses another weapon type. Otherwise it
 * creates the pool on first need and announces it through SetWeaponPool, or grows it when the
 * count rises. A non-empty pool is never shrunk.
 */
using System;
using System.Linq;
using UnityEngine;

public class WeaponPoolObject : PoolObject
{
    [Header("Type")]
    public WeaponType weaponType;

    void Start()
    {
        GameEvents.PoolEvents.CreateWeaponPool += UpdateWeaponPool;
    }

    void OnDestroy()
    {
        GameEvents.PoolEvents.CreateWeaponPool -= UpdateWeaponPool;
    }

    public void UpdateWeaponPool()
    {
        int count = CalculateWeaponPoolCount();

        if (count == 0)
        {
            DestroyPool();
        }
        else
        {
            // A null list means no pool exists yet.
            if (poolList == null)
            {
                poolCount = count;
                CreatePool(transform);
                GameEvents.PoolEvents.SetWeaponPool?.Invoke(this);
            }
            else
            {
                if (poolCount < count)
                {
                    Increase(count);
                }
            }
        }
    }

    public void Increase(int count)
    {
        // Creates objects with indices that continue from poolCount: growing from 3 to 5 creates
        // indices 3 and 4.
        int diffCount = count - poolCount;

        for (int i = 0; i < diffCount; i++)
        {
            CreateObject(poolCount + i, transform);
        }

        poolCount = count;
    }

    public int CalculateWeaponPoolCount()
    {
        // Zero means no pool when the player's weapon is a different type.
        if (StateManager.PlayerData.Weapon != weaponType)
            return 0;

        // The InitialSpawnCount shared value is truncated to an int.
        return (int)StateManager.PlayerData.SharedValues.FirstOrDefault(x => x.type == SharedValueType.InitialSpawnCount).value;
    }
}
