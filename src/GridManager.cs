/*
 * Builds and tears down the tile-based play areas of the scene and drives the lights and small
 * animations around them. A room load creates a floor tilemap sized by the room, an optional
 * carpet layer and four water layers around it. It hands the floor's TileData to spawn listeners
 * and caches the floor as the active tilemap, which shaking, tile lookups, restarts and background
 * object placement all read. Clearing a room records the gameplay parent's children, asks mobs to
 * clear and destroys the recorded objects once the first floor's enemy parent is empty. Separate
 * paths build small 4×4 expedition floors that are not cached, and show or hide menu and guild
 * grids that float with looping tweens and return to a cached rest position; event subscriptions
 * are made in Start and removed in OnDestroy.
 */
using System.Collections;
using System.Collections.Generic;
using DG.Tweening;
using TMPro;
using Unity.VisualScripting;
using UnityEngine;
using UnityEngine.Localization;
using UnityEngine.Rendering.Universal;
using UnityEngine.Tilemaps;
using UnityEngine.UI;
using Random = UnityEngine.Random;

public class GridManager : MonoBehaviour
{
    /// <summary>
    /// Set in Awake and cleared in OnDestroy only while it still points to this component, so
    /// destroying an older instance does not clear a newer one.
    /// </summary>
    public static GridManager Instance;

    /// <summary>
    /// Every tilemap made here uses this sorting layer; level tilemaps are clamped to the order
    /// range below, from -2 to 2.
    /// </summary>
    private const string GroundSortingLayer = "Ground";
    private const int MinimumGroundOrder = -2;
    private const int MaximumGroundOrder = 2;
    /// <summary>
    /// Orders within the ground layer: deeper and upper back water sit behind the floor at -2 and
    /// -1, the floor at 0, and front water, carpet and background objects in front at 1 and 2. The
    /// carpet shares order 1 with front upper water, and background objects share 2 with front
    /// deeper water.
    /// </summary>
    private const int WaterDeeperBackOrder = -2;
    private const int WaterUpperBackOrder = -1;
    private const int GameplayTileOrder = 0;
    private const int WaterUpperFrontOrder = 1;
    private const int CarpetTileOrder = 1;
    private const int WaterDeeperFrontOrder = 2;
    private const int BackgroundObjectOrder = 2;
    /// <summary>
    /// Counted separately for each screen region in CreateBackgroundObjectsTileMap, not once for
    /// the whole call.
    /// </summary>
    private const int MaxRejectedBackgroundPicks = 100;
    /// <summary>
    /// Side length in cells of both expedition floor variants; halved with integer division, 4
    /// gives cells -3 to 0 on each axis after the -1 shift.
    /// </summary>
    public const int ExpeditionGridSize = 4;
    /// <summary>
    /// Shader property id cached once and used to read and write the tint of both water materials.
    /// </summary>
    protected static readonly int MainColor = Shader.PropertyToID("_Color");
    [Header("Parents")]
    [SerializeField] private Transform gameplayGridParent;
    [SerializeField] private Transform expeditionGridParent;
    [SerializeField] private GameObject menuGridRoot;
    [SerializeField] private GameObject guildGridRoot;
    /// <summary>
    /// Local Y given to the guild floor's hero parent each time the guild grid is shown; X and Z
    /// are kept.
    /// </summary>
    [SerializeField] private float guildHeroParentY = -0.35f;
    public Material tileMat;
    public Material backgroundTileMat;
    [Space(5)] public TileBase water;
    public Material waterTileDeeperMat;
    public Material waterTileUpperMat;
    [Space(5)] public Light2D globalLight;
    public Light2D roomLight;
    public Light2D levelUpLight;
    public Light2D expeditionLight;
    /// <summary>
    /// Grid on this object, fetched in Awake; tilemaps built for this grid go under
    /// GameplayGridParent instead of under the grid itself.
    /// </summary>
    private Grid levelGrid;
    /// <summary>
    /// TileData last resolved for the guild grid; ClearGuildHeroes keeps using it after the grid is
    /// hidden.
    /// </summary>
    private TileData guildTileData;
    /// <summary>
    /// Float tween handles and one-time rest positions; the flags keep a position taken mid-float
    /// from replacing the first one recorded.
    /// </summary>
    private Tween menuGridTween;
    private Tween guildGridTween;
    private Vector3 menuGridDefaultLocalPosition;
    private Vector3 guildGridDefaultLocalPosition;
    private bool hasMenuGridDefaultLocalPosition;
    private bool hasGuildGridDefaultLocalPosition;
    /// <summary>
    /// Last state seen by ControlRoomLight, kept so ApplyDefaultLighting can reapply the room light
    /// rule after menu lighting turned the light off.
    /// </summary>
    private GameState currentGameState;
    /// <summary>
    /// Global light intensity read in Awake, or 0 when no global light is set; restored whenever a
    /// room or expedition is cleared.
    /// </summary>
    private float defaultLightIntensity;
    /// <summary>
    /// Falls back to this object's transform when no parent is assigned, so gameplay tilemaps and
    /// room clearing always have a parent to work with.
    /// </summary>
    public Transform GameplayGridParent => gameplayGridParent != null ? gameplayGridParent : transform;

    public Transform ExpeditionGridParent => expeditionGridParent != null ? expeditionGridParent : transform;
    

    /// <summary>
    /// Registers the singleton and reads the grid and default light intensity in Awake, so they are
    /// in place before this component's Start subscribes to events.
    /// </summary>
    private void Awake()
    {
        Instance = this;
        levelGrid = GetComponent<Grid>();
        defaultLightIntensity = globalLight != null ? globalLight.intensity : 0f;
    }

    private void Start()
    {
        // Each subscription made here is undone in OnDestroy; events raised before Start has run
        // are not handled by this component.
        GameEvents.LoadRoom += LoadRoomLayout;
        GameEvents.ClearRoom += ClearRoomLayout;
        GameEvents.GameStateChanged += ControlRoomLight;
        GameEvents.GameplayEvents.SessionRestart += Restart;
        GameEvents.ProgressionEvents.RoomLevelUp += OnDungeonLevelUp;
    }
    

