/*
 * Forwards gameplay, progression, combat and ability events to StatisticsExtension counters,
 * subscribing while the component is enabled and unsubscribing when it is disabled. A static
 * Instance points at the first bridge to wake, and any later copy removes its own component. The
 * only per-instance state is the session start time, which OnSessionStarted records and
 * OnSessionEnded uses to compute looting seconds. Weapon, hero, boosted-hero and ability damage
 * each add to one shared total damage counter as well as to their own counters.
 */
using static GameEvents;
using UnityEngine;

public sealed class StatisticsEventBridge : MonoBehaviour
{
    public static StatisticsEventBridge Instance { get; private set; }

    private float sessionStartTime;

    private void Awake()
    {
        // The first bridge stays; a later one destroys only this component and leaves its
        // GameObject in place.
        if (Instance != null && Instance != this)
        {
            Destroy(this);
            return;
        }

        Instance = this;
    }

    private void OnEnable()
    {
        GameplayEvents.SessionStarted += OnSessionStarted;
        GameplayEvents.SessionEnded += OnSessionEnded;
        GameplayEvents.CollectCoin += OnCoinCollected;
        GameplayEvents.HeroAssignedToParty += OnHeroAssignedToParty;
        ProgressionEvents.GuildXPGained += OnGuildXPGained;
        CombatEvents.MobDied += OnMobDied;
        CombatEvents.ChestDestroyed += OnChestDestroyed;
        CombatEvents.PlayerWeaponDamage += OnPlayerWeaponDamage;
        CombatEvents.HeroDamage += OnHeroDamage;
        CombatEvents.HeroDamageBoosted += OnHeroDamageBoosted;
        CombatEvents.AbilityDamage += OnAbilityDamage;
        PlayerAbilityEvents.AbilityUsed += OnAbilityUsed;
    }

    private void OnDisable()
    {
        GameplayEvents.SessionStarted -= OnSessionStarted;
        GameplayEvents.SessionEnded -= OnSessionEnded;
        GameplayEvents.CollectCoin -= OnCoinCollected;
        GameplayEvents.HeroAssignedToParty -= OnHeroAssignedToParty;
        ProgressionEvents.GuildXPGained -= OnGuildXPGained;
        CombatEvents.MobDied -= OnMobDied;
        CombatEvents.ChestDestroyed -= OnChestDestroyed;
        CombatEvents.PlayerWeaponDamage -= OnPlayerWeaponDamage;
        CombatEvents.HeroDamage -= OnHeroDamage;
        CombatEvents.HeroDamageBoosted -= OnHeroDamageBoosted;
        CombatEvents.AbilityDamage -= OnAbilityDamage;
        PlayerAbilityEvents.AbilityUsed -= OnAbilityUsed;
    }

    private void OnDestroy()
    {
        // Only the holder clears Instance, so destroying a duplicate leaves the live bridge
        // registered.
        if (Instance == this)
        {
            Instance = null;
        }
    }

    private void OnSessionStarted()
    {
        // Time.time is the scaled game time in seconds, which OnSessionEnded subtracts from.
        sessionStartTime = Time.time;
        StatisticsExtension.RegisterSessionPlayed();
    }

    private void OnSessionEnded()
    {
        // The clamp keeps the recorded time from going negative; a start at 12.5 and an end at 40
        // records 27.5 seconds.
        StatisticsExtension.RegisterLootingSeconds(Mathf.Max(0f, Time.time - sessionStartTime));
    }

    private static void OnCoinCollected(CoinType type, int amount)
    {
        StatisticsExtension.RegisterCoinCollected(type, amount);
    }

    private static void OnGuildXPGained(int value)
    {
        StatisticsExtension.RegisterXPGained(value);
    }

    private static void OnMobDied(Mob mob)
    {
        // While the finale suppresses rewards, deaths are not counted at all, and this check runs
        // before the null check.
        if (EndingFinaleRuntime.SuppressProgressionRewards)
        {
            return;
        }

        if (mob == null)
            return;

        // Each death adds 1 to the overall kill total and 1 to the count for the mob's unit type.
        StatisticsExtension.RegisterEnemiesKilled(1);
        StatisticsExtension.RegisterEnemyKill(mob.unitType, 1);

        // `as` yields null for any attacker that is not a Hero, so only hero kills are credited
        // per hero type.
        Hero attackerHero = mob.LastAttacker as Hero;
        // The cast to object makes this a plain reference check that bypasses any overloaded == on
        // Hero.
        if ((object)attackerHero != null)
        {
            StatisticsExtension.RegisterHeroKill(attackerHero.unitType, 1);
        }
    }

    private static void OnChestDestroyed(Chest chest)
    {
        if (chest == null)
            return;

        StatisticsExtension.RegisterChestDestroyed(chest.chestType);
    }

    private static void OnPlayerWeaponDamage(WeaponType weaponType, int damage, bool isCritical)
    {
        // Only the amount is counted; the weapon type and the critical flag are ignored.
        StatisticsExtension.RegisterDamage(damage);
    }

    private static void OnHeroDamage(Hero hero, int damage)
    {
        if (hero == null)
            return;

        // Hero damage goes into both the per-hero-type counter and the shared total.
        StatisticsExtension.RegisterHeroDamage(hero.unitType, damage);
        StatisticsExtension.RegisterDamage(damage);
    }

    private static void OnHeroDamageBoosted(HeroType heroType, int damage)
    {
        StatisticsExtension.RegisterHeroDamageBoosted(heroType, damage);
        StatisticsExtension.RegisterDamage(damage);
    }

    private static void OnAbilityDamage(PlayerAbilityType type, int damage)
    {
        StatisticsExtension.RegisterAbilityDamage(type, damage);
        StatisticsExtension.RegisterDamage(damage);
    }

    private static void OnAbilityUsed(PlayerAbilityType type)
    {
        // Every use counts as exactly one.
        StatisticsExtension.RegisterAbilityUse(type, 1);
    }

    private static void OnHeroAssignedToParty(HeroType type)
    {
        StatisticsExtension.RegisterHeroAssignedToParty(type);
    }
}
