/*
 * Holds the build mode chosen in a ScriptableObject asset.
 */
using UnityEngine;

[CreateAssetMenu(fileName = "SandboxBuildSettings", menuName = "ScriptableObjects/SandboxBuildSettings", order = 1)]
public class SandboxBuildSettings : ScriptableObject
{
    public SandboxBuildMode buildMode;
}