    private void OnDestroy()
    {
        GameEvents.LoadRoom -= LoadRoomLayout;
        GameEvents.ClearRoom -= ClearRoomLayout;
        GameEvents.GameStateChanged -= ControlRoomLight;
        GameEvents.GameplayEvents.SessionRestart -= Restart;
        GameEvents.ProgressionEvents.RoomLevelUp -= OnDungeonLevelUp;
        // Stops both float tweens, which also puts the grid roots back at their cached rest
        // positions.
        StopMenuGridFloat();
        StopGuildGridFloat();

        if (Instance == this)
        {
            Instance = null;
        }
    }

    /// <summary>
    /// Caches the rest position on first use, before the float tween moves the root, then activates
    /// the root and starts floating; does nothing without a menu root.
    /// </summary>
    public void ShowMenuGrid()
    {
        if (menuGridRoot == null)
        {
            return;
        }

        CacheMenuGridDefaultPosition();
        menuGridRoot.SetActive(true);
        StartMenuGridFloat();
    }

    /// <summary>
    /// Caching first means a root hidden before ever being shown still records its current position
    /// as rest; stopping the float already snaps back, and the position is set again before
    /// deactivating.
    /// </summary>
    public void HideMenuGrid()
    {
        CacheMenuGridDefaultPosition();
        StopMenuGridFloat();

        if (menuGridRoot == null)
        {
            return;
        }

        menuGridRoot.transform.localPosition = menuGridDefaultLocalPosition;
        menuGridRoot.SetActive(false);
    }

    /// <summary>
    /// Turns off the global and room lights only; the level-up and expedition lights keep their
    /// state. ApplyDefaultLighting undoes this.
    /// </summary>
    public void ApplyMenuLighting()
    {
        if (globalLight != null)
        {
            globalLight.enabled = false;
        }

        if (roomLight != null)
        {
            roomLight.enabled = false;
        }
        
    }

    /// <summary>
    /// Re-enables the global light at its Awake intensity, not at a room's intensity, then derives
    /// the room light again from the last recorded game state.
    /// </summary>
    public void ApplyDefaultLighting()
    {
        if (globalLight != null)
        {
            globalLight.enabled = true;
            globalLight.intensity = defaultLightIntensity;
        }

        ControlRoomLight(currentGameState);
    }

    /// <summary>
    /// The state is recorded even without a room light. The light is on only in Play and
    /// EndingFinale, so entering any other state turns it off.
    /// </summary>
    private void ControlRoomLight(GameState state)
    {
        currentGameState = state;

        if (roomLight == null)
        {
            return;
        }

        roomLight.enabled = state == GameState.Play || state == GameState.EndingFinale;
    }

    /// <summary>
    /// Records the root's local position only once; later calls keep the first value.
    /// </summary>
    private void CacheMenuGridDefaultPosition()
    {
        if (hasMenuGridDefaultLocalPosition || menuGridRoot == null)
        {
            return;
        }

        menuGridDefaultLocalPosition = menuGridRoot.transform.localPosition;
        hasMenuGridDefaultLocalPosition = true;
    }

    /// <summary>
    /// StartGuildGridFloat reads these same two values, so changing them also changes how the guild
    /// grid floats.
    /// </summary>
    [Header("Menu Grid")]
    [SerializeField] private float menuGridFloatOffsetY = 0.12f;
    [SerializeField] private float menuGridFloatDuration = 2.5f;

    /// <summary>
    /// Kills any running float, resets to rest and starts an endless yoyo up to rest Y plus the
    /// offset and back. With 0.12 and 2.5 the root rises 0.12 units over 2.5 seconds and sinks back
    /// over another 2.5. SetLink ties the tween to the root's GameObject, and SetTarget lets
    /// DOTween.Kill on the transform find it.
    /// </summary>
    private void StartMenuGridFloat()
    {
        StopMenuGridFloat();

        if (menuGridRoot == null)
        {
            return;
        }

        Transform menuGridRootTransform = menuGridRoot.transform;
        menuGridRootTransform.localPosition = menuGridDefaultLocalPosition;
        menuGridTween = menuGridRootTransform
            .DOLocalMoveY(menuGridDefaultLocalPosition.y + menuGridFloatOffsetY, menuGridFloatDuration)
            .SetEase(Ease.InOutSine)
            .SetLoops(-1, LoopType.Yoyo)
            .SetLink(menuGridRoot)
            .SetTarget(menuGridRootTransform);
    }

    /// <summary>
    /// Kills every tween targeting the root's transform and then the stored handle, and restores
    /// the rest position only if one has been cached.
    /// </summary>
    private void StopMenuGridFloat()
    {
        if (menuGridRoot != null)
        {
            DOTween.Kill(menuGridRoot.transform);
        }

        if (menuGridTween != null)
        {
            menuGridTween.Kill();
            menuGridTween = null;
        }

        if (menuGridRoot != null && hasMenuGridDefaultLocalPosition)
        {
            menuGridRoot.transform.localPosition = menuGridDefaultLocalPosition;
        }
    }

    /// <summary>
    /// Activates and floats the guild grid, then finds or adds its TileData, initializes it, places
    /// the hero parent and destroys heroes left from an earlier showing. Returns null without a
    /// root, or without any tilemap under it, in which case the grid is still active and floating.
    /// </summary>
    public TileData ShowGuildGrid()
    {
        if (guildGridRoot == null)
        {
            return null;
        }

        CacheGuildGridDefaultPosition();
        guildGridRoot.SetActive(true);
        StartGuildGridFloat();

        guildTileData = ResolveGuildTileData();
        if (guildTileData == null)
        {
            return null;
        }

        guildTileData.Init();
        ApplyGuildHeroParentOffset();
        ClearGuildHeroes();
        return guildTileData;
    }

    /// <summary>
    /// Stops floating, destroys heroes under the last resolved TileData, then restores the rest
    /// position and deactivates. Heroes are cleared even when no guild root is assigned.
    /// </summary>
    public void HideGuildGrid()
    {
        CacheGuildGridDefaultPosition();
        StopGuildGridFloat();
        ClearGuildHeroes();

        if (guildGridRoot != null)
        {
            guildGridRoot.transform.localPosition = guildGridDefaultLocalPosition;
            guildGridRoot.SetActive(false);
        }
    }

    /// <summary>
    /// Same one-time caching as the menu grid, kept in its own fields.
    /// </summary>
    private void CacheGuildGridDefaultPosition()
    {
        if (hasGuildGridDefaultLocalPosition || guildGridRoot == null)
        {
            return;
        }

        guildGridDefaultLocalPosition = guildGridRoot.transform.localPosition;
        hasGuildGridDefaultLocalPosition = true;
    }

