/*
 * Asset that maps each room bonus type to an icon and a localized description, looked up by type.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Localization;

[CreateAssetMenu(fileName = "RoomBonusData", menuName = "ScriptableObjects/RoomBonusData", order = 4)]
public class RoomBonusData : ScriptableObject
{
    public List<RoomBonus> Bonuses;

    public RoomBonus Get(RoomBonusType type)
    {
        // Returns the first entry with that type, or null when none matches.
        return Bonuses.FirstOrDefault(x => x.type == type);
    }
}

[System.Serializable]
public class RoomBonus
{
    public RoomBonusType type;
    public Sprite icon;
    public LocalizedString description;
}
