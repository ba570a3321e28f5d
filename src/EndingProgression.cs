/*
 * Reads and writes the finale's unlock and completion state on StateManager.PlayerData; the button
 * shows only while Ending2 is held and the finale is not completed.
 */
using Utils.Skills;

public static class EndingProgression
{
    public static bool IsFinaleUnlocked()
    {
        return StateManager.PlayerData != null && SkillExtension.HasSkill(SkillType.Ending2);
    }

    public static bool IsFinaleCompleted()
    {
        return StateManager.PlayerData != null && StateManager.PlayerData.EndingSequenceCompleted;
    }

    public static bool ShouldShowFinaleButton()
    {
        return IsFinaleUnlocked() && !IsFinaleCompleted();
    }

    public static void MarkFinaleCompleted()
    {
        // This early return means the save and both events fire only on the first completion.
        if (StateManager.PlayerData == null || StateManager.PlayerData.EndingSequenceCompleted)
        {
            return;
        }

        StateManager.PlayerData.EndingSequenceCompleted = true;

        SaveManager.Save();

        GameEvents.EndingEvents.FinaleCompleted?.Invoke();
        GameEvents.EndingEvents.FinaleAvailabilityChanged?.Invoke();
    }
}
