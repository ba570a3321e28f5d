/// <summary>
/// CurrentSave is 0, so an unset field of this type selects it.
/// </summary>
public enum TestEnvironmentProfile
{
    CurrentSave,
    FreshSandbox
}