    /// <summary>
    /// Same tween as the menu float, but on the guild root and with the menu grid's offset and
    /// duration.
    /// </summary>
    private void StartGuildGridFloat()
    {
        StopGuildGridFloat();

        if (guildGridRoot == null)
        {
            return;
        }

        Transform guildGridRootTransform = guildGridRoot.transform;
        guildGridRootTransform.localPosition = guildGridDefaultLocalPosition;
        guildGridTween = guildGridRootTransform
            .DOLocalMoveY(guildGridDefaultLocalPosition.y + menuGridFloatOffsetY, menuGridFloatDuration)
            .SetEase(Ease.InOutSine)
            .SetLoops(-1, LoopType.Yoyo)
            .SetLink(guildGridRoot)
            .SetTarget(guildGridRootTransform);
    }

    /// <summary>
    /// Mirrors StopMenuGridFloat for the guild root and its handle.
    /// </summary>
    private void StopGuildGridFloat()
    {
        if (guildGridRoot != null)
        {
            DOTween.Kill(guildGridRoot.transform);
        }

        if (guildGridTween != null)
        {
            guildGridTween.Kill();
            guildGridTween = null;
        }

        if (guildGridRoot != null && hasGuildGridDefaultLocalPosition)
        {
            guildGridRoot.transform.localPosition = guildGridDefaultLocalPosition;
        }
    }

    /// <summary>
    /// Looks first for any TileData under the guild root, inactive objects included; failing that,
    /// the first Tilemap under it, inactive included, is given one. Returns null when neither
    /// exists.
    /// </summary>
    private TileData ResolveGuildTileData()
    {
        if (guildGridRoot == null)
        {
            return null;
        }

        TileData tileData = guildGridRoot.GetComponentInChildren<TileData>(true);
        if (tileData != null)
        {
            return tileData;
        }

        Tilemap tilemap = guildGridRoot.GetComponentInChildren<Tilemap>(true);
        if (tilemap == null)
        {
            return null;
        }

        // A TileData already on the tilemap is reused, otherwise one is added. Unity's null
        // comparison is used because GetComponent may return a fake-null object in the editor.
        TileData existingTileData = tilemap.GetComponent<TileData>();
        return existingTileData != null ? existingTileData : tilemap.gameObject.AddComponent<TileData>();
    }

    /// <summary>
    /// EnsureParents is called before heroParent is read. guildTileData must be non-null here,
    /// which ShowGuildGrid checks before calling.
    /// </summary>
    private void ApplyGuildHeroParentOffset()
    {
        guildTileData.EnsureParents();
        Transform heroParent = guildTileData.heroParent;
        Vector3 localPosition = heroParent.localPosition;
        localPosition.y = guildHeroParentY;
        heroParent.localPosition = localPosition;
    }

    private void ClearGuildHeroes()
    {
        if (guildTileData == null)
        {
            return;
        }

        guildTileData.EnsureParents();
        Transform heroParent = guildTileData.heroParent;
        // Walks children from last to first; Destroy takes effect at the end of the frame, and
        // backward indices stay valid either way.
        for (int index = heroParent.childCount - 1; index >= 0; index--)
        {
            Destroy(heroParent.GetChild(index).gameObject);
        }
    }
    

    /// <summary>
    /// Plays only for the room type the player is currently in. The level-up light fades from 0 to
    /// 1 over 0.4 seconds, then back to 0 over 0.6 seconds and is disabled, while the active floor
    /// shakes for 0.2 seconds by up to 0.02 units.
    /// </summary>
    private void OnDungeonLevelUp(DungeonRoomType type)
    {
        if (type != StateManager.PlayerData.RoomType) return;
        levelUpLight.intensity = 0;
        levelUpLight.enabled = true;
        ShakeTiles(0.2f, 0.02f);
        DOTween.To(() => levelUpLight.intensity, x => levelUpLight.intensity = x, 1f, 0.4f)
            .OnComplete(() =>
            {
                DOTween.To(() => levelUpLight.intensity, x => levelUpLight.intensity = x, 0f, 0.6f)
                    .OnComplete(() => { levelUpLight.enabled = false; });
            });
    }
    
    /// <summary>
    /// Active floor, set only by CreateDungeonTileMapInternal when caching is requested; shaking,
    /// HasGameplayTile, Restart and GetRandomOuterTileCam read it. After the room is destroyed,
    /// Unity's null check makes it compare equal to null.
    /// </summary>
    private Tilemap tilemap;
    /// <summary>
    /// Shake state: the running coroutine, the transform it moves and the position that transform
    /// returns to.
    /// </summary>
    private Coroutine tileShakeCoroutine;
    private Coroutine restartCoroutine;
    private Transform shakingTilemapTransform;
    private Vector3 tilemapRestLocalPosition;

    /// <summary>
    /// Does nothing without an active floor. The rest position is read again only when the floor
    /// changes. A running shake is stopped and the floor snapped back first, so overlapping calls
    /// restart from the same rest position instead of recording a displaced one.
    /// </summary>
    public void ShakeTiles(float duration, float intensity)
    {
        if (tilemap == null) return;
        Transform tilemapTransform = tilemap.transform;

        if (shakingTilemapTransform != tilemapTransform)
        {
            shakingTilemapTransform = tilemapTransform;
            tilemapRestLocalPosition = tilemapTransform.localPosition;
        }

        if (tileShakeCoroutine != null)
        {
            StopCoroutine(tileShakeCoroutine);
            tilemapTransform.localPosition = tilemapRestLocalPosition;
        }

        tileShakeCoroutine = StartCoroutine(ShakeTilemap(tilemapTransform, tilemapRestLocalPosition, duration, intensity));
    }

    /// <summary>
    /// Converts the world position to a cell of the active floor and reports whether a floor tile
    /// is there; carpet and water live on other tilemaps and are not checked.
    /// </summary>
    public bool HasGameplayTile(Vector3 worldPos)
    {
        if (tilemap == null)
        {
            return false;
        }

        Vector3Int cellPos = tilemap.WorldToCell(worldPos);
        return tilemap.HasTile(cellPos);
    }

