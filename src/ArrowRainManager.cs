/*
 * Handles arrow-rain attack requests. Each request refreshes the skill damage, plays the attack
 * sound, takes a free effect from a left or right pool chosen at random, and plays it. When the
 * effect reports impact, the manager gathers mobs inside an isometric ellipse around the target
 * point and damages each live one. The weapon is taken from the ArrowRainSkill entry in
 * StateManager's skill data, looked up at start, on entering play state, or lazily when missing.
 * The pools are built once and grow on demand, and session end stops every running effect.
 */
using System.Collections.Generic;
using UnityEngine;
using Utils;
using Utils.PlayerAbilities;

public class ArrowRainManager : Attacker
{
    [Header("Visuals")]
    [SerializeField] private GameObject leftEffectPrefab;
    [SerializeField] private GameObject rightEffectPrefab;
    /// <summary>
    /// This is the number of instances created per side when the pool is first built; values below
    /// 1 still produce one per side.
    /// </summary>
    [SerializeField, Min(1)] private int poolSize = 4;
    /// <summary>
    /// This is the number of seconds from effect start to damage. It is passed to ArrowRainEffect,
    /// which plays the hit sound at half of it.
    /// </summary>
    [SerializeField, Min(0f)] private float impactDelay = 0.35f;

    private readonly List<ArrowRainEffect> leftEffects = new();
    private readonly List<ArrowRainEffect> rightEffects = new();
    /// <summary>
    /// Radar fills this reused buffer on each impact, and it is cleared afterwards, so no list is
    /// allocated per hit.
    /// </summary>
    private readonly List<Mob> targets = new();
    /// <summary>
    /// This flag makes CreatePool build the pool at most once, even though Start, Init and
    /// GetEffect all call it.
    /// </summary>
    private bool isPoolCreated;

    void Start()
    {
        CreatePool();
        GameEvents.GameStateChanged += Init;
        GameEvents.CombatEvents.ArrowRainAttackRequested += ArrowRainAttack;
        GameEvents.GameplayEvents.SessionEnded += Cleanup;
        // The lookup can find nothing here if the weapon data is not loaded yet; Init and
        // EnsureWeapon retry it later.
        TrySetWeapon();
    }

    private void OnDestroy()
    {
        GameEvents.GameStateChanged -= Init;
        GameEvents.CombatEvents.ArrowRainAttackRequested -= ArrowRainAttack;
        GameEvents.GameplayEvents.SessionEnded -= Cleanup;
    }

    private void Init(GameState state)
    {
        if (state != GameState.Play)
            return;

        CreatePool();
        TrySetWeapon();
    }

    public void ArrowRainAttack(Vector3 worldPos, float radius)
    {
        if (!EnsureWeapon())
            return;

        // Damage is read again from ability data on every cast, so upgrades made after SetWeapon
        // still apply.
        weapon.damage = PlayerAbilityExtension.GetDamage(PlayerAbilityType.ArrowRain);

        // Zero or negative radii become 0.01, keeping the search area positive.
        float effectRadius = Mathf.Max(0.01f, radius);

        AudioManager.Play(weapon.attackSFX.clip, AudioType.Gameplay, weapon.attackSFX.volume, false, RandomPitch.Medium, weapon.attackSFX.priority, false);

        PlayEffect(worldPos, effectRadius);
    }

    private void PlayEffect(Vector3 worldPos, float radius)
    {
        ArrowRainEffect effect = GetEffect();

        if (effect == null)
            return;

        // The lambda captures this cast's position and radius, so the damage lands where this cast
        // was aimed even if another cast starts before impact.
        effect.Play(worldPos, impactDelay, () => DamageTargets(worldPos, radius), weapon.hitSFX);
    }

    private void DamageTargets(Vector3 worldPos, float radius)
    {
        CollectTargets(worldPos, radius);

        // The null-conditional call skips the tile shake when no GridManager instance exists.
        GridManager.Instance?.ShakeTiles(0.1f, 0.02f);

        for (int i = 0; i < targets.Count; i++)
        {
            Mob mob = targets[i];

            // Radar keeps only active objects with enabled colliders; this also skips mobs already
            // in the Die state.
            if (!IsValidTarget(mob))
                continue;

            GiveDamage(this, mob);
        }

        // Clearing keeps old Mob references out of the shared buffer between impacts.
        targets.Clear();
    }

    /// <summary>
    /// Stops every pooled effect without destroying it, so the same instances serve the next
    /// session.
    /// </summary>
    private void Cleanup()
    {
        targets.Clear();
        StopEffects(leftEffects);
        StopEffects(rightEffects);
    }

    private void StopEffects(List<ArrowRainEffect> effectList)
    {
        for (int i = 0; i < effectList.Count; i++)
        {
            // An entry compares equal to null once its instance is destroyed, and such entries are
            // skipped.
            if (effectList[i] == null)
                continue;

            effectList[i].Stop();
        }
    }

