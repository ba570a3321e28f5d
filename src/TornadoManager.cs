/*
 * Runs the tornado player ability: each attack pulls nearby mobs toward a point and damages them
 * at a fixed interval for the ability's duration, with a pooled visual effect and a looping sound.
 * Attacks come from a combat event or from an auto-spawn coroutine. While a session is active,
 * that coroutine rolls the shared tornado chance every three seconds and picks a spawn point in
 * the current tile. Weapon data is taken from the skill weapons in StateManager, loaded at start,
 * when play begins, or lazily before an attack. Session end or a mob clear stops every coroutine,
 * sound and effect.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using Utils.PlayerAbilities;
using Utils.Skills;

public class TornadoManager : Attacker
{
    private const float PullSpeed = 1f;
    private const float LoopSFXStopTime = 0.5f;
    public const float AutoSpawnIntervalSeconds = 3f;

    [Header("Visual")]
    [SerializeField] private GameObject effectPrefab;
    [SerializeField, Min(1)] private int poolSize = 2;

    [Header("Tornado")]
    [SerializeField, Min(0f)] private float pullDelay = 0.25f;
    [SerializeField, Min(0.01f)] private float damageInterval = 0.5f;
    [SerializeField, Min(0f)] private float centerStopRadius = 0.35f;

    /// <summary>
    /// Pooled effects parented to this object; inactive ones are reused.
    /// </summary>
    private readonly List<TornadoEffect> effects = new();
    /// <summary>
    /// Scratch list shared by every running tornado. Each routine fills, uses and clears it within
    /// one frame before yielding, so overlapping tornadoes never see each other's targets.
    /// </summary>
    private readonly List<Mob> targets = new();
    private readonly List<Mob> damagedThisTick = new();
    /// <summary>
    /// Loop sources still playing, kept so Cleanup and OnDestroy can stop sources whose routines
    /// ended early.
    /// </summary>
    private readonly List<AudioSource> loopAudioSources = new();
    private TileData activeTileData;
    private Coroutine autoSpawnCoroutine;
    private bool isSpawnable;
    private bool isPoolCreated;

    private void Start()
    {
        GameEvents.GameStateChanged += Init;
        GameEvents.CombatEvents.TornadoAttackRequested += TornadoAttack;
        GameEvents.GameplayEvents.InitialSpawn += SetActiveTileData;
        GameEvents.GameplayEvents.SessionStarted += Spawnable;
        GameEvents.GameplayEvents.SessionEnded += NotSpawnable;
        GameEvents.GameplayEvents.SessionEnded += Cleanup;
        GameEvents.GameplayEvents.ClearMobs += Cleanup;
        // Also loads weapon data immediately; Init reloads it each time the game enters Play.
        TrySetWeapon();
    }

    private void OnDestroy()
    {
        GameEvents.GameStateChanged -= Init;
        GameEvents.CombatEvents.TornadoAttackRequested -= TornadoAttack;
        GameEvents.GameplayEvents.InitialSpawn -= SetActiveTileData;
        GameEvents.GameplayEvents.SessionStarted -= Spawnable;
        GameEvents.GameplayEvents.SessionEnded -= NotSpawnable;
        GameEvents.GameplayEvents.SessionEnded -= Cleanup;
        GameEvents.GameplayEvents.ClearMobs -= Cleanup;
        StopAutoSpawnCoroutine();
        StopAllLoopSFX();
    }

    private void Init(GameState state)
    {
        if (state != GameState.Play) return;

        TrySetWeapon();
    }

    public void TornadoAttack(Vector3 worldPos, float radius)
    {
        if (!EnsureWeapon()) return;

        // Damage is refreshed from the ability on every attack, so ability changes apply to the
        // next tornado.
        weapon.damage = PlayerAbilityExtension.GetDamage(PlayerAbilityType.Tornado);
        // Radius is floored at 0.01 and duration at 0.1 seconds.
        float safeRadius = Mathf.Max(0.01f, radius);
        float duration = GetDuration();
        AudioSource loopAudioSource = PlayLoopSFX();
        PlayEffect(worldPos, duration);
        // Each attack runs its own routine, so several tornadoes can overlap.
        StartCoroutine(TornadoRoutine(worldPos, safeRadius, duration, loopAudioSource));
    }

    private IEnumerator AutoSpawnRoutine()
    {
        WaitForSeconds wait = new(AutoSpawnIntervalSeconds);

        // The flag is checked only after each wait; NotSpawnable also stops this coroutine
        // directly.
        while (isSpawnable)
        {
            yield return wait;

            // Chance is a percentage: a missing shared value counts as 0, and RollChance clamps it
            // to 0–100. Example: 25 passes on about one tick in four.
            float chance = SkillExtension.GetSharedValue(SharedValueType.TornadoChance)?.value ?? 0f;
            if (chance <= 0f) continue;
            if (!SkillExtension.HasSkill(SkillType.Tornado_Spawn)) continue;

            if (!PlayerAbilityExtension.HasAbility(PlayerAbilityType.Tornado)) continue;
            if (!RollChance(chance)) continue;

            PlayerAbility ability = PlayerAbilityExtension.GetAbility(PlayerAbilityType.Tornado);
            if (ability == null) continue;
            // Needs tile data from InitialSpawn; without it, no tornado spawns.
            if (!TryGetRandomRoomPosition(out Vector3 spawnPosition)) continue;

            PlayerAbilityStats stats = PlayerAbilityStatResolver.Resolve(ability);
            TornadoAttack(spawnPosition, stats.Radius);
        }
    }

    private IEnumerator TornadoRoutine(Vector3 center, float radius, float duration, AudioSource loopAudioSource)
    {
        // Mobs are neither pulled nor damaged until pullDelay has passed.
        if (pullDelay > 0f)
        {
            yield return new WaitForSeconds(pullDelay);
        }

        float elapsed = 0f;
        // Starting at 0 makes the first damage land on the first frame. Adding damageInterval to
        // the schedule rather than to elapsed keeps the ticks on a fixed grid. Example: interval
        // 0.5 and duration 2 give ticks at about 0, 0.5, 1.0 and 1.5 seconds, at most one per
        // frame.
        float nextDamageTime = 0f;

        while (elapsed < duration)
        {
            CollectTargets(center, radius);
            PullTargets(center);

            if (elapsed >= nextDamageTime)
            {
                DamageTargets();
                nextDamageTime += damageInterval;
            }

            targets.Clear();

            // elapsed counts from the end of the pull delay, so a tornado lives for pullDelay plus
            // duration.
            elapsed += Time.deltaTime;
            yield return null;
        }

        targets.Clear();
        damagedThisTick.Clear();

        StopLoopSFX(loopAudioSource);
    }

    private void Cleanup()
    {
        NotSpawnable();
        activeTileData = null;
        // This also stops running tornado routines, so their own StopLoopSFX calls never run;
        // StopAllLoopSFX covers those sounds.
        StopAllCoroutines();
        StopAllLoopSFX();
        targets.Clear();
        damagedThisTick.Clear();

        for (int i = 0; i < effects.Count; i++)
        {
            if (effects[i] == null) continue;
            effects[i].Stop();
        }
    }

    private void SetActiveTileData(TileData tileData)
    {
        activeTileData = tileData;
    }

    private void Spawnable()
    {
        isSpawnable = true;
        StartAutoSpawnCoroutine();
    }

    private void NotSpawnable()
    {
        isSpawnable = false;
        StopAutoSpawnCoroutine();
    }

    private void StartAutoSpawnCoroutine()
    {
        StopAutoSpawnCoroutine();
        autoSpawnCoroutine = StartCoroutine(AutoSpawnRoutine());
    }

    private void StopAutoSpawnCoroutine()
    {
        if (autoSpawnCoroutine == null) return;

        StopCoroutine(autoSpawnCoroutine);
        autoSpawnCoroutine = null;
    }

    private void PullTargets(Vector3 center)
    {
        for (int i = 0; i < targets.Count; i++)
        {
            Mob mob = targets[i];
            if (!IsValidTarget(mob)) continue;
            // Bosses are never pulled unless they are BossMob.
            if (mob is BossBase && mob is not BossMob) continue;

            Vector3 current = mob.transform.position;
            Vector3 toCenter = center - current;
            float currentDistance = toCenter.magnitude;

            // Mobs inside centerStopRadius stay where they are.
            if (currentDistance <= centerStopRadius) continue;

            // Speed ramps from 0 at the stop radius up to full PullSpeed one stop radius further
            // out. Example: with stop 0.35, a mob at 0.5 gives 0.15 / 0.35 ≈ 0.43, so it moves
            // about 0.43 units per second; from 0.7 outward it moves 1 unit per second.
            float pullRatio = Mathf.Clamp01((currentDistance - centerStopRadius) / Mathf.Max(0.01f, centerStopRadius));
            mob.transform.position = current + toCenter.normalized * (PullSpeed * pullRatio * Time.deltaTime);
        }
    }

    private void DamageTargets()
    {
        damagedThisTick.Clear();

        for (int i = 0; i < targets.Count; i++)
        {
            Mob mob = targets[i];
            if (!IsValidTarget(mob)) continue;
            // Keeps a mob that appears more than once in the collected list from being hit twice
            // in one tick.
            if (damagedThisTick.Contains(mob)) continue;

            GiveDamage(this, mob);
            damagedThisTick.Add(mob);
        }
    }

    private void CollectTargets(Vector3 worldPos, float radius)
    {
        Radar.GetEnemiesInRangeIsometric(worldPos, radius, targets);
    }

    private void PlayEffect(Vector3 worldPos, float duration)
    {
        if (effectPrefab == null) return;

        TornadoEffect effect = GetEffect();
        effect.Play(worldPos, duration);
    }

    private static float GetDuration()
    {
        return Mathf.Max(0.1f, PlayerAbilityExtension.GetAbilityValue(PlayerAbilityType.Tornado, PlayerAbilityValueType.Duration));
    }

    /// <summary>
    /// Builds the pool on first use, returns the first inactive effect, and grows the pool when all
    /// effects are active.
    /// </summary>
    private TornadoEffect GetEffect()
    {
        CreatePool();

        for (int i = 0; i < effects.Count; i++)
        {
            TornadoEffect effect = effects[i];
            if (effect == null) continue;
            if (effect.gameObject.activeInHierarchy) continue;

            return effect;
        }

        TornadoEffect created = CreateEffect();
        effects.Add(created);
        return created;
    }

    private void CreatePool()
    {
        if (isPoolCreated) return;

        for (int i = 0; i < poolSize; i++)
        {
            effects.Add(CreateEffect());
        }

        isPoolCreated = true;
    }

    private TornadoEffect CreateEffect()
    {
        GameObject instance = Instantiate(effectPrefab, transform);
        TornadoEffect effect = instance.GetComponent<TornadoEffect>();
        // A prefab without a TornadoEffect component gets one added.
        if (effect == null) effect = instance.AddComponent<TornadoEffect>();

        effect.transform.localPosition = Vector3.zero;
        effect.transform.localRotation = Quaternion.identity;
        // Created inactive, so GetEffect treats it as free.
        effect.gameObject.SetActive(false);
        return effect;
    }

    /// <summary>
    /// Retries loading weapon data once, and logs a warning if the skill weapons still have no
    /// tornado entry.
    /// </summary>
    private bool EnsureWeapon()
    {
        if (weapon != null) return true;

        TrySetWeapon();
        if (weapon != null) return true;

        Debug.LogWarning($"{nameof(TornadoManager)} cannot attack because its weapon data is missing.");
        return false;
    }

    private void TrySetWeapon()
    {
        WeaponData source = GetSkillWeapon(WeaponType.TornadoSkill);
        if (source == null) return;

        // Stores the Clone result of the first matching skill entry rather than the entry itself.
        SetWeapon(source.Clone());
    }

    public override void SetWeapon(WeaponData weaponData)
    {
        base.SetWeapon(weaponData);

        // Reapplies the sounds from the stored skill entry matching the weapon's type, and sets
        // damage from the ability.
        WeaponData source = GetSkillWeapon(weapon.weaponType);
        if (source == null) return;

        weapon.attackSFX = source.attackSFX;
        weapon.hitSFX = source.hitSFX;
        weapon.damage = PlayerAbilityExtension.GetDamage(PlayerAbilityType.Tornado);
    }

    private AudioSource PlayLoopSFX()
    {
        // With no clip, nothing is tracked and the routine later receives null.
        if (weapon.attackSFX.clip == null) return null;

        AudioSource audioSource = AudioManager.Play(
            weapon.attackSFX.clip,
            AudioType.Gameplay,
            weapon.attackSFX.volume,
            true,
            RandomPitch.None,
            weapon.attackSFX.priority
        );

        if (audioSource != null)
            loopAudioSources.Add(audioSource);

        return audioSource;
    }

    private void StopLoopSFX(AudioSource loopAudioSource)
    {
        if (loopAudioSource == null) return;
        // Remove fails when StopAllLoopSFX has already stopped and dropped this source, which
        // prevents a second stop.
        if (!loopAudioSources.Remove(loopAudioSource)) return;

        AudioManager.Instance.StopLoopSRC(loopAudioSource, LoopSFXStopTime);
    }

    private void StopAllLoopSFX()
    {
        // Destroyed sources are skipped here but still dropped by the Clear below.
        for (int i = loopAudioSources.Count - 1; i >= 0; i--)
        {
            AudioSource audioSource = loopAudioSources[i];
            if (audioSource == null) continue;

            AudioManager.Instance.StopLoopSRC(audioSource, LoopSFXStopTime);
        }

        loopAudioSources.Clear();
    }

    private static bool IsValidTarget(Mob mob)
    {
        return mob != null &&
               mob.gameObject.activeInHierarchy &&
               mob.currentState != UnitState.Die;
    }

    private bool TryGetRandomRoomPosition(out Vector3 position)
    {
        if (activeTileData == null)
        {
            position = default;
            return false;
        }

        // The tile's spawn point is in the tile's local space; it is converted to world space and
        // flattened to z 0.
        position = activeTileData.transform.TransformPoint(activeTileData.GetRandomSpawnPoint());
        position.z = 0f;
        return true;
    }

    private static bool RollChance(float chance)
    {
        return Random.Range(0f, 100f) < Mathf.Clamp(chance, 0f, 100f);
    }

    private static WeaponData GetSkillWeapon(WeaponType weaponType)
    {
        // Returns the first entry with the requested type, or null when the data, the list or a
        // matching entry is missing.
        if (StateManager.WeaponsData?.skills == null) return null;

        for (int i = 0; i < StateManager.WeaponsData.skills.Count; i++)
        {
            WeaponData skill = StateManager.WeaponsData.skills[i];
            if (skill == null) continue;
            if (skill.weaponType != weaponType) continue;

            return skill;
        }

        return null;
    }
}
