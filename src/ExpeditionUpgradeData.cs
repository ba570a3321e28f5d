/*
 * An asset holding the configured upgrade definitions. Lookup returns the first definition of the
 * requested type, or null when none matches or the list is unset.
 */
using UnityEngine;
using System.Collections.Generic;

[CreateAssetMenu(fileName = "ExpeditionUpgradeData", menuName = "ScriptableObjects/ExpeditionUpgradeData", order = 7)]
public class ExpeditionUpgradeData : ScriptableObject
{
    public List<ExpeditionUpgradeDefinition> upgrades;

    public ExpeditionUpgradeDefinition GetDefinition(ExpeditionUpgradeType type)
    {
        if (upgrades == null)
            return null;

        return upgrades.Find(x => x.type == type);
    }
}
