/*
 * Asset mapping viewer types to background theme settings, plus a default theme. Lookup is a
 * linear scan in list order, so the first entry for a viewer type wins over any duplicates.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

[CreateAssetMenu(fileName = "BackgroundThemeData", menuName = "Incremental Dungeon/Background Theme Data")]
public class BackgroundThemeData : ScriptableObject
{
    [SerializeField] BackgroundThemeSettings defaultTheme = BackgroundThemeSettings.Default;
    [SerializeField] List<PopupBackgroundTheme> popupThemes = new List<PopupBackgroundTheme>();

    public BackgroundThemeSettings DefaultTheme => defaultTheme;

    public bool TryGetTheme(ViewerType viewerType, out BackgroundThemeSettings settings)
    {
        for (int i = 0; i < popupThemes.Count; i++)
        {
            PopupBackgroundTheme popupTheme = popupThemes[i];
            if (popupTheme.ViewerType != viewerType)
            {
                continue;
            }

            settings = popupTheme.Settings;
            return true;
        }

        // On a miss the settings are the zero struct: both flags false, particles off, color
        // (0,0,0,0) and duration 0.
        settings = default;
        return false;
    }
}

[Serializable]
public class PopupBackgroundTheme
{
    [SerializeField] ViewerType viewerType;
    [SerializeField] BackgroundThemeSettings settings = BackgroundThemeSettings.Default;

    public ViewerType ViewerType => viewerType;
    public BackgroundThemeSettings Settings => settings;
}

[Serializable]
public struct BackgroundThemeSettings
{
    /// <summary>
    /// A fresh value on each access: both color targets on, particles on, white, 0.5 s transitions;
    /// used as the initializer for serialized fields.
    /// </summary>
    public static BackgroundThemeSettings Default => new BackgroundThemeSettings
    {
        adjustBackgroundImage = true,
        adjustBackgroundObjects = true,
        bottomParticleActive = true,
        color = Color.white,
        transitionDuration = 0.5f
    };

    [SerializeField] bool adjustBackgroundImage;
    [SerializeField] bool adjustBackgroundObjects;
    [SerializeField] bool bottomParticleActive;
    [SerializeField] Color color;
    /// <summary>
    /// Zero means an instant change, through Background's duration &lt;= 0 branch.
    /// </summary>
    [SerializeField, Min(0f)] float transitionDuration;

    public bool AdjustBackgroundImage => adjustBackgroundImage;
    public bool AdjustBackgroundObjects => adjustBackgroundObjects;
    public bool BottomParticleActive => bottomParticleActive;
    public Color Color => color;
    public float TransitionDuration => transitionDuration;
}
