/*
 * Picks random positions for bats to fly to, just outside the filled edge of a tilemap board and
 * inside the camera view. BatFlightPointCache scans the border cells of the tilemap once. It keeps
 * one point pushed outward from each filled border tile and sorts the points into left, right, top
 * and bottom zones. BatFlightArea pairs that cache with a padded camera rectangle. For each
 * request it picks a zone, jitters a point around one of the zone's anchors and keeps it only if
 * it is on screen and clear of tiles. BatSpriteAnimationData holds the sprite frames for each bat
 * type.
 */
using DG.Tweening;
using UnityEngine;
using UnityEngine.Tilemaps;
using Random = UnityEngine.Random;

public struct BatFlightArea
{
    /// <summary>
    /// Inset of the camera rectangle on each side, so picked points stay 0.45 units inside the
    /// screen edge.
    /// </summary>
    private const float CameraPadding = 0.45f;
    /// <summary>
    /// Largest outward offset: TryCreateAreaPoint moves an anchor between 0 and 4.25 units away
    /// from the board center.
    /// </summary>
    private const float AreaDepth = 4.25f;
    /// <summary>
    /// Largest sideways offset, in either direction along the tangent to the outward direction.
    /// </summary>
    private const float TangentialRadius = 0.9f;
    /// <summary>
    /// Number of tries per request before GetRandomPosition gives up and returns its fallback.
    /// </summary>
    private const int CameraPointPickAttempts = 24;

    private readonly BatFlightPointCache pointCache;
    /// <summary>
    /// Stays a zero-sized default rectangle when the cache is invalid or the camera is null, so
    /// Contains and the on-screen checks then reject every point.
    /// </summary>
    private readonly Rect cameraArea;

    public bool IsValid => pointCache != null && pointCache.IsValid;

    public BatFlightArea(BatFlightPointCache pointCache, Camera camera)
    {
        this.pointCache = pointCache;
        cameraArea = default;

        if (pointCache == null || !pointCache.IsValid || camera == null) return;

        // The camera rectangle is taken only once, here; moving the camera later does not update
        // it, so a new view needs a new BatFlightArea.
        cameraArea = ResolveCameraArea(camera, pointCache.WorldZ);
    }

    public Vector3 GetRandomPosition(out BatFlightZone zone)
    {
        // Only zones that hold at least one point can be chosen, as GetRandomZone shows.
        zone = pointCache.GetRandomZone();

        return GetRandomPosition(zone);
    }

    public Vector3 GetRandomPosition(BatFlightZone zone)
    {
        Vector3[] points = pointCache.GetZonePoints(zone, out int count);
        // An empty zone falls back to the full point set, so even a zone that has no points still
        // yields a position.
        if (points == null || count <= 0)
        {
            points = pointCache.AllPoints;
            count = pointCache.AllCount;
        }

        return GetRandomPosition(points, count);
    }

    public bool Contains(Vector3 point)
    {
        return IsValid && cameraArea.Contains(point) && pointCache.IsOutsideTileArea(point);
    }

    /// <summary>
    /// Each attempt picks a random anchor and tries a jittered point around it, and the first
    /// jittered point that is on screen and off the tiles wins. An anchor that passes the same
    /// checks replaces the fallback, so after 24 misses the last passing anchor is returned, or
    /// else the cache's fallback. The method needs a non-null pointCache.
    /// </summary>
    private Vector3 GetRandomPosition(Vector3[] points, int count)
    {
        // Reached only when there are no points at all; the board center is then returned without
        // checks.
        if (points == null || count <= 0) return pointCache.Center;

        Vector3 fallback = pointCache.GetFallbackPoint(cameraArea);

        for (int i = 0; i < CameraPointPickAttempts; i++)
        {
            Vector3 anchor = points[Random.Range(0, count)];
            if (pointCache.TryCreateAreaPoint(anchor, AreaDepth, TangentialRadius, out Vector3 areaPoint))
            {
                if (cameraArea.Contains(areaPoint) && pointCache.IsOutsideTileArea(areaPoint))
                {
                    return areaPoint;
                }
            }

            if (cameraArea.Contains(anchor) && pointCache.IsOutsideTileArea(anchor))
            {
                fallback = anchor;
            }
        }

        return fallback;
    }

