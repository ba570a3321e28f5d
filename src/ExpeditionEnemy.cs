/*
 * Expedition actor whose states are shown by a sprite frame animator. Each state change passes the
 * stored normalized facing to the animator and records the matching UnitState. SetLookDirection
 * updates that facing and replays idle, and the die duration is read back from the animator for
 * the same facing.
 */
using UnityEngine;

public class ExpeditionEnemy : ExpeditionActor
{
    [Header("Enemy Specs")]
    public EnemyType unitType;

    [Header("References")]
    public ExpeditionEnemyAnimator animator;
    public SpriteRenderer spriteRenderer;
    [SerializeField] private Transform projectileTarget;

    [Header("Runtime")]
    public UnitState currentState;

    /// <summary>
    /// The default facing points left and down. It is normalized only in Awake and
    /// SetLookDirection, so writing this field directly does not change the facing the animator
    /// uses.
    /// </summary>
    public Vector2 moveDirection = new Vector2(-1f, -0.5f);

    private Vector2 normalizedLookDirection;

    protected virtual void Awake()
    {
        if (animator == null)
        {
            animator = GetComponentInChildren<ExpeditionEnemyAnimator>();
        }

        if (spriteRenderer == null)
        {
            spriteRenderer = GetComponentInChildren<SpriteRenderer>();
        }

        normalizedLookDirection = moveDirection.normalized;
    }

    protected virtual void OnEnable()
    {
        SetEnemyStateToIdle();
    }

    public override void Init(EnemyType enemyType)
    {
        unitType = enemyType;
        SetEnemyStateToIdle();
    }

    public override void SetLookDirection(Vector2 direction)
    {
        // A zero vector has no angle, so it is replaced by left.
        if (direction.sqrMagnitude <= 0f)
        {
            direction = Vector2.left;
        }

        moveDirection = direction;
        normalizedLookDirection = direction.normalized;
        SetEnemyStateToIdle();
    }

    public override void SetEnemyStateToIdle()
    {
        // Without an animator, only the state field changes.
        animator?.Play(AnimationType.Idle, normalizedLookDirection);
        currentState = UnitState.Idle;
    }

    public override void SetEnemyStateToDie()
    {
        animator?.Play(AnimationType.Die, normalizedLookDirection);
        currentState = UnitState.Die;
    }

    public override float GetDieDuration()
    {
        // Returns zero when no animator was found.
        return animator != null ? animator.GetDuration(AnimationType.Die, normalizedLookDirection) : 0f;
    }

    public override Vector3 GetProjectileTargetPosition()
    {
        return projectileTarget != null ? projectileTarget.position : transform.position;
    }
}
