/*
 * Confirms starting over from the main menu. Show stores the calling MenuPopup. Continue copies
 * the current language, display and audio settings, creates new player data and puts those
 * settings on it with auto-use abilities and auto play off. It then closes every popup, reapplies
 * the ascension skill tree and upgrade popup shapes, and starts the tutorial through the stored
 * menu.
 */
using UnityEngine;

public class NewGamePopup : Popup
{
    public MenuPopup menuPopup;

    public void Show(MenuPopup menuPopup)
    {
        this.menuPopup = menuPopup;
        base.Show();
    }

    public void Continue()
    {
        Continuee();
    }

    public void Continuee()
    {
        SettingsData settings = new SettingsData();

        // The old values are read before CreatePlayerData runs and assigned afterwards, so they
        // carry over into the data that call sets up.
        settings.languageCode = StateManager.PlayerData.settingsData.languageCode;
        settings.IsFullscreen = StateManager.PlayerData.settingsData.IsFullscreen;
        settings.IsVsync = StateManager.PlayerData.settingsData.IsVsync;
        settings.resolution = StateManager.PlayerData.settingsData.resolution;
        settings.Volume_Gameplay = StateManager.PlayerData.settingsData.Volume_Gameplay;
        settings.Volume_Music = StateManager.PlayerData.settingsData.Volume_Music;
        settings.IsMuted = StateManager.PlayerData.settingsData.IsMuted;
        settings.IsAutoUseAbilitiesEnabled = false;
        settings.IsAutoPlay = false;

        SaveManager.CreatePlayerData(true);
        StateManager.PlayerData.settingsData = settings;
        Viewers.CloseAllActivePopupsImmediately();
        Utils.Ascension.AscensionExtension.ApplySkillTreeShape();
        Utils.Ascension.AscensionExtension.ApplyUpgradePopupShape();

        // menuPopup must already have been set by Show(MenuPopup).
        menuPopup.PlayTutorial();
    }

    public void Exit()
    {
        Close();
    }
}