    private static Rect ResolveCameraArea(Camera camera, float worldZ)
    {
        // For an orthographic camera, half height is orthographicSize and half width scales by
        // aspect. Example: size 5, aspect 1.6 and the camera at (0,0) give x from -7.55 to 7.55
        // and y from -4.55 to 4.55 after padding.
        if (camera.orthographic)
        {
            float halfHeight = camera.orthographicSize;
            float halfWidth = halfHeight * camera.aspect;
            Vector3 cameraPosition = camera.transform.position;

            return Rect.MinMaxRect(
                cameraPosition.x - halfWidth + CameraPadding,
                cameraPosition.y - halfHeight + CameraPadding,
                cameraPosition.x + halfWidth - CameraPadding,
                cameraPosition.y + halfHeight - CameraPadding
            );
        }

        // For a perspective camera, the viewport corners are projected onto the plane at the
        // tilemap's z, and Min/Max keep the rectangle ordered whatever the orientation of the
        // projection.
        float distance = Mathf.Abs(camera.transform.position.z - worldZ);
        Vector3 bottomLeft = camera.ViewportToWorldPoint(new Vector3(0f, 0f, distance));
        Vector3 topRight = camera.ViewportToWorldPoint(new Vector3(1f, 1f, distance));

        return Rect.MinMaxRect(
            Mathf.Min(bottomLeft.x, topRight.x) + CameraPadding,
            Mathf.Min(bottomLeft.y, topRight.y) + CameraPadding,
            Mathf.Max(bottomLeft.x, topRight.x) - CameraPadding,
            Mathf.Max(bottomLeft.y, topRight.y) - CameraPadding
        );
    }
}

/// <summary>
/// Built once from a tilemap. All five arrays share one capacity, the number of cells on the edge
/// of cellBounds, and each count tracks the filled slots. IsValid is false when the tilemap is
/// null, its bounds are empty or no border tile yields an open outside point.
/// </summary>
public sealed class BatFlightPointCache
{
    /// <summary>
    /// Distance past a border tile's center, directed away from the board center, at which an
    /// anchor is placed.
    /// </summary>
    private const float MinOutwardDistance = 1.55f;
    /// <summary>
    /// Step toward the board center that IsOutsideTileArea uses to reject points sitting right at a
    /// tile's outer edge.
    /// </summary>
    private const float TileRejectPadding = 0.08f;

    private readonly Tilemap tilemap;
    private readonly Vector3[] allPoints;
    private readonly Vector3[] leftPoints;
    private readonly Vector3[] rightPoints;
    private readonly Vector3[] topPoints;
    private readonly Vector3[] bottomPoints;
    private int allCount;
    private int leftCount;
    private int rightCount;
    private int topCount;
    private int bottomCount;
    private Vector3 center;
    private float worldZ;

    public Vector3[] AllPoints => allPoints;
    public int AllCount => allCount;
    public Vector3 Center => center;
    public float WorldZ => worldZ;
    public bool IsValid => allPoints != null && allCount > 0;

