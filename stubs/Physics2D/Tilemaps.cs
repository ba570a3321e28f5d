// Stand-in for UnityEngine's Grid/GridLayout, BoundsInt and UnityEngine.Tilemaps (Tilemap, tiles, TilemapRenderer).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public struct BoundsInt
    {
        public Vector3Int position, size;

        public BoundsInt(Vector3Int position, Vector3Int size) { this.position = position; this.size = size; }

        public int xMin => position.x;
        public int yMin => position.y;
        public int zMin => position.z;
        public int xMax => position.x + size.x;
        public int yMax => position.y + size.y;
        public int zMax => position.z + size.z;
        public Vector3Int min => position;
        public Vector3Int max => new Vector3Int(xMax, yMax, zMax);

        public IEnumerable<Vector3Int> allPositionsWithin
        {
            get
            {
                for (int k = zMin; k < zMax; k++)
                    for (int j = yMin; j < yMax; j++)
                        for (int i = xMin; i < xMax; i++)
                            yield return new Vector3Int(i, j, k);
            }
        }

        public override string ToString() => $"Position: {position}, Size: {size}";
    }

    public class GridLayout : Behaviour
    {
        public enum CellLayout { Rectangle = 0, Hexagon = 1, Isometric = 2, IsometricZAsY = 3 }
        public enum CellSwizzle { XYZ = 0, XZY = 1, YXZ = 2, YZX = 3, ZXY = 4, ZYX = 5 }

        public virtual Vector3 cellSize { get; set; } = new Vector3(1f, 1f, 0f);
        public virtual Vector3 cellGap { get; set; }
        public virtual CellLayout cellLayout { get; set; }
        public virtual CellSwizzle cellSwizzle { get; set; }

        /// <summary>
        /// Hexagon cells are mapped exactly like Rectangle cells, and cellSwizzle is never applied,
        /// unlike Unity, which offsets alternate hexagon rows and reorders axes by the swizzle.
        /// </summary>
        public Vector3 CellToLocalInterpolated(Vector3 cell)
        {
            Vector3 s = cellSize, g = cellGap;
            if (cellLayout == CellLayout.Isometric || cellLayout == CellLayout.IsometricZAsY)
                return new Vector3((cell.x - cell.y) * (s.x + g.x) * 0.5f, (cell.x + cell.y) * (s.y + g.y) * 0.5f, cell.z * s.z);
            return new Vector3(cell.x * (s.x + g.x), cell.y * (s.y + g.y), cell.z * s.z);
        }

        public Vector3 LocalToCellInterpolated(Vector3 local)
        {
            Vector3 s = cellSize, g = cellGap;
            float z = s.z != 0f ? local.z / s.z : 0f;
            if (cellLayout == CellLayout.Isometric || cellLayout == CellLayout.IsometricZAsY)
            {
                float u = local.x / ((s.x + g.x) * 0.5f), v = local.y / ((s.y + g.y) * 0.5f);
                return new Vector3((u + v) * 0.5f, (v - u) * 0.5f, z);
            }
            return new Vector3(local.x / (s.x + g.x), local.y / (s.y + g.y), z);
        }

        public Vector3 CellToLocal(Vector3Int cell) => CellToLocalInterpolated(new Vector3(cell.x, cell.y, cell.z));
        public Vector3Int LocalToCell(Vector3 local)
        {
            Vector3 c = LocalToCellInterpolated(local);
            return new Vector3Int(Mathf.FloorToInt(c.x + 1e-4f), Mathf.FloorToInt(c.y + 1e-4f), Mathf.FloorToInt(c.z + 1e-4f));
        }
        public Vector3 CellToWorld(Vector3Int cell) => transform.TransformPoint(CellToLocal(cell));
        public Vector3Int WorldToCell(Vector3 world) => LocalToCell(transform.InverseTransformPoint(world));
        public Vector3 GetCellCenterLocal(Vector3Int cell) => CellToLocalInterpolated(new Vector3(cell.x + 0.5f, cell.y + 0.5f, cell.z));
        public Vector3 GetCellCenterWorld(Vector3Int cell) => transform.TransformPoint(GetCellCenterLocal(cell));
    }

    public class Grid : GridLayout
    {
    }
}

namespace UnityEngine.Tilemaps
{
    [Flags]
    public enum TileFlags { None = 0, LockColor = 1, LockTransform = 2, InstantiateGameObjectRuntimeOnly = 4, LockAll = 3 }

    public class TileBase : ScriptableObject
    {
    }

    public class Tile : TileBase
    {
        public Sprite sprite;
        public Color color = Color.white;
        public TileFlags flags = TileFlags.LockColor;
    }

    public class Tilemap : GridLayout
    {
        Dictionary<Vector3Int, TileBase> tiles = new Dictionary<Vector3Int, TileBase>();
        Dictionary<Vector3Int, Color> cellColors = new Dictionary<Vector3Int, Color>();
        Dictionary<Vector3Int, TileFlags> cellFlags = new Dictionary<Vector3Int, TileFlags>();
        [SerializeField] Vector3Int boundsMin, boundsSize;

        public Color color { get; set; } = Color.white;