    /// <summary>
    /// Each frame places the transform at rest plus a random offset in [-intensity, intensity] on X
    /// and Y, until elapsed time reaches the duration or the transform is destroyed. The handle is
    /// cleared only if this transform is still the one being shaken, so a finishing shake of an
    /// older floor leaves a newer handle alone.
    /// </summary>
    private IEnumerator ShakeTilemap(Transform tilemapTransform, Vector3 restLocalPosition, float duration, float intensity)
    {
        float elapsed = 0f;
        while (tilemapTransform != null && elapsed < duration)
        {
            elapsed += Time.deltaTime;
            float dx = Random.Range(-intensity, intensity);
            float dy = Random.Range(-intensity, intensity);
            tilemapTransform.localPosition = restLocalPosition + new Vector3(dx, dy, 0f);
            yield return null;
        }

        if (tilemapTransform != null)
        {
            tilemapTransform.localPosition = restLocalPosition;
        }

        if (shakingTilemapTransform == tilemapTransform)
        {
            tileShakeCoroutine = null;
        }
    }

    /// <summary>
    /// A pending restart is replaced, so several restart events in one frame lead to a single
    /// spawn.
    /// </summary>
    public void Restart()
    {
        if (restartCoroutine != null)
        {
            StopCoroutine(restartCoroutine);
        }

        restartCoroutine = StartCoroutine(RestartAfterCleanup());
    }

    /// <summary>
    /// After one frame, objects destroyed during the restart frame are gone; then InitialSpawn gets
    /// the TileData on the active floor, or nothing is raised when there is no active floor.
    /// </summary>
    private IEnumerator RestartAfterCleanup()
    {
        yield return null;
        restartCoroutine = null;

        if (tilemap == null) yield break;
        GameEvents.GameplayEvents.InitialSpawn?.Invoke(tilemap.GetComponent<TileData>());
    }

    /// <summary>
    /// Applies the room's light color and global intensity, builds floor and carpet sized by
    /// room.size, caches the floor as active and passes its TileData to InitialSpawn listeners,
    /// then surrounds it with water in the room's water color. Requires roomLight, levelUpLight,
    /// globalLight and room.roomTileData to be set.
    /// </summary>
    public void LoadRoomLayout(DungeonRoom room)
    {
        roomLight.color = room.lightColor;
        roomLight.enabled = true;
        levelUpLight.color = room.lightColor;
        globalLight.intensity = room.globalLightIntensity;

        GameEvents.GameplayEvents.InitialSpawn?.Invoke(CreateDungeonTileMap(levelGrid, room.roomTileData, room.size, true));
        CreateBackgroundTileMap(levelGrid, water, room.size,room.roomTileData.waterColor);
    }

    /// <summary>
    /// Does nothing when the gameplay parent is empty. Otherwise restores the default global
    /// intensity, turns off the room light, asks listeners to clear mobs and deletes the room once
    /// they are gone.
    /// </summary>
    public void ClearRoomLayout()
    {
        Transform gameplayParent = GameplayGridParent;
        if (gameplayParent == null || gameplayParent.childCount == 0) return;

        globalLight.intensity = defaultLightIntensity;
        roomLight.enabled = false;

        GameEvents.GameplayEvents.ClearMobs?.Invoke();
        StartCoroutine(DeleteRoomAfterCleaning());
    }

    public IEnumerator DeleteRoomAfterCleaning()
    {
        // The current room's objects are recorded now, so a room loaded during the wait is kept.
        List<GameObject> roomObjects = new List<GameObject>();
        Transform startParent = GameplayGridParent;
        if (startParent != null)
        {
            for (int i = 0; i < startParent.childCount; i++)
            {
                roomObjects.Add(startParent.GetChild(i).gameObject);
            }
        }

        // After one frame the parent is looked up again; if it is gone, the recorded objects are
        // left in place.
        yield return null;

        Transform gameplayParent = GameplayGridParent;
        if (gameplayParent == null)
        {
            yield break;
        }

        // Polls each frame until the enemy parent of the TileData on the parent's first child is
        // empty; that first child must carry a TileData.
        yield return new WaitUntil(() => gameplayParent.GetChild(0).GetComponent<TileData>().enemyParent.childCount == 0);

        // Destroys the recorded objects from last to first, skipping any destroyed in the
        // meantime.
        for (int i = roomObjects.Count - 1; i >= 0; i--)
        {
            if (roomObjects[i] != null)
            {
                Destroy(roomObjects[i]);
            }
        }
    }

    /// <summary>
    /// Shortcut for plain level tilemaps: named Tilemap, floor material, chunk rendering and an
    /// order clamped to -2..2.
    /// </summary>
    public Tilemap InstanceTilemap(Grid grid, int layer)
    {
        return InstanceTilemap(grid, "Tilemap", layer, tileMat, TilemapRenderer.Mode.Chunk);
    }

    /// <summary>
    /// Creates a GameObject with Tilemap and TilemapRenderer under the resolved parent at local
    /// zero, adds the four named child parents, then sets material, top-right sort order, render
    /// mode and sorting. For example, layer 5 becomes order 2 and layer -3 becomes -2.
    /// </summary>
    private Tilemap InstanceTilemap(Grid grid, string tilemapName, int layer, Material material, TilemapRenderer.Mode mode)
    {
        GameObject tilemapObject = new GameObject(tilemapName, typeof(Tilemap), typeof(TilemapRenderer));
        tilemapObject.transform.SetParent(ResolveTilemapParent(grid), false);
        tilemapObject.transform.localPosition = Vector3.zero;

        EnsureTilemapChildParents(tilemapObject.transform);

        Tilemap tilemap = tilemapObject.GetComponent<Tilemap>();
        TilemapRenderer tilemapRenderer = tilemapObject.GetComponent<TilemapRenderer>();
        tilemapRenderer.material = material;
        tilemapRenderer.sortOrder = TilemapRenderer.SortOrder.TopRight;
        tilemapRenderer.mode = mode;
        // Level tilemaps share the ground sorting layer and stay within its reserved order range.
        tilemapRenderer.sortingLayerName = GroundSortingLayer;
        tilemapRenderer.sortingOrder = Mathf.Clamp(layer, MinimumGroundOrder, MaximumGroundOrder);

        return tilemap;
    }

