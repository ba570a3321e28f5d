/*
 * Drives the expedition scene visuals on the attached ExpeditionGridLane. It spawns the assigned
 * hero, fills each enemy anchor with an enemy or chest actor, and places pooled props on lane
 * chunks. It then loops a run, attack and kill cycle while the expedition is active. PopupOpened
 * calls Show, which marks the view visible and applies a snapshot, StateChanged calls Refresh, and
 * PopupClosed calls Hide, which tears everything down. Cycle length comes from the runtime
 * manager's reward cooldown. The snapshot's elapsed time is used only to resume the first cycle
 * part way through, after which the snapshot is discarded.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

[RequireComponent(typeof(ExpeditionGridLane))]
public class ExpeditionVisualController : MonoBehaviour
{
    /// <summary>
    /// Left unassigned, a chest roll falls back to an enemy visual and a warning is logged once.
    /// </summary>
    [SerializeField] GameObject expeditionChestPrefab = null;

    [Header("Actors")]
    [SerializeField] float fallbackAttackDuration = 0.6f;
    [SerializeField] float fallbackDieDuration = 0.6f;
    /// <summary>
    /// Values below 1 are treated as 1 when props are placed.
    /// </summary>
    [SerializeField] int propsPerChunk = 2;

    [Header("Coin Drop Visual")]
    [SerializeField] Vector3 coinDropOffset = new Vector3(0f, 1.2f, 0f);
    /// <summary>
    /// A chest kill drops at least one coin even if this is set to zero or less, and
    /// chestCoinBurstSpread is clamped to be non-negative.
    /// </summary>
    [SerializeField] int chestCoinBurstCount = 8;
    [SerializeField] float chestCoinBurstSpread = 0.35f;

    [Header("Props")]
    [SerializeField] PoolObject propPool = null;

    private ExpeditionGridLane gridLane;
    private ExpeditionHero hero;
    /// <summary>
    /// actors and actorIsChest are parallel to gridLane.EnemyAnchors, so index i refers to anchor
    /// i. A null actor marks a slot that EnsureActors will try to fill.
    /// </summary>
    private readonly List<ExpeditionActor> actors = new List<ExpeditionActor>();
    private readonly List<bool> actorIsChest = new List<bool>();
    /// <summary>
    /// Anchors carrying dying enemies, which keep moving with the lane until they pass the recycle
    /// point.
    /// </summary>
    private readonly List<Transform> corpseAnchors = new List<Transform>();
    /// <summary>
    /// While this list is non-empty, EnsureProps places nothing new.
    /// </summary>
    private readonly List<Transform> spawnedProps = new List<Transform>();
    /// <summary>
    /// Used only to resume the first cycle mid-way. It is nulled after every cycle and whenever the
    /// room or hero is rebuilt inside Refresh.
    /// </summary>
    private ExpeditionRuntimeSnapshot snapshot;
    private ExpeditionState state;
    private HeroType heroType = HeroType.None;
    /// <summary>
    /// The room type the lane is currently built for. Resetting it to None forces the next non-None
    /// room to rebuild the lane.
    /// </summary>
    private DungeonRoomType visualRoomType = DungeonRoomType.None;
    private ExpeditionRuntimeManager runtimeManager;
    /// <summary>
    /// Non-null while the cycle coroutine runs, so StartVisualRoutine never starts a second one.
    /// </summary>
    private Coroutine visualRoutine;
    private bool isVisible;
    private bool warnedMissingChestPrefab;

    private void Awake()
    {
        ResolveGridLane();
        ResolveRuntimeManager();
        ResolvePropPool();
    }

    private void OnEnable()
    {
        GameEvents.ExpeditionEvents.PopupOpened += Show;
        GameEvents.ExpeditionEvents.PopupClosed += Hide;
        GameEvents.ExpeditionEvents.StateChanged += Refresh;

        // Re-enabling while still visible restarts the cycle, because OnDisable stopped it.
        if (isVisible && state != null)
            Refresh(state);
    }

    private void OnDisable()
    {
        GameEvents.ExpeditionEvents.PopupOpened -= Show;
        GameEvents.ExpeditionEvents.PopupClosed -= Hide;
        GameEvents.ExpeditionEvents.StateChanged -= Refresh;
        // Clears the routine handle and halts lane movement, so a later Refresh can start a fresh
        // cycle.
        StopVisualRoutine();
    }

    public void Show(ExpeditionRuntimeSnapshot runtimeSnapshot)
    {
        ResolveGridLane();
        ResolveRuntimeManager();

        // A repeated Show only reapplies the snapshot; the background is set only on the
        // transition to visible.
        if (isVisible)
        {
            ApplySnapshot(runtimeSnapshot);
            return;
        }

        isVisible = true;
        // The background is set before the snapshot is applied. It uses whatever state is stored,
        // which Refresh may have set while hidden, falling back to the player data room.
        ApplyExpeditionBackground();
        ApplySnapshot(runtimeSnapshot);
    }

    private void ApplySnapshot(ExpeditionRuntimeSnapshot runtimeSnapshot)
    {
        snapshot = runtimeSnapshot;
        // The state is stored even when not visible, so a later Show or OnEnable can use it.
        state = runtimeSnapshot?.State;

        if (!isVisible || state == null || gridLane == null)
            return;

        // The rebuild happens here, before Refresh. Refresh then sees no room or hero change and
        // keeps the snapshot, letting the cycle resume from the snapshot's elapsed time.
        RebuildRoomVisualsIfNeeded(state.Slot.SelectedRoomType);
        EnsureHero(state.Slot.AssignedHero);
        ApplyHeroLaneSettings();
        EnsureActors();
        // For example, 1.5 seconds elapsed of a 3-second cycle sets the lane to progress 0.5.
        gridLane.SetCycleProgress(GetRunProgress(runtimeSnapshot));
        Refresh(state);
    }

    public void Hide()
    {
        isVisible = false;
        StopVisualRoutine();
        gridLane?.Clear();
        gridLane?.ClearActors();
        ClearProps();
        ClearHero();
        ClearEnemies();
        // Resetting to None makes the next Show rebuild the lane even for the same room.
        visualRoomType = DungeonRoomType.None;
        RestoreBackground();
    }

    private void Refresh(ExpeditionState expeditionState)
    {
        state = expeditionState;

        if (!isVisible || state == null || gridLane == null)
            return;

        bool roomRebuilt = RebuildRoomVisualsIfNeeded(state.Slot.SelectedRoomType);
        bool heroRebuilt = EnsureHero(state.Slot.AssignedHero);
        ApplyHeroLaneSettings();
        EnsureActors();

        // With an inactive expedition or no hero spawned, the cycle stops and the hero idles.
        if (!state.IsActive || hero == null)
        {
            StopVisualRoutine();
            hero?.SetHeroStateToIdle();
            return;
        }

        // A rebuild triggered by a state change discards the snapshot, because its elapsed time
        // belongs to the previous setup, and the lane restarts from zero.
        if (heroRebuilt || roomRebuilt)
        {
            StopVisualRoutine();
            snapshot = null;
            gridLane.SetCycleProgress(0f);
        }

        EnsureProps(ResolveCurrentRoom());
        StartVisualRoutine();
    }

    private void StartVisualRoutine()
    {
        if (visualRoutine != null)
            return;

        visualRoutine = StartCoroutine(VisualRoutine());
    }

    private IEnumerator VisualRoutine()
    {
        // Each pass is one lane cycle. The condition is rechecked between cycles, and the cleanup
        // after the loop runs when it fails.
        while (isVisible && state != null && state.IsActive && hero != null && gridLane != null)
        {
            ClearOffscreenCorpses();
            EnsureActors();
            SyncCurrentTargetEncounter();

            // The cycle is at least 0.05 seconds, and the attack is never longer than the cycle.
            // For example, a cooldown of 2, a fallback of 0.6 and a hero attack of 0.8 give an
            // attack of 0.8; a cooldown of 0.5 gives 0.5.
            float cycleDuration = Mathf.Max(0.05f, runtimeManager != null ? runtimeManager.RewardCooldown : 0f);
            float attackDuration = Mathf.Min(cycleDuration, Mathf.Max(fallbackAttackDuration, hero.GetAttackDuration()));
            // Only the first cycle after a snapshot has non-zero elapsed time. For example, a
            // cycle of 2 with 0.5 elapsed gives 1.5 remaining and a start progress of 0.25.
            float elapsedCycleDuration = GetElapsedCycleDuration(cycleDuration);
            float remainingCycleDuration = Mathf.Max(0f, cycleDuration - elapsedCycleDuration);
            float startProgress = cycleDuration <= 0f
                ? 0f
                : Mathf.Clamp01(elapsedCycleDuration / cycleDuration);

            // With under 0.05 seconds left, the lane snaps to the end and waits a frame instead of
            // starting a near-zero movement.
            if (remainingCycleDuration > 0.05f)
            {
                gridLane.StartMoving(remainingCycleDuration, startProgress);

                yield return ContinuousAttackRoutine(
                    cycleDuration,
                    attackDuration,
                    elapsedCycleDuration,
                    remainingCycleDuration);

                gridLane.CompleteMovement();
            }
            else
            {
                gridLane.SetCycleProgress(1f);
                yield return null;
            }

            // Later cycles then start from zero in GetElapsedCycleDuration.
            snapshot = null;
        }

        gridLane?.StopMoving();
        hero?.SetHeroStateToIdle();
        visualRoutine = null;
    }

    /// <summary>
    /// Places the attack at the end of the cycle. The hero runs until cycleDuration minus
    /// attackDuration, then attack-runs, launches any projectile, kills the target at the impact
    /// delay, and waits out the rest. Every wait is shortened by time already elapsed, so the
    /// routine lasts as long as the lane movement.
    /// </summary>
    private IEnumerator ContinuousAttackRoutine(
        float cycleDuration,
        float attackDuration,
        float elapsedCycleDuration,
        float remainingCycleDuration)
    {
        if (hero == null || gridLane == null)
            yield break;

        // For example, a cycle of 2 with an attack of 0.8 starts the attack at 1.2. With 0 elapsed
        // the hero runs for 1.2 seconds; with 1.5 elapsed it goes straight to attack-run, already
        // 0.3 into the attack.
        float attackStartTime = Mathf.Max(0f, cycleDuration - attackDuration);
        float timeUntilAttack = Mathf.Max(0f, attackStartTime - elapsedCycleDuration);

        if (timeUntilAttack > 0f)
        {
            hero.SetHeroStateToRun();
            yield return new WaitForSeconds(timeUntilAttack);
        }

        hero.SetHeroStateToAttackRun();

        // The target is picked when the attack starts: the actor nearest the attack point. It is
        // -1 when no actor exists.
        int targetEnemyIndex = GetClosestActorIndex();
        bool hasProjectileVisual = hero.HasProjectileVisual();
        // The impact delay is capped by the attack duration, and the launch delay by the impact
        // delay. For example, impact 0.5 and launch 0.2 give a travel time of 0.3.
        float impactDelay = Mathf.Min(attackDuration, hero.GetAttackImpactDelay());
        float projectileLaunchDelay = hasProjectileVisual
            ? Mathf.Min(impactDelay, hero.GetProjectileLaunchDelay())
            : 0f;
        float elapsedAfterAttackStart = Mathf.Max(0f, elapsedCycleDuration - attackStartTime);
        float remainingProjectileDelay = Mathf.Max(0f, projectileLaunchDelay - elapsedAfterAttackStart);

        // Continuing the example with 0.3 already into the attack: the launch wait is 0, the
        // projectile fires at once, and the impact wait below is 0.2.
        if (hasProjectileVisual && remainingProjectileDelay > 0f)
            yield return new WaitForSeconds(remainingProjectileDelay);

        if (hasProjectileVisual)
        {
            float travelDuration = Mathf.Max(0.01f, impactDelay - projectileLaunchDelay);
            PlayHeroProjectile(targetEnemyIndex, travelDuration);
        }

        float elapsedAfterProjectileDelay = elapsedAfterAttackStart + remainingProjectileDelay;
        float remainingImpactDelay = Mathf.Max(0f, impactDelay - elapsedAfterProjectileDelay);

        if (remainingImpactDelay > 0f)
            yield return new WaitForSeconds(remainingImpactDelay);

        // An index of -1 does nothing except return the fallback die time.
        KillEnemy(targetEnemyIndex);

        // With 0 elapsed and the numbers above, the waits are 1.2, 0.2 and 0.3, totalling 1.7. Out
        // of a remaining 2, that leaves 0.3 to wait.
        float elapsedBeforeRemainingCycle = timeUntilAttack + remainingProjectileDelay + remainingImpactDelay;
        float remainingCycleAfterAttack = Mathf.Max(0f, remainingCycleDuration - elapsedBeforeRemainingCycle);

        if (remainingCycleAfterAttack > 0f)
            yield return new WaitForSeconds(remainingCycleAfterAttack);
    }

    /// <summary>
    /// Moves the defeated actor onto a new moving corpse anchor, so it keeps scrolling while dying.
    /// Its original anchor is recycled and gets a fresh actor in the same slot. Returns the die
    /// duration, at least fallbackDieDuration.
    /// </summary>
    private float KillEnemy(int enemyIndex)
    {
        if (enemyIndex < 0)
            return fallbackDieDuration;

        ExpeditionActor defeatedEnemy = actors[enemyIndex];
        float dieDuration = Mathf.Max(fallbackDieDuration, defeatedEnemy.GetDieDuration());
        Transform oldAnchor = defeatedEnemy.transform.parent;
        Vector3 previousWorldPosition = defeatedEnemy.transform.position;
        // The corpse anchor starts at the old anchor's local position. Reparenting without keeping
        // world position keeps the actor's local offset, so it stays in place visually.
        Transform corpseAnchor = gridLane.CreateMovingActorAnchor(oldAnchor.localPosition, "Expedition Corpse Anchor");
        corpseAnchors.Add(corpseAnchor);
        defeatedEnemy.transform.SetParent(corpseAnchor, false);
        defeatedEnemy.SetEnemyStateToDie();

        // The chest flag must be read before the slot is cleared; a chest produces a coin burst.
        bool defeatedActorIsChest = actorIsChest[enemyIndex];
        DropCoinVisual(corpseAnchor, previousWorldPosition, defeatedActorIsChest);
        // The slot is cleared before respawning. If SpawnActor finds no prefab, the slot stays
        // null and EnsureActors retries next cycle.
        actors[enemyIndex] = null;
        actorIsChest[enemyIndex] = false;
        gridLane.RecycleEnemyAnchor(oldAnchor);
        SpawnActor(enemyIndex, oldAnchor);

        return dieDuration;
    }

    /// <summary>
    /// Does nothing without a slot, a CoinDropManager instance or a reward type. The world start
    /// position is converted into the corpse anchor's local space, because the coins are parented
    /// to that moving anchor.
    /// </summary>
    private void DropCoinVisual(Transform parent, Vector3 startPosition, bool isChest)
    {
        CoinType reward = runtimeManager != null ? runtimeManager.CurrentRewardType : CoinType.None;
        if (state?.Slot == null || CoinDropManager.Instance == null || reward == CoinType.None)
            return;

        Vector3 localStart = parent != null ? parent.InverseTransformPoint(startPosition) : Vector3.zero;
        int coinCount = isChest ? Mathf.Max(1, chestCoinBurstCount) : 1;

        for (int i = 0; i < coinCount; i++)
        {
            // Each coin draws a fresh random spread, applied both to its start point and to its
            // offset.
            Vector3 coinSpread = isChest ? GetChestCoinBurstSpread() : Vector3.zero;
            CoinDropManager.Instance.DropCoinVisual(reward, parent, localStart + coinSpread, coinDropOffset + coinSpread);
        }
    }

    /// <summary>
    /// Horizontal spread is symmetric, while vertical spread is biased upward. For example, 0.35
    /// gives x in [-0.35, 0.35] and y in [-0.175, 0.35].
    /// </summary>
    private Vector3 GetChestCoinBurstSpread()
    {
        float spread = Mathf.Max(0f, chestCoinBurstSpread);
        return new Vector3(
            Random.Range(-spread, spread),
            Random.Range(-spread * 0.5f, spread),
            0f);
    }

    private void PlayHeroProjectile(int enemyIndex, float travelDuration)
    {
        // The target may have been replaced or removed since it was chosen, so the index and the
        // actor are checked again.
        if (hero == null || enemyIndex < 0 || enemyIndex >= actors.Count || actors[enemyIndex] == null)
            return;

        hero.PlayProjectileVisual(actors[enemyIndex].GetProjectileTargetPosition(), travelDuration);
    }

    private void ClearOffscreenCorpses()
    {
        // Iterates backwards so RemoveAt does not skip entries. Destroyed anchors compare equal to
        // null and are simply dropped.
        for (int i = corpseAnchors.Count - 1; i >= 0; i--)
        {
            Transform corpseAnchor = corpseAnchors[i];
            if (corpseAnchor == null)
            {
                corpseAnchors.RemoveAt(i);
                continue;
            }

            if (!gridLane.IsPastRecyclePoint(corpseAnchor))
                continue;

            corpseAnchors.RemoveAt(i);
            gridLane.RemoveMovingActorAnchor(corpseAnchor);
        }
    }

    /// <summary>
    /// Returns true whenever the hero type changed, even when no hero could be created (None, no
    /// hero anchor, or missing prefab). In that case hero stays null and Refresh idles.
    /// </summary>
    private bool EnsureHero(HeroType assignedHeroType)
    {
        if (assignedHeroType == heroType)
            return false;

        ClearHero();

        heroType = assignedHeroType;

        if (assignedHeroType == HeroType.None || gridLane.HeroAnchor == null)
            return true;

        HeroData heroData = StateManager.HeroesData.Heroes.FirstOrDefault(x => x.heroType == assignedHeroType);
        GameObject heroPrefab = heroData?.expeditionPrefab;

        if (heroPrefab == null)
        {
            Debug.LogWarning($"Missing expedition hero prefab for hero: {assignedHeroType}");
            return true;
        }

        GameObject heroObject = Instantiate(heroPrefab, gridLane.HeroAnchor);
        hero = heroObject.GetComponent<ExpeditionHero>();
        hero.Init(assignedHeroType);
        // The hero runs along the lane direction, while actors face the opposite way.
        hero.SetRunDirection(gridLane.LaneDirection);

        return true;
    }

    private void ApplyHeroLaneSettings()
    {
        if (gridLane == null)
            return;

        if (hero == null)
        {
            gridLane.ResetAttackDistance();
            return;
        }

        // The lane's attack point follows the hero's reach; with no hero it is reset.
        gridLane.SetAttackDistanceInChunks(hero.GetAttackDistanceInChunks());
    }

    /// <summary>
    /// Grows the parallel lists to the anchor count (they never shrink here) and fills empty slots.
    /// Because it runs every cycle, failed spawns are retried.
    /// </summary>
    private void EnsureActors()
    {
        if (gridLane == null)
            return;

        IReadOnlyList<Transform> anchors = gridLane.EnemyAnchors;

        while (actors.Count < anchors.Count)
        {
            actors.Add(null);
            actorIsChest.Add(false);
        }

        for (int i = 0; i < anchors.Count; i++)
        {
            if (anchors[i] == null || actors[i] != null)
                continue;

            SpawnActor(i, anchors[i]);
        }
    }

    private void SpawnActor(int index, Transform anchor)
    {
        SpawnActorInternal(index, anchor, RollChestSpawn());
    }

    /// <summary>
    /// A chest gets EnemyType.None. If the chest prefab is unassigned, the spawn falls back to a
    /// rolled enemy and the slot is flagged as not a chest. A chest prefab without an
    /// ExpeditionActor gets an ExpeditionChest added.
    /// </summary>
    private void SpawnActorInternal(int index, Transform anchor, bool isChest)
    {
        if (anchor == null)
            return;

        EnemyType resolvedEnemyType = isChest ? EnemyType.None : ResolveEnemyType();
        GameObject actorPrefab = isChest ? expeditionChestPrefab : GetEnemyPrefab(resolvedEnemyType);

        if (actorPrefab == null && isChest)
        {
            WarnMissingChestPrefab();
            resolvedEnemyType = ResolveEnemyType();
            actorPrefab = GetEnemyPrefab(resolvedEnemyType);
            isChest = false;
        }

        if (actorPrefab == null)
            return;

        GameObject actorObject = Instantiate(actorPrefab, anchor);
        ExpeditionActor actor = actorObject.GetComponent<ExpeditionActor>();

        if (actor == null && isChest)
            actor = actorObject.AddComponent<ExpeditionChest>();

        if (actor == null)
        {
            Debug.LogWarning($"Missing ExpeditionActor component on expedition actor prefab: {actorPrefab.name}");
            Destroy(actorObject);
            return;
        }

        actor.Init(resolvedEnemyType);
        // Actors face against the lane direction, toward the hero.
        actor.SetLookDirection(-gridLane.LaneDirection);
        actor.SetEnemyStateToIdle();
        actors[index] = actor;
        actorIsChest[index] = isChest;
    }

    private void WarnMissingChestPrefab()
    {
        if (warnedMissingChestPrefab)
            return;

        warnedMissingChestPrefab = true;
        Debug.LogWarning("Expedition chest rolled, but ExpeditionVisualController.expeditionChestPrefab is not assigned. Falling back to enemy visual.");
    }

    /// <summary>
    /// ChestDropRate is a percentage: a rate of 5 succeeds when a roll in [0, 100] is 5 or less.
    /// The early return keeps a rate of 0 from succeeding on a roll of exactly 0.
    /// </summary>
    private bool RollChestSpawn()
    {
        if (runtimeManager == null || runtimeManager.ChestDropRate <= 0f)
            return false;

        return Random.Range(0f, 100f) <= runtimeManager.ChestDropRate;
    }

    /// <summary>
    /// At the start of each cycle, tells the runtime manager whether the upcoming target is a
    /// chest.
    /// </summary>
    private void SyncCurrentTargetEncounter()
    {
        if (runtimeManager == null)
            return;

        int closestActorIndex = GetClosestActorIndex();
        if (closestActorIndex < 0 || closestActorIndex >= actorIsChest.Count)
            return;

        runtimeManager.SetCurrentEncounterChest(actorIsChest[closestActorIndex]);
    }

    /// <summary>
    /// Distance is measured along the lane projection from the attack point. On a tie the lower
    /// index wins, because equal distances are skipped.
    /// </summary>
    private int GetClosestActorIndex()
    {
        IReadOnlyList<Transform> anchors = gridLane.EnemyAnchors;
        int closestIndex = -1;
        float attackProjection = gridLane.GetAttackProjection();
        float closestDistance = float.MaxValue;

        for (int i = 0; i < actors.Count && i < anchors.Count; i++)
        {
            if (actors[i] == null || anchors[i] == null)
                continue;

            float distance = GetAnchorDistance(i, attackProjection);

            if (distance >= closestDistance)
                continue;

            closestDistance = distance;
            closestIndex = i;
        }

        return closestIndex;
    }

    private float GetAnchorDistance(int index, float attackProjection)
    {
        IReadOnlyList<Transform> anchors = gridLane.EnemyAnchors;

        if (index < 0 || index >= anchors.Count || anchors[index] == null)
            return float.MaxValue;

        return Mathf.Abs(gridLane.GetProjection(anchors[index].localPosition) - attackProjection);
    }

    /// <summary>
    /// Uses the snapshot's elapsed time, clamped to this controller's cycle length. For example, 3
    /// seconds elapsed against a cooldown of 2 clamps to 2, leaving no time, so the short-cycle
    /// branch runs.
    /// </summary>
    private float GetElapsedCycleDuration(float cycleDuration)
    {
        if (snapshot == null || snapshot.CycleDuration <= 0f)
            return 0f;

        return Mathf.Clamp(snapshot.CycleElapsed, 0f, cycleDuration);
    }

    private float GetRunProgress(ExpeditionRuntimeSnapshot runtimeSnapshot)
    {
        if (runtimeSnapshot?.State?.Slot == null)
            return 0f;

        if (runtimeSnapshot.CycleDuration <= 0f)
            return 0f;

        return Mathf.Clamp01(runtimeSnapshot.CycleElapsed / runtimeSnapshot.CycleDuration);
    }

    /// <summary>
    /// Logs a warning on every lookup that finds no expedition prefab.
    /// </summary>
    private GameObject GetEnemyPrefab(EnemyType resolvedEnemyType)
    {
        Enemy enemyData = StateManager.EnemyData.Enemies.FirstOrDefault(x => x.type == resolvedEnemyType);
        GameObject enemyPrefab = enemyData?.expeditionPrefab;

        if (enemyPrefab == null)
            Debug.LogWarning($"Missing expedition enemy prefab for enemy: {resolvedEnemyType}");

        return enemyPrefab;
    }

    /// <summary>
    /// If no weighted enemy is available, falls back to the first enemy with an expedition prefab,
    /// regardless of unlock state.
    /// </summary>
    private EnemyType ResolveEnemyType()
    {
        DungeonRoom room = ResolveCurrentRoom();

        if (room?.enemies != null)
        {
            EnemyType weightedEnemy = ResolveWeightedUnlockedEnemy(room);

            if (weightedEnemy != EnemyType.None)
                return weightedEnemy;
        }

        return StateManager.EnemyData.Enemies.FirstOrDefault(x => x.expeditionPrefab != null)?.type ?? EnemyType.None;
    }

    /// <summary>
    /// Only unlocked enemies with prefabs count, and negative chances count as 0. For example,
    /// weights A = 3 and B = 1 give a total of 4; a roll of 2.5 picks A and a roll of 3.5 picks B.
    /// </summary>
    private EnemyType ResolveWeightedUnlockedEnemy(DungeonRoom room)
    {
        float totalEnemyWeight = 0f;

        for (int i = 0; i < room.enemies.Count; i++)
        {
            if (!CanUseExpeditionEnemy(room.enemies[i].type))
                continue;

            totalEnemyWeight += Mathf.Max(0f, room.enemies[i].spawnChance);
        }

        if (totalEnemyWeight <= 0f)
            return EnemyType.None;

        float roll = Random.Range(0f, totalEnemyWeight);
        float currentWeight = 0f;

        for (int i = 0; i < room.enemies.Count; i++)
        {
            EnemyType enemyType = room.enemies[i].type;

            if (!CanUseExpeditionEnemy(enemyType))
                continue;

            currentWeight += Mathf.Max(0f, room.enemies[i].spawnChance);

            if (roll <= currentWeight)
                return enemyType;
        }

        return EnemyType.None;
    }

    private bool CanUseExpeditionEnemy(EnemyType enemy)
    {
        if (enemy == EnemyType.None || !enemy.IsEnemyUnlocked())
            return false;

        return StateManager.EnemyData.Enemies.Any(x => x.type == enemy && x.expeditionPrefab != null);
    }

    private void ApplyExpeditionBackground()
    {
        DungeonRoom room = ResolveCurrentRoom();
        if (room == null)
            return;

        GameEvents.VisualEvents.SetBackgroundColor?.Invoke(room.backgroundColor, 0f);
    }

    private void RestoreBackground()
    {
        GameEvents.VisualEvents.SetBackgroundColor?.Invoke(Color.black, 0f);
    }

    /// <summary>
    /// Room type comes, in order, from the current slot's selection, the saved expedition slot, and
    /// then the player's room type. If no room matches, the first room with a non-None type is
    /// used, and the result is null when no dungeon data exists.
    /// </summary>
    private DungeonRoom ResolveCurrentRoom()
    {
        DungeonRoomType roomType = state?.Slot != null && state.Slot.SelectedRoomType != DungeonRoomType.None
            ? state.Slot.SelectedRoomType
            : StateManager.PlayerData?.Expedition?.Slot?.SelectedRoomType ?? DungeonRoomType.None;

        if (roomType == DungeonRoomType.None)
            roomType = StateManager.PlayerData?.RoomType ?? DungeonRoomType.None;

        return StateManager.DungeonData?.Rooms.FirstOrDefault(x => x.type == roomType) ??
               StateManager.DungeonData?.Rooms.FirstOrDefault(x => x.type != DungeonRoomType.None);
    }

    /// <summary>
    /// Rebuilds only for a new non-None room type, clearing the lane, props, hero and actors first.
    /// ClearHero resets heroType to None, so the EnsureHero call that follows always respawns the
    /// hero. Returns true so Refresh restarts the cycle from zero.
    /// </summary>
    private bool RebuildRoomVisualsIfNeeded(DungeonRoomType selectedRoomType)
    {
        if (gridLane == null || selectedRoomType == DungeonRoomType.None || visualRoomType == selectedRoomType)
            return false;

        StopVisualRoutine();
        gridLane.Clear();
        gridLane.ClearActors();
        ClearProps();
        ClearHero();
        ClearEnemies();

        DungeonRoom room = ResolveCurrentRoom();
        visualRoomType = selectedRoomType;
        ApplyExpeditionBackground();
        gridLane.Build(room);
        EnsureProps(room);

        return true;
    }

    private void ResolveGridLane()
    {
        if (gridLane != null)
            return;

        gridLane = GetComponent<ExpeditionGridLane>();
    }

    private void StopVisualRoutine()
    {
        if (visualRoutine == null)
            return;

        StopCoroutine(visualRoutine);
        visualRoutine = null;
        // Lane movement is stopped only when a routine was actually running.
        gridLane?.StopMoving();
    }

    private void ClearHero()
    {
        if (hero != null)
            Destroy(hero.gameObject);

        hero = null;
        heroType = HeroType.None;
    }

    private void ResetVisualActors()
    {
        StopVisualRoutine();
        ClearProps();
        ClearHero();
        ClearEnemies();
        gridLane?.ClearActors();
    }

    private void ClearEnemies()
    {
        for (int i = actors.Count - 1; i >= 0; i--)
        {
            if (actors[i] == null)
                continue;

            // Destroy takes effect at the end of the frame, so detaching first removes the actor
            // from its anchor immediately.
            actors[i].transform.SetParent(null, true);
            Destroy(actors[i].gameObject);
        }

        actors.Clear();
        actorIsChest.Clear();
        corpseAnchors.Clear();
    }

    /// <summary>
    /// Clears props when there is no pool or the room has no props. Otherwise it places props once,
    /// sizing the pool to chunk count times propsPerChunk. Each chunk's first child must be a floor
    /// with a TileData and a prop parent; other chunks are skipped.
    /// </summary>
    private void EnsureProps(DungeonRoom room)
    {
        ResolvePropPool();

        if (gridLane == null || propPool == null || room?.roomTileData?.props == null || room.roomTileData.props.Count == 0)
        {
            ClearProps();
            return;
        }

        if (spawnedProps.Count > 0)
            return;

        int count = Mathf.Max(1, propsPerChunk);
        EnsurePropPoolCapacity(Mathf.Max(1, gridLane.Chunks.Count * count));

        IReadOnlyList<Transform> chunks = gridLane.Chunks;

        for (int i = 0; i < chunks.Count; i++)
        {
            Transform chunk = chunks[i];

            if (chunk == null || chunk.childCount == 0)
                continue;

            Transform floorTransform = chunk.GetChild(0);
            if (floorTransform == null || floorTransform.childCount == 0)
                continue;

            TileData tileData = floorTransform.GetComponent<TileData>();
            Transform propParent = tileData != null ? tileData.propParent : null;

            if (tileData == null || propParent == null)
                continue;

            for (int j = 0; j < count; j++)
            {
                SpriteRenderer prop = propPool.GetObjFromPoolOnlyAvalilable<SpriteRenderer>();
                // A null result means the pool has no free object, so this chunk gets no more
                // props.
                if (prop == null)
                    break;

                prop.transform.SetParent(propParent, false);
                prop.transform.localPosition = tileData.GetRandomSpawnPoint();
                // Scale is randomised between 1 and 1.25, and the sprite is picked uniformly from
                // the room's prop list.
                prop.transform.localScale = Vector3.one * Random.Range(1f, 1.25f);
                prop.sprite = room.roomTileData.props[Random.Range(0, room.roomTileData.props.Count)];
                prop.flipX = KExtensions.PercentageLuck(50f, 0f);
                prop.gameObject.SetActive(true);
                spawnedProps.Add(prop.transform);
            }
        }
    }

    private void ClearProps()
    {
        if (spawnedProps.Count == 0)
            return;

        Transform propPoolParent = propPool != null ? propPool.transform : null;

        // Props are returned under the pool's transform with their transform reset and
        // deactivated, ready to be reused.
        for (int i = spawnedProps.Count - 1; i >= 0; i--)
        {
            Transform prop = spawnedProps[i];
            if (prop == null)
                continue;

            if (propPoolParent != null)
                prop.SetParent(propPoolParent, false);

            prop.localPosition = Vector3.zero;
            prop.localScale = Vector3.one;
            prop.gameObject.SetActive(false);
        }

        spawnedProps.Clear();
    }

    private void ResolvePropPool()
    {
        if (propPool != null)
            return;

        DungeonPropManager propManager = FindObjectOfType<DungeonPropManager>();

        if (propManager != null)
            propPool = propManager.pool;
    }

    /// <summary>
    /// Raises poolCount to the required count and recreates the pool only when it is too small.
    /// </summary>
    private void EnsurePropPoolCapacity(int requiredCount)
    {
        if (propPool == null || requiredCount <= 0)
            return;

        if (propPool.poolCount >= requiredCount)
            return;

        propPool.poolCount = requiredCount;
        propPool.CreatePool(propPool.transform, false);
    }

    private void ResolveRuntimeManager()
    {
        if (runtimeManager != null)
            return;

        runtimeManager = FindObjectOfType<ExpeditionRuntimeManager>();
    }

    private void ClearChildren(Transform parent)
    {
        if (parent == null)
            return;

        for (int i = parent.childCount - 1; i >= 0; i--)
        {
            Transform child = parent.GetChild(i);
            child.SetParent(null, true);
            Destroy(child.gameObject);
        }
    }
}
