/*
 * A pooled 2D enemy that idles, patrols inside a diamond-shaped area, reacts to hits with a timed
 * hit state and shader flashes, and finishes dying only after a delay. OnEnable rebuilds the
 * runtime state, takes HP from the enemy type and current room, and registers with
 * MobRuntimeUpdateManager. The caller then drives three entry points with delta times:
 * ManagedUpdate runs Idle and GetHit, ManagedFixedUpdate runs Patrol, and ManagedVisualUpdate
 * completes a scheduled death and steps the material tweens. Damage passes through GetDamage,
 * which gates on the session, applies the mark bonus and shows damage text before handing off to
 * the base class. Die disables the collider, grants rewards and sets a timer, and base.Die runs
 * once that timer expires.
 */
using static GameEvents;
using UnityEngine;

[RequireComponent(typeof(Collider2D))]
[RequireComponent(typeof(Rigidbody2D))]
public class Mob : Damagable
{
    /// <summary>
    /// Speed in units per second; patrol movement multiplies it by the fixed delta time.
    /// </summary>
    public float moveSpeed = 0.25f;
    /// <summary>
    /// Radius of the random offset that SetTargetPos picks around the current position.
    /// </summary>
    public float patrolRadius = 2f;
    /// <summary>
    /// Facing passed to every animator.Play call; it is randomised on enable and re-aimed at each
    /// patrol target.
    /// </summary>
    protected Vector2 moveDirection = Vector2.zero;

    /// <summary>
    /// A marked mob takes 1.5x damage on the next hit. Die also reuses this value as the
    /// death-cleanup delay in seconds.
    /// </summary>
    private const float MarkDamageMultiplier = 1.5f;
    /// <summary>
    /// Non-critical hit visuals that arrive within 0.06 s of the last shown one are skipped.
    /// </summary>
    private const float MinHitVisualEffectInterval = 0.06f;

    [Header("Mob Specs")]
    public EnemyType unitType;
    public SFX dieSFX;

    [Header("References")]
    public Transform aimPos;
    public Transform damageTextPos;
    public SpriteRenderer spriteRenderer;
    /// <summary>
    /// The int.MinValue sentinel makes the first comparison in UpdateSortingOrderIfNeeded fail, so
    /// the order is always written once.
    /// </summary>
    private int cachedSortingOrder = int.MinValue;
    public ParticleSystem mark;

    [Header("Runtime")]
    public UnitState currentState;

    [HideInInspector]
    public float lastDamageTime;
    /// <summary>
    /// Starts far in the past so the first non-critical hit always passes the interval check.
    /// </summary>
    private float lastHitVisualEffectTime = -999f;
    protected Transform poolParent;
    protected Coroutine deathCleanupCoroutine;
    /// <summary>
    /// deathCleanupPending and deathCleanupTime form a timer polled by ProcessDeathCleanup;
    /// deathCleanupTime holds an absolute Time.time value.
    /// </summary>
    private bool deathCleanupPending;
    private float deathCleanupTime;
    private Collider2D cachedCollider;
    private Rigidbody2D cachedRigidbody;
    /// <summary>
    /// Parent captured on enable; patrol targets are in this parent's local space and are converted
    /// to world through it.
    /// </summary>
    private Transform cachedMovementParent;

    protected static readonly int HitEffectBlend = Shader.PropertyToID("_HitEffectBlend");
    protected static readonly int ShakeUvSpeed = Shader.PropertyToID("_ShakeUvSpeed");
    protected static readonly int GlowIntensity = Shader.PropertyToID("_Glow");
    protected static readonly int InnerOutlineAlpha = Shader.PropertyToID("_InnerOutlineAlpha");
    protected static readonly int BurnGlow = Shader.PropertyToID("_OverlayBlend");
    /// <summary>
    /// A single block is created lazily and reused for every property write to this renderer.
    /// </summary>
    private MaterialPropertyBlock materialProperties;
    private MaterialFloatAnimation glowAnimation;
    private MaterialFloatAnimation hitBlendAnimation;
    private MaterialFloatAnimation shakeAnimation;
    private MaterialFloatAnimation innerOutlineAnimation;

    internal bool HasPendingDeathCleanup => deathCleanupPending;
    internal int RuntimeUpdateIndex { get; set; } = -1;

