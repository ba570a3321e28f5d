using TMPro;
using UnityEngine;
using UnityEngine.UI;

#if !DISABLESTEAMWORKS
using Steamworks;
#endif

public class SettingsPopup : Popup
{
	private const float DefaultPopupScale = 1f;
		private const float SteamDeckPopupScale = 1.20f;

    public TextMeshProUGUI versionNumber;

    [Header("Video")]
    public Toggle fullscreenToggle;
    public Toggle vsyncToggle;

    [Header("Audio")]
    public Slider gameplayToggle;
    public Slider musicToggle;
    public Toggle muteToggle;

    [Header("Sound Effects")]
    public SFX toggleSFX;

    public override void Show()
    {
        versionNumber.text = "v" + Application.version;
		versionNumber.gameObject.SetActive(Viewers.IsNull(ViewerType.MenuPopup));
			ApplyDeviceScale();
        base.Show();

        InitSettingsData();
    }

    public override void Close()
    {
        SaveManager.Save();
        base.Close();
    }

    void Update()
	{
		if (Input.GetKeyDown(KeyCode.Escape))
		{
			Close();
		}
	}

    public void InitSettingsData()
    {
		fullscreenToggle.isOn = StateManager.PlayerData.settingsData.IsFullscreen;
		vsyncToggle.isOn = StateManager.PlayerData.settingsData.IsVsync;
		gameplayToggle.value = StateManager.PlayerData.settingsData.Volume_Gameplay * 10f;
		musicToggle.value = StateManager.PlayerData.settingsData.Volume_Music * 10f;
		muteToggle.isOn = StateManager.PlayerData.settingsData.IsMuted;
    }

    public void FullscreenToggle (bool value)
	{
		StateManager.PlayerData.settingsData.IsFullscreen = value;
		Screen.fullScreenMode = value? FullScreenMode.ExclusiveFullScreen : FullScreenMode.Windowed;
        AudioManager.Play(toggleSFX.clip, AudioType.Gameplay, toggleSFX.volume);
    }

    public void VsyncToggle(bool value)
	{
		StateManager.PlayerData.settingsData.IsVsync = value;
		QualitySettings.vSyncCount = value? 1 : 0;
        AudioManager.Play(toggleSFX.clip, AudioType.Gameplay, toggleSFX.volume);
    }

    public void GameplayVolume(float val)
    {
		StateManager.PlayerData.settingsData.Volume_Gameplay = val/10f;
		GameEvents.SettingsEvents.VolumeChanged?.Invoke();
		AudioManager.UpdateLoopVolumes();
        AudioManager.Play(toggleSFX.clip, AudioType.Gameplay, toggleSFX.volume);
    }

    public void MusicVolume(float val)
    {
		StateManager.PlayerData.settingsData.Volume_Music = val/10f;
		GameEvents.SettingsEvents.VolumeChanged?.Invoke();
        AudioManager.UpdateLoopVolumes();
    }

    public void Mute(bool value)
    {
		StateManager.PlayerData.settingsData.IsMuted = value;
		GameEvents.SettingsEvents.Mute?.Invoke(value);
		AudioManager.UpdateLoopVolumes();
        AudioManager.Play(toggleSFX.clip, AudioType.Gameplay, toggleSFX.volume);
    }

    public void ExitButton()
    {
        SaveManager.Save();
        Application.Quit();
    }

		private void ApplyDeviceScale()
		{
			if (!StateManager.PlayerData.settingsData.IsFullscreen && !IsRunningOnSteamDeck())
			{
				transform.localScale = Vector3.one * SteamDeckPopupScale;
			}

				transform.localScale = Vector3.one * (IsRunningOnSteamDeck() ? SteamDeckPopupScale : DefaultPopupScale);
		}

		private static bool IsRunningOnSteamDeck()
		{
		#if !DISABLESTEAMWORKS
			return SteamManager.Initialized && SteamUtils.IsSteamRunningOnSteamDeck();
		#else
			return false;
		#endif
		}
}
