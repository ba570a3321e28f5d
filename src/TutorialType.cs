/// <summary>
/// None is 0, the value an unset TutorialType field holds.
/// </summary>
public enum TutorialType
{
    None,
    Blacksmith,
    Guild,
    Inventory,
    Expedition,
    Gameplay,
    HeroSelection,
    AbilityUse1,
    AbilityUse2,
    AbilitySelection1,
    AbilitySelection2
}
