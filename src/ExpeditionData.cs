/*
 * Serializable enemy definitions: an asset lists each enemy type's prefabs, avatar, base HP, HP
 * multiplier and default drop, and PlayerEnemy pairs a type with its own HP and drop.
 */
using System.Collections.Generic;
using UnityEngine;

[CreateAssetMenu(fileName = "EnemyData", menuName = "ScriptableObjects/EnemyData", order = 5)]
public class EnemyData : ScriptableObject
{
    public List<Enemy> Enemies;
}

[System.Serializable]
public class Enemy
{
    /// <summary>
    /// Min keeps the inspector value at 0.1 or more.
    /// </summary>
    [Min(0.1f)]
    public float hpRoleMultiplier = 1f;
    public GameObject prefab;
    public GameObject expeditionPrefab;
    public GameObject avatar;
    public EnemyType type;
    public float HP;

    [Space(5)]
    public ItemDrop defaultItemDrop;
}

[System.Serializable]
public class PlayerEnemy
{
    public EnemyType type;
    public float HP;
    public ItemDrop itemDrop;

    public PlayerEnemy(EnemyType type, float HP, ItemDrop itemDrop)
    {
        this.type = type;
        this.HP = HP;
        this.itemDrop = itemDrop;
    }
}
