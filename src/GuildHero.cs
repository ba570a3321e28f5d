/*
 * Moves a guild hero sprite between two states. It idles for a random 1 to 4 seconds, then walks
 * to a random nearby point kept inside a diamond-shaped area around its parent's origin, and goes
 * back to idle on arrival. Update sets the draw order from height each frame and then runs the
 * idle or patrol step for currentState. Party and expedition changes show or hide two bobbing
 * marker objects, each with its own looping tween. A blessing unlock for this hero plays a
 * level-up particle.
 */
using DG.Tweening;
using UnityEngine;

public class GuildHero : MonoBehaviour
{
    [Header("Hero Specs")]
    public HeroType unitType;

    [Header("References")]
    public GuildHeroAnimator animator;
    public SpriteRenderer spriteRenderer;
    public GameObject floatingReferenceParty;
    public GameObject floatingReferenceExpedition;
    public ParticleSpriteAnimator levelUpParticle;

    [Header("Runtime")]
    public UnitState currentState;
    [HideInInspector] public float lastDamageTime;
    public float moveSpeed = 0.25f;
    public float patrolRadius = 2f;
    [SerializeField] private Vector2 patrolBoundaryInset = new Vector2(0.64f, 0.32f);

    private Vector2 moveDirection = Vector2.zero;
    private float lastPatrolTime;
    private float patrolInterval;
    private Vector3 patrolTarget;
    /// <summary>
    /// Half-extents of the patrol area in local space; patrolBoundaryInset is subtracted from each
    /// axis before use.
    /// </summary>
    public Vector2 boundary;
    Tween floatingReferenceTweenGuild;
    Tween floatingReferenceTweenExpedition;

    private void Start()
    {
        GameEvents.UpgradeEvents.BlessingUnlocked += OnBlessingUnlocked;
        GameEvents.GameplayEvents.HeroAssignedToParty += OnHeroAssignedToParty;
        GameEvents.GameplayEvents.PartyChanged += ControlVisuals;
        GameEvents.ExpeditionEvents.AssignmentChanged += ControlVisuals;

        ControlVisuals();
    }

    /// <summary>
    /// Re-reads both marker states from the guild data, so any party or assignment change can call
    /// it whichever hero changed.
    /// </summary>
    public void ControlVisuals()
    {
        if (GuildExtension.IsHeroInParty(unitType))
        {
            StartFloatingReferenceTweenGuild();
        }
        else
        {
            KillFloatingReferenceTweenGuild();
        }

        if (GuildExtension.IsHeroInExpedition(unitType))
        {
            StartFloatingReferenceTweenExpedition();
        }
        else
        {
            KillFloatingReferenceTweenExpedition();
        }
    }

    private void OnDestroy()
    {
        KillFloatingReferenceTweenGuild();
        KillFloatingReferenceTweenExpedition();
        GameEvents.UpgradeEvents.BlessingUnlocked -= OnBlessingUnlocked;
        GameEvents.GameplayEvents.HeroAssignedToParty -= OnHeroAssignedToParty;
        GameEvents.GameplayEvents.PartyChanged -= ControlVisuals;
        GameEvents.ExpeditionEvents.AssignmentChanged -= ControlVisuals;
    }

    public void OnHeroAssignedToParty(HeroType hero)
    {
        ControlVisuals();
    }

    public virtual void OnBlessingUnlocked(BlessingUI ui, HeroType hero, BlessingType type)
    {
        if (hero != unitType)
            return;

        // Skips while the particle is still showing, so overlapping unlocks do not restart it.
        if (levelUpParticle.gameObject.activeSelf)
            return;

        levelUpParticle.gameObject.SetActive(true);
        levelUpParticle.Play(levelUpParticle.transform.position);
    }

    /// <summary>
    /// The sorting order is the negated height times 100, truncated. A y of 1.23 gives -123 and a y
    /// of -0.5 gives 50, so lower heroes are drawn in front.
    /// </summary>
    public virtual void Update()
    {
        // order in sorting layer
        spriteRenderer.sortingOrder = -(int)(transform.position.y * 100);

        switch (currentState)
        {
            case UnitState.Idle:
                MobState_Idle();
                break;
            case UnitState.Patrol:
                MobsState_Patrol();
                break;
        }
    }

    public void MobState_Idle()
    {
        // The hero stays idle until the random interval set on entering idle has passed.
        if (Time.time - lastPatrolTime < patrolInterval)
            return;

        SetHeroStateToPatrol();
    }

    public void MobsState_Patrol()
    {
        transform.localPosition = Vector3.MoveTowards(transform.localPosition, patrolTarget, moveSpeed * Time.deltaTime);

        // Being within about 0.07 units (a squared distance of 0.005) counts as arrival.
        if ((transform.localPosition - patrolTarget).sqrMagnitude < 0.005f)
            SetHeroStateToIdle();
    }

    public void SetHeroStateToPatrol()
    {
        SetTargetPos(patrolRadius);
        animator.Play(AnimationType.Walk, moveDirection);
        currentState = UnitState.Patrol;
    }

    public void SetHeroStateToIdle()
    {
        animator.Play(AnimationType.Idle, moveDirection);
        lastPatrolTime = Time.time;
        patrolInterval = Random.Range(1f, 4f);
        currentState = UnitState.Idle;
    }