        public Grid layoutGrid => GetComponentInParent<Grid>();
        /// <summary>
        /// These setters store a local value, which is read only when no Grid is found on this
        /// object or a parent; in Unity, a Tilemap's cell size, gap, layout and swizzle are
        /// read-only and always come from its Grid.
        /// </summary>
        public override Vector3 cellSize { get => layoutGrid != null ? layoutGrid.cellSize : base.cellSize; set => base.cellSize = value; }
        public override Vector3 cellGap { get => layoutGrid != null ? layoutGrid.cellGap : base.cellGap; set => base.cellGap = value; }
        public override CellLayout cellLayout { get => layoutGrid != null ? layoutGrid.cellLayout : base.cellLayout; set => base.cellLayout = value; }
        public override CellSwizzle cellSwizzle { get => layoutGrid != null ? layoutGrid.cellSwizzle : base.cellSwizzle; set => base.cellSwizzle = value; }

        public BoundsInt cellBounds => new BoundsInt(boundsMin, boundsSize);

        public Bounds localBounds
        {
            get
            {
                if (boundsSize.x <= 0 || boundsSize.y <= 0) return new Bounds(Vector3.zero, Vector3.zero);
                Vector3Int mn = boundsMin, mx = cellBounds.max;
                Vector3 a = CellToLocalInterpolated(new Vector3(mn.x, mn.y, 0)), b = CellToLocalInterpolated(new Vector3(mx.x, mx.y, 0));
                Vector3 c = CellToLocalInterpolated(new Vector3(mn.x, mx.y, 0)), d = CellToLocalInterpolated(new Vector3(mx.x, mn.y, 0));
                var bounds = new Bounds(a, Vector3.zero);
                bounds.Encapsulate(b); bounds.Encapsulate(c); bounds.Encapsulate(d);
                return bounds;
            }
        }

        public void SetTile(Vector3Int position, TileBase tile)
        {
            if (tile == null) { tiles.Remove(position); cellColors.Remove(position); cellFlags.Remove(position); return; }
            tiles[position] = tile;
            if (tile is Tile t) { cellColors[position] = t.color; cellFlags[position] = t.flags; }
            Grow(position);
        }

        public void SetTilesBlock(BoundsInt position, TileBase[] tileArray)
        {
            int i = 0;
            foreach (var p in position.allPositionsWithin)
            {
                if (i >= tileArray.Length) break;
                SetTile(p, tileArray[i++]);
            }
        }

        public TileBase GetTile(Vector3Int position) => tiles.TryGetValue(position, out var t) && t != null ? t : null;
        public bool HasTile(Vector3Int position) => GetTile(position) != null;

        public void CompressBounds()
        {
            bool any = false;
            Vector3Int mn = Vector3Int.zero, mx = Vector3Int.zero;
            foreach (var p in tiles.Keys)
            {
                if (!any) { mn = p; mx = p; any = true; continue; }
                mn = new Vector3Int(Math.Min(mn.x, p.x), Math.Min(mn.y, p.y), Math.Min(mn.z, p.z));
                mx = new Vector3Int(Math.Max(mx.x, p.x), Math.Max(mx.y, p.y), Math.Max(mx.z, p.z));
            }
            boundsMin = any ? mn : Vector3Int.zero;
            boundsSize = any ? new Vector3Int(mx.x - mn.x + 1, mx.y - mn.y + 1, mx.z - mn.z + 1) : Vector3Int.zero;
        }

        void Grow(Vector3Int p)
        {
            if (boundsSize.x <= 0 || boundsSize.y <= 0) { boundsMin = p; boundsSize = new Vector3Int(1, 1, 1); return; }
            Vector3Int mx = cellBounds.max;
            Vector3Int mn = new Vector3Int(Math.Min(boundsMin.x, p.x), Math.Min(boundsMin.y, p.y), Math.Min(boundsMin.z, p.z));
            mx = new Vector3Int(Math.Max(mx.x, p.x + 1), Math.Max(mx.y, p.y + 1), Math.Max(mx.z, p.z + 1));
            boundsMin = mn;
            boundsSize = new Vector3Int(mx.x - mn.x, mx.y - mn.y, mx.z - mn.z);
        }
    }

    public class TilemapRenderer : Renderer
    {
        public enum Mode { Chunk = 0, Individual = 1, SRPBatch = 2 }
        public enum SortOrder { BottomLeft = 0, BottomRight = 1, TopLeft = 2, TopRight = 3 }

        public Mode mode { get; set; }
        public SortOrder sortOrder { get; set; }

        public override Bounds bounds
        {
            get
            {
                var map = GetComponent<Tilemap>();
                if (map == null) return new Bounds(transform.position, Vector3.zero);
                Bounds local = map.localBounds;
                // Only the min and max corners are transformed, so under rotation this box need
                // not enclose the whole map, unlike Unity, whose world bounds enclose the fully
                // transformed map.
                Vector3 a = transform.TransformPoint(local.min), b = transform.TransformPoint(local.max);
                var world = new Bounds(a, Vector3.zero);
                world.Encapsulate(b);
                return world;
            }
        }
    }
}
