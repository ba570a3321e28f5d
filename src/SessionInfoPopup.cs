/*
 * Shows a localized message with a start or end sound for a set duration, then runs a callback and
 * closes. Each Show cancels any pending duration, so only the callback of the latest message runs.
 */
using System.Collections;
using UnityEngine;
using TMPro;

public class SessionInfoPopup : Popup
{
    private const float SteamDeckPopupScale = 1.25f;

    public TextMeshProUGUI infoText;
    public float duration = 2f;

    public SFX sessionStartSFX, sessionEndSFX;

    private Coroutine durationRoutine;

    public void Show(System.Action action, string key, bool isStart)
    {
        SteamDeckPopupScaleUtility.ApplyScale(transform, SteamDeckPopupScale);
        StopDurationRoutine();
        infoText.text = LocalizationManager.GetString(Table.UI, key);
        
        if(isStart)
        {
            AudioManager.Play(sessionStartSFX.clip, AudioType.Gameplay, sessionStartSFX.volume, false, RandomPitch.Low, sessionStartSFX.priority);
        }
        else
        {
            AudioManager.Play(sessionEndSFX.clip, AudioType.Gameplay, sessionEndSFX.volume, false, RandomPitch.Low, sessionEndSFX.priority);
        }
        
        durationRoutine = StartCoroutine(Duration(action, duration));
    }

    public IEnumerator Duration(System.Action action, float duration)
    {
        base.Show();

        yield return new WaitForSeconds(duration);
        
        // Cleared before the callback, so that if the callback calls Show again and starts a new
        // duration, the check below sees it and leaves the popup open.
        durationRoutine = null;
        action?.Invoke();
        
        if(durationRoutine == null)
            Close();
    }

    public void CancelForSessionRestart()
    {
        StopDurationRoutine();
        CloseImmediately();
    }

    private void StopDurationRoutine()
    {
        if(durationRoutine == null)
            return;

        StopCoroutine(durationRoutine);
        durationRoutine = null;
    }
}
