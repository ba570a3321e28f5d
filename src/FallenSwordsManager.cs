/*
 * Drops swords from above onto enemies, either when a request event arrives or after a
 * once-per-second random roll while a session runs. Each attack refreshes the weapon's damage,
 * fills selectedTargets, plays the attack sound once and spawns one pooled sword per selected
 * entry. The four target lists are reused and cleared at the start of each selection, so a later
 * attack overwrites the earlier one's picks. Each sword hovers for a random delay, falls onto its
 * target and deals damage only if the target is still alive and active when it lands. Session end
 * and mob clearing stop the auto roll and return the swords to the pool.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using DG.Tweening;
using Utils;
using Utils.PlayerAbilities;
using Utils.Skills;
using UnityEngine;

public class FallenSwordsManager : Attacker
{
    /// <summary>
    /// Swords start this far above the target point, so each fall covers 2.5 units in
    /// TravelDuration seconds.
    /// </summary>
    private static readonly Vector3 SpawnOffset = new Vector3(0f, 2.5f, 0f);
    private const float TravelDuration = 0.2f;
    private const float MinAttackDelay = 0.05f;
    private const float MaxAttackDelay = 0.5f;
    private const float HoverMoveDistance = 0.05f;
    private const float HoverPulseScale = 1.05f;

    /// <summary>
    /// Mobs are drawn from candidateMobs without replacement; reusableTargets keeps the full valid
    /// set so the candidates can be refilled; rangeTargets receives the radar query for positional
    /// attacks.
    /// </summary>
    private readonly List<Mob> candidateMobs = new List<Mob>();
    private readonly List<Mob> selectedTargets = new List<Mob>();
    private readonly List<Mob> reusableTargets = new List<Mob>();
    private readonly List<Mob> rangeTargets = new List<Mob>();

    public PoolObject fallenSwordPool;

    float fallenSwordsChanceEverySecond;
    Coroutine autoSpawnCoroutine;
    int swordCount;
    bool isSpawnable;
    bool isPoolCreated;

    /// <summary>
    /// Skill values are read before the pool is built because the pool size depends on swordCount.
    /// </summary>
    private void Start()
    {
        UpdateSkillValues();
        CreateSwordPool();

        GameEvents.GameStateChanged += Init;
        GameEvents.CombatEvents.FallenSwordsAttackRequested += FallenSwordsAttack;
        GameEvents.CombatEvents.FallenSwordsAttackAtPositionRequested += FallenSwordsAttack;
        GameEvents.GameplayEvents.SessionStarted += Spawnable;
        GameEvents.GameplayEvents.SessionEnded += NotSpawnable;
        GameEvents.GameplayEvents.SessionEnded += Cleanup;
        GameEvents.GameplayEvents.ClearMobs += Cleanup;
        TrySetWeapon();
    }

    private void OnDestroy()
    {
        GameEvents.GameStateChanged -= Init;
        GameEvents.CombatEvents.FallenSwordsAttackRequested -= FallenSwordsAttack;
        GameEvents.CombatEvents.FallenSwordsAttackAtPositionRequested -= FallenSwordsAttack;
        GameEvents.GameplayEvents.SessionStarted -= Spawnable;
        GameEvents.GameplayEvents.SessionEnded -= NotSpawnable;
        GameEvents.GameplayEvents.SessionEnded -= Cleanup;
        GameEvents.GameplayEvents.ClearMobs -= Cleanup;
        StopAutoSpawnCoroutine();
    }

    /// <summary>
    /// Runs on every game state change but only acts on Play, where it re-reads skill values and
    /// the weapon; isPoolCreated makes sure the pool is built at most once.
    /// </summary>
    public void Init(GameState state)
    {
        if (state != GameState.Play)
            return;

        UpdateSkillValues();
        CreateSwordPool();
        TrySetWeapon();
    }

    void UpdateSkillValues()
    {
        fallenSwordsChanceEverySecond = GetSharedValue(SharedValueType.FallenSwordsChanceEverySecond);
        swordCount = GetSwordCount();
    }

    void CreateSwordPool()
    {
        if (isPoolCreated || fallenSwordPool == null)
            return;

        // Sizes the pool to hold at least one sword per target. For example, an existing count of
        // 3 with a swordCount of 5 becomes 5.
        fallenSwordPool.poolCount = Mathf.Max(1, fallenSwordPool.poolCount, swordCount);
        fallenSwordPool.CreatePool(transform);
        isPoolCreated = true;
    }

    void TrySetWeapon()
    {
        if (StateManager.WeaponsData == null || StateManager.WeaponsData.skills == null)
            return;

        WeaponData skillWeapon = GetSkillWeapon(WeaponType.FallenSwordsSkill);
        if (skillWeapon == null)
            return;

        SetWeapon(skillWeapon.Clone());
    }

    /// <summary>
    /// After the base assignment, copies the attack and hit sounds from the matching skill entry
    /// and replaces damage with the FallenSwords ability damage.
    /// </summary>
    public override void SetWeapon(WeaponData weaponData)
    {
        base.SetWeapon(weaponData);

        WeaponData skillWeapon = GetSkillWeapon(weapon.weaponType);
        if (skillWeapon != null)
        {
            weapon.attackSFX = skillWeapon.attackSFX;
            weapon.hitSFX = skillWeapon.hitSFX;
        }

        weapon.damage = PlayerAbilityExtension.GetDamage(PlayerAbilityType.FallenSwords);
    }

    private void Update()
    {
    }

    /// <summary>
    /// Each pass waits one second first. It then skips the roll when the shared chance is zero or
    /// below, or when the player lacks either the spawn skill or the ability. isSpawnable is
    /// checked only between waits.
    /// </summary>
    IEnumerator AutoSpawnRoutine()
    {
        WaitForSeconds wait = new WaitForSeconds(1f);

        while (isSpawnable)
        {
            yield return wait;

            if (fallenSwordsChanceEverySecond <= 0f || !SkillExtension.HasSkill(SkillType.FallenSwords_Spawn) ||
                !PlayerAbilityExtension.HasAbility(PlayerAbilityType.FallenSwords))
                continue;

            if (KExtensions.PercentageLuck(fallenSwordsChanceEverySecond))
                FallenSwordsAttack();
        }
    }

    public void Spawnable()
    {
        isSpawnable = true;
        StartAutoSpawnCoroutine();
    }

    public void NotSpawnable()
    {
        isSpawnable = false;
        StopAutoSpawnCoroutine();
    }

    /// <summary>
    /// Stopping first keeps repeated session starts from running two roll loops at once.
    /// </summary>
    void StartAutoSpawnCoroutine()
    {
        StopAutoSpawnCoroutine();
        autoSpawnCoroutine = StartCoroutine(AutoSpawnRoutine());
    }

    void StopAutoSpawnCoroutine()
    {
        if (autoSpawnCoroutine == null)
            return;

        StopCoroutine(autoSpawnCoroutine);
        autoSpawnCoroutine = null;
    }

    /// <summary>
    /// Also clears the target lists so no mob references outlive the session, and deactivates the
    /// pooled swords while killing their tweens.
    /// </summary>
    void Cleanup()
    {
        NotSpawnable();
        candidateMobs.Clear();
        selectedTargets.Clear();
        reusableTargets.Clear();
        rangeTargets.Clear();
        fallenSwordPool?.DeactivatePoolAndKillTweens();
    }

    public void FallenSwordsAttack()
    {
        if (!EnsureWeapon())
            return;

        // Damage is re-read on each attack so ability changes made since the weapon was set take
        // effect.
        weapon.damage = PlayerAbilityExtension.GetDamage(PlayerAbilityType.FallenSwords);
        SelectTargets();
        AttackSelectedTargets();
    }

    public void FallenSwordsAttack(Vector3 worldPos, float radius)
    {
        if (!EnsureWeapon())
            return;

        weapon.damage = PlayerAbilityExtension.GetDamage(PlayerAbilityType.FallenSwords);
        SelectTargets(worldPos, radius);
        AttackSelectedTargets();
    }

    /// <summary>
    /// A mob picked more than once appears several times in selectedTargets, and each occurrence
    /// spawns its own sword.
    /// </summary>
    void AttackSelectedTargets()
    {
        if (selectedTargets.Count == 0)
            return;

        if (weapon.attackSFX.clip != null)
        {
            AudioManager.Play(
                weapon.attackSFX.clip,
                AudioType.Gameplay,
                weapon.attackSFX.volume,
                false,
                RandomPitch.Medium,
                weapon.attackSFX.priority);
        }

        for (int i = 0; i < selectedTargets.Count; i++)
        {
            SpawnSword(selectedTargets[i]);
        }
    }

    /// <summary>
    /// Loads the weapon lazily when an attack arrives before any weapon was set. It logs a warning
    /// and refuses the attack when none is available.
    /// </summary>
    bool EnsureWeapon()
    {
        if (weapon != null)
            return true;

        TrySetWeapon();

        if (weapon != null)
            return true;

        Debug.LogWarning($"{nameof(FallenSwordsManager)} cannot attack because its weapon data is missing.");
        return false;
    }

    void SelectTargets()
    {
        candidateMobs.Clear();
        selectedTargets.Clear();
        reusableTargets.Clear();

        if (EnemyExtension.currentEnemies == null)
            return;

        for (int i = 0; i < EnemyExtension.currentEnemies.Count; i++)
        {
            Mob mob = EnemyExtension.currentEnemies[i];
            if (!IsValidTarget(mob))
                continue;

            candidateMobs.Add(mob);
            reusableTargets.Add(mob);
        }

        SelectFromCandidates();
    }

    void SelectTargets(Vector3 worldPos, float radius)
    {
        candidateMobs.Clear();
        selectedTargets.Clear();
        reusableTargets.Clear();
        rangeTargets.Clear();

        // The radius is floored at 0.01, so zero or negative values still query a tiny area.
        Radar.GetEnemiesInRangeIsometric(worldPos, Mathf.Max(0.01f, radius), rangeTargets);

        for (int i = 0; i < rangeTargets.Count; i++)
        {
            Mob mob = rangeTargets[i];
            if (!IsValidTarget(mob))
                continue;

            candidateMobs.Add(mob);
            reusableTargets.Add(mob);
        }

        SelectFromCandidates();
        // The radar results are dropped after selection so the list holds no mob references
        // between attacks.
        rangeTargets.Clear();
    }

    /// <summary>
    /// Picks GetSwordCount targets at random and repeats no mob until every valid mob has been
    /// picked, then refills from reusableTargets. With 5 swords and 2 mobs the picks run A, B,
    /// refill, B, A, refill, A, so one mob gets 3 swords and the other gets 2. With no valid mobs
    /// it returns with nothing selected.
    /// </summary>
    void SelectFromCandidates()
    {
        int targetCount = Mathf.Max(1, GetSwordCount());

        for (int i = 0; i < targetCount; i++)
        {
            if (candidateMobs.Count == 0)
            {
                if (reusableTargets.Count == 0)
                    return;

                candidateMobs.AddRange(reusableTargets);
            }

            int index = UnityEngine.Random.Range(0, candidateMobs.Count);
            selectedTargets.Add(candidateMobs[index]);
            candidateMobs.RemoveAt(index);
        }
    }

    /// <summary>
    /// The ability value is floored at 1, so a zero or missing count still drops one sword.
    /// </summary>
    int GetSwordCount()
    {
        return Mathf.Max(1, PlayerAbilityExtension.GetAbilityValueInt(
            PlayerAbilityType.FallenSwords,
            PlayerAbilityValueType.SwordCount));
    }

    void SpawnSword(Mob target)
    {
        if (fallenSwordPool == null)
        {
            Debug.LogWarning($"{nameof(FallenSwordsManager)} has no fallen sword pool assigned.");
            return;
        }

        Transform swordTransform = fallenSwordPool.GetObjFromPool<Transform>();
        if (swordTransform == null)
        {
            Debug.LogWarning($"{nameof(FallenSwordsManager)} could not get a sword object from its pool. Check the pool prefab and pool count.");
            return;
        }

        swordTransform.gameObject.SetActive(true);

        Vector3 targetPosition = GetTargetPosition(target);
        Vector3 startPosition = targetPosition + SpawnOffset;

        // Kills any tweens left on a reused pooled transform before resetting its position and
        // scale. Otherwise an old sequence could keep moving the sword or fire a second hit.
        DOTween.Kill(swordTransform);
        swordTransform.position = startPosition;
        swordTransform.localScale = Vector3.one;

        // A random hover delay between 0.05 and 0.5 seconds staggers the swords so they do not all
        // land together.
        float waitDuration = UnityEngine.Random.Range(MinAttackDelay, MaxAttackDelay);

        DOTween.Sequence()
            .SetTarget(swordTransform)
            .Append(WaitWithHover(swordTransform, startPosition, waitDuration))
            .Append(swordTransform.DOMove(targetPosition, Mathf.Max(0.01f, TravelDuration)).SetEase(Ease.InCubic))
            .OnComplete(() =>
            {
                // The target is checked again on impact because it may have died or been
                // deactivated during the hover and fall.
                if (IsValidTarget(target))
                {
                    PlayHitSFX();
                    GiveDamage(this, target);
                }

                swordTransform.gameObject.SetActive(false);
            });
    }

    void PlayHitSFX()
    {
        if (weapon.hitSFX.clip == null)
            return;

        AudioManager.Play(
            weapon.hitSFX.clip,
            AudioType.Gameplay,
            weapon.hitSFX.volume,
            false,
            RandomPitch.Medium,
            weapon.hitSFX.priority);
    }

    /// <summary>
    /// Splits the wait into two halves. In the first the sword rises 0.05 units while scaling to
    /// 1.05, and in the second it settles back. A 0.3 second wait gives two halves of 0.15 seconds,
    /// and each half is floored at 0.01 seconds.
    /// </summary>
    Sequence WaitWithHover(Transform swordTransform, Vector3 startPosition, float waitDuration)
    {
        float half = Mathf.Max(0.01f, waitDuration * 0.5f);

        return DOTween.Sequence()
            .SetTarget(swordTransform)
            .Append(swordTransform.DOMoveY(startPosition.y + HoverMoveDistance, half).SetEase(Ease.InOutSine))
            .Join(swordTransform.DOScale(Vector3.one * HoverPulseScale, half).SetEase(Ease.InOutSine))
            .Append(swordTransform.DOMoveY(startPosition.y, half).SetEase(Ease.InOutSine))
            .Join(swordTransform.DOScale(Vector3.one, half).SetEase(Ease.InOutSine));
    }

    /// <summary>
    /// Aims at the mob's aimPos when it is set, otherwise at the mob's own position.
    /// </summary>
    static Vector3 GetTargetPosition(Mob target)
    {
        if (target.aimPos != null)
            return target.aimPos.position;

        return target.transform.position;
    }

    static bool IsValidTarget(Mob mob)
    {
        return mob != null && mob.gameObject.activeInHierarchy && mob.currentState != UnitState.Die;
    }

    /// <summary>
    /// Returns the first shared value of the given type, or fallback when the player data, its list
    /// or a matching entry is absent. A missing chance therefore reads as 0, which disables the
    /// auto roll.
    /// </summary>
    static float GetSharedValue(SharedValueType type, float fallback = 0f)
    {
        if (StateManager.PlayerData?.SharedValues == null)
            return fallback;

        for (int i = 0; i < StateManager.PlayerData.SharedValues.Count; i++)
        {
            SharedValue value = StateManager.PlayerData.SharedValues[i];
            if (value != null && value.type == type)
                return value.value;
        }

        return fallback;
    }

    /// <summary>
    /// Returns the first skill weapon entry of the given type, or null when there is none.
    /// </summary>
    static WeaponData GetSkillWeapon(WeaponType weaponType)
    {
        if (StateManager.WeaponsData?.skills == null)
            return null;

        for (int i = 0; i < StateManager.WeaponsData.skills.Count; i++)
        {
            WeaponData data = StateManager.WeaponsData.skills[i];
            if (data != null && data.weaponType == weaponType)
                return data;
        }

        return null;
    }
}
