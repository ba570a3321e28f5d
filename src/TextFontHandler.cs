/*
 * Swaps a TMP text's font to the one paired with the saved language code. It runs on enable and on
 * every LanguageChanged event, which LanguageControl raises after saving the code. The text's
 * original font is remembered in Awake. When the chosen font is that original font, the optional
 * material is applied as well.
 */
using TMPro;
using UnityEngine;

public class TextFontHandler : MonoBehaviour {
    TMP_Text text;
    TMP_FontAsset initialFont;
    public Material mat;

    void Awake() {
        text = GetComponent<TMP_Text>();
        if (text != null) initialFont = text.font;
    }

    /// <summary>
    /// Running on enable lets a text that was inactive during a language change catch up when it
    /// appears.
    /// </summary>
    void OnEnable() => UpdateFont();

    /// <summary>
    /// The subscription lasts from Start until OnDestroy, so a disabled text still follows language
    /// changes.
    /// </summary>
    void Start() => GameEvents.SettingsEvents.LanguageChanged += UpdateFont;
    void OnDestroy() => GameEvents.SettingsEvents.LanguageChanged -= UpdateFont;

    public void UpdateFont() {
        if (text == null || StateManager.LanguageData?.languages == null || StateManager.PlayerData?.settingsData == null)
            return;

        string currentLocaleCode = StateManager.PlayerData.settingsData.languageCode;

        TMP_FontAsset selectedFont = null;
        for (int i = 0; i < StateManager.LanguageData.languages.Count; i++) {
            var pair = StateManager.LanguageData.languages[i];
            // The first pair with a matching locale code wins. If none matches, or the pair has no
            // font, the current font is kept.
            if (pair.locale != null && pair.locale.Identifier.Code == currentLocaleCode) {
                selectedFont = pair.fontAsset;
                break;
            }
        }

        if (selectedFont == null)
            return;

        text.font = selectedFont;
        // mat is applied only when the chosen font is the one the text started with.
        if (text.font == initialFont && mat != null)
            text.fontMaterial = mat;
    }
}
