/*
 * Provides a lazily created, persistent MonoBehaviour that runs coroutines for static callers,
 * plus small helpers for random rolls, random positions and time text. Delay and WaitEndOfFrame
 * start coroutines on that shared object and invoke the action when the wait ends.
 */
using System;
using System.Collections;
using UnityEngine;

public class Kextension : MonoBehaviour
{
    #region Properties & Variables

    private static Kextension instance_;

    /// <summary>
    /// Unity's bool check treats a destroyed object as false, so a new host is created in that
    /// case. instance_ is set before DontDestroyOnLoad reads instance, so the getter does not
    /// recurse, and the host survives scene loads.
    /// </summary>
    public static Kextension instance
    {
        get
        {
            if (instance_)
            {
                return instance_;
            }
            instance_ = new GameObject("Kextension")
                .AddComponent<Kextension>();
            DontDestroyOnLoad(instance.gameObject);
            return instance_;
        }
    }

    #endregion

    #region Coroutine Methods

    /// <summary>
    /// WaitForSeconds uses scaled time, so changes to the time scale stretch or shrink the wait.
    /// </summary>
    public static Coroutine Delay(float time, Action action)
    {
        return instance.StartCoroutine(instance.DelayCR(time, action));
    }

    private IEnumerator DelayCR(float time, Action action)
    {
        yield return new WaitForSeconds(time);
        action?.Invoke();
    }

    public static Coroutine WaitEndOfFrame(Action action)
    {
        return instance.StartCoroutine(instance.WaitEndOfFrameCR(action));
    }

    private IEnumerator WaitEndOfFrameCR(Action action)
    {
        yield return new WaitForEndOfFrame();
        action?.Invoke();
    }

    #endregion
}

public static class KExtensions
{
    #region Formula Methods

    /// <summary>
    /// Integer roll from 0 to 99 against luck plus bonus, both in percent.
    /// </summary>
    public static bool PercentageLuck(this float luck, float bonus = 0)
    {
        return UnityEngine.Random.Range(0, 100) < luck + bonus;
    }

    /// <summary>
    /// Two uniform values mapped linearly give a uniform point in a diamond where |x/bx| + |y/by| ≤
    /// 1. For example, r1 0.75 and r2 0.25 give x 0 and y half the y boundary.
    /// </summary>
    public static Vector2 GetRandomSpawnPoint(this TileData tileData)
    {
        float r1 =
            UnityEngine.Random.value;
        float r2 =
            UnityEngine.Random.value;

        float x =
          (r1 + r2 - 1) * tileData.tileBoundaries.x;
        float y =
          (r1 - r2) * tileData.tileBoundaries.y;

        return new Vector2(x, y);
    }

    /// <summary>
    /// Offsets the position within a square of half-width range; z is dropped.
    /// </summary>
    public static Vector2 GetRandomizedDropPos(Vector3 pos, float range)
    {
        Vector2 dropPos = new(
            pos.x + UnityEngine.Random.Range(-range, range),
            pos.y + UnityEngine.Random.Range(-range, range)
            );
        return dropPos;
    }
    #endregion

    #region Time Methods

    /// <summary>
    /// Whole minutes and truncated remaining seconds, each padded to two digits, so 125.7 gives
    /// "02:05".
    /// </summary>
    public static string FormatTime(this float seconds)
    {
        int minutes = (int)(seconds / 60);
        int secs = (int)(seconds %= 60);

        return string.Format("{0:00}:{1:00}", minutes, secs);
    }

    #endregion
}
