/*
 * Runs the war horn player ability, which grants the hero a temporary combat speed buff through a
 * combat event and plays a one-shot sound. The horn fires on a direct request event. It also fires
 * after every set number of mob deaths, during a session with the WarHorn_Spawn skill and the
 * ability owned. Weapon data for its sounds comes from the skill weapons in StateManager.
 */
using UnityEngine;
using Utils.PlayerAbilities;
using Utils.Skills;

public class WarHornManager : Attacker
{
    /// <summary>
    /// Deaths counted toward the next automatic horn; reset at session start, at session end and on
    /// each trigger.
    /// </summary>
    private int killCount;
    private bool isSpawnable;

    private void Start()
    {
        GameEvents.GameStateChanged += Init;
        GameEvents.CombatEvents.MobDied += OnMobDied;
        GameEvents.CombatEvents.WarHornRequested += UseWarHorn;
        GameEvents.GameplayEvents.SessionStarted += Spawnable;
        GameEvents.GameplayEvents.SessionEnded += NotSpawnable;
        TrySetWeapon();
    }

    private void OnDestroy()
    {
        GameEvents.GameStateChanged -= Init;
        GameEvents.CombatEvents.MobDied -= OnMobDied;
        GameEvents.CombatEvents.WarHornRequested -= UseWarHorn;
        GameEvents.GameplayEvents.SessionStarted -= Spawnable;
        GameEvents.GameplayEvents.SessionEnded -= NotSpawnable;
    }

    private void Init(GameState state)
    {
        if (state != GameState.Play) return;

        TrySetWeapon();
    }

    private void Spawnable()
    {
        isSpawnable = true;
        killCount = 0;
    }

    private void NotSpawnable()
    {
        isSpawnable = false;
        killCount = 0;
    }

    private void OnMobDied(Mob mob)
    {
        if (!isSpawnable) return;
        if (!SkillExtension.HasSkill(SkillType.WarHorn_Spawn)) return;
        if (!PlayerAbilityExtension.HasAbility(PlayerAbilityType.WarHorn)) return;

        // The interval is the rounded shared value, so 14.6 becomes 15; a missing or non-positive
        // value turns counting off.
        int killRequirement = GetKillRequirement();
        if (killRequirement <= 0) return;

        killCount += 1;
        // Example: a requirement of 3 sounds the horn on the third, sixth and ninth counted death.
        if (killCount < killRequirement) return;

        killCount = 0;
        UseWarHorn();
    }

    /// <summary>
    /// Also runs on WarHornRequested, which skips the session and kill checks.
    /// </summary>
    private void UseWarHorn()
    {
        if (!EnsureWeapon()) return;

        float duration = GetDuration();
        // A missing or negative duration is clamped to 0 and cancels the cast before any sound
        // plays.
        if (duration <= 0f) return;

        float combatSpeedBonusPercent = GetCombatSpeedBonusPercent();
        PlayAttackSFX();
        // The same clamped percentage fills both of the event's first two arguments; the call is
        // skipped when nothing subscribes.
        GameEvents.CombatEvents.HeroTemporaryCombatSpeedBuff?.Invoke(
            combatSpeedBonusPercent,
            combatSpeedBonusPercent,
            duration
        );
    }

    private static float GetCombatSpeedBonusPercent()
    {
        return Mathf.Max(0f, PlayerAbilityExtension.GetAbilityValue(PlayerAbilityType.WarHorn, PlayerAbilityValueType.CombatSpeedPercent));
    }

    private static float GetDuration()
    {
        return Mathf.Max(0f, PlayerAbilityExtension.GetAbilityValue(PlayerAbilityType.WarHorn, PlayerAbilityValueType.Duration));
    }

    private static int GetKillRequirement()
    {
        SharedValue sharedValue = SkillExtension.GetSharedValue(SharedValueType.WarHornKillInterval);
        if (sharedValue == null) return 0;

        return Mathf.Max(0, Mathf.RoundToInt(sharedValue.value));
    }

    private bool EnsureWeapon()
    {
        if (weapon != null) return true;

        TrySetWeapon();
        if (weapon != null) return true;

        Debug.LogWarning($"{nameof(WarHornManager)} cannot cast because its weapon data is missing.");
        return false;
    }

    private void TrySetWeapon()
    {
        WeaponData source = GetSkillWeapon(WeaponType.WarHornSkill);
        if (source == null) return;

        SetWeapon(source.Clone());
    }

    public override void SetWeapon(WeaponData weaponData)
    {
        // Only the sounds come from the stored skill entry; unlike the tornado version, damage is
        // not changed here.
        base.SetWeapon(weaponData);

        WeaponData source = GetSkillWeapon(weapon.weaponType);
        if (source == null) return;

        weapon.attackSFX = source.attackSFX;
        weapon.hitSFX = source.hitSFX;
    }

    private void PlayAttackSFX()
    {
        // Plays once, not looped, with medium random pitch.
        if (weapon.attackSFX.clip == null) return;

        AudioManager.Play(
            weapon.attackSFX.clip,
            AudioType.Gameplay,
            weapon.attackSFX.volume,
            false,
            RandomPitch.Medium,
            weapon.attackSFX.priority
        );
    }

    /// <summary>
    /// Returns the first entry with the requested type, or null when the data, the list or a
    /// matching entry is missing.
    /// </summary>
    private static WeaponData GetSkillWeapon(WeaponType weaponType)
    {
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
