/// <summary>
/// Holds a level, its current XP and the XP needed for next level.
/// </summary>
public class Experience
{
    public int level;
    public int currentXP;
    public int nextLevelXP;

    public Experience(int level, int currentXP, int nextLevelXP)
    {

        this.level = level;
        this.currentXP = currentXP;
        this.nextLevelXP = nextLevelXP;
    }
}
