/*
 * Spawns, pools and updates the decorative bats for the current room. An initial spawn event
 * stores the room's tile data, builds a flight point cache from its Tilemap and spawns bats. Skill
 * purchases respawn them with fresh counts, zoom changes rebuild the flight area from the camera
 * and pass it to the live bats, and clearing the room drops all state. Counts per type come from
 * shared skill values and are capped at twelve. Refreshing deactivates bats into a pool for reuse
 * rather than destroying them, and this component's Update ticks every active one.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Tilemaps;
using Utils.Skills;

public class BatVisualManager : MonoBehaviour
{
    private const string ParentName = "Bat Parent";
    /// <summary>
    /// Cap for each bat type; it is also the top of the speed curve and half the initial list
    /// capacity.
    /// </summary>
    private const int MaxBatsPerType = 12;

    [SerializeField] private GameObject batPrefab;

    private readonly List<BatVisual> activeBats = new List<BatVisual>(MaxBatsPerType * 2);
    private readonly List<BatVisual> inactiveBats = new List<BatVisual>(MaxBatsPerType * 2);
    private TileData activeTileData;
    private BatFlightPointCache activeFlightPointCache;
    private BatFlightArea activeFlightArea;
    private Transform activeParent;

    private void OnEnable()
    {
        GameEvents.GameplayEvents.InitialSpawn += OnInitialSpawn;
        GameEvents.ClearRoom += OnRoomCleared;
        GameEvents.UpgradeEvents.PurchaseSkill += OnSkillPurchased;
        GameEvents.VisualEvents.ZoomLevelChanged += OnZoomLevelChanged;
    }

    private void OnDisable()
    {
        GameEvents.GameplayEvents.InitialSpawn -= OnInitialSpawn;
        GameEvents.ClearRoom -= OnRoomCleared;
        GameEvents.UpgradeEvents.PurchaseSkill -= OnSkillPurchased;
        GameEvents.VisualEvents.ZoomLevelChanged -= OnZoomLevelChanged;
    }

    private void Update()
    {
        float deltaTime = Time.deltaTime;
        for (int i = 0; i < activeBats.Count; i++)
        {
            activeBats[i].ManagedUpdate(deltaTime);
        }
    }

    private void OnInitialSpawn(TileData tileData)
    {
        activeTileData = tileData;
        activeFlightPointCache = CreateFlightPointCache(activeTileData);
        RefreshBats();
    }

    private void OnSkillPurchased(SkillType _)
    {
        // Before any initial spawn, or after a room clear, there is nothing to respawn.
        if (activeTileData == null)
        {
            return;
        }

        RefreshBats();
    }

    private void OnZoomLevelChanged(int _)
    {
        if (activeTileData == null)
        {
            return;
        }

        // The area depends on the camera, so it is rebuilt on every zoom change from the cached
        // flight points, and live bats are moved into it rather than respawned.
        activeFlightArea = new BatFlightArea(activeFlightPointCache, ResolveGameplayCamera());
        if (!activeFlightArea.IsValid)
        {
            // Tile data is kept, so a later skill purchase can still respawn bats once the area is
            // valid again.
            ClearBats();
            return;
        }

        for (int i = 0; i < activeBats.Count; i++)
        {
            activeBats[i].SetFlightArea(activeFlightArea);
        }
    }

    private void OnRoomCleared()
    {
        activeTileData = null;
        activeFlightPointCache = null;
        activeFlightArea = default;
        ClearBats();
    }

    private void RefreshBats()
    {
        // Clearing first returns the current bats to the pool, so repeated refreshes reuse
        // instances instead of stacking new ones.
        ClearBats();

        if (activeTileData == null)
        {
            return;
        }

        // The cache is rebuilt only when it is missing or no longer valid; otherwise the one built
        // at initial spawn is reused.
        if (activeFlightPointCache == null || !activeFlightPointCache.IsValid)
        {
            activeFlightPointCache = CreateFlightPointCache(activeTileData);
        }

        activeFlightArea = new BatFlightArea(activeFlightPointCache, ResolveGameplayCamera());
        if (!activeFlightArea.IsValid)
        {
            return;
        }

        activeParent = GetOrCreateParent();
        // The parent is created before this check, so it exists even when no prefab is assigned.
        if (batPrefab == null)
        {
            Debug.LogWarning("BatVisualManager needs a bat prefab reference.", this);
            return;
        }

        int guildBatCount = GetSharedValueInt(SharedValueType.GuildBatCount);
        int roomBatCount = GetSharedValueInt(SharedValueType.RoomBatCount);

        SpawnBats(BatType.GuildXP, guildBatCount);
        SpawnBats(BatType.RoomXP, roomBatCount);
    }

    private void SpawnBats(BatType type, int count)
    {
        // Negative counts spawn nothing, and anything above twelve spawns twelve.
        count = Mathf.Clamp(count, 0, MaxBatsPerType);
        float speedMultiplier = GetSpeedMultiplier(count);

        for (int i = 0; i < count; i++)
        {
            BatVisual bat = CreateBat(type, i, speedMultiplier);
            if (bat != null)
            {
                activeBats.Add(bat);
            }
        }
    }

    private BatVisual CreateBat(BatType type, int index, float speedMultiplier)
    {
        BatVisual bat = GetOrCreateBat();
        if (bat == null)
        {
            return null;
        }

        GameObject instance = bat.gameObject;
        instance.name = $"{type} Bat {index + 1}";
        // Pooled instances are reparented with their local transform kept and rescaled every time,
        // so a reused bat sits and sizes the same as a new one.
        instance.transform.SetParent(activeParent, false);
        instance.transform.localScale = Vector3.one;
        instance.SetActive(true);
        bat.Init(type, activeFlightArea, speedMultiplier);
        return bat;
    }

    private BatVisual GetOrCreateBat()
    {
        // Pops from the end of the pool. A popped entry whose object was destroyed is dropped, and
        // a new instance is created instead of trying further pooled entries.
        int lastIndex = inactiveBats.Count - 1;
        if (lastIndex >= 0)
        {
            BatVisual pooledBat = inactiveBats[lastIndex];
            inactiveBats.RemoveAt(lastIndex);
            if (pooledBat != null)
            {
                return pooledBat;
            }
        }

        GameObject instance = Instantiate(batPrefab, activeParent);
        BatVisual bat = instance.GetComponent<BatVisual>();
        if (bat != null)
        {
            return bat;
        }

        Debug.LogError($"{instance.name} prefab needs a BatVisual component.", instance);
        // A prefab without BatVisual yields null, which SpawnBats skips, so that slot is left
        // empty.
        Destroy(instance);
        return null;
    }

    private static float GetSpeedMultiplier(int count)
    {
        // Speed grows with the count: 1 bat gives 0.7, 12 bats give 1.8, and 6 give 0.7 + 1.1 ×
        // 5/11 = 1.2. InverseLerp clamps, so counts outside 1 to 12 stay at those ends.
        return count <= 0 ? 1f : Mathf.Lerp(0.7f, 1.8f, Mathf.InverseLerp(1f, MaxBatsPerType, count));
    }

    private Transform GetOrCreateParent()
    {
        // Looks up an existing child by name, so the parent is made once and reused across rooms.
        Transform existing = transform.Find(ParentName);
        if (existing != null)
        {
            return existing;
        }

        GameObject parent = new GameObject(ParentName);
        parent.transform.SetParent(transform, false);
        return parent.transform;
    }

    private void ClearBats()
    {
        for (int i = activeBats.Count - 1; i >= 0; i--)
        {
            BatVisual bat = activeBats[i];
            if (bat != null)
            {
                bat.gameObject.SetActive(false);
                inactiveBats.Add(bat);
            }
        }

        activeBats.Clear();
    }

    private static int GetSharedValueInt(SharedValueType type)
    {
        float value = SkillExtension.GetSharedValue(type)?.value ?? 0f;
        // A missing shared value counts as 0. Other values round to the nearest integer, and
        // negatives are raised to 0, so 2.6 gives 3.
        return Mathf.Max(0, Mathf.RoundToInt(value));
    }

    private static Camera ResolveGameplayCamera()
    {
        // Prefers the camera controller's camera and falls back to Camera.main when either the
        // controller or its camera is missing.
        return StateManager.cameraController != null && StateManager.cameraController.cam != null
            ? StateManager.cameraController.cam
            : Camera.main;
    }

    private static BatFlightPointCache CreateFlightPointCache(TileData tileData)
    {
        Tilemap tilemap = tileData != null
            ? tileData.GetComponent<Tilemap>()
            : null;

        // Null tile data, or tile data without a Tilemap, gives a null cache, and RefreshBats then
        // tries to build it again on the next refresh.
        return tilemap != null ? new BatFlightPointCache(tilemap) : null;
    }
}
