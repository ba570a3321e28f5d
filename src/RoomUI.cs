/*
 * Shows one dungeon room as a selectable button whose tile preview lives in world space rather
 * than on the canvas. Awake detaches the child Grid from the canvas, and LateUpdate projects the
 * button's screen position back into the world each frame, rescaling the grid so it keeps a steady
 * on-screen size. Init looks up the room's data by type, builds its tile map, greys it out when
 * locked and spawns the enemies the player has already met inside the grid. Clicking lights the
 * room, pushes its background colour and reports the room's index to the owning popup.
 */
using DG.Tweening;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Rendering.Universal;
using UnityEngine.Tilemaps;
using UnityEngine.UI;
using Utils.Progression;

public class RoomUI : DefaultButton
{
    private const string UnknownText = "???";
    private const float PreviewWorldZ = 0f;
    /// <summary>
    /// One local unit of the preview grid is sized to span this many canvas pixels on screen.
    /// </summary>
    private const float ReferencePixelsPerWorldUnit = 100f;
    private static readonly Color LockedColor = new Color32(75, 75, 75, 255);

    private RoomSelectionPopup popup;
    private int index;
    /// <summary>
    /// Starts at -1 so the first ApplyWorldPreviewScale call can never match it and always writes
    /// the scale.
    /// </summary>
    private float appliedPreviewScale = -1f;
    private Canvas rootCanvas;
    private RectTransform roomRectTransform;
    private Transform previewGridTransform;
    /// <summary>
    /// The grid's local offset from the button in canvas units, taken before detaching; it is
    /// multiplied by the canvas scale factor to get screen pixels.
    /// </summary>
    private Vector3 previewScreenOffset;

    [Header("Room")]
    public DungeonRoomType type;
    public GameObject enemyWarning;
    public Light2D roomLight;
    public Grid grid;
    public TextMeshProUGUI mapName;
    [HideInInspector] public DungeonRoom room;

    TileData tile;

    /// <summary>
    /// Set by InitMobs; zero makes ControlLight show enemyWarning when the room is lit.
    /// </summary>
    private int spawnedEnemies;
    public bool IsUnlocked { get; private set; }

    private void Awake()
    {
        rootCanvas = GetComponentInParent<Canvas>();
        roomRectTransform = GetComponent<RectTransform>();
        ConfigureWorldPreviewGrid();
    }

    private void LateUpdate()
    {
        UpdateWorldPreviewGridPosition();
    }

    private void OnDestroy()
    {
        // The grid stops being a child once ConfigureWorldPreviewGrid runs, so it would outlive
        // this button unless destroyed here.
        if (previewGridTransform != null)
        {
            Destroy(previewGridTransform.gameObject);
        }
    }

    public void Init(RoomSelectionPopup popup, DungeonRoomType type, int index)
    {
        this.popup = popup;
        this.type = type;
        this.index = index;

        room = StateManager.DungeonData.Rooms.FirstOrDefault(r => r.type == type);
        // With no matching room data, Init stops here and leaves the name, tile map, light and
        // mobs unset.
        if (room == null) return;

        IsUnlocked = type.HasRoom();

        mapName.text = IsUnlocked
            ? room.name.GetLocalizedString()
            : UnknownText;

        // The returned TileData supplies the boundaries handed to mobs and the Tilemap that is
        // tinted when the room is locked.
        tile = GridManager.Instance.CreateDungeonTileMap(grid.GetComponent<Grid>(), room.roomTileData.dungeonTiles, 4, false);
        roomLight.color = StateManager.DungeonData.Rooms.FirstOrDefault(x => x.type == this.type).lightColor;

        ApplyLockedVisuals();
        InitMobs();
        UpdateWorldPreviewGridPosition();
    }

    public void InitMobs()
    {
        // Locked rooms spawn nothing and leave spawnedEnemies unchanged.
        if (!IsUnlocked) return;

        spawnedEnemies = 0;

        for (int i = 0; i < room.enemies.Count; i++)
        {
            // Only enemy types already in PlayerData are spawned. For example, a room listing 3
            // enemies where the player has met 2 of those types spawns 2 mobs.
            if (StateManager.PlayerData.Enemies.Any(x => x.type == room.enemies[i].type))
            {
                // Parented to the grid so mobs follow the world-space preview as it moves and
                // scales.
                GameObject mob = Instantiate(StateManager.EnemyData.Enemies.FirstOrDefault(x => x.type == room.enemies[i].type).prefab, grid.transform);
                mob.GetComponent<Mob>().boundary = tile.tileBoundaries;

                spawnedEnemies++;
            }
        }
    }

