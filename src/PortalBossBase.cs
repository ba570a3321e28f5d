/*
 * An abstract boss that can vanish through a portal and reappear elsewhere, using coroutines that
 * subclasses run. EnterPortal plays an attack, opens the portal at the destination, walks there in
 * fixed steps, fades to ghost and hides. Emerge reopens the portal, waits, teleports, fades back
 * in and resumes patrol. While scriptedAction is set, the inherited state updates are skipped. The
 * portal effect is reparented to the boss's parent while open, and its original placement is
 * restored when it closes; CancelBossActions undoes an interrupted sequence.
 */
using System.Collections;
using UnityEngine;

public abstract class PortalBossBase : BossBase
{
    /// <summary>
    /// Blended from 0 to 1 when entering the portal and from 1 to 0 when emerging.
    /// </summary>
    private static readonly int GhostBlend = Shader.PropertyToID("_GhostBlend");

    [SerializeField]
    protected ParticleSystem portalVFX;

    [SerializeField, Min(0.01f)]
    protected float portalFadeDuration = 0.75f;

    [SerializeField, Min(0f)]
    protected float returnPortalDelay = 1f;

    protected bool scriptedAction;
    protected Rigidbody2D body;
    private Collider2D bodyCollider;
    private Transform portalParent;
    private Vector3 portalLocalPosition;
    private Vector3 portalOffset;
    private bool attackComplete;

    protected override void Awake()
    {
        base.Awake();
        body = GetComponent<Rigidbody2D>();
        bodyCollider = GetComponent<Collider2D>();
        // Records the portal's original parent, local position and offset from the boss, so it can
        // be placed and restored later; it then starts closed.
        if (portalVFX != null)
        {
            portalParent = portalVFX.transform.parent;
            portalLocalPosition = portalVFX.transform.localPosition;
            portalOffset = portalVFX.transform.position - transform.position;
            ClosePortal();
        }
    }

    public bool HasPortalReference => portalVFX != null;

    /// <summary>
    /// The Attack animation must be non-looping because PlayAttack waits for its completion event.
    /// </summary>
    public bool HasPortalSetup =>
        portalVFX != null
        && animator != null
        && animator.HasNonLoopingAnimation(AnimationType.Attack);

    protected override void OnDestroy()
    {
        base.OnDestroy();

        // The portal may be detached from the boss when it is destroyed, and only then is it
        // destroyed separately.
        if (portalVFX != null && !portalVFX.transform.IsChildOf(transform))
            Destroy(portalVFX.gameObject);
    }

    public override void ManagedUpdate(float deltaTime)
    {
        // During scripted sequences the coroutines own state and movement.
        if (!scriptedAction)
            base.ManagedUpdate(deltaTime);
    }

    public override void ManagedFixedUpdate(float deltaTime)
    {
        if (!scriptedAction)
            base.ManagedFixedUpdate(deltaTime);
    }

    protected IEnumerator PlayAttack(Vector2 direction)
    {
        currentState = UnitState.Attack;
        attackComplete = false;
        // The handler is subscribed before Play so the completion cannot be missed.
        // CancelBossActions removes it if the coroutine is stopped first.
        animator.AnimationCompleted += OnAttackCompleted;
        animator.Play(AnimationType.Attack, direction);
        while (!attackComplete)
            yield return null;
        animator.AnimationCompleted -= OnAttackCompleted;
    }

    private void OnAttackCompleted(AnimationType type)
    {
        if (type == AnimationType.Attack)
            attackComplete = true;
    }

    protected IEnumerator EnterPortal(Vector3 position)
    {
        scriptedAction = true;
        moveDirection = (position - transform.position).normalized;
        yield return PlayAttack(moveDirection);
        OpenPortal(position);

        currentState = UnitState.Move;
        animator.Play(AnimationType.Walk, moveDirection);
        WaitForFixedUpdate wait = new WaitForFixedUpdate();
        // Moves in fixed steps until within 0.01 units. The speed floor of 0.01 guarantees
        // progress even when moveSpeed is 0.
        while (((Vector2)transform.position - (Vector2)position).sqrMagnitude > 0.0001f)
        {
            Vector2 next = Vector2.MoveTowards(
                body.position,
                position,
                Mathf.Max(0.01f, moveSpeed) * Time.fixedDeltaTime
            );
            body.MovePosition(next);
            UpdateSortingOrderIfNeeded(next.y);
            yield return wait;
        }

        // After arrival the boss fades to ghost, then hides and closes the portal.
        currentState = UnitState.Skill;
        animator.Play(AnimationType.Idle, moveDirection);
        yield return FadeGhost(0f, 1f);
        SetHidden();
        ClosePortal();
    }