    private void CollectTargets(Vector3 worldPos, float radius)
    {
        Radar.GetEnemiesInRangeIsometric(worldPos, radius, targets);
    }

    private ArrowRainEffect GetEffect()
    {
        CreatePool();

        // Integer Random.Range excludes the upper bound, so this yields 0 or 1 with even odds,
        // picking the left or right variant.
        return Random.Range(0, 2) != 0
            ? GetEffect(rightEffects, rightEffectPrefab)
            : GetEffect(leftEffects, leftEffectPrefab);
    }

    private ArrowRainEffect GetEffect(List<ArrowRainEffect> effectList, GameObject prefab)
    {
        for (int i = 0; i < effectList.Count; i++)
        {
            ArrowRainEffect effect = effectList[i];

            // An inactive instance is idle, since ArrowRainEffect hides itself at the end of a run
            // and on Stop.
            if (effect != null && !effect.gameObject.activeInHierarchy)
                return effect;
        }

        // When every instance is busy the pool grows by one. A null result, from a missing prefab
        // or component, is not added, and the cast shows no effect.
        ArrowRainEffect arrowRainEffect = CreateEffect(prefab);

        if (arrowRainEffect != null)
            effectList.Add(arrowRainEffect);

        return arrowRainEffect;
    }

    private void CreatePool()
    {
        if (isPoolCreated)
            return;

        int count = Mathf.Max(1, poolSize);

        for (int i = 0; i < count; i++)
        {
            ArrowRainEffect leftEffect = CreateEffect(leftEffectPrefab);

            if (leftEffect != null)
                leftEffects.Add(leftEffect);

            ArrowRainEffect rightEffect = CreateEffect(rightEffectPrefab);

            if (rightEffect != null)
                rightEffects.Add(rightEffect);
        }

        isPoolCreated = true;
    }

    private ArrowRainEffect CreateEffect(GameObject prefab)
    {
        if (prefab == null)
        {
            Debug.LogWarning("ArrowRainManager has a missing arrow rain effect prefab.");
            return null;
        }

        ArrowRainEffect effect = Instantiate(prefab, transform).GetComponent<ArrowRainEffect>();

        if (effect == null)
        {
            Debug.LogWarning($"ArrowRainManager prefab {prefab.name} is missing ArrowRainEffect.");
            return null;
        }

        // The new instance sits at the manager's origin and starts hidden, which makes it count as
        // free for GetEffect.
        effect.transform.SetParent(transform);
        effect.transform.localPosition = Vector3.zero;
        effect.transform.localRotation = Quaternion.identity;
        effect.gameObject.SetActive(false);

        return effect;
    }

    /// <summary>
    /// Returns true if a weapon exists, either already or after one lookup retry; otherwise it logs
    /// a warning and the attack is skipped.
    /// </summary>
    private bool EnsureWeapon()
    {
        if (weapon != null)
            return true;

        TrySetWeapon();

        if (weapon != null)
            return true;

        Debug.LogWarning("ArrowRainManager cannot attack because its weapon data is missing.");
        return false;
    }

    private void TrySetWeapon()
    {
        WeaponData skill = GetSkillWeapon(WeaponType.ArrowRainSkill);

        if (skill == null)
            return;

        SetWeapon(skill.Clone());
    }

    public override void SetWeapon(WeaponData weaponData)
    {
        base.SetWeapon(weaponData);

        // Finds the skill entry matching the new weapon's type and copies its attack and hit
        // sounds, plus the ArrowRain ability damage, onto the held weapon. If no entry matches,
        // the weapon keeps its own values.
        WeaponData skillWeapon = GetSkillWeapon(weapon.weaponType);

        if (skillWeapon == null)
            return;

        weapon.attackSFX = skillWeapon.attackSFX;
        weapon.hitSFX = skillWeapon.hitSFX;
        weapon.damage = PlayerAbilityExtension.GetDamage(PlayerAbilityType.ArrowRain);
    }

    private static bool IsValidTarget(Mob mob)
    {
        // A mob is hit only if it still exists, is active in the hierarchy and is not in the Die
        // state.
        return mob != null && mob.gameObject.activeInHierarchy && mob.currentState != UnitState.Die;
    }

    private static WeaponData GetSkillWeapon(WeaponType weaponType)
    {
        // Returns the first non-null skill entry whose weaponType matches. It returns null when
        // the weapon data or its skill list is absent.
        var skill = StateManager.WeaponsData?.skills;

        if (skill == null)
            return null;

        for (int i = 0; i < skill.Count; i++)
        {
            WeaponData weaponData = skill[i];

            if (weaponData != null && weaponData.weaponType == weaponType)
                return weaponData;
        }

        return null;
    }
}
