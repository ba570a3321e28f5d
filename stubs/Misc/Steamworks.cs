// Stand-in for Steamworks.NET: an in-memory achievement and stat service that logs each achievement and stat set.
using System;
using System.Collections.Generic;

namespace Steamworks
{
    public static class SteamUserStats
    {
        static readonly HashSet<string> achievements = new HashSet<string>();
        static readonly Dictionary<string, int> stats = new Dictionary<string, int>();
        
        public static bool GetAchievement(string name, out bool achieved)
        {
            achieved = achievements.Contains(name);
            return !string.IsNullOrEmpty(name);
        }

        public static bool SetAchievement(string name)
        {
            if (string.IsNullOrEmpty(name)) return false;
            achievements.Add(name);
            Console.WriteLine($"Steam: achievement {name} unlocked");
            return true;
        }

        public static bool GetStat(string name, out int data)
        {
            stats.TryGetValue(name ?? "", out data);
            return !string.IsNullOrEmpty(name);
        }

        public static bool SetStat(string name, int data)
        {
            if (string.IsNullOrEmpty(name)) return false;
            stats[name] = data;
            Console.WriteLine($"Steam: stat {name} = {data}");
            return true;
        }

        public static bool StoreStats() => true;

        public static bool ResetAllStats(bool achievementsToo)
        {
            stats.Clear();
            if (achievementsToo) achievements.Clear();
            return true;
        }
    }

    public static class SteamUtils
    {
        public static bool IsSteamRunningOnSteamDeck() => false;
    }
}
