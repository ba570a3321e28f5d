/// <summary>
/// Tells whether the loaded build settings select the Sandbox mode.
/// </summary>
public static class SandboxBuildSettingsProvider
{
    public static bool IsSandboxBuild()
    {
        return StateManager.sandboxBuildSettings != null && StateManager.sandboxBuildSettings.buildMode == SandboxBuildMode.Sandbox;
    }
}
