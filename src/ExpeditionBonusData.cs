/*
 * Asset holding a list of bonus definitions that are looked up by bonus type.
 */
using System.Collections.Generic;
using UnityEngine;

[CreateAssetMenu(fileName = "ExpeditionBonusData", menuName = "ScriptableObjects/ExpeditionBonusData", order = 8)]
public class ExpeditionBonusData : ScriptableObject
{
    public List<ExpeditionBonusDefinition> bonuses;

    public ExpeditionBonusDefinition GetDefinition(ExpeditionBonusType type)
    {
        if (bonuses == null)
        {
            return null;
        }

        // Find returns the first match, so with duplicate types the earlier entry wins; no match
        // gives null, as a missing list does.
        return bonuses.Find(x => x.type == type);
    }
}
