/*
 * Base for objects that deal weapon damage. It holds a WeaponData, rolls for a critical hit,
 * computes randomized damage and applies it to an IDamagable. It then reports the amount through
 * combat events.
 */
using System;
using UnityEngine;
using Utils.PlayerAbilities;

public class Attacker : MonoBehaviour, IAttacker
{
    [Header("Weapon")]
    private WeaponData weaponData;

    public WeaponData weapon => weaponData;

    public virtual void SetWeapon(WeaponData weaponData)
    {
        this.weaponData = weaponData;
    }

    public virtual void GiveDamage(Attacker attacker, IDamagable damagable)
    {
        if (damagable == null)
            return;

        // The roll is compared with criticalChance: a chance of 0.25 crits about a quarter of the
        // time, and a chance of 1 always crits.
        bool isCritical = UnityEngine.Random.Range(0f, 1f) <= weapon.criticalChance;
        int damage = CalculateDamage(isCritical);

        damagable.GetDamage(attacker, damage, isCritical);
        TrackDamage(attacker, damage, isCritical);
    }

    public virtual int CalculateDamage(bool isCritical)
    {
        // Damage varies by ±10% around the base value and doubles on a crit: base 10 gives 9–11,
        // or 18–22 on a crit, rounded to an int.
        if (isCritical)
            return Mathf.RoundToInt(UnityEngine.Random.Range(weapon.damage * 2f * 0.9f, weapon.damage * 2f * 1.1f));

        return Mathf.RoundToInt(UnityEngine.Random.Range(weapon.damage * 0.9f, weapon.damage * 1.1f));
    }

    private void TrackDamage(Attacker attacker, int damage, bool isCritical)
    {
        PlayerAbilityType abilityType = weapon.weaponType.GetAbilityType();

        // Ability weapons report through AbilityDamage. Other damage is reported as player weapon
        // damage only when the attacker is a HoverAttacker.
        if (abilityType != PlayerAbilityType.None)
        {
            GameEvents.CombatEvents.AbilityDamage?.Invoke(abilityType, damage);
            return;
        }

        if (attacker is HoverAttacker)
            GameEvents.CombatEvents.PlayerWeaponDamage?.Invoke(weapon.weaponType, damage, isCritical);
    }
}
