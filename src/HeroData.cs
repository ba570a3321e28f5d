/*
 * Data shapes for heroes: configured hero definitions with their blessings and prefabs, and the
 * level and blessing picks a player holds for each hero. JsonIgnore keeps Unity asset references
 * such as prefabs, icons, localized keys and sounds out of JSON serialization.
 */
using Newtonsoft.Json;
using System.Collections.Generic;
using System.Linq;
using Utils;
using Utils.Ascension;
using UnityEngine;
using Unity.VisualScripting;
using UnityEngine.Localization;
using UnityEngine.Rendering.Universal;
using DG.Tweening;
using System;

[System.Serializable]
public class HeroData
{
    public HeroType heroType;

    public LocalizedString name;

    public ExpeditionBonusType expeditionBonusType;

    [Space(5)]
    public List<Blessing> blessings;

    [Space(5)]
    [JsonIgnore]
    public GameObject prefab;
    [JsonIgnore]
    public GameObject guildPrefab;
    [JsonIgnore]
    public GameObject expeditionPrefab;
    [JsonIgnore]
    public GameObject avatar;
}

public class PlayerHero
{
    public HeroType heroType;
    public int level = 1;
    public int resetCount = 6;
    public List<BlessingType> blessings;
}

[System.Serializable]
public class Blessing
{
    public BlessingType type;
    [JsonIgnore]
    public Sprite icon;
    public List<float> values;
    [JsonIgnore]
    public LocalizedString key;
    [JsonIgnore]
    public SFX sfx;

    /// <summary>
    /// A missing list or an out-of-range index returns the fallback instead of throwing.
    /// </summary>
    public float GetValue(int index = 0, float fallback = 0f)
    {
        if (values == null || index < 0 || index >= values.Count)
            return fallback;

        return values[index];
    }
}