    /// <summary>
    /// Tilemaps for the level grid go under GameplayGridParent, where ClearRoomLayout records and
    /// deletes them; other grids keep tilemaps under their own transform, and a null grid falls
    /// back to this object.
    /// </summary>
    private Transform ResolveTilemapParent(Grid grid)
    {
        if (grid == levelGrid)
        {
            return GameplayGridParent;
        }

        return grid != null ? grid.transform : transform;
    }

    /// <summary>
    /// Every generated tilemap gets Prop, Enemy, Hero and Item parents as direct children.
    /// </summary>
    private void EnsureTilemapChildParents(Transform tilemapTransform)
    {
        CreateTilemapChildParent(tilemapTransform, "Prop Parent");
        CreateTilemapChildParent(tilemapTransform, "Enemy Parent");
        CreateTilemapChildParent(tilemapTransform, "Hero Parent");
        CreateTilemapChildParent(tilemapTransform, "Item Parent");
    }

    /// <summary>
    /// Transform.Find with a plain name checks direct children only, so an existing child of this
    /// name is kept and no duplicate is made.
    /// </summary>
    private void CreateTilemapChildParent(Transform tilemapTransform, string parentName)
    {
        if (tilemapTransform.Find(parentName) != null)
        {
            return;
        }

        GameObject parent = new GameObject(parentName);
        parent.transform.SetParent(tilemapTransform, false);
    }

    /// <summary>
    /// Stops any shake, returns the shaken transform to rest and forgets both, so the next floor's
    /// rest position is read fresh.
    /// </summary>
    private void ResetTileShake()
    {
        if (tileShakeCoroutine != null)
        {
            StopCoroutine(tileShakeCoroutine);
            tileShakeCoroutine = null;
        }

        if (shakingTilemapTransform != null)
        {
            shakingTilemapTransform.localPosition = tilemapRestLocalPosition;
        }

        shakingTilemapTransform = null;
        tilemapRestLocalPosition = Vector3.zero;
    }

    /// <summary>
    /// Wraps the tiles in a new RoomTileData holding only dungeonTiles, so every other field, the
    /// carpet included, keeps its default.
    /// </summary>
    public TileData CreateDungeonTileMap(Grid grid, List<TileBase> tiles, int size,bool isLevelTile = false)
    {
        RoomTileData roomTileData = new RoomTileData
        {
            dungeonTiles = tiles
        };

        return CreateDungeonTileMap(grid, roomTileData, size, isLevelTile);
    }

    /// <summary>
    /// Builds the floor and caches it as the active floor; expedition floors use the internal
    /// method without caching.
    /// </summary>
    public TileData CreateDungeonTileMap(Grid grid, RoomTileData roomTileData, int size, bool isLevelTile = false)
    {
        return CreateDungeonTileMapInternal(grid, roomTileData, size, isLevelTile, true);
    }

    /// <summary>
    /// Fills a square of floor cells, adds any carpet tilemap, compresses bounds, then attaches and
    /// initializes a TileData on the floor; only level tiles raise LevelTileCreated. With size 8, x
    /// and y run -4 to 3 and the -1 shift puts tiles in cells -5 to 2. An odd size such as 7 loses
    /// its remainder and gives a 6×6 floor.
    /// </summary>
    private TileData CreateDungeonTileMapInternal(Grid grid, RoomTileData roomTileData, int size, bool isLevelTile, bool cacheAsActiveTilemap)
    {
        int halfSize = size / 2;
        int negativeOffset = size / 2;

        Tilemap mainTilemap = InstanceTilemap(grid, GameplayTileOrder);
        // The old shake is reset before the field changes, so a shake on the previous floor stops
        // and that floor returns to rest.
        if (cacheAsActiveTilemap)
        {
            ResetTileShake();
            tilemap = mainTilemap;
            shakingTilemapTransform = mainTilemap.transform;
            tilemapRestLocalPosition = mainTilemap.transform.localPosition;
        }
        List<TileBase> dungeonTiles = roomTileData != null ? roomTileData.dungeonTiles : null;

        for (int x = -halfSize; x < halfSize; x++)
        {
            for (int y = -negativeOffset; y < negativeOffset; y++)
            {
                mainTilemap.SetTile(new Vector3Int(x - 1, y - 1, 0), GetDungeonTile(dungeonTiles, x, y));
            }
        }

        CreateCarpet(grid, roomTileData, size);
        mainTilemap.CompressBounds();
        TileData tileData = mainTilemap.gameObject.AddComponent<TileData>();
        tileData.Init();

        if (isLevelTile) GameEvents.VisualEvents.LevelTileCreated?.Invoke(mainTilemap);

        return tileData;
    }

    /// <summary>
    /// Builds a separate carpet tilemap at order 1, above the floor, its size limited to the
    /// floor's. carpetSize 5 gives minCell -2 and maxCell 2, or cells -3..1 after the shift;
    /// carpetSize 4 gives -2..1, or cells -3..0. A carpetSize of 12 on an 8 floor is cut to 8.
    /// </summary>
    private void CreateCarpet(Grid grid, RoomTileData roomTileData, int dungeonSize)
    {
        if (!CanCreateCarpet(roomTileData))
        {
            return;
        }

        Tilemap carpetTilemap = InstanceTilemap(grid, "Carpet Tilemap", CarpetTileOrder, tileMat, TilemapRenderer.Mode.Chunk);
        int carpetSize = Mathf.Min(roomTileData.carpetSize, dungeonSize);
        int minCell = -(carpetSize / 2);
        int maxCell = minCell + carpetSize - 1;

        for (int x = minCell; x <= maxCell; x++)
        {
            for (int y = minCell; y <= maxCell; y++)
            {
                TileBase carpetTile = GetCarpetTile(roomTileData.carpet, x, y, minCell, maxCell);
                if (carpetTile == null)
                {
                    // A cell whose piece and inner fill are both missing stays empty.
                    continue;
                }

                carpetTilemap.SetTile(new Vector3Int(x - 1, y - 1, 0), carpetTile);
            }
        }

        carpetTilemap.CompressBounds();
    }

    /// <summary>
    /// Needs a carpet, a positive size and at least one piece; otherwise no carpet tilemap is
    /// created at all.
    /// </summary>
    private bool CanCreateCarpet(RoomTileData roomTileData)
    {
        return roomTileData?.carpet != null
               && roomTileData.carpetSize > 0
               && HasAnyCarpetTile(roomTileData.carpet);
    }

