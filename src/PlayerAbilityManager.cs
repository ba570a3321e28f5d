/*
 * Turns player ability requests, made manually at the cursor or automatically per slot, into
 * combat events, and keeps cooldown state per ability type. Every public entry point leads to the
 * private TryUse, which checks the session, ownership and cooldown, then calls UseAbility to raise
 * the matching CombatEvents delegate. After a successful cast it records the use time and rolls
 * bonus effects: a shortened cooldown, enemy spawns, a delayed twin cast and an instant echo cast.
 * One coroutine per slot keeps auto-use running while the session is active, auto-use is on and
 * the slot's selection is selectable, and session, slot and settings events restart these
 * coroutines. lastUseTimes and cooldownDurations hold the cooldown state read by the public
 * cooldown getters.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using Utils.PlayerAbilities;
using Utils.Skills;

public class PlayerAbilityManager : MonoBehaviour
{
    private const float TwinCastDelaySeconds = 0.1f;
    /// <summary>
    /// Cooldown left after a successful reset roll, capped in TryResetCooldown by the ability's own
    /// cooldown.
    /// </summary>
    private const float CooldownResetRemainingSeconds = 0.15f;
    /// <summary>
    /// Wait after an auto-use attempt that found no target or was refused, so the routine does not
    /// retry every frame.
    /// </summary>
    private const float AutoUseRetryDelaySeconds = 0.2f;

    [SerializeField] private SFX cooldownResetSFX;

    private Camera cachedCamera;
    /// <summary>
    /// Scratch list filled by Radar in HasTargetsInRange and cleared after each check.
    /// </summary>
    private readonly List<Mob> targetBuffer = new(32);
    /// <summary>
    /// Scratch list of echo candidates, rebuilt on every GetRandomEchoAbility call.
    /// </summary>
    private readonly List<PlayerAbility> echoAbilityBuffer = new(8);
    /// <summary>
    /// Time.time of the last successful cast per type; a type with no entry reads as -999, so it
    /// counts as ready.
    /// </summary>
    private readonly Dictionary<PlayerAbilityType, float> lastUseTimes = new();
    /// <summary>
    /// Per-type cooldown length used for progress: the full cooldown after a cast, or the shortened
    /// remainder after a reset roll.
    /// </summary>
    private readonly Dictionary<PlayerAbilityType, float> cooldownDurations = new();
    private readonly WaitForSeconds twinCastDelay = new WaitForSeconds(TwinCastDelaySeconds);
    private readonly WaitForSeconds autoUseRetryDelay = new WaitForSeconds(AutoUseRetryDelaySeconds);
    private Coroutine primaryAutoUseRoutine;
    private Coroutine secondaryAutoUseRoutine;
    /// <summary>
    /// Cleared when a session ends or the finale is switched off; while false, TryUse refuses and
    /// the auto-use routines stop.
    /// </summary>
    private bool isSessionActive;
    /// <summary>
    /// True only while a twin or echo cast runs UseAbility; while set, TryTwinCast and TryEchoCast
    /// return at once, so bonus casts never chain.
    /// </summary>
    private bool isBonusCasting;

    /// <summary>
    /// Selection of the primary slot, or None while no player data is loaded.
    /// </summary>
    public PlayerAbilityType SelectedAbility => StateManager.PlayerData != null
        ? PlayerAbilityExtension.GetSelectedAbility(PlayerAbilitySlotType.Primary)
        : PlayerAbilityType.None;

    private void Awake()
    {
        StateManager.playerAbilityManager = this;
        // Prefers the camera controller's camera and falls back to Camera.main;
        // TryGetCursorWorldPosition repeats this lookup if it is still null.
        cachedCamera = StateManager.cameraController != null ? StateManager.cameraController.cam : Camera.main;
        isSessionActive = true;
    }

    private void OnEnable()
    {
        GameEvents.GameplayEvents.SessionStarted += OnSessionStarted;
        GameEvents.GameplayEvents.SessionEnded += OnSessionEnded;
        GameEvents.GameplayEvents.SessionRestart += OnSessionRestart;
        GameEvents.PlayerAbilityEvents.AbilitySlotSelected += OnAbilitySlotSelected;
        GameEvents.PlayerAbilityEvents.SecondarySlotUnlocked += OnSecondarySlotUnlocked;
        GameEvents.PlayerAbilityEvents.AutoUseChanged += OnAutoUseChanged;

        // Starts auto-use on enable when the conditions already hold, rather than waiting for the
        // next session or settings event.
        RefreshAutoUseRoutines();
    }

    private void OnDisable()
    {
        GameEvents.GameplayEvents.SessionStarted -= OnSessionStarted;
        GameEvents.GameplayEvents.SessionEnded -= OnSessionEnded;
        GameEvents.GameplayEvents.SessionRestart -= OnSessionRestart;
        GameEvents.PlayerAbilityEvents.AbilitySlotSelected -= OnAbilitySlotSelected;
        GameEvents.PlayerAbilityEvents.SecondarySlotUnlocked -= OnSecondarySlotUnlocked;
        GameEvents.PlayerAbilityEvents.AutoUseChanged -= OnAutoUseChanged;

        // Stops both slot coroutines and clears their handles, so a later enable starts fresh
        // ones.
        StopAutoUseRoutines();
    }

    private void OnDestroy()
    {
        // Clears the registry only if it still points here, so a manager that registered later is
        // not erased.
        if (StateManager.playerAbilityManager == this)
        {
            StateManager.playerAbilityManager = null;
        }
    }

    public bool TryUseSelectedAtCursor()
    {
        return TryUseSelectedAtCursor(PlayerAbilitySlotType.Primary);
    }

    public bool TryUseSelectedAtCursor(PlayerAbilitySlotType slotType)
    {
        // Fails without casting when no camera is found; this path logs a warning.
        if (!TryGetCursorWorldPosition(out var targetPosition))
        {
            return false;
        }

        return TryUseSelected(slotType, targetPosition);
    }

    public bool TryUseSelected(Vector3 targetPosition)
    {
        return TryUseSelected(PlayerAbilitySlotType.Primary, targetPosition);
    }

    public bool TryUseSelected(PlayerAbilitySlotType slotType, Vector3 targetPosition)
    {
        return TryUse(slotType, PlayerAbilityExtension.GetSelectedAbility(slotType), targetPosition);
    }

    public bool TryUse(PlayerAbilityType type, Vector3 targetPosition)
    {
        return TryUse(PlayerAbilitySlotType.Primary, type, targetPosition);
    }

    /// <summary>
    /// Checks run in order: session, ability data, ownership, cooldown, then the cast itself. Only
    /// a cast that UseAbility accepts starts the cooldown and fires events, so a refused target
    /// costs nothing.
    /// </summary>
    private bool TryUse(PlayerAbilitySlotType slotType, PlayerAbilityType type, Vector3 targetPosition)
    {
        if (!isSessionActive)
        {
            return false;
        }

        var ability = type.GetAbility();
        if (ability == null)
        {
            return false;
        }

        if (!type.HasAbility())
        {
            return false;
        }

        if (GetRemainingCooldown(type) > 0f)
        {
            return false;
        }

        if (!UseAbility(ability, targetPosition))
        {
            return false;
        }

        // The use is recorded before TryResetCooldown so a reset roll can overwrite these two
        // entries; in the reverse order the reset would be lost.
        lastUseTimes[type] = Time.time;
        cooldownDurations[type] = type.GetCooldown();
        TryAbyssalCall();
        TryResetCooldown(type);
        GameEvents.PlayerAbilityEvents.AbilityUsed?.Invoke(type);
        GameEvents.PlayerAbilityEvents.AbilitySlotUsed?.Invoke(slotType, type);
        // Twin and echo casts go straight to UseAbility, so they start no cooldown and raise no
        // used events.
        TryTwinCast(ability, targetPosition);
        TryEchoCast(type, targetPosition);

        return true;
    }

    /// <summary>
    /// Remaining time is last use plus current cooldown minus now, floored at 0. Example: cooldown
    /// 5, used at 10, now 12 gives 3.
    /// </summary>
    public float GetRemainingCooldown(PlayerAbilityType type)
    {
        if (type.GetAbility() == null)
        {
            return 0f;
        }

        var cooldown = type.GetCooldown();
        var remaining = GetLastUseTime(type) + cooldown - Time.time;
        return Mathf.Max(0f, remaining);
    }

    /// <summary>
    /// Runs from 0 just after a cast to 1 when ready, measured against the recorded duration.
    /// Example: duration 5, remaining 3 gives 0.4. Missing ability data reads as ready.
    /// </summary>
    public float GetCooldownProgress(PlayerAbilityType type)
    {
        var ability = type.GetAbility();
        var cooldown = GetCooldownDuration(type);
        if (ability == null || cooldown <= 0f)
        {
            return 1f;
        }

        return Mathf.Clamp01(1f - GetRemainingCooldown(type) / cooldown);
    }

    public float GetCooldownDuration(PlayerAbilityType type)
    {
        // Uses the recorded duration if the type was cast, else the current cooldown; both are
        // floored at 0.01, so the division in GetCooldownProgress never divides by zero.
        return cooldownDurations.TryGetValue(type, out var overrideCooldown)
            ? Mathf.Max(overrideCooldown, 0.01f)
            : Mathf.Max(type.GetCooldown(), 0.01f);
    }

    public void SetAutoUseEnabled(bool isEnabled)
    {
        PlayerAbilityAutoUseSettings.SetEnabled(isEnabled);
    }

    private void OnSessionStarted()
    {
        isSessionActive = true;
        RefreshAutoUseRoutines();
    }

    private void OnSessionEnded()
    {
        isSessionActive = false;
        StopAutoUseRoutines();
    }

    private void OnSessionRestart()
    {
        // Leaves isSessionActive as it is and only restarts both routines against the current
        // conditions.
        RefreshAutoUseRoutines();
    }

    public void SetFinaleActive(bool isActive)
    {
        // Shares the session flag, so switching the finale off also blocks casting and stops
        // auto-use until the next session start.
        isSessionActive = isActive;
        RefreshAutoUseRoutines();
    }

    private void OnAbilitySlotSelected(PlayerAbilitySlotType slotType, PlayerAbilityType type)
    {
        RestartAutoUseRoutine(slotType);
    }

    private void OnSecondarySlotUnlocked()
    {
        RestartAutoUseRoutine(PlayerAbilitySlotType.Secondary);
    }

    private void OnAutoUseChanged(bool isEnabled)
    {
        RefreshAutoUseRoutines();
    }

    private void RefreshAutoUseRoutines()
    {
        RestartAutoUseRoutine(PlayerAbilitySlotType.Primary);
        RestartAutoUseRoutine(PlayerAbilitySlotType.Secondary);
    }

    private void RestartAutoUseRoutine(PlayerAbilitySlotType slotType)
    {
        // Always stops the slot's current routine first, so at most one runs per slot; a new one
        // starts only if CanRunAutoUse passes now.
        StopAutoUseRoutine(slotType);

        if (!CanRunAutoUse(slotType))
        {
            return;
        }

        var routine = StartCoroutine(AutoUseRoutine(slotType));
        if (slotType == PlayerAbilitySlotType.Secondary)
        {
            secondaryAutoUseRoutine = routine;
        }
        else
        {
            primaryAutoUseRoutine = routine;
        }
    }

    private IEnumerator AutoUseRoutine(PlayerAbilitySlotType slotType)
    {
        // Re-checks the conditions and re-reads the selection on each pass, so a changed slot
        // choice is picked up. After cooling down or a successful cast it waits one frame; after a
        // failed attempt it waits 0.2 s.
        while (CanRunAutoUse(slotType))
        {
            var selectedAbility = PlayerAbilityExtension.GetSelectedAbility(slotType);
            if (GetRemainingCooldown(selectedAbility) > 0f)
            {
                yield return null;
                continue;
            }

            if (TryUseAutoSelected(slotType))
            {
                yield return null;
                continue;
            }

            yield return autoUseRetryDelay;
        }

        // On exit the routine clears its own handle, so StopAutoUseRoutine has nothing left to
        // stop.
        if (slotType == PlayerAbilitySlotType.Secondary)
        {
            secondaryAutoUseRoutine = null;
        }
        else
        {
            primaryAutoUseRoutine = null;
        }
    }

    private bool TryUseAutoSelected(PlayerAbilitySlotType slotType)
    {
        var selectedAbility = PlayerAbilityExtension.GetSelectedAbility(slotType);
        if (!TryGetAutoTargetPosition(selectedAbility, out var targetPosition))
        {
            // A missing target counts as a failed attempt, which sends the routine into its retry
            // delay.
            return false;
        }

        return TryUse(slotType, selectedAbility, targetPosition);
    }

    private bool TryGetAutoTargetPosition(PlayerAbilityType type, out Vector3 targetPosition)
    {
        // WarHorn ignores its target, so any position will do.
        if (type == PlayerAbilityType.WarHorn)
        {
            targetPosition = Vector3.zero;
            return true;
        }

        var ability = type.GetAbility();
        if (ability == null)
        {
            targetPosition = default;
            return false;
        }

        // Passes false so a missing camera does not log a warning on every auto-use attempt. The
        // cursor is used only when it is a usable target; otherwise a random living enemy is
        // chosen, flattened to z = 0.
        if (TryGetCursorWorldPosition(out var cursorTargetPosition, false) && IsAutoTargetAvailable(ability, cursorTargetPosition))
        {
            targetPosition = cursorTargetPosition;
            return true;
        }

        var enemy = GetRandomValidEnemy();
        if (enemy == null)
        {
            targetPosition = default;
            return false;
        }

        targetPosition = enemy.transform.position;
        targetPosition.z = 0f;
        return true;
    }

    /// <summary>
    /// Checks for a gameplay tile for every type and, for FallenSwords, for a living enemy within
    /// the resolved radius, which UseAbility also requires.
    /// </summary>
    private bool IsAutoTargetAvailable(PlayerAbility ability, Vector3 targetPosition)
    {
        if (ability == null)
        {
            return false;
        }

        if (!IsOnGameplayTile(targetPosition))
        {
            return false;
        }

        if (ability.type != PlayerAbilityType.FallenSwords)
        {
            return true;
        }

        var stats = PlayerAbilityStatResolver.Resolve(ability);
        return HasTargetsInRange(targetPosition, stats.Radius);
    }

    private static Mob GetRandomValidEnemy()
    {
        var currentEnemies = EnemyExtension.currentEnemies;
        if (currentEnemies == null || currentEnemies.Count == 0)
        {
            return null;
        }

        // The scan starts at a random index and wraps, so every enemy is tried once. Example: 5
        // enemies, start 3 gives indices 3, 4, 0, 1, 2.
        var startIndex = Random.Range(0, currentEnemies.Count);
        for (var i = 0; i < currentEnemies.Count; i++)
        {
            var candidate = currentEnemies[(startIndex + i) % currentEnemies.Count];
            if (candidate != null &&
                candidate.gameObject.activeInHierarchy &&
                candidate.currentState != UnitState.Die)
            {
                return candidate;
            }
        }

        return null;
    }

    private bool CanRunAutoUse(PlayerAbilitySlotType slotType)
    {
        // Auto-use needs the component active and enabled, a live session and the setting on;
        // Secondary also needs its slot unlocked, and the selection must be selectable.
        if (!isActiveAndEnabled || !isSessionActive || !PlayerAbilityAutoUseSettings.IsEnabled)
        {
            return false;
        }

        if (slotType == PlayerAbilitySlotType.Secondary && !PlayerAbilityExtension.HasSecondarySlot())
        {
            return false;
        }

        return PlayerAbilityExtension.IsSelectable(PlayerAbilityExtension.GetSelectedAbility(slotType));
    }

    private void StopAutoUseRoutines()
    {
        StopAutoUseRoutine(PlayerAbilitySlotType.Primary);
        StopAutoUseRoutine(PlayerAbilitySlotType.Secondary);
    }

    private void StopAutoUseRoutine(PlayerAbilitySlotType slotType)
    {
        var routine = slotType == PlayerAbilitySlotType.Secondary
            ? secondaryAutoUseRoutine
            : primaryAutoUseRoutine;

        if (routine == null)
        {
            return;
        }

        StopCoroutine(routine);

        if (slotType == PlayerAbilitySlotType.Secondary)
        {
            secondaryAutoUseRoutine = null;
        }
        else
        {
            primaryAutoUseRoutine = null;
        }
    }

    private float GetLastUseTime(PlayerAbilityType type)
    {
        // A type never cast gets -999, so the remaining-cooldown sum comes out negative and reads
        // as 0.
        return lastUseTimes.TryGetValue(type, out var lastUseTime) ? lastUseTime : -999f;
    }

    private void TryEchoCast(PlayerAbilityType sourceType, Vector3 targetPosition)
    {
        // Rolls EchoCastChance, then at once casts a different owned ability, aimed at a random
        // enemy unless it is WarHorn.
        if (isBonusCasting || !RollChance(SharedValueType.EchoCastChance))
        {
            return;
        }

        var echoAbility = GetRandomEchoAbility(sourceType);
        if (echoAbility == null)
        {
            return;
        }

        var echoTargetPosition = GetEchoTargetPosition(echoAbility, targetPosition);
        isBonusCasting = true;
        UseAbility(echoAbility, echoTargetPosition);
        isBonusCasting = false;
    }

    private void TryTwinCast(PlayerAbility ability, Vector3 targetPosition)
    {
        if (isBonusCasting || ability == null || !RollChance(SharedValueType.TwinCastChance))
        {
            return;
        }

        // The target is chosen now, but the cast happens 0.1 s later in TwinCastRoutine.
        StartCoroutine(TwinCastRoutine(ability, GetTwinCastTargetPosition(ability, targetPosition)));
    }

    private IEnumerator TwinCastRoutine(PlayerAbility ability, Vector3 targetPosition)
    {
        yield return twinCastDelay;

        // Skips the repeat if the session ended during the delay.
        if (!isSessionActive)
        {
            yield break;
        }

        isBonusCasting = true;
        UseAbility(ability, targetPosition);
        isBonusCasting = false;
    }

    private static Vector3 GetTwinCastTargetPosition(PlayerAbility ability, Vector3 fallbackPosition)
    {
        if (ability.type == PlayerAbilityType.WarHorn)
        {
            return fallbackPosition;
        }

        var randomEnemy = Radar.GetRandomEnemy();
        return randomEnemy != null ? randomEnemy.transform.position : fallbackPosition;
    }

    private void TryResetCooldown(PlayerAbilityType type)
    {
        if (!RollChance(SharedValueType.CooldownResetChance))
        {
            return;
        }

        // Example: cooldown 5, cast at t = 10, so the last use becomes 10 − 5 + 0.15 = 5.15, the
        // remaining time reads 0.15 and the recorded duration is 0.15. A cooldown below 0.15 keeps
        // its full length.
        var cooldown = type.GetCooldown();
        var remainingCooldown = Mathf.Min(CooldownResetRemainingSeconds, cooldown);
        lastUseTimes[type] = Time.time - cooldown + remainingCooldown;
        cooldownDurations[type] = remainingCooldown;
        PlayCooldownResetSFX();
    }

    private void TryAbyssalCall()
    {
        if (!SkillExtension.HasSkill(SkillType.AbyssalCall1))
        {
            return;
        }

        // The shared value is rounded to the nearest whole number, so 1.6 spawns 2 and 0.4 spawns
        // none.
        var spawnCount = Mathf.Max(0, Mathf.RoundToInt(GetSharedValue(SharedValueType.AbyssalCallCount)));
        if (spawnCount <= 0)
        {
            return;
        }

        GameEvents.GameplayEvents.SpawnEnemy?.Invoke(spawnCount);
    }

    private PlayerAbility GetRandomEchoAbility(PlayerAbilityType sourceType)
    {
        echoAbilityBuffer.Clear();
        var abilities = StateManager.PlayerAbilityData?.abilities;
        if (abilities == null)
        {
            return null;
        }

        for (var i = 0; i < abilities.Count; i++)
        {
            var ability = abilities[i];
            // Candidates are owned abilities other than the one just cast and other than None;
            // null is returned if none qualify.
            if (ability == null ||
                ability.type == PlayerAbilityType.None ||
                ability.type == sourceType ||
                !ability.type.HasAbility())
            {
                continue;
            }

            echoAbilityBuffer.Add(ability);
        }

        if (echoAbilityBuffer.Count == 0)
        {
            return null;
        }

        return echoAbilityBuffer[Random.Range(0, echoAbilityBuffer.Count)];
    }

    private Vector3 GetEchoTargetPosition(PlayerAbility ability, Vector3 fallbackPosition)
    {
        if (ability == null || ability.type == PlayerAbilityType.WarHorn)
        {
            return fallbackPosition;
        }

        var randomEnemy = Radar.GetRandomEnemy();
        return randomEnemy != null ? randomEnemy.transform.position : fallbackPosition;
    }

    /// <summary>
    /// Returns the value of the first entry with a matching type, or 0 when the data or the entry
    /// is missing.
    /// </summary>
    private static float GetSharedValue(SharedValueType type)
    {
        var values = StateManager.PlayerData?.SharedValues;
        if (values == null)
        {
            return 0f;
        }

        for (var i = 0; i < values.Count; i++)
        {
            var value = values[i];
            if (value != null && value.type == type)
            {
                return value.value;
            }
        }

        return 0f;
    }

    private static bool RollChance(SharedValueType type)
    {
        var chance = GetSharedValue(type);
        // The chance is a percentage clamped to 0–100. Example: 25 passes when the roll in the
        // 0–100 range falls below 25. Zero or a negative chance never passes.
        return chance > 0f && Random.Range(0f, 100f) < Mathf.Clamp(chance, 0f, 100f);
    }

    private void PlayCooldownResetSFX()
    {
        // Nothing plays without an assigned clip.
        if (cooldownResetSFX.clip == null)
        {
            return;
        }

        AudioManager.Play(
            cooldownResetSFX.clip,
            AudioType.Gameplay,
            cooldownResetSFX.volume,
            false,
            RandomPitch.Low,
            cooldownResetSFX.priority,
            false);
    }

    private bool UseAbility(PlayerAbility ability, Vector3 targetPosition)
    {
        // Stats are resolved once, and their radius goes to every event that takes one. The method
        // returns false, so no cooldown starts, when the target is off the gameplay tiles, when
        // FallenSwords finds no living enemy in range, or when no listener is subscribed.
        var stats = PlayerAbilityStatResolver.Resolve(ability);

        switch (ability.type)
        {
            case PlayerAbilityType.Lightning:
                if (!IsOnGameplayTile(targetPosition))
                {
                    return false;
                }

                // A null delegate means nothing would handle the cast, so it is refused with a
                // warning.
                if (GameEvents.CombatEvents.LightningAttackRequested == null)
                {
                    Debug.LogWarning($"{nameof(PlayerAbilityManager)} could not cast {ability.type} because no {nameof(LightningManager)} is listening.");
                    return false;
                }

                GameEvents.CombatEvents.LightningAttackRequested(targetPosition);
                return true;
            case PlayerAbilityType.FallenSwords:
                if (!HasTargetsInRange(targetPosition, stats.Radius))
                {
                    return false;
                }

                if (GameEvents.CombatEvents.FallenSwordsAttackAtPositionRequested == null)
                {
                    Debug.LogWarning($"{nameof(PlayerAbilityManager)} could not cast {ability.type} because no {nameof(FallenSwordsManager)} is listening.");
                    return false;
                }

                GameEvents.CombatEvents.FallenSwordsAttackAtPositionRequested(targetPosition, stats.Radius);
                return true;
            case PlayerAbilityType.ArrowRain:
                if (!IsOnGameplayTile(targetPosition))
                {
                    return false;
                }

                if (GameEvents.CombatEvents.ArrowRainAttackRequested == null)
                {
                    Debug.LogWarning($"{nameof(PlayerAbilityManager)} could not cast {ability.type} because no arrow rain manager is listening.");
                    return false;
                }

                GameEvents.CombatEvents.ArrowRainAttackRequested(targetPosition, stats.Radius);
                return true;
            case PlayerAbilityType.Tornado:
                if (!IsOnGameplayTile(targetPosition))
                {
                    return false;
                }

                if (GameEvents.CombatEvents.TornadoAttackRequested == null)
                {
                    Debug.LogWarning($"{nameof(PlayerAbilityManager)} could not cast {ability.type} because no tornado manager is listening.");
                    return false;
                }

                GameEvents.CombatEvents.TornadoAttackRequested(targetPosition, stats.Radius);
                return true;
            case PlayerAbilityType.Meteor:
                if (!IsOnGameplayTile(targetPosition))
                {
                    return false;
                }

                if (GameEvents.CombatEvents.MeteorAttackRequested == null)
                {
                    Debug.LogWarning($"{nameof(PlayerAbilityManager)} could not cast {ability.type} because no meteor manager is listening.");
                    return false;
                }

                GameEvents.CombatEvents.MeteorAttackRequested(targetPosition, stats.Radius);
                return true;
            // WarHorn ignores the target position and only needs a listener.
            case PlayerAbilityType.WarHorn:
                if (GameEvents.CombatEvents.WarHornRequested == null)
                {
                    Debug.LogWarning($"{nameof(PlayerAbilityManager)} could not cast {ability.type} because no war horn manager is listening.");
                    return false;
                }

                GameEvents.CombatEvents.WarHornRequested();
                return true;
            case PlayerAbilityType.Necromancy:
                if (!IsOnGameplayTile(targetPosition))
                {
                    return false;
                }

                if (GameEvents.CombatEvents.NecromancyRequested == null)
                {
                    Debug.LogWarning($"{nameof(PlayerAbilityManager)} could not cast {ability.type} because no necromancy manager is listening.");
                    return false;
                }

                GameEvents.CombatEvents.NecromancyRequested(targetPosition, stats.Radius);
                return true;
            // Any other type, None included, is refused.
            default:
                Debug.LogWarning($"{nameof(PlayerAbilityManager)} has no cast handler for {ability.type}.");
                return false;
        }
    }

    private bool TryGetCursorWorldPosition(out Vector3 targetPosition)
    {
        return TryGetCursorWorldPosition(out targetPosition, true);
    }

    private bool TryGetCursorWorldPosition(out Vector3 targetPosition, bool logWarning)
    {
        // Repeats the Awake camera lookup when no camera is cached.
        if (cachedCamera == null)
        {
            cachedCamera = StateManager.cameraController != null ? StateManager.cameraController.cam : Camera.main;
        }

        if (cachedCamera == null)
        {
            if (logWarning)
            {
            Debug.LogWarning($"{nameof(PlayerAbilityManager)} could not cast because no gameplay camera was found.");
            }

            targetPosition = default;
            return false;
        }

        targetPosition = cachedCamera.ScreenToWorldPoint(Input.mousePosition);
        // ScreenToWorldPoint keeps the camera's z, so z is zeroed to match the z = 0 used for
        // enemy targets.
        targetPosition.z = 0f;
        return true;
    }

    private static bool IsOnGameplayTile(Vector3 targetPosition)
    {
        // During the ending finale every position counts as valid.
        if (EndingFinaleRuntime.IsActive)
        {
            return true;
        }

        return GridManager.Instance != null && GridManager.Instance.HasGameplayTile(targetPosition);
    }

    private bool HasTargetsInRange(Vector3 targetPosition, float radius)
    {
        // The radius is floored at 0.01 before the query, and the shared buffer is cleared
        // afterwards so it keeps no mob references.
        Radar.GetEnemiesInRangeIsometric(targetPosition, Mathf.Max(0.01f, radius), targetBuffer);
        var foundTarget = false;

        for (var i = 0; i < targetBuffer.Count; i++)
        {
            var mob = targetBuffer[i];
            if (mob == null || mob.currentState == UnitState.Die)
            {
                continue;
            }

            foundTarget = true;
            break;
        }

        targetBuffer.Clear();
        return foundTarget;
    }
}
