/*
 * ScriptableObject asset, created from the asset menu, listing hero data entries.
 */
using System.Collections.Generic;
using UnityEngine;

[CreateAssetMenu(fileName = "PartyData", menuName = "ScriptableObjects/PartyData", order = 5)]
public class HeroesData : ScriptableObject
{
    public List<HeroData> Heroes;
}
