/*
 * Asset holding the ascension node definitions and the skill tree and popup prefabs for each
 * ascension level. Levels 1 and 2 each hold four tree variants, chosen by
 * AscensionSkillTreePrefabs.Select from two flags.
 */
using System.Collections.Generic;
using UnityEngine;

[CreateAssetMenu(fileName = "AscensionTreeData", menuName = "ScriptableObjects/AscensionTreeData", order = 1)]
public class AscensionTreeData : ScriptableObject
{
    public List<AscensionNode> Nodes;

    [Header("Ascension 0 Skill Tree")] public GameObject DefaultSkillTree;
    [Space(10)] public GameObject DefaultUpgradePopup;
    public GameObject WideUpgradePopup;

    [Header("Ascension 1 Skill Trees (Boss Tier 1 Skill)")]
    public AscensionSkillTreePrefabs Ascension1SkillTrees = new();

    [Header("Ascension 2 Skill Trees (Boss Tier 2 Skill)")]
    public AscensionSkillTreePrefabs Ascension2SkillTrees = new();
}

[System.Serializable]
public class AscensionSkillTreePrefabs
{
    public GameObject DefaultSkillTree;
    public GameObject RangersWelcomeSkillTree;
    public GameObject TwinArcanaSkillTree;
    public GameObject RangersWelcomeAndTwinArcanaSkillTree;

    /// <summary>
    /// Both flags true give RangersWelcomeAndTwinArcanaSkillTree, only ranger gives
    /// RangersWelcomeSkillTree, only arcana gives TwinArcanaSkillTree, and neither gives
    /// DefaultSkillTree.
    /// </summary>
    public GameObject Select(bool ranger, bool arcana)
    {
        return ranger
            ? arcana
                ? RangersWelcomeAndTwinArcanaSkillTree
                : RangersWelcomeSkillTree
            : arcana
                ? TwinArcanaSkillTree
                : DefaultSkillTree;
    }
}
