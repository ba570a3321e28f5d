/*
 * Asset pairing each hero type with its weapon and a non-negative damage multiplier that defaults
 * to 1.
 */
using System.Collections.Generic;
using UnityEngine;

[CreateAssetMenu(fileName = "HeroWeapon", menuName = "ScriptableObjects/HeroWeapon", order = 1)]
public class HeroWeaponData : ScriptableObject
{
    public List<HeroWeaponPair> heroWeapons;
}

[System.Serializable]
public class HeroWeaponPair
{
    public HeroType type;
    public WeaponData weapon;
    [Min(0f)] public float damageMultiplier = 1f;
}