    protected void SetHidden()
    {
        // Makes the boss untargetable: invulnerable, collider off, out of the enemy list, mark
        // removed, sprite off.
        scriptedAction = true;
        currentState = UnitState.Skill;
        IsInvulnerable = true;
        bodyCollider.enabled = false;
        EnemyExtension.currentEnemies?.Remove(this);
        RemoveMark();
        SetMaterialFloat(GhostBlend, 1f);
        spriteRenderer.enabled = false;
    }

    protected IEnumerator Emerge(Vector3 position)
    {
        OpenPortal(position);
        yield return new WaitForSeconds(Mathf.Max(0f, returnPortalDelay));
        // Both the body and the transform are set so they agree at once instead of waiting for a
        // physics sync.
        body.position = position;
        transform.position = position;
        UpdateSortingOrderIfNeeded();
        animator.Play(AnimationType.Idle, Vector2.down);
        spriteRenderer.enabled = true;
        yield return FadeGhost(1f, 0f);
        ClosePortal();

        IsInvulnerable = false;
        bodyCollider.enabled = true;
        // The Contains check prevents a duplicate entry in the enemy list.
        if (EnemyExtension.currentEnemies != null && !EnemyExtension.currentEnemies.Contains(this))
            EnemyExtension.currentEnemies.Add(this);
        scriptedAction = false;
        SetMobStateToPatrol();
    }

    protected Vector3 RoomPosition(Vector3 local)
    {
        // Pulls a parent-local point inward onto the 0.8 diamond if it lies outside it. With
        // boundary (2, 1), the point (2, 0.5) has weight 1.5 and is scaled by 0.533 to (1.067,
        // 0.267). The floors of 0.01 prevent division by zero.
        float weight =
            Mathf.Abs(local.x / Mathf.Max(0.01f, boundary.x))
            + Mathf.Abs(local.y / Mathf.Max(0.01f, boundary.y));
        if (weight > 0.8f)
            local *= 0.8f / weight;
        local.z = 0f;
        return transform.parent != null ? transform.parent.TransformPoint(local) : local;
    }

    protected Vector3 RandomRoomPosition()
    {
        float x = Random.value;
        float y = Random.value;
        // The values x + y - 1 and x - y map the unit square uniformly onto the full diamond;
        // RoomPosition then pulls outer points onto its 0.8 edge.
        return RoomPosition(new Vector3((x + y - 1f) * boundary.x, (x - y) * boundary.y));
    }

    private IEnumerator FadeGhost(float from, float to)
    {
        float duration = Mathf.Max(0.01f, portalFadeDuration);
        // The fade is frame-timed with Time.deltaTime; the final write lands exactly on the end
        // value.
        for (float time = 0f; time < duration; time += Time.deltaTime)
        {
            SetMaterialFloat(GhostBlend, Mathf.Lerp(from, to, time / duration));
            yield return null;
        }
        SetMaterialFloat(GhostBlend, to);
    }

    private void OpenPortal(Vector3 position)
    {
        // Reparenting keeps the world position. The portal sits at the target plus the offset
        // recorded in Awake, and Clear followed by Play restarts it.
        portalVFX.transform.SetParent(transform.parent, true);
        portalVFX.transform.position = position + portalOffset;
        portalVFX.gameObject.SetActive(true);
        portalVFX.Clear(true);
        portalVFX.Play(true);
    }

    private void ClosePortal()
    {
        if (portalVFX == null)
            return;
        portalVFX.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
        portalVFX.gameObject.SetActive(false);
        portalVFX.transform.SetParent(portalParent, true);
        portalVFX.transform.localPosition = portalLocalPosition;
    }

    public override void CancelBossActions()
    {
        // Stops every coroutine on this component, restores visibility, and re-enables the
        // collider unless the boss is dead.
        StopAllCoroutines();
        if (animator != null)
            animator.AnimationCompleted -= OnAttackCompleted;
        ClosePortal();
        SetMaterialFloat(GhostBlend, 0f);
        if (spriteRenderer != null)
            spriteRenderer.enabled = true;
        if (bodyCollider != null)
            bodyCollider.enabled = currentState != UnitState.Die;
        IsInvulnerable = false;
        scriptedAction = false;
    }
}
