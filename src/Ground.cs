/*
 * Reads the attached Tilemap on Awake, shrinks its cell bounds to the occupied cells and turns
 * their corners into a world-space Bounds.
 */
using UnityEngine;
using UnityEngine.Tilemaps;

public class Ground : MonoBehaviour
{
    private Tilemap tileMap;

    void Awake()
    {
        tileMap = GetComponent<Tilemap>();
        tileMap.CompressBounds();
        BoundsInt cellBounds = tileMap.cellBounds;
        Vector3 tileOffset = tileMap.CellToWorld(cellBounds.min);
        Vector3 tileSpaceSize = tileMap.CellToWorld(cellBounds.max);
        Bounds bounds = new();
        bounds.SetMinMax(tileOffset, tileSpaceSize);
    }
}
