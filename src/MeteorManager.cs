/*
 * Drives meteor strikes, either on request through an event or by chance once per second during a
 * session when the meteor skill and ability are owned. Each strike takes an idle effect from a
 * pool and starts a looping sound. The effect's callback then stops that sound and damages every
 * valid mob within an isometric radius. Weapon data comes from the skill weapon list, and its
 * damage is refreshed from the meteor ability.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using Utils.PlayerAbilities;
using Utils.Skills;

public class MeteorManager : Attacker
{
    /// <summary>
    /// Used both as the loop-sound fade time and as the tile-shake duration.
    /// </summary>
    private const float LoopSFXStopTime = 0.25f;

    [Header("Visual")]
    [SerializeField]
    private GameObject effectPrefab;

    [SerializeField]
    [Min(1)]
    private int poolSize = 3;

    [SerializeField]
    [Min(0f)]
    private float impactDelay = 0.5f;

    /// <summary>
    /// Pooled effects; an inactive one is free for reuse.
    /// </summary>
    private readonly List<MeteorEffect> effects = new List<MeteorEffect>();
    /// <summary>
    /// Reused buffer that Radar fills at impact; it is cleared after each strike.
    /// </summary>
    private readonly List<Mob> targets = new List<Mob>();
    /// <summary>
    /// Loop sounds still playing, so that session end or destroy can stop them all.
    /// </summary>
    private readonly List<AudioSource> loopAudioSources = new List<AudioSource>();
    private float meteorChanceEverySecond;
    private Coroutine autoSpawnCoroutine;
    private bool isSpawnable;
    private bool isPoolCreated;

    private void Start()
    {
        // Also called when the state becomes Play; isPoolCreated limits creation to once.
        CreatePool();

        GameEvents.GameStateChanged += Init;
        GameEvents.CombatEvents.MeteorAttackRequested += MeteorAttack;
        GameEvents.GameplayEvents.SessionStarted += Spawnable;
        GameEvents.GameplayEvents.SessionEnded += NotSpawnable;
        GameEvents.GameplayEvents.SessionEnded += Cleanup;
        UpdateSkillValues();
        TrySetWeapon();
    }

    private void OnDestroy()
    {
        GameEvents.GameStateChanged -= Init;
        GameEvents.CombatEvents.MeteorAttackRequested -= MeteorAttack;
        GameEvents.GameplayEvents.SessionStarted -= Spawnable;
        GameEvents.GameplayEvents.SessionEnded -= NotSpawnable;
        GameEvents.GameplayEvents.SessionEnded -= Cleanup;
        StopAutoSpawnCoroutine();
        StopAllLoopSFX();
    }

    private void Init(GameState state)
    {
        if (state != GameState.Play)
            return;

        CreatePool();
        UpdateSkillValues();
        TrySetWeapon();
    }

    private void UpdateSkillValues()
    {
        // A missing shared value gives 0, which disables random spawning.
        meteorChanceEverySecond = SharedValueType.MeteorChanceEverySecond.GetSharedValue()?.value ?? 0f;
    }

    public void MeteorAttack(Vector3 worldPos, float radius)
    {
        if (!EnsureWeapon())
            return;

        // Damage is refreshed on every strike so it follows the current ability damage.
        weapon.damage = PlayerAbilityType.Meteor.GetDamage();
        PlayEffect(worldPos, Mathf.Max(0.01f, radius));
    }

    private void PlayEffect(Vector3 worldPos, float radius)
    {
        MeteorEffect effect = GetEffect();
        if (effect == null)
            return;

        // Captured per strike so the callback stops this strike's own loop sound.
        AudioSource loopAudioSource = PlayLoopSFX();

        effect.Play(worldPos, impactDelay, () =>
        {
            StopLoopSFX(loopAudioSource);
            DamageTargets(worldPos, radius);
        });
    }

    private void DamageTargets(Vector3 worldPos, float radius)
    {
        PlayHitSFX();
        // Targets are gathered at impact, not when the strike starts.
        CollectTargets(worldPos, radius);
        GridManager.Instance?.ShakeTiles(LoopSFXStopTime, 0.04f);

        for (int i = 0; i < targets.Count; i++)
        {
            Mob target = targets[i];

            // Each collected mob is checked again before it is damaged.
            if (IsValidTarget(target))
                GiveDamage(this, target);
        }

        targets.Clear();
    }

    private void Cleanup()
    {
        NotSpawnable();
        StopAllLoopSFX();
        targets.Clear();

        for (int i = 0; i < effects.Count; i++)
        {
            if (effects[i] == null)
                continue;

            effects[i].Stop();
        }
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

    private IEnumerator AutoSpawnRoutine()
    {
        WaitForSeconds wait = new WaitForSeconds(1f);

        // Waits first, then each check that fails skips this second: positive chance, owned skill
        // and ability, the percentage roll, an ability object and a valid random enemy.
        while (isSpawnable)
        {
            yield return wait;

            if (meteorChanceEverySecond <= 0f ||
                !SkillType.Meteor_Spawn.HasSkill() ||
                !PlayerAbilityType.Meteor.HasAbility())
                continue;

            if (!KExtensions.PercentageLuck(meteorChanceEverySecond))
                continue;

            PlayerAbility ability = PlayerAbilityType.Meteor.GetAbility();
            if (ability == null)
                continue;

            PlayerAbilityStats stats = PlayerAbilityStatResolver.Resolve(ability);
            Mob target = Radar.GetRandomEnemy();

            if (!IsValidTarget(target))
                continue;

            MeteorAttack(target.transform.position, stats.Radius);
        }
    }

    private void StartAutoSpawnCoroutine()
    {
        // Stopping first keeps more than one spawn loop from running.
        StopAutoSpawnCoroutine();
        autoSpawnCoroutine = StartCoroutine(AutoSpawnRoutine());
    }

    private void StopAutoSpawnCoroutine()
    {
        if (autoSpawnCoroutine == null)
            return;

        StopCoroutine(autoSpawnCoroutine);
        autoSpawnCoroutine = null;
    }

    private void CollectTargets(Vector3 worldPos, float radius)
    {
        Radar.GetEnemiesInRangeIsometric(worldPos, radius, targets);
    }

    private MeteorEffect GetEffect()
    {
        CreatePool();

        // Returns the first inactive effect; if none is free, the pool grows by one. Null only
        // when creation fails.
        for (int i = 0; i < effects.Count; i++)
        {
            MeteorEffect effect = effects[i];

            if (effect != null && !effect.gameObject.activeInHierarchy)
                return effect;
        }

        MeteorEffect newEffect = CreateEffect();
        if (newEffect != null)
            effects.Add(newEffect);

        return newEffect;
    }

    private void CreatePool()
    {
        if (isPoolCreated)
            return;

        for (int i = 0; i < poolSize; i++)
        {
            MeteorEffect effect = CreateEffect();
            if (effect != null)
                effects.Add(effect);
        }

        isPoolCreated = true;
    }

    private MeteorEffect CreateEffect()
    {
        // A missing prefab or missing MeteorEffect component returns null, and callers skip the
        // strike.
        if (effectPrefab == null)
        {
            Debug.LogWarning("MeteorManager has a missing meteor effect prefab.");
            return null;
        }

        GameObject instance = Instantiate(effectPrefab, transform);
        MeteorEffect effect = instance.GetComponent<MeteorEffect>();

        if (effect == null)
        {
            Debug.LogWarning("MeteorManager prefab " + effectPrefab.name +
                             " is missing MeteorEffect.");
            return null;
        }

        effect.transform.SetParent(transform);
        effect.transform.localPosition = Vector3.zero;
        effect.transform.localRotation = Quaternion.identity;
        // Inactive marks the effect as free in the pool.
        effect.gameObject.SetActive(false);

        return effect;
    }

    /// <summary>
    /// Retries the lookup if no weapon has been set yet; returns false if it is still missing.
    /// </summary>
    private bool EnsureWeapon()
    {
        if (weapon != null)
            return true;

        TrySetWeapon();

        if (weapon != null)
            return true;

        Debug.LogWarning("MeteorManager cannot attack because its weapon data is missing.");
        return false;
    }

    private void TrySetWeapon()
    {
        WeaponData skillWeapon = GetSkillWeapon(WeaponType.MeteorSkill);

        if (skillWeapon == null)
            return;

        SetWeapon(skillWeapon.Clone());
    }

    public override void SetWeapon(WeaponData weaponData)
    {
        base.SetWeapon(weaponData);

        // After the base assigns the weapon, its SFX come from the skill template of the same
        // type, and its damage from the ability.
        WeaponData template = GetSkillWeapon(weapon.weaponType);
        if (template == null)
            return;

        weapon.attackSFX = template.attackSFX;
        weapon.hitSFX = template.hitSFX;
        weapon.damage = PlayerAbilityType.Meteor.GetDamage();
    }

    private AudioSource PlayLoopSFX()
    {
        // With no clip, null is returned; StopLoopSFX ignores null.
        if (weapon.attackSFX.clip == null)
            return null;

        AudioSource source = AudioManager.Play(
            weapon.attackSFX.clip,
            AudioType.Gameplay,
            weapon.attackSFX.volume,
            true,
            RandomPitch.None,
            weapon.attackSFX.priority);

        if (source != null)
            loopAudioSources.Add(source);

        return source;
    }

    private void StopLoopSFX(AudioSource loopAudioSource)
    {
        // Remove fails when StopAllLoopSFX already stopped the sound, so it is never stopped
        // twice.
        if (loopAudioSource == null || !loopAudioSources.Remove(loopAudioSource))
            return;

        AudioManager.Instance.StopLoopSRC(loopAudioSource, LoopSFXStopTime);
    }

    private void StopAllLoopSFX()
    {
        for (int i = loopAudioSources.Count - 1; i >= 0; i--)
        {
            AudioSource source = loopAudioSources[i];

            if (source != null)
                AudioManager.Instance.StopLoopSRC(source, LoopSFXStopTime);
        }

        loopAudioSources.Clear();
    }

    private void PlayHitSFX()
    {
        if (weapon.hitSFX.clip == null)
            return;

        AudioManager.Play(
            weapon.hitSFX.clip,
            AudioType.Gameplay,
            weapon.hitSFX.volume,
            randomPitch: RandomPitch.Medium,
            priority: weapon.hitSFX.priority);
    }

    private static bool IsValidTarget(Mob mob)
    {
        // Valid means it exists, is active in the hierarchy and is not dying.
        return mob != null && mob.gameObject.activeInHierarchy && mob.currentState != UnitState.Die;
    }

    private static WeaponData GetSkillWeapon(WeaponType weaponType)
    {
        // Returns null when the weapons data or its skill list is missing; otherwise the first
        // entry with a matching type wins.
        if (StateManager.WeaponsData?.skills == null)
            return null;

        for (int i = 0; i < StateManager.WeaponsData.skills.Count; i++)
        {
            WeaponData weapon = StateManager.WeaponsData.skills[i];

            if (weapon != null && weapon.weaponType == weaponType)
                return weapon;
        }

        return null;
    }

    private void Update()
    {

    }

}
