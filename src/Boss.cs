/*
 * A boss that, the first time its health reaches half, walks into a portal, vanishes, heals back
 * to full and releases a large enemy wave, then reappears at a random spot once the wave is
 * cleared and the heal has finished. Until the phase is used, incoming damage is capped at the
 * half-HP mark, so the hit that reaches 50% lands exactly there and OnHealthReduced starts the
 * PortalPhase coroutine. While the phase runs, ManagedUpdate and ManagedFixedUpdate skip the base
 * behaviour, and the coroutine alone drives movement, animation, invulnerability and the portal
 * VFX. InitializePortalPhase must run first to store the spawn manager and enable the phase;
 * CancelPortalPhase stops both coroutines and restores visibility and vulnerability.
 */
using System.Collections;using System.Collections.Generic;using UnityEngine;using UnityEngine.Rendering.Universal;

public class Boss : BossBase
{
    public override int AscensionStage => 1;
    /// <summary>
    /// With 5 enemies per batch this gives ceil(250 / 5) = 50 batches.
    /// </summary>
    private const int PortalWaveSize = 250;
    private const int WaveEnemiesPerBatch = 5;
    private const float PortalHealDuration = 5.0f;
    /// <summary>
    /// Cached shader property ID; it is 0 normally, fades to 1 before the boss vanishes and fades
    /// back to 0 when it returns.
    /// </summary>
    private static readonly int GhostBlend = Shader.PropertyToID("_GhostBlend");

    [Header("50% HP Portal Phase")]
    [SerializeField][Min(0.1f)] private float portalDistance = 0.6f;
    [SerializeField]private ParticleSystem portalVFX;
    [SerializeField][Min(0.01f)] private float portalFadeDuration = 0.75f;
    [SerializeField][Min(0)] private float returnPortalDelay = 1.0f;
    [SerializeField][Min(0.5f)] private float waveSpawnDuration = 5.0f;

    /// <summary>
    /// A HashSet, so adding the same mob twice has no effect; entries leave through the MobDied
    /// event, and the phase waits for the set to empty.
    /// </summary>
    private readonly HashSet<Mob> waveEnemies = new HashSet<Mob>();
    private UnitSpawnManager spawnManager;
    private Coroutine portalRoutine;
    private Coroutine portalHealRoutine;
    private Collider2D bossCollider;
    private Rigidbody2D bossBody;
    private bool portalPhaseReady;
    private bool portalPhaseUsed;
    private bool portalPhaseInProgress;
    private bool attackCompleted;
    private Vector3 portalWorldPosition;
    /// <summary>
    /// Distance from the boss to the VFX as placed in the scene; every portal opens at a ground
    /// position plus this offset.
    /// </summary>
    private Vector3 portalVisualOffset;

    public int RemainingWaveEnemies => waveEnemies.Count;
    protected override void Awake()
    {
        base.Awake();
        bossCollider = GetComponent<Collider2D>();
        bossBody = GetComponent<Rigidbody2D>();
        // Fires for every mob death; OnWaveEnemyDied only affects mobs that are in the wave set.
        // Unsubscribed in OnDestroy.
        GameEvents.CombatEvents.MobDied += OnWaveEnemyDied;
    }

    public override void InitializeBoss(UnitSpawnManager manager)
    {
        InitializePortalPhase(manager);
    }
    public override void CancelBossActions()
    {
        CancelPortalPhase();
    }

    public void InitializePortalPhase(UnitSpawnManager manager)
    {
        spawnManager = manager;
        // PortalPhase waits for the Attack animation's completion event before moving, so a
        // non-looping Attack clip is required alongside the VFX and animator.
        portalPhaseReady = portalVFX != null && animator != null && animator.HasNonLoopingAnimation(AnimationType.Attack);

        if (!portalPhaseReady)
        {
            Debug.LogError("Boss portal phase requires Portal VFX and a non-looping Attack animation.", this);
            return;
        }

        // The offset is read before ClosePortal deactivates the VFX.
        portalVisualOffset = portalVFX.transform.position - transform.position;
        ClosePortal();
        SetMaterialFloat(GhostBlend, 0f);
    }

    protected override void OnDestroy()
    {
        GameEvents.CombatEvents.MobDied -= OnWaveEnemyDied;
        base.OnDestroy();
    }
    private void LateUpdate()
    {
        // Keeps an open portal fixed at the world position it opened at while the boss moves.
        if (portalVFX != null && portalVFX.gameObject.activeSelf)
            portalVFX.transform.position = portalWorldPosition;
    }

    public override void ManagedUpdate(float deltaTime)
    {
        // The base AI is paused so it does not compete with the coroutine for movement and state.
        if (!portalPhaseInProgress)
            base.ManagedUpdate(deltaTime);
    }

    public override void ManagedFixedUpdate(float fixedDeltaTime)
    {
        if (!portalPhaseInProgress)
            base.ManagedFixedUpdate(fixedDeltaTime);
    }

