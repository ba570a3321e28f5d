using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using Utils.PlayerAbilities;

/// <summary>
/// Owns every Necromancy cast and its lifecycle.
/// </summary>
public class NecromancyManager : Attacker
{
    private const float LoopSFXStopTime = 0.5f;

    [Header("Visual")]
    [SerializeField]
    private GameObject effectPrefab;

    [SerializeField]
    [Min(1)]
    private int poolSize = 2;

    private readonly List<NecromancyEffect> effects = new List<NecromancyEffect>();
    private readonly List<AudioSource> loopAudioSources = new List<AudioSource>();
    private bool isPoolCreated;

    /// <summary>
    /// Subscribes global gameplay notifications and prepares the effect pool and weapon data.
    /// </summary>
    private void Start()
    {
        GameEvents.GameStateChanged += Init;
        GameEvents.CombatEvents.NecromancyRequested += NecromancyAttack;
        GameEvents.GameplayEvents.SessionEnded += Cleanup;
        GameEvents.GameplayEvents.ClearMobs += Cleanup;
        CreatePool();
        TrySetWeapon();
    }

    /// <summary>
    /// Removes global subscriptions and stops looping audio owned by this manager.
    /// </summary>
    private void OnDestroy()
    {
        GameEvents.GameStateChanged -= Init;
        GameEvents.CombatEvents.NecromancyRequested -= NecromancyAttack;
        GameEvents.GameplayEvents.SessionEnded -= Cleanup;
        GameEvents.GameplayEvents.ClearMobs -= Cleanup;
        StopAllLoopSFX();
    }

    /// <summary>
    /// Refreshes loaded necromancy data after the gameplay scene becomes active.
    /// </summary>
    /// <param name="state">Latest application state.</param>
    private void Init(GameState state)
    {
        if (state != GameState.Play)
            return;

        CreatePool();
        TrySetWeapon();
    }

    /// <summary>
    /// Starts one cast with its effect, loop sound and summon wave.
    /// </summary>
    /// <param name="worldPos">Center of the summon wave.</param>
    /// <param name="radius">Maximum distance from the center to a summoned Skeleton.</param>
    public void NecromancyAttack(Vector3 worldPos, float radius)
    {
        if (!EnsureWeapon())
            return;

        float safeRadius = Mathf.Max(0.01f, radius);
        int summonCount = GetSummonCount();
        float duration = GetDuration();
        AudioSource loopAudioSource = PlayLoopSFX();

        PlayEffect(worldPos, duration);
        StartCoroutine(SummonRoutine(worldPos, safeRadius, summonCount, duration, loopAudioSource));
    }

    /// <summary>
    /// Reads the current integer Skeleton count, which is always at least one.
    /// </summary>
    private int GetSummonCount()
    {
        return Mathf.Max(1, PlayerAbilityExtension.GetAbilityValueInt(PlayerAbilityType.Necromancy,
            PlayerAbilityValueType.SkeletonCount));
    }

    /// <summary>
    /// Reads the full wave duration in seconds for aligned effect and audio handling.
    /// </summary>
    private float GetDuration()
    {
        return Mathf.Max(0.01f, PlayerAbilityExtension.GetAbilityValue(PlayerAbilityType.Necromancy,
            PlayerAbilityValueType.Duration));
    }

    /// <summary>
    /// Spreads Skeleton spawns over one full wave, including the first immediate spawn.
    /// </summary>
    /// <param name="worldPos">Center of the summon wave.</param>
    /// <param name="radius">Maximum distance from the center to a summoned Skeleton.</param>
    /// <param name="summonCount">Total number of Skeletons in the wave.</param>
    /// <param name="duration">Full wave duration in seconds.</param>
    /// <param name="loopAudioSource">Loop that stops one delay after the last spawn.</param>
    private IEnumerator SummonRoutine(Vector3 worldPos, float radius, int summonCount, float duration,
        AudioSource loopAudioSource)
    {
        // The spawns are spread so the last one fires at duration minus delay. The loop then stops
        // one delay later, at the full duration. For example, 3 Skeletons over 6 s spawn at 0, 2
        // and 4, and the loop stops at 6.
        float delay = duration / summonCount;
        WaitForSeconds summonDelay = new WaitForSeconds(delay);
        for (int i = 0; i < summonCount; i++)
        {
            GameEvents.GameplayEvents.SpawnEnemyAt?.Invoke(worldPos, 1, radius, true);
            yield return summonDelay;
        }

        StopLoopSFX(loopAudioSource);
    }

    /// <summary>
    /// Retrieves an inactive pooled effect and plays it for the complete cast duration.
    /// </summary>
    /// <param name="worldPos">Center of the summon wave.</param>
    /// <param name="duration">Full wave duration in seconds.</param>
    private void PlayEffect(Vector3 worldPos, float duration)
    {
        NecromancyEffect effect = GetEffect();
        if (effect == null)
            return;

        effect.Play(worldPos, duration);
    }

    /// <summary>
    /// Returns an inactive pooled or newly created effect instance.
    /// </summary>
    private NecromancyEffect GetEffect()
    {
        CreatePool();
        for (int i = 0; i < effects.Count; i++)
        {
            NecromancyEffect effect = effects[i];
            // An effect counts as free only when it is inactive. Effects that are still playing
            // are skipped, and the pool grows beyond poolSize when every instance is busy.
            if (effect != null && !effect.gameObject.activeInHierarchy)
                return effect;
        }

        NecromancyEffect extraEffect = CreateEffect();
        if (extraEffect != null)
            effects.Add(extraEffect);
        return extraEffect;
    }

