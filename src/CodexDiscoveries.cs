/*
 * Holds six serializable lists, one for each discovered category: heroes, enemies, rooms, coins,
 * abilities and weapons. Each list starts empty, so callers can add entries without a null check.
 */
using System;
using System.Collections.Generic;

[Serializable]
public class CodexDiscoveries {
    public List<HeroType> Heroes = new List<HeroType>();
    public List<EnemyType> Enemies = new List<EnemyType>();
    public List<DungeonRoomType> Rooms = new List<DungeonRoomType>();
    public List<CoinType> Coins = new List<CoinType>();
    public List<PlayerAbilityType> Abilities = new List<PlayerAbilityType>();
    public List<WeaponType> Weapons = new List<WeaponType>();
}
