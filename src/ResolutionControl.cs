/*
 * Connects a TMP dropdown to the screen resolution. The settings data stores the chosen option's
 * text, for example a width-by-height string. Start selects the dropdown entry whose text matches
 * the saved string. SetResolution reads width and height from the option text, applies them with
 * the saved fullscreen flag, and saves the text for the next Start.
 */
using System;
using TMPro;
using UnityEngine;
using Utils.Extensions;

public class ResolutionControl : MonoBehaviour {
    [SerializeField] private TMP_Dropdown resolutionDropdown;
    int currentResolutionIndex;


    void Start() {
        // If several options match, the last match wins. If none match, the index stays 0, so the
        // first option is shown.
        for (int i = 0; i < resolutionDropdown.options.Count; i++) {
            if (StateManager.PlayerData.settingsData.resolution.Equals(resolutionDropdown.options[i].text)) {
                currentResolutionIndex = i;
            }
        }

        resolutionDropdown.value = currentResolutionIndex;
        resolutionDropdown.RefreshShownValue();
    }

    public void SetResolution(int index) {
        Screen.SetResolution(resolutionDropdown.options[index].text.GetScreenWidth(), resolutionDropdown.options[index].text.GetScreenHeight(), StateManager.PlayerData.settingsData.IsFullscreen);
        StateManager.PlayerData.settingsData.resolution = resolutionDropdown.options[index].text;
    }
}