    public BatFlightPointCache(Tilemap tilemap)
    {
        this.tilemap = tilemap;
        if (tilemap == null) return;

        Bounds bounds = ResolveWorldBounds(tilemap);
        if (bounds.size.x <= 0f || bounds.size.y <= 0f) return;

        // center must be set before the edges are scanned, because AddCell and IsOutsideTileArea
        // measure directions from it.
        center = bounds.center;
        worldZ = bounds.center.z;

        BoundsInt cellBounds = tilemap.cellBounds;
        int width = Mathf.Max(0, cellBounds.size.x);
        int height = Mathf.Max(0, cellBounds.size.y);
        // Counts the cells on the border of the cell rectangle: two full rows plus two columns
        // without their corners. Example: 10 by 6 cells gives 20 + 12 - 4 = 28 slots. The edge
        // passes below store at most one point per cell, so no array overflows. A single cell
        // gives 0 and leaves the cache invalid.
        int capacity = Mathf.Max(0, (width * 2) + (height * 2) - 4);
        if (capacity <= 0) return;

        allPoints = new Vector3[capacity];
        leftPoints = new Vector3[capacity];
        rightPoints = new Vector3[capacity];
        topPoints = new Vector3[capacity];
        bottomPoints = new Vector3[capacity];

        AddHorizontalEdge(tilemap, cellBounds.xMin, cellBounds.xMax, cellBounds.yMin, BatFlightZone.Bottom);
        // With only one row, the top edge would repeat the bottom row, so it is skipped. The side
        // columns leave out the first and last rows, which the horizontal passes already cover.
        if (height > 1) AddHorizontalEdge(tilemap, cellBounds.xMin, cellBounds.xMax, cellBounds.yMax - 1, BatFlightZone.Top);
        AddVerticalEdge(tilemap, cellBounds.yMin + 1, cellBounds.yMax - 1, cellBounds.xMin, BatFlightZone.Left);
        AddVerticalEdge(tilemap, cellBounds.yMin + 1, cellBounds.yMax - 1, cellBounds.xMax - 1, BatFlightZone.Right);
    }

    public Vector3[] GetZonePoints(BatFlightZone zone, out int count)
    {
        switch (zone)
        {
            case BatFlightZone.Left:
                count = leftCount;
                return leftPoints;
            case BatFlightZone.Right:
                count = rightCount;
                return rightPoints;
            case BatFlightZone.Top:
                count = topCount;
                return topPoints;
            // Any value other than Left, Right or Top maps to the bottom set.
            default:
                count = bottomCount;
                return bottomPoints;
        }
    }

    public BatFlightZone GetRandomZone()
    {
        // Counts only non-empty zones, so each gets an equal chance however many points it holds.
        int zoneCount =
            (leftCount > 0 ? 1 : 0) +
            (rightCount > 0 ? 1 : 0) +
            (topCount > 0 ? 1 : 0) +
            (bottomCount > 0 ? 1 : 0);
        if (zoneCount <= 0) return BatFlightZone.Bottom;

        // pick is decremented only when a non-empty zone is passed. Example: left is empty and the
        // other three are filled, with pick 1. Left is skipped without decrementing, Right turns 1
        // into 0, and Top matches.
        int pick = Random.Range(0, zoneCount);
        if (leftCount > 0 && pick-- == 0) return BatFlightZone.Left;
        if (rightCount > 0 && pick-- == 0) return BatFlightZone.Right;
        if (topCount > 0 && pick-- == 0) return BatFlightZone.Top;
        return BatFlightZone.Bottom;
    }

    public BatFlightZone ResolveZone(Vector3 point)
    {
        Vector3 direction = point - center;

        // The zone follows the larger axis of the offset from the board center; an exact tie
        // counts as vertical.
        if (Mathf.Abs(direction.x) > Mathf.Abs(direction.y))
        {
            return direction.x < 0f ? BatFlightZone.Left : BatFlightZone.Right;
        }

        return direction.y < 0f ? BatFlightZone.Bottom : BatFlightZone.Top;
    }

    public bool IsOutsideTileArea(Vector3 point)
    {
        // Without a tilemap, every point counts as open.
        if (tilemap == null) return true;

        Vector3Int cell = tilemap.WorldToCell(point);
        if (tilemap.HasTile(cell)) return false;

        // A point within 0.01 units of the center is rejected, since it has no inward direction.
        Vector3 awayFromBoard = center - point;
        awayFromBoard.z = 0f;
        if (awayFromBoard.sqrMagnitude <= 0.0001f) return false;

        // The cell 0.08 units closer to the center must also be empty, so points touching a tile's
        // border from outside are rejected.
        Vector3 inwardPoint = point + awayFromBoard.normalized * TileRejectPadding;
        Vector3Int inwardCell = tilemap.WorldToCell(inwardPoint);
        return !tilemap.HasTile(inwardCell);
    }