    private bool HasAnyCarpetTile(CarpetTileData carpet)
    {
        return carpet.cornerTop != null
               || carpet.cornerRight != null
               || carpet.cornerBottom != null
               || carpet.cornerLeft != null
               || carpet.edgeTopLeft != null
               || carpet.edgeTopRight != null
               || carpet.edgeBottomLeft != null
               || carpet.edgeBottomRight != null
               || HasTiles(carpet.innerFill);
    }

    /// <summary>
    /// Corners are tested before edges, so corner cells never take edge tiles. Top-left uses
    /// cornerLeft, top-right cornerTop, bottom-left cornerBottom and bottom-right cornerRight. The
    /// top edge uses edgeTopLeft, bottom edgeBottomRight, left edgeBottomLeft and right
    /// edgeTopRight. A missing piece falls back to a random inner fill tile, and a size-1 carpet's
    /// single cell takes cornerLeft.
    /// </summary>
    private TileBase GetCarpetTile(CarpetTileData carpet, int x, int y, int minCell, int maxCell)
    {
        bool isLeft = x == minCell;
        bool isRight = x == maxCell;
        bool isBottom = y == minCell;
        bool isTop = y == maxCell;

        if (isTop && isLeft)
        {
            return GetTileOrFallback(carpet.cornerLeft, carpet.innerFill);
        }

        if (isTop && isRight)
        {
            return GetTileOrFallback(carpet.cornerTop, carpet.innerFill);
        }

        if (isBottom && isLeft)
        {
            return GetTileOrFallback(carpet.cornerBottom, carpet.innerFill);
        }

        if (isBottom && isRight)
        {
            return GetTileOrFallback(carpet.cornerRight, carpet.innerFill);
        }

        if (isTop)
        {
            return GetTileOrFallback(carpet.edgeTopLeft, carpet.innerFill);
        }

        if (isBottom)
        {
            return GetTileOrFallback(carpet.edgeBottomRight, carpet.innerFill);
        }

        if (isLeft)
        {
            return GetTileOrFallback(carpet.edgeBottomLeft, carpet.innerFill);
        }

        if (isRight)
        {
            return GetTileOrFallback(carpet.edgeTopRight, carpet.innerFill);
        }

        return GetRandomTile(carpet.innerFill);
    }

    private TileBase GetTileOrFallback(TileBase tile, List<TileBase> fallbackTiles)
    {
        return tile != null ? tile : GetRandomTile(fallbackTiles);
    }

    /// <summary>
    /// Exactly two tiles give a checkerboard by the parity of x + y; &amp; 1 also works for
    /// negative sums, so -3 &amp; 1 is 1. Any other non-empty count picks at random per cell, and
    /// an empty or null list leaves cells empty.
    /// </summary>
    private TileBase GetDungeonTile(List<TileBase> tiles, int x, int y)
    {
        if (!HasTiles(tiles))
        {
            return null;
        }

        if (tiles.Count == 2)
        {
            int index = (x + y) & 1;
            return tiles[index];
        }

        return GetRandomTile(tiles);
    }

    /// <summary>
    /// The int overload of Random.Range excludes its maximum, so indexes 0 to Count - 1 can be
    /// picked.
    /// </summary>
    private TileBase GetRandomTile(List<TileBase> tiles)
    {
        if (!HasTiles(tiles))
        {
            return null;
        }

        return tiles[Random.Range(0, tiles.Count)];
    }

    private bool HasTiles(List<TileBase> tiles)
    {
        return tiles != null && tiles.Count > 0;
    }

