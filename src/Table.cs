/// <summary>
/// Default is 0, so it is also the value of any unset Table field.
/// </summary>
public enum Table
{
    Default,
    UI,
    SkillTree,
    Dungeon,
    Items,
    Expeditions,
    Codex,
    Ascension
}
