/*
 * Moves a pooled projectile in a straight line each frame without a DOTween tween, using its own
 * start, target, elapsed time and ease. Play and Redirect set up a damaging shot owned by a Hero,
 * and PlayVisual sets up a harmless one with no owner. Once progress reaches 1 the projectile
 * deactivates itself, and a damaging shot also deactivates when the game leaves the Play state.
 * Sorting order follows height, so lower projectiles draw in front.
 */
using DG.Tweening;
using UnityEngine;

public class ProjectileCollider : MonoBehaviour
{
    private const float TravelDistance = 20f;

    public float duration = 2f;
    public Hero owner;
    public SpriteRenderer spriteRenderer;
    public SFX hitSFX;

    private bool deactivateOnNonPlayState;
    private Vector3 moveStartPosition;
    private Vector3 moveTargetPosition;
    private float moveElapsed;
    private float moveDuration;
    private Ease moveEase;
    private bool isMoving;
    private Vector3 baseScale;
    /// <summary>
    /// int.MinValue matches no real order, so the next Update always writes the sorting order.
    /// </summary>
    private int cachedSortingOrder = int.MinValue;

    public Vector3 BaseScale => baseScale;

    private void Awake()
    {
        baseScale = transform.localScale;
    }

    private void OnEnable()
    {
        cachedSortingOrder = int.MinValue;
        isMoving = false;
        // The handler is subscribed only while the object is enabled, and OnDisable removes it so
        // disabled pooled objects do not react.
        GameEvents.GameStateChanged += OnGameStateChanged;
    }

    private void OnDisable()
    {
        GameEvents.GameStateChanged -= OnGameStateChanged;
        isMoving = false;
    }

    public void Play(Hero owner, Vector2 direction, Ease ease = Ease.Linear)
    {
        // Starts 0.3 units above the owner's position.
        Play(owner, direction, owner.transform.position + Vector3.up * 0.3f, ease);
    }

    public void Play(Hero owner, Vector2 direction, Vector3 startPosition, Ease ease = Ease.Linear)
    {
        this.owner = owner;
        deactivateOnNonPlayState = true;
        transform.DOKill(false);
        hitSFX = owner.weapon.hitSFX;
        transform.localScale = baseScale;
        transform.position = startPosition;
        // GetDirectionAngle subtracts 90 and this line adds it back, so the rotation equals the
        // direction's angle; (0,1) gives 90°.
        transform.rotation = Quaternion.Euler(0, 0, GetDirectionAngle(direction) + 90f);

        // The path is the direction times 20 units, so a direction that is not unit length changes
        // the distance travelled; z is forced to 0.
        Vector3 targetPosition = new Vector3(
            transform.position.x + direction.x * TravelDistance,
            transform.position.y + direction.y * TravelDistance,
            0
        );

        StartMove(transform.position, targetPosition, duration, ease);
    }

    /// <summary>
    /// Restarts from the current position with the duration field and a linear ease; the owner and
    /// hit sound stay as Play set them.
    /// </summary>
    public void Redirect(Vector2 direction)
    {
        transform.rotation = Quaternion.Euler(0, 0, GetDirectionAngle(direction) + 90f);

        Vector3 targetPosition = new Vector3(
            transform.position.x + direction.x * TravelDistance,
            transform.position.y + direction.y * TravelDistance,
            0
        );

        StartMove(transform.position, targetPosition, duration, Ease.Linear);
    }

    public void PlayVisual(Vector3 startPosition, Vector3 targetPosition, float travelDuration, Ease ease = Ease.Linear)
    {
        owner = null;
        deactivateOnNonPlayState = false;
        Vector2 direction = (targetPosition - startPosition).normalized;
        transform.localScale = baseScale;
        transform.position = startPosition;
        transform.rotation = Quaternion.Euler(0, 0, GetDirectionAngle(direction) + 90f);
        StartMove(startPosition, targetPosition, travelDuration, ease);
    }

    private void Update()
    {
        UpdateMovement(Time.deltaTime);

        // For example, y = 1.234 gives order -123, so a projectile lower on screen gets a higher
        // order.
        int sortingOrder = -(int)(transform.position.y * 100);
        if (sortingOrder == cachedSortingOrder) return;

        cachedSortingOrder = sortingOrder;
        spriteRenderer.sortingOrder = sortingOrder;
    }

    private void OnTriggerEnter2D(Collider2D collision)
    {
        // Visual-only projectiles have no owner and never deal damage.
        if (owner == null) return;

        if (!collision.TryGetComponent<Mob>(out Mob mob) || mob.currentState == UnitState.Die)
            return;

        AudioManager.Play(hitSFX.clip, AudioType.Gameplay, hitSFX.volume, false, RandomPitch.Low, hitSFX.priority, false);
        owner.GiveProjectileDamage(this, mob);
    }

    public void Deactivate()
    {
        owner = null;
        deactivateOnNonPlayState = false;
        isMoving = false;
        gameObject.SetActive(false);
    }

    private void OnGameStateChanged(GameState state)
    {
        if (!deactivateOnNonPlayState || state == GameState.Play) return;
        Deactivate();
    }

    private float GetDirectionAngle(Vector2 dir)
    {
        return Mathf.Atan2(dir.y, dir.x) * Mathf.Rad2Deg - 90;
    }

    private void StartMove(Vector3 start, Vector3 target, float duration, Ease ease)
    {
        moveStartPosition = start;
        moveTargetPosition = target;
        moveElapsed = 0f;
        // The 0.01 floor keeps a zero duration from dividing by zero in UpdateMovement.
        moveDuration = Mathf.Max(0.01f, duration);
        moveEase = ease;
        isMoving = true;
    }

    private void UpdateMovement(float deltaTime)
    {
        if (!isMoving) return;

        moveElapsed += deltaTime;
        // Progress is clamped to 1, so the last frame lands exactly on the target before
        // Deactivate runs.
        float progress = Mathf.Clamp01(moveElapsed / moveDuration);
        transform.position = Vector3.LerpUnclamped(moveStartPosition, moveTargetPosition, EvaluateEase(progress, moveEase));

        if (progress >= 1f)
            Deactivate();
    }

    private static float EvaluateEase(float t, Ease ease)
    {
        switch (ease)
        {
            case Ease.InQuad:
                return t * t;
            case Ease.OutQuad:
                return 1f - (1f - t) * (1f - t);
            case Ease.InOutQuad:
                // For example, t = 0.75 gives 1 - 0.5² × 0.5 = 0.875.
                return t < 0.5f ? 2f * t * t : 1f - Mathf.Pow(-2f * t + 2f, 2f) * 0.5f;
            // Any other Ease value falls back to linear motion.
            default:
                return t;
        }
    }
}
