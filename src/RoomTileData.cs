using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Tilemaps;
using UnityEngine.Serialization;

[System.Serializable]
public class RoomTileData
{
    public List<TileBase> dungeonTiles;
    public List<Sprite> props;
    public Color32 waterColor;

    [Space(5)]
    public CarpetTileData carpet;
    public int carpetSize;
}

// ============================================================
// CARPET / FLOOR BORDER TILE DATA
// ============================================================
[System.Serializable]
public class CarpetTileData
{
    [Header("Corners")]
    [FormerlySerializedAs("cornerTopRight")] public TileBase cornerTop;      // top corner (north)
    [FormerlySerializedAs("cornerBottomRight")] public TileBase cornerRight; // right corner (east)
    [FormerlySerializedAs("cornerBottomLeft")] public TileBase cornerBottom; // bottom corner (south)
    [FormerlySerializedAs("cornerTopLeft")] public TileBase cornerLeft;      // left corner (west)

    [Header("Edges")]
    [FormerlySerializedAs("edgeTop")] public TileBase edgeTopLeft;     // top edge (north-west facing)
    [FormerlySerializedAs("edgeRight")] public TileBase edgeTopRight;   // right edge (north-east facing)
    [FormerlySerializedAs("edgeLeft")] public TileBase edgeBottomLeft;  // left edge (south-west facing)
    [FormerlySerializedAs("edgeBottom")] public TileBase edgeBottomRight; // bottom edge (south-east facing)

    [Header("Fill")]
    public List<TileBase> innerFill;
}
