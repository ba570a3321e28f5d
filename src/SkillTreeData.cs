/*
 * Serializable data for the skill tree. The SkillTreeData asset wraps a SkillData that holds three
 * lists of Skill definitions, one per category. Each Skill ties a shared value type to an upgrade
 * and its cost. PlayerSkill stores a player's level and revealed state for one skill type.
 */
using UnityEngine;
using System.Collections.Generic;
using UnityEngine.Localization;
using Newtonsoft.Json;

/*  Main script to store and get all the skill values in the game. */
[CreateAssetMenu(fileName = "SkillTreeData", menuName  = "ScriptableObjects/SkillTreeData", order = 1)]
public class SkillTreeData : ScriptableObject
{
    public SkillData skillData;
}

[System.Serializable]
public class Skill
{
    public SkillCategory category;

    [Space(5)] public SkillType type;
    public Sprite icon;

    [Space(5)] public SharedValueType sharedType;

    [Space(5)] public Upgrade upgrade;

    [Space(5)] public LocalizedString upgradeKey;
    public LocalizedString[] upgradeArgs;
    /// <summary>
    /// Defaults to a single upgrade step.
    /// </summary>
    public int upgradeCount = 1;
}

[System.Serializable]
public class PlayerSkill
{
    public SkillType type;
    public int level;
    public bool isRevealed = true;

    /// <summary>
    /// Newtonsoft uses this constructor, so saved skills without the field load as revealed.
    /// </summary>
    [JsonConstructor]
    public PlayerSkill()
    {
        isRevealed = true;
    }

    /// <summary>
    /// Shorthand that creates an already revealed skill.
    /// </summary>
    public PlayerSkill(SkillType type, int level) : this(type, level, true)
    {
    }

    public PlayerSkill(SkillType type, int level, bool isRevealed)
    {
        this.type = type;
        this.level = level;
        this.isRevealed = isRevealed;
    }
}

[System.Serializable]
public class Upgrade
{
    public float value;
    public Cost cost;
}

[System.Serializable]
public class SkillData
{
    [Space(10)] public List<Skill> ProgressionSkills;
    [Space(20)] public List<Skill> CombatSkills;
    [Space(20)] public List<Skill> LootSkills;
}
