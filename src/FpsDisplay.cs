/*
 * Counts frames over each refresh interval after a warmup and turns each interval into an FPS
 * figure. It also tracks the lowest and highest figures seen since the last reset. Enabling the
 * component resets everything, so the labels show placeholders until the first interval completes.
 */
using TMPro;
using UnityEngine;

/// <summary>
/// Displays current, lowest, and highest sampled FPS values using unscaled time.
/// </summary>
[DisallowMultipleComponent]
public sealed class FpsDisplay : MonoBehaviour
{
    private const float MinimumFrameDeltaTime = 1e-06f;

    [Header("UI")]
    [SerializeField] private TMP_Text currentFpsText;
    [SerializeField] private TMP_Text minimumFpsText;
    [SerializeField] private TMP_Text maximumFpsText;
    [Header("Sampling")]
    [SerializeField, Min(0f)] private float warmupDuration = 1f;
    [SerializeField, Min(0.05f)] private float refreshInterval = 0.25f;

    private float elapsedTime;
    private float warmupElapsedTime;
    private float minimumFps;
    private float maximumFps;
    private int sampledFrameCount;

    private void OnEnable()
    {
        ResetStatistics();
    }

    private void Update()
    {
        float deltaTime = Time.unscaledDeltaTime;
        // Near-zero frame times are skipped entirely, so they are neither counted nor added to
        // time.
        if (deltaTime < MinimumFrameDeltaTime)
            return;

        // The first warmupDuration seconds after a reset are ignored, so those frames never affect
        // the records.
        if (warmupElapsedTime < warmupDuration)
        {
            warmupElapsedTime += deltaTime;
            return;
        }

        elapsedTime += deltaTime;
        sampledFrameCount++;

        if (elapsedTime < refreshInterval)
            return;

        // This averages over the whole interval; for example, 15 frames in 0.25 s gives 60. An
        // interval can overrun refreshInterval by up to one frame.
        float currentFps = sampledFrameCount / elapsedTime;
        minimumFps = Mathf.Min(minimumFps, currentFps);
        maximumFps = Mathf.Max(maximumFps, currentFps);
        UpdateLabels(currentFps);

        elapsedTime = 0f;
        sampledFrameCount = 0;
    }

    /// <summary>
    /// Clears low/high records and waits for the assigned warmup duration before sampling again.
    /// </summary>
    public void ResetStatistics()
    {
        elapsedTime = 0f;
        warmupElapsedTime = 0f;
        sampledFrameCount = 0;
        // Starting at infinity lets the first sample become the minimum.
        minimumFps = float.PositiveInfinity;
        maximumFps = 0f;
        SetPendingLabel(currentFpsText);
        SetPendingLabel(minimumFpsText);
        SetPendingLabel(maximumFpsText);
    }

    private void UpdateLabels(float currentFps)
    {
        SetLabel(currentFpsText, currentFps);
        SetLabel(minimumFpsText, minimumFps);
        SetLabel(maximumFpsText, maximumFps);
    }

    private static void SetLabel(TMP_Text label, float value)
    {
        if (label != null)
            label.SetText("{0:0}", value);
    }

    private static void SetPendingLabel(TMP_Text label)
    {
        if (label != null)
            label.SetText("--");
    }

    private void OnValidate()
    {
        // Keeps inspector edits within the same bounds as the Min attributes.
        warmupDuration = Mathf.Max(0f, warmupDuration);
        refreshInterval = Mathf.Max(0.05f, refreshInterval);
    }
}
