/*
 * Adds blessing-driven combat effects to a melee hero. Start reads the blessing values once and
 * applies the permanent speed and cooldown change, and OnSessionStart arms the timed rage effect.
 * Hit counts swings for the every-third-swing wave. GiveDamage rolls criticals, stacks the damage
 * multipliers and feeds kills into the kill-based blessings. The per-kill and per-attack counters
 * live in fields and persist for the life of the component.
 */
using UnityEngine;
using System.Collections;
using DG.Tweening;

public class Barbarian : MeleeHero
{
    [Header("Barbarian")]
    public GameObject bloodWave;

    /// <summary>
    /// Cached shader property ID, so the rage effect does not look up the property by name each
    /// time.
    /// </summary>
    protected static readonly int InnerOutlineAlpha = Shader.PropertyToID("_InnerOutlineAlpha");
    /// <summary>
    /// Caps the summed per-kill sword bonus at 75 percent, and is also passed when reading the
    /// Hullbreaker threshold.
    /// </summary>
    private const float MaxScaledSwordBonus = 75f;

    private float talismanOfRageInterval;
    private float talismanOfRageChance;
    private float talismanOfRageBonus;
    private float talismanOfRageDuration;

    private float quickstepBootsBonus;

    private float scaledSwordBonus;
    /// <summary>
    /// Counted across the component's lifetime and never reset here, so the sword bonus only grows
    /// until it reaches the cap.
    /// </summary>
    private int scaledSwordKillCount;

    private int warCryKillInterval;
    private float warCryBonus;

    private float risingFuryBonus;
    private float risingFuryCriticalChance;

    private int warCryKillCount = 0;

    private float ancientPillageChance;
    private int ancientPillageCoinMultiplier;

    private float hullbreakerThreshold;
    private float hullbreakerBonus;

    /// <summary>
    /// Non-null while a rage coroutine is running; the ??= in TalismanOfRage uses it to keep rage
    /// from stacking.
    /// </summary>
    private Coroutine RageCR;

    private int attackCount = 0;

    protected override void Start()
    {
        base.Start();

        talismanOfRageInterval = GetBlessingValue(BlessingType.TalismanOfRage, 0, 5);
        talismanOfRageChance = GetBlessingValue(BlessingType.TalismanOfRage, 1, 30);
        talismanOfRageBonus = GetBlessingValue(BlessingType.TalismanOfRage, 2, 50);
        talismanOfRageDuration = GetBlessingValue(BlessingType.TalismanOfRage, 3, 3);

        quickstepBootsBonus = GetBlessingValue(BlessingType.QuickstepBoots);

        scaledSwordBonus = GetBlessingValue(BlessingType.Barbarian_ScaledSword);

        warCryKillInterval = Mathf.RoundToInt(GetBlessingValue(BlessingType.Barbarian_WarCry, 0, 10));
        warCryBonus = GetBlessingValue(BlessingType.Barbarian_WarCry, 1, 5);

        risingFuryBonus = GetBlessingValue(BlessingType.Barbarian_RisingFury);

        ancientPillageChance = GetBlessingValue(BlessingType.Barbarian_AncientPillage, 0, 50f);
        ancientPillageCoinMultiplier = 3;

        // Stored as a fraction of max HP: a value of 75 becomes 0.75, so against a target with 200
        // max HP, Hullbreaker applies only while HP is above 150.
        hullbreakerThreshold = GetBlessingValue(BlessingType.Barbarian_Hullbreaker, 0, MaxScaledSwordBonus) / 100;
        hullbreakerBonus = GetBlessingValue(BlessingType.Barbarian_Hullbreaker, 1, 50);

        // Applied once here, after base.Start, so the multipliers act on whatever moveSpeed and
        // weapon cooldown the base setup left.
        QuickstepBoots();
    }

    public override void OnSessionStart()
    {
        base.OnSessionStart();

        TalismanOfRage();
    }

    public override void Hit()
    {
        base.Hit();

        // Incremented before CrimsonGrips checks it, so the wave fires on swings 3, 6, 9 and so
        // on.
        ++attackCount;

        CrimsonGrips();
    }

