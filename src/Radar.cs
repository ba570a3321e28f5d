/*
 * Static helpers that find Mob components on the "Mob" physics layer around a point. They write
 * results into a caller-owned list, clearing it first. Each query uses its own preallocated buffer
 * of 512 colliders, so hits beyond that count are dropped. The isometric query narrows the circle
 * to a vertically flattened ellipse, and the skill query also skips dying mobs.
 */
using System.Collections.Generic;
using UnityEngine;
using Utils.Skills;

public class Radar : MonoBehaviour
{
    private const int RangeHitBufferSize = 512;
    private const int SkillHitBufferSize = 512;
    /// <summary>
    /// The ellipse's vertical radius, as a fraction of the horizontal radius.
    /// </summary>
    public const float IsometricYRatio = 0.65f;

    private static int layerMask = 1 << LayerMask.NameToLayer("Mob");
    private static int layerMaskSkill = 1 << LayerMask.NameToLayer("Mob");

    /// <summary>
    /// Static arrays are reused on every call, so queries allocate nothing.
    /// </summary>
    private static Collider2D[] hits = new Collider2D[RangeHitBufferSize];
    private static Collider2D[] isoHits = new Collider2D[RangeHitBufferSize];
    private static Collider2D[] skillHits = new Collider2D[SkillHitBufferSize];

    public static void GetEnemiesInRange(Vector2 pos, float radarRange, List<Mob> enemyList)
    {
        int hitCount = Physics2D.OverlapCircleNonAlloc(pos, radarRange, hits, layerMask);
        enemyList.Clear();

        for (int i = 0; i < hitCount; i++)
        {
            Mob mob = hits[i].GetComponent<Mob>();
            if (mob.gameObject.activeSelf && hits[i].enabled)
                enemyList.Add(mob);
        }
    }

    public static void GetEnemiesInRangeIsometric(Vector2 pos, float radius, List<Mob> enemyList)
    {
        float effectRadius = Mathf.Max(0.01f, radius);
        // The circle uses the full horizontal radius, which contains the flatter ellipse;
        // IsInIsometricRange then drops hits outside it.
        int hitCount = Physics2D.OverlapCircleNonAlloc(pos, effectRadius, isoHits, layerMask);
        enemyList.Clear();

        for (int i = 0; i < hitCount; i++)
        {
            Mob mob = isoHits[i].GetComponent<Mob>();
            if (!mob.gameObject.activeSelf || !isoHits[i].enabled)
                continue;

            if (IsInIsometricRange(mob.transform.position, pos, effectRadius))
                enemyList.Add(mob);
        }
    }

    public static bool IsInIsometricRange(Vector2 position, Vector2 center, float radius)
    {
        float horizontalRadius = Mathf.Max(0.01f, radius);
        float verticalRadius = horizontalRadius * IsometricYRatio;
        Vector2 offset = position - center;

        // Ellipse test: with radius 2 the semi-axes are 2 and 1.3. A mob at offset (1, 1) scores
        // 0.25 + 0.59 ≈ 0.84 and is inside; one at (0, 1.5) scores ≈ 1.33 and is outside.
        float normalized =
            (offset.x * offset.x) / (horizontalRadius * horizontalRadius) +
            (offset.y * offset.y) / (verticalRadius * verticalRadius);

        return normalized <= 1f;
    }

    public static void GetEnemiesInRangeSkill(Vector2 pos, float radarRange, List<Mob> enemyList)
    {
        int hitCount = Physics2D.OverlapCircleNonAlloc(pos, radarRange, skillHits, layerMaskSkill);
        enemyList.Clear();

        for (int i = 0; i < hitCount; i++)
        {
            // TryGetComponent lets colliders without a Mob be skipped.
            if (!skillHits[i].TryGetComponent(out Mob mob))
                continue;
            if (!mob.gameObject.activeSelf || mob.currentState == UnitState.Die)
                continue;
            if (!skillHits[i].enabled)
                continue;

            enemyList.Add(mob);
        }
    }

    public static Mob GetRandomEnemy()
    {
        if (EnemyExtension.currentEnemies == null || EnemyExtension.currentEnemies.Count == 0)
            return null;

        // Integer Random.Range excludes the upper bound, so any index from 0 to Count − 1 can be
        // picked with equal odds.
        return EnemyExtension.currentEnemies[UnityEngine.Random.Range(0, EnemyExtension.currentEnemies.Count)];
    }
}
