/*
 * Ranged hero that fires pooled arrows and resolves each hit itself, so blessings can change
 * damage, add shots, drop coins, spawn chests and bounce arrows off kills. Shoot launches an arrow
 * and runs the per-shot blessings. Hits come back through GiveProjectileDamage into
 * GiveDamageInternal, which rolls crit and damage, judges the kill, and on a kill lets the arrow
 * ricochet. A per-arrow counter limits bounces and is reset each time a pooled arrow is fired.
 * Idle and attack state changes fade a ghost shader look in and out.
 */
using System.Collections.Generic;
using DG.Tweening;
using UnityEngine;
using Utils.PlayerAbilities;

public class Ranger : RangedHero
{
    /// <summary>
    /// Radius in world units around a killed mob that is searched for the next ricochet target.
    /// </summary>
    private const float RicochetSearchRadius = 2f;
    private static readonly int GhostBlend = Shader.PropertyToID("_GhostBlend");
    private static readonly int InnerOutline = Shader.PropertyToID("_InnerOutlineAlpha");
    [Header("Ranger Audio")]
    public SFX ricochetShotSFX;
    private float cleanShotBonus;
    private float executionChance;
    private float scavengerChance;
    private int treasureInstinctKillInterval;
    private int treasureInstinctKillCount;
    private int ricochetShotMaxCount;
    private float rangersCallChance;
    private float rapidReloadChance;
    private float rapidReloadCooldown;
    private int attackCount;
    /// <summary>
    /// Ricochet count per arrow instance; arrows are pooled, so Shoot and ShootRandomDir reset the
    /// entry each time an arrow is fired.
    /// </summary>
    private readonly Dictionary<ProjectileCollider, int> ricochetCounts = new Dictionary<ProjectileCollider, int>();
    private readonly List<Mob> ricochetTargets = new List<Mob>();

    protected override void Start()
    {
        base.Start();

        cleanShotBonus = GetBlessingValue(BlessingType.Ranger_CleanShot, 0f);
        executionChance = GetBlessingValue(BlessingType.Ranger_Execution, 0f);
        scavengerChance = GetBlessingValue(BlessingType.Ranger_Scavenger, 0f);
        treasureInstinctKillInterval = Mathf.RoundToInt(GetBlessingValue(BlessingType.Ranger_TreasureInstinct, 0f));
        ricochetShotMaxCount = Mathf.RoundToInt(GetBlessingValue(BlessingType.Ranger_RicochetShot, 0f));
        rangersCallChance = GetBlessingValue(BlessingType.Ranger_RangersCall, 0, 15);
        rapidReloadChance = GetBlessingValue(BlessingType.Ranger_RapidReload, 0, 20);
        rapidReloadCooldown = 0.05f;
    }

    public override void SetHeroStateToIdle()
    {
        base.SetHeroStateToIdle();
        // Fades the ghost look in while idle; BecomeVisible reverses it when attacking.
        BecomeInvisible();
    }

    public override void SetHeroStateToAttack()
    {
        base.SetHeroStateToAttack();
        BecomeVisible();
    }

    public override void GiveDamage(Attacker attacker, IDamagable damagable)
    {
        GiveDamageInternal(attacker, damagable);
    }