    /// <summary>
    /// Describes one float tween. Instances live in fields and are passed by ref, so updates write
    /// back into the field rather than into a copy.
    /// </summary>
    private struct MaterialFloatAnimation
    {
        public bool Active;
        public int PropertyId;
        public float StartValue;
        public float EndValue;
        public float Duration;
        public float Elapsed;
    }

    [HideInInspector]
    public WeaponAnimator weaponAnimator;
    /// <summary>
    /// The state to return to once the hit pause ends.
    /// </summary>
    protected UnitState cachedDamageState;
    /// <summary>
    /// Seconds the GetHit state lasts after the most recent hit.
    /// </summary>
    private float hitDuration = 0.75f;
    protected float hitTime;
    public MobSpriteAnimator animator;

    //patrol
    private float lastPatrolTime;
    private float patrolInterval;

    /// <summary>
    /// Half-extents of the patrol diamond |x/boundary.x| + |y/boundary.y| &lt;= 1, in parent-local
    /// space.
    /// </summary>
    public Vector2 boundary;
    private Vector3 patrolTarget;
    public Attacker LastAttacker { get; private set; }

    protected virtual void Awake()
    {
        // The subscription spans Awake to OnDestroy, so inactive pooled mobs also receive
        // ClearMobs; Delete ignores them.
        GameEvents.GameplayEvents.ClearMobs += Delete;
    }

    protected virtual void OnDestroy()
    {
        GameEvents.GameplayEvents.ClearMobs -= Delete;
    }

    protected virtual void OnEnable()
    {
        // The parent is cached and any leftover death timer from a previous pooled life is
        // cancelled before InitialParameters sets the state back to Idle.
        ConfigureMobRigidbody();
        cachedMovementParent = transform.parent;
        CancelDeathCleanup();
        ResetRuntimeMaterialEffects();
        InitialParameters();

        // Without player data the room falls back to None for the HP lookup.
        DungeonRoomType room = StateManager.PlayerData != null
            ? StateManager.PlayerData.RoomType
            : DungeonRoomType.None;
        maxHP = EnemyExtension.GetEnemyHP(unitType, room);
        HP = maxHP;
        IsMarked = false;
        if (mark != null)
            mark.gameObject.SetActive(false);

        // Re-enable the collider, because Die turns it off.
        Collider2D collider = GetMobCollider();
        if (collider != null)
            collider.enabled = true;
        // Reset the sentinel so a reused mob rewrites its order even if it reappears at the same
        // y.
        cachedSortingOrder = int.MinValue;
        UpdateSortingOrderIfNeeded();
        MobRuntimeUpdateManager.Register(this);
    }

    protected virtual void OnDisable()
    {
        ResetRuntimeMaterialEffects();
        // Any deactivation, not only Delete, drops the mob from the enemy list and the update
        // manager.
        EnemyExtension.currentEnemies?.Remove(this);
        MobRuntimeUpdateManager.Unregister(this);
    }

    public void SetPoolParent(Transform t)
    {
        poolParent = t;
    }

    public void OverrideRuntimeHP(float hp)
    {
        // Clamp to at least 1 so that, for example, an override of 0 still gives 1 HP instead of
        // an already-dead mob.
        maxHP = Mathf.Max(1f, hp);
        HP = maxHP;
    }

    /// <summary>
    /// Returns a live mob to its pool: stops pending death cleanup, releases the weapon animator,
    /// leaves the enemy list, reparents under the pool and deactivates, which triggers OnDisable.
    /// </summary>
    public virtual void Delete()
    {
        if (!gameObject.activeInHierarchy)
        {
            return;
        }

        CancelDeathCleanup();

        if (weaponAnimator != null)
        {
            if (WeaponAnimatorManager.Instance != null)
                WeaponAnimatorManager.Instance.Deactivate(this);
            weaponAnimator = null;
        }

        EnemyExtension.currentEnemies?.Remove(this);

        if (poolParent != null)
            transform.SetParent(poolParent);

        gameObject.SetActive(false);
    }

    public virtual void ManagedUpdate(float deltaTime)
    {
        // Patrol is stepped in ManagedFixedUpdate, and Die and the other states do nothing here.
        switch (currentState)
        {
            case UnitState.Idle:
                MobState_Idle();
                break;
            case UnitState.GetHit:
                MobState_GetHit();
                break;
        }
    }

