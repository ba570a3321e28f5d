/*
 * Base for bosses built on Mob. It exposes a health fraction and an invulnerability flag, and
 * sends session end, looting done, disable, death and deletion to the overridable
 * CancelBossActions. After damage that lowers HP without killing, it calls OnHealthReduced with
 * the fractions before and after the hit.
 */
using UnityEngine;
using UnityEngine.Rendering.Universal;

public abstract class BossBase : Mob
{
    public abstract int AscensionStage { get; }

    /// <summary>
    /// A maxHP of zero or below gives 0; otherwise the fraction is clamped to 0..1.
    /// </summary>
    public float HealthFraction => maxHP <= 0f ? 0f : Mathf.Clamp01(HP / maxHP);
    public bool IsInvulnerable { get; protected set; }
    public virtual bool IsEncounterDefeated => currentState == UnitState.Die;

    public virtual void InitializeBoss(UnitSpawnManager manager) { }
    public virtual void CancelBossActions() { }

    protected override void Awake()
    {
        base.Awake();
        GameEvents.GameplayEvents.SessionEnded += CancelBossActions;
        GameEvents.GameplayEvents.LootingDone += CancelBossActions;
    }
    protected override void OnDisable()
    {
        CancelBossActions();
        base.OnDisable();
    }

    protected override void OnDestroy()
    {
        GameEvents.GameplayEvents.SessionEnded -= CancelBossActions;
        GameEvents.GameplayEvents.LootingDone -= CancelBossActions;
        base.OnDestroy();
    }

    public override void Die()
    {
        // Guards against a second Die call cancelling actions again.
        if (currentState == UnitState.Die)
            return;

        CancelBossActions();
        base.Die();
        CancelDeathCleanup();
    }

    public override void Delete()
    {
        CancelBossActions();
        base.Delete();
        transform.SetParent(null);
        Destroy(gameObject);
    }
    public override void DamageEffect()
    {
    }

    public override void GetMark()
    {
        if (IsInvulnerable)
            return;

        base.GetMark();
    }

    public override void GetDamage(Attacker attacker, float amount, bool isCritical)
    {
        // While invulnerable, damage is ignored completely and the hook is not called.
        if (IsInvulnerable)
            return;

        float previousHP = HP;
        float previousFraction = HealthFraction;
        base.GetDamage(attacker, amount, isCritical);

        // Killing blows and hits that leave HP unchanged skip the hook.
        if (currentState != UnitState.Die && HP > 0f && HP < previousHP)
            OnHealthReduced(previousFraction, HealthFraction);
    }
    protected virtual void OnHealthReduced(float previousFraction, float currentFraction) { }
}
