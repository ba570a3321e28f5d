/*
 * Serializable ascension data. AscensionNode holds a node's definition: icon, value types with
 * their values, cost and localized text. PlayerAscensionNode records one player's purchase and
 * reveal state for a node type.
 */
using Newtonsoft.Json;
using UnityEngine;
using UnityEngine.Localization;

[System.Serializable]
public class AscensionNode
{
    public AscensionNodeType type;
    public Sprite icon;
    [Space(5)] public AscensionValueType[] valueTypes;
    public float[] values;

    [Space(5)] public Cost cost;

    [Space(5)] public LocalizedString upgradeKey;
}


[System.Serializable]
public class PlayerAscensionNode
{
    public AscensionNodeType type;
    public bool isPurchased;
    public bool isRevealed = true;

    /// <summary>
    /// Newtonsoft uses this constructor and then fills fields present in the JSON, so saved nodes
    /// without isRevealed load as revealed.
    /// </summary>
    [JsonConstructor]
    public PlayerAscensionNode()
    {
        isRevealed = true;
    }

    public PlayerAscensionNode(AscensionNodeType type) : this(type, true)
    {
    }

    public PlayerAscensionNode(AscensionNodeType type, bool isRevealed)
    {
        this.type = type;
        this.isRevealed = isRevealed;
    }
}