    public void GetCursorAttack(bool isPlayerAttacked = true)
    {
        // The weapon animator is obtained lazily from the manager on the first cursor attack and
        // kept until Delete.
        if (weaponAnimator == null)
        {
            if (WeaponAnimatorManager.Instance == null)
                return;
            weaponAnimator = WeaponAnimatorManager.Instance.Init(this);
        }

        if (WeaponAnimatorManager.Instance != null)
            WeaponAnimatorManager.Instance.Play(weaponAnimator);
        if (isPlayerAttacked)
            lastDamageTime = Time.time + 0.05f;
    }

    public override void GetMark()
    {
        // Captured before base.GetMark changes it, so MobMarked fires only on an
        // unmarked-to-marked change; re-marking only replays the particles.
        bool wasMarked = IsMarked;

        base.GetMark();

        if (mark != null)
        {
            mark.gameObject.SetActive(true);
            mark.Play();
        }

        if (!wasMarked)
            GameEvents.CombatEvents.MobMarked?.Invoke(this);
    }

    public override void RemoveMark()
    {
        base.RemoveMark();
        // Fades the inner outline from 1 to 0 over 0.25 s.
        StartMaterialFloatAnimation(
            ref innerOutlineAnimation,
            InnerOutlineAlpha,
            1f,
            0f,
            0.25f
        );

        if (mark != null)
            mark.gameObject.SetActive(false);
    }

    public override void GetDamage(Attacker attacker, float amount, bool isCritical)
    {
        // Damage is ignored unless looting or the ending finale is active.
        if (!(SessionManager.IsLootingActive || EndingFinaleRuntime.IsActive))
        {
            return;
        }

        // A dying mob ignores further hits while its cleanup delay runs.
        if (currentState == UnitState.Die)
            return;

        SetLastAttacker(attacker);
        // The check also updates the hit-visual timestamp, so it must run exactly once per hit.
        bool shouldPlayHitVisual = ShouldPlayHitVisual(isCritical);
        if (shouldPlayHitVisual)
            DamageEffect();

        // Read before RemoveMark clears the flag, for the lethal-hit check below.
        bool markedBeforeDamage = IsMarked;

        if (IsMarked)
        {
            float originalAmount = amount;
            // For example, 20 becomes 30 and the Shaman boost event reports 10. A marked hit
            // consumes the mark and skips the weapon flash.
            amount *= MarkDamageMultiplier;
            GameEvents.CombatEvents.HeroDamageBoosted?.Invoke(
                HeroType.Shaman,
                Mathf.RoundToInt(amount - originalAmount)
            );
            RemoveMark();
        }
        else
        {
            WeaponType weaponType = attacker != null && attacker.weapon != null
                ? attacker.weapon.weaponType
                : WeaponType.None;
            if (shouldPlayHitVisual)
                HitEffects(weaponType, isCritical);
        }

        // Subclasses adjust damage after the mark bonus and before the text, so the text shows the
        // final amount.
        amount = ConstrainIncomingDamage(amount);

        if (
            DamageTextManager.Instance != null && damageTextPos != null
        )
        {
            DamageTextManager.Instance.Play(
                damageTextPos.position,
                amount,
                isCritical
            );
        }

        // HP is compared before base.GetDamage runs, so this detects a hit that is expected to be
        // lethal while the mob was marked.
        if (markedBeforeDamage && amount >= HP)
        {
            GameEvents.CombatEvents.MobKilledWithMark?.Invoke(this);
        }

        base.GetDamage(attacker, amount, isCritical);
    }

    protected virtual float ConstrainIncomingDamage(float amount)
    {
        return amount;
    }

    private bool ShouldPlayHitVisual(bool isCritical)
    {
        // Critical hits always show and also restart the window. With hits at 1.00, 1.03 and 1.07
        // s, the second is skipped (0.03 < 0.06) and the third shows.
        if (isCritical)
        {
            lastHitVisualEffectTime = Time.time;
            return true;
        }

        if (Time.time - lastHitVisualEffectTime < MinHitVisualEffectInterval)
            return false;

        lastHitVisualEffectTime = Time.time;
        return true;
    }