    /// <summary>
    /// For each ScreenRegion value, places 2 to 4 tiles (the int range excludes 5) at random cells
    /// inside the camera view but away from the floor. They go on a tilemap at order 2 with the
    /// background material. Picks may hit the same cell and overwrite it, and tiles must hold at
    /// least one entry.
    /// </summary>
    public void CreateBackgroundObjectsTileMap(Grid grid, List<TileBase> tiles, int size)
    {
        int negativeOffset = size / 2;
        Tilemap cameraBackgroundTilemap = InstanceTilemap(grid, "Background Objects Tilemap", BackgroundObjectOrder, backgroundTileMat,
            TilemapRenderer.Mode.Chunk);

        ScreenRegion[] regions = (ScreenRegion[])System.Enum.GetValues(typeof(ScreenRegion));
        int tileAmount;

        for (int a = 0; a < regions.Length; a++)
        {
            tileAmount = Random.Range(2, 5);
            int rejectedPicks = 0;
            for (int i = 0; i < tileAmount; i++)
            {
                Vector3Int position = GetRandomOuterTileCam(negativeOffset, regions[a]);
                if (position != Vector3Int.zero)
                {
                    cameraBackgroundTilemap.SetTile(position, tiles[Random.Range(0, tiles.Count)]);
                }
                else if (++rejectedPicks < MaxRejectedBackgroundPicks)
                {
                    // A zero cell means the pick fell inside the floor's protected area, so the
                    // loop tries again for this region, up to MaxRejectedBackgroundPicks times, so
                    // a camera view entirely inside that area ends the region. Because
                    // Vector3Int.zero doubles as the rejection value, a real pick of cell (0,0) is
                    // also rejected.
                    i--;
                }
            }
        }
    }
    /// <summary>
    /// Surrounds the floor with water on four tilemaps: deeper layers are shifted down 0.05 units,
    /// back layers at -2 and -1 draw behind the floor and front layers at 1 and 2 in front. Both
    /// water materials are tinted with the room color while keeping their alpha; the materials
    /// themselves change, so every renderer using them takes the tint.
    /// </summary>
    public void CreateBackgroundTileMap(Grid grid, TileBase backgroundTile, int size, Color32 waterColor)
    {
        const int backgroundHalfSize = 50;
        const int backgroundSize = 50;
        int gameplayHalfSize = size / 2;

        Tilemap waterDeeperBackTilemap = InstanceTilemap(grid, "Water Deeper Back Tilemap", WaterDeeperBackOrder, waterTileDeeperMat,
            TilemapRenderer.Mode.Chunk);
        waterDeeperBackTilemap.transform.localPosition = new Vector3(0, -0.05f, 0);
        
        Tilemap waterDeeperFrontTilemap = InstanceTilemap(grid, "Water Deeper Front Tilemap", WaterDeeperFrontOrder, waterTileDeeperMat,
            TilemapRenderer.Mode.Chunk);
        waterDeeperFrontTilemap.transform.localPosition = new Vector3(0, -0.05f, 0);

        Tilemap waterUpperBackTilemap = InstanceTilemap(grid, "Water Upper Back Tilemap", WaterUpperBackOrder, waterTileUpperMat,
            TilemapRenderer.Mode.Chunk);

        Tilemap waterUpperFrontTilemap = InstanceTilemap(grid, "Water Upper Front Tilemap", WaterUpperFrontOrder, waterTileUpperMat,
            TilemapRenderer.Mode.Chunk);

        var color = waterTileDeeperMat.GetColor(MainColor);
        waterTileDeeperMat.SetColor(MainColor, new Color(waterColor.r / 255f, waterColor.g / 255f, waterColor.b / 255f, color.a));
        color = waterTileUpperMat.GetColor(MainColor);
        waterTileUpperMat.SetColor(MainColor, new Color(waterColor.r / 255f, waterColor.g / 255f, waterColor.b / 255f, color.a));
        
        // With size 8 and half size 4, the front left block covers x -51..-6 and y -51..48, and
        // the front bottom block x -5..48 and y -51..-6. The back top block covers x -5..48 and y
        // 3..48, and the back right block x 3..48 and y -5..2. Only the floor's cells -5..2 stay
        // free, and water below and left of the floor draws over it.
        int columnMinX = backgroundHalfSize - gameplayHalfSize;
        int columnMaxX = backgroundHalfSize + gameplayHalfSize;
        int topHeight = backgroundSize - gameplayHalfSize;
        int gameplayHeight = gameplayHalfSize * 2;

        FillTileBlock(waterUpperFrontTilemap, new Vector3Int(-backgroundHalfSize - 1, -backgroundSize - 1, 0),
            columnMinX, backgroundSize * 2, backgroundTile);
        
        FillTileBlock(waterDeeperFrontTilemap, new Vector3Int(-backgroundHalfSize - 1, -backgroundSize - 1, 0),
            columnMinX, backgroundSize * 2, backgroundTile);
        
        FillTileBlock(waterUpperFrontTilemap, new Vector3Int(-gameplayHalfSize - 1, -backgroundSize - 1, 0),
            columnMaxX, backgroundSize - gameplayHalfSize, backgroundTile);

        FillTileBlock(waterDeeperFrontTilemap, new Vector3Int(-gameplayHalfSize - 1, -backgroundSize - 1, 0),
            columnMaxX, backgroundSize - gameplayHalfSize, backgroundTile);

        FillTileBlock(waterUpperBackTilemap, new Vector3Int(-gameplayHalfSize - 1, gameplayHalfSize - 1, 0),
            columnMaxX, topHeight, backgroundTile);
        
        FillTileBlock(waterDeeperBackTilemap, new Vector3Int(-gameplayHalfSize - 1, gameplayHalfSize - 1, 0),
            columnMaxX, topHeight, backgroundTile);

        FillTileBlock(waterUpperBackTilemap, new Vector3Int(gameplayHalfSize - 1, -gameplayHalfSize - 1, 0),
            backgroundHalfSize - gameplayHalfSize, gameplayHeight, backgroundTile);

        FillTileBlock(waterDeeperBackTilemap, new Vector3Int(gameplayHalfSize - 1, -gameplayHalfSize - 1, 0),
            backgroundHalfSize - gameplayHalfSize, gameplayHeight, backgroundTile);

        waterDeeperBackTilemap.CompressBounds();
        waterDeeperFrontTilemap.CompressBounds();
        waterUpperBackTilemap.CompressBounds();
        waterUpperFrontTilemap.CompressBounds();
    }

    /// <summary>
    /// Writes one rectangle in a single SetTilesBlock call, with an array of width × height × 1
    /// entries. A null target or tile is skipped, and so is a non-positive size, which happens once
    /// the floor's half size reaches 50.
    /// </summary>
    private static void FillTileBlock(Tilemap targetTilemap, Vector3Int minCell, int width, int height, TileBase tile)
    {
        if (targetTilemap == null || tile == null || width <= 0 || height <= 0)
        {
            return;
        }

        TileBase[] tiles = new TileBase[width * height];
        for (int index = 0; index < tiles.Length; index++)
        {
            tiles[index] = tile;
        }

        targetTilemap.SetTilesBlock(new BoundsInt(minCell, new Vector3Int(width, height, 1)), tiles);
    }

    private bool IsFrontWaterTile(int x, int y, int gameplayHalfSize)
    {
        return x < -gameplayHalfSize || y < -gameplayHalfSize;
    }

    /// <summary>
    /// Picks a random point in the given quadrant of the camera view, shrunk by 1.5 units
    /// vertically and 1 unit horizontally. It converts the point to a cell of the active floor and
    /// returns Vector3Int.zero when that cell is too close to the floor. Any other region gives the
    /// camera center.
    /// </summary>
    public Vector3Int GetRandomOuterTileCam(int innerBorder, ScreenRegion region)
    {

        Camera mainCamera = StateManager.cameraController.cam;

        float camHeight = mainCamera.orthographicSize - 1.5f;
        float camWidth = mainCamera.orthographicSize * Screen.width / Screen.height - 1;

        float x = 0;
        float y = 0;
        
        switch (region)
        {
            case ScreenRegion.LeftBot:
                x = Random.Range(-camWidth, 0);
                y = Random.Range(-camHeight, 0);
                break;
            case ScreenRegion.LeftTop:
                x = Random.Range(-camWidth, 0);
                y = Random.Range(0, camHeight);
                break;
            case ScreenRegion.RightBot:
                x = Random.Range(0, camWidth);
                y = Random.Range(-camHeight, 0);
                break;
            case ScreenRegion.RightTop:
                x = Random.Range(0, camWidth);
                y = Random.Range(0, camHeight);
                break;
        }

        Vector3 randomPosInCamera = mainCamera.transform.position + new Vector3(x, y, 0);
        randomPosInCamera.z = 0;

        Vector3Int cellPos = tilemap.WorldToCell(randomPosInCamera);

        // Cells with a negative coordinate get a wider margin. With innerBorder 4, cell (-6, 3) is
        // tested against 8 and rejected, while (6, 2) is tested against 5 and accepted because 6
        // exceeds 5.
        if (cellPos.x < 0 || cellPos.y < 0)
        {
            if (Mathf.Abs(cellPos.x) <= innerBorder + 4 && Mathf.Abs(cellPos.y) <= innerBorder + 4)
            {
                return Vector3Int.zero;
            }
        }
        else
        {
            if (Mathf.Abs(cellPos.x) <= innerBorder + 1 && Mathf.Abs(cellPos.y) <= innerBorder + 1)
            {
                return Vector3Int.zero;
            }
        }

        return cellPos;
    }