    protected override float ConstrainIncomingDamage(float amount)
    {
        if (!portalPhaseReady || portalPhaseUsed)
            return amount;

        // Example: maxHP 1000, HP 600, hit 300 gives min(300, max(0, 600 - 500)) = 100, so HP
        // stops at exactly 500. Once the phase has been used, damage passes through unchanged.
        return Mathf.Min(amount, Mathf.Max(0f, HP - maxHP * 0.5f));
    }

    protected override void OnHealthReduced(float previousFraction, float currentFraction)
    {
        // Because of the damage cap, the hit that reaches exactly 0.5 qualifies; portalPhaseUsed
        // makes the phase happen once.
        if (!portalPhaseReady || portalPhaseUsed || currentFraction > 0.5f)
            return;

        portalPhaseUsed = true;
        portalPhaseInProgress = true;
        portalRoutine = StartCoroutine(PortalPhase());
    }

    private IEnumerator PortalPhase()
    {
        Vector3 entry = GetNearbyPortalPosition();
        moveDirection = (entry - transform.position).normalized;
        currentState = UnitState.Attack;
        attackCompleted = false;
        // Subscribed before Play so the completion event cannot be missed.
        animator.AnimationCompleted += OnAnimationCompleted;
        animator.Play(AnimationType.Attack, moveDirection);

        while (!attackCompleted)
            yield return null;

        animator.AnimationCompleted -= OnAnimationCompleted;
        OpenPortal(entry);
        currentState = UnitState.Move;
        animator.Play(AnimationType.Walk, moveDirection);
        WaitForFixedUpdate movementStep = new WaitForFixedUpdate();

        while (((Vector2)transform.position - (Vector2)entry).sqrMagnitude > 0.0001f)
        {
            // Speed is floored at 0.01 so a zero moveSpeed cannot stall the walk. The loop stops
            // within 0.01 units of the entry point (squared 0.0001).
            Vector2 nextPosition = Vector2.MoveTowards(bossBody.position, entry, Mathf.Max(0.01f, moveSpeed) * Time.fixedDeltaTime);
            bossBody.MovePosition(nextPosition);
            UpdateSortingOrderIfNeeded(nextPosition.y);
            yield return movementStep;
        }

        currentState = UnitState.Skill;
        animator.Play(AnimationType.Idle, moveDirection);
        yield return FadeGhost(0f, 1f);
        // After the fade the boss becomes untouchable: invulnerable, collider off, removed from
        // the enemy list, mark removed, sprite hidden.
        IsInvulnerable = true;
        bossCollider.enabled = false;
        EnemyExtension.currentEnemies?.Remove(this);
        RemoveMark();
        spriteRenderer.enabled = false;
        ClosePortal();
        // The heal runs in parallel with the wave spawning below.
        portalHealRoutine = StartCoroutine(HealInsidePortal());

        waveEnemies.Clear();
        int batchCount = Mathf.CeilToInt((float)PortalWaveSize / WaveEnemiesPerBatch);
        // The delay is split over the gaps between batches: 5 s / (50 - 1) is about 0.102 s per
        // pause.
        WaitForSeconds spawnDelay = new WaitForSeconds(Mathf.Max(0.5f, waveSpawnDuration) /(batchCount - 1));

        for (int i = 0; i < PortalWaveSize; i++)
        {
            Mob spawned = spawnManager != null ? spawnManager.SpawnBossWaveEnemy(this) : null;
            if (spawned == null)
            {
                // A missing spawn manager or a failed spawn ends the wave early; enemies already
                // spawned must still be cleared.
                Debug.LogError($"Boss wave could only spawn {i}/{PortalWaveSize} enemies. Check the room enemy pools.", this);
                break;
            }

            waveEnemies.Add(spawned);
            // Pauses after every fifth spawn except the last, giving 49 pauses for 250 enemies.
            if (i + 1 < PortalWaveSize &&(i + 1) % WaveEnemiesPerBatch ==0)
                yield return spawnDelay;
        }

        // HealInsidePortal sets its field to null when done, so the boss waits for both the
        // cleared wave and the full heal.
        while (waveEnemies.Count > 0 || portalHealRoutine != null)
            yield return null;

        Vector3 returnPosition = GetRandomRoomPosition();
        OpenPortal(returnPosition);
        yield return new WaitForSeconds(returnPortalDelay);
        // The Rigidbody and the transform are both moved so physics and rendering agree on the
        // teleport.
        bossBody.position = returnPosition;
        transform.position = returnPosition;
        portalVFX.transform.position = portalWorldPosition;
        UpdateSortingOrderIfNeeded();
        spriteRenderer.enabled = true;
        yield return FadeGhost(1f, 0f);
        ClosePortal();
        IsInvulnerable = false;
        bossCollider.enabled = true;
        // Re-added only if absent, so the enemy list never holds the boss twice.
        if (EnemyExtension.currentEnemies != null && !EnemyExtension.currentEnemies.Contains(this))
            EnemyExtension.currentEnemies.Add(this);
        // Cleared before patrol so the base updates resume.
        portalPhaseInProgress = false;
        SetMobStateToPatrol();
        portalRoutine = null;
    }

