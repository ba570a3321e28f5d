/*
 * Component on a dungeon tilemap that keeps four named child containers for props, enemies, heroes
 * and items, creating any that are missing. It also records usable bounds taken from the tilemap's
 * cell bounds. Init must run before GetSafeHeroSpawnOffset, because the spawn offsets are clamped
 * to those bounds.
 */
using UnityEngine;
using UnityEngine.Tilemaps;

public class TileData : MonoBehaviour
{
    public const string PropParentName = "Prop Parent";
    public const string EnemyParentName = "Enemy Parent";
    public const string HeroParentName = "Hero Parent";
    public const string ItemParentName = "Item Parent";
    /// <summary>
    /// Equals the number of containers that EnsureParents creates.
    /// </summary>
    public const int PersistentChildParentCount = 4;

    public Vector2 tileBoundaries;
    public Transform propParent;
    public Transform enemyParent;
    public Transform heroParent;
    public Transform itemParent;

    public void Init()
    {
        var tilemap = GetComponent<Tilemap>();
        EnsureParents();
        // Bounds come from the negative corner of the cell bounds, inset by two cells. For
        // example, min.x = -10 with a cell width of 1 gives 8.
        tileBoundaries = new Vector2(
            (Mathf.Abs(tilemap.cellBounds.min.x) - 2) * tilemap.cellSize.x,
            (Mathf.Abs(tilemap.cellBounds.min.y) - 2) * tilemap.cellSize.y
        );
    }

    public Vector3 GetSafeHeroSpawnOffset(int index)
    {
        int maxLateralSlots = 3;
        // Slots fill three across around the centre: indices 0 to 2 give lateral -1, 0, 1 at depth
        // 0, and index 4 gives lateral 0 at depth 1.
        int lateralSlotIndex = index % maxLateralSlots - maxLateralSlots / 2;
        int depthIndex = index / maxLateralSlots;

        float horizontalSpacing = Mathf.Max(0f, tileBoundaries.x - 0.4f);
        float verticalSpacing = Mathf.Max(0f, tileBoundaries.y - 0.2f);

        float lateralSpacing = Mathf.Min(0.8f, horizontalSpacing);
        float depthSpacing = Mathf.Min(0.45f, verticalSpacing);

        // Rows step at most 0.8 sideways and 0.45 toward negative y, and never past the inset
        // bounds. For example, bounds of (8, 4) allow the full 0.8 and 0.45 steps.
        float lateralOffset = Mathf.Clamp(lateralSlotIndex * lateralSpacing, -horizontalSpacing, horizontalSpacing);
        float depthOffset = Mathf.Clamp(-depthIndex * depthSpacing, -verticalSpacing, verticalSpacing);

        return new Vector3(lateralOffset, depthOffset, 0f);
    }

    public void EnsureParents()
    {
        propParent = GetOrCreateParent(PropParentName);
        enemyParent = GetOrCreateParent(EnemyParentName);
        heroParent = GetOrCreateParent(HeroParentName);
        itemParent = GetOrCreateParent(ItemParentName);
    }

    private Transform GetOrCreateParent(string parentName)
    {
        // transform.Find matches direct children by name, so an existing container is reused
        // instead of duplicated.
        var existingParent = transform.Find(parentName);
        if (existingParent != null)
        {
            return existingParent;
        }

        var parentObject = new GameObject(parentName);
        parentObject.transform.SetParent(transform, false);
        return parentObject.transform;
    }
}
