/*
 * Raises the session-started event in Start, and ?. skips the call when nothing is subscribed.
 */
using static GameEvents;
using UnityEngine;

public class TestScene : MonoBehaviour
{
    void Start()
    {
        GameplayEvents.SessionStarted?.Invoke();
    }
}
