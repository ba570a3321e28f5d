/*
 * Defines the DungeonData asset, a list of rooms, and the per-room settings kept in it: tiles and
 * size, lighting and colours, music, enemy spawn chances, coin drops, bonuses and combat scaling
 * values.
 */
using UnityEngine;
using UnityEngine.Localization;
using System.Collections.Generic;

[CreateAssetMenu( fileName = "DungeonData", menuName = "ScriptableObjects/DungeonData", order = 3 )]
public class DungeonData : ScriptableObject
{
    /// <summary>
    /// DungeonPropManager uses the first room whose type matches the player's room type. It ignores
    /// any later room of the same type.
    /// </summary>
    public List<DungeonRoom> Rooms;
}

[System.Serializable]
public class DungeonRoom
{
    public DungeonRoomType type;
    public LocalizedString name;

    [Space( 10 )]
    public RoomTileData roomTileData;
    public int size;
    public int skeletonLimit;

    [Space( 10 )]
    public UnityEngine.Rendering.VolumeProfile volume;
    public Color32 backgroundColor;
    public Color32 lightColor;

    //Sounds
    public SFX music;

    [Space( 5 )]
    public List<RoomEnemy> enemies;

    [Space( 5 )]
    public List<CoinDropRate> coinDropRates;
    /// <summary>
    /// Min only clamps values typed in the Inspector to at least 1. Scripts can still assign
    /// smaller values.
    /// </summary>
    [Min( 1f )] public float baseCoinDropAmount = 1f;

    [Space( 5 )]
    public List<RoomBonusEntry> bonuses;

    [Header("Combat Scaling")]
    [Min(1f)] public float expectedPlayerHitDamage = 25f;
    [Min(1f)] public float targetNormalEnemyHits = 4f;

    public float globalLightIntensity = 0.5f;
}

[System.Serializable]
public class RoomEnemy
{
    public EnemyType type;
    public float spawnChance;

    public RoomEnemy( EnemyType type, float spawnChance )
    {
        this.type = type;
        this.spawnChance = spawnChance;
    }
}

[System.Serializable]
public class RoomBonusEntry
{
    public RoomBonusType type;
    public float value;
}
