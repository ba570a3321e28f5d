/*
 * Runs a one-shot charge. After Init, a row of guard visuals is laid out in evenly spaced parallel
 * lanes across a diamond-shaped room, and each guard runs its lane after a random delay. Every mob
 * a guard passes takes damage at most once. ChargeCR waits for all guard coroutines through a
 * shared running counter, then Despawn destroys the command. Gameplay events and leaving the Play
 * state also call Despawn, which a flag makes run only once, and OnDestroy removes those
 * subscriptions.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class ChargeCommand : MonoBehaviour
{
    [Header("Charge Command")]
    [SerializeField] private Vector2 chargeDirection = new Vector2(-1f, -0.45f);
    [SerializeField] private Vector2 animationDirection = new Vector2(-1f, -1f);
    [SerializeField][Min(0.05f)] private float laneSpacing = 0.8f;
    [SerializeField][Min(0.1f)] private float moveSpeed = 6f;
    [SerializeField][Min(0.05f)] private float hitRadius = 0.35f;
    [SerializeField][Min(1f)] private float ownerDamagePercentage = 100f;
    /// <summary>
    /// Frame of the run animation held while the guard moves; the rest of the animation plays after
    /// it arrives.
    /// </summary>
    [SerializeField][Min(0)] private int chargeHoldFrameIndex = 2;
    [SerializeField][Min(0f)] private float boundaryPadding = 0.35f;
    [SerializeField][Min(0f)] private float minStartDelay = 0.1f;
    [SerializeField][Min(0f)] private float maxStartDelay = 0.5f;

    [Header("References")]
    [SerializeField] private GameObject royalGuardVisualPrefab;
    /// <summary>
    /// Used when no prefab is set; if this is empty too, every child transform becomes a guard.
    /// </summary>
    [SerializeField] private Transform[] royalGuardVisuals;

    private Crusader owner;
    private Vector2 roomBoundary;
    private Vector2 normalizedChargeDirection;
    /// <summary>
    /// The charge direction rotated 90 degrees counterclockwise; lane offsets are measured along
    /// it.
    /// </summary>
    private Vector2 perpendicularDirection;
    private int mobLayerMask;
    /// <summary>
    /// Fixed buffer for the non-allocating overlap, so at most 32 colliders are seen per guard per
    /// frame.
    /// </summary>
    private readonly Collider2D[] hits = new Collider2D[32];
    /// <summary>
    /// Shared by all guards, so a mob struck by one guard is not damaged again by another during
    /// this charge.
    /// </summary>
    private readonly HashSet<Mob> damagedMobSet = new HashSet<Mob>();
    /// <summary>
    /// Holds every guard still set up or running, whether spawned or taken from the scene;
    /// spawnedGuards holds only prefab instances, which Despawn destroys explicitly.
    /// </summary>
    private readonly List<RoyalGuardCharge> activeGuards = new List<RoyalGuardCharge>();
    private readonly List<Transform> spawnedGuards = new List<Transform>();

    /// <summary>
    /// Each guard coroutine decrements this once on every exit path, and ChargeCR waits for it to
    /// reach zero.
    /// </summary>
    private int runningGuardCount;
    private int cachedChargeDamage;

    private Coroutine chargeCoroutine;
    private bool isDespawning;

    /// <summary>
    /// Per-guard state: the cached animator and renderers, plus the lane's clipped start and end
    /// points.
    /// </summary>
    private class RoyalGuardCharge
    {
        public Transform transform;
        public HeroSpriteAnimator animator;
        public SpriteRenderer[] renderers;
        public Vector3 startPosition;
        public Vector3 endPosition;
    }

    private void Awake()
    {
        // Bit mask for the Mob layer, used to filter the overlap query.
        mobLayerMask = 1 << LayerMask.NameToLayer("Mob");
    }

    public bool Init(Crusader owner)
    {
        this.owner = owner;
        roomBoundary = owner.boundary;
        // Fixed at Init: 12.4 damage at 150 percent gives 18.6, rounded to 19, and the result is
        // never below 1.
        cachedChargeDamage = owner.weapon != null
            ? Mathf.Max(1, Mathf.RoundToInt(owner.weapon.damage * ownerDamagePercentage / 100f))
            : 1;
        normalizedChargeDirection = chargeDirection.sqrMagnitude > 0f ? chargeDirection.normalized : Vector2.left;
        perpendicularDirection = new Vector2(-normalizedChargeDirection.y, normalizedChargeDirection.x);

        // Any of these ends the charge; OnDestroy removes the subscriptions again.
        GameEvents.GameplayEvents.SessionEnded += Despawn;
        GameEvents.GameplayEvents.LootingDone += Despawn;
        GameEvents.GameplayEvents.ClearMobs += Despawn;
        GameEvents.GameStateChanged += OnGameStateChanged;

        // Every false return means no charge runs, and in each of those paths the object has
        // already been despawned.
        if (!SessionManager.IsLootingActive)
        {
            Despawn();
            return false;
        }

        if (!SetupCharges()) return false;

        chargeCoroutine = StartCoroutine(ChargeCR());

        return true;
    }

    private bool SetupCharges()
    {
        activeGuards.Clear();
        spawnedGuards.Clear();
        damagedMobSet.Clear();

        int chargeCount = GetChargeCount();

        if (royalGuardVisualPrefab != null)
        {
            SpawnRoyalGuardVisuals(chargeCount);
        }
        else
        {
            CollectManualRoyalGuardVisuals();
            chargeCount = activeGuards.Count;
        }

        if (activeGuards.Count == 0)
        {
            Despawn();

            return false;
        }

        Vector2 offsetRange = GetLaneOffsetRange();
        float minimumOffset = offsetRange.x;
        float maximumOffset = offsetRange.y;
        // Clamped so that padding wider than the room puts every lane at minimumOffset instead of
        // reversing the lane order.
        float totalOffset = Mathf.Max(0f, maximumOffset - minimumOffset);

        int guardCount = activeGuards.Count;

        // Iterates backwards so RemoveGuard can drop the current entry without skipping one, and
        // spreads lanes using the original count: with six guards, index 2 sits at 0.4 of the
        // range, and a lone guard takes the middle.
        for (int i = activeGuards.Count - 1; i >= 0; --i)
        {
            float ratio = guardCount == 1 ? 0.5f : i / (guardCount - 1f);
            float lateralOffset = minimumOffset + totalOffset * ratio;

            if (!TryGetLanePath(lateralOffset, out Vector3 startPosition, out Vector3 endPosition))
            {
                RemoveGuard(activeGuards[i]);

                continue;
            }

            RoyalGuardCharge guard = activeGuards[i];
            guard.startPosition = startPosition;
            guard.endPosition = endPosition;
            guard.transform.position = startPosition;
            UpdateSortingOrder(guard);
        }

        if (activeGuards.Count > 0) return true;

        Despawn();

        return false;
    }

    /// <summary>
    /// With a valid room, fits one lane per laneSpacing across the padded width: boundary (5, 3)
    /// with the default direction gives offsets of about -2.39 to 2.39, so floor(4.77 / 0.8) + 1 =
    /// 6 guards. Without a room size, it falls back to the visual count or 5.
    /// </summary>
    private int GetChargeCount()
    {
        if (roomBoundary.x <= 0f || roomBoundary.y <= 0f)
        {
            return Mathf.Max(1, royalGuardVisuals != null && royalGuardVisuals.Length > 0 ? royalGuardVisuals.Length : 5);
        }

        Vector2 offsetRange = GetLaneOffsetRange();

        return Mathf.Max(1, Mathf.FloorToInt((offsetRange.y - offsetRange.x) / laneSpacing) + 1);
    }

    /// <summary>
    /// Projects the four diamond corners onto the perpendicular to find the room's extent across
    /// the lanes, then shrinks both ends by boundaryPadding; without a room size, the range spans
    /// two lane spacings on each side.
    /// </summary>
    private Vector2 GetLaneOffsetRange()
    {
        if (roomBoundary.x <= 0f || roomBoundary.y <= 0f)
        {
            return new Vector2(-laneSpacing * 2f, laneSpacing * 2f);
        }

        Vector2[] roomCorners =
        {
            new Vector2(roomBoundary.x, 0f),
            new Vector2(-roomBoundary.x, 0f),
            new Vector2(0f, roomBoundary.y),
            new Vector2(0f, -roomBoundary.y),
        };

        float minimumOffset = float.MaxValue;
        float maximumOffset = float.MinValue;

        for (int i = 0; i < roomCorners.Length; ++i)
        {
            float offset = Vector2.Dot(roomCorners[i], perpendicularDirection);

            minimumOffset = Mathf.Min(minimumOffset, offset);
            maximumOffset = Mathf.Max(maximumOffset, offset);
        }

        return new Vector2(minimumOffset + boundaryPadding, maximumOffset - boundaryPadding);
    }

    private void SpawnRoyalGuardVisuals(int count)
    {
        for (int i = 0; i < count; ++i)
        {
            // Spawned as children of this object.
            GameObject guardObject = Instantiate(royalGuardVisualPrefab, transform);
            guardObject.SetActive(true);

            spawnedGuards.Add(guardObject.transform);
            activeGuards.Add(CreateGuard(guardObject.transform));
        }
    }

    private void CollectManualRoyalGuardVisuals()
    {
        if (royalGuardVisuals != null && royalGuardVisuals.Length > 0)
        {
            for (int i = 0; i < royalGuardVisuals.Length; ++i)
            {
                if (royalGuardVisuals[i] == null) continue;

                activeGuards.Add(CreateGuard(royalGuardVisuals[i]));
            }

            return;
        }

        for (int i = 0; i < transform.childCount; ++i)
        {
            activeGuards.Add(CreateGuard(transform.GetChild(i)));
        }
    }

    private RoyalGuardCharge CreateGuard(Transform guardTransform)
    {
        return new RoyalGuardCharge
        {
            transform = guardTransform,
            animator = guardTransform.GetComponentInChildren<HeroSpriteAnimator>(true),
            renderers = guardTransform.GetComponentsInChildren<SpriteRenderer>(true),
        };
    }

    /// <summary>
    /// Destroys the guard's object whether it was spawned or placed manually; removing it from
    /// spawnedGuards keeps Despawn from destroying it a second time.
    /// </summary>
    private void RemoveGuard(RoyalGuardCharge guard)
    {
        if (guard == null) return;

        activeGuards.Remove(guard);

        if (guard.transform == null) return;

        spawnedGuards.Remove(guard.transform);
        Destroy(guard.transform.gameObject);
    }

    /// <summary>
    /// The room is the diamond |x|/bx + |y|/by &lt;= 1, and each ClipLineToRoom call narrows the
    /// range of t along base + t * direction to one edge's side. The path is trimmed at both ends
    /// by the padding, but never by more than a quarter of the span, and paths shorter than 0.1
    /// units are rejected.
    /// </summary>
    private bool TryGetLanePath(float laneOffset, out Vector3 startPosition, out Vector3 endPosition)
    {
        startPosition = Vector3.zero;
        endPosition = Vector3.zero;

        if (roomBoundary.x <= 0f || roomBoundary.y <= 0f)
        {
            // Without a room size, each lane is a 4-unit path centered on its offset.
            startPosition = perpendicularDirection * laneOffset - normalizedChargeDirection * 2f;
            endPosition = perpendicularDirection * laneOffset + normalizedChargeDirection * 2f;

            return true;
        }

        float tMin = float.MinValue;
        float tMax = float.MaxValue;
        Vector2 lineBase = perpendicularDirection * laneOffset;

        if (!ClipLineToRoom(new Vector2(1f / roomBoundary.x, 1f / roomBoundary.y), lineBase, ref tMin, ref tMax)) return false;
        if (!ClipLineToRoom(new Vector2(1f / roomBoundary.x, -1f / roomBoundary.y), lineBase, ref tMin, ref tMax)) return false;
        if (!ClipLineToRoom(new Vector2(-1f / roomBoundary.x, 1f / roomBoundary.y), lineBase, ref tMin, ref tMax)) return false;
        if (!ClipLineToRoom(new Vector2(-1f / roomBoundary.x, -1f / roomBoundary.y), lineBase, ref tMin, ref tMax)) return false;
        if (tMax <= tMin) return false;

        float endTrim = Mathf.Min(boundaryPadding, (tMax - tMin) * 0.25f);

        startPosition = lineBase + normalizedChargeDirection * (tMin + endTrim);
        endPosition = lineBase + normalizedChargeDirection * (tMax - endTrim);

        return (endPosition - startPosition).sqrMagnitude > 0.01f;
    }

    /// <summary>
    /// Keeps the part of the line where normal · point &lt;= 1. Substituting base + t * direction
    /// gives t * denominator &lt;= numerator, so a positive denominator bounds t from above and a
    /// negative one from below. A near-parallel line is kept whole if its base lies on the inner
    /// side of that edge, and rejected otherwise.
    /// </summary>
    private bool ClipLineToRoom(Vector2 normal, Vector2 lineBase, ref float tMin, ref float tMax)
    {
        float denominator = Vector2.Dot(normal, normalizedChargeDirection);
        float numerator = 1f - Vector2.Dot(normal, lineBase);

        if (Mathf.Abs(denominator) < 0.0001f) return numerator >= 0f;

        float intersection = numerator / denominator;

        if (denominator > 0f) tMax = Mathf.Min(tMax, intersection);
        else tMin = Mathf.Max(tMin, intersection);

        return tMin <= tMax;
    }

    private IEnumerator ChargeCR()
    {
        // Set before any guard starts, so an early finisher cannot bring it to zero while others
        // are still being launched.
        runningGuardCount = activeGuards.Count;

        for (int i = 0; i < activeGuards.Count; ++i)
        {
            if (!SessionManager.IsLootingActive)
            {
                // Destroying the object also ends the guard coroutines already started.
                Despawn();

                yield break;
            }

            // Max keeps the range valid if the maximum delay is set below the minimum.
            float delay = Random.Range(minStartDelay, Mathf.Max(minStartDelay, maxStartDelay));

            StartCoroutine(GuardChargeCR(activeGuards[i], delay));
        }

        while (runningGuardCount > 0) yield return null;

        chargeCoroutine = null;

        Despawn();
    }

    private IEnumerator GuardChargeCR(RoyalGuardCharge guard, float delay)
    {
        // Started before the delay, so the held pose shows while the guard waits.
        PlayChargeAnimation(guard);

        if (delay > 0f) yield return new WaitForSeconds(delay);
        if (!SessionManager.IsLootingActive)
        {
            runningGuardCount--;

            yield break;
        }

        // MoveTowards never overshoots, so the loop ends once the guard is within 0.1 units of its
        // end point, damaging along the way on each frame.
        while ((guard.transform.position - guard.endPosition).sqrMagnitude > 0.01f)
        {
            if (!SessionManager.IsLootingActive)
            {
                runningGuardCount--;

                yield break;
            }

            guard.transform.position = Vector3.MoveTowards(
                guard.transform.position,
                guard.endPosition,
                moveSpeed * Time.deltaTime);

            DamageTargets(guard.transform.position);
            UpdateSortingOrder(guard);

            yield return null;
        }

        // The remaining time is read before resuming, so the guard is removed only after the rest
        // of the animation has played.
        float remainingDuration = ResumeChargeAnimation(guard);

        if (remainingDuration > 0f) yield return new WaitForSeconds(remainingDuration);

        RemoveGuard(guard);

        runningGuardCount--;
    }

    private void DamageTargets(Vector3 position)
    {
        // Without an owner weapon, the whole charge ends.
        if (owner == null || owner.weapon == null)
        {
            Despawn();

            return;
        }

        int hitCount = Physics2D.OverlapCircleNonAlloc(position, hitRadius, hits, mobLayerMask);

        for (int i = 0; i < hitCount; ++i)
        {
            if (!hits[i].TryGetComponent(out Mob mob)) continue;
            if (!IsValidTarget(mob)) continue;

            // Add returns false for a mob already damaged by any guard.
            if (!damagedMobSet.Add(mob)) continue;

            owner.GiveDamage(owner, mob, cachedChargeDamage);
        }
    }

    private bool IsValidTarget(Mob mob)
    {
        if (mob == null) return false;
        if (mob is Chest) return false;
        if (!mob.gameObject.activeSelf) return false;
        if (mob.currentState == UnitState.Die) return false;

        return true;
    }

    private void UpdateSortingOrder(RoyalGuardCharge guard)
    {
        if (guard.renderers == null) return;

        for (int i = 0; i < guard.renderers.Length; ++i)
        {
            SpriteRenderer spriteRenderer = guard.renderers[i];

            if (spriteRenderer == null) continue;

            // Lower positions draw in front: y = 1.25 gives -125, and y = -2 gives 200.
            spriteRenderer.sortingOrder = -(int)(spriteRenderer.transform.position.y * 100f);
        }
    }

    private void PlayChargeAnimation(RoyalGuardCharge guard)
    {
        if (guard.animator == null) return;

        Vector2 direction = animationDirection.sqrMagnitude > 0f ? animationDirection.normalized : normalizedChargeDirection;

        guard.animator.PlayAndHoldAtFrame(AnimationType.AttackRun, direction, chargeHoldFrameIndex);
    }

    private float ResumeChargeAnimation(RoyalGuardCharge guard)
    {
        if (guard.animator == null) return 0f;

        float remainingDuration = guard.animator.GetCurrentAnimationRemainingDuration();

        guard.animator.Resume();

        return remainingDuration;
    }

    public void Despawn()
    {
        // Several events and code paths can call this, and the flag limits the teardown to one
        // pass.
        if (isDespawning) return;

        isDespawning = true;

        if (chargeCoroutine != null)
        {
            StopCoroutine(chargeCoroutine);
            chargeCoroutine = null;
        }

        for (int i = spawnedGuards.Count - 1; i >= 0; --i)
        {
            if (spawnedGuards[i] != null) Destroy(spawnedGuards[i].gameObject);
        }

        // Destroying the object stops its remaining coroutines and triggers OnDestroy.
        Destroy(gameObject);
    }

    private void OnDestroy()
    {
        GameEvents.GameplayEvents.SessionEnded -= Despawn;
        GameEvents.GameplayEvents.LootingDone -= Despawn;
        GameEvents.GameplayEvents.ClearMobs -= Despawn;
        GameEvents.GameStateChanged -= OnGameStateChanged;

        damagedMobSet.Clear();
    }

    private void OnGameStateChanged(GameState state)
    {
        // Any state other than Play ends the charge.
        if (state != GameState.Play) Despawn();
    }
}
