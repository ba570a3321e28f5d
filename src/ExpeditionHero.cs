/*
 * Hero unit on an expedition that holds its type, facing and attack timing settings. It drives
 * ExpeditionHeroAnimator through idle, run and attack-run states and records each as a UnitState.
 * Timing getters clamp inspector values to zero or more, and attack duration is read from the
 * animator for the current facing. Projectile visuals are taken from PoolManager's pools by
 * projectile type, activated and flown from an origin point to a target over a given time.
 */
using UnityEngine;

public class ExpeditionHero : MonoBehaviour
{
    [Header("Hero Specs")]
    public HeroType unitType;

    [Header("References")]
    public ExpeditionHeroAnimator animator;
    public SpriteRenderer spriteRenderer;
    [SerializeField] private Transform projectileOrigin;

    [Header("Projectile Visual")]
    [SerializeField] private ExpeditionProjectileType projectileType = ExpeditionProjectileType.None;

    [Header("Attack Timing")]
    [SerializeField] private float attackDistanceInChunks = 0.35f;
    [SerializeField] private float attackImpactDelay = 0.18f;
    [SerializeField] private float projectileLaunchDelay = 0.05f;

    [Header("Runtime")]
    public UnitState currentState;

    /// <summary>
    /// The default run direction points right and up, and it is normalized in Awake.
    /// </summary>
    public Vector2 runDirection = new Vector2(1f, 0.5f);

    private Vector2 normalizedRunDirection;

    private void Awake()
    {
        if (animator == null)
        {
            animator = GetComponentInChildren<ExpeditionHeroAnimator>();
        }

        if (spriteRenderer == null)
        {
            spriteRenderer = GetComponentInChildren<SpriteRenderer>();
        }

        normalizedRunDirection = runDirection.normalized;
    }

    private void OnEnable()
    {
        SetHeroStateToIdle();
    }

    public void Init(HeroType heroType)
    {
        unitType = heroType;
        SetHeroStateToIdle();
    }

    public void SetRunDirection(Vector2 direction)
    {
        // A zero vector has no angle, so it is replaced by right.
        if (direction.sqrMagnitude <= 0f)
        {
            direction = Vector2.right;
        }

        // Unlike the enemy's SetLookDirection, this does not replay any animation, so the new
        // facing takes effect at the next SetHeroState call.
        runDirection = direction;
        normalizedRunDirection = direction.normalized;
    }

    #region Animator State
    public void SetHeroStateToIdle()
    {
        animator?.Play(AnimationType.Idle, normalizedRunDirection);
        currentState = UnitState.Idle;
    }

    public void SetHeroStateToRun()
    {
        animator?.Play(AnimationType.Run, normalizedRunDirection);
        currentState = UnitState.Move;
    }

    public void SetHeroStateToAttackRun()
    {
        animator?.Play(AnimationType.AttackRun, normalizedRunDirection);
        currentState = UnitState.Attack;
    }
    #endregion

    #region Animator Event

    public void OnAttackEnd()
    {

    }

    public void Shoot()
    {

    }

    public void Hit()
    {

    }

    #endregion

    #region Public Methods

    public float GetAttackDuration()
    {
        // Returns zero when no animator was found.
        return animator != null ? animator.GetDuration(AnimationType.AttackRun, normalizedRunDirection) : 0f;
    }

    public float GetAttackDistanceInChunks()
    {
        // A negative inspector value becomes 0.
        return Mathf.Max(0f, attackDistanceInChunks);
    }

    public float GetAttackImpactDelay()
    {
        return Mathf.Max(0f, attackImpactDelay);
    }

    public float GetProjectileLaunchDelay()
    {
        return Mathf.Max(0f, projectileLaunchDelay);
    }

    public bool HasProjectileVisual()
    {
        return projectileType != ExpeditionProjectileType.None;
    }

    public void PlayProjectileVisual(Vector3 targetPosition, float travelDuration)
    {
        var projectile = GetProjectileFromPool();
        if (projectile == null)
        {
            return;
        }

        // Without an origin transform, the projectile starts 0.3 units above the hero's position.
        var startPosition = projectileOrigin != null ? projectileOrigin.position : transform.position + Vector3.up * 0.3f;
        // The pooled object is activated before PlayVisual starts the linear flight.
        projectile.gameObject.SetActive(true);
        projectile.PlayVisual(startPosition, targetPosition, travelDuration, DG.Tweening.Ease.Linear);
    }

    private ProjectileCollider GetProjectileFromPool()
    {
        if (PoolManager.instance == null)
        {
            return null;
        }

        // Only the arrow and fireball types map to pools. Any other type, a missing pool or a
        // missing PoolManager yields null, and then no projectile plays.
        switch (projectileType)
        {
            case ExpeditionProjectileType.RangerArrow:
                return PoolManager.instance.RangerArrows != null ? PoolManager.instance.RangerArrows.GetObjFromPool<ProjectileCollider>() : null;

            case ExpeditionProjectileType.PyromancerFireball:
                return PoolManager.instance.PyromancerFireball != null ? PoolManager.instance.PyromancerFireball.GetObjFromPool<ProjectileCollider>() : null;
        }

        return null;
    }

    #endregion
}
