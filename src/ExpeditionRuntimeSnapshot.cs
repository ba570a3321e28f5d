/*
 * Pairs an expedition state with cycle timing; for example, 30 of 60 elapsed gives progress 0.5
 * and 30 remaining.
 */
using UnityEngine;

public class ExpeditionRuntimeSnapshot
{
    public ExpeditionState State;
    public float CycleElapsed;
    public float CycleDuration;

    public float CycleProgress => CycleDuration > 0f ? Mathf.Clamp01(CycleElapsed / CycleDuration) : 0f;
    public float CycleRemaining => Mathf.Max(0f, CycleDuration - CycleElapsed);
}
