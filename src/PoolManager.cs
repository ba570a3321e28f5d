/*
 * Owns the shared projectile and effect pools and exposes them through a static instance that
 * Awake sets. Start builds the damage-text, arrow and optional combustion pools, then listens for
 * state changes. Leaving Play for any other state deactivates the arrow, fireball and explosion
 * pools and kills their tweens.
 */
using UnityEngine;
using UnityEngine.Serialization;

public class PoolManager : MonoBehaviour
{
    public static PoolManager instance;
    public PoolObject DamageTxtPool;
    // In saved scene/prefab data this field is named BowmanArrows.
    [FormerlySerializedAs("BowmanArrows")] public PoolObject RangerArrows;
    /// <summary>
    /// In saved scene/prefab data this field may be stored under the name WizardFireball.
    /// </summary>
    [FormerlySerializedAs("WizardFireball")] public PoolObject PyromancerFireball;
    public PoolObject CombustionExplosions;

    void Awake()
    {
        instance = this;
    }

    void Start()
    {
        DamageTxtPool.CreatePool(DamageTxtPool.transform);
        RangerArrows.CreatePool(RangerArrows.transform);
        if (CombustionExplosions != null)
            CombustionExplosions.CreatePool(CombustionExplosions.transform);
        GameEvents.GameStateChanged += OnGameStateChanged;
    }

    private void OnDestroy()
    {
        GameEvents.GameStateChanged -= OnGameStateChanged;
    }

    public DamageText GetDamageText()
    {
        return DamageTxtPool.GetObjFromPool<DamageText>();
    }

    public AreaDamageEffect GetCombustionExplosion()
    {
        // Returns null when no combustion pool is assigned, so callers must handle a missing
        // effect.
        return CombustionExplosions != null
            ? CombustionExplosions.GetObjFromPool<AreaDamageEffect>()
            : null;
    }

    void OnGameStateChanged(GameState state)
    {
        // Only Play keeps projectiles alive; every other state clears them.
        if (state == GameState.Play)
            return;

        RangerArrows?.DeactivatePoolAndKillTweens();
        PyromancerFireball?.DeactivatePoolAndKillTweens();
        CombustionExplosions?.DeactivatePoolAndKillTweens();
    }
}
