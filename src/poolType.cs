/// <summary>
/// Default is 0, the value an unset poolType field holds.
/// </summary>
public enum poolType
{
    Default,
    WeaponAnimator,
    DamageText
}
