/*
 * Plays a meteor particle burst at a given position, calls an impact callback after a delay, and
 * then hides its GameObject once the particles' play time has passed. Play restarts any sequence
 * that is already running. Stop and OnDisable end the coroutine and clear the particles.
 */
using System;
using System.Collections;
using UnityEngine;

public class MeteorEffect : MonoBehaviour
{
    [SerializeField]
    private ParticleSystem meteorParticles;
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

        // The activeSelf check avoids deactivating an object that is already inactive.
        // Deactivation also triggers OnDisable, which repeats the same cleanup.
        if (gameObject.activeSelf)
        {
            gameObject.SetActive(false);
        }
    }

    public void Play(Vector3 position, float impactDelay, Action onImpact)
    {
        // With no particle system assigned, onImpact is never invoked.
        if (meteorParticles == null)
        {
            Debug.LogWarning("MeteorEffect cannot play because particle system is missing.");
            return;
        }

        transform.position = position;
        // Activated before StartCoroutine, because Unity cannot start a coroutine on an inactive
        // object.
        gameObject.SetActive(true);
        meteorParticles.gameObject.SetActive(true);

        if (playRoutine != null)
        {
            StopCoroutine(playRoutine);
        }

        playRoutine = StartCoroutine(PlayRoutine(impactDelay, onImpact));
    }

    private IEnumerator PlayRoutine(float impactDelay, Action onImpact)
    {
        var main = meteorParticles.main;
        // AlwaysSimulate keeps the particles advancing while off-screen, so the effect's timing
        // does not depend on the camera.
        main.cullingMode = ParticleSystemCullingMode.AlwaysSimulate;

        var renderer = meteorParticles.GetComponent<ParticleSystemRenderer>();
        if (renderer != null)
        {
            renderer.enabled = true;
            renderer.forceRenderingOff = false;
        }

        // A reused instance is stopped and cleared before playing, so leftover particles from an
        // earlier impact do not show.
        meteorParticles.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
        meteorParticles.Clear(true);
        meteorParticles.Play(true);

        yield return new WaitForSeconds(Mathf.Max(0f, impactDelay));
        onImpact?.Invoke();

        // Example: a duration of 2 and a maximum start lifetime of 1.5 with a delay of 1 gives a
        // further 2.5s wait. A delay at or past the total skips the wait.
        float remainingDuration = Mathf.Max(0f, GetParticlePlayDuration() - impactDelay);
        if (remainingDuration > 0f)
        {
            yield return new WaitForSeconds(remainingDuration);
        }

        // Cleared before deactivation, so the OnDisable this triggers finds no routine to stop.
        playRoutine = null;
        gameObject.SetActive(false);
    }

    private void StopRoutine()
    {
        if (playRoutine != null)
        {
            StopCoroutine(playRoutine);
            playRoutine = null;
        }
    }

    private void StopParticles()
    {
        if (meteorParticles == null)
        {
            return;
        }

        meteorParticles.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
    }

    private float GetParticlePlayDuration()
    {
        var main = meteorParticles.main;
        return main.duration + main.startLifetime.constantMax;
    }
}
