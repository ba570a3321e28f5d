/*
 * Weapons and skills share one enum numbered from 0 at None, so ThiefsDagger is 1 and
 * EternalScepter is 16. Reordering members would shift any stored numbers.
 */
using System;

[Serializable]
public enum WeaponType
{
    None,
    ThiefsDagger,
    WoodenBow,
    GroveStaff,
    RustedHatchet,
    SilverSword,
    CrystalLance,
    TombCrossbow,
    GildedMace,
    VenomfangDagger,
    ViperBow,
    EmberbrandSword,
    DemonicGreataxe,
    VoidsteelArbalest,
    NightfallLance,
    LightforgedWarhammer,
    EternalScepter,
    /// <summary>
    /// The skill entries start at 17, right after the sixteen weapons.
    /// </summary>
    LightningSkill,
    FallenSwordsSkill,
    ArrowRainSkill,
    TornadoSkill,
    MeteorSkill,
    WarHornSkill,
    NecromancySkill
}
