/*
 * Serializable record that pairs an event name with an animation frame index.
 */
using UnityEngine;
using System;

[Serializable]
public struct AnimationEvent
{
    public string name;
    public int frameIndex;
}