    private IEnumerator HealInsidePortal()
    {
        float startingHP = HP;
        float startedAt = Time.time;
        while (Time.time - startedAt < PortalHealDuration)
        {
            // Linear heal over 5 s; for example, from 500 of 1000, HP is 750 after 2.5 s. The
            // final assignment then sets the exact maxHP.
            HP = Mathf.Lerp(startingHP, maxHP, (Time.time - startedAt) / PortalHealDuration);
            yield return null;
        }

        HP = maxHP;
        portalHealRoutine = null;
    }

    private void OnAnimationCompleted(AnimationType type)
    {
        if (type == AnimationType.Attack)
            attackCompleted = true;
    }

    private void OnWaveEnemyDied(Mob enemy)
    {
        waveEnemies.Remove(enemy);
    }

    private IEnumerator FadeGhost(float from, float to)
    {
        // The duration is floored at 0.01 s; the frame loop may stop short of the end, so the
        // target value is set explicitly afterwards.
        float duration = Mathf.Max(0.01f, portalFadeDuration);
        for (float elapsed = 0f; elapsed < duration; elapsed += Time.deltaTime)
        {
            SetMaterialFloat(GhostBlend, Mathf.Lerp(from, to, elapsed / duration));
            yield return null;
        }

        SetMaterialFloat(GhostBlend, to);
    }

    private Vector3 GetNearbyPortalPosition()
    {
        // Picks a random direction at portalDistance (at least 0.1) from the boss, in the parent's
        // local space.
        Vector2 offset = Random.insideUnitCircle.normalized * Mathf.Max(0.1f, portalDistance);
        Vector3 localPosition = transform.localPosition + (Vector3)offset;

        float maxX = Mathf.Max(0.01f, boundary.x);
        float maxY = Mathf.Max(0.01f, boundary.y);
        // Diamond-shaped room check, |x|/bx + |y|/by ≤ 0.9. Example: boundary (4, 2) and point (3,
        // 1) sum to 1.25, so the point is scaled by 0.72 to (2.16, 0.72), which sums to 0.9.
        float normalizedDistance = Mathf.Abs(localPosition.x / maxX) + Mathf.Abs(localPosition.y / maxY);
        if (normalizedDistance > 0.9f)
            localPosition *= 0.9f / normalizedDistance;

        localPosition.z = 0f;
        return transform.parent != null ? transform.parent.TransformPoint(localPosition) : localPosition;
    }

    private Vector3 GetRandomRoomPosition()
    {
        float x = Random.value;
        float y = Random.value;
        // With x and y uniform in [0, 1], this maps the unit square onto the diamond |u|/bx +
        // |v|/by ≤ 1: (0,0) goes to (-bx, 0) and (1,0) goes to (0, by). Scaling by 0.9 keeps the
        // point off the edge.
        Vector3 localPosition = new Vector3((x + y - 1f) * boundary.x, (x - y) * boundary.y, 0f);
        localPosition *= 0.9f;

        return transform.parent != null ? transform.parent.TransformPoint(localPosition) : localPosition;
    }

    private void OpenPortal(Vector3 groundPosition)
    {
        portalWorldPosition = groundPosition + portalVisualOffset;
        portalVFX.transform.position = portalWorldPosition;
        portalVFX.gameObject.SetActive(true);
        portalVFX.Play(true);
    }

    private void ClosePortal()
    {
        // Null-checked because InitializePortalPhase and CancelPortalPhase call this even when no
        // VFX is assigned.
        if (portalVFX == null)
            return;

        portalVFX.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
        portalVFX.gameObject.SetActive(false);
    }

    public void CancelPortalPhase()
    {
        // portalPhaseUsed stays true, so a cancelled phase never runs again.
        if (portalHealRoutine != null)
            StopCoroutine(portalHealRoutine);
        portalHealRoutine = null;

        if (portalRoutine != null)
            StopCoroutine(portalRoutine);

        portalRoutine = null;
        if (animator != null)
            animator.AnimationCompleted -= OnAnimationCompleted;

        waveEnemies.Clear();
        ClosePortal();
        SetMaterialFloat(GhostBlend, 0f);
        if (spriteRenderer != null)
            spriteRenderer.enabled = true;
        IsInvulnerable = false;

        // The state is reset only if the phase was running, so a cancel at any other time leaves
        // the current state alone.
        if (portalPhaseInProgress)
        {
            portalPhaseInProgress = false;
            currentState = UnitState.None;
        }
    }
}
