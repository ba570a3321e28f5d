using Steamworks;

using UnityEngine;

/// <summary>
/// Caches whether one achievement is unlocked and sets it through the Steam stats API.
/// </summary>
public sealed class SteamAchievement
{
    public string Id { get; }
    public bool IsUnlocked { get; private set; }

    public SteamAchievement(string id)
    {
        Id = id;
    }

    /// <summary>
    /// Checks the player's steam profile if the achievement is already unlocked
    /// </summary>
    public void Refresh()
    {
        // While Steam is not initialized, the cached flag keeps its last value.
        if (!SteamManager.Initialized) return;


        // If the read fails, the cached flag keeps its last value.
        if (SteamUserStats.GetAchievement(Id, out bool result))
        {
            IsUnlocked = result;
        }
    }

    /// <summary>
    /// Unlocks asked achievement
    /// </summary>
    /// <returns>Is unlock successful?</returns>
    public bool Unlock()
    {
        // Returns false if the achievement was already unlocked when last checked, with no call to
        // Steam.
        if (IsUnlocked) return false;
        if (!SteamManager.Initialized) return false;

        if (!SteamUserStats.SetAchievement(Id))
        {
            Debug.LogWarning($"[Steam] Failed to set achievement: {Id}");
            return false;
        }

        // The change is stored right away, and the flag is set even though the result of this call
        // is not checked.
        SteamUserStats.StoreStats();
        IsUnlocked = true;
        return true;
    }
}