    /// <summary>
    /// Picks a random point within radius of the current position and clamps it to the inner
    /// rectangle. If the point lies outside the diamond |x|/bx + |y|/by ≤ 1, one randomly chosen
    /// coordinate is pulled onto the diamond's edge. With inner extents (1.36, 0.68) and a point
    /// (1.0, 0.5) the ratio is about 1.47, and adjusting y gives 0.68 × (1 − 1.0/1.36) ≈ 0.18.
    /// </summary>
    public void SetTargetPos(float radius)
    {
        Vector2 patrolBoundary = GetInnerPatrolBoundary();

        Vector2 randomDirection = Random.insideUnitCircle * radius;
        Vector3 target = transform.localPosition + new Vector3(randomDirection.x, randomDirection.y, 0f);

        target = new Vector3(
            Mathf.Clamp(target.x, -patrolBoundary.x, patrolBoundary.x),
            Mathf.Clamp(target.y, -patrolBoundary.y, patrolBoundary.y),
            0f);

        // When either inner extent is zero the ratio is forced to 0, which skips the edge
        // projection and its division by that extent.
        float boundaryRatio = patrolBoundary.x > 0f && patrolBoundary.y > 0f
            ? Mathf.Abs(target.x / patrolBoundary.x) + Mathf.Abs(target.y / patrolBoundary.y)
            : 0f;

        if (boundaryRatio > 1f)
        {
            if (Random.Range(0f, 1f) > 0.5f)
                target.y = GetSign(target.y) * patrolBoundary.y * (1f - Mathf.Abs(target.x) / patrolBoundary.x);
            else
                target.x = GetSign(target.x) * patrolBoundary.x * (1f - Mathf.Abs(target.y) / patrolBoundary.y);
        }

        // The direction is taken after the adjustments so the walk animation faces the point
        // actually travelled to.
        moveDirection = (target - transform.localPosition).normalized;
        patrolTarget = target;
    }

    Vector2 GetInnerPatrolBoundary()
    {
        // With the default inset, a boundary of (2, 1) yields (1.36, 0.68). Each axis is floored
        // at 0, and a negative inset counts as 0.
        return new Vector2(
            Mathf.Max(0f, boundary.x - Mathf.Max(0f, patrolBoundaryInset.x)),
            Mathf.Max(0f, boundary.y - Mathf.Max(0f, patrolBoundaryInset.y)));
    }

    /// <summary>
    /// Zero maps to +1, so a point lying on an axis is projected to the positive side.
    /// </summary>
    static float GetSign(float value)
    {
        return value < 0f ? -1f : 1f;
    }


    /// <summary>
    /// Kills any running marker tween first, then bobs the marker 0.1 units up and back every 0.75
    /// seconds without end. The tween dies with the marker object and clears its own field when
    /// killed.
    /// </summary>
    private void StartFloatingReferenceTweenGuild()
    {
        if (floatingReferenceParty == null)
            return;

        KillFloatingReferenceTweenGuild();
        floatingReferenceParty.SetActive(true);

        var floatingReferenceTransform = floatingReferenceParty.transform;
        floatingReferenceTweenGuild = floatingReferenceTransform.DOLocalMoveY(floatingReferenceTransform.localPosition.y + 0.1f, 0.75f)
                                           .SetLoops(-1, LoopType.Yoyo)
                                           .SetEase(Ease.InOutSine)
                                           .SetLink(floatingReferenceParty, LinkBehaviour.KillOnDestroy)
                                           .SetTarget(floatingReferenceTransform)
                                           .OnKill(() => floatingReferenceTweenGuild = null);
    }

    /// <summary>
    /// Rewinding before the kill puts the marker back at its starting height. Without it, the next
    /// start, which reads the current height, would bob from a raised position.
    /// </summary>
    private void KillFloatingReferenceTweenGuild()
    {
        floatingReferenceTweenGuild?.Rewind();
        floatingReferenceTweenGuild?.Kill();
        floatingReferenceTweenGuild = null;

        if (floatingReferenceParty != null)
            floatingReferenceParty.SetActive(false);
    }

    /// <summary>
    /// Gives the expedition marker the same bobbing as the party marker, with its own tween field.
    /// </summary>
    private void StartFloatingReferenceTweenExpedition()
    {
        if (floatingReferenceExpedition == null)
            return;

        KillFloatingReferenceTweenExpedition();
        floatingReferenceExpedition.SetActive(true);

        var floatingReferenceTransform = floatingReferenceExpedition.transform;
        floatingReferenceTweenExpedition = floatingReferenceTransform.DOLocalMoveY(floatingReferenceTransform.localPosition.y + 0.1f, 0.75f)
                                           .SetLoops(-1, LoopType.Yoyo)
                                           .SetEase(Ease.InOutSine)
                                           .SetLink(floatingReferenceExpedition, LinkBehaviour.KillOnDestroy)
                                           .SetTarget(floatingReferenceTransform)
                                           .OnKill(() => floatingReferenceTweenExpedition = null);
    }

    private void KillFloatingReferenceTweenExpedition()
    {
        floatingReferenceTweenExpedition?.Rewind();
        floatingReferenceTweenExpedition?.Kill();
        floatingReferenceTweenExpedition = null;

        if (floatingReferenceExpedition != null)
            floatingReferenceExpedition.SetActive(false);
    }
}
