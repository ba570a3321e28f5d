/*
 * Serializable ability definition holding identity, supported upgrade stats, display info, use
 * rules and a list of ability values. JsonIgnore keeps the icon, localized key and icon size out
 * of JSON output.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using UnityEngine;
using UnityEngine.Localization;
using UnityEngine.Serialization;

[Serializable]
public class PlayerAbility
{
    [Header("Identity")]
    public PlayerAbilityType type;
    public PlayerAbilityUpgradeStat supportedUpgradeStats;

    [Header("Info")]
    [JsonIgnore]
    public Sprite icon;
    [JsonIgnore]
    public LocalizedString abilityKey;

    [Header("Use Rules")]
    [Min(0f)] public float cooldown = 1f;
    [Min(0f)] public float radius = 1f;
    [Min(0f)] public float powerMultiplier = 1f;
    [JsonIgnore]
    public float iconSize = 1f;
    /// <summary>
    /// FormerlySerializedAs lets Unity load data saved under the older field name into this list.
    /// </summary>
    [FormerlySerializedAs("displayValues")]
    public List<PlayerAbilityValue> abilityValues = new();
}
