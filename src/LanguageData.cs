using UnityEngine;
using System.Collections.Generic;
using UnityEngine.Localization;

/*  Main script to store and get all the fonts in the game. */
[CreateAssetMenu(fileName = "LanguageData", menuName  = "ScriptableObjects/LanguageData", order = 1)]
public class LanguageData : ScriptableObject
{
    /// <summary>
    /// Font for each language.
    /// </summary>
    public List<LanguageFontPair> languages;
}
