/*
 * Plays one pooled arrow-rain particle burst at a position. It plays the hit sound halfway through
 * the impact delay and calls the impact callback when the delay ends. It then waits out the rest
 * of the particle lifetime and deactivates itself, which frees it for reuse. Each instance tracks
 * one coroutine: Play replaces a running one, and Stop or disabling the object cancels it and
 * clears the particles.
 */
using System;
using System.Collections;
using UnityEngine;

public class ArrowRainEffect : MonoBehaviour
{
    [SerializeField] private ParticleSystem rainParticles;

    private Coroutine playRoutine;

    private void OnDisable()
    {
        StopRoutine();
        StopParticles();
    }

    public void Stop()
    {
        StopRoutine();
        StopParticles();

        if (gameObject.activeSelf)
            gameObject.SetActive(false);
    }

    public void Play(Vector3 position, float impactDelay, Action onImpact, SFX hitSFX)
    {
        transform.position = position;
        // The object must be active before StartCoroutine, because Unity does not start coroutines
        // on an inactive GameObject.
        gameObject.SetActive(true);
        rainParticles.gameObject.SetActive(true);

        if (playRoutine != null)
            StopCoroutine(playRoutine);

        playRoutine = StartCoroutine(PlayRoutine(impactDelay, onImpact, hitSFX));
    }

    private IEnumerator PlayRoutine(float impactDelay, Action onImpact, SFX hitSFX)
    {
        ParticleSystem.MainModule main = rainParticles.main;
        main.cullingMode = ParticleSystemCullingMode.AlwaysSimulate;

        ParticleSystemRenderer renderer = rainParticles.GetComponent<ParticleSystemRenderer>();
        if (renderer != null)
        {
            renderer.enabled = true;
            renderer.forceRenderingOff = false;
        }

        // Stopping with clear and clearing again before Play makes a reused effect restart from
        // zero instead of continuing leftover particles.
        rainParticles.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
        rainParticles.Clear(true);
        rainParticles.Play(true);

        // The delay is split into two equal waits: with 0.35 s the sound plays at 0.175 s and
        // onImpact runs at 0.35 s. Negative delays clamp to zero.
        yield return new WaitForSeconds(Mathf.Max(0f, impactDelay / 2));
        AudioManager.Play(hitSFX.clip, AudioType.Gameplay, hitSFX.volume, false, RandomPitch.Medium, hitSFX.priority, false);

        yield return new WaitForSeconds(Mathf.Max(0f, impactDelay / 2));
        onImpact?.Invoke();

        // The remaining wait is the system duration plus the maximum start lifetime, minus the
        // delay already waited; for example 1 s + 0.8 s − 0.35 s leaves 1.45 s before hiding.
        float remainingDuration = Mathf.Max(0f, GetParticlePlayDuration() - impactDelay);
        if (remainingDuration > 0f)
            yield return new WaitForSeconds(remainingDuration);

        playRoutine = null;
        // Going inactive marks the effect free, because ArrowRainManager's pool lookup returns
        // inactive instances.
        gameObject.SetActive(false);
    }

    private void StopRoutine()
    {
        if (playRoutine == null)
            return;

        StopCoroutine(playRoutine);
        playRoutine = null;
    }

    private void StopParticles()
    {
        if (rainParticles == null)
            return;

        rainParticles.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
    }

    private float GetParticlePlayDuration()
    {
        ParticleSystem.MainModule main = rainParticles.main;
        return main.duration + main.startLifetime.constantMax;
    }
}
