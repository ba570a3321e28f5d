/*
 * Asset holding two WeaponData lists: one for weapons, one for skills.
 */
using System.Collections.Generic;
using UnityEngine;

[CreateAssetMenu(fileName = "EquipmentData", menuName = "ScriptableObjects/Weapons", order = 1)]
public class EquipmentData : ScriptableObject
{
    public List<WeaponData> weapons;
    public List<WeaponData> skills;
}