    public bool TryCreateAreaPoint(Vector3 anchor, float areaDepth, float tangentialRadius, out Vector3 point)
    {
        // Offsets the anchor outward by up to areaDepth and sideways by up to tangentialRadius
        // along the perpendicular. It fails only when the anchor sits at the board center, and the
        // result is flattened to z 0.
        Vector3 outward = anchor - center;
        outward.z = 0f;
        if (outward.sqrMagnitude <= 0.0001f)
        {
            point = default;
            return false;
        }

        outward.Normalize();
        Vector3 tangent = new Vector3(-outward.y, outward.x, 0f);
        point = anchor +
                outward * Random.Range(0f, areaDepth) +
                tangent * Random.Range(-tangentialRadius, tangentialRadius);
        point.z = 0f;
        return true;
    }

    /// <summary>
    /// Returns the first stored point, in scan order bottom, top, left, right, that is on screen
    /// and open. Otherwise it returns a random stored point without checks, or the center if none
    /// exist.
    /// </summary>
    public Vector3 GetFallbackPoint(Rect cameraArea)
    {
        for (int i = 0; i < allCount; i++)
        {
            Vector3 point = allPoints[i];
            if (!cameraArea.Contains(point) || !IsOutsideTileArea(point)) continue;
            return point;
        }

        return allCount <= 0 ? center : allPoints[Random.Range(0, allCount)];
    }

    private void AddHorizontalEdge(Tilemap tilemap, int minX, int maxX, int y, BatFlightZone zone)
    {
        for (int x = minX; x < maxX; x++)
        {
            AddCell(tilemap, new Vector3Int(x, y, 0), zone);
        }
    }

    private void AddVerticalEdge(Tilemap tilemap, int minY, int maxY, int x, BatFlightZone zone)
    {
        for (int y = minY; y < maxY; y++)
        {
            AddCell(tilemap, new Vector3Int(x, y, 0), zone);
        }
    }

    /// <summary>
    /// Stores a point only for a filled cell whose outward point is open, writing it into the
    /// shared array and into the array for that edge's zone.
    /// </summary>
    private void AddCell(Tilemap tilemap, Vector3Int cell, BatFlightZone zone)
    {
        if (!tilemap.HasTile(cell)) return;

        Vector3 tileCenter = tilemap.GetCellCenterWorld(cell);
        Vector3 outward = tileCenter - center;
        outward.z = 0f;
        if (outward.sqrMagnitude <= 0.0001f) return;

        Vector3 outsidePoint = tileCenter + outward.normalized * MinOutwardDistance;
        outsidePoint.z = 0f;
        if (!IsOutsideTileArea(outsidePoint)) return;

        allPoints[allCount++] = outsidePoint;

        switch (zone)
        {
            case BatFlightZone.Left:
                leftPoints[leftCount++] = outsidePoint;
                break;
            case BatFlightZone.Right:
                rightPoints[rightCount++] = outsidePoint;
                break;
            case BatFlightZone.Top:
                topPoints[topCount++] = outsidePoint;
                break;
            default:
                bottomPoints[bottomCount++] = outsidePoint;
                break;
        }
    }

    /// <summary>
    /// Uses the attached renderer's world bounds when present. Otherwise it transforms the local
    /// bounds corners to world space and wraps both, which also covers transforms that swap min and
    /// max.
    /// </summary>
    private static Bounds ResolveWorldBounds(Tilemap tilemap)
    {
        Renderer renderer = tilemap.GetComponent<Renderer>();
        if (renderer != null) return renderer.bounds;

        Bounds local = tilemap.localBounds;
        Vector3 min = tilemap.transform.TransformPoint(local.min);
        Vector3 max = tilemap.transform.TransformPoint(local.max);
        Bounds world = new Bounds((min + max) * 0.5f, Vector3.zero);
        world.Encapsulate(min);
        world.Encapsulate(max);
        return world;
    }
}

/// <summary>
/// Serialized animation settings for one bat type, listed in SpriteData.
/// </summary>
[System.Serializable]
public class BatSpriteAnimationData
{
    public BatType batType;
    public Sprite[] move;
    public Sprite fallbackSprite;
    public float frameDuration = 0.075f;
}
