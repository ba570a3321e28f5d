/*
 * Spawns the player's heroes at a spawn point and walks them in a loose formation through an
 * ordered list of scene targets, fading a statistics label in and out at each target, steering the
 * camera after the group and swapping the global volume profile for the ending. Play stops any
 * earlier run and starts SequenceRoutine, which validates the setup, picks hero prefabs, spawns
 * one EndingHeroActor per hero and starts the camera coroutine. It then runs the per-frame route
 * loop until no hero has work left, sets every hero to idle and raises sequenceCompleted. The
 * loop, camera and text helpers share activeHeroes, currentGroupDirection and isPlaying; isPlaying
 * also ends the camera loop. A delayed popup appears once per run, after every hero has reached
 * the target at index 2.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using DG.Tweening;
using DG.Tweening.Plugins.Options;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Rendering;
using Utils;

/// <summary>
/// Plays the ending hero route defined by the scene transforms assigned in the inspector.
///
/// Minimal integration example:
/// 1. Place two empty transforms: one at the hero spawn point, one at the first route target.
/// 2. Add this component to a scene object.
/// 3. Assign spawnPoint and routeTargets[0].target.
/// 4. Call Play() from a completion event, or enable playOnStart for testing.
///
/// The controller spawns the player's current hero group, starts their run animation,
/// moves them to the first target, then follows the remaining route targets in order.
/// Each route target shows a localized ending label, chosen by its index, when the first
/// hero heads towards it.
/// </summary>
public class EndingSequenceController : MonoBehaviour
{
    /// <summary>
    /// Caps the prefab list when clampToSixHeroes is set, and sizes activeHeroes up front;
    /// FormationOffsetCalculator has hand-placed slots for exactly this many heroes.
    /// </summary>
    private const int MaxSupportedHeroCount = 6;
    /// <summary>
    /// A dot product of 0.99 between unit vectors is about 8 degrees, so a repeated animation
    /// request closer than that to the current facing is skipped.
    /// </summary>
    private const float DirectionRefreshDotThreshold = 0.99f;
    /// <summary>
    /// Matched exactly against child names by FindChildRecursive; only the first match found is
    /// deactivated.
    /// </summary>
    private const string HeroHighlighterName = "Hero Highlighter";
    /// <summary>
    /// Compared with a routeTargets list index, not a step index, so the popup is tied to the third
    /// inspector entry even when earlier entries are skipped.
    /// </summary>
    private const int CompletionPopupTargetIndex = 2;
    /// <summary>
    /// Texts for this target index and above are never faded out. Index 3 is also the only text
    /// shown without a formatted number.
    /// </summary>
    private const int PersistentEndingTextIndex = 3;
    /// <summary>
    /// Parallel to EndingTextFallbacks and to the cases in GetEndingRouteValue: entry n is the
    /// localization key for the text shown at text index n.
    /// </summary>
    private static readonly string[] EndingTextKeys =
    {
        "Ending_SessionsPlayed",
        "Ending_SkeletonsKilled",
        "Ending_CoinsLooted",
        "Ending_Thanks"
    };

    /// <summary>
    /// Used when a localized string is blank; the {0} slots are filled by string.Format with a
    /// formatted statistic, while the last entry is shown as is.
    /// </summary>
    private static readonly string[] EndingTextFallbacks =
    {
        "Played {0} Sessions!",
        "You killed {0} skeletons!",
        "Looted {0} Coins",
        "Thanks for playing!"
    };

    /// <summary>
    /// One inspector entry of the route. Position reads the Transform directly, so callers check
    /// HasTarget first, as BuildRouteSteps and GetFirstValidRouteTarget do.
    /// </summary>
    [System.Serializable]
    public sealed class EndingRouteTarget
    {
        [SerializeField] private Transform target;
        /// <summary>
        /// Seconds each hero idles on arrival before moving on; zero sends the hero to the next
        /// step on the same frame it arrives.
        /// </summary>
        [SerializeField, Min(0f)] private float waitTime;
        [SerializeField] private TextMesh routeText;

        public bool HasTarget => target != null;
        public Vector3 Position => target.position;
        public float WaitTime => waitTime;
        public TextMesh RouteText => routeText;
    }

    /// <summary>
    /// A valid route target with its place in the walk. StepIndex counts only valid targets, while
    /// TargetIndex keeps the routeTargets index; for targets [A, empty, B] the steps are (0, 0) and
    /// (1, 2). Hero progress uses StepIndex, while texts and the popup use TargetIndex.
    /// </summary>
    private sealed class EndingRouteStep
    {
        public EndingRouteStep(int stepIndex, int targetIndex, EndingRouteTarget target, Vector2 direction)
        {
            StepIndex = stepIndex;
            TargetIndex = targetIndex;
            Target = target;
            Direction = direction;
        }

        public int StepIndex { get; }
        public int TargetIndex { get; }
        public EndingRouteTarget Target { get; }
        /// <summary>
        /// Unit vector from the previous valid target, or from the spawn point for the first step,
        /// to this target.
        /// </summary>
        public Vector2 Direction { get; }
    }

    /// <summary>
    /// Per-hero runtime state: RouteStepIndex starts at 0 by default and may reach the step count,
    /// which means finished. LastReachedRouteStepIndex starts at -1, meaning no target has been
    /// reached yet.
    /// </summary>
    private sealed class EndingHeroActor
    {
        private readonly HeroSpriteAnimator animator;
        /// <summary>
        /// Computed once at spawn from the initial direction and added to every target position, so
        /// the formation keeps its shape but does not rotate when the route turns.
        /// </summary>
        private readonly Vector3 worldFormationOffset;
        private readonly float moveStartTime;
        private readonly Transform transform;
        private AnimationType currentAnimationType;
        private Vector2 currentAnimationDirection = Vector2.zero;

        public EndingHeroActor(Transform transform, HeroSpriteAnimator animator, Vector3 worldFormationOffset, float spawnDelay)
        {
            this.transform = transform;
            this.animator = animator;
            this.worldFormationOffset = worldFormationOffset;
            // Staggers departure only, since all heroes are instantiated at once: with an interval
            // of 0.15, hero 2 may move 0.3 seconds after spawning.
            moveStartTime = Time.time + spawnDelay;
            LastReachedRouteStepIndex = -1;
        }

        public Transform Transform => transform;
        public Vector3 WorldFormationOffset => worldFormationOffset;
        public bool CanMove => Time.time >= moveStartTime;
        public int RouteStepIndex { get; private set; }
        public int LastReachedRouteStepIndex { get; private set; }
        public bool IsWaiting { get; private set; }
        public float WaitUntil { get; private set; }

        public void PlayRun(Vector2 direction)
        {
            Play(AnimationType.Run, direction);
        }

        public void PlayIdle(Vector2 direction)
        {
            Play(AnimationType.Idle, direction);
        }

        /// <summary>
        /// Only ever increases, so HaveAllHeroesReachedRouteStep can treat it as "reached this step
        /// and every earlier one".
        /// </summary>
        public void MarkRouteStepReached(int routeStepIndex)
        {
            if (routeStepIndex > LastReachedRouteStepIndex)
            {
                LastReachedRouteStepIndex = routeStepIndex;
            }
        }

        public void StartWaiting(float waitUntil)
        {
            IsWaiting = true;
            WaitUntil = waitUntil;
        }

        /// <summary>
        /// Leaving the wait and stepping forward together means the next loop frame moves the hero
        /// toward the following target.
        /// </summary>
        public void AdvanceRouteStep()
        {
            IsWaiting = false;
            RouteStepIndex++;
        }

        /// <summary>
        /// A missing animator makes every animation request a no-op. A near-zero direction falls
        /// back to facing right. An unchanged type with a near-identical direction is skipped, so
        /// animator.Play is not restarted every frame.
        /// </summary>
        private void Play(AnimationType animationType, Vector2 direction)
        {
            if (animator == null || transform == null) return;
            if (direction.sqrMagnitude < 0.0001f) direction = Vector2.right;
            direction.Normalize();

            if (currentAnimationType == animationType &&
                Vector2.Dot(currentAnimationDirection, direction) >= DirectionRefreshDotThreshold)
            {
                return;
            }

            currentAnimationType = animationType;
            currentAnimationDirection = direction;
            animator.Play(animationType, direction);
        }
    }

    /// <summary>
    /// Offsets in formation space, where x is sideways and positive y places a hero further behind
    /// the leader; GetWorldFormationOffset turns them into world space. Hero 0 sits at or near the
    /// origin, and each count from one to six has its own layout.
    /// </summary>
    private static class FormationOffsetCalculator
    {
        public static Vector2[] GetOffsets(int count, float sideSpacing, float rowSpacing)
        {
            count = Mathf.Max(0, count);
            Vector2[] offsets = new Vector2[count];

            switch (count)
            {
                case 0:
                    return offsets;
                case 1:
                    offsets[0] = Vector2.zero;
                    return offsets;
                case 2:
                    offsets[0] = new Vector2(-0.35f * sideSpacing, 0f);
                    offsets[1] = new Vector2(0.58f * sideSpacing, 0.42f * rowSpacing);
                    return offsets;
                case 3:
                    offsets[0] = new Vector2(0.05f * sideSpacing, 0f);
                    offsets[1] = new Vector2(-0.78f * sideSpacing, 0.58f * rowSpacing);
                    offsets[2] = new Vector2(0.62f * sideSpacing, 1.08f * rowSpacing);
                    return offsets;
                case 4:
                    offsets[0] = new Vector2(-0.08f * sideSpacing, 0f);
                    offsets[1] = new Vector2(0.84f * sideSpacing, 0.46f * rowSpacing);
                    offsets[2] = new Vector2(-0.72f * sideSpacing, 0.94f * rowSpacing);
                    offsets[3] = new Vector2(0.18f * sideSpacing, 1.52f * rowSpacing);
                    return offsets;
                case 5:
                    offsets[0] = new Vector2(0.02f * sideSpacing, 0f);
                    offsets[1] = new Vector2(-0.86f * sideSpacing, 0.45f * rowSpacing);
                    offsets[2] = new Vector2(0.72f * sideSpacing, 0.92f * rowSpacing);
                    offsets[3] = new Vector2(-0.28f * sideSpacing, 1.46f * rowSpacing);
                    offsets[4] = new Vector2(1.08f * sideSpacing, 2.02f * rowSpacing);
                    return offsets;
                default:
                    offsets[0] = new Vector2(-0.06f * sideSpacing, 0f);
                    offsets[1] = new Vector2(0.78f * sideSpacing, 0.38f * rowSpacing);
                    offsets[2] = new Vector2(-0.92f * sideSpacing, 0.84f * rowSpacing);
                    offsets[3] = new Vector2(0.18f * sideSpacing, 1.32f * rowSpacing);
                    offsets[4] = new Vector2(1.14f * sideSpacing, 1.92f * rowSpacing);
                    offsets[5] = new Vector2(-0.58f * sideSpacing, 2.36f * rowSpacing);

                    // Heroes past six go into rows of three with alternating stagger. For i = 6:
                    // row 2, column 0, stagger 0.35, giving x = -0.65 * sideSpacing and y = 2 *
                    // rowSpacing. For i = 9: row 3, stagger -0.25, giving x = -1.25 * sideSpacing.
                    for (int i = 6; i < count; i++)
                    {
                        int row = i / 3;
                        int columnInRow = i % 3;
                        float stagger = row % 2 == 0 ? 0.35f : -0.25f;
                        offsets[i] = new Vector2((columnInRow - 1 + stagger) * sideSpacing, row * rowSpacing);
                    }

                    return offsets;
            }
        }
    }

	[Header("Sequence")]
	[SerializeField] private bool playOnStart;
	/// <summary>
	/// Null means spawned heroes are parented to this component's transform.
	/// </summary>
	[SerializeField] private Transform heroParent;
    [SerializeField] private Transform spawnPoint;
    [SerializeField] private List<EndingRouteTarget> routeTargets = new List<EndingRouteTarget>();

    /// <summary>
    /// World units per second, applied through Vector3.MoveTowards with Time.deltaTime.
    /// </summary>
    [SerializeField, Min(0.01f)] private float moveSpeed = 2.5f;
    [SerializeField, Min(0f)] private float heroSpawnInterval = 0.15f;
    /// <summary>
    /// Squared and compared with the XY distance to the hero's formation slot; inside it the hero
    /// snaps to the slot and counts as arrived.
    /// </summary>
    [SerializeField, Min(0.001f)] private float targetReachDistance = 0.025f;
    [SerializeField, Min(0f)] private float routeTextFadeDuration = 0.35f;
	[SerializeField, Min(0f)] private float completionPopupDelay = 1f;

    [Header("Formation")]
    [SerializeField, Min(0f)] private float sideSpacing = 0.38f;
    [SerializeField, Min(0f)] private float rowSpacing = 0.32f;
    /// <summary>
    /// Half-widths of the uniform random jitter added to each hero's formation slot before it is
    /// rotated into world space.
    /// </summary>
    [SerializeField, Min(0f)] private float randomSideOffset = 0.2f;
    [SerializeField, Min(0f)] private float randomRowOffset = 0.16f;
    /// <summary>
    /// When false, the hero limit becomes int.MaxValue and any heroes past six use the row grid in
    /// FormationOffsetCalculator.
    /// </summary>
    [SerializeField] private bool clampToSixHeroes = true;

    [Header("Camera Follow")]
    [SerializeField] private Camera targetCamera;
    [SerializeField] private bool moveCamera = true;
    [SerializeField, Min(0f)] private float cameraStartDelay = 0.35f;
    [SerializeField, Min(0.01f)] private float cameraSmoothTime = 0.65f;
    /// <summary>
    /// Camera target is hero center + cameraOffset + group direction * cameraLookAheadDistance; a
    /// center of (10, 0), facing right, with the defaults gives (10.75, 0.25).
    /// </summary>
    [SerializeField] private Vector2 cameraOffset = new Vector2(0f, 0.25f);
    [SerializeField, Min(0f)] private float cameraLookAheadDistance = 0.75f;

    [Header("Volume")]
    [SerializeField] private VolumeProfile endingVolumeProfile;

    [Header("Manual Debug")]
    [SerializeField] private List<GameObject> manualHeroPrefabs = new List<GameObject>();

    [Header("Events")]
    [SerializeField] private UnityEvent sequenceCompleted;

    /// <summary>
    /// Coroutine handles are kept so Play and Stop can cancel them. StartCameraFollow will not
    /// start a second camera routine while cameraRoutine is non-null.
    /// </summary>
    private Coroutine playOnStartRoutine;
    private Coroutine sequenceRoutine;
    private Coroutine cameraRoutine;
    private Coroutine completionPopupRoutine;
    private readonly List<EndingHeroActor> activeHeroes = new List<EndingHeroActor>(MaxSupportedHeroCount);
    /// <summary>
    /// SmoothDamp velocity state, reset to zero whenever the camera is placed or a new follow
    /// starts, so no old momentum carries over.
    /// </summary>
    private Vector3 cameraVelocity;
    /// <summary>
    /// Written by the route loop from the most advanced active step. It is read by the camera
    /// look-ahead, by the final idle pose and, when steps are built, as the fallback for
    /// zero-length segments; it keeps its value across runs.
    /// </summary>
    private Vector2 currentGroupDirection = Vector2.right;
    /// <summary>
    /// True from the start of SequenceRoutine until it ends or Stop is called; CameraFollowRoutine
    /// loops only while it holds.
    /// </summary>
    private bool isPlaying;
    private bool hasShownCompletionPopup;

    public bool IsPlaying => isPlaying;

    /// <summary>
    /// This allows you to snap the camera to the spawn point used at the start of the ending sequence.
    /// </summary>
    public void SnapCameraToSequenceStart()
    {
        // Resolution order: the assigned camera, then the camera controller's camera, then
        // Camera.main.
        Camera targetCam = targetCamera
            ? targetCamera
            : StateManager.cameraController != null
                ? StateManager.cameraController.cam
                : Camera.main;

        if (targetCam == null || spawnPoint == null) return;

        Vector2 direction = GetInitialDirection();
        // Uses the same formula as CameraFollowRoutine but centred on the spawn point, so the
        // follow starts near where the camera already sits.
        Vector2 cameraTarget = (Vector2)spawnPoint.position + cameraOffset + (direction * cameraLookAheadDistance);
        Transform cameraTransform = targetCam.transform;
        cameraTransform.position = new Vector3(cameraTarget.x, cameraTarget.y, cameraTransform.position.z);
        cameraVelocity = Vector3.zero;
    }

    private void Start()
    {
        if (playOnStart)
        {
			playOnStartRoutine = StartCoroutine(PlayAfterStartupRoutine());
        }
    }

    /// <summary>
    /// Restarts from scratch. Earlier heroes are destroyed by SequenceRoutine itself, and
    /// cameraRoutine must be cleared here because StartCameraFollow refuses to start while it is
    /// set.
    /// </summary>
    public void Play()
    {
        if (sequenceRoutine != null)
        {
            StopCoroutine(sequenceRoutine);
        }

        if (playOnStartRoutine != null)
        {
            StopCoroutine(playOnStartRoutine);
            playOnStartRoutine = null;
        }

        if (cameraRoutine != null)
        {
            StopCoroutine(cameraRoutine);
            cameraRoutine = null;
        }

        if (completionPopupRoutine != null)
        {
            StopCoroutine(completionPopupRoutine);
            completionPopupRoutine = null;
        }

        sequenceRoutine = StartCoroutine(SequenceRoutine());
    }

    /// <summary>
    /// Cancels every coroutine and destroys the spawned heroes without raising sequenceCompleted.
    /// Route texts and the volume profile are left as they are.
    /// </summary>
    public void Stop()
    {
        if (completionPopupRoutine != null)
        {
            StopCoroutine(completionPopupRoutine);
            completionPopupRoutine = null;
        }

        if (sequenceRoutine != null)
        {
            StopCoroutine(sequenceRoutine);
            sequenceRoutine = null;
        }

        if (playOnStartRoutine != null)
        {
            StopCoroutine(playOnStartRoutine);
            playOnStartRoutine = null;
        }

        if (cameraRoutine != null)
        {
            StopCoroutine(cameraRoutine);
            cameraRoutine = null;
        }

        for (int i = 0; i < activeHeroes.Count; i++)
        {
            if (activeHeroes[i].Transform != null)
            {
                Destroy(activeHeroes[i].Transform.gameObject);
            }
        }

        activeHeroes.Clear();
        isPlaying = false;
    }

	/// <summary>
	/// Starts the sequence once the runtime data exists, polling each frame for as long as that
	/// takes.
	/// </summary>
	private IEnumerator PlayAfterStartupRoutine()
	{
		// Let the current scene's Awake/Start methods finish first. This prevents us from reading
		// hero spawn settings before the singleton systems have initialized the runtime data.
		yield return new WaitForEndOfFrame();
		while (!IsGameDataReady())
		{
			yield return null;
		}

		// Cleared before calling Play so that Play does not stop the very coroutine that is
		// running.
		playOnStartRoutine = null;
		Play();
	}

    /// <summary>
    /// The volume is applied and old heroes and texts are cleared before validation, so even a run
    /// that bails out early leaves the ending volume on and all route texts hidden.
    /// </summary>
    private IEnumerator SequenceRoutine()
    {
        isPlaying = true;
        hasShownCompletionPopup = false;
        completionPopupRoutine = null;
		ApplyEndingVolume();
        ClearExistingHeroes();
        HideAllRouteTexts();

        if (spawnPoint == null || routeTargets == null || routeTargets.Count == 0)
        {
            Debug.LogWarning($"{nameof(EndingSequenceController)} needs a spawn point and at least one route target.", this);
            isPlaying = false;
            yield break;
        }

        if (!HasValidRouteTarget())
        {
            Debug.LogWarning($"{nameof(EndingSequenceController)} needs at least one route target with a Transform.", this);
            isPlaying = false;
            yield break;
        }

        // Manual prefabs bypass the readiness check, because GetHeroPrefabs then never reads the
        // player data.
        if (!IsGameDataReady() && (manualHeroPrefabs == null || manualHeroPrefabs.Count == 0))
        {
            Debug.LogWarning($"{nameof(EndingSequenceController)} cannot start because hero data is not ready.", this);
            isPlaying = false;
            yield break;
        }

        List<GameObject> heroPrefabs = GetHeroPrefabs();
        if (heroPrefabs.Count == 0)
        {
            Debug.LogWarning($"{nameof(EndingSequenceController)} found no unlocked hero prefabs.", this);
            isPlaying = false;
            yield break;
        }

        // Heroes are spawned before the camera starts, so the first GetHeroCenter call already
        // averages real positions.
        SpawnHeroes(heroPrefabs);
        StartCameraFollow();

        yield return MoveHeroesAlongRoute();

        SetAllHeroesIdle(currentGroupDirection);
        isPlaying = false;
        sequenceCompleted?.Invoke();
        // The handle is cleared only on normal completion; the early exits return without clearing
        // it.
        sequenceRoutine = null;
    }

    /// <summary>
    /// Destroys only the hero objects and list entries, leaving the coroutines alone, unlike Stop.
    /// </summary>
    private void ClearExistingHeroes()
    {
        for (int i = 0; i < activeHeroes.Count; i++)
        {
            Transform heroTransform = activeHeroes[i].Transform;
            if (heroTransform != null)
            {
                Destroy(heroTransform.gameObject);
            }
        }

        activeHeroes.Clear();
    }

	/// <summary>
	/// Non-null manual prefabs win, in list order and up to the limit. Otherwise each player hero,
	/// in order, is mapped to the first HeroData of the same type; None types and missing prefabs
	/// are skipped, and duplicate types yield duplicate prefabs. If nothing resolves, every defined
	/// hero prefab is used up to the limit.
	/// </summary>
	private List<GameObject> GetHeroPrefabs()
	{
		if (manualHeroPrefabs != null && manualHeroPrefabs.Count > 0)
		{
			return System.Linq.Enumerable.Where(manualHeroPrefabs, prefab => prefab != null)
				.Take(GetHeroLimit())
				.ToList();
		}

		// Returns empty only when either hero collection is missing, which SequenceRoutine reports
		// as having no unlocked prefabs.
		if (StateManager.PlayerData?.Heroes == null || StateManager.HeroesData?.Heroes == null)
		{
			return new List<GameObject>();
		}

		int heroLimit = GetHeroLimit();
		List<GameObject> prefabs = new List<GameObject>(heroLimit);
		for (int i = 0; i < StateManager.PlayerData.Heroes.Count && prefabs.Count < heroLimit; i++)
		{
			HeroType heroType = StateManager.PlayerData.Heroes[i].heroType;
			if (heroType == HeroType.None)
			{
				continue;
			}

			HeroData heroData = System.Linq.Enumerable.FirstOrDefault(StateManager.HeroesData.Heroes, hero =>
				hero != null && hero.heroType == heroType);
			if (heroData?.prefab != null)
			{
				prefabs.Add(heroData.prefab);
			}
		}

		// Fallback for a player list that yields no prefab, such as one holding only None types.
		if (prefabs.Count == 0)
		{
			AddAllHeroPrefabs(prefabs, heroLimit);
		}

		return prefabs;
	}

    /// <summary>
    /// Walks the hero definitions in their stored order and stops as soon as the limit is met.
    /// </summary>
    private static void AddAllHeroPrefabs(List<GameObject> prefabs, int limit)
    {
        for (int i = 0; i < StateManager.HeroesData.Heroes.Count && prefabs.Count < limit; i++)
        {
            HeroData heroData = StateManager.HeroesData.Heroes[i];
            if (heroData == null || heroData.heroType == HeroType.None || heroData.prefab == null) continue;
            prefabs.Add(heroData.prefab);
        }
    }

	/// <summary>
	/// All three runtime collections must exist; PlayAfterStartupRoutine polls this and
	/// SequenceRoutine checks it unless manual prefabs are set.
	/// </summary>
	private bool IsGameDataReady()
	{
		return StateManager.PlayerData?.Heroes != null &&
			StateManager.HeroesData?.Heroes != null &&
			StateManager.SpriteData?.heroSpriteAnimationData != null;
	}

    private int GetHeroLimit()
    {
        return clampToSixHeroes ? MaxSupportedHeroCount : int.MaxValue;
    }

    /// <summary>
    /// Every hero is instantiated in the same frame at its rotated formation slot around the spawn
    /// point. Hero i may only move after heroSpawnInterval * i seconds.
    /// </summary>
    private void SpawnHeroes(IReadOnlyList<GameObject> heroPrefabs)
    {
        Vector2 initialDirection = GetInitialDirection();
        Vector2[] formationOffsets = FormationOffsetCalculator.GetOffsets(heroPrefabs.Count, sideSpacing, rowSpacing);
        Transform heroSpawnParent = GetHeroParent();

        for (int i = 0; i < heroPrefabs.Count; i++)
        {
            Vector2 randomOffset = GetRandomFormationOffset();
            // The jittered slot is rotated by the initial direction once; the actor stores the
            // result and reuses it at every target.
            Vector3 worldOffset = GetWorldFormationOffset(formationOffsets[i] + randomOffset, initialDirection);
            GameObject heroObject = Instantiate(
                heroPrefabs[i],
                spawnPoint.position + worldOffset,
                Quaternion.identity,
                heroSpawnParent
            );

            Hero hero = heroObject.GetComponent<Hero>();
            HeroSpriteAnimator animator = heroObject.GetComponentInChildren<HeroSpriteAnimator>(true);
            // The animator is searched in inactive children too and may be null, in which case the
            // actor's animation calls do nothing.
            EndingHeroActor actor = new EndingHeroActor(heroObject.transform, animator, worldOffset, heroSpawnInterval * i);

            DisableHeroHighlighter(heroObject.transform);
            PrepareHeroForCutscene(heroObject, hero, actor);
            // Faces the first target from the start, so heroes still waiting out their spawn delay
            // already look along the route.
            actor.PlayIdle(initialDirection);
            activeHeroes.Add(actor);
        }
    }

	private Transform GetHeroParent()
	{
		return heroParent != null ? heroParent : transform;
	}

	/// <summary>
	/// Inactive children are included, so colliders and rigidbodies on disabled sub-objects are
	/// switched off as well.
	/// </summary>
	private void PrepareHeroForCutscene(GameObject heroObject, Hero hero, EndingHeroActor actor)
    {
        // The cutscene drives position and animation explicitly. Disabling gameplay/physics keeps
        // heroes from being pushed by colliders or overwritten by combat/movement logic.
        if (hero != null)
        {
            hero.enabled = false;
        }

        Collider2D[] colliders = heroObject.GetComponentsInChildren<Collider2D>(true);
        for (int i = 0; i < colliders.Length; i++)
        {
            colliders[i].enabled = false;
        }

        Rigidbody2D[] rigidbodies = heroObject.GetComponentsInChildren<Rigidbody2D>(true);
        for (int i = 0; i < rigidbodies.Length; i++)
        {
            rigidbodies[i].simulated = false;
        }
    }

    /// <summary>
    /// Runs one frame per pass until every hero has passed the last step; heroes still in their
    /// spawn delay keep the loop alive. Each pass opens the label for any step a hero is on, moves
    /// or waits each hero, points the group direction along the most advanced active step and
    /// closes labels that every hero has reached. With no valid steps it returns at once.
    /// </summary>
    private IEnumerator MoveHeroesAlongRoute()
    {
        List<EndingRouteStep> routeSteps = BuildRouteSteps();
        if (routeSteps.Count == 0)
        {
            yield break;
        }

        // Indexed by TargetIndex, so skipped inspector entries keep their slots and each label
        // opens and closes at most once per run.
        bool[] openedTexts = new bool[routeTargets.Count];
        bool[] closedTexts = new bool[routeTargets.Count];

        // Each frame checks whether a hero is allowed to move, has finished its wait, needs a new
        // route step, or should remain idle. All heroes share one current group direction.
        while (true)
        {
            bool anyHeroMoving = false;
            int latestActiveStepIndex = -1;

            for (int i = 0; i < activeHeroes.Count; i++)
            {
                EndingHeroActor hero = activeHeroes[i];
                if (!hero.CanMove)
                {
                    anyHeroMoving = true;
                    continue;
                }

                // Finished heroes stay idle facing the group direction while the others catch up.
                if (hero.RouteStepIndex >= routeSteps.Count)
                {
                    hero.PlayIdle(currentGroupDirection);
                    continue;
                }

                anyHeroMoving = true;
                EndingRouteStep routeStep = routeSteps[hero.RouteStepIndex];
                latestActiveStepIndex = Mathf.Max(latestActiveStepIndex, routeStep.StepIndex);
                // The label opens as soon as the first hero starts heading toward that target;
                // later heroes hit the once-guard.
                OpenRouteTextOnce(routeStep.TargetIndex, routeStep.Target, openedTexts);

                // A waiting hero keeps idling toward the arrival direction; once the time passes
                // it advances, and it moves on the next frame.
                if (hero.IsWaiting)
                {
                    hero.PlayIdle(routeStep.Direction);
                    if (Time.time >= hero.WaitUntil)
                    {
                        hero.AdvanceRouteStep();
                    }

                    continue;
                }

                MoveHeroOnRouteStep(hero, routeStep);
            }

            // The furthest step any active hero is on sets the direction, so the leaders drive the
            // camera's look-ahead.
            if (latestActiveStepIndex >= 0)
            {
                currentGroupDirection = routeSteps[latestActiveStepIndex].Direction;
            }

            // Runs after this frame's moves, so an arrival made this frame can close its label
            // right away.
            CloseReachedRouteTexts(routeSteps, closedTexts);

            if (!anyHeroMoving)
            {
                // Ends facing along the last segment, which SequenceRoutine then uses for the
                // final idle pose.
                currentGroupDirection = routeSteps[routeSteps.Count - 1].Direction;
                yield break;
            }

            yield return null;
        }
    }

    private void StartCameraFollow()
    {
        if (!moveCamera || cameraRoutine != null)
        {
            return;
        }

        cameraVelocity = Vector3.zero;
        cameraRoutine = StartCoroutine(CameraFollowRoutine());
    }

    /// <summary>
    /// The "from" point advances only over valid targets, so a segment after a skipped entry runs
    /// from the last valid one. A zero-length segment takes whatever currentGroupDirection holds
    /// when the steps are built. The skip warning is logged on every build.
    /// </summary>
    private List<EndingRouteStep> BuildRouteSteps()
    {
        // Hero groups begin from the configured ending spawn point.
        List<EndingRouteStep> steps = new List<EndingRouteStep>(routeTargets.Count);
        Vector3 from = spawnPoint.position;
        for (int i = 0; i < routeTargets.Count; i++)
        {
            EndingRouteTarget routeTarget = routeTargets[i];
            if (routeTarget == null || !routeTarget.HasTarget)
            {
                Debug.LogWarning($"{nameof(EndingSequenceController)} skipped route target {i} because it has no Transform.", this);
                continue;
            }

            Vector2 direction = GetRouteSegmentDirection(from, routeTarget.Position);
            steps.Add(new EndingRouteStep(steps.Count, i, routeTarget, direction));
            from = routeTarget.Position;
        }

        return steps;
    }

    /// <summary>
    /// The slot is the target position plus the hero's fixed offset, and the reach test ignores z.
    /// MoveTowards clamps at the slot, so at 2.5 units per second and 0.02 seconds per frame a hero
    /// moves 0.05 per frame and never overshoots.
    /// </summary>
    private void MoveHeroOnRouteStep(EndingHeroActor hero, EndingRouteStep routeStep)
    {
        Vector3 desiredPosition = routeStep.Target.Position + hero.WorldFormationOffset;
        Vector3 currentPosition = hero.Transform.position;
        Vector3 toTarget = desiredPosition - currentPosition;
        toTarget.z = 0f;

        if (toTarget.sqrMagnitude > targetReachDistance * targetReachDistance)
        {
            Vector2 direction = toTarget.normalized;
            hero.PlayRun(direction);
            hero.Transform.position = Vector3.MoveTowards(currentPosition, desiredPosition, moveSpeed * Time.deltaTime);
            return;
        }

        hero.Transform.position = desiredPosition;
        // Marked as reached before any wait starts, so a label can close while heroes are still
        // waiting at its target.
        hero.MarkRouteStepReached(routeStep.StepIndex);

        if (routeStep.Target.WaitTime > 0f)
        {
            hero.StartWaiting(Time.time + routeStep.Target.WaitTime);
            hero.PlayIdle(routeStep.Direction);
        }
        else
        {
            hero.AdvanceRouteStep();
        }
    }

    /// <summary>
    /// Returns without effect for an out-of-range index or a label that is already open.
    /// </summary>
    private void OpenRouteTextOnce(int targetIndex, EndingRouteTarget routeTarget, bool[] openedTexts)
    {
        if (targetIndex < 0 || targetIndex >= openedTexts.Length || openedTexts[targetIndex])
        {
            return;
        }

        openedTexts[targetIndex] = true;
        OpenRouteText(targetIndex, routeTarget);
    }

    /// <summary>
    /// A label below index 3 fades out only once every hero's LastReachedRouteStepIndex is at least
    /// that step. Since reaching is monotonic, the labels close in route order as the last hero
    /// arrives, and target 2 closing also schedules the popup.
    /// </summary>
    private void CloseReachedRouteTexts(List<EndingRouteStep> routeSteps, bool[] closedTexts)
    {
        for (int i = 0; i < routeSteps.Count; i++)
        {
            EndingRouteStep routeStep = routeSteps[i];
            int targetIndex = routeStep.TargetIndex;
            if (targetIndex >= PersistentEndingTextIndex)
            {
                continue;
            }

            if (targetIndex < 0 || targetIndex >= closedTexts.Length || closedTexts[targetIndex])
            {
                continue;
            }

            if (!HaveAllHeroesReachedRouteStep(routeStep.StepIndex))
            {
                continue;
            }

            closedTexts[targetIndex] = true;
            CloseRouteTextOnArrival(targetIndex, routeStep.Target);
            ShowCompletionPopupOnTargetReached(targetIndex);
        }
    }

    /// <summary>
    /// At most one popup per run, queued on the frame the last hero arrives at target index 2.
    /// </summary>
    private void ShowCompletionPopupOnTargetReached(int targetIndex)
    {
        if (hasShownCompletionPopup || targetIndex != CompletionPopupTargetIndex)
        {
            return;
        }

        hasShownCompletionPopup = true;
        completionPopupRoutine = StartCoroutine(ShowCompletionPopupAfterDelay());
    }

    /// <summary>
    /// This allows you to restore the camera profile with the global volume saved in the camera controller
    /// </summary>
    public static void RestoreDefaultGlobalVolume()
    {
        CameraController cameraController = StateManager.cameraController;
        if (cameraController == null || cameraController.GlobalVolume == null || cameraController.defaultVolume == null)
        {
            return;
        }

        cameraController.GlobalVolume.enabled = true;
        cameraController.GlobalVolume.profile = cameraController.defaultVolume;
    }

    /// <summary>
    /// This allows you to reset the camera profile with custom ending volume
    /// </summary>
    public void ApplyEndingVolume()
    {
        if (endingVolumeProfile == null)
        {
            Debug.LogWarning($"{nameof(EndingSequenceController)} has no ending volume profile reference.", this);
            return;
        }

        CameraController cameraController = StateManager.cameraController;
        if (cameraController == null || cameraController.GlobalVolume == null) return;

        cameraController.GlobalVolume.enabled = true;
        cameraController.GlobalVolume.profile = endingVolumeProfile;
    }

	/// <summary>
	/// Waits completionPopupDelay seconds unless it is zero, then shows the popup; Stop or Play
	/// cancels a pending popup.
	/// </summary>
	private IEnumerator ShowCompletionPopupAfterDelay()
	{
		if (completionPopupDelay > 0f)
		{
			yield return new WaitForSeconds(completionPopupDelay);
		}

		Viewers.Popups.EndingSequencePopup().Show();
		completionPopupRoutine = null;
	}

    /// <summary>
    /// Returns true for an empty hero list. Entries whose objects were destroyed still count
    /// through their stored progress.
    /// </summary>
    private bool HaveAllHeroesReachedRouteStep(int stepIndex)
    {
        for (int i = 0; i < activeHeroes.Count; i++)
        {
            if (activeHeroes[i].LastReachedRouteStepIndex < stepIndex)
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Killing the tweens first stops an earlier fade from raising alpha again after the label is
    /// reset to transparent and deactivated.
    /// </summary>
    private void HideAllRouteTexts()
    {
        if (routeTargets == null)
        {
            return;
        }

        for (int i = 0; i < routeTargets.Count; i++)
        {
            TextMesh routeText = routeTargets[i]?.RouteText;
            if (routeText == null)
            {
                continue;
            }

            routeText.DOKill();
            SetRouteTextAlpha(routeText, 0f);
            routeText.gameObject.SetActive(false);
        }
    }

    /// <summary>
    /// The label is filled, activated and faded from its current alpha, which is zero after
    /// HideAllRouteTexts, up to fully opaque.
    /// </summary>
    private void OpenRouteText(int targetIndex, EndingRouteTarget routeTarget)
    {
        TextMesh routeText = routeTarget.RouteText;
        if (routeText == null)
        {
            return;
        }

        routeText.text = GetEndingRouteText(targetIndex);
        routeText.gameObject.SetActive(true);
        FadeRouteText(routeText, 1f, routeTextFadeDuration, false);
    }

    private void CloseRouteTextOnArrival(int targetIndex, EndingRouteTarget routeTarget)
    {
        if (targetIndex >= PersistentEndingTextIndex || routeTarget.RouteText == null)
        {
            return;
        }

        FadeRouteText(routeTarget.RouteText, 0f, routeTextFadeDuration, true);
    }

    /// <summary>
    /// Indices above 3 clamp to the thanks text. Target 0 gives "Played {0} Sessions!" with the
    /// formatted session count, while index 3 is returned without formatting.
    /// </summary>
    private string GetEndingRouteText(int targetIndex)
    {
        int textIndex = Mathf.Clamp(targetIndex, 0, EndingTextFallbacks.Length - 1);
        string format = GetLocalizedEndingText(textIndex);
        string value = GetEndingRouteValue(textIndex);
        return textIndex == PersistentEndingTextIndex ? format : string.Format(format, value);
    }

    /// <summary>
    /// Callers pass a clamped index. A null or whitespace-only localized string falls back to the
    /// built-in English text.
    /// </summary>
    private string GetLocalizedEndingText(int textIndex)
    {
        string fallback = EndingTextFallbacks[textIndex];
        if (textIndex < 0 || textIndex >= EndingTextKeys.Length)
        {
            return fallback;
        }

        string localized = LocalizationManager.GetString(Table.UI, EndingTextKeys[textIndex]);
        return string.IsNullOrWhiteSpace(localized) ? fallback : localized;
    }

    /// <summary>
    /// Missing statistics show as zero; index 3 and above have no value.
    /// </summary>
    private string GetEndingRouteValue(int textIndex)
    {
        PlayerStatistics stats = StatisticsExtension.Statistics;
        switch (textIndex)
        {
            case 0:
                return Utils.Extensions.StringManipulation.FormatBigNumber(stats != null ? stats.SessionsPlayed : 0);
            case 1:
                return Utils.Extensions.StringManipulation.FormatBigNumber(stats != null ? stats.TotalEnemiesKilled : 0);
            case 2:
                return Utils.Extensions.StringManipulation.FormatBigNumber(stats != null ? stats.TotalCoinsCollected : 0);
            default:
                return string.Empty;
        }
    }

    /// <summary>
    /// SetTarget ties the tween to the TextMesh, so the DOKill at the start cancels any fade still
    /// running on it. A zero duration applies the alpha at once, and deactivation is requested only
    /// for fade-outs.
    /// </summary>
    private void FadeRouteText(TextMesh routeText, float targetAlpha, float duration, bool deactivateOnComplete)
    {
        routeText.DOKill();

        if (duration <= 0f)
        {
            SetRouteTextAlpha(routeText, targetAlpha);
            if (deactivateOnComplete)
            {
                routeText.gameObject.SetActive(false);
            }

            return;
        }

        DOTween.To(
                () => routeText.color.a,
                value => SetRouteTextAlpha(routeText, value),
                targetAlpha,
                duration
            )
            .SetEase(Ease.InOutSine)
            .SetTarget(routeText)
            .OnComplete(() =>
            {
                if (deactivateOnComplete && routeText != null)
                {
                    routeText.gameObject.SetActive(false);
                }
            });
    }

    /// <summary>
    /// Color is a struct, so it is copied, changed and assigned back for the change to take effect.
    /// </summary>
    private static void SetRouteTextAlpha(TextMesh routeText, float alpha)
    {
        Color color = routeText.color;
        color.a = alpha;
        routeText.color = color;
    }

    /// <summary>
    /// Direction from the spawn point to the first valid target; a missing setup or a target
    /// sitting on the spawn point gives right.
    /// </summary>
    private Vector2 GetInitialDirection()
    {
        if (routeTargets == null || routeTargets.Count == 0 || spawnPoint == null)
        {
            return Vector2.right;
        }

        Vector2 direction = (Vector2)(GetFirstValidRouteTarget().Position - spawnPoint.position);
        return direction.sqrMagnitude > 0.0001f ? direction.normalized : Vector2.right;
    }

    private Vector2 GetRouteSegmentDirection(Vector3 fromPosition, Vector3 toPosition)
    {
        Vector2 direction = (Vector2)(toPosition - fromPosition);
        return direction.sqrMagnitude > 0.0001f ? direction.normalized : currentGroupDirection;
    }

    /// <summary>
    /// Averages the hero transforms that still exist; with no heroes it uses the spawn point, and
    /// with all of them destroyed it uses this component's position.
    /// </summary>
    private Vector2 GetHeroCenter()
    {
        if (activeHeroes.Count == 0)
        {
            return spawnPoint != null ? (Vector2)spawnPoint.position : (Vector2)transform.position;
        }

        Vector2 center = Vector2.zero;
        int validHeroCount = 0;
        for (int i = 0; i < activeHeroes.Count; i++)
        {
            Transform heroTransform = activeHeroes[i].Transform;
            if (heroTransform == null)
            {
                continue;
            }

            center += (Vector2)heroTransform.position;
            validHeroCount++;
        }

        return validHeroCount > 0 ? center / validHeroCount : (Vector2)transform.position;
    }

    /// <summary>
    /// right is forward turned 90 degrees clockwise, and positive formation y is subtracted along
    /// forward, placing the hero behind. With forward (1, 0) and slot (0.22, 0.13), right is (0,
    /// -1), so the world offset is (-0.13, -0.22): behind and to the right of the facing direction.
    /// </summary>
    private Vector3 GetWorldFormationOffset(Vector2 formationOffset, Vector2 forward)
    {
        if (forward.sqrMagnitude < 0.0001f)
        {
            forward = Vector2.right;
        }

        forward.Normalize();
        Vector2 right = new Vector2(forward.y, -forward.x);
        Vector2 worldOffset = (right * formationOffset.x) - (forward * formationOffset.y);
        return new Vector3(worldOffset.x, worldOffset.y, 0f);
    }

    private Vector2 GetRandomFormationOffset()
    {
        return new Vector2(
            Random.Range(-randomSideOffset, randomSideOffset),
            Random.Range(-randomRowOffset, randomRowOffset)
        );
    }

	private bool HasValidRouteTarget()
	{
		return GetFirstValidRouteTarget() != null;
	}

	private EndingRouteTarget GetFirstValidRouteTarget()
	{
		for (int i = 0; i < routeTargets.Count; i++)
		{
			if (routeTargets[i] != null && routeTargets[i].HasTarget)
			{
				return routeTargets[i];
			}
		}

		return null;
	}

    private void DisableHeroHighlighter(Transform heroRoot)
    {
        Transform highlighter = FindChildRecursive(heroRoot, HeroHighlighterName);
        if (highlighter != null)
        {
            highlighter.gameObject.SetActive(false);
        }
    }

    /// <summary>
    /// Depth-first search in child order, returning the first match; the root itself is never
    /// compared.
    /// </summary>
    private Transform FindChildRecursive(Transform root, string childName)
    {
        if (root == null)
        {
            return null;
        }

        for (int i = 0; i < root.childCount; i++)
        {
            Transform child = root.GetChild(i);
            if (child.name == childName)
            {
                return child;
            }

            Transform nested = FindChildRecursive(child, childName);
            if (nested != null)
            {
                return nested;
            }
        }

        return null;
    }

    private void SetAllHeroesIdle(Vector2 direction)
    {
        for (int i = 0; i < activeHeroes.Count; i++)
        {
            activeHeroes[i].PlayIdle(direction);
        }
    }

    /// <summary>
    /// Gives up if no camera can be found. After the optional start delay it eases the camera
    /// toward the look-ahead target with SmoothDamp each frame while isPlaying holds, keeping the
    /// camera's own z. It ends the frame after the sequence stops playing.
    /// </summary>
    private IEnumerator CameraFollowRoutine()
    {
        if (targetCamera == null)
        {
            targetCamera = StateManager.cameraController != null ? StateManager.cameraController.cam : Camera.main;
        }

        if (targetCamera == null)
        {
            yield break;
        }

        if (cameraStartDelay > 0f)
        {
            yield return new WaitForSeconds(cameraStartDelay);
        }

        Transform cameraTransform = targetCamera.transform;
        while (isPlaying)
        {
            Vector2 heroCenter = GetHeroCenter();
            Vector2 cameraTarget = heroCenter + cameraOffset + (currentGroupDirection * cameraLookAheadDistance);
            Vector3 destination = new Vector3(cameraTarget.x, cameraTarget.y, cameraTransform.position.z);
            cameraTransform.position = Vector3.SmoothDamp(
                cameraTransform.position,
                destination,
                ref cameraVelocity,
                cameraSmoothTime
            );

            yield return null;
        }

        // Cleared only on a natural exit; Play and Stop clear the handle themselves when they
        // cancel it.
        cameraRoutine = null;
    }
}
