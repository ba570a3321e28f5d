/*
 * Asset holding the list of PlayerAbility entries, created from the editor's Create menu.
 */
using System.Collections.Generic;
using UnityEngine;

[CreateAssetMenu(fileName = "PlayerAbilityData", menuName = "ScriptableObjects/PlayerAbilityData", order = 1)]
public class PlayerAbilityData : ScriptableObject
{
    public List<PlayerAbility> abilities;
}