    private bool GiveDamageInternal(Attacker attacker, IDamagable damagable)
    {
        // A crit happens when the roll is at or below weapon.criticalChance, which is compared as
        // a 0–1 fraction.
        bool isCritical = Random.Range(0f, 1f) <= weapon.criticalChance;
        // Clean Shot applies only to a target at full HP, and CleanShot consumes the blessing use
        // itself.
        int damage = damagable.HP == damagable.maxHP && HasBlessing(BlessingType.Ranger_CleanShot) ? CleanShot(isCritical) : CalculateDamage(isCritical);
        if (damagable is not BossBase && HasBlessing(BlessingType.Ranger_Execution) && executionChance.PercentageLuck())
        {
            UseBlessing(BlessingType.Ranger_Execution);
            // Execution skips bosses and sets damage to one more than the truncated HP, which
            // always meets the kill check below; for example, HP 37.5 gives 38.
            damage = (int)damagable.HP + 1;
        }
        // The kill is judged before the damage is applied, so the coin drop and the return value
        // reflect HP at hit time.
        bool willKill = damage >= damagable.HP;
        if (willKill && HasBlessing(BlessingType.Ranger_Scavenger) && scavengerChance.PercentageLuck())
        {
            UseBlessing(BlessingType.Ranger_Scavenger);
            CoinDropManager.Instance.DropCoin(transform.position, false);
        }

        damagable.GetDamage(attacker, damage, isCritical);
        GameEvents.CombatEvents.HeroDamage?.Invoke(this, damage);

        Mob mob = damagable as Mob;
        if (willKill && mob != null && mob is not Chest)
        {
            TreasureInstinct();
        }

        // The return value lets GiveProjectileDamage start a ricochet only on a kill.
        return willKill;
    }

    public override int CalculateDamage(bool isCritical)
    {
        // Damage spreads ±10% around weapon.damage and a crit doubles it: damage 10 rolls 9–11, or
        // 18–22 on a crit, before rounding.
        return isCritical
            ? Mathf.RoundToInt(Random.Range(weapon.damage * 2f * 0.9f, weapon.damage * 2f * 1.1f))
            : Mathf.RoundToInt(Random.Range(weapon.damage * 0.9f, weapon.damage * 1.1f));
    }

    public override void Shoot()
    {
        attackCount++;
        AudioManager.Play(weapon.attackSFX.clip, AudioType.Gameplay, weapon.attackSFX.volume, false, RandomPitch.Low, weapon.attackSFX.priority, false);
        var arrow = PoolManager.instance.RangerArrows.GetObjFromPool<ProjectileCollider>();
        arrow.gameObject.SetActive(true);
        // Reset before Play, since a pooled arrow may still carry the count from an earlier
        // flight.
        ricochetCounts[arrow] = 0;
        arrow.Play(this, moveDirection, Ease.Linear);

        DoubleShot();

        RangersCall();

        RapidReload();
    }

    public void ShootRandomDir()
    {
        var arrow = PoolManager.instance.RangerArrows.GetObjFromPool<ProjectileCollider>();
        arrow.gameObject.SetActive(true);
        ricochetCounts[arrow] = 0;
        // Each direction component is drawn from -1 to 1, so this arrow flies in an arbitrary
        // direction rather than along moveDirection.
        arrow.Play(this, new Vector2(Random.Range(-1f, 1f), Random.Range(-1f, 1f)), Ease.Linear);
    }

    public void BecomeInvisible()
    {
        KillMaterialTweens();
        TweenMaterialFloat(GhostBlend, GetMaterialFloat(GhostBlend), 0.6f, 0.1f);
        TweenMaterialFloat(InnerOutline, GetMaterialFloat(InnerOutline), 1f, 0.1f);
    }

    public void BecomeVisible()
    {
        KillMaterialTweens();
        TweenMaterialFloat(GhostBlend, GetMaterialFloat(GhostBlend), 0f, 0.1f);
        TweenMaterialFloat(InnerOutline, GetMaterialFloat(InnerOutline), 0f, 0.1f);
    }

    public void DoubleShot()
    {
        if (!HasBlessing(BlessingType.Ranger_DoubleShot)) return;

        // attackCount rises by one per Shoot, so the extra arrow comes on shots 3, 6, 9 and so on.
        if (attackCount % 3 != 0) return;

        UseBlessing(BlessingType.Ranger_DoubleShot);
        ShootRandomDir();
    }

    private void RangersCall()
    {
        if (!HasBlessing(BlessingType.Ranger_RangersCall)) return;

        if (!rangersCallChance.PercentageLuck()) return;

        Mob enemy = Radar.GetRandomEnemy();
        if (enemy == null || enemy is Chest) return;

        UseBlessing(BlessingType.Ranger_RangersCall);

        // The arrow rain centres on a random non-chest enemy and uses the ArrowRain player
        // ability's radius.
        float radius = PlayerAbilityType.ArrowRain.GetRadius();
        GameEvents.CombatEvents.ArrowRainAttackRequested?.Invoke(enemy.transform.position, radius);
    }    
  
