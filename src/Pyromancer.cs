/*
 * Runs a ranged hero that fires pooled fireballs and adds optional blessings on top: timed radial
 * pulses, an aura that damages nearby mobs, burn damage over time, extra shots and explosions on
 * kills, and session time extensions after enough kills. Start reads the blessing values once and
 * subscribes to mob-marked events. OnSessionStart launches the coroutine of each owned blessing,
 * and OnSessionEnd stops them and clears all per-fireball and burning state. Fireball hits run
 * through GiveFireballDamage, which scales damage per projectile, fires kill effects and feeds
 * Flamekeeper.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class Pyromancer : RangedHero
{
    // Minimum tick time
    private const float IgniteTickInterval = 0.25f;

    // Share of max health dealt over the whole burn.
    private const float IgniteTotalHealthDamageRatio = 0.75f;
    /// <summary>
    /// Caps how many times per session Flamekeeper may extend the session; the counter behind it is
    /// reset in OnSessionStart.
    /// </summary>
    private const int MaxFlamekeeperDurationExtensions = 3;
    /// <summary>
    /// Upper bound on the stored hit count of one fireball, so both the Hungry Flame damage bonus
    /// and its scale growth stop rising after this many hits.
    /// </summary>
    private const int MaxHungryFlameStacks = 20;
    /// <summary>
    /// These blessing settings are filled once in Start. The two chances are percentages handed to
    /// PercentageLuck, and the two damage multipliers are 0-1 fractions.
    /// </summary>
    private float flamePulseInterval;
    private float flamePulseDamageMultiplier;
    private float growingFlameDamageMultiplier;
    private float combustionChance;
    private float igniteInterval;
    private float igniteDuration;
    /// <summary>
    /// Number of qualifying kills needed for one session extension. It is rounded from the blessing
    /// value, so 9.6 becomes 10.
    /// </summary>
    private int flamekeeperKillInterval;
    private float flamekeeperDurationBonus;
    private float cursedFireChance;
    private float hungryFlameGrowthPercent;
    /// <summary>
    /// Qualifying kills since the last extension; reset to 0 on each extension and at session
    /// start.
    /// </summary>
    private int flamekeeperKillCount;
    private int flamekeeperDurationExtensionCount;

    /// <summary>
    /// Overwritten in Start by the Scorching Aura blessing value, so the serialized value only
    /// holds until then.
    /// </summary>
    [SerializeField] private float scorchingAuraRadius;
    [SerializeField] private GameObject scorchingAuraEffect;
    /// <summary>
    /// Marks fireballs spawned by Flame Pulse or Growing Flame. A key here scales that fireball's
    /// damage and also keeps it from triggering Growing Flame or Combustion, so extra shots cannot
    /// chain.
    /// </summary>
    private readonly Dictionary<ProjectileCollider, float> modifiedFireballDamageMultipliers = new Dictionary<ProjectileCollider, float>();
    /// <summary>
    /// Hits landed per pooled fireball, used by Hungry Flame; entries are cleared when the
    /// projectile is fired again.
    /// </summary>
    private readonly Dictionary<ProjectileCollider, int> hungryFlameHitCounts = new Dictionary<ProjectileCollider, int>();
    /// <summary>
    /// HashSet.Add returns false for a fireball already present, so each source fireball spawns at
    /// most one Growing Flame shot.
    /// </summary>
    private readonly HashSet<ProjectileCollider> growingFlameTriggeredFireballs = new HashSet<ProjectileCollider>();
    /// <summary>
    /// Reused buffer that receives the mobs in aura range on each tick.
    /// </summary>
    private readonly List<Mob> auraMobs = new List<Mob>();
    /// <summary>
    /// burningMobs and burningEndTimes are kept in step: AddBurningMob writes both, and
    /// RemoveBurningMobAt and ClearBurningMobs remove from both.
    /// </summary>
    private readonly List<Mob> burningMobs = new List<Mob>();
    private readonly Dictionary<Mob, float> burningEndTimes = new Dictionary<Mob, float>();
    /// <summary>
    /// A null handle means that coroutine is not running; OnSessionEnd stops each running one and
    /// nulls it.
    /// </summary>
    private Coroutine flamePulseCR;
    private Coroutine scorchingAuraCR;
    private Coroutine igniteCR;
    private Coroutine igniteDamageCR;
    protected override void Start()
    {
        base.Start();

        flamePulseInterval = GetBlessingValue(BlessingType.Pyromancer_FlamePulse, 0, 3f);
        // GetPercentageMultiplier turns an authored 40 into 0.4.
        flamePulseDamageMultiplier = GetPercentageMultiplier(BlessingType.Pyromancer_FlamePulse, 1, 40f);
        growingFlameDamageMultiplier = GetPercentageMultiplier(BlessingType.Pyromancer_GrowingFlame, 0, 50f);
        scorchingAuraRadius = GetBlessingValue(BlessingType.Pyromancer_ScorchingAura, 0, 1f);
        combustionChance = GetBlessingValue(BlessingType.Pyromancer_Combustion, 0, 25f);
        igniteInterval = GetBlessingValue(BlessingType.Pyromancer_Ignite, 0, 1f);
        igniteDuration = GetBlessingValue(BlessingType.Pyromancer_Ignite, 1, 3f);
        flamekeeperKillInterval = Mathf.RoundToInt(GetBlessingValue(BlessingType.Pyromancer_Flamekeeper, 0, 10f));
        flamekeeperDurationBonus = GetBlessingValue(BlessingType.Pyromancer_Flamekeeper, 1, 2f);
        cursedFireChance = GetBlessingValue(BlessingType.Pyromancer_CursedFire, 0, 30f);
        hungryFlameGrowthPercent = GetBlessingValue(BlessingType.Pyromancer_HungryFlame, 0, 5f);

        // Unsubscribed in OnDestroy so a destroyed hero stops receiving mark events.
        GameEvents.CombatEvents.MobMarked += OnMobMarked;
    }

    protected override void OnDestroy()
    {
        GameEvents.CombatEvents.MobMarked -= OnMobMarked;

        base.OnDestroy();
    }

    public override void OnSessionStart()
    {
        base.OnSessionStart();

        // Resetting here makes the extension cap and the kill interval apply per session.
        flamekeeperKillCount = 0;
        flamekeeperDurationExtensionCount = 0;

        // Each of these starts its coroutine only if the hero owns the matching blessing.
        FlamePulse();
        ScorchingAura();
        Ignite();
    }

    public override void OnSessionEnd()
    {
        base.OnSessionEnd();

        if (flamePulseCR != null)
        {
            StopCoroutine(flamePulseCR);
            flamePulseCR = null;
        }

        if (scorchingAuraCR != null)
        {
            // The aura coroutine turned this effect on, so it is hidden here when the coroutine
            // stops.
            scorchingAuraEffect.SetActive(false);
            StopCoroutine(scorchingAuraCR);
            scorchingAuraCR = null;
        }

        if (igniteCR != null)
        {
            StopCoroutine(igniteCR);
            igniteCR = null;
        }

        if (igniteDamageCR != null)
        {
            StopCoroutine(igniteDamageCR);
            igniteDamageCR = null;
        }

        // Turns off the burn visuals of any still-burning mobs before the lists are emptied.
        ClearBurningMobs();
        modifiedFireballDamageMultipliers.Clear();
        growingFlameTriggeredFireballs.Clear();
        hungryFlameHitCounts.Clear();
    }

    public override void OnMobDied(Mob mob)
    {
        base.OnMobDied(mob);

        // Drops a dead mob from the burn list right away instead of waiting for the next burn tick
        // to notice.
        RemoveBurningMob(mob);
    }

    public override void Shoot()
    {
        // Play attack SFX
        AudioManager.Play(weapon.attackSFX.clip, AudioType.Gameplay, weapon.attackSFX.volume, false, RandomPitch.Low, weapon.attackSFX.priority, false);

        // Fires along moveDirection, which the wait state points at the current target.
        ShootFireball(moveDirection);
    }

    public override void GiveDamage(Attacker attacker, IDamagable damagable)
    {
        base.GiveDamage(attacker, damagable);
    }

    public override void GiveDamage(Attacker attacker, IDamagable damagable, int damage)
    {
        // Checked before the base call because dealing the damage lowers HP: HP 30 and damage 30
        // gives true.
        bool willKill = damage >= damagable.HP;

        base.GiveDamage(attacker, damagable, damage);

        // Lets non-fireball damage, such as Scorching Aura ticks, count toward Flamekeeper.
        Flamekeeper(willKill, damagable);
    }

    public override void GiveProjectileDamage(ProjectileCollider projectile, Mob mob)
    {
        // Hits on missing or dying mobs are ignored, so a mob already dying is not damaged or
        // counted as a kill again.
        if (mob == null || mob.currentState == UnitState.Die)
            return;

        GiveFireballDamage(projectile, mob);
    }

    private void GiveFireballDamage(ProjectileCollider projectile, IDamagable damagable)
    {
        // weapon.criticalChance is compared with a 0-1 roll, so 0.2 makes about one hit in five
        // critical.
        bool isCritical = UnityEngine.Random.Range(0f, 1f) <= weapon.criticalChance;
        int damage = CalculateDamage(isCritical);

        // Extra shots deal a fraction of a normal hit: 10 × 0.4 gives 4, and 2 × 0.2 rounds to 0
        // and is raised to 1.
        if (modifiedFireballDamageMultipliers.TryGetValue(projectile, out float multiplier))
        {
            // Modified fireballs carry their own damage setting; the hero needs to preserve it.
            damage = Mathf.Max(1, Mathf.RoundToInt(damage * multiplier));
        }

        if (HasBlessing(BlessingType.Pyromancer_HungryFlame))
        {
            damage = ApplyHungryFlame(projectile, damage);
        }

        // Decided after all scaling but before the damage is applied, so the kill effects below
        // use the final number.
        bool willKill = damage >= damagable.HP;

        // Only a normal fireball that lands a killing hit triggers this, and only the first time
        // for that projectile.
        if (!modifiedFireballDamageMultipliers.ContainsKey(projectile)
            && willKill
            && HasBlessing(BlessingType.Pyromancer_GrowingFlame)
            && growingFlameTriggeredFireballs.Add(projectile))
        {
            UseBlessing(BlessingType.Pyromancer_GrowingFlame);

            // The extra shot is spawned as soon as the source fireball deals killing damage.
            Vector3 spawnPosition = (damagable as MonoBehaviour).transform.position;
            // A random direction from the unit square, normalized; the extra shot starts at the
            // victim's position.
            Vector2 randomDirection = new Vector2(Random.Range(-1f, 1f), Random.Range(-1f, 1f)).normalized;
            ShootModifiedFireball(spawnPosition, randomDirection, growingFlameDamageMultiplier);
        }

        // Combustion follows the same rules of a normal fireball and a killing hit, skips chests,
        // and reuses the killing hit's damage for the explosion.
        if (!modifiedFireballDamageMultipliers.ContainsKey(projectile) && willKill
            && damagable is Mob sourceMob && !(sourceMob is Chest))
        {
            TryCombustion(sourceMob.transform.position, damage);
        }

        // The damage lands after the kill effects are spawned, while the victim's position is
        // still valid.
        damagable.GetDamage(this, damage, isCritical);

        GameEvents.CombatEvents.HeroDamage?.Invoke(this, damage);

        // Fireball kills count toward Flamekeeper here because this path bypasses the GiveDamage
        // override.
        Flamekeeper(willKill, damagable);
    }

    private int ApplyHungryFlame(ProjectileCollider projectile, int damage)
    {
        // TryGetValue leaves hitCount at 0 on a fireball's first hit, so that hit gets no bonus.
        hungryFlameHitCounts.TryGetValue(projectile, out int hitCount);

        // Hungry Flame caps its growth at 20 previous hits.
        int boundedHitCount = Mathf.Min(hitCount, MaxHungryFlameStacks);

        // With 5% growth and 3 earlier hits, a 100 damage hit becomes 100 × (1 + 15/100) = 115.
        if (boundedHitCount > 0)
        {
            UseBlessing(BlessingType.Pyromancer_HungryFlame);
            damage = Mathf.RoundToInt(damage * (1f + (boundedHitCount * hungryFlameGrowthPercent / 100f)));
        }

        // The stored count is capped too, so with 5% growth the scale tops out at 1 + 20 × 5/100 =
        // twice the base size.
        int nextHitCount = Mathf.Min(hitCount + 1, MaxHungryFlameStacks);
        hungryFlameHitCounts[projectile] = nextHitCount;

        if (projectile != null)
        {
            // Scale is computed from BaseScale each hit instead of multiplying the current scale,
            // so growth never compounds.
            projectile.transform.localScale = projectile.BaseScale * (1f + (nextHitCount * hungryFlameGrowthPercent / 100f));
        }

        return damage;
    }
    
    private void ShootFireball(Vector2 direction)
    {
        // Pooled projectile: the clears below include the damage multiplier, so a reused former
        // extra shot acts as a normal fireball again.
        ProjectileCollider projectile = PoolManager.instance.PyromancerFireball.GetObjFromPool<ProjectileCollider>();

        // Reset blessing per-fireball state in case this pooled object was used before.
        modifiedFireballDamageMultipliers.Remove(projectile);
        growingFlameTriggeredFireballs.Remove(projectile);
        hungryFlameHitCounts.Remove(projectile);

        projectile.gameObject.SetActive(true);
        projectile.Play(this, direction, DG.Tweening.Ease.Linear);
    }

    private void ShootModifiedFireball(Vector3 position, Vector2 direction, float damageMultiplier)
    {
        ProjectileCollider projectile = PoolManager.instance.PyromancerFireball.GetObjFromPool<ProjectileCollider>();

        // Clear per-fireball state left from a previous use before activation.
        growingFlameTriggeredFireballs.Remove(projectile);
        hungryFlameHitCounts.Remove(projectile);

        projectile.gameObject.SetActive(true);
        projectile.Play(this, direction, position, DG.Tweening.Ease.Linear);

        // Set after Play and clamped to 0-1, so an extra shot never deals more than a normal hit;
        // any older value for this pooled object is overwritten.
        modifiedFireballDamageMultipliers[projectile] = Mathf.Clamp01(damageMultiplier);
    }

    private void TryCombustion(Vector3 position, int damage)
    {
        if (!HasBlessing(BlessingType.Pyromancer_Combustion))
            return;

        // combustionChance is a percentage, for example 25 for one kill in four on average.
        if (!KExtensions.PercentageLuck(combustionChance, 0f))
            return;

        AreaDamageEffect explosion = PoolManager.instance.GetCombustionExplosion();

        // If the pool returns no explosion, nothing happens and the blessing is not marked as
        // used.
        if (explosion == null)
            return;

        UseBlessing(BlessingType.Pyromancer_Combustion);

        explosion.gameObject.SetActive(true);
        // The explosion is lifted half a unit above the kill position.
        explosion.Play(this, position + Vector3.up * 0.5f, damage);
    }

    private void FlamePulse()
    {
        if (!HasBlessing(BlessingType.Pyromancer_FlamePulse))
            return;

        flamePulseCR = StartCoroutine(FlamePulseCR());
    }

    private IEnumerator FlamePulseCR()
    {
        while (true)
        {
            // Waits before firing, so the first pulse comes one interval after the session starts.
            yield return new WaitForSeconds(flamePulseInterval);
            UseBlessing(BlessingType.Pyromancer_FlamePulse);

            for (int i = 0; i < 8; i++)
            {
                // Eight shots at 45° steps cover 0°, 45° and so on up to 315°, a full ring from
                // just above the hero.
                float angle = i * 45f * Mathf.Deg2Rad;

                // Flame Pulse uses the reusable modified-fireball path with a fixed percentage of base damage.
                ShootModifiedFireball(transform.position + Vector3.up * 0.3f, 
                    new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)), 
                    flamePulseDamageMultiplier);
            }
        }
    }

    // Blessing percentage values are authored as 0-100, damage multipliers use 0-1.
    private float GetPercentageMultiplier(BlessingType type, int valueIndex, float fallbackPercentage)
    {
        // Divides the authored value by 100 and clamps it: 40 gives 0.4, and 150 gives 1.
        return Mathf.Clamp01(GetBlessingValue(type, valueIndex, fallbackPercentage) / 100f);
    }

    private void ScorchingAura()
    {
        if (!HasBlessing(BlessingType.Pyromancer_ScorchingAura))
            return;

        scorchingAuraCR = StartCoroutine(ScorchingAuraCR());
    }

    private IEnumerator ScorchingAuraCR()
    {
        scorchingAuraEffect.SetActive(true);

        while (true)
        {
            // The visual ring should persist; only its damage ticks use the half-second cadence.
            yield return new WaitForSeconds(0.5f);

            // Mobs within scorchingAuraRadius of the hero are written into the reused auraMobs
            // list.
            Radar.GetEnemiesInRangeIsometric(transform.position, scorchingAuraRadius, auraMobs);

            if (auraMobs.Count == 0)
                continue;

            foreach (Mob mob in auraMobs)
            {
                if (mob == null || !mob.gameObject.activeSelf)
                    continue;

                // Each tick deals a sixth of weapon damage, truncated: 20 / 6 = 3.33 gives 3, and
                // 5 / 6 gives 0. It goes through GiveDamage, so aura kills count for Flamekeeper.
                GiveDamage(this, mob, (int)(weapon.damage / 6f));
            }
        }
    }
    
    private void Ignite()
    {
        if (!HasBlessing(BlessingType.Pyromancer_Ignite))
            return;

        igniteCR = StartCoroutine(IgniteCR());
        // The damage coroutine runs apart from the target picker, so mobs keep burning between
        // picks.
        EnsureIgniteDamageRunning();
    }

    private IEnumerator IgniteCR()
    {
        while (true)
        {
            yield return new WaitForSeconds(igniteInterval);

            // A random pick may be a boss, a chest or a dying mob; then this interval passes with
            // no new burn.
            Mob mob = Radar.GetRandomEnemy();

            if (!CanBurn(mob))
                continue;

            UseBlessing(BlessingType.Pyromancer_Ignite);
            // A mob that is already burning keeps its original end time.
            AddBurningMob(mob);
        }
    }

    private IEnumerator IgniteDamageCR()
    {
        while (true)
        {
            yield return new WaitForSeconds(IgniteTickInterval);

            if (burningMobs.Count == 0)
                continue;

            // With a 3 second duration and 0.25 second ticks this gives 12 ticks; the floor of 1
            // covers durations shorter than one tick.
            float igniteTickCount = Mathf.Max(1f, igniteDuration / IgniteTickInterval);
            float damage = 0f;

            // The tick count follows the blessing's configured duration.
            for (int i = burningMobs.Count - 1; i >= 0; i--)
            {
                // The loop runs backward so RemoveBurningMobAt does not shift entries still to be
                // visited.
                Mob mob = burningMobs[i];

                if (!CanBurn(mob))
                {
                    RemoveBurningMobAt(i);
                    continue;
                }

                // Expired mobs are removed before they take damage, so no tick lands past the end
                // time.
                if (burningEndTimes.TryGetValue(mob, out float endTime) && Time.time >= endTime)
                {
                    RemoveBurningMobAt(i);
                    continue;
                }

                // Damage follows max health: with maxHP 200 and 12 ticks each tick deals 12.5,
                // totalling 150, or 75%.
                damage = Mathf.Max(1f, mob.maxHP * IgniteTotalHealthDamageRatio / igniteTickCount);
                // The float damage goes to the mob; the rounded copy is only for the HeroDamage
                // event.
                int damageAmount = Mathf.RoundToInt(damage);
                bool willKill = damage >= mob.HP;

                mob.GetDamage(this, damage, false);

                GameEvents.CombatEvents.HeroDamage?.Invoke(this, damageAmount);

                Flamekeeper(willKill, mob);
            }
        }
    }

    private void Flamekeeper(bool willKill, IDamagable damagable)
    {
        if (!willKill)
            return;

        if (!HasBlessing(BlessingType.Pyromancer_Flamekeeper))
            return;

        // A zero or negative interval or bonus turns Flamekeeper off even when the blessing is
        // owned.
        if (flamekeeperKillInterval <= 0 || flamekeeperDurationBonus <= 0f)
            return;

        // After three extensions kills stop being counted for the rest of the session.
        if (flamekeeperDurationExtensionCount >= MaxFlamekeeperDurationExtensions)
            return;

        Mob mob = damagable as Mob;

        if (mob == null || mob is Chest)
            return;

        flamekeeperKillCount++;

        // With an interval of 10, the tenth qualifying kill triggers an extension and the count
        // restarts from 0.
        if (flamekeeperKillCount < flamekeeperKillInterval)
            return;

        flamekeeperKillCount = 0;
        flamekeeperDurationExtensionCount++;
        UseBlessing(BlessingType.Pyromancer_Flamekeeper);

        GameEvents.GameplayEvents.SessionDurationExtended?.Invoke(flamekeeperDurationBonus);
    }

    private void OnMobMarked(Mob mob)
    {
        if (!HasBlessing(BlessingType.Pyromancer_CursedFire))
            return;

        if (!CanBurn(mob))
            return;

        // cursedFireChance is a percentage, applied once per marked mob.
        if (!KExtensions.PercentageLuck(cursedFireChance, 0f))
            return;

        UseBlessing(BlessingType.Pyromancer_CursedFire);
        // Needed because without Ignite nothing else would start the burn damage ticks.
        EnsureIgniteDamageRunning();
        AddBurningMob(mob);
    }

    private void EnsureIgniteDamageRunning()
    {
        // Cursed Fire can burn mobs before Ignite owns the roaming burn target.
        if (igniteDamageCR != null)
            return;

        // Started at most once per session; OnSessionEnd nulls the handle so the next session can
        // start it again.
        igniteDamageCR = StartCoroutine(IgniteDamageCR());
    }

    private void AddBurningMob(Mob mob)
    {
        if (!CanBurn(mob))
            return;

        // Duplicates are rejected, so an already burning mob's timer is not extended.
        if (burningMobs.Contains(mob))
            return;

        burningMobs.Add(mob);
        // A mob added at time 10 with a 3 second duration stops burning at 13; the end time is
        // never under one tick.
        burningEndTimes[mob] = Time.time + Mathf.Max(IgniteTickInterval, igniteDuration);
        SetBurnEffect(mob, true);
    }

    private static bool CanBurn(Mob mob)
    {
        // Bosses and chests never burn, nor do dying or inactive mobs.
        return mob != null && !(mob is BossBase) && !(mob is Chest) && mob.currentState != UnitState.Die && mob.gameObject.activeSelf;
    }

    private void RemoveBurningMob(Mob mob)
    {
        int index = burningMobs.IndexOf(mob);

        if (index < 0)
            return;

        RemoveBurningMobAt(index);
    }

    private void RemoveBurningMobAt(int index)
    {
        Mob mob = burningMobs[index];
        // Visuals go off first while the mob reference is still at this index.
        SetBurnEffect(mob, false);
        burningEndTimes.Remove(mob);
        burningMobs.RemoveAt(index);
    }

    private void ClearBurningMobs()
    {
        for (int i = burningMobs.Count - 1; i >= 0; i--)
        {
            SetBurnEffect(burningMobs[i], false);
        }

        burningEndTimes.Clear();
        burningMobs.Clear();
    }

    private void SetBurnEffect(Mob mob, bool isActive)
    {
        // Mobs without a sprite renderer are skipped and get no burn visual.
        if (mob == null || mob.spriteRenderer == null)
            return;

        mob.SetBurnEffect(isActive);
    }
}
