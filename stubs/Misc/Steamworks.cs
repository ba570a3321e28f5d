// Stand-in for Steamworks.NET: an in-memory achievement service that logs each achievement set.
using System;
using System.Collections.Generic;

namespace Steamworks
{
    public static class SteamUserStats
    {
        static readonly HashSet<string> achievements = new HashSet<string>();
        
        public static bool GetAchievement(string name, out bool achieved)
        {
            achieved = achievements.Contains(name);
            return !string.IsNullOrEmpty(name);
        }

        public static bool SetAchievement(string name)
        {
            if (string.IsNullOrEmpty(name)) return false;
            if (achievements.Add(name)) Console.WriteLine($"Steam: achievement {name} unlocked");
            return true;
        }

        public static bool StoreStats() => true;

        public static bool ResetAllStats(bool achievementsToo)
        {
            if (achievementsToo) achievements.Clear();
            return true;
        }
    }

    public static class SteamUtils
    {
        public static bool IsSteamRunningOnSteamDeck() => false;
    }
}