    private void RapidReload()
    {
        if (!HasBlessing(BlessingType.Ranger_RapidReload)) return;

        if (!rapidReloadChance.PercentageLuck()) return;

        UseBlessing(BlessingType.Ranger_RapidReload);
        // Moves the last attack time back by the cooldown minus 0.05 s; a 1 s cooldown shifts it
        // by 0.95 s. Max keeps the shift from going negative when the cooldown is under 0.05 s.
        lastAttackTime -= Mathf.Max(0f, weapon.attackCooldown - rapidReloadCooldown);
    }

    public int CleanShot(bool isCritical)
    {
        UseBlessing(BlessingType.Ranger_CleanShot);
        // cleanShotBonus is a percent, so a bonus of 25 multiplies damage by 1.25.
        return Mathf.RoundToInt(CalculateDamage(isCritical) * ((100 + cleanShotBonus) / 100));
    }

    private void TreasureInstinct()
    {
        if (!HasBlessing(BlessingType.Ranger_TreasureInstinct)) return;
        if (treasureInstinctKillInterval <= 0) return;

        treasureInstinctKillCount++;
        // The kill counter resets when it triggers, so an interval of 3 requests a wooden chest on
        // every third non-chest kill.
        if (treasureInstinctKillCount < treasureInstinctKillInterval) return;

        treasureInstinctKillCount = 0;
        UseBlessing(BlessingType.Ranger_TreasureInstinct);
        GameEvents.CombatEvents.TreasureChestSpawnRequested?.Invoke(ChestType.WoodenChest, transform.position);
    }

    public override void GiveProjectileDamage(ProjectileCollider projectile, Mob mob)
    {
        if (GiveDamageInternal(this, mob))
        {
            RicochetShot(projectile, mob);
        }
    }

    private void RicochetShot(ProjectileCollider projectile, Mob killedMob)
    {
        if (!HasBlessing(BlessingType.Ranger_RicochetShot)) return;
        if (projectile == null || killedMob == null) return;
        if (killedMob is Chest) return;
        if (ricochetShotMaxCount <= 0) return;

        ricochetCounts.TryGetValue(projectile, out int currentCount);
        if (currentCount >= ricochetShotMaxCount) return;

        Radar.GetEnemiesInRange(killedMob.transform.position, RicochetSearchRadius, ricochetTargets);
        // Walks backwards so RemoveAt skips no items, removing nulls, the mob just killed, chests,
        // and inactive or dying mobs.
        for (int i = ricochetTargets.Count - 1; i >= 0; i--)
        {
            Mob target = ricochetTargets[i];
            if (target == null || target == killedMob || target is Chest || !target.gameObject.activeSelf || target.currentState == UnitState.Die)
            {
                ricochetTargets.RemoveAt(i);
            }
        }

        if (ricochetTargets.Count == 0) return;

        Mob nextTarget = ricochetTargets[Random.Range(0, ricochetTargets.Count)];
        // The count rises only once a target is found, so with a maximum of 2 an arrow can bounce
        // twice.
        ricochetCounts[projectile] = currentCount + 1;
        UseBlessing(BlessingType.Ranger_RicochetShot);
        // Aims from the arrow's current position at the target's aimPos when it is set, and
        // otherwise at its transform position.
        Vector2 nextDir = ((nextTarget.aimPos != null ? nextTarget.aimPos.position : nextTarget.transform.position) - projectile.transform.position).normalized;
        projectile.Redirect(nextDir);
        PlayRicochetShotSFX();
    }

    private void PlayRicochetShotSFX()
    {
        // Without a clip the sound is skipped; the ricochet has already happened.
        if (ricochetShotSFX.clip == null) return;

        AudioManager.Play(ricochetShotSFX.clip, AudioType.Gameplay, ricochetShotSFX.volume, false, RandomPitch.Low, ricochetShotSFX.priority, false);
    }
}
