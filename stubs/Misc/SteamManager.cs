// Stand-in for SteamManager, Steamworks.NET's usual bootstrap MonoBehaviour: created on first use, initialized once its Awake ran.
using UnityEngine;

public class SteamManager : MonoBehaviour
{
    static SteamManager instance;
    bool initialized;

    protected static SteamManager Instance
    {
        get
        {
            if (instance == null) new GameObject("SteamManager").AddComponent<SteamManager>();
            return instance;
        }
    }

    public static bool Initialized => Instance != null && Instance.initialized;

    protected virtual void Awake()
    {
        if (instance != null && instance != this) { Destroy(gameObject); return; }
        instance = this;
        initialized = true;
    }

    protected virtual void OnDestroy()
    {
        if (instance == this) instance = null;
    }
}
