/*
 * Runs one party hero's combat loop: each frame Update gates on looting or the finale, drops a
 * target boss that has turned invulnerable, sets sprite sorting, and calls the state hook for
 * currentState, which subclasses override. Targeting first focuses a lone boss, then reuses or
 * refills the enemy list through Radar with a widening radius, and falls back to the nearest
 * tier-2 boss. Event handlers subscribed in Start and removed in OnDestroy apply buffs by changing
 * moveSpeed, weapon cooldown and critical chance in place, so timed buffs undo themselves by
 * division. Weapon damage and move speed are rebuilt from the party size, the current room and
 * ascension values when the hero wakes and when each session starts.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using DG.Tweening;
using DG.Tweening.Core;
using DG.Tweening.Plugins.Options;
using UnityEngine;
using Utils.Ascension;

public class Hero : Attacker
{
    private const float DefaultExpectedPlayerHitDamage = 25f;
    /// <summary>
    /// Damage scale by the count of non-None heroes in the party; the switch default means any
    /// party of four or more uses the four-hero value.
    /// </summary>
    private const float OneHeroPartyDamageMultiplier = 1f;
    private const float TwoHeroPartyDamageMultiplier = 0.92f;
    private const float ThreeHeroPartyDamageMultiplier = 0.82f;
    private const float FourHeroPartyDamageMultiplier = 0.75f;

    [Header("Hero Specs")]
    public HeroType unitType;
    [Header("References")]
    public HeroSpriteAnimator animator;
    public SpriteRenderer spriteRenderer;
    public GameObject floatingReference;
    [Header("Particles")]
    public ParticleSpriteAnimator levelUpParticle;
    public ParticleSpriteAnimator paladinDivineOathParticle;
    public ParticleSpriteAnimator paladinHolyPrecisionParticle;
    public ParticleSystem warHornParticle;
    [Header("Runtime")]
    public UnitState currentState;
    /// <summary>
    /// Cached target candidates kept between SetTarget calls; dead or disabled entries are pruned
    /// on each call, and OnMobDied removes the mob that died.
    /// </summary>
    protected List<Mob> enemyList = new List<Mob>();
    protected Mob currentTarget;
    /// <summary>
    /// Running percentage totals of permanent combat buffs; ApplyCombatSpeedBuff keeps each one at
    /// 100 or below.
    /// </summary>
    float combatMoveSpeedBonus;
    float combatAttackSpeedBonus;
    /// <summary>
    /// Sum of the animation bonuses of the timed buffs now running; it only affects animation
    /// speed.
    /// </summary>
    float temporaryCombatSpeedBonus;
    HeroWeaponPair weaponPair;
    public float moveSpeed = 0.25f;
    protected float lastAttackTime = -99;
    public float radarRadius = 2;
    protected Vector2 moveDirection = Vector2.zero;
    float targetSearchRadiusMultiplier = 1f;
    Tween floatingReferenceTween;
    MaterialPropertyBlock materialProperties;
    /// <summary>
    /// Speed captured once in Awake, before any bonus; RefreshScaledMoveSpeed rebuilds moveSpeed
    /// from it.
    /// </summary>
    float baseMoveSpeed;
    /// <summary>
    /// The base speed with only the ascension bonus applied, used to separate that bonus from the
    /// room and combat bonuses.
    /// </summary>
    float ascensionScaledMoveSpeed;
    /// <summary>
    /// Guards the capture so a second Awake never takes a buffed speed as the base.
    /// </summary>
    bool hasBaseMoveSpeed;
    /// <summary>
    /// Handle of the repeating effect coroutine, kept so OnSessionEnd can stop it.
    /// </summary>
    public Coroutine OverTimeCR;
    #region States
    /// <summary>
    /// Picks a target in this order: a lone boss, then a random pick from the pruned cached list,
    /// then Radar at the normal radius, then at three times it, then the nearest tier-2 boss;
    /// otherwise the hero clears its target and goes Idle. Radar is only queried when the cached
    /// list is empty after pruning, so a hero keeps picking among its old candidates while any
    /// remain.
    /// </summary>
    public void SetTarget()
    {
        if (TryFocusSoloBoss())
            return;

        // Remove invulnerable bosses from the list
        enemyList.RemoveAll(x => x == null || !x.isActiveAndEnabled || x.currentState == UnitState.Die || (x is BossBase bossBase && bossBase.IsInvulnerable));

        // With radarRadius 2 and a multiplier of 1.5 this is 3, and the widened search below uses
        // 9.
        float targetSearchRadius = GetTargetSearchRadius();

        //Extend the search
        if (enemyList.Count == 0)
            Radar.GetEnemiesInRange(transform.position, targetSearchRadius, enemyList);

        //Extend the search more(x 3 from default radius)
        if (enemyList.Count == 0)
        {
            Radar.GetEnemiesInRange(transform.position, targetSearchRadius * 3, enemyList);

            //Return if failed
            if (enemyList.Count == 0)
            {
                if (TryFindTier2BossTarget())
                    return;

                currentTarget = null;
                SetHeroStateToIdle();
                return;
            }                
        }

        //Random selection
        currentTarget = enemyList[UnityEngine.Random.Range(0, enemyList.Count)];
        // Facing comes from the target's aim point, not its root transform.
        moveDirection = (currentTarget.aimPos.position - transform.position).normalized;
    }

    /// <summary>
    /// Only applies during an active tier-2 boss fight; scans every current enemy for a live,
    /// vulnerable boss at ascension stage 2 and keeps the closest one by squared distance. On
    /// success the enemy list is replaced by that boss alone.
    /// </summary>
    bool TryFindTier2BossTarget()
    {
        if (!BossFightRuntime.IsActive ||
            BossFightRuntime.ActiveBossTier != BossFightTier.Tier2 ||
            EnemyExtension.currentEnemies == null)
            return false;

        BossBase selectedBoss = null;
        float selectedDistanceSqr = float.PositiveInfinity;

        foreach (Mob mob in EnemyExtension.currentEnemies)
        {
            if (mob is not BossBase boss ||
                !boss.isActiveAndEnabled ||
                boss.AscensionStage != 2 ||
                boss.IsInvulnerable ||
                boss.HP <= 0f ||
                boss.currentState == UnitState.Die ||
                boss.aimPos == null)
                continue;

            float distanceSqr = (boss.transform.position - transform.position).sqrMagnitude;
            // Using >= means the first boss found wins when two are the same distance away.
            if (distanceSqr >= selectedDistanceSqr)
                continue;

            selectedBoss = boss;
            selectedDistanceSqr = distanceSqr;
        }

        if (selectedBoss == null)
            return false;

        enemyList.Clear();
        enemyList.Add(selectedBoss);
        currentTarget = selectedBoss;
        moveDirection = (selectedBoss.aimPos.position - transform.position).normalized;
        return true;
    }

    /// <summary>
    /// Succeeds only when the fight's boss is alive, vulnerable and listed in currentEnemies, and
    /// every other listed enemy is null, disabled or dead. Any living add returns false, so heroes
    /// finish the adds before they lock onto the boss. On success the boss becomes the only
    /// candidate.
    /// </summary>
    bool TryFocusSoloBoss()
    {
        Mob boss = BossFightRuntime.Boss;
        if (!BossFightRuntime.IsActive ||
            boss == null ||
            !boss.isActiveAndEnabled ||
            boss.HP <= 0f ||
            boss.currentState == UnitState.Die ||
            (boss is BossBase bossBase && bossBase.IsInvulnerable))
            return false;

        List<Mob> allEnemies = EnemyExtension.currentEnemies;
        if (allEnemies == null || !allEnemies.Contains(boss))
            return false;

        foreach (Mob enemy in allEnemies)
        {
            if (enemy == null ||
                enemy == boss ||
                !enemy.isActiveAndEnabled ||
                enemy.HP <= 0f ||
                enemy.currentState == UnitState.Die)
                continue;

            return false;
            
        }

        enemyList.Clear();
        enemyList.Add(boss);
        currentTarget = boss;
        moveDirection = (boss.aimPos.position - transform.position).normalized;
        return true;
    }

    /// <summary>
    /// Returning to Idle means the next Update runs HeroState_Wait.
    /// </summary>
    public virtual void OnAttackEnd()
    {
        SetHeroStateToIdle();
    }
    #endregion States

    #region Time Based

    /// <summary>
    /// Sets up the hero's weapon from the configured entry for its hero type, then scales its
    /// damage and the move speed. RoyalGuard may have no entry and logs no warning; without weapon
    /// data the method returns before any scaling, leaving weapon unset.
    /// </summary>
    private void Awake()
    {
        if (!hasBaseMoveSpeed)
        {
            baseMoveSpeed = moveSpeed;
            ascensionScaledMoveSpeed = moveSpeed;
            hasBaseMoveSpeed = true;
        }

        // The null-conditional chain makes missing weapon data produce null here instead of
        // throwing.
        weaponPair = StateManager.HeroWeaponData?.heroWeapons?.FirstOrDefault(x => x.type == unitType);
        if (weaponPair?.weapon == null)
        {
            if (unitType != HeroType.RoyalGuard)
            {
                Debug.LogWarning($"{nameof(Hero)} {unitType} has no weapon data.");
            }
            return;
        }

        // The sound effects are assigned from the configured weapon after SetWeapon, so the hero's
        // weapon plays the same clips as the configured one.
        SetWeapon(weaponPair.weapon.Clone());
        weapon.attackSFX = weaponPair.weapon.attackSFX;
        weapon.hitSFX = weaponPair.weapon.hitSFX;
        RefreshScaledWeaponDamage();
        RefreshScaledMoveSpeed();
    }

    /// <summary>
    /// Every subscription here has a matching removal in OnDestroy, so a new event handler needs
    /// both. The room bonus is applied to moveSpeed after Awake's scaling; RefreshScaledMoveSpeed
    /// later keeps it as part of its bonus factor.
    /// </summary>
    protected virtual void Start()
    {
        GameEvents.GameplayEvents.SessionStarted += OnSessionStart;
        GameEvents.GameplayEvents.SessionEnded += OnSessionEnd;
        GameEvents.GameplayEvents.LootingDone += OnSessionEnd;

        GameEvents.CombatEvents.MobDied += OnMobDied;
        GameEvents.CombatEvents.ChestDestroyed += OnMobDied;
        GameEvents.CombatEvents.HeroCombatSpeedBuff += ApplyCombatSpeedBuff;
        GameEvents.CombatEvents.HeroTemporaryCombatSpeedBuff += ApplyTemporaryCombatSpeedBuff;
        GameEvents.CombatEvents.HeroDivineOathBuff += ApplyDivineOathBuff;
        GameEvents.CombatEvents.HeroCriticalChanceBuff += ApplyCriticalChanceBuff;
        GameEvents.GameplayEvents.ClearMobs += Delete;

        GameEvents.LevelUp += OnLevelUp;

        InitialParameters();
        ApplyRoomMoveSpeedBonus();
        StartFloatingReferenceTween();
    }

    protected virtual void OnDestroy()
    {
        KillFloatingReferenceTween();
        GameEvents.GameplayEvents.SessionStarted -= OnSessionStart;
        GameEvents.GameplayEvents.SessionEnded -= OnSessionEnd;
        GameEvents.GameplayEvents.LootingDone -= OnSessionEnd;

        GameEvents.CombatEvents.MobDied -= OnMobDied;
        GameEvents.CombatEvents.ChestDestroyed -= OnMobDied;
        GameEvents.CombatEvents.HeroCombatSpeedBuff -= ApplyCombatSpeedBuff;
        GameEvents.CombatEvents.HeroTemporaryCombatSpeedBuff -= ApplyTemporaryCombatSpeedBuff;
        GameEvents.CombatEvents.HeroDivineOathBuff -= ApplyDivineOathBuff;
        GameEvents.CombatEvents.HeroCriticalChanceBuff -= ApplyCriticalChanceBuff;
        GameEvents.GameplayEvents.ClearMobs -= Delete;

        GameEvents.LevelUp -= OnLevelUp;
    }

    /// <summary>
    /// Bobs the reference object 0.1 units up and back every 0.75 seconds without end. The previous
    /// tween is killed first so repeated calls don't stack, and OnKill clears the field when the
    /// object is destroyed.
    /// </summary>
    void StartFloatingReferenceTween()
    {
        if (floatingReference == null)
            return;

        KillFloatingReferenceTween();

        Transform referenceTransform = floatingReference.transform;
        floatingReferenceTween = referenceTransform
            .DOLocalMoveY(referenceTransform.localPosition.y + 0.1f, 0.75f)
            .SetLoops(-1, LoopType.Yoyo)
            .SetEase(Ease.InOutSine)
            .SetLink(floatingReference, LinkBehaviour.KillOnDestroy)
            .SetTarget(referenceTransform)
            .OnKill(() => floatingReferenceTween = null);
    }

    void KillFloatingReferenceTween()
    {
        floatingReferenceTween?.Kill();
        floatingReferenceTween = null;
    }

    protected virtual void Update()
    {
        // The first frame outside looting and the finale moves the hero to None and skips the
        // dispatch; on later frames currentState is None, which has no case in the switch, so
        // nothing runs.
        if (!SessionManager.IsLootingActive && !EndingFinaleRuntime.IsActive && currentState != UnitState.None)
        {
            SetHeroStateToNone();
            return;
        }

        // A chased boss that becomes invulnerable is dropped; only the Move state falls back to
        // Idle, and other states keep running.
        if (currentTarget is BossBase targetBoss && targetBoss.IsInvulnerable)
        {
            enemyList.Remove(currentTarget);
            currentTarget = null;
            if (currentState == UnitState.Move)
                SetHeroStateToIdle();
        }

        // Lower sprites draw in front: y = 1.5 gives -150 and y = -2 gives 200; the cast truncates
        // toward zero.
        spriteRenderer.sortingOrder = -(int)(transform.position.y * 100);

        switch (currentState)
        {
            case UnitState.Idle:
                HeroState_Wait();
                break;
            case UnitState.Patrol:
                HeroState_Patrol();
                break;
            case UnitState.Move:
                HeroState_Move();
                break;
            case UnitState.Attack:
                HeroState_Attack();
                break;
            case UnitState.GetHit:
                // GetHit, Die and Skill have no per-frame work here.
                break;
            case UnitState.Die:
                break;
            case UnitState.Skill:
                break;
        }
    }

    /// <summary>
    /// A level-up while the particle is still active is ignored, so overlapping level-ups don't
    /// restart it.
    /// </summary>
    public virtual void OnLevelUp()
    {
        if (levelUpParticle.gameObject.activeSelf) return;

        levelUpParticle.gameObject.SetActive(true);
        levelUpParticle.Play(levelUpParticle.transform.position);
    }

    /// <summary>
    /// Deactivating first hides the hero at once, because Destroy only takes effect at the end of
    /// the frame.
    /// </summary>
    public virtual void Delete()
    {
        gameObject.SetActive(false);
        Destroy(gameObject);
    }

    /// <summary>
    /// Also handles destroyed chests. The death may leave only the boss alive, so solo-boss focus
    /// is retried.
    /// </summary>
    public virtual void OnMobDied(Mob mob)
    {
        enemyList.Remove(mob);
        if (currentTarget == mob)
            currentTarget = null;

        TryFocusSoloBoss();
    }

    /// <summary>
    /// Party, room and ascension values may change between sessions, so damage and speed are
    /// rebuilt before the hero goes Idle.
    /// </summary>
    public virtual void OnSessionStart()
    {
        RefreshScaledWeaponDamage();
        RefreshScaledMoveSpeed();
        TryFocusSoloBoss();
        SetHeroStateToIdle();
    }

    /// <summary>
    /// Also runs when looting ends; stops the repeating effect started by OverTimeEffect.
    /// </summary>
    public virtual void OnSessionEnd()
    {
        SetHeroStateToNone();

        if (OverTimeCR != null)
        {
            StopCoroutine(OverTimeCR);
            OverTimeCR = null;
        }
    }

    public virtual void SetHeroStateToNone()
    {
        animator.Play(AnimationType.Idle, moveDirection);
        currentState = UnitState.None;
    }

    public virtual void SetHeroStateToIdle()
    {
        animator.Play(AnimationType.Idle, moveDirection);
        currentState = UnitState.Idle;
    }

    public virtual void SetHeroStateToMove()
    {
        animator.Play(AnimationType.Run, moveDirection);
        currentState = UnitState.Move;
    }

    /// <summary>
    /// Records when the attack state began.
    /// </summary>
    public virtual void SetHeroStateToAttack()
    {
        lastAttackTime = Time.time;
        animator.Play(AnimationType.Attack, moveDirection);
        currentState = UnitState.Attack;
    }

    /// <summary>
    /// The patrol point is chosen before the animation plays, so Walk faces the new moveDirection.
    /// </summary>
    public virtual void SetHeroStateToPatrol()
    {
        SetTargetPos(radarRadius);
        animator.Play(AnimationType.Walk, moveDirection);
        currentState = UnitState.Patrol;
    }

    public virtual void SetHeroStateToSkill()
    {
        return;
    }

    /// <summary>
    /// Each direction component is random in [-1, 1] and not normalized; it only sets the initial
    /// idle facing.
    /// </summary>
    public virtual void InitialParameters()
    {
        moveDirection = new Vector2(UnityEngine.Random.Range(-1f, 1f), UnityEngine.Random.Range(-1f, 1f));
        currentState = UnitState.None;
        animator.Play(AnimationType.Idle, moveDirection);
    }



    /// <summary>
    /// The 0.01 floor keeps the search radius positive.
    /// </summary>
    public void SetTargetSearchRadiusMultiplier(float multiplier)
    {
        targetSearchRadiusMultiplier = Mathf.Max(0.01f, multiplier);
    }

    protected float GetTargetSearchRadius()
    {
        return radarRadius * targetSearchRadiusMultiplier;
    }

    /// <summary>
    /// The bonus is a percentage: 20 gives moveSpeed × 1.2. It is applied once per Start.
    /// </summary>
    void ApplyRoomMoveSpeedBonus()
    {
        float moveSpeedBonus = StateManager.SessionData?.Bonuses.MoveSpeed ?? 0f;
        moveSpeed *= 1f + moveSpeedBonus / 100f;
    }

    /// <summary>
    /// Caps each bonus so its running total stays at or below 100: with a move total of 80, a
    /// request of 30 applies 20, and later requests apply nothing and are skipped. Each applied
    /// chunk multiplies, so two 50% move buffs give 1.5 × 1.5 = 2.25 times the speed. Cooldown is
    /// scaled by 1 - bonus/100 with a 0.01 floor, so a single 100% chunk leaves 1% of the cooldown.
    /// Negative bonuses fail the &gt; 0 check and change nothing.
    /// </summary>
    public void ApplyCombatSpeedBuff(float moveSpeedBonus, float attackSpeedBonus)
    {
        float appliedMoveSpeedBonus = Mathf.Min(moveSpeedBonus, 100f - combatMoveSpeedBonus);
        float appliedAttackSpeedBonus = Mathf.Min(attackSpeedBonus, 100f - combatAttackSpeedBonus);

        if (appliedMoveSpeedBonus > 0f)
        {
            combatMoveSpeedBonus += appliedMoveSpeedBonus;
            moveSpeed *= 1f + appliedMoveSpeedBonus / 100f;
        }

        if (appliedAttackSpeedBonus > 0f)
        {
            combatAttackSpeedBonus += appliedAttackSpeedBonus;
            weapon.attackCooldown *= Mathf.Max(0.01f, 1f - appliedAttackSpeedBonus / 100f);
        }

        UpdateCombatAnimationSpeed();
    }

    /// <summary>
    /// Animation speed follows the largest of the three bonuses, not their sum: totals of 30, 50
    /// and 20 give a 1.5× playback.
    /// </summary>
    protected void UpdateCombatAnimationSpeed()
    {
        float combatAnimationSpeedBonus = Mathf.Max(
            combatMoveSpeedBonus,
            combatAttackSpeedBonus,
            temporaryCombatSpeedBonus);
        animator.SetSpeedMultiplier(1f + combatAnimationSpeedBonus / 100f);
    }

    /// <summary>
    /// The war horn particle plays whenever the duration is positive, even if both bonuses are zero
    /// and no buff starts.
    /// </summary>
    void ApplyTemporaryCombatSpeedBuff(float moveSpeedBonus, float attackSpeedBonus, float duration)
    {
        if (duration <= 0f)
            return;

        PlayWarHornParticle();

        if (moveSpeedBonus <= 0f && attackSpeedBonus <= 0f)
            return;

        StartCoroutine(TemporaryCombatSpeedBuffCR(moveSpeedBonus, attackSpeedBonus, duration));
    }

    /// <summary>
    /// The multipliers are computed once and divided back out after the wait, which removes exactly
    /// this buff's share even if other buffs changed the values in between. Example: move 20,
    /// attack 50, duration 5 gives moveSpeed × 1.2, cooldown × 0.5 and an animation bonus of 50 for
    /// 5 seconds. Negative inputs count as 0 in the multipliers.
    /// </summary>
    IEnumerator TemporaryCombatSpeedBuffCR(float moveSpeedBonus, float attackSpeedBonus, float duration)
    {
        float moveSpeedMultiplier = 1f + Mathf.Max(0f, moveSpeedBonus) / 100f;
        float attackCooldownMultiplier = Mathf.Max(0.01f, 1f - Mathf.Max(0f, attackSpeedBonus) / 100f);
        float animationBonus = Mathf.Max(moveSpeedBonus, attackSpeedBonus);

        temporaryCombatSpeedBonus += animationBonus;
        moveSpeed *= moveSpeedMultiplier;
        weapon.attackCooldown *= attackCooldownMultiplier;
        UpdateCombatAnimationSpeed();

        yield return new WaitForSeconds(duration);

        moveSpeed /= moveSpeedMultiplier;
        weapon.attackCooldown /= attackCooldownMultiplier;
        temporaryCombatSpeedBonus = Mathf.Max(0f, temporaryCombatSpeedBonus - animationBonus);
        UpdateCombatAnimationSpeed();
    }

    /// <summary>
    /// Shares the capped permanent totals of ApplyCombatSpeedBuff and adds the particle effect.
    /// </summary>
    void ApplyDivineOathBuff(float moveSpeedBonus, float attackSpeedBonus)
    {
        ApplyCombatSpeedBuff(moveSpeedBonus, attackSpeedBonus);

        if (paladinDivineOathParticle == null)
            return;

        PlayParticle(paladinDivineOathParticle);
    }

    /// <summary>
    /// The bonus is a percentage turned into a fraction and capped so criticalChance never exceeds
    /// 1: at 0.9, a bonus of 25 applies only 0.1. The particle plays only when some chance was
    /// added.
    /// </summary>
    public void ApplyCriticalChanceBuff(float criticalChanceBonus)
    {
        float appliedCriticalChance = Mathf.Min(criticalChanceBonus / 100f, 1f - weapon.criticalChance);
        if (appliedCriticalChance <= 0f)
            return;

        weapon.criticalChance += appliedCriticalChance;
        PlayParticle(paladinHolyPrecisionParticle);
    }

    /// <summary>
    /// The object is activated before Play.
    /// </summary>
    void PlayParticle(ParticleSpriteAnimator particle)
    {
        if (particle == null)
            return;

        particle.gameObject.SetActive(true);
        particle.Play(particle.transform.position);
    }

    void PlayWarHornParticle()
    {
        if (warHornParticle == null)
            return;

        warHornParticle.Play();
    }

    /// <summary>
    /// Rolls a critical hit when a uniform value in [0, 1] is at or below criticalChance, so a
    /// chance of 1 always crits. The damage that was dealt is then reported through HeroDamage.
    /// </summary>
    public override void GiveDamage(Attacker attacker, IDamagable damagable)
    {
        if (!SessionManager.IsLootingActive || damagable == null)
            return;

        bool valueIsCrit = Random.Range(0f, 1f) <= weapon.criticalChance;
        int damage = CalculateDamage(valueIsCrit);
        damagable.GetDamage(attacker, damage, valueIsCrit);
        GameEvents.CombatEvents.HeroDamage?.Invoke(this, damage);
    }

    /// <summary>
    /// Fixed-damage overload: it never rolls and never crits.
    /// </summary>
    public virtual void GiveDamage(Attacker attacker, IDamagable damagable, int damage)
    {
        if (!SessionManager.IsLootingActive || damagable == null)
            return;

        damagable.GetDamage(attacker, damage, false);
        GameEvents.CombatEvents.HeroDamage?.Invoke(this, damage);
    }

    public void ShaderEffect(int propertyId, float start, float target, float duration)
    {
        TweenMaterialFloat(propertyId, start, target, duration);
    }

    /// <summary>
    /// The tween's getter reads a captured local copy rather than the renderer, and the start value
    /// is written at once. Each tween targets spriteRenderer, so KillMaterialTweens stops all of
    /// them together.
    /// </summary>
    protected Tweener TweenMaterialFloat(int propertyId, float startValue, float endValue, float duration)
    {
        SetMaterialFloat(propertyId, startValue);

        float currentValue = startValue;
        return DOTween.To(
                () => currentValue,
                value =>
                {
                    currentValue = value;
                    SetMaterialFloat(propertyId, value);
                },
                endValue,
                duration)
            .SetTarget(spriteRenderer);
    }

    protected void KillMaterialTweens()
    {
        if (spriteRenderer != null)
            DOTween.Kill(spriteRenderer);
    }

    /// <summary>
    /// Reads the renderer's current block before writing, so other properties already set on it are
    /// kept; the shared material is never edited.
    /// </summary>
    protected void SetMaterialFloat(int propertyId, float value)
    {
        if (spriteRenderer == null)
            return;

        EnsureMaterialProperties();
        spriteRenderer.GetPropertyBlock(materialProperties);
        materialProperties.SetFloat(propertyId, value);
        spriteRenderer.SetPropertyBlock(materialProperties);
    }

    protected float GetMaterialFloat(int propertyId)
    {
        if (spriteRenderer == null)
            return 0f;

        EnsureMaterialProperties();
        spriteRenderer.GetPropertyBlock(materialProperties);
        return materialProperties.GetFloat(propertyId);
    }

    void EnsureMaterialProperties()
    {
        if (materialProperties == null)
            materialProperties = new MaterialPropertyBlock();
    }

    /// <summary>
    /// The first roll happens at once, then one after each controlInterval wait; it repeats until
    /// OnSessionEnd stops it or the hero is destroyed.
    /// </summary>
    public void OverTimeEffect(float controlInterval, float chance, System.Action action = null)
    {
        OverTimeCR = StartCoroutine(OverTimeEffectCR(controlInterval, chance, action));
    }

    IEnumerator OverTimeEffectCR(float controlInterval, float chance, System.Action action = null)
    {
        while (true)
        {
            if (KExtensions.PercentageLuck(chance))
            {
                action?.Invoke();
            }

            yield return new WaitForSeconds(controlInterval);
        }
    }

    /// <summary>
    /// The event always fires; the sound plays only when the blessing exists and has a clip.
    /// </summary>
    public virtual void BlessingUsed(BlessingType type)
    {
        GameEvents.CombatEvents.BlessingUsed?.Invoke(unitType, type);

        var blessing = GuildExtension.GetBlessing(unitType, type);
        if (blessing == null || blessing.sfx.clip == null)
            return;

        var sfx = blessing.sfx;
        AudioManager.Play(sfx.clip, AudioType.Gameplay, sfx.volume, false, RandomPitch.Low, sfx.priority, false);
    }

    protected bool HasBlessing(BlessingType type)
    {
        return GuildExtension.HasBlessing(unitType, type);
    }

    /// <summary>
    /// Reads the first value of the blessing, or the fallback when the hero lacks it.
    /// </summary>
    protected float GetBlessingValue(BlessingType type, float fallback = 0f)
    {
        var blessing = GuildExtension.GetBlessing(unitType, type);
        if (blessing == null)
            return fallback;

        return blessing.GetValue(0, fallback);
    }

    protected float GetBlessingValue(BlessingType type, int valueIndex, float fallback = 0f)
    {
        var blessing = GuildExtension.GetBlessing(unitType, type);
        if (blessing == null)
            return fallback;

        return blessing.GetValue(valueIndex, fallback);
    }

    /// <summary>
    /// The projectile itself isn't used; the hit rolls damage and crits like a normal attack.
    /// </summary>
    public virtual void GiveProjectileDamage(ProjectileCollider projectile, Mob mob)
    {
        if (!SessionManager.IsLootingActive)
            return;

        GiveDamage(this, mob);
    }

    protected void UseBlessing(BlessingType type)
    {
        BlessingUsed(type);
    }

    /// <summary>
    /// Overwrites weapon.damage from scratch. Example: expected hit 40, weapon multiplier 1.5,
    /// three heroes (0.82) gives 49.2, and a 10% ascension bonus gives 54.12. The result never goes
    /// below zero.
    /// </summary>
    protected void RefreshScaledWeaponDamage()
    {
        if (weapon == null || weaponPair == null)
            return;

        float expectedPlayerHitDamage = GetExpectedPlayerHitDamage();
        float partyDamageMultiplier = GetPartyDamageMultiplier();
        float baseDamage = expectedPlayerHitDamage * weaponPair.damageMultiplier * partyDamageMultiplier;
        float ascensionDamage = AscensionExtension.GetAscensionValue(AscensionValueType.HeroDamage)?.value ?? 0f;
        weapon.damage = Mathf.Max(0f, baseDamage * (1f + ascensionDamage / 100f));
    }

    /// <summary>
    /// Example: base 0.25, previous ascension-scaled speed 0.25, moveSpeed 0.3 after a 20% room
    /// bonus, so the factor is 1.2; a 10% ascension bonus gives 0.275 and moveSpeed 0.33.
    /// </summary>
    protected void RefreshScaledMoveSpeed()
    {
        if (!hasBaseMoveSpeed)
            return;

        float ascensionMoveSpeed = AscensionExtension.GetAscensionValue(AscensionValueType.HeroSpeed)?.value ?? 0f;
        // Rebuilt from the base speed; room and combat bonuses applied earlier are kept as a factor.
        float bonusFactor = ascensionScaledMoveSpeed > 0f ? moveSpeed / ascensionScaledMoveSpeed : 1f;
        ascensionScaledMoveSpeed = baseMoveSpeed * (1f + ascensionMoveSpeed / 100f);
        moveSpeed = ascensionScaledMoveSpeed * bonusFactor;
    }

    static float GetPartyDamageMultiplier()
    {
        // A missing party counts as zero heroes and gets the one-hero multiplier.
        int heroCount = StateManager.PlayerData?.Party?.Count(heroType => heroType != HeroType.None) ?? 0;
        return heroCount switch
        {
            <= 1 => OneHeroPartyDamageMultiplier,
            2 => TwoHeroPartyDamageMultiplier,
            3 => ThreeHeroPartyDamageMultiplier,
            _ => FourHeroPartyDamageMultiplier
        };
    }

    /// <summary>
    /// Uses the first dungeon room whose type matches the player's current room and returns the
    /// larger of its expected hit damage and the default.
    /// </summary>
    static float GetExpectedPlayerHitDamage()
    {
        DungeonRoomType roomType = StateManager.PlayerData?.RoomType ?? DungeonRoomType.None;
        if (roomType == DungeonRoomType.None || StateManager.DungeonData?.Rooms == null)
            return DefaultExpectedPlayerHitDamage;

        for (int i = 0; i < StateManager.DungeonData.Rooms.Count; i++)
        {
            DungeonRoom room = StateManager.DungeonData.Rooms[i];
            if (room != null && room.type == roomType)
                return Mathf.Max(DefaultExpectedPlayerHitDamage, room.expectedPlayerHitDamage);
        }

        return DefaultExpectedPlayerHitDamage;
    }

    #endregion Time Based

    #region Utility Methods

    public virtual void HeroState_Wait()
    {

    }

    public virtual void HeroState_Move()
    {

    }

    public virtual void HeroState_Attack()
    {

    }

    Vector3 patrolTarget;

    /// <summary>
    /// Moves at moveSpeed units per second and returns to Idle once within 0.1 units of the point
    /// (squared distance below 0.01).
    /// </summary>
    public virtual void HeroState_Patrol()
    {
        transform.position = Vector3.MoveTowards(transform.position, patrolTarget, moveSpeed * Time.deltaTime);
        if ((transform.position - patrolTarget).sqrMagnitude < 0.01f)
        {
            SetHeroStateToIdle();
        }
    }

    /// <summary>
    /// Returns the squared distance, so compare it with squared thresholds.
    /// </summary>
    public float Distance(Mob mob)
    {
        return (transform.position - mob.transform.position).sqrMagnitude;
    }

    #endregion Utility Methods

    #region Private Methods

    /// <summary>
    /// Half-extents of the diamond-shaped patrol area centered on the local origin.
    /// </summary>
    public Vector2 boundary;

    /// <summary>
    /// Picks a random point within radius of the hero, clamps it to the boundary rectangle, and if
    /// it lies outside the diamond |x/bx| + |y/by| ≤ 1, pulls one random coordinate onto the
    /// diamond edge while keeping its sign. Example: boundary (4, 2) and point (3, 1.5) sum to 1.5;
    /// shrinking y gives (3, 0.5) and shrinking x gives (1, 1.5).
    /// </summary>
    public void SetTargetPos(float radius)
    {
        Vector2 random = UnityEngine.Random.insideUnitCircle * radius;
        Vector3 target = transform.localPosition + new Vector3(random.x, random.y, 0f);
        target = new Vector3(Mathf.Clamp(target.x, -boundary.x, boundary.x), Mathf.Clamp(target.y, -boundary.y, boundary.y), 0f);

        if (Mathf.Abs(target.x / boundary.x) + Mathf.Abs(target.y / boundary.y) > 1f)
        {
            if (UnityEngine.Random.Range(0f, 1f) > 0.5f)
            {
                target.y = target.y / Mathf.Abs(target.y) * boundary.y * (1f - Mathf.Abs(target.x) / boundary.x);
            }
            else
            {
                target.x = target.x / Mathf.Abs(target.x) * boundary.x * (1f - Mathf.Abs(target.y) / boundary.y);
            }
        }

        moveDirection = (target - transform.localPosition).normalized;
        patrolTarget = target;
    }

    #endregion Private Methods
}

public static class HeroExtension
{
    public static void Ranger_Scavenger()
    {

    }
}
