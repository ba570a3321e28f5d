/*
 * Records a player's best values for two session stats through one shared comparison that stores a
 * larger value through a setter delegate. It reports whether a previous record was beaten.
 */
using System;

public static class SessionStatsExtension
{
    public static bool RegisterSkeletonsKilledHighScore(int value)
    {
        return RegisterHighScore(
            value,
            StateManager.PlayerData?.BestSkeletonsKilled ?? 0,
            highScore => StateManager.PlayerData.BestSkeletonsKilled = highScore
        );
    }

    public static bool RegisterGatheredEXPHighScore(int value)
    {
        return RegisterHighScore(
            value,
            StateManager.PlayerData?.BestGatheredEXP ?? 0,
            highScore => StateManager.PlayerData.BestGatheredEXP = highScore
        );
    }

    private static bool RegisterHighScore(int value, int currentHighScore, Action<int> setHighScore)
    {
        if (value <= 0 || StateManager.PlayerData == null)
        {
            return false;
        }

        if (value <= currentHighScore)
        {
            return false;
        }

        setHighScore?.Invoke(value);
        // True only when a previous positive record is beaten: with current 0 and value 5 the
        // score is stored but false is returned, while current 5 and value 8 return true.
        return currentHighScore > 0;
    }
}
