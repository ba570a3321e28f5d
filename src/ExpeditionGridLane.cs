/*
 * Lays a strip of tilemap chunks, each built from the same dungeon room's tile data, along a
 * normalized lane direction. It also places a hero anchor at the origin and enemy anchors ahead of
 * it. Travel shifts every chunk and enemy or moving anchor backward along the lane rather than
 * moving the hero, and any chunk that falls behind the recycle line behind the view jumps to the
 * front, so the strip never runs out. ResolveLane must set the direction, chunkStep and
 * chunkDistance before any distance is computed, which Awake and Build both ensure. Chunks are
 * pooled and deactivated instead of destroyed, and a room-type change destroys the pool so old
 * tiles are not reused.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

/// <summary>
/// Builds a copy of the active dungeon room that can move diagonally out of view.
/// </summary>
public class ExpeditionGridLane : MonoBehaviour
{
    [Header("References")]
    [SerializeField] private Grid gridTemplate;
    /// <summary>
    /// Falls back to GridManager's ExpeditionGridParent, or to this transform, in
    /// ResolveReferences.
    /// </summary>
    [SerializeField] private Transform chunkParent;
    [SerializeField] private Transform heroAnchor;
    /// <summary>
    /// Parent of the anchors this class creates or finds by name; defaults to this transform.
    /// </summary>
    [SerializeField] private Transform actorParent;

    [Header("Layout")]
    [SerializeField] private Vector2 laneDirection = new Vector2(1f, 0.5f);
    [SerializeField] private DungeonRoomType roomType;
    /// <summary>
    /// Scales the camera's view diagonal when sizing the strip; values below 1 are treated as 1.
    /// </summary>
    [SerializeField] private float screenCoverageMultiplier = 1.35f;
    /// <summary>
    /// When false, the chunk count is the buffered minimum and ignores the camera.
    /// </summary>
    [SerializeField] private bool fitChunksToCamera = true;
    /// <summary>
    /// Added on top of minimumChunkCount, with negatives treated as 0.
    /// </summary>
    [SerializeField] private int extraBufferChunks = 4;
    [SerializeField] private int minimumChunkCount = 12;
    /// <summary>
    /// At least one enemy anchor is kept even if this is zero or negative.
    /// </summary>
    [SerializeField] private int enemyAnchorCount = 5;
    /// <summary>
    /// Distance in chunk widths from the origin to the first enemy anchor at build time.
    /// </summary>
    [SerializeField] private float firstEnemyDistanceInChunks = 2f;
    /// <summary>
    /// Default used whenever activeAttackDistanceInChunks holds no override.
    /// </summary>
    [SerializeField] private float attackDistanceInChunks = 0.35f;
    /// <summary>
    /// Actual spacing is never less than the enemy travel distance; see GetEnemySpacingDistance.
    /// </summary>
    [SerializeField] private float enemySpacingInChunks = 1.5f;

    [Header("Runtime")]
    [SerializeField] private bool clearOnDisable;
    /// <summary>
    /// Written by ResolveChunkCount and serialized only so the result shows in the inspector.
    /// </summary>
    [SerializeField] private int resolvedChunkCount;
    [SerializeField] private int resolvedCoverageChunkCount;

    /// <summary>
    /// Active chunks in build order; after recycling, list order no longer matches lane order.
    /// </summary>
    private readonly List<Transform> chunks = new List<Transform>();
    /// <summary>
    /// Every chunk created so far, active or not; inactive entries are reused by GetChunkFromPool.
    /// </summary>
    private readonly List<Transform> chunkPool = new List<Transform>();
    private readonly List<Transform> enemyAnchors = new List<Transform>();
    /// <summary>
    /// Anchors created through CreateMovingActorAnchor, shifted by MoveLane and destroyed by Clear.
    /// </summary>
    private readonly List<Transform> movingActorAnchors = new List<Transform>();

    private Vector3 normalizedLaneDirection;
    /// <summary>
    /// Offset between neighbouring chunks in local space; chunkDistance is its length along the
    /// lane, at least 0.1.
    /// </summary>
    private Vector3 chunkStep;
    private float chunkDistance;
    private Coroutine moveRoutine;
    /// <summary>
    /// Total distance of the current travel segment.
    /// </summary>
    private float activeMoveDistance;
    /// <summary>
    /// Part of the segment already applied, so per-frame deltas sum exactly to the total.
    /// </summary>
    private float appliedMoveDistance;
    /// <summary>
    /// Negative means no override, so the inspector value is used.
    /// </summary>
    private float activeAttackDistanceInChunks = -1f;
    /// <summary>
    /// Room type whose tiles the pooled chunks currently hold; None until the first successful
    /// build.
    /// </summary>
    private DungeonRoomType builtRoomType;

    public Vector3 LaneDirection => normalizedLaneDirection;
    public Transform HeroAnchor => heroAnchor;
    public IReadOnlyList<Transform> EnemyAnchors => enemyAnchors;
    public IReadOnlyList<Transform> Chunks => chunks;
    public bool IsBuilt => chunks.Count > 0;

    /// <summary>
    /// Resolves direction and step early so LaneDirection and projections are valid before any
    /// Build.
    /// </summary>
    private void Awake()
    {
        ResolveReferences();
        ResolveLane();
    }

    private void OnDisable()
    {
        // Stops any travel; chunks stay built unless clearOnDisable is set.
        StopMoving();
        if (clearOnDisable)
            Clear();
    }

    public void BuildFromCurrentRoom()
    {
        Build(ResolveRoom());
    }

    /// <summary>
    /// Rebuilds the whole strip for the given room and repositions all anchors.
    /// </summary>
    public void Build(DungeonRoom room)
    {
        ResolveReferences();
        ResolveLane();
        // Drops any per-encounter override so a fresh build uses the inspector attack distance.
        activeAttackDistanceInChunks = -1f;
        Clear();

        // Returns after clearing, so a missing room, grid or GridManager leaves the lane empty and
        // IsBuilt false.
        if (room?.roomTileData == null || gridTemplate == null || GridManager.Instance == null)
            return;
        // BuildChunk skips chunks that already have children, so pooled chunks would keep the
        // previous room's tiles; destroying the pool forces new ones.
        if (builtRoomType != DungeonRoomType.None && builtRoomType != room.type)
            ClearChunkPool();
        builtRoomType = room.type;
        GridManager.Instance.ApplyExpeditionLighting(room);

        int totalChunkCount = ResolveChunkCount();
        // Splits the count around the origin, e.g. 17 chunks give 8 behind and 9 ahead, indices -8
        // to 8.
        int behindChunkCount = totalChunkCount / 2;
        int aheadChunkCount = totalChunkCount - behindChunkCount;

        for (int index = -behindChunkCount; index < aheadChunkCount; index++)
        {
            Transform chunk = GetChunkFromPool(index);
            // Index times chunkStep, so chunk 0 sits at the origin under the hero.
            chunk.localPosition = chunkStep * index;
            BuildChunk(chunk, room);
            chunks.Add(chunk);
        }

        ResolveActorAnchors();
    }

    public void StartMoving(float spawnInterval)
    {
        StartMoving(spawnInterval, 0f);
    }

    /// <summary>
    /// Slides the lane over spawnInterval seconds by the part of the enemy travel distance still
    /// left, e.g. travel 6.6 with progress 0.25 moves 4.95.
    /// </summary>
    public void StartMoving(float spawnInterval, float completedTravelProgress)
    {
        if (!IsBuilt)
            BuildFromCurrentRoom();

        // Stops any running segment first so two coroutines never shift the lane at once.
        StopMoving();

        // Still unbuilt after the build attempt, or a non-positive interval, means no movement.
        if (!IsBuilt || spawnInterval <= 0f)
            return;

        float totalTravelDistance = GetEnemyTravelDistance();
        float remainingTravelProgress = 1f - Mathf.Clamp01(completedTravelProgress);
        float remainingDistance = totalTravelDistance * remainingTravelProgress;
        if (remainingDistance <= 0.001f)
            return;

        activeMoveDistance = remainingDistance;
        appliedMoveDistance = 0f;
        moveRoutine = StartCoroutine(MoveRoutine(spawnInterval));
    }

    public void StopMoving()
    {
        if (moveRoutine == null)
            return;

        StopCoroutine(moveRoutine);
        moveRoutine = null;
    }

    /// <summary>
    /// Moves the current travel segment to its configured end immediately.
    /// </summary>
    public void CompleteMovement()
    {
        // Acts only while a segment is running; otherwise nothing is left to finish.
        if (moveRoutine == null)
            return;

        float remainingDistance = Mathf.Max(0f, activeMoveDistance - appliedMoveDistance);
        if (remainingDistance > 0.0001f)
        {
            MoveLane(-normalizedLaneDirection * remainingDistance);
            appliedMoveDistance = activeMoveDistance;
        }

        StopMoving();
    }

    /// <summary>
    /// Deactivates chunks back into the pool and destroys moving anchors; the hero and enemy
    /// anchors themselves stay.
    /// </summary>
    public void Clear()
    {
        StopMoving();

        for (int i = chunks.Count - 1; i >= 0; i--)
        {
            if (chunks[i] != null)
                ReleaseChunk(chunks[i]);
        }

        chunks.Clear();
        ClearMovingActorAnchors();
        GridManager.Instance?.ClearExpeditionLighting();
    }

    public void ClearActors()
    {
        // Skipped when the hero anchor is the actor parent or this object, since clearing those
        // would destroy the enemy anchors too.
        if (heroAnchor != actorParent && heroAnchor != transform)
            ClearChildren(heroAnchor);

        for (int index = 0; index < enemyAnchors.Count; index++)
            ClearChildren(enemyAnchors[index]);

        ClearMovingActorAnchors();
    }

    /// <summary>
    /// Returns a spawned enemy anchor to the lane's entry position beyond its current trailing anchor.
    /// </summary>
    public void RecycleEnemyAnchor(Transform enemyAnchor)
    {
        if (enemyAnchor == null)
            return;

        // Places the anchor one enemy spacing beyond the farthest current anchor, or beyond the
        // first enemy distance if that is farther.
        enemyAnchor.localPosition = GetNextEnemyAnchorPosition();
    }

    /// <summary>
    /// Sets the chunk distance at which collisions can resolve for the currently preloaded enemies.
    /// </summary>
    /// <param name="distanceInChunks">Non-negative distance in chunk-widths from the hero.</param>
    public void SetAttackDistanceInChunks(float distanceInChunks)
    {
        activeAttackDistanceInChunks = Mathf.Max(0f, distanceInChunks);
    }

    /// <summary>
    /// Restores the inspector's configured attack distance for the next encounter.
    /// </summary>
    public void ResetAttackDistance()
    {
        activeAttackDistanceInChunks = -1f;
    }

    /// <summary>
    /// Sets enemy anchors to absolute positions for a progress value; chunks are not moved, unlike
    /// MoveLane.
    /// </summary>
    public void SetCycleProgress(float progress)
    {
        ResolveLane();
        // e.g. travel distance 6.6 at progress 0.5 puts each anchor 3.3 closer than its base
        // distance.
        float traveledDistance = GetEnemyTravelDistance() * Mathf.Clamp01(progress);

        for (int index = 0; index < enemyAnchors.Count; index++)
        {
            if (enemyAnchors[index] == null)
                continue;

            float baseDistance = (chunkDistance * firstEnemyDistanceInChunks) + (GetEnemySpacingDistance() * index);
            enemyAnchors[index].localPosition = normalizedLaneDirection * (baseDistance - traveledDistance);
        }
    }

    /// <summary>
    /// True once the object's lane projection is at or behind the same line that recycles chunks.
    /// </summary>
    public bool IsPastRecyclePoint(Transform laneObject)
    {
        if (laneObject == null) return false;
        return GetLaneProjection(laneObject.localPosition) <= GetRecycleProjection();
    }

    /// <summary>
    /// Tracked so each MoveLane shifts it with the lane and Clear destroys it.
    /// </summary>
    public Transform CreateMovingActorAnchor(Vector3 localPosition, string anchorName)
    {
        ResolveReferences();

        GameObject anchorObject = new GameObject(anchorName);
        anchorObject.transform.SetParent(actorParent, false);
        anchorObject.transform.localPosition = localPosition;
        movingActorAnchors.Add(anchorObject.transform);
        return anchorObject.transform;
    }

    public void RemoveMovingActorAnchor(Transform anchor)
    {
        if (anchor == null) return;

        movingActorAnchors.Remove(anchor);
        Destroy(anchor.gameObject);
    }

    /// <summary>
    /// Compares a cumulative target with the applied distance each frame, so uneven frame times add
    /// no drift and the last frame lands exactly on activeMoveDistance.
    /// </summary>
    private IEnumerator MoveRoutine(float duration)
    {
        float elapsed = 0f;

        while (elapsed < duration)
        {
            elapsed += Time.deltaTime;
            float normalizedTime = duration > 0f ? Mathf.Clamp01(elapsed / duration) : 1f;
            float targetDistance = activeMoveDistance * normalizedTime;
            float deltaDistance = targetDistance - appliedMoveDistance;

            if (deltaDistance > 0f)
            {
                MoveLane(-normalizedLaneDirection * deltaDistance);
                appliedMoveDistance = targetDistance;
            }

            yield return null;
        }

        // Clears the handle so StopMoving and CompleteMovement see that no segment is running.
        moveRoutine = null;
    }

    /// <summary>
    /// Callers pass movement opposite the lane direction, so chunks and enemies slide toward and
    /// past the hero anchor, which is not moved.
    /// </summary>
    private void MoveLane(Vector3 movement)
    {
        for (int index = 0; index < chunks.Count; index++)
        {
            if (chunks[index] != null)
                chunks[index].transform.localPosition += movement;
        }

        for (int index = 0; index < enemyAnchors.Count; index++)
        {
            if (enemyAnchors[index] != null)
                enemyAnchors[index].localPosition += movement;
        }

        for (int index = 0; index < movingActorAnchors.Count; index++)
        {
            if (movingActorAnchors[index] != null)
                movingActorAnchors[index].localPosition += movement;
        }

        RecycleChunks();
    }

    /// <summary>
    /// Finds the front-most chunk, then moves each chunk behind the recycle line along the lane to
    /// one chunkDistance past that front. The front advances each time, so several recycled chunks
    /// line up in order.
    /// </summary>
    private void RecycleChunks()
    {
        if (chunks.Count == 0) return;

        float recycleProjection = GetRecycleProjection();
        float frontProjection = float.MinValue;

        for (int i = 0; i < chunks.Count; i++)
        {
            if (chunks[i] == null) continue;
            frontProjection = Mathf.Max(frontProjection, GetLaneProjection(chunks[i].transform.localPosition));
        }

        for (int index = 0; index < chunks.Count; index++)
        {
            if (chunks[index] == null) continue;

            Vector3 chunkPosition = chunks[index].transform.localPosition;
            float chunkProjection = GetLaneProjection(chunkPosition);
            if (chunkProjection > recycleProjection) continue;

            float nextProjection = frontProjection + chunkDistance;
            // Moves only along the lane, so any offset across the lane is kept; e.g. front 32,
            // distance 4, a chunk at -40 goes to 36.
            chunks[index].transform.localPosition = chunkPosition + normalizedLaneDirection * (nextProjection - chunkProjection);
            frontProjection = nextProjection;
        }
    }

    /// <summary>
    /// Reuses the first inactive pooled chunk, or creates one under chunkParent and adds it to the
    /// pool.
    /// </summary>
    private Transform GetChunkFromPool(int index)
    {
        Transform chunk = null;

        for (int i = 0; i < chunkPool.Count; i++)
        {
            if (chunkPool[i] == null) continue;
            if (chunkPool[i].gameObject.activeSelf) continue;

            chunk = chunkPool[i];
            break;
        }

        if (chunk == null)
        {
            GameObject chunkObject = new GameObject($"Expedition Grid Chunk {chunkPool.Count + 1}");
            chunkObject.transform.SetParent(chunkParent, false);
            chunk = chunkObject.transform;
            chunkPool.Add(chunk);
        }

        // Renames with the lane index so the hierarchy shows each chunk's build slot.
        chunk.name = $"Expedition Grid Chunk {index}";
        chunk.gameObject.SetActive(true);

        return chunk;
    }

    private void ReleaseChunk(Transform chunk)
    {
        if (chunk == null) return;
        chunk.gameObject.SetActive(false);
    }

    private void BuildChunk(Transform chunk, DungeonRoom room)
    {
        // A reused chunk already holds tiles and is not rebuilt.
        if (chunk.childCount > 0) return;

        GridManager.Instance.CreateExpeditionTileMap(chunk, room.roomTileData);
    }

    /// <summary>
    /// Fills only missing references, so repeated calls keep inspector assignments.
    /// </summary>
    private void ResolveReferences()
    {
        if (gridTemplate == null)
            gridTemplate = GetComponent<Grid>();

        if (chunkParent == null)
            chunkParent = GridManager.Instance != null ? GridManager.Instance.ExpeditionGridParent : transform;

        if (actorParent == null)
            actorParent = transform;
    }

    private void ResolveLane()
    {
        // A zero direction would normalize to zero, so it falls back to Vector2.right.
        Vector2 laneDirection2D = this.laneDirection.sqrMagnitude > 0f ? this.laneDirection : Vector2.right;
        normalizedLaneDirection = new Vector3(laneDirection2D.x, laneDirection2D.y, 0f).normalized;
        ResolveChunkStep();
    }

    /// <summary>
    /// Takes one chunk as four cells along the grid's x axis.
    /// </summary>
    private void ResolveChunkStep()
    {
        if (gridTemplate == null)
        {
            chunkStep = normalizedLaneDirection * 4f;
            chunkDistance = chunkStep.magnitude;
            return;
        }

        Vector3 origin = gridTemplate.CellToLocal(Vector3Int.zero);
        Vector3 localChunkStep = gridTemplate.CellToLocal(new Vector3Int(4, 0, 0)) - origin;

        if (localChunkStep.sqrMagnitude <= 0.001f)
            localChunkStep = normalizedLaneDirection * 4f;

        chunkStep = localChunkStep;
        // Length along the lane, e.g. step (4,0,0) on lane (0.894,0.447) gives about 3.58. An axis
        // perpendicular or opposite to the lane hits the 0.1 floor and falls back to the step's
        // full length.
        chunkDistance = Mathf.Max(0.1f, Vector3.Dot(chunkStep, normalizedLaneDirection));

        if (chunkDistance <= 0.1f)
            chunkDistance = chunkStep.magnitude;
    }

    /// <summary>
    /// e.g. coverage 27.5 over chunkDistance 3.58 rounds up to 8, but the buffered minimum 12 + 4 =
    /// 16 wins.
    /// </summary>
    private int ResolveChunkCount()
    {
        resolvedCoverageChunkCount = Mathf.CeilToInt(GetCoveredLaneDistance() / Mathf.Max(0.1f, chunkDistance));

        int bufferedMinimumChunkCount = Mathf.Max(1, minimumChunkCount) + Mathf.Max(0, extraBufferChunks);

        resolvedChunkCount = fitChunksToCamera
            ? Mathf.Max(bufferedMinimumChunkCount, resolvedCoverageChunkCount)
            : bufferedMinimumChunkCount;

        return resolvedChunkCount;
    }

    /// <summary>
    /// Uses the orthographic view's diagonal times the multiplier, e.g. size 5 at 16:9 gives height
    /// 10, width 17.78, diagonal about 20.4, then about 27.5.
    /// </summary>
    private float GetCoveredLaneDistance()
    {
        Camera cam = ResolveCamera();
        // Without a camera, coverage equals minimumChunkCount chunks.
        if (cam == null) return chunkDistance * minimumChunkCount;

        float height = cam.orthographicSize * 2f;
        float width = height * cam.aspect;
        float diagonalDistance = Mathf.Sqrt((width * width) + (height * height));
        return diagonalDistance * Mathf.Max(1f, screenCoverageMultiplier);
    }

    private float GetRecycleProjection()
    {
        // Half the covered distance plus one chunk behind the origin, so chunks leave view before
        // jumping forward.
        return -(GetCoveredLaneDistance() * 0.5f + chunkDistance);
    }

    private Camera ResolveCamera()
    {
        // Prefers the camera controller's camera, then Camera.main.
        if (StateManager.cameraController != null && StateManager.cameraController.cam != null)
            return StateManager.cameraController.cam;

        return Camera.main;
    }

    private DungeonRoom ResolveRoom()
    {
        // Chooses the room type from the expedition slot, then the inspector value, then the
        // player's room type.
        DungeonRoomType resolvedRoomType = StateManager.PlayerData?.Expedition?.Slot?.SelectedRoomType ?? DungeonRoomType.None;
        if (resolvedRoomType == DungeonRoomType.None)
            resolvedRoomType = roomType;
        if (resolvedRoomType == DungeonRoomType.None)
            resolvedRoomType = StateManager.PlayerData?.RoomType ?? DungeonRoomType.None;

        // Falls back to the first room with any real type when none matches; null when there is no
        // dungeon data.
        return StateManager.DungeonData?.Rooms.FirstOrDefault(x => x.type == resolvedRoomType)
            ?? StateManager.DungeonData?.Rooms.FirstOrDefault(x => x.type != DungeonRoomType.None);
    }

    private float GetLaneProjection(Vector3 localPosition)
    {
        return Vector3.Dot(localPosition, normalizedLaneDirection);
    }

    public float GetProjection(Vector3 localPosition)
    {
        return GetLaneProjection(localPosition);
    }

    public float GetAttackProjection()
    {
        return GetLaneProjection(GetAttackAnchorPosition());
    }

    private Vector3 GetAttackAnchorPosition()
    {
        return normalizedLaneDirection * (chunkDistance * GetAttackDistanceInChunks());
    }

    private float GetEnemyTravelDistance()
    {
        // First enemy distance minus attack distance, at least 0.1 chunk, e.g. 2 - 0.35 = 1.65
        // chunks.
        float laneChunks = Mathf.Max(0.1f, firstEnemyDistanceInChunks - GetAttackDistanceInChunks());
        return chunkDistance * laneChunks;
    }

    private float GetAttackDistanceInChunks()
    {
        // A non-negative override from SetAttackDistanceInChunks wins over the inspector value.
        if (activeAttackDistanceInChunks >= 0f) return activeAttackDistanceInChunks;
        return Mathf.Max(0f, attackDistanceInChunks);
    }

    /// <summary>
    /// Puts the hero at the origin and lays enemy anchors out at their base distances.
    /// </summary>
    private void ResolveActorAnchors()
    {
        heroAnchor = EnsureAnchor(heroAnchor, "Hero Anchor", Vector3.zero);

        int requiredEnemyAnchorCount = Mathf.Max(1, enemyAnchorCount);
        // Drops destroyed anchors so the count check below sees only live ones.
        for (int index = enemyAnchors.Count - 1; index >= 0; index--)
        {
            if (enemyAnchors[index] == null)
                enemyAnchors.RemoveAt(index);
        }

        while (enemyAnchors.Count < requiredEnemyAnchorCount)
        {
            string anchorName = $"Enemy Anchor {enemyAnchors.Count + 1}";
            // Adopts an existing child with the expected name so rebuilds do not duplicate
            // anchors.
            Transform existing = actorParent.Find(anchorName);
            if (existing != null)
            {
                enemyAnchors.Add(existing);
                continue;
            }

            GameObject anchorObject = new GameObject(anchorName);
            anchorObject.transform.SetParent(actorParent, false);
            enemyAnchors.Add(anchorObject.transform);
        }

        for (int index = 0; index < enemyAnchors.Count; index++)
        {
            if (enemyAnchors[index] == null) continue;

            // When enemyAnchorCount was lowered, surplus anchors stay in the list but are
            // deactivated.
            enemyAnchors[index].gameObject.SetActive(index < requiredEnemyAnchorCount);

            // e.g. chunkDistance 4, first 2, spacing 6.6 gives 8, 14.6, 21.2 and so on.
            float distance = chunkDistance * firstEnemyDistanceInChunks + (GetEnemySpacingDistance() * index);
            enemyAnchors[index].localPosition = normalizedLaneDirection * distance;
        }
    }

    /// <summary>
    /// Looks up the name under actorParent before creating one, and resets the position in every
    /// case.
    /// </summary>
    private Transform EnsureAnchor(Transform anchor, string anchorName, Vector3 localPosition)
    {
        if (anchor == null)
        {
            Transform existing = actorParent.Find(anchorName);
            if (existing != null)
            {
                anchor = existing;
            }
            else
            {
                GameObject anchorObject = new GameObject(anchorName);
                anchorObject.transform.SetParent(actorParent, false);
                anchor = anchorObject.transform;
            }
        }

        anchor.localPosition = localPosition;
        return anchor;
    }

    private Vector3 GetNextEnemyAnchorPosition()
    {
        // Starts at the first enemy distance, so a recycled anchor is never placed closer than
        // that.
        float farthestProjection = chunkDistance * firstEnemyDistanceInChunks;

        for (int index = 0; index < enemyAnchors.Count; index++)
        {
            if (enemyAnchors[index] == null) continue;
            farthestProjection = Mathf.Max(farthestProjection, GetLaneProjection(enemyAnchors[index].localPosition));
        }

        return normalizedLaneDirection * (farthestProjection + GetEnemySpacingDistance());
    }

    private float GetEnemySpacingDistance()
    {
        // At least the travel distance, so when one anchor reaches the attack point the next is
        // still at or beyond the first enemy distance.
        return Mathf.Max(chunkDistance * enemySpacingInChunks, GetEnemyTravelDistance());
    }

    private void ClearChildren(Transform parent)
    {
        if (parent == null) return;

        for (int i = parent.childCount - 1; i >= 0; i--)
        {
            Transform child = parent.GetChild(i);
            // Destroy takes effect at the end of the frame, so detaching first removes children
            // from the parent at once.
            child.SetParent(null, true);
            Destroy(child.gameObject);
        }
    }

    private void ClearMovingActorAnchors()
    {
        for (int index = movingActorAnchors.Count - 1; index >= 0; index--)
        {
            if (movingActorAnchors[index] == null) continue;
            Destroy(movingActorAnchors[index].gameObject);
        }

        movingActorAnchors.Clear();
    }

    private void ClearChunkPool()
    {
        for (int i = chunkPool.Count - 1; i >= 0; i--)
        {
            if (chunkPool[i] == null) continue;
            Destroy(chunkPool[i].gameObject);
        }

        chunkPool.Clear();
    }

    /// <summary>
    /// Copies cell size, gap, layout and swizzle only; the transform is untouched.
    /// </summary>
    private void CopyGridSettings(Grid source, Grid target)
    {
        target.cellSize = source.cellSize;
        target.cellGap = source.cellGap;
        target.cellLayout = source.cellLayout;
        target.cellSwizzle = source.cellSwizzle;
    }
}