    public override void GiveDamage(Attacker attacker, IDamagable damagable)
    {
        bool usedRisingFury = HasBlessing(BlessingType.Barbarian_RisingFury);
        // The accumulated Rising Fury chance is added to the weapon's own; for example, 0.1 base
        // plus 0.2 stacked gives a 30 percent roll.
        bool isCritical = Random.Range(0f, 1f) <= weapon.criticalChance + risingFuryCriticalChance;

        if (isCritical)
        {
            risingFuryCriticalChance = 0;
        }
        else if (usedRisingFury)
        {
            // Each non-critical hit raises the extra chance by the bonus percent, capped at 1;
            // with a bonus of 10, three non-crits in a row add 0.3.
            risingFuryCriticalChance = Mathf.Min(1, risingFuryCriticalChance + risingFuryBonus / 100);

            UseBlessing(BlessingType.Barbarian_RisingFury);
        }

        int dmg = CalculateDamage(isCritical);

        // Decided against HP before damage is dealt, and recomputed after each multiplier, so the
        // kill-triggered blessings below match the final damage.
        bool willKill = dmg >= damagable.HP;

        if (HasBlessing(BlessingType.Barbarian_Hullbreaker) && damagable.HP > damagable.maxHP * hullbreakerThreshold)
        {
            // A bonus of 50 turns 40 damage into 60.
            dmg = Mathf.RoundToInt(dmg * ((100 + hullbreakerBonus) / 100f));

            UseBlessing(BlessingType.Barbarian_Hullbreaker);

            willKill = dmg >= damagable.HP;
        }

        if (HasBlessing(BlessingType.Barbarian_ScaledSword) && scaledSwordKillCount > 0)
        {
            // Per-kill bonus times kills, capped: 10 per kill over 9 kills gives 90, clamped to
            // 75, so 40 damage becomes 70.
            float totalBonus = Mathf.Min(MaxScaledSwordBonus, scaledSwordBonus * scaledSwordKillCount);
            dmg = Mathf.RoundToInt(dmg * ((100 + totalBonus) / 100f));

            UseBlessing(BlessingType.Barbarian_ScaledSword);

            willKill = dmg >= damagable.HP;
        }

        damagable.GetDamage(attacker, dmg, isCritical);

        GameEvents.CombatEvents.HeroDamage?.Invoke(this, dmg);

        // Any kill advances the sword and war cry counters; only critical kills also roll Ancient
        // Pillage.
        if (willKill)
        {
            scaledSwordKillCount++;

            WarCry();

            if (isCritical)
            {
                AncientPillage(damagable);
            }
        }
    }

    public void TalismanOfRage()
    {
        if (!HasBlessing(BlessingType.TalismanOfRage)) return;

        // The coroutine starts only when none is already running.
        OverTimeEffect(talismanOfRageInterval, talismanOfRageChance, () => RageCR ??= StartCoroutine(RageOfTalisman()));
    }

    public IEnumerator RageOfTalisman()
    {
        UseBlessing(BlessingType.TalismanOfRage);

        // The bonuses are computed once as absolute amounts and subtracted again after the
        // duration, so the revert removes exactly what was added and leaves any other changes made
        // meanwhile in place.
        float percentage = talismanOfRageBonus / 100f;
        float damageBonus = weapon.damage * percentage;
        float attackSpeedBonus = weapon.attackCooldown * percentage;
        float moveSpeedBonus = moveSpeed * percentage;

        weapon.damage += damageBonus;
        // A lower cooldown means faster attacks; a bonus of 50 halves the cooldown for the
        // duration.
        weapon.attackCooldown -= attackSpeedBonus;
        moveSpeed += moveSpeedBonus;

        ShaderEffect(InnerOutlineAlpha, 0, 1, 0.25f);

        yield return new WaitForSeconds(talismanOfRageDuration);

        weapon.damage -= damageBonus;
        weapon.attackCooldown += attackSpeedBonus;
        moveSpeed -= moveSpeedBonus;

        ShaderEffect(InnerOutlineAlpha, 1, 0, 0.25f);

        // Cleared so that the next trigger can start a new rage.
        RageCR = null;
    }

    public void CrimsonGrips()
    {
        if (attackCount % 3 != 0) return;

        if (!HasBlessing(BlessingType.CrimsonGrips)) return;

        UseBlessing(BlessingType.CrimsonGrips);

        GameObject weaponWave = Instantiate(bloodWave, transform.position, Quaternion.identity);
        weaponWave.GetComponent<ProjectileCollider>().Play(this, moveDirection, Ease.Linear);
        weaponWave.GetComponent<ParticleSpriteAnimator>().Play();
    }

    public void QuickstepBoots()
    {
        if (!HasBlessing(BlessingType.QuickstepBoots)) return;

        // With a bonus of 20, speed becomes 1.2 times and cooldown 0.8 times their current values.
        moveSpeed *= (100f + quickstepBootsBonus) / 100f;
        weapon.attackCooldown *= (100f - quickstepBootsBonus) / 100f;
    }

    public void WarCry()
    {
        if (!HasBlessing(BlessingType.Barbarian_WarCry)) return;
        // Keeps the modulo below from dividing by zero.
        if (warCryKillInterval <= 0) return;

        warCryKillCount++;
        // With an interval of 10, kills 10, 20, 30 and so on trigger the buff.
        if (warCryKillCount % warCryKillInterval != 0) return;

        UseBlessing(BlessingType.Barbarian_WarCry);

        GameEvents.CombatEvents.HeroCombatSpeedBuff?.Invoke(warCryBonus, warCryBonus);
    }

    private void AncientPillage(IDamagable damagable)
    {
        if (!HasBlessing(BlessingType.Barbarian_AncientPillage)) return;
        // Chests never trigger the extra coins.
        if (damagable is Chest) return;

        if (!KExtensions.PercentageLuck(ancientPillageChance)) return;

        UseBlessing(BlessingType.Barbarian_AncientPillage);

        // The multiplier minus one gives the number of coins dropped here, so 3 yields two; Max
        // keeps a multiplier below 1 from producing a negative loop count.
        int extraCoins = Mathf.Max(0, ancientPillageCoinMultiplier - 1);

        for (int i = 0; i < extraCoins; i++)
        {
            CoinDropManager.Instance.DropCoin(transform.position, false);
        }
    }
}
