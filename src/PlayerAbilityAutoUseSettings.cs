/// <summary>
/// Holds the auto-use abilities flag as static state kept in sync with player settings. SetEnabled
/// and Toggle save through SaveManager and raise AutoUseChanged. LoadFromPlayerData applies the
/// saved value without saving and treats missing player or settings data as off.
/// </summary>
public static class PlayerAbilityAutoUseSettings
{
    public static bool IsEnabled { get; private set; }

    public static void SetEnabled(bool isEnabled)
    {
        SetEnabled(isEnabled, true);
    }

    public static void LoadFromPlayerData(PlayerData playerData)
    {
        SetEnabled(playerData?.settingsData != null && playerData.settingsData.IsAutoUseAbilitiesEnabled, false);
    }

    private static void SetEnabled(bool isEnabled, bool persist)
    {
        // An unchanged value is still saved when persisting, but raises no event.
        if (IsEnabled == isEnabled)
        {
            if (persist)
                SaveToPlayerData();

            return;
        }

        IsEnabled = isEnabled;

        if (persist)
            SaveToPlayerData();

        GameEvents.PlayerAbilityEvents.AutoUseChanged?.Invoke(IsEnabled);
    }

    public static void Toggle()
    {
        SetEnabled(!IsEnabled);
    }

    private static void SaveToPlayerData()
    {
        if (StateManager.PlayerData?.settingsData == null)
            return;

        StateManager.PlayerData.settingsData.IsAutoUseAbilitiesEnabled = IsEnabled;
        SaveManager.Save();
    }
}
