/*
 * Picks popup scales and prefabs based on whether Steam is initialized and reports a Steam Deck;
 * in every other case, including Steam not being initialized, the default values are used. The
 * ApplyScale overloads set a uniform scale and ignore a null transform.
 */
using Steamworks;
using UnityEngine;

public static class SteamDeckPopupScaleUtility
{
    public const float DefaultScale = 1f;

    public static float GetScale(float steamDeckScale)
    {
        if (!IsRunningOnSteamDeck())
            return DefaultScale;

        return steamDeckScale;
    }

    public static float GetScale(float defaultScale, float steamDeckScale)
    {
        if (!IsRunningOnSteamDeck())
            return defaultScale;

        return steamDeckScale;
    }

    public static void ApplyScale(Transform target, float steamDeckScale)
    {
        if (target == null)
            return;

        target.localScale = Vector3.one * GetScale(steamDeckScale);
    }

    public static void ApplyScale(Transform target, float defaultScale, float steamDeckScale)
    {
        if (target == null)
            return;

        target.localScale = Vector3.one * GetScale(defaultScale, steamDeckScale);
    }

    public static bool IsRunningOnSteamDeck()
    {
        // Because of the short-circuit, SteamUtils is queried only after SteamManager reports that
        // it is initialized.
        return SteamManager.Initialized && SteamUtils.IsSteamRunningOnSteamDeck();
    }

    public static void ApplyPrefabForDevice(ViewerType type, GameObject steamDeckPrefab)
    {
        // Off the Deck, or with no Deck prefab given, the registered prefab stays unchanged.
        if (steamDeckPrefab == null || !IsRunningOnSteamDeck())
            return;

        Viewers.SetPrefab(type, steamDeckPrefab);
    }
}
