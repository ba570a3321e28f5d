/*
 * Runs the finale room: it shows or hides the room, spawns a set number of random enemies inside
 * its TileData area, and reports when they are all defeated. Activate spawns enemies and registers
 * them in the shared EnemyExtension.currentEnemies list, IsCleared checks them, and Deactivate
 * unregisters, destroys and hides them. Hero positions are placed in a grid formation around
 * anchor transforms and clamped to the room bounds. EndingFinaleRuntime holds two static flags
 * that Begin and End always set together.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Serialization;

public sealed class EndingFinaleRoom : MonoBehaviour
{
    [Header("Room")]
    [SerializeField] private GameObject roomRoot;
    [SerializeField] private TileData tileData;

    [Header("Visuals")]
    [SerializeField] private bool overrideBackgroundColor;
    [SerializeField] private Color32 backgroundColor = Color.black;
    [SerializeField, Min(0f)] private float backgroundColorDuration;

    [Header("Heroes")]
    [SerializeField] private Transform heroStart;
    [SerializeField] private Transform heroCombatTarget;
    /// <summary>
    /// Values serialized under the name heroExitTarget load into this field.
    /// </summary>
    [FormerlySerializedAs("heroExitTarget")]
    [SerializeField] private Transform heroExitTarget1;
    [SerializeField] private Transform heroExitTarget2;
    [Header("Hero Spawn Formation")]
    [SerializeField, Min(1)] private int heroSpawnColumns = 3;
    [SerializeField, Min(0f)] private float heroSpawnSideSpacing = 0.55f;
    [SerializeField, Min(0f)] private float heroSpawnRowSpacing = 0.38f;
    [SerializeField, Min(0f)] private float heroSpawnRandomSideOffset = 0.08f;
    [SerializeField, Min(0f)] private float heroSpawnRandomRowOffset = 0.05f;

    [Header("Enemies")]
    [SerializeField] private Transform enemyRoot;
    [SerializeField] private List<GameObject> enemyPrefabs = new List<GameObject>();
    [SerializeField, Min(0)] private int enemyCount;

    /// <summary>
    /// Holds the Mob components checked by IsCleared, while spawnedEnemyObjects holds the
    /// instantiated roots that ClearSpawnedEnemies destroys; SpawnEnemies fills both for each kept
    /// enemy.
    /// </summary>
    private readonly List<Mob> activeEnemies = new List<Mob>();
    private readonly List<GameObject> spawnedEnemyObjects = new List<GameObject>();

    public Transform HeroCombatTarget => heroCombatTarget;
    public Transform HeroExitTarget1 => heroExitTarget1;
    public Transform HeroExitTarget2 => heroExitTarget2;
    /// <summary>
    /// Falls back to this component's transform when there is no TileData or it has no heroParent.
    /// </summary>
    public Transform HeroParent => GetTileData()?.heroParent != null ? GetTileData().heroParent : transform;
    /// <summary>
    /// Each spawned enemy also receives this value as its boundary; without TileData it is 100 by
    /// 100.
    /// </summary>
    public Vector2 HeroBoundary => GetTileData() != null ? GetTileData().tileBoundaries : new Vector2(100f, 100f);
    public bool OverrideBackgroundColor => overrideBackgroundColor;
    public Color32 BackgroundColor => backgroundColor;
    public float BackgroundColorDuration => backgroundColorDuration;

    public void SetVisible(bool visible)
    {
        // Without roomRoot, this hides the component's own GameObject.
        GameObject target = roomRoot != null ? roomRoot : gameObject;
        target.SetActive(visible);
    }

    public void Activate(DungeonRoomType hpScalingRoom)
    {
        SetVisible(true);

        // Creating the shared list here lets SpawnEnemies add to it without a null check.
        if (EnemyExtension.currentEnemies == null)
        {
            EnemyExtension.currentEnemies = new List<Mob>();
        }
        SpawnEnemies(hpScalingRoom);
    }

    public void Deactivate()
    {
        ClearSpawnedEnemies();
        SetVisible(false);
    }

    public bool IsCleared()
    {
        // Walking backwards lets RemoveAt drop destroyed entries without skipping any. An empty
        // list, including when nothing spawned, counts as cleared.
        for (int i = activeEnemies.Count - 1; i >= 0; i--)
        {
            Mob enemy = activeEnemies[i];
            if (enemy == null)
            {
                activeEnemies.RemoveAt(i);
                continue;
            }

            // An enemy blocks clearing only if it is active, not in the Die state and has HP above
            // zero.
            if (enemy.gameObject.activeInHierarchy && enemy.currentState != UnitState.Die && enemy.HP > 0f)
            {
                return false;
            }
        }

        return true;
    }

    private void SpawnEnemies(DungeonRoomType hpScalingRoom)
    {
        // Clearing first means a repeated Activate replaces the previous enemies instead of adding
        // more.
        ClearSpawnedEnemies();

        Transform spawnRoot = GetEnemyRoot();
        if (spawnRoot == null)
        {
            spawnRoot = transform;
        }

        if (enemyCount <= 0 || enemyPrefabs == null || enemyPrefabs.Count == 0)
        {
            return;
        }

        // Makes enemyCount attempts, and skipped picks are not retried, so fewer enemies can
        // spawn.
        for (int i = 0; i < enemyCount; i++)
        {
            GameObject prefab = GetRandomEnemyPrefab();
            if (prefab == null)
            {
                continue;
            }

            GameObject enemyObject = Instantiate(prefab, GetRandomEnemySpawnPosition(), Quaternion.identity, spawnRoot);
            if (!enemyObject.TryGetComponent(out Mob enemy))
            {
                Debug.LogWarning($"EndingFinaleRoom skipped spawned enemy because prefab {prefab.name} has no Mob component.", this);
                Destroy(enemyObject);
                continue;
            }

            // Only enemies that have a Mob component reach here. HP and boundary are set before
            // the object is activated.
            spawnedEnemyObjects.Add(enemyObject);
            enemy.SetPoolParent(spawnRoot);
            ApplyFinaleEnemyHP(enemy, hpScalingRoom);
            enemy.boundary = HeroBoundary;
            enemy.gameObject.SetActive(true);
            activeEnemies.Add(enemy);

            // The Contains check stops the same enemy from being registered twice.
            if (!EnemyExtension.currentEnemies.Contains(enemy))
            {
                EnemyExtension.currentEnemies.Add(enemy);
            }
        }
    }

    private static void ApplyFinaleEnemyHP(Mob enemy, DungeonRoomType hpScalingRoom)
    {
        // None keeps the prefab's own HP instead of a scaled value.
        if (enemy == null || hpScalingRoom == DungeonRoomType.None)
        {
            return;
        }

        enemy.OverrideRuntimeHP(EnemyExtension.GetEnemyHP(enemy.unitType, hpScalingRoom));
    }

    /// <summary>
    /// Picks uniformly among non-null entries. For [A, null, B], validCount is 2; if selected is 1,
    /// A decrements it to 0, null is skipped, and B is returned.
    /// </summary>
    private GameObject GetRandomEnemyPrefab()
    {
        int validCount = 0;
        for (int i = 0; i < enemyPrefabs.Count; i++)
        {
            if (enemyPrefabs[i] != null)
            {
                validCount++;
            }
        }

        if (validCount == 0)
        {
            return null;
        }

        int selected = Random.Range(0, validCount);
        for (int i = 0; i < enemyPrefabs.Count; i++)
        {
            GameObject prefab = enemyPrefabs[i];
            if (prefab == null)
            {
                continue;
            }

            if (selected == 0)
            {
                return prefab;
            }

            selected--;
        }

        return null;
    }

    private Vector3 GetRandomEnemySpawnPosition()
    {
        TileData room = GetTileData();
        if (room == null)
        {
            return transform.position;
        }

        // The spawn point comes back in the TileData's local space and is converted to world space
        // here.
        Vector2 localPoint = KExtensions.GetRandomSpawnPoint(room);
        return room.transform.TransformPoint(localPoint);
    }

    private void ClearSpawnedEnemies()
    {
        // Enemies leave the shared list before their objects are destroyed. The null-conditional
        // covers a list that Activate never created.
        for (int i = activeEnemies.Count - 1; i >= 0; i--)
        {
            Mob enemy = activeEnemies[i];
            if (enemy == null)
            {
                continue;
            }

            EnemyExtension.currentEnemies?.Remove(enemy);
        }

        for (int i = spawnedEnemyObjects.Count - 1; i >= 0; i--)
        {
            GameObject enemyObject = spawnedEnemyObjects[i];
            if (enemyObject != null)
            {
                Destroy(enemyObject);
            }
        }

        activeEnemies.Clear();
        spawnedEnemyObjects.Clear();
    }

    /// <summary>
    /// Every index gets the same anchor, heroStart or HeroParent when it is unset; heroIndex only
    /// changes the formation offset.
    /// </summary>
    public Transform GetHeroSpawnPoint(int heroIndex)
    {
        if (heroStart != null)
        {
            return heroStart;
        }

        return HeroParent;
    }

    public Vector3 GetHeroSpawnPosition(int heroIndex)
    {
        return GetHeroTargetPosition(GetHeroSpawnPoint(heroIndex), heroIndex);
    }

    public Vector3 GetHeroTargetPosition(Transform target, int heroIndex, bool clampToRoom = true)
    {
        // A null target falls back to the spawn anchor.
        Vector3 anchorPosition = target != null ? target.position : GetHeroSpawnPoint(heroIndex).position;
        Vector3 formationOffset = GetFormationOffset(heroIndex);

        TileData room = GetTileData();
        if (!clampToRoom || room == null)
        {
            return anchorPosition + formationOffset;
        }

        return ClampToRoom(anchorPosition + formationOffset, room);
    }

    /// <summary>
    /// For columns = 3 and index 4: column 1, row 1, x = (1 - 1) * 0.55 = 0, y = -0.38, each with
    /// small random jitter. Index 0 gives x = -0.55. The jitter is rolled again on every call.
    /// </summary>
    private Vector3 GetFormationOffset(int heroIndex)
    {
        int columns = Mathf.Max(1, heroSpawnColumns);
        int column = heroIndex % columns;
        int row = heroIndex / columns;

        float x = (column - (columns - 1) * 0.5f) * heroSpawnSideSpacing
                  + Random.Range(-heroSpawnRandomSideOffset, heroSpawnRandomSideOffset);
        float y = -row * heroSpawnRowSpacing
                  + Random.Range(-heroSpawnRandomRowOffset, heroSpawnRandomRowOffset);

        return new Vector3(x, y, 0f);
    }

    /// <summary>
    /// tileBoundaries works as half-extents around the TileData position, and z is left as it is.
    /// With center (0,0) and boundary (5,3), (7,-4) becomes (5,-3).
    /// </summary>
    private static Vector3 ClampToRoom(Vector3 position, TileData tileData)
    {
        Vector3 roomCenter = tileData.transform.position;
        Vector2 boundary = tileData.tileBoundaries;
        position.x = Mathf.Clamp(position.x, roomCenter.x - boundary.x, roomCenter.x + boundary.x);
        position.y = Mathf.Clamp(position.y, roomCenter.y - boundary.y, roomCenter.y + boundary.y);
        return position;
    }

    /// <summary>
    /// Returns null when neither enemyRoot nor TileData exists, and SpawnEnemies then uses this
    /// transform.
    /// </summary>
    private Transform GetEnemyRoot()
    {
        if (enemyRoot != null)
        {
            return enemyRoot;
        }

        TileData room = GetTileData();
        return room != null ? room.enemyParent : null;
    }

    /// <summary>
    /// Caches the first TileData under roomRoot or this object, including inactive children, and
    /// calls EnsureParents on every access. If none is found, the search runs again on the next
    /// call.
    /// </summary>
    private TileData GetTileData()
    {
        if (tileData != null)
        {
            tileData.EnsureParents();
            return tileData;
        }

        GameObject searchRoot = roomRoot != null ? roomRoot : gameObject;
        tileData = searchRoot.GetComponentInChildren<TileData>(true);
        if (tileData != null)
        {
            tileData.EnsureParents();
        }

        return tileData;
    }
}

/// <summary>
/// Begin and End only set the flags, with no counting, so one End clears them after any number of
/// Begin calls.
/// </summary>
public static class EndingFinaleRuntime
{
    public static bool IsActive { get; private set; }
    public static bool SuppressProgressionRewards { get; private set; }

    public static void Begin()
    {
        IsActive = true;
        SuppressProgressionRewards = true;
    }

    public static void End()
    {
        IsActive = false;
        SuppressProgressionRewards = false;
    }
}
