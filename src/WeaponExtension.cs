/*
 * Static helpers over the weapon catalog in StateManager.WeaponsData and the player's owned list
 * in StateManager.PlayerData. Lookups find a catalog entry by WeaponType with FirstOrDefault, and
 * stats scale the base values by percentage bonuses from the player's shared values. Progression
 * treats the catalog as the unlock order, so the next weapon is the entry at the index equal to
 * the owned count. Forging checks ownership and affordability, spends every coin cost and item,
 * then unlocks, which adds the weapon to the owned list, records its discovery and raises
 * WeaponUnlocked.
 */
using DG.Tweening;
using DG.Tweening.Core;
using DG.Tweening.Plugins.Options;
using UnityEngine;
using System.Linq;
using Utils.Coins;
using Utils.Extensions;

public static class WeaponExtension
{
    /// <summary>
    /// Lower bound on any computed attack cooldown.
    /// </summary>
    private const float MinAttackCooldown = 0.01f;
    /// <summary>
    /// Upper bound on the cooldown reduction bonus, in percent.
    /// </summary>
    private const float MaxAttackCooldownReductionPercent = 70f;

    public static void UnlockWeapon(WeaponType type)
    {
        // None and already-owned types are skipped, so this path adds no duplicates and raises the
        // event once per weapon.
        if (type == WeaponType.None || HasWeapon(type))
        {
            return;
        }

        StateManager.PlayerData.Weapons.Add(type);
        StatisticsExtension.DiscoverWeapon(type);
        GameEvents.UpgradeEvents.WeaponUnlocked?.Invoke(type);
    }

    public static WeaponData GetWeaponClone()
    {
        // The copy receives the bonus-adjusted stats below, so the catalog entry keeps its base
        // values.
        WeaponData weaponData = StateManager.WeaponsData.weapons
            .FirstOrDefault(w => w.weaponType == StateManager.PlayerData.Weapon)
            .Clone();

        weaponData.damage = GetWeaponDamage(weaponData.weaponType);
        weaponData.attackCooldown = GetWeaponAttackDuration(weaponData.weaponType);
        weaponData.criticalChance = GetWeaponCriticalHitChance(weaponData.weaponType);

        return weaponData;
    }

    public static void SetWeapon(WeaponType type)
    {
        StateManager.PlayerData.Weapon = StateManager.WeaponsData.weapons
            .FirstOrDefault(w => w.weaponType == type).weaponType;
    }

    public static WeaponData GetWeapon(this WeaponType type)
    {
        return StateManager.WeaponsData.weapons
            .FirstOrDefault(w => w.weaponType == type);
    }

    public static WeaponType NextWeapon()
    {
        // Owning two weapons yields catalog entry 2, the third; callers check HasNextWeapon first,
        // as IsNextWeaponAffordable does.
        return StateManager.WeaponsData.weapons[StateManager.PlayerData.Weapons.Count].weaponType;
    }

    public static bool HasNextWeapon()
    {
        return StateManager.PlayerData.Weapons.Count < StateManager.WeaponsData.weapons.Count;
    }

    public static bool IsNextWeaponAffordable()
    {
        if (!HasNextWeapon())
            return false;

        return HasEnoughCoins(NextWeapon()) && HasEnoughItems(NextWeapon());
    }

    public static float GetWeaponDamage(this WeaponType type)
    {
        // Base damage times (1 + bonus/100); a base of 10 with a 25 bonus gives 12.5.
        return GetWeapon(type).damage * (1f + StateManager.PlayerData.SharedValues.FirstOrDefault(x => x.type == SharedValueType.WeaponDamage).value / 100f);
    }

    public static float GetWeaponAttackDuration(this WeaponType type)
    {
        var attackCooldownReductionPercent = StateManager.PlayerData.SharedValues
            .FirstOrDefault(x => x.type == SharedValueType.WeaponAttackDuration).value;
        // The bonus is clamped to 0..70, so a base cooldown of 1.0 with a 90 bonus becomes 0.3,
        // and never drops below 0.01.
        attackCooldownReductionPercent = Mathf.Clamp(attackCooldownReductionPercent, 0f, MaxAttackCooldownReductionPercent);
        return Mathf.Max(
            MinAttackCooldown,
            GetWeapon(type).attackCooldown * (1 - attackCooldownReductionPercent / 100f));
    }

    public static float GetWeaponCriticalHitChance(this WeaponType type)
    {
        // The result is clamped to 0..1; 0.4 with a 200 bonus gives 1.2, which becomes 1.
        return Mathf.Clamp01(GetWeapon(type).criticalChance * (1f + StateManager.PlayerData.SharedValues.FirstOrDefault(x => x.type == SharedValueType.WeaponCritChance).value / 100f));
    }

    public static bool HasWeapon(this WeaponType type)
    {
        return StateManager.PlayerData.Weapons.Any(w => w == type);
    }

    public static Sprite GetIcon(this WeaponType type)
    {
        return StateManager.WeaponsData.weapons
            .FirstOrDefault(w => w.weaponType == type).icon;
    }

    public static float GetIconSize(this WeaponType type)
    {
        return StateManager.WeaponsData.weapons
            .FirstOrDefault(w => w.weaponType == type).iconSize;
    }

    public static string GetName(this WeaponType type)
    {
        return StateManager.WeaponsData.weapons
            .FirstOrDefault(w => w.weaponType == type).weaponName.GetLocalizedString();
    }

    public static bool IsShowcased(this WeaponType type)
    {
        // Index of the last owned weapon in the catalog, or -1 when none is owned. The showcased
        // weapon is the entry right after it, so with none owned it is the first entry.
        int currentWeaponIndex = StateManager.PlayerData.Weapons.Count == 0 ? -1 : StateManager.WeaponsData.weapons.IndexOf(StateManager.WeaponsData.weapons
            .FirstOrDefault(x => x.weaponType == StateManager.PlayerData.Weapons[StateManager.PlayerData.Weapons.Count-1]));

        return currentWeaponIndex + 1 < StateManager.WeaponsData.weapons.Count
            && type == StateManager.WeaponsData.weapons[currentWeaponIndex + 1].weaponType;
    }

    public static bool IsUnlockable(this WeaponType type)
    {
        // Empty coin and item lists count as affordable.
        return HasEnoughCoins(type) && HasEnoughItems(type);
    }
    public static bool HasEnoughCoins(this WeaponType type)
    {
        WeaponData weaponData = GetWeapon(type);
        for (int i = 0; i < weaponData.Coins.Count; i++)
        {
            if (!weaponData.Coins[i].IsPurchasable())
                return false;
        }

        return true;
    }

    public static bool HasEnoughItems(this WeaponType type)
    {
        WeaponData weaponData = GetWeapon(type);
        for (int i = 0; i < weaponData.Items.Count; i++)
        {
            if (!weaponData.Items[i].IsAffordable())
                return false;
        }

        return true;
    }


    public static void ForgeWeapon(this WeaponType type)
    {
        if (HasWeapon(type))
        {
            return;
        }

        // All costs are checked before any is spent, so an unaffordable weapon consumes nothing.
        if (!IsUnlockable(type))
            return;

        WeaponData weaponData = GetWeapon(type);

        for (int i = 0; i < weaponData.Coins.Count; i++)
        {
            weaponData.Coins[i].Purchase();
        }

        for (int i = 0; i < weaponData.Items.Count; i++)
        {
            weaponData.Items[i].UseItem();
        }

        // Unlocking comes after spending, and UnlockWeapon's own ownership check cannot skip it
        // here because ownership was ruled out above.
        UnlockWeapon(type);
    }
}