    public override void OnClick()
    {
        base.OnClick();
        ControlLight(true);
        SetBackground();
        // The index is the one stored by Init.
        popup.ChangeLevelIndexClick(index);
    }

    public void SetBackground()
    {
        GameEvents.VisualEvents.SetBackgroundColor?.Invoke(room.backgroundColor, 1);
        GameEvents.VisualEvents.SetFadedBackgroundColor?.Invoke(room.backgroundColor, 1);
    }

    public void ControlLight(bool val)
    {
        roomLight.enabled = (IsUnlocked && val);

        if (val && IsUnlocked)
        {
            // The warning appears only for a lit, unlocked room with no spawned enemies; every
            // other case hides it.
            enemyWarning.SetActive(spawnedEnemies == 0);
           
        }
        else
            enemyWarning.SetActive(false);
    }

    public override void OnPointerEnter(PointerEventData eventData)
    {
        base.OnPointerEnter(eventData);
    }

    public override void OnPointerExit(PointerEventData eventData)
    {
        base.OnPointerExit(eventData);
    }

    private void ApplyLockedVisuals()
    {
        if (IsUnlocked) return;

        mapName.color = LockedColor;
        roomLight.enabled = false;

        // Null when no tile map was built, in which case only the name and light are greyed.
        Tilemap tilemap = tile != null ? tile.GetComponent<Tilemap>() : null;
        if (tilemap != null)
        {
            tilemap.color = LockedColor;
        }
    }

    private void ConfigureWorldPreviewGrid()
    {
        if (grid == null) return;

        previewGridTransform = grid.transform;
        previewScreenOffset = previewGridTransform.localPosition;
        previewScreenOffset.z = 0f;

        // Unparenting with worldPositionStays false keeps the local values until the first
        // position update places the grid.
        previewGridTransform.SetParent(null, false);
        previewGridTransform.localRotation = Quaternion.identity;
        // With no camera the scale falls back to the canvas scale factor until a camera is found.
        ApplyWorldPreviewScale(null);
    }

    private void UpdateWorldPreviewGridPosition()
    {
        if (previewGridTransform == null || roomRectTransform == null) return;

        // Prefers the camera controller's camera, then Camera.main; with neither, the grid stays
        // where it is.
        Camera camera = StateManager.cameraController != null ? StateManager.cameraController.cam : Camera.main;
        if (camera == null) return;

        float canvasScaleFactor = GetCanvasScaleFactor();
        // A null camera makes Unity read the rect's position directly as screen pixels.
        Vector2 roomScreenPosition = RectTransformUtility.WorldToScreenPoint(null, roomRectTransform.position);
        Vector3 targetScreenPosition = new Vector3(
            roomScreenPosition.x + previewScreenOffset.x * canvasScaleFactor,
            roomScreenPosition.y + previewScreenOffset.y * canvasScaleFactor,
            0f
        );

        // Distance from the camera to the z = 0 plane, so the projected point lands on that plane;
        // a camera at z = -10 gives a depth of 10.
        float depth = Mathf.Abs(camera.transform.position.z - PreviewWorldZ);
        Vector3 worldPosition = camera.ScreenToWorldPoint(new Vector3(
            targetScreenPosition.x,
            targetScreenPosition.y,
            depth
        ));
        worldPosition.z = PreviewWorldZ;

        previewGridTransform.position = worldPosition;
        ApplyWorldPreviewScale(camera);
    }

    private void ApplyWorldPreviewScale(Camera camera)
    {
        if (previewGridTransform == null) return;

        float scale = GetCanvasScaleFactor();

        // Perspective or missing cameras keep the plain canvas scale factor.
        if (camera != null && camera.orthographic && camera.orthographicSize > 0f && Screen.height > 0)
        {
            // Example: a 1080-pixel screen with orthographicSize 5.4 gives 100 pixels per unit, so
            // with canvas factor 1 the scale is 100 × 1 / 100 = 1; at 2160 pixels with factor 2 it
            // is 100 × 2 / 200 = 1.
            float screenPixelsPerWorldUnit = Screen.height / (camera.orthographicSize * 2f);
            scale = ReferencePixelsPerWorldUnit * GetCanvasScaleFactor() / screenPixelsPerWorldUnit;
        }

        // Skips rewriting localScale when nothing changed, since this runs every LateUpdate.
        if (Mathf.Approximately(appliedPreviewScale, scale)) return;

        appliedPreviewScale = scale;
        previewGridTransform.localScale = Vector3.one * scale;
    }

    private float GetCanvasScaleFactor()
    {
        // Without a parent canvas the factor is 1.
        return rootCanvas != null ? rootCanvas.scaleFactor : 1f;
    }
}
