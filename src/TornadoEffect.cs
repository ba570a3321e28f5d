/*
 * Plays a tornado particle effect at a position for a set time, then lets its particles die out
 * and deactivates the object. Awake caches every child particle system along with its original
 * emission rate. Play moves and activates the object and runs one PlayRoutine at a time, which
 * restores emission, waits the duration, zeroes emission and waits out the longest particle
 * lifetime. Stop and OnDisable end playback and clear particles at once.
 */
using UnityEngine;

public class TornadoEffect : MonoBehaviour
{
    [SerializeField] private GameObject particleSystemObject;
    private Coroutine playRoutine;
    private ParticleSystem[] tornadoParticles;
    /// <summary>
    /// Original rateOverTime per system, at the same index as tornadoParticles, used to undo the
    /// zeroing done by StopParticles and StopEmission.
    /// </summary>
    private ParticleSystem.MinMaxCurve[] startRateOverTimes;

    private void Awake()
    {
        // When no object is assigned, falls back to the first child particle system, inactive ones
        // included.
        if (particleSystemObject == null)
        {
            var particleSystem = GetComponentInChildren<ParticleSystem>(true);
            if (particleSystem != null)
            {
                particleSystemObject = particleSystem.gameObject;
            }
        }

        if (particleSystemObject == null)
        {
            // Without particles both arrays stay null and Play does nothing.
            return;
        }

        tornadoParticles = particleSystemObject.GetComponentsInChildren<ParticleSystem>(true);
        startRateOverTimes = new ParticleSystem.MinMaxCurve[tornadoParticles.Length];
        for (var i = 0; i < tornadoParticles.Length; i++)
        {
            startRateOverTimes[i] = tornadoParticles[i].emission.rateOverTime;
        }
    }

    private void OnDisable()
    {
        StopImmediate();
    }

    public void Stop()
    {
        StopImmediate();

        if (gameObject.activeSelf)
        {
            gameObject.SetActive(false);
        }
    }

    public void Play(Vector3 position, float duration)
    {
        if (tornadoParticles == null || tornadoParticles.Length == 0)
        {
            return;
        }

        transform.position = position;
        // The object must be active before StartCoroutine, which Unity refuses on inactive
        // objects.
        gameObject.SetActive(true);
        if (particleSystemObject != null)
        {
            particleSystemObject.SetActive(true);
        }

        // A new Play restarts the timing instead of running two routines.
        if (playRoutine != null)
        {
            StopCoroutine(playRoutine);
        }

        playRoutine = StartCoroutine(PlayRoutine(duration));
    }

    private System.Collections.IEnumerator PlayRoutine(float duration)
    {
        // Clears leftovers and restores the rates that earlier stops zeroed before replaying.
        StopParticles(true);
        RestoreEmission();

        for (var i = 0; i < tornadoParticles.Length; i++)
        {
            tornadoParticles[i].Clear(true);
            tornadoParticles[i].Play(true);
        }

        yield return new WaitForSeconds(Mathf.Max(0.01f, duration));
        // Only emission stops, so live particles finish their lifetimes before the object hides.
        StopEmission();

        // Example: systems with maximum start lifetimes of 1.5 and 2 give a 2 s wait.
        yield return new WaitForSeconds(GetMaxStartLifetime());

        // The handle is cleared before deactivating, so OnDisable has no routine left to stop.
        playRoutine = null;
        gameObject.SetActive(false);
    }

    private void StopImmediate()
    {
        if (playRoutine != null)
        {
            StopCoroutine(playRoutine);
            playRoutine = null;
        }

        StopParticles(true);
    }

    private void StopParticles(bool clear)
    {
        if (tornadoParticles == null)
        {
            return;
        }

        for (var i = 0; i < tornadoParticles.Length; i++)
        {
            var particles = tornadoParticles[i];
            var emission = particles.emission;
            // The rate is zeroed as well as the system stopped, so RestoreEmission must run before
            // the next play.
            emission.rateOverTime = 0f;

            if (clear)
            {
                particles.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            }
            else
            {
                particles.Stop(true, ParticleSystemStopBehavior.StopEmitting);
            }
        }
    }

    private void RestoreEmission()
    {
        if (tornadoParticles == null || startRateOverTimes == null)
        {
            return;
        }

        for (var i = 0; i < tornadoParticles.Length; i++)
        {
            var emission = tornadoParticles[i].emission;
            emission.rateOverTime = startRateOverTimes[i];
        }
    }

    private void StopEmission()
    {
        if (tornadoParticles == null)
        {
            return;
        }

        for (var i = 0; i < tornadoParticles.Length; i++)
        {
            var emission = tornadoParticles[i].emission;
            emission.rateOverTime = 0f;
        }
    }

    private float GetMaxStartLifetime()
    {
        if (tornadoParticles == null)
        {
            return 0f;
        }

        var maxLifetime = 0f;
        for (var i = 0; i < tornadoParticles.Length; i++)
        {
            var main = tornadoParticles[i].main;
            // Takes constantMax, the upper bound of each system's start lifetime, and keeps the
            // largest.
            maxLifetime = Mathf.Max(maxLifetime, main.startLifetime.constantMax);
        }

        return maxLifetime;
    }
}
