/*
 * Serializable pairing of a weapon type with its PoolObject.
 */
using System;

[Serializable]
public class WeaponObj
{
    public WeaponType weaponType;
    public PoolObject pool;
}