    public override void Die()
    {
        // The Die state is set first so that GetDamage and CompleteDeathCleanup see it.
        currentState = UnitState.Die;
        EnemyExtension.currentEnemies?.Remove(this);

        Collider2D collider = GetMobCollider();
        if (collider != null)
            collider.enabled = false;

        GameEvents.CombatEvents.MobDied?.Invoke(this);
        animator.Play(AnimationType.Die, moveDirection);
        AudioManager.Play(
            dieSFX.clip,
            AudioType.Gameplay,
            dieSFX.volume,
            false,
            RandomPitch.None,
            dieSFX.priority,
            true
        );
        // Coin, kill XP and room XP are granted only while looting and when the finale is not
        // suppressing rewards.
        if (
            SessionManager.IsLootingActive
            && !EndingFinaleRuntime.SuppressProgressionRewards
        )
        {
            //드랍
            CoinDropManager.Instance.DropCoin(transform.position, true);

            //처치
            Utils.Progression.LevelExtension.AddKillXP();

            //전투 참여
            if (StateManager.PlayerData != null)
                Utils.Progression.RoomLevelExtension.AddXP(
                    StateManager.PlayerData.RoomType,
                    2
                );
        }

        // Actual removal waits 1.5 s so the death animation can play.
        ScheduleDeathCleanup(MarkDamageMultiplier);
    }

    protected void SetLastAttacker(Attacker attacker)
    {
        LastAttacker = attacker;
    }

    protected void CancelDeathCleanup()
    {
        deathCleanupPending = false;
        deathCleanupTime = 0f;
        if (deathCleanupCoroutine != null)
        {
            // Cleanup here is timer-based; a stored coroutine, if any, is stopped on the shared
            // Kextension instance.
            Kextension.instance.StopCoroutine(deathCleanupCoroutine);
            deathCleanupCoroutine = null;
        }
    }

    public void ManagedVisualUpdate(float deltaTime)
    {
        // The death timer is checked before the tweens step.
        ProcessDeathCleanup();
        UpdateRuntimeMaterialEffects(deltaTime);
    }

    protected void ScheduleDeathCleanup(float delay)
    {
        deathCleanupPending = true;
        // A negative delay is clamped, so cleanup completes on the next visual update.
        deathCleanupTime = Time.time + Mathf.Max(0f, delay);
    }

    protected void ProcessDeathCleanup()
    {
        if (!deathCleanupPending || Time.time < deathCleanupTime)
            return;

        // The flag is cleared before completing, so cleanup runs once per scheduling.
        deathCleanupPending = false;
        CompleteDeathCleanup();
    }

    protected virtual void CompleteDeathCleanup()
    {
        // Skips completion if the mob has left the Die state since the timer was set.
        if (currentState != UnitState.Die)
            return;

        if (poolParent != null)
            transform.SetParent(poolParent);

        base.Die();
    }

    public virtual void HitEffects(WeaponType weaponType, bool isCritical)
    {
        // Lightning makes the glow spike from 100 to 0 over 0.25 s. Other weapons blend the hit
        // effect from 1 to 0 over 0.1 s, and critical hits add a 0.05 s UV shake.
        if (weaponType == WeaponType.LightningSkill)
        {
            StartMaterialFloatAnimation(
                ref glowAnimation,
                GlowIntensity,
                100f,
                0f,
                0.25f
            );
        }
        else
        {
            StartMaterialFloatAnimation(
                ref hitBlendAnimation,
                HitEffectBlend,
                1f,
                0f,
                0.1f
            );
        }

        if (!isCritical)
            return;

        StartMaterialFloatAnimation(
            ref shakeAnimation,
            ShakeUvSpeed,
            20f,
            0f,
            0.05f
        );
    }

    public virtual void SetBurnEffect(bool isBurning)
    {
        // The burn overlay is set directly, not tweened; enable and disable reset it to 0.
        SetMaterialFloat(BurnGlow, isBurning ? 1f : 0f);
    }

    public virtual void DamageEffect()
    {
        // Each hit restarts the 0.75 s timer. The pre-hit state is cached only on entering GetHit,
        // so chained hits still return to the original state.
        hitTime = Time.time;
        animator.Play(AnimationType.GetHit, moveDirection);
        if (currentState != UnitState.GetHit)
            cachedDamageState = currentState;
        currentState = UnitState.GetHit;
    }

    public virtual void InitialParameters()
    {
        // Components are uniform in [-1, 1] and not normalised.
        moveDirection = new Vector2(Random.Range(-1f, 1f), Random.Range(-1f, 1f));
        patrolInterval = Random.Range(2f, 4f); // 랜덤 대기 시간 (2~4초)
        currentState = UnitState.Idle;
        animator.Play(AnimationType.Idle, moveDirection);
    }

