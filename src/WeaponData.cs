/*
 * Holds one weapon's settings. Only weaponType, damage, attackCooldown and criticalChance go
 * through JSON. The icon, name, icon size, costs and sounds are marked JsonIgnore and left out of
 * it.
 */
using Newtonsoft.Json;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Localization;

[System.Serializable]
public class WeaponData
{
    [Header("Combat")]
    public WeaponType weaponType;
    public float damage;
    public float attackCooldown;
    public float criticalChance;

    [Header("Info")]
    [JsonIgnore]
    public Sprite icon;
    [JsonIgnore]
    public LocalizedString weaponName;
    [JsonIgnore]
    public float iconSize = 1f;

    [Header("Cost")]
    [JsonIgnore]
    public List<Cost> Coins;
    [JsonIgnore]
    public List<ItemCost> Items;

    [Header("Audio")]
    [JsonIgnore]
    public SFX attackSFX;
    [JsonIgnore]
    public SFX hitSFX;
}
