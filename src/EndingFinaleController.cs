/*
 * Runs a scripted finale in which the spawned heroes clear a list of rooms, then hands off to the
 * ending sequence. A start request switches the music and launches one coroutine. That coroutine
 * fades to black, spawns heroes from the player's unlocked hero data, and then handles each
 * assigned room in list order. For each room it prepares the room under black, reveals it while
 * the camera centers and the heroes walk to combat, enables combat until the room reports cleared,
 * and fades out while the heroes run through the exit points. The activeHeroes index lines up with
 * every per-hero position array. The run-tracking set and direction map decide when run and idle
 * animations restart.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using DG.Tweening;
using UnityEngine;
using UnityEngine.Rendering;

public sealed class EndingFinaleController : MonoBehaviour
{
    /// <summary>
    /// Name of the child object that DisableHeroHighlighter looks for directly under each spawned
    /// hero.
    /// </summary>
    private const string HeroHighlighterName = "Hero Highlighter";
    /// <summary>
    /// A hero within this distance of a waypoint counts as having reached it. The checks compare
    /// squared lengths, so the threshold they use is 0.0016.
    /// </summary>
    private const float HeroExitReachDistance = 0.04f;

    [Header("Rooms")]
    [SerializeField] private List<EndingFinaleRoom> rooms = new List<EndingFinaleRoom>();

    [Header("Hover Attacker")]
    [SerializeField] private GameObject hoverAttackerPrefab;

    [Header("Curtain Timing")]
    [SerializeField] private CurtainRoomTiming startCurtain = new CurtainRoomTiming(1.1f, 0.15f, 1.75f, Ease.InOutSine);
    /// <summary>
    /// Used to reveal every room after the first one, and to fade out every room except the last.
    /// </summary>
    [SerializeField] private CurtainRoomTiming betweenRoomsCurtain = new CurtainRoomTiming(1.1f, 0.15f, 1.75f, Ease.InOutSine);
    /// <summary>
    /// Fades out the last room, then times the reveal of the ending sequence.
    /// </summary>
    [SerializeField] private CurtainEndingTiming endingSequenceCurtain = new CurtainEndingTiming(1.1f, 0.1f, 1.75f, Ease.InOutSine);

    [Header("Music")]
    [SerializeField] private DungeonRoomType finaleMusicRoom = DungeonRoomType.CrystalHollows;

    [Header("Hero Movement")]
    [SerializeField, Min(0.1f)] private float heroTravelSpeedMultiplier = 1.75f;

    [Header("Finale Hero Tuning")]
    [SerializeField, Min(0.1f)] private float finaleHeroMoveSpeedMultiplier = 2f;
    [SerializeField, Min(0.1f)] private float finaleHeroRadarRadiusMultiplier = 5f;

    [Header("Actual Ending")]
    [SerializeField] private GameObject endingRoot;
    [SerializeField] private EndingSequenceController endingSequenceController;

    [Header("Volume")]
    [SerializeField] private VolumeProfile endingVolumeProfile;

    [Header("Camera")]
    [SerializeField] private Camera targetCamera;
    [SerializeField] private bool snapCameraToRoom = true;
    [SerializeField] private bool moveCameraToExitDuringTransition = true;
    /// <summary>
    /// Smooth time for the SmoothDamp camera follow during exits. It is floored at 0.01 where it is
    /// used.
    /// </summary>
    [SerializeField] private float cameraExitSmoothTime = 0.35f;
    [Header("Finale Hover Attacker")]
    [SerializeField] private bool allowPlayerAbilities = true;
    [SerializeField] private bool showHoverCooldownView = true;

    /// <summary>
    /// True from StartFinale until the routine finishes or stops. Every exit path of FinaleRoutine
    /// resets finaleRoutine to null.
    /// </summary>
    public bool IsPlaying => finaleRoutine != null;

    private Coroutine finaleRoutine;
    /// <summary>
    /// Index i of this list is hero slot i: it selects the spawn, combat and exit positions
    /// returned by the room for that hero.
    /// </summary>
    private readonly List<Hero> activeHeroes = new List<Hero>();
    /// <summary>
    /// Heroes whose run animation is playing under script control. PlayHeroExitRun adds them, and
    /// StopHeroExitRun removes them and switches them to idle.
    /// </summary>
    private readonly HashSet<Hero> exitRunningHeroes = new HashSet<Hero>();
    /// <summary>
    /// Last run direction sent to each running hero's animator. It is used to skip tiny direction
    /// changes.
    /// </summary>
    private readonly Dictionary<Hero, Vector2> exitRunDirections = new Dictionary<Hero, Vector2>();
    /// <summary>
    /// Attacker used during combat. It is either taken from StateManager.attacker or instantiated
    /// here.
    /// </summary>
    private HoverAttacker spawnedHoverAttacker;
    /// <summary>
    /// True only when this controller instantiated the attacker, so it destroys it rather than just
    /// deactivating it.
    /// </summary>
    private bool ownsHoverAttacker;
    /// <summary>
    /// Shared SmoothDamp velocity for the exit camera follow. It is reset to zero whenever the
    /// camera is snapped or centered, so the next follow starts from rest.
    /// </summary>
    private Vector3 cameraVelocity;

    private void OnEnable()
    {
        // Subscribes only while enabled, and OnDisable removes the same handler, so a disabled
        // controller ignores finale requests.
        GameEvents.EndingEvents.FinaleStartRequested += StartFinale;
    }

    private void OnDisable()
    {
        GameEvents.EndingEvents.FinaleStartRequested -= StartFinale;
    }

    public void StartFinale()
    {
        // A second request while the routine is running is ignored, so the finale never runs twice
        // at once.
        if (finaleRoutine != null)
        {
            return;
        }

        if (!CanStartFinale())
        {
            return;
        }

        // Music switches before the coroutine starts, so it changes at once rather than after the
        // first fade.
        SwitchFinaleMusic();
        finaleRoutine = StartCoroutine(FinaleRoutine());
    }

    public void StopFinale()
    {
        if (finaleRoutine != null)
        {
            StopCoroutine(finaleRoutine);
            finaleRoutine = null;
        }

        // Kills DOTween tweens that use this component as their target. The teardown then clears
        // heroes, enemies, rooms and the attacker, and the curtain's input is disabled.
        DOTween.Kill(this);
        CleanupRuntime();
        EndingBlackCurtain.DisableInput(EndingBlackCurtain.GetOrCreate());
    }

    private bool CanStartFinale()
    {
        // The component must be active and enabled because Unity cannot start a coroutine on an
        // inactive object.
        if (!isActiveAndEnabled)
        {
            Debug.LogWarning($"{nameof(EndingFinaleController)} cannot start because its GameObject or component is inactive.", this);
            return false;
        }

        if (rooms == null || rooms.Count == 0)
        {
            Debug.LogWarning($"{nameof(EndingFinaleController)} cannot start because no finale rooms are assigned.", this);
            return false;
        }

        // At least one non-null room must exist, otherwise the room loop would do nothing and go
        // straight to the ending.
        bool hasAssignedRoom = false;
        for (int i = 0; i < rooms.Count; i++)
        {
            if (rooms[i] != null)
            {
                hasAssignedRoom = true;
                break;
            }
        }

        if (!hasAssignedRoom)
        {
            Debug.LogWarning($"{nameof(EndingFinaleController)} cannot start because all finale room references are empty.", this);
            return false;
        }

        return true;
    }

    private void SwitchFinaleMusic()
    {
        // Picks the first non-null dungeon room whose type matches finaleMusicRoom. Missing
        // dungeon data gives null, and the current music keeps playing.
        DungeonRoom finaleMusicDungeonRoom = StateManager.DungeonData?.Rooms?
            .FirstOrDefault(x => x != null && x.type == finaleMusicRoom);
        if (finaleMusicDungeonRoom == null || finaleMusicDungeonRoom.music.clip == null)
        {
            return;
        }

        AudioManager.SwitchMusic(finaleMusicDungeonRoom.music);
    }

    private IEnumerator FinaleRoutine()
    {
        // Marks the finale as running. Every exit path of this routine is followed by
        // EndingFinaleRuntime.End, either from CleanupRuntime or at the end of the ending reveal.
        EndingFinaleRuntime.Begin();
        GameEvents.GameStateChanged?.Invoke(GameState.EndingFinale);
        ApplyEndingVolume();

        CanvasGroup overlay = EndingBlackCurtain.GetOrCreate();
        // Without an overlay nothing can be hidden, so the run is undone. finaleRoutine is cleared
        // by hand because the routine stops before its normal end.
        if (overlay == null)
        {
            Debug.LogWarning($"{nameof(EndingFinaleController)} could not create a black overlay because no Canvas exists.", this);
            CleanupRuntime();
            finaleRoutine = null;
            yield break;
        }

        EndingBlackCurtain.Prepare(overlay);
        // The screen is fully black (alpha 1) before popups, the background and the rooms are
        // touched, so the player never sees the teardown.
        yield return EndingBlackCurtain.Fade(overlay, this, 1f, startCurtain.FadeToBlackDuration, startCurtain.Ease);
        PrepareExistingScreen();
        // Asks for the weapon pool to be created, then checks that it exists. Combat cannot run
        // without it, so a failure aborts the finale and re-enables input behind the black
        // overlay.
        GameEvents.PoolEvents.CreateWeaponPool?.Invoke();
        if (!EnsureWeaponPoolReady())
        {
            CleanupRuntime();
            EndingBlackCurtain.DisableInput(overlay);
            finaleRoutine = null;
            yield break;
        }

        // Every room starts inactive, and each one is activated only when its turn comes.
        DeactivateAllRooms();
        SpawnUnlockedHeroes();

        bool hasRevealedFirstRoom = false;
        int lastRoomIndex = GetLastAssignedRoomIndex();

        for (int roomIndex = 0; roomIndex < rooms.Count; roomIndex++)
        {
            EndingFinaleRoom room = rooms[roomIndex];
            if (room == null)
            {
                continue;
            }

            // The first room revealed uses startCurtain and every later room uses
            // betweenRoomsCurtain. The flag is set at the end of each pass, so null entries do not
            // count as reveals.
            CurtainRoomTiming revealTiming = hasRevealedFirstRoom ? betweenRoomsCurtain : startCurtain;
            PrepareRoom(room);

            if (revealTiming.HoldBlackDuration > 0f)
            {
                yield return new WaitForSeconds(revealTiming.HoldBlackDuration);
            }

            // The camera glide and the hero walk run in parallel with the reveal fade. Yielding on
            // both afterwards waits for whichever finishes last.
            Coroutine centerCameraRoutine = StartCoroutine(MoveCameraToRoomCenter(revealTiming));
            Coroutine combatMoveRoutine = StartCoroutine(MoveHeroesToRoomCombat(room));
            yield return EndingBlackCurtain.Fade(overlay, this, 0f, revealTiming.RevealDuration, revealTiming.Ease);
            yield return centerCameraRoutine;
            yield return combatMoveRoutine;
            EndingBlackCurtain.DisableInput(overlay);

            // The attacker and hero combat are enabled only after the reveal has finished and the
            // heroes are in position.
            EnsureHoverAttacker();
            SetHeroesCombatEnabled(true);
            // Polls the room every frame, and the finale waits here indefinitely until the room
            // reports cleared.
            yield return new WaitUntil(room.IsCleared);
            SetHeroesCombatEnabled(false);
            SetHoverAttackerActive(false);

            // Compared with the last non-null index, so trailing null entries do not stop the last
            // real room from using the ending curtain.
            bool isLastRoom = roomIndex == lastRoomIndex;
            float completionCurtainDuration = isLastRoom
                ? endingSequenceCurtain.FadeToBlackDuration
                : betweenRoomsCurtain.FadeToBlackDuration;
            Ease completionCurtainEase = isLastRoom
                ? endingSequenceCurtain.Ease
                : betweenRoomsCurtain.Ease;

            EndingBlackCurtain.Prepare(overlay);
            // Heroes run toward the exit while the screen fades. The fade duration, not hero
            // arrival, ends the room, and any run still going is stopped once the screen is black.
            Coroutine exitMoveRoutine = StartCoroutine(MoveHeroesThroughRoomExit(room));
            yield return EndingBlackCurtain.Fade(overlay, this, 1f, completionCurtainDuration, completionCurtainEase);
            if (exitMoveRoutine != null)
            {
                StopCoroutine(exitMoveRoutine);
            }

            room.Deactivate();
            hasRevealedFirstRoom = true;
        }

        // Enemies are cleared after the last room, since PrepareRoom, which normally clears them,
        // does not run again.
        ClearFinaleEnemies();
        yield return StartActualEndingFromBlack(overlay);

        finaleRoutine = null;
    }

    private void PrepareExistingScreen()
    {
        Viewers.CloseAllActivePopupsImmediately();

        // Includes inactive objects, so the background is found and hidden even when it is
        // currently disabled.
        Background background = FindObjectOfType<Background>(true);
        if (background != null)
        {
            background.UpdateVisibility(false);
        }
    }

    private bool EnsureWeaponPoolReady()
    {
        // Two failure cases: no manager instance at all, or a manager that reports no pool for the
        // player's current weapon.
        if (WeaponAnimatorManager.Instance == null)
        {
            Debug.LogWarning($"{nameof(EndingFinaleController)} cannot start combat because no {nameof(WeaponAnimatorManager)} exists.", this);
            return false;
        }

        if (WeaponAnimatorManager.Instance.EnsureWeaponPoolReady())
        {
            return true;
        }

        Debug.LogWarning($"{nameof(EndingFinaleController)} cannot start combat because no weapon animation pool exists for {StateManager.PlayerData.Weapon}.", this);
        return false;
    }

    private void ApplyEndingVolume()
    {
        CameraController cameraController = StateManager.cameraController;
        // The controller's own profile goes on the camera controller's global volume and turns
        // that volume on. Otherwise the ending sequence controller applies its own volume.
        if (endingVolumeProfile != null && cameraController != null && cameraController.GlobalVolume != null)
        {
            cameraController.GlobalVolume.enabled = true;
            cameraController.GlobalVolume.profile = endingVolumeProfile;
            return;
        }

        EndingSequenceController sequenceController = GetEndingSequenceController();
        if (sequenceController != null)
        {
            sequenceController.ApplyEndingVolume();
        }
    }

    private void PrepareRoom(EndingFinaleRoom room)
    {
        // Enemies left over from the previous room are deactivated, and the room starts with a
        // fresh, empty enemy list.
        ClearFinaleEnemies();
        EnemyExtension.currentEnemies = new List<Mob>();

        // The room is activated with the HP room type, then the background is tinted and the
        // camera is snapped to spawn point 0. Heroes are placed last, so they appear at that spot
        // when the curtain lifts.
        room.Activate(ResolveFinaleEnemyHpRoom());
        ApplyRoomBackgroundColor(room);
        SnapCamera(room.GetHeroSpawnPoint(0));
        PlaceHeroesAtRoomSpawn(room);
    }

    /// <summary>
    /// Scans the dungeon rooms from the end and returns the last type that is not None. For
    /// example, in a list ending with a None entry, the entry before it is used. With no usable
    /// room it falls back to the player's current room type, then to None.
    /// </summary>
    private static DungeonRoomType ResolveFinaleEnemyHpRoom()
    {
        if (StateManager.DungeonData?.Rooms != null)
        {
            for (int i = StateManager.DungeonData.Rooms.Count - 1; i >= 0; i--)
            {
                DungeonRoom dungeonRoom = StateManager.DungeonData.Rooms[i];
                if (dungeonRoom != null && dungeonRoom.type != DungeonRoomType.None)
                {
                    return dungeonRoom.type;
                }
            }
        }

        return StateManager.PlayerData?.RoomType ?? DungeonRoomType.None;
    }

    private static void ApplyRoomBackgroundColor(EndingFinaleRoom room)
    {
        // Rooms that do not override the color keep whatever color is currently applied.
        if (room == null || !room.OverrideBackgroundColor)
        {
            return;
        }

        GameEvents.VisualEvents.SetBackgroundColor?.Invoke(room.BackgroundColor, room.BackgroundColorDuration);
    }

    private void DeactivateAllRooms()
    {
        for (int i = 0; i < rooms.Count; i++)
        {
            if (rooms[i] != null)
            {
                rooms[i].Deactivate();
            }
        }
    }

    private void SpawnUnlockedHeroes()
    {
        // Removes heroes from any earlier spawn, so repeated calls never stack extra hero sets.
        ClearHeroes();

        List<GameObject> unlockedHeroPrefabs = GetUnlockedHeroPrefabs();
        if (unlockedHeroPrefabs.Count == 0)
        {
            Debug.LogWarning($"{nameof(EndingFinaleController)} found no unlocked heroes.", this);
            return;
        }

        for (int i = 0; i < unlockedHeroPrefabs.Count; i++)
        {
            // Spawns each hero under this controller. A prefab without a Hero component is
            // destroyed at once and takes no slot, so the slots stay contiguous.
            GameObject heroObject = Instantiate(unlockedHeroPrefabs[i], transform);
            if (!heroObject.TryGetComponent(out Hero hero))
            {
                Destroy(heroObject);
                continue;
            }

            DisableHeroHighlighter(heroObject.transform);
            ApplyFinaleHeroTuning(hero);
            // A wide temporary boundary that PlaceHeroesAtRoomSpawn replaces with the room's own
            // boundary. The None state keeps the hero inactive until it is placed.
            hero.boundary = new Vector2(100f, 100f);
            hero.SetHeroStateToNone();
            activeHeroes.Add(hero);
        }
    }

    private void ApplyFinaleHeroTuning(Hero hero)
    {
        if (hero == null)
        {
            return;
        }

        // Speeds are multiplied once, at spawn. For example, a moveSpeed of 3 becomes 6 with the
        // default multiplier of 2, and all later travel timing uses this tuned value.
        hero.moveSpeed *= finaleHeroMoveSpeedMultiplier;
        // Ranged heroes scale their target search radius through their own method, while other
        // heroes scale radarRadius directly.
        if (hero is RangedHero)
        {
            hero.SetTargetSearchRadiusMultiplier(finaleHeroRadarRadiusMultiplier);
        }
        else
        {
            hero.radarRadius *= finaleHeroRadarRadiusMultiplier;
        }
    }

    private List<GameObject> GetUnlockedHeroPrefabs()
    {
        List<GameObject> prefabs = new List<GameObject>();
        // Missing player or hero data returns an empty list, which SpawnUnlockedHeroes reports
        // with a warning.
        if (StateManager.PlayerData?.Heroes == null || StateManager.HeroesData?.Heroes == null)
        {
            return prefabs;
        }

        for (int i = 0; i < StateManager.PlayerData.Heroes.Count; i++)
        {
            HeroType heroType = StateManager.PlayerData.Heroes[i].heroType;
            // None and RoyalGuard entries are never spawned in the finale.
            if (heroType == HeroType.None || heroType == HeroType.RoyalGuard)
            {
                continue;
            }

            HeroData heroData = StateManager.HeroesData.Heroes.FirstOrDefault(x => x.heroType == heroType);
            // Each prefab is added at most once, even if the player owns several entries of the
            // same type.
            if (heroData?.prefab != null && !prefabs.Contains(heroData.prefab))
            {
                prefabs.Add(heroData.prefab);
            }
        }

        // If none of the owned heroes resolve to a prefab, every eligible hero prefab is used
        // instead, so the finale still has heroes to show.
        if (prefabs.Count == 0)
        {
            AddAllHeroPrefabs(prefabs);
        }

        return prefabs;
    }

    /// <summary>
    /// Walks the hero data with the same exclusions as the unlocked path: null data, None,
    /// RoyalGuard, missing prefabs and duplicates.
    /// </summary>
    private static void AddAllHeroPrefabs(List<GameObject> prefabs)
    {
        for (int i = 0; i < StateManager.HeroesData.Heroes.Count; i++)
        {
            HeroData heroData = StateManager.HeroesData.Heroes[i];
            if (heroData == null || heroData.heroType == HeroType.None || heroData.heroType == HeroType.RoyalGuard || heroData.prefab == null || prefabs.Contains(heroData.prefab))
            {
                continue;
            }

            prefabs.Add(heroData.prefab);
        }
    }

    private void PlaceHeroesAtRoomSpawn(EndingFinaleRoom room)
    {
        for (int i = 0; i < activeHeroes.Count; i++)
        {
            Hero hero = activeHeroes[i];
            if (hero == null)
            {
                continue;
            }

            // Keeps the world position while reparenting to the room. It then sets that room's
            // boundary and the spawn position for slot i, and the Idle state.
            hero.transform.SetParent(room.HeroParent, true);
            hero.boundary = room.HeroBoundary;
            hero.transform.position = room.GetHeroSpawnPosition(i);
            hero.SetHeroStateToIdle();
        }
    }

    private IEnumerator MoveHeroesToRoomCombat(EndingFinaleRoom room)
    {
        if (room == null || room.HeroCombatTarget == null || activeHeroes.Count == 0)
        {
            yield break;
        }

        // Combat targets are clamped to the room so heroes stand inside it. The heroes are then
        // held in the None state until the main routine enables combat.
        yield return MoveHeroesToTarget(room, room.HeroCombatTarget, false, stopRunAtEnd: true, clampTargetToRoom: true);
        SetHeroesCombatEnabled(false);
    }

    private IEnumerator MoveHeroesThroughRoomExit(EndingFinaleRoom room)
    {
        if (room == null || activeHeroes.Count == 0)
        {
            yield break;
        }

        // Each exit target becomes an array of per-hero positions, and each hero visits target 1
        // and then target 2 in order. These are not clamped, so heroes can run past the room's
        // edges.
        List<Vector3[]> exitTargets = new List<Vector3[]>(2);
        if (room.HeroExitTarget1 != null)
        {
            exitTargets.Add(BuildHeroTargetPositions(room, room.HeroExitTarget1, false));
        }

        if (room.HeroExitTarget2 != null)
        {
            exitTargets.Add(BuildHeroTargetPositions(room, room.HeroExitTarget2, false));
        }

        if (exitTargets.Count == 0)
        {
            yield break;
        }

        exitRunningHeroes.Clear();
        exitRunDirections.Clear();
        // Every hero runs at the same average speed rather than its own, so the group moves
        // together.
        float sharedSpeed = GetSharedExitSpeed();
        int[] targetIndices = new int[activeHeroes.Count];
        float reachSqr = HeroExitReachDistance * HeroExitReachDistance;

        while (true)
        {
            bool allReached = true;
            Vector3 cameraTarget = Vector3.zero;
            int runningHeroCount = 0;

            for (int i = 0; i < activeHeroes.Count; i++)
            {
                Hero hero = activeHeroes[i];
                if (hero == null || targetIndices[i] >= exitTargets.Count)
                {
                    continue;
                }

                Vector3 target = exitTargets[targetIndices[i]][i];
                Vector3 distanceVector = target - hero.transform.position;
                // This inner loop lets a hero pass several waypoints in one frame when it is
                // already on them. The hero is snapped to each waypoint, and its run animation
                // stops after the last one.
                while (distanceVector.sqrMagnitude <= reachSqr)
                {
                    hero.transform.position = target;
                    targetIndices[i]++;
                    if (targetIndices[i] >= exitTargets.Count)
                    {
                        StopHeroExitRun(hero);
                        break;
                    }

                    target = exitTargets[targetIndices[i]][i];
                    distanceVector = target - hero.transform.position;
                }

                if (targetIndices[i] >= exitTargets.Count)
                {
                    continue;
                }

                allReached = false;
                // Near-zero offsets would normalize badly, so the hero faces down instead.
                Vector2 runDirection = distanceVector.sqrMagnitude > 0.0001f
                    ? (Vector2)distanceVector.normalized
                    : Vector2.down;
                PlayHeroExitRun(hero, runDirection);

                hero.transform.position = Vector3.MoveTowards(hero.transform.position, target, sharedSpeed * Time.deltaTime);
                // Adds up the current waypoints of the heroes still running, so the camera follows
                // their average.
                cameraTarget += target;
                runningHeroCount++;
            }

            if (runningHeroCount > 0)
            {
                MoveCameraTowardsExit(cameraTarget / runningHeroCount);
            }

            // The loop ends once no hero is still running. The main routine may stop this
            // coroutine earlier, when its fade finishes.
            if (allReached)
            {
                break;
            }

            yield return null;
        }
    }

    /// <summary>
    /// Average tuned moveSpeed of the live heroes, times heroTravelSpeedMultiplier. For example,
    /// speeds 2 and 4 average to 3, giving 5.25. With no live heroes the base is 1, and the result
    /// is floored at 0.01.
    /// </summary>
    private float GetSharedExitSpeed()
    {
        float totalSpeed = 0f;
        int heroCount = 0;

        for (int i = 0; i < activeHeroes.Count; i++)
        {
            Hero hero = activeHeroes[i];
            if (hero == null)
            {
                continue;
            }

            totalSpeed += hero.moveSpeed;
            heroCount++;
        }

        float baseSpeed = heroCount > 0 ? totalSpeed / heroCount : 1f;
        return Mathf.Max(0.01f, baseSpeed * heroTravelSpeedMultiplier);
    }

    private IEnumerator MoveHeroesToTarget(EndingFinaleRoom room, Transform target, bool moveCameraToTarget, bool stopRunAtEnd = true, bool clampTargetToRoom = true)
    {
        if (room == null || target == null || activeHeroes.Count == 0)
        {
            yield break;
        }

        Vector3[] startPositions = BuildHeroCurrentPositions();
        Vector3[] targetPositions = BuildHeroTargetPositions(room, target, clampTargetToRoom);
        // The slowest hero's travel time becomes the group's duration. Each hero is interpolated
        // over that same time, so all of them arrive together.
        float travelDuration = GetGroupTravelDuration(startPositions, targetPositions);
        // Clears run tracking, so PlayHeroExitRun starts a fresh Run animation for every hero on
        // its first frame.
        exitRunningHeroes.Clear();
        exitRunDirections.Clear();

        if (travelDuration <= 0f)
        {
            // All heroes are already at their targets, so they are placed there without animating.
            ApplyHeroTargetPositions(targetPositions);
            yield break;
        }

        float elapsed = 0f;
        while (elapsed < travelDuration)
        {
            if (moveCameraToTarget)
            {
                MoveCameraTowardsExit(target.position);
            }

            elapsed += Time.deltaTime;
            float lerpAmount = Mathf.Clamp01(elapsed / travelDuration);

            for (int i = 0; i < activeHeroes.Count; i++)
            {
                Hero hero = activeHeroes[i];
                if (hero == null)
                {
                    continue;
                }

                Vector3 startPosition = startPositions[i];
                Vector3 targetPosition = targetPositions[i];
                Vector3 distanceVector = targetPosition - startPosition;
                // Each hero's direction is fixed from its start position to its target, so the
                // animator direction is set once and later frames return early.
                Vector2 runDirection = distanceVector.sqrMagnitude > 0.0001f
                    ? (Vector2)distanceVector.normalized
                    : Vector2.down;
                PlayHeroExitRun(hero, runDirection);

                hero.transform.position = Vector3.LerpUnclamped(startPosition, targetPosition, lerpAmount);
            }

            yield return null;
        }

        // Places every hero exactly on its target, in case the last frame's interpolation fell
        // short.
        ApplyHeroTargetPositions(targetPositions);
        if (stopRunAtEnd)
        {
            for (int i = 0; i < activeHeroes.Count; i++)
            {
                StopHeroExitRun(activeHeroes[i]);
            }

            exitRunningHeroes.Clear();
            exitRunDirections.Clear();
        }
    }

    private Vector3[] BuildHeroCurrentPositions()
    {
        Vector3[] positions = new Vector3[activeHeroes.Count];
        for (int i = 0; i < positions.Length; i++)
        {
            Hero hero = activeHeroes[i];
            positions[i] = hero != null ? hero.transform.position : Vector3.zero;
        }

        return positions;
    }

    private Vector3[] BuildHeroTargetPositions(EndingFinaleRoom room, Transform target, bool clampTargetToRoom = true)
    {
        Vector3[] positions = new Vector3[activeHeroes.Count];
        for (int i = 0; i < positions.Length; i++)
        {
            positions[i] = room.GetHeroTargetPosition(target, i, clampTargetToRoom);
        }

        return positions;
    }

    /// <summary>
    /// Computes distance over speed for each live hero and keeps the largest. For example, a hero
    /// with distance 7 and tuned speed 2 needs 7 / 3.5 = 2 seconds, and one with distance 3 and
    /// speed 1 needs about 1.71, so the group takes 2 seconds.
    /// </summary>
    private float GetGroupTravelDuration(Vector3[] startPositions, Vector3[] targetPositions)
    {
        float duration = 0f;
        int heroCount = Mathf.Min(activeHeroes.Count, Mathf.Min(startPositions.Length, targetPositions.Length));

        for (int i = 0; i < heroCount; i++)
        {
            Hero hero = activeHeroes[i];
            if (hero == null)
            {
                continue;
            }

            float distance = Vector3.Distance(startPositions[i], targetPositions[i]);
            float speed = Mathf.Max(0.01f, hero.moveSpeed * heroTravelSpeedMultiplier);
            duration = Mathf.Max(duration, distance / speed);
        }

        return duration;
    }

    private void ApplyHeroTargetPositions(Vector3[] targetPositions)
    {
        if (targetPositions == null)
        {
            return;
        }

        int heroCount = Mathf.Min(activeHeroes.Count, targetPositions.Length);
        for (int i = 0; i < heroCount; i++)
        {
            Hero hero = activeHeroes[i];
            if (hero != null)
            {
                hero.transform.position = targetPositions[i];
            }
        }
    }

    private void PlayHeroExitRun(Hero hero, Vector2 direction)
    {
        if (hero == null || hero.animator == null)
        {
            return;
        }

        // Resets the hero's state every frame of scripted movement, so its normal behaviour does
        // not take over during the walk.
        hero.currentState = UnitState.None;

        // The first call for a hero plays the Run animation. Later calls only turn the hero, and
        // only when the new direction differs by more than about 10 degrees (dot product below
        // 0.985), which avoids jitter.
        if (!exitRunningHeroes.Add(hero))
        {
            if (exitRunDirections.TryGetValue(hero, out Vector2 previousDirection) &&
                Vector2.Dot(previousDirection, direction) >= 0.985f)
            {
                return;
            }

            hero.animator.SetDirectionIndex(direction);
            exitRunDirections[hero] = direction;
            return;
        }

        exitRunDirections[hero] = direction;
        hero.animator.Play(AnimationType.Run, direction);
    }

    private void StopHeroExitRun(Hero hero)
    {
        if (hero == null || !exitRunningHeroes.Remove(hero))
        {
            return;
        }

        // The hero goes idle facing its last run direction, or down if that direction is missing
        // or near zero.
        Vector2 direction = exitRunDirections.TryGetValue(hero, out Vector2 runDirection) && runDirection.sqrMagnitude > 0.001f
            ? runDirection
            : Vector2.down;
        exitRunDirections.Remove(hero);

        if (hero.animator != null)
        {
            hero.animator.Play(AnimationType.Idle, direction);
        }
    }

    private void MoveCameraTowardsExit(Vector3 exitPosition)
    {
        if (!moveCameraToExitDuringTransition)
        {
            return;
        }

        // Uses the assigned camera first, then the camera controller's camera, then Camera.main.
        // The same order is used for snapping and centering.
        Camera cameraToMove = targetCamera != null
            ? targetCamera
            : StateManager.cameraController != null
                ? StateManager.cameraController.cam
                : Camera.main;
        if (cameraToMove == null)
        {
            return;
        }

        Transform cameraTransform = cameraToMove.transform;
        // Keeps the camera's own z, so only its x and y follow the exit.
        Vector3 cameraTarget = new Vector3(exitPosition.x, exitPosition.y, cameraTransform.position.z);
        cameraTransform.position = Vector3.SmoothDamp(
            cameraTransform.position,
            cameraTarget,
            ref cameraVelocity,
            Mathf.Max(0.01f, cameraExitSmoothTime));
    }

    private IEnumerator MoveCameraToRoomCenter(CurtainRoomTiming timing)
    {
        Camera cameraToMove = targetCamera != null
            ? targetCamera
            : StateManager.cameraController != null
                ? StateManager.cameraController.cam
                : Camera.main;
        if (cameraToMove == null)
        {
            yield break;
        }

        Transform cameraTransform = cameraToMove.transform;
        Vector3 startPosition = cameraTransform.position;
        // The camera glides to the world origin's x and y over the reveal duration, eased with the
        // reveal's ease curve.
        Vector3 targetPosition = new Vector3(0f, 0f, startPosition.z);
        float duration = Mathf.Max(0.01f, timing.RevealDuration);
        float elapsed = 0f;

        while (elapsed < duration)
        {
            elapsed += Time.deltaTime;
            float lerpAmount = Mathf.Clamp01(elapsed / duration);
            float easedAmount = DOVirtual.EasedValue(0f, 1f, lerpAmount, timing.Ease);
            cameraTransform.position = Vector3.LerpUnclamped(startPosition, targetPosition, easedAmount);
            yield return null;
        }

        // The final position is set exactly, and the follow velocity is reset so a later
        // SmoothDamp does not carry momentum over.
        cameraTransform.position = targetPosition;
        cameraVelocity = Vector3.zero;
    }

    /// <summary>
    /// True only when every live hero is within the reach distance of one shared point.
    /// </summary>
    private bool HaveHeroesReached(Vector3 center)
    {
        float reachSqr = HeroExitReachDistance * HeroExitReachDistance;
        for (int i = 0; i < activeHeroes.Count; i++)
        {
            Hero hero = activeHeroes[i];
            if (hero == null)
            {
                continue;
            }

            Vector3 distanceVector = hero.transform.position - center;
            if (distanceVector.sqrMagnitude > reachSqr)
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// True only when every live hero is within reach of its own slot target. A null or empty array
    /// counts as reached.
    /// </summary>
    private bool HaveHeroesReached(Vector3[] targetPositions)
    {
        if (targetPositions == null || targetPositions.Length == 0)
        {
            return true;
        }

        float reachSqr = HeroExitReachDistance * HeroExitReachDistance;
        int heroCount = Mathf.Min(activeHeroes.Count, targetPositions.Length);
        for (int i = 0; i < heroCount; i++)
        {
            Hero hero = activeHeroes[i];
            if (hero == null)
            {
                continue;
            }

            Vector3 distanceVector = hero.transform.position - targetPositions[i];
            if (distanceVector.sqrMagnitude > reachSqr)
            {
                return false;
            }
        }

        return true;
    }

    private void SetHeroesCombatEnabled(bool enabled)
    {
        for (int i = 0; i < activeHeroes.Count; i++)
        {
            Hero hero = activeHeroes[i];
            if (hero == null)
            {
                continue;
            }

            // Idle is the combat-ready state and None is the inactive one. The main routine
            // switches between them around each room's fight.
            if (enabled)
            {
                hero.SetHeroStateToIdle();
            }
            else
            {
                hero.SetHeroStateToNone();
            }
        }
    }

    private void EnsureHoverAttacker()
    {
        // After the first room the attacker already exists, so it is just reactivated and
        // configured again.
        if (spawnedHoverAttacker != null)
        {
            SetHoverAttackerActive(true);
            spawnedHoverAttacker.ConfigureFinaleMode(allowPlayerAbilities, showHoverCooldownView);
            return;
        }

        // An attacker already in the scene is borrowed. It is marked as not owned, so at the end
        // it is deactivated instead of destroyed.
        if (StateManager.attacker != null)
        {
            spawnedHoverAttacker = StateManager.attacker;
            ownsHoverAttacker = false;
            SetHoverAttackerActive(true);
            spawnedHoverAttacker.ConfigureFinaleMode(allowPlayerAbilities, showHoverCooldownView);
            return;
        }

        GameObject attackerPrefab = hoverAttackerPrefab;
        // Falls back to the session's attacker prefab when none is assigned here.
        if (attackerPrefab == null && SessionManager.Instance != null)
        {
            attackerPrefab = SessionManager.Instance.hoverAttacker;
        }

        if (attackerPrefab == null)
        {
            Debug.LogWarning($"{nameof(EndingFinaleController)} needs a hover attacker prefab or an active SessionManager.", this);
            return;
        }

        // Ownership is set only when the instance really has a HoverAttacker, since only then is
        // it tracked here.
        spawnedHoverAttacker = Instantiate(attackerPrefab).GetComponent<HoverAttacker>();
        ownsHoverAttacker = spawnedHoverAttacker != null;
        if (spawnedHoverAttacker != null)
        {
            spawnedHoverAttacker.ConfigureFinaleMode(allowPlayerAbilities, showHoverCooldownView);
        }
    }

    private void SetHoverAttackerActive(bool active)
    {
        if (spawnedHoverAttacker == null)
        {
            return;
        }

        if (spawnedHoverAttacker.gameObject.activeSelf != active)
        {
            spawnedHoverAttacker.gameObject.SetActive(active);
        }
    }

    private void DestroyHoverAttackerIfOwned()
    {
        // Borrowed or missing attackers are only forgotten. Only an instance created here is
        // destroyed.
        if (!ownsHoverAttacker || spawnedHoverAttacker == null)
        {
            spawnedHoverAttacker = null;
            ownsHoverAttacker = false;
            return;
        }

        Destroy(spawnedHoverAttacker.gameObject);
        spawnedHoverAttacker = null;
        ownsHoverAttacker = false;
    }

    private void RemoveHoverAttackerForEnding()
    {
        // Falls back to the global attacker, so a borrowed one is also reset even if it was never
        // tracked.
        HoverAttacker attackerToRemove = spawnedHoverAttacker != null ? spawnedHoverAttacker : StateManager.attacker;
        if (attackerToRemove != null)
        {
            attackerToRemove.RestoreDefaultMode();
            // Clears the global reference only when it points at the attacker being removed.
            if (StateManager.attacker == attackerToRemove)
            {
                StateManager.attacker = null;
            }

            if (ownsHoverAttacker)
            {
                Destroy(attackerToRemove.gameObject);
            }
            else
            {
                attackerToRemove.gameObject.SetActive(false);
            }
        }

        spawnedHoverAttacker = null;
        ownsHoverAttacker = false;
    }

    private IEnumerator StartActualEndingFromBlack(CanvasGroup overlay)
    {
        // All finale content is torn down while the screen is still black from the last room.
        RemoveHoverAttackerForEnding();
        ClearHeroes();
        DeactivateAllRooms();
        RestoreDefaultBackgroundColor();

        EndingSequenceController sequenceController = GetEndingSequenceController();
        if (sequenceController == null)
        {
            Debug.LogWarning($"{nameof(EndingFinaleController)} needs an {nameof(EndingSequenceController)} to start the actual ending.", this);
            CleanupRuntime();
            EndingBlackCurtain.DisableInput(overlay);
            yield break;
        }

        if (endingRoot != null)
        {
            endingRoot.SetActive(true);
        }

        // The sequence is positioned and started before the reveal, so it is already playing when
        // the screen clears.
        sequenceController.SnapCameraToSequenceStart();
        sequenceController.Play();

        if (endingSequenceCurtain.RevealDelayAfterSequenceStart > 0f)
        {
            yield return new WaitForSeconds(endingSequenceCurtain.RevealDelayAfterSequenceStart);
        }

        // The event fires after the optional delay, just as the reveal fade begins.
        GameEvents.EndingEvents.EndingSequenceStarted?.Invoke();
        yield return EndingBlackCurtain.Fade(overlay, this, 0f, endingSequenceCurtain.RevealDuration, endingSequenceCurtain.Ease);
        EndingBlackCurtain.DisableInput(overlay);
        EndingFinaleRuntime.End();
    }

    /// <summary>
    /// Returns the index of the last non-null room, or -1. For example, with rooms A, null, B, null
    /// it returns 2.
    /// </summary>
    private int GetLastAssignedRoomIndex()
    {
        if (rooms == null)
        {
            return -1;
        }

        for (int i = rooms.Count - 1; i >= 0; i--)
        {
            if (rooms[i] != null)
            {
                return i;
            }
        }

        return -1;
    }

    private EndingSequenceController GetEndingSequenceController()
    {
        if (endingSequenceController != null)
        {
            return endingSequenceController;
        }

        if (endingRoot != null)
        {
            // Searches inactive children too, since this can run before endingRoot is turned on.
            // The result is cached in the serialized field.
            endingSequenceController = endingRoot.GetComponentInChildren<EndingSequenceController>(true);
        }

        return endingSequenceController;
    }

    private void SnapCamera(Transform cameraTarget)
    {
        if (!snapCameraToRoom || cameraTarget == null)
        {
            return;
        }

        Camera cameraToMove = targetCamera != null
            ? targetCamera
            : StateManager.cameraController != null
                ? StateManager.cameraController.cam
                : Camera.main;
        if (cameraToMove == null)
        {
            return;
        }

        Transform cameraTransform = cameraToMove.transform;
        Vector3 targetPosition = cameraTarget.position;
        // Moves only x and y, keeping the camera's z, and resets the follow velocity.
        cameraTransform.position = new Vector3(targetPosition.x, targetPosition.y, cameraTransform.position.z);
        cameraVelocity = Vector3.zero;
    }

    private void ClearFinaleEnemies()
    {
        if (EnemyExtension.currentEnemies == null)
        {
            EnemyExtension.currentEnemies = new List<Mob>();
            return;
        }

        // Enemies are deactivated rather than destroyed, and the shared list is then emptied.
        for (int i = EnemyExtension.currentEnemies.Count - 1; i >= 0; i--)
        {
            Mob enemy = EnemyExtension.currentEnemies[i];
            if (enemy != null && enemy.gameObject.activeInHierarchy)
            {
                enemy.gameObject.SetActive(false);
            }
        }

        EnemyExtension.currentEnemies.Clear();
    }

    private void ClearHeroes()
    {
        // Destroy takes effect at the end of the frame, but the list is emptied now, so no later
        // code sees these heroes.
        for (int i = activeHeroes.Count - 1; i >= 0; i--)
        {
            if (activeHeroes[i] != null)
            {
                Destroy(activeHeroes[i].gameObject);
            }
        }

        activeHeroes.Clear();
    }

    private void CleanupRuntime()
    {
        // Shared teardown for every abort path and for StopFinale. It ends by marking the finale
        // runtime as finished.
        DestroyHoverAttackerIfOwned();
        ClearFinaleEnemies();
        ClearHeroes();
        DeactivateAllRooms();
        RestoreDefaultBackgroundColor();
        EndingFinaleRuntime.End();
    }

    private static void RestoreDefaultBackgroundColor()
    {
        // Resets the background to black at once (duration 0).
        GameEvents.VisualEvents.SetBackgroundColor?.Invoke(Color.black, 0f);
    }

    private static void DisableHeroHighlighter(Transform heroTransform)
    {
        // Find looks only at direct children, so the highlighter must sit directly under the
        // hero's root.
        Transform highlighter = heroTransform.Find(HeroHighlighterName);
        if (highlighter != null)
        {
            highlighter.gameObject.SetActive(false);
        }
    }

    [Serializable]
    private sealed class CurtainRoomTiming
    {
        [Min(0f)] public float FadeToBlackDuration = 1.1f;
        [Min(0f)] public float HoldBlackDuration = 0.15f;
        [Min(0f)] public float RevealDuration = 1.75f;
        public Ease Ease = Ease.InOutSine;

        public CurtainRoomTiming(float fadeToBlackDuration, float holdBlackDuration, float revealDuration, Ease ease)
        {
            FadeToBlackDuration = fadeToBlackDuration;
            HoldBlackDuration = holdBlackDuration;
            RevealDuration = revealDuration;
            Ease = ease;
        }
    }

    [Serializable]
    private sealed class CurtainEndingTiming
    {
        [Min(0f)] public float FadeToBlackDuration = 1.1f;
        [Min(0f)] public float RevealDelayAfterSequenceStart = 0.1f;
        [Min(0f)] public float RevealDuration = 1.75f;
        public Ease Ease = Ease.InOutSine;

        public CurtainEndingTiming(float fadeToBlackDuration, float revealDelayAfterSequenceStart, float revealDuration, Ease ease)
        {
            FadeToBlackDuration = fadeToBlackDuration;
            RevealDelayAfterSequenceStart = revealDelayAfterSequenceStart;
            RevealDuration = revealDuration;
            Ease = ease;
        }
    }
}