    private void ResetRuntimeMaterialEffects()
    {
        KillRuntimeMaterialTweens();

        if (spriteRenderer == null)
        {
            return;
        }

        EnsureMaterialProperties();
        spriteRenderer.GetPropertyBlock(materialProperties);
        materialProperties.SetFloat(GlowIntensity, 0f);
        materialProperties.SetFloat(HitEffectBlend, 0f);
        materialProperties.SetFloat(ShakeUvSpeed, 0f);
        materialProperties.SetFloat(InnerOutlineAlpha, 0f);
        materialProperties.SetFloat(BurnGlow, 0f);
        spriteRenderer.SetPropertyBlock(materialProperties);
    }

    private void KillRuntimeMaterialTweens()
    {
        // Only deactivates the tweens; properties keep their current values unless reset.
        glowAnimation.Active = false;
        hitBlendAnimation.Active = false;
        shakeAnimation.Active = false;
        innerOutlineAnimation.Active = false;
    }

    private Collider2D GetMobCollider()
    {
        if (cachedCollider == null)
            cachedCollider = GetComponent<Collider2D>();
        return cachedCollider;
    }

    private Rigidbody2D GetMobRigidbody()
    {
        if (cachedRigidbody == null)
            cachedRigidbody = GetComponent<Rigidbody2D>();
        return cachedRigidbody;
    }

    protected void ConfigureMobRigidbody()
    {
        Rigidbody2D body = GetMobRigidbody();
        // The body is kinematic, without gravity or rotation, and patrol moves it with
        // MovePosition.
        body.bodyType = RigidbodyType2D.Kinematic;
        body.gravityScale = 0f;
        body.velocity = Vector2.zero;
        body.angularVelocity = 0f;
        body.constraints = RigidbodyConstraints2D.FreezeRotation;
    }

    private void StartMaterialFloatAnimation(
        ref MaterialFloatAnimation animation,
        int propertyId,
        float startValue,
        float endValue,
        float duration
    )
    {
        animation.Active = true;
        animation.PropertyId = propertyId;
        animation.StartValue = startValue;
        animation.EndValue = endValue;
        // The floor of 0.001 prevents division by zero in the progress calculation.
        animation.Duration = Mathf.Max(0.001f, duration);
        animation.Elapsed = 0f;
        // The start value is written immediately so the effect shows this frame.
        SetMaterialFloat(propertyId, startValue);
    }

    private void UpdateRuntimeMaterialEffects(float deltaTime)
    {
        UpdateMaterialFloatAnimation(ref glowAnimation, deltaTime);
        UpdateMaterialFloatAnimation(ref hitBlendAnimation, deltaTime);
        UpdateMaterialFloatAnimation(ref shakeAnimation, deltaTime);
        UpdateMaterialFloatAnimation(ref innerOutlineAnimation, deltaTime);
    }

    private void UpdateMaterialFloatAnimation(
        ref MaterialFloatAnimation animation,
        float deltaTime
    )
    {
        if (!animation.Active)
            return;

        animation.Elapsed += deltaTime;
        float progress = Mathf.Clamp01(animation.Elapsed / animation.Duration);
        // Quadratic ease-out: progress 0.5 gives eased 0.75, so a 100-to-0 glow reads 25 at the
        // halfway point.
        float eased = 1f - ((1f - progress) * (1f - progress));
        float value = Mathf.LerpUnclamped(
            animation.StartValue,
            animation.EndValue,
            eased
        );
        SetMaterialFloat(animation.PropertyId, value);

        if (progress < 1f)
            return;

        // The final step snaps to the end value and frees the tween slot for reuse.
        animation.Active = false;
        SetMaterialFloat(animation.PropertyId, animation.EndValue);
    }

    protected void SetMaterialFloat(int propertyId, float value)
    {
        if (spriteRenderer == null)
        {
            return;
        }

        EnsureMaterialProperties();
        // The block is read before writing so the other properties set on it, such as burn,
        // survive this change.
        spriteRenderer.GetPropertyBlock(materialProperties);
        materialProperties.SetFloat(propertyId, value);
        spriteRenderer.SetPropertyBlock(materialProperties);
    }

    private void EnsureMaterialProperties()
    {
        if (materialProperties == null)
        {
            materialProperties = new MaterialPropertyBlock();
        }
    }

