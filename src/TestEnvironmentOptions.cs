/*
 * Serializable bag of test settings: a profile reference, flags that are on by default to unlock
 * every category and max all room levels, default amounts of 999999 coins per type and 999 items
 * per type, and a starting weapon and room.
 */
using System;

[Serializable]
public class TestEnvironmentOptions
{
    public TestEnvironmentProfile profile;
    public bool unlockAllWeapons = true;
    public bool unlockAllEnemies = true;
    public bool unlockAllItems = true;
    public bool unlockAllRooms = true;
    public bool maxAllRoomLevels = true;
    public bool unlockAllHeroes = true;
    public bool unlockAllBlessings = true;
    public bool unlockAllPlayerAbilities = true;
    public bool unlockAllCoinTypes = true;
    public int coinsPerType = 999999;
    public int itemsPerType = 999;
    public WeaponType equippedWeapon = WeaponType.ThiefsDagger;
    public DungeonRoomType activeRoom = DungeonRoomType.MossyAntechamber;
}
