/*
 * Holds the fixed zoom level range of 0 to 3 with a default of 1, plus inspector-tuned size
 * multipliers for each level and for the expedition popup.
 */
using System;
using UnityEngine;

[Serializable]
public class CameraZoomSettings
{
	public int MinLevel => 0;
	public int DefaultLevel => 1;
	public int MaxLevel => 3;

	[SerializeField, Range(1f, 2f)] private float level0Multiplier = 1.33333333f;
	[SerializeField, Range(0.1f, 1f)] private float level2Multiplier = 0.86f;
	[SerializeField, Range(0.1f, 1f)] private float level3Multiplier = 0.72f;
	[SerializeField, Range(0.1f, 1f)] private float expeditionMultiplier = 0.72f;

	public float ExpeditionMultiplier => expeditionMultiplier;

	public int ClampLevel(int level)
	{
		return Mathf.Clamp(level, MinLevel, MaxLevel);
	}

	public float GetOrthographicSize(int level, float defaultOrthographicSize)
	{
		return defaultOrthographicSize * GetMultiplier(level);
	}

	public float GetMultiplier(int level)
	{
		// The level is clamped first, so -2 gets level 0's multiplier of 1.333 and level 1 falls
		// to 1; for example, base size 5 at level 2 gives 4.3.
		switch (ClampLevel(level))
		{
			case 0:
				return level0Multiplier;
			case 2:
				return level2Multiplier;
			case 3:
				return level3Multiplier;
			default:
				return 1f;
		}
	}
}
