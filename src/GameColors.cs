/*
 * Holds one shared warning colour, built from 8-bit channels with full alpha.
 */
using UnityEngine;

public static class GameColors
{
    public static readonly Color WarningRed = new Color32(48,11,11,255);
}