    /// <summary>
    /// Allocates the configured number of effect instances once.
    /// </summary>
    private void CreatePool()
    {
        // Start and every switch into Play both call this. The flag keeps the pool from being
        // instantiated more than once.
        if (isPoolCreated)
            return;

        for (int i = 0; i < poolSize; i++)
        {
            NecromancyEffect effect = CreateEffect();
            if (effect != null)
                effects.Add(effect);
        }

        isPoolCreated = true;
    }

    /// <summary>
    /// Instantiates and inactivates one pooled effect below this manager.
    /// </summary>
    private NecromancyEffect CreateEffect()
    {
        if (effectPrefab == null)
            return null;

        GameObject instance = Instantiate(effectPrefab, transform);
        NecromancyEffect effect = instance.GetComponent<NecromancyEffect>();
        if (effect == null)
        {
            Debug.LogWarning("NecromancyManager prefab " + effectPrefab.name + " is missing NecromancyEffect.");
            return null;
        }

        effect.transform.SetParent(transform);
        effect.transform.localPosition = Vector3.zero;
        effect.transform.localRotation = Quaternion.identity;
        effect.gameObject.SetActive(false);
        return effect;
    }

    /// <summary>
    /// Cancels all active casts and fully returns every effect and timed loop sound.
    /// </summary>
    private void Cleanup()
    {
        // The coroutines are stopped first. Otherwise a running SummonRoutine could spawn again,
        // or stop a source after the list is cleared.
        StopAllCoroutines();
        StopAllLoopSFX();
        for (int i = 0; i < effects.Count; i++)
        {
            if (effects[i] == null)
                continue;

            effects[i].Stop();
        }
    }

    /// <summary>
    /// Ensures weapon data is available before starting a new cast.
    /// </summary>
    private bool EnsureWeapon()
    {
        if (weapon != null)
            return true;

        TrySetWeapon();
        if (weapon != null)
            return true;

        Debug.LogWarning("NecromancyManager cannot cast because its weapon data is missing.");
        return false;
    }

    /// <summary>
    /// Clones and configures this manager's matching skill weapon data.
    /// </summary>
    private void TrySetWeapon()
    {
        WeaponData skillWeapon = GetSkillWeapon(WeaponType.NecromancySkill);
        if (skillWeapon == null)
            return;

        SetWeapon(skillWeapon.Clone());
    }

    /// <summary>
    /// Assigns weapon data and copies the audio clips from the matching skill data.
    /// </summary>
    /// <param name="weaponData">Shared weapon data to assign.</param>
    public override void SetWeapon(WeaponData weaponData)
    {
        base.SetWeapon(weaponData);

        // The weapon from base.SetWeapon is looked up again because callers may pass in data that
        // lacks the skill's sound clips.
        WeaponData skillWeapon = GetSkillWeapon(weapon.weaponType);
        if (skillWeapon == null)
            return;

        weapon.attackSFX = skillWeapon.attackSFX;
        weapon.hitSFX = skillWeapon.hitSFX;
    }

    /// <summary>
    /// Plays and tracks this manager's configured necromancy loop sound.
    /// </summary>
    private AudioSource PlayLoopSFX()
    {
        // Returns null when there is no clip. SummonRoutine's StopLoopSFX ignores a null source.
        if (weapon.attackSFX.clip == null)
            return null;

        AudioSource audioSource = AudioManager.Play(
            weapon.attackSFX.clip,
            AudioType.Gameplay,
            weapon.attackSFX.volume,
            true,
            RandomPitch.None,
            weapon.attackSFX.priority);
        if (audioSource != null)
            loopAudioSources.Add(audioSource);

        return audioSource;
    }

    /// <summary>
    /// Stops one cast loop exactly once after its full wave completes.
    /// </summary>
    /// <param name="loopAudioSource">The cast's loop source.</param>
    private void StopLoopSFX(AudioSource loopAudioSource)
    {
        // Remove returning false means Cleanup has already stopped this source. This keeps a loop
        // from being stopped twice.
        if (loopAudioSource == null || !loopAudioSources.Remove(loopAudioSource))
            return;

        AudioManager.Instance.StopLoopSRC(loopAudioSource, LoopSFXStopTime);
    }

    /// <summary>
    /// Stops every cast loop owned by this manager with the required fade-out.
    /// </summary>
    private void StopAllLoopSFX()
    {
        // Runs in reverse and clears at the end. Destroyed sources, which compare as null in
        // Unity, are skipped without being stopped.
        for (int i = loopAudioSources.Count - 1; i >= 0; i--)
        {
            AudioSource audioSource = loopAudioSources[i];
            if (audioSource == null)
                continue;

            AudioManager.Instance.StopLoopSRC(audioSource, LoopSFXStopTime);
        }

        loopAudioSources.Clear();
    }

    /// <summary>
    /// Finds configured skill data for the given weapon type.
    /// </summary>
    private static WeaponData GetSkillWeapon(WeaponType weaponType)
    {
        if (StateManager.WeaponsData?.skills == null)
            return null;

        for (int i = 0; i < StateManager.WeaponsData.skills.Count; i++)
        {
            WeaponData skillWeapon = StateManager.WeaponsData.skills[i];
            if (skillWeapon == null || skillWeapon.weaponType != weaponType)
                continue;

            return skillWeapon;
        }

        return null;
    }
}
