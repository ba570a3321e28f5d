/*
 * Steps through the language list kept in StateManager.LanguageData and makes the chosen entry the
 * active Unity Localization locale. Start looks up the pair whose locale code matches the selected
 * locale. The arrow buttons call ChangeCurrentLanguage, which wraps around the list. After a short
 * delay, SetCurrentLanguage updates the label, saves the code and raises LanguageChanged, and
 * TextFontHandler listens to that event to swap fonts.
 */
using DG.Tweening;
using TMPro;
using UnityEngine;
using UnityEngine.Localization.Settings;

public class LanguageControl : MonoBehaviour {
    private LanguageData languageData;
    public TextMeshProUGUI languageName;

    void Start() {
        languageData = StateManager.LanguageData;

        // Şu anki dili bul
        var currentLanguage = languageData.languages.Find(x => x.locale.Identifier.Code == LocalizationSettings.SelectedLocale.Identifier.Code);

        SetCurrentLanguage(currentLanguage);
    }

    public void ChangeCurrentLanguage(bool right) {
        int currentLanguageIndex = languageData.languages.FindIndex(x => x.locale.Identifier.Code == LocalizationSettings.SelectedLocale.Identifier.Code);

        // Wraps at both ends. With 3 languages, moving right from index 2 gives 3, which becomes
        // 0. Moving left from index 0 gives -1, which becomes 2.
        int newIndex = right ? currentLanguageIndex + 1 : currentLanguageIndex - 1;

        if (newIndex >= languageData.languages.Count) {
            newIndex = 0;
        } else if (newIndex == -1) {
            newIndex = languageData.languages.Count - 1;
        }

        SetCurrentLanguage(languageData.languages[newIndex]);
    }

    public void SetCurrentLanguage(LanguageFontPair language) {
        LocalizationSettings.SelectedLocale = language.locale;
        // The label, the saved code and the event are applied 0.05 seconds after the locale is
        // assigned, through a DOTween delayed call rather than in the same frame.
        DOVirtual.DelayedCall(0.05f, () => {
            // Dil ismi güncelle
            languageName.text = language.languageName;

            // Font varsa güncelle
            if (language.fontAsset != null) {
                // The language code is saved and LanguageChanged is raised only for pairs that
                // carry a font asset, so TextFontHandler reacts only to those.
                StateManager.PlayerData.settingsData.languageCode = language.locale.Identifier.Code;
                GameEvents.SettingsEvents.LanguageChanged?.Invoke();
            }
        });
    }
}
