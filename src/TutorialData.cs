/*
 * Asset holding a list of tutorial entries, each pairing a tutorial type with a localized string
 * reference.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Localization;

[CreateAssetMenu(fileName = "SpriteData", menuName = "ScriptableObjects/TutorialData", order = 9)]
public class TutorialData : ScriptableObject
{
    public List<Tutorial> tutorials;
}

[System.Serializable]
public class Tutorial
{
    public TutorialType type;
    public LocalizedString key;
}
