using UnityEngine;

/// <summary>
/// Reusable pooled visual presentation for one Necromancy summon wave.
/// </summary>
public class NecromancyEffect : MonoBehaviour
{
    [SerializeField]
    private ParticleSpriteAnimator spriteAnimator;

    private Coroutine playRoutine;

    private void Awake()
    {
        ResolveAnimator();
    }

    private void OnDisable()
    {
        // Disabling the object from outside, such as a parent deactivation, also cancels the
        // routine. This keeps the animator hidden.
        StopImmediate();
    }

    /// <summary>
    /// Moves the pooled effect beneath one cast and keeps it visible for the configured summon duration.
    /// </summary>
    /// <param name="position">World position of the effect.</param>
    /// <param name="duration">Total visible duration in seconds.</param>
    public void Play(Vector3 position, float duration)
    {
        transform.position = position;
        gameObject.SetActive(true);
        ResolveAnimator();
        if (spriteAnimator == null)
            return;

        spriteAnimator.gameObject.SetActive(true);
        // An effect that is replayed restarts its timing from zero and does not run two loops.
        if (playRoutine != null)
            StopCoroutine(playRoutine);
        playRoutine = StartCoroutine(PlayRoutine(position, duration));
    }

    /// <summary>
    /// Stops playback and deactivates the pooled effect.
    /// </summary>
    public void Stop()
    {
        StopImmediate();
        if (gameObject.activeSelf)
            gameObject.SetActive(false);
    }

    /// <summary>
    /// Cancels any in-flight playback and hides the animator.
    /// </summary>
    private void StopImmediate()
    {
        if (playRoutine != null)
        {
            StopCoroutine(playRoutine);
            playRoutine = null;
        }

        if (spriteAnimator != null)
            spriteAnimator.gameObject.SetActive(false);
    }

    /// <summary>
    /// Repeats the non-looping particle sequence until the complete effect duration has elapsed.
    /// </summary>
    /// <param name="position">World position of the effect.</param>
    /// <param name="duration">Total visible duration in seconds.</param>
    private System.Collections.IEnumerator PlayRoutine(Vector3 position, float duration)
    {
        // Both durations have a minimum of 0.01 s. A zero duration could otherwise spin the loop
        // without waiting, or repeat endlessly.
        float safeDuration = Mathf.Max(0.01f, duration);
        float animationDuration = Mathf.Max(0.01f, spriteAnimator.Duration);
        float elapsed = 0f;

        while (elapsed < safeDuration)
        {
            spriteAnimator.gameObject.SetActive(true);
            spriteAnimator.transform.position = position;
            spriteAnimator.PassivePlay();
            // The last repeat is shortened so that the total matches the duration. For example, a
            // 3 s duration with a 1.2 s animation waits 1.2, 1.2, then 0.6.
            float wait = Mathf.Min(animationDuration, safeDuration - elapsed);
            elapsed += wait;
            yield return new WaitForSeconds(wait);
        }

        playRoutine = null;
        if (gameObject.activeSelf)
            gameObject.SetActive(false);
    }

    /// <summary>
    /// Lazily finds the inactive inspector-authored animator inside the prefab.
    /// </summary>
    private void ResolveAnimator()
    {
        if (spriteAnimator != null)
            return;

        // Passing true also finds the animator when it is inactive, which is its default state in
        // the prefab.
        spriteAnimator = GetComponentInChildren<ParticleSpriteAnimator>(true);
    }
}