    /// <summary>
    /// Builds a 4×4 floor on the grid without caching it as active and without raising
    /// LevelTileCreated. The copied data has no carpet, so no carpet tilemap is made; the
    /// expedition band is painted onto the floor itself.
    /// </summary>
    public TileData CreateExpeditionTileMap(Grid grid, RoomTileData roomTileData)
    {
        RoomTileData expeditionRoomTileData = CreateExpeditionRoomTileData(roomTileData);
        TileData tileMap = CreateDungeonTileMapInternal(grid, expeditionRoomTileData, ExpeditionGridSize, false, false);
        ApplyExpeditionCarpet(tileMap != null ? tileMap.GetComponent<Tilemap>() : null, roomTileData);
        return tileMap;
    }

    /// <summary>
    /// Builds the same floor directly under the given parent, with individual render mode and an
    /// unclamped order; returns null for a null parent. Cells run -3..0 on both axes.
    /// </summary>
    public TileData CreateExpeditionTileMap(Transform parent, RoomTileData roomTileData)
    {
        if (parent == null)
        {
            return null;
        }

        const int halfSize = ExpeditionGridSize / 2;
        const int negativeOffset = ExpeditionGridSize / 2;

        Tilemap mainTilemap = InstanceExpeditionTilemap(parent, GameplayTileOrder, tileMat, TilemapRenderer.Mode.Individual);
        List<TileBase> dungeonTiles = CreateExpeditionRoomTileData(roomTileData)?.dungeonTiles;

        for (int x = -halfSize; x < halfSize; x++)
        {
            for (int y = -negativeOffset; y < negativeOffset; y++)
            {
                mainTilemap.SetTile(new Vector3Int(x - 1, y - 1, 0), GetDungeonTile(dungeonTiles, x, y));
            }
        }

        ApplyExpeditionCarpet(mainTilemap, roomTileData);
        mainTilemap.CompressBounds();
        TileData tileData = mainTilemap.gameObject.AddComponent<TileData>();
        tileData.Init();
        return tileData;
    }

    /// <summary>
    /// Copies only floor tiles, props and water color into a new RoomTileData; the lists are shared
    /// with the source, and the carpet is dropped.
    /// </summary>
    private static RoomTileData CreateExpeditionRoomTileData(RoomTileData roomTileData)
    {
        if (roomTileData == null)
        {
            return null;
        }

        return new RoomTileData
        {
            dungeonTiles = roomTileData.dungeonTiles,
            props = roomTileData.props,
            waterColor = roomTileData.waterColor
        };
    }

    /// <summary>
    /// Needs a carpet with inner fill. Paints a full-width band two rows high onto the given
    /// tilemap: x cells -3..0 and y cells -2..-1, the middle two rows of the 4×4 floor, each with a
    /// random inner fill tile.
    /// </summary>
    private void ApplyExpeditionCarpet(Tilemap targetTilemap, RoomTileData roomTileData)
    {
        if (targetTilemap == null || roomTileData?.carpet == null || !HasTiles(roomTileData.carpet.innerFill))
        {
            return;
        }

        const int halfSize = ExpeditionGridSize / 2;
        const int minYCell = -1;
        const int maxYCell = minYCell + halfSize - 1;

        for (int x = -halfSize; x < halfSize; x++)
        {
            for (int y = minYCell; y <= maxYCell; y++)
            {
                targetTilemap.SetTile(new Vector3Int(x - 1, y - 1, 0), GetRandomTile(roomTileData.carpet.innerFill));
            }
        }
    }

    /// <summary>
    /// Differs from InstanceTilemap in taking any parent and using the order as given, without
    /// clamping.
    /// </summary>
    private Tilemap InstanceExpeditionTilemap(Transform parent, int layer, Material material, TilemapRenderer.Mode mode)
    {
        GameObject tilemapObject = new GameObject("Tilemap", typeof(Tilemap), typeof(TilemapRenderer));
        tilemapObject.transform.SetParent(parent, false);
        tilemapObject.transform.localPosition = Vector3.zero;

        EnsureTilemapChildParents(tilemapObject.transform);

        Tilemap tilemap = tilemapObject.GetComponent<Tilemap>();
        TilemapRenderer tilemapRenderer = tilemapObject.GetComponent<TilemapRenderer>();
        tilemapRenderer.material = material;
        tilemapRenderer.sortOrder = TilemapRenderer.SortOrder.TopRight;
        tilemapRenderer.mode = mode;
        tilemapRenderer.sortingLayerName = GroundSortingLayer;
        tilemapRenderer.sortingOrder = layer;

        return tilemap;
    }

    /// <summary>
    /// Applies a room's colors and global intensity for an expedition; each light is optional and a
    /// null room changes nothing. Unlike LoadRoomLayout, it turns on the expedition light and
    /// builds nothing.
    /// </summary>
    public void ApplyExpeditionLighting(DungeonRoom room)
    {
        if (room == null)
        {
            return;
        }

        if (roomLight != null)
        {
            roomLight.color = room.lightColor;
            roomLight.enabled = true;
        }
        
        if (expeditionLight != null)
        {
            expeditionLight.color = room.lightColor;
            expeditionLight.enabled = true;
        }

        if (levelUpLight != null)
        {
            levelUpLight.color = room.lightColor;
        }

        if (globalLight != null)
        {
            globalLight.intensity = room.globalLightIntensity;
        }
    }

    /// <summary>
    /// Restores the default global intensity and turns off the room and expedition lights; colors
    /// and the level-up light are left as they are.
    /// </summary>
    public void ClearExpeditionLighting()
    {
        if (globalLight != null)
        {
            globalLight.intensity = defaultLightIntensity;
        }

        if (roomLight != null)
        {
            roomLight.enabled = false;
        }

        if (expeditionLight != null)
        {
            expeditionLight.enabled = false;
        }
    }
}