    public virtual void ManagedFixedUpdate(float fixedDeltaTime)
    {
        if (currentState == UnitState.Patrol)
        {
            MobsState_Patrol(fixedDeltaTime);
        }
    }

    protected void UpdateSortingOrderIfNeeded(float? worldY = null)
    {
        if (spriteRenderer == null) return;

        // The sort order is the negated y times 100, truncated. For example, y = 1.234 gives -123
        // and y = -0.5 gives 50, so lower mobs render in front.
        int sortingOrder = -(int)((worldY ?? transform.position.y) * 100f);
        if (cachedSortingOrder == sortingOrder) return;

        cachedSortingOrder = sortingOrder;
        spriteRenderer.sortingOrder = sortingOrder;
        // The weapon animator re-sorts itself relative to the new order.
        weaponAnimator?.RefreshSortingOrder();
    }

    //States=====================================
    public void MobState_Idle()
    {
        // lastPatrolTime is not reset on enable, so a reused mob may start patrolling immediately.
        if (Time.time - lastPatrolTime < patrolInterval)
        {
            return;
        }

        SetMobStateToPatrol();
    }

    public void MobsState_Patrol(float deltaTime)
    {
        // Steps toward the target in parent-local space, then converts the result to world space
        // for the rigidbody.
        Vector3 targetLocal = Vector3.MoveTowards(
            transform.localPosition,
            patrolTarget,
            moveSpeed * deltaTime
        );
        Vector3 targetWorld = cachedMovementParent != null
            ? cachedMovementParent.TransformPoint(targetLocal)
            : targetLocal;

        Rigidbody2D body = cachedRigidbody != null ? cachedRigidbody : GetMobRigidbody();
        if (body != null)
        {
            body.MovePosition(targetWorld);
        }
        else
        {
            // Fallback for a missing body: move the transform directly.
            transform.position = targetWorld;
        }
        // Sorting uses the target y because MovePosition takes effect on the next physics step.
        UpdateSortingOrderIfNeeded(targetWorld.y);

        // A squared distance of 0.005 is about 0.07 units from the target.
        if ((targetLocal - patrolTarget).sqrMagnitude < 0.005f)
        {
            SetMobStateToIdle();
        }
    }

    public void MobState_GetHit()
    {
        if (Time.time - hitTime < hitDuration)
            return;

        currentState = cachedDamageState;
    }

    //상태 전환
    public void SetMobStateToPatrol()
    {
        SetTargetPos(patrolRadius);
        animator.Play(AnimationType.Walk, moveDirection);
        currentState = UnitState.Patrol;
    }

    public void SetMobStateToIdle()
    {
        animator.Play(AnimationType.Idle, moveDirection);
        lastPatrolTime = Time.time;
        // Later idle pauses last 1 to 4 s, while the first pause after enable lasts 2 to 4 s.
        patrolInterval = Random.Range(1f, 4f);
        currentState = UnitState.Idle;
    }

    public void SetTargetPos(float radius)
    {
        // Picks an offset within the radius, clamps it to the boundary rectangle, and pulls corner
        // points onto the diamond edge along one random axis. With boundary (2, 1) and target
        // (1.5, 0.8): 0.75 + 0.8 > 1, so choosing y gives 1 × (1 - 0.75) = 0.25, putting (1.5,
        // 0.25) on the edge.
        Vector2 local = Random.insideUnitCircle * radius;
        Vector3 target = transform.localPosition + new Vector3(local.x, local.y, 0);
        target = new Vector3(
            Mathf.Clamp(target.x, -boundary.x, boundary.x),
            Mathf.Clamp(target.y, -boundary.y, boundary.y),
            0
        );
        if (Mathf.Abs(target.x / boundary.x) + Mathf.Abs(target.y / boundary.y) > 1f)
        {
            if (Random.Range(0f, 1f) > 0.5f)
                target.y =
                    (target.y / Mathf.Abs(target.y))
                    * boundary.y
                    * (1 - (Mathf.Abs(target.x) / boundary.x));
            else
                target.x =
                    (target.x / Mathf.Abs(target.x))
                    * boundary.x
                    * (1 - (Mathf.Abs(target.y) / boundary.y));
        }
        // The walk animation faces the target in local space.
        moveDirection = (target - transform.localPosition).normalized;
        patrolTarget = target;
    }
}
