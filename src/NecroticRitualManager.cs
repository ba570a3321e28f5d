/*
 * Reads the per-second rate stored under the NecroticRitual shared value when the game enters
 * Play, then, for each session with a positive rate, runs a coroutine that spawns enemies once a
 * second until the session ends.
 */
using System.Linq;
using UnityEngine;

public class NecroticRitualManager : MonoBehaviour
{
    private float skeletonsPerSecond;
    private Coroutine spawnCoroutine;

    private void Start()
    {
        GameEvents.GameStateChanged += Init;
        GameEvents.GameplayEvents.SessionStarted += OnSessionStarted;
        GameEvents.GameplayEvents.SessionEnded += OnSessionEnded;
    }

    private void OnDestroy()
    {
        GameEvents.GameStateChanged -= Init;
        GameEvents.GameplayEvents.SessionStarted -= OnSessionStarted;
        GameEvents.GameplayEvents.SessionEnded -= OnSessionEnded;
    }

    private void Init(GameState state)
    {
        if (state != GameState.Play)
            return;

        skeletonsPerSecond = StateManager.PlayerData.SharedValues
            .FirstOrDefault(x => x.type == SharedValueType.NecroticRitual).value;
    }

    private void OnSessionStarted()
    {
        if (skeletonsPerSecond <= 0f)
            return;

        spawnCoroutine = StartCoroutine(SpawnRoutine());
    }

    private void OnSessionEnded()
    {
        if (spawnCoroutine != null)
        {
            StopCoroutine(spawnCoroutine);
            spawnCoroutine = null;
        }
    }

    private System.Collections.IEnumerator SpawnRoutine()
    {
        WaitForSeconds wait = new WaitForSeconds(1f);
        while (true)
        {
            yield return wait;
            // The cast truncates the rate, so 2.7 spawns 2 enemies per tick; the wait comes first,
            // so the first spawn happens one second after the session starts.
            GameEvents.GameplayEvents.SpawnEnemy?.Invoke((int)skeletonsPerSecond);
        }
    }
}
