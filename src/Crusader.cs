/*
 * Crusader hero that adds blessing-driven effects on top of melee combat. Start reads each
 * blessing's tuning values once. OnSessionStart resets the kill counter, starts the periodic
 * KingsDecree coroutine and summons First Command knights, and OnSessionEnd stops that coroutine
 * and despawns the tracked guards. Each Hit during looting rolls four independent procs: each can
 * spawn a Royal Guard, a War Banner or a Charge Command object, or request falling swords. Mob
 * deaths feed a counter that requests a golden chest after a set number of kills credited to the
 * Crusader or its own guards. Guards report back through ReleaseRoyalGuard when they leave.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using Utils.PlayerAbilities;

public class Crusader : MeleeHero
{
    /// <summary>
    /// Cap on the guards tracked in activeRoyalGuards. It limits only the RoyalGuard proc, because
    /// First Command knights are never added to that list.
    /// </summary>
    private const int MaxRoyalGuardCount = 3;

    [Header("Crusader")]
    public ParticleSystem kingsDecreeParticle;
    [SerializeField] private GameObject royalGuardPrefab;
    [SerializeField] private GameObject warBannerPrefab;
    [SerializeField] private GameObject chargeCommandPrefab;

    // ============PRIVATE=============
    private readonly List<RoyalGuard> activeRoyalGuards = new List<RoyalGuard>();
    /// <summary>
    /// Pool for KnightsLegacy. Each entry has a matching case in CastRandomKnightsLegacyAbility,
    /// and the switch there has no default, so an entry without a case would do nothing.
    /// </summary>
    private static readonly PlayerAbilityType[] KnightsLegacyAbilities =
    {
        PlayerAbilityType.Lightning,
        PlayerAbilityType.FallenSwords,
        PlayerAbilityType.ArrowRain,
        PlayerAbilityType.Tornado,
        PlayerAbilityType.Meteor,
        PlayerAbilityType.WarHorn,
        PlayerAbilityType.Necromancy
    };

    /// <summary>
    /// The chance fields below are passed to PercentageLuck. The durations are handed to the
    /// spawned objects' Init, which treat them as seconds.
    /// </summary>
    private float royalGuardChance;
    private float royalGuardDuration;
    private float warBannerChance;
    private float warBannerDuration;
    private float chargeCommandChance;
    private float swordDanceChance;
    private float kingsDecreeInterval;
    private float kingsDecreeCriticalChanceBonus;
    /// <summary>
    /// Number of credited kills needed for each golden chest. royalTreasureKillCount counts up
    /// toward it and goes back to 0 at session start and on each payout.
    /// </summary>
    private int royalTreasureKillInterval;
    private int royalTreasureKillCount;
    private int firstCommandCount;
    private float firstCommandDuration;

    /// <summary>
    /// Handle of the running KingsDecreeCR, kept so the loop can be stopped before a restart or at
    /// session end. It is null when no loop is running.
    /// </summary>
    private Coroutine kingsDecreeCoroutine;

    protected override void Start()
    {
        base.Start();

        // Values are read only once, here. The call without a second argument and the call with 1
        // read the chance and the duration of the same blessing.
        royalGuardChance = GetBlessingValue(BlessingType.Crusader_RoyalGuard);
        royalGuardDuration = GetBlessingValue(BlessingType.Crusader_RoyalGuard, 1);
        warBannerChance = GetBlessingValue(BlessingType.Crusader_WarBanner);
        warBannerDuration = GetBlessingValue(BlessingType.Crusader_WarBanner, 1);
        chargeCommandChance = GetBlessingValue(BlessingType.Crusader_ChargeCommand);
        swordDanceChance = GetBlessingValue(BlessingType.Crusader_SwordCall);
        kingsDecreeInterval = GetBlessingValue(BlessingType.Crusader_KingsDecree);
        kingsDecreeCriticalChanceBonus = GetBlessingValue(BlessingType.Crusader_KingsDecree, 1);
        // The kill interval is stored as an int, so a blessing value of 9.6 becomes 10 kills per
        // chest.
        royalTreasureKillInterval = Mathf.RoundToInt(GetBlessingValue(BlessingType.Crusader_RoyalTreasure));
        firstCommandCount = Mathf.RoundToInt(GetBlessingValue(BlessingType.Crusader_FirstCommand, 0, 3f));
        firstCommandDuration = GetBlessingValue(BlessingType.Crusader_FirstCommand, 1, 15f);
    }
    public override void OnSessionStart()
    {
        base.OnSessionStart();
        // The counter restarts every session, so kills do not carry over from one session to the
        // next.
        royalTreasureKillCount = 0;
        StartKingsDecree();
        SummonFirstCommand();
    }
    public override void OnSessionEnd()
    {
        base.OnSessionEnd();

        StopKingsDecree();
        // Only guards in activeRoyalGuards are despawned here. First Command knights end through
        // their own SessionEnded and LootingDone subscriptions in RoyalGuard.
        ClearRoyalGuards();
    }

    /// <summary>
    /// Replaces the base transition without calling it: it only plays the walk animation in the
    /// current moveDirection and sets the state to Move.
    /// </summary>
    public override void SetHeroStateToMove()
    {
        //-- Set animation
        animator.Play(AnimationType.Walk, moveDirection);

        //-- Set Enum
        currentState = UnitState.Move;
    }

    public override void Hit()
    {
        // Outside looting, the whole hit is skipped, including the base swing, its sound and every
        // proc.
        if (!SessionManager.IsLootingActive)
        {
            return;
        }

        base.Hit();

        // The procs run after the base hit, in a fixed order, and each rolls independently, so one
        // hit can trigger several of them.
        RoyalGuard();
        WarBanner();
        ChargeCommand();
        SwordDance();
    }

    public override void OnMobDied(Mob mob)
    {
        base.OnMobDied(mob);
        
        // Chest deaths also arrive here; RoyalTreasure filters them out.
        RoyalTreasure(mob);
    }

    private void SummonFirstCommand()
    {
        if (!HasBlessing(BlessingType.Crusader_FirstCommand))
        {
            return;
        }

        if (royalGuardPrefab == null || firstCommandCount <= 0 || firstCommandDuration <= 0f)
        {
            return;
        }

        // The blessing is used once per summon, before any spawning, whatever the count. A count
        // of 3 gives one UseBlessing call and three knights.
        UseBlessing(BlessingType.Crusader_FirstCommand);

        for (int i = 0; i < firstCommandCount; i++)
        {
            SpawnFirstCommandKnight();
        }
    }

    private void SpawnFirstCommandKnight()
    {
        // The knight is parented to the hero's parent, not to the hero, so it does not move along
        // with the Crusader.
        var spawnedRoyalGuard = Instantiate(royalGuardPrefab, GetRandomRoomPosition(), Quaternion.identity, transform.parent);

        // If the prefab has no RoyalGuard component, the instance is destroyed and KnightsLegacy
        // does not fire for it.
        if (!spawnedRoyalGuard.TryGetComponent<RoyalGuard>(out var guard))
        {
            Destroy(spawnedRoyalGuard);
            return;
        }

        // Init has to run here, before Unity calls the guard's Start later on, because Start reads
        // Owner for weapon damage and lifetime for its timer. The knight is not added to
        // activeRoyalGuards, so it takes no slot under MaxRoyalGuardCount.
        guard.Init(this, firstCommandDuration);

        KnightsLegacy(spawnedRoyalGuard.transform.position);
    }

    private void KnightsLegacy(Vector3 position)
    {
        if (!HasBlessing(BlessingType.Crusader_KnightsLegacy))
        {
            return;
        }

        UseBlessing(BlessingType.Crusader_KnightsLegacy);
        CastRandomKnightsLegacyAbility(position);
    }

    private void CastRandomKnightsLegacyAbility(Vector3 position)
    {
        // The integer overload of Random.Range excludes its upper bound, so each of the seven
        // entries is equally likely.
        var ability = KnightsLegacyAbilities[Random.Range(0, KnightsLegacyAbilities.Length)];

        // Positional abilities take their radius from GetRadius on the chosen type, while WarHorn
        // is requested with no arguments.
        switch (ability)
        {
            case PlayerAbilityType.Lightning:
                GameEvents.CombatEvents.LightningAttackRequested?.Invoke(position);
                break;
            case PlayerAbilityType.FallenSwords:
                GameEvents.CombatEvents.FallenSwordsAttackAtPositionRequested?.Invoke(position, ability.GetRadius());
                break;
            case PlayerAbilityType.ArrowRain:
                GameEvents.CombatEvents.ArrowRainAttackRequested?.Invoke(position, ability.GetRadius());
                break;
            case PlayerAbilityType.Tornado:
                GameEvents.CombatEvents.TornadoAttackRequested?.Invoke(position, ability.GetRadius());
                break;
            case PlayerAbilityType.Meteor:
                GameEvents.CombatEvents.MeteorAttackRequested?.Invoke(position, ability.GetRadius());
                break;
            case PlayerAbilityType.WarHorn:
                GameEvents.CombatEvents.WarHornRequested?.Invoke();
                break;
            case PlayerAbilityType.Necromancy:
                GameEvents.CombatEvents.NecromancyRequested?.Invoke(position, ability.GetRadius());
                break;
        }
    }

    private void SwordDance()
    {
        if (!HasBlessing(BlessingType.Crusader_SwordCall))
        {
            return;
        }

        // This proc has no looting check of its own; Hit's check covers it. It requests
        // FallenSwords with no position.
        if (!swordDanceChance.PercentageLuck())
        {
            return;
        }

        UseBlessing(BlessingType.Crusader_SwordCall);
        GameEvents.CombatEvents.FallenSwordsAttackRequested?.Invoke();
    }

    private void RoyalGuard()
    {
        if (!SessionManager.IsLootingActive)
        {
            return;
        }

        if (!HasBlessing(BlessingType.Crusader_RoyalGuard))
        {
            return;
        }

        if (royalGuardPrefab == null || royalGuardDuration <= 0f)
        {
            return;
        }

        // Dead or despawning guards are pruned before the cap check so they stop holding a slot.
        // For example, three entries with one of them despawning leave two, and a spawn is
        // allowed.
        CleanupRoyalGuards();

        if (activeRoyalGuards.Count >= MaxRoyalGuardCount)
        {
            return;
        }

        // The chance is rolled only when a slot is free, so a full roster uses no roll.
        if (!royalGuardChance.PercentageLuck())
        {
            return;
        }

        var spawnedRoyalGuard = Instantiate(royalGuardPrefab, GetRandomRoomPosition(), Quaternion.identity, transform.parent);

        if (!spawnedRoyalGuard.TryGetComponent<RoyalGuard>(out var guard))
        {
            Destroy(spawnedRoyalGuard);
            return;
        }

        guard.Init(this, royalGuardDuration);
        activeRoyalGuards.Add(guard);

        // The blessing is used only after a guard has actually been spawned and tracked.
        UseBlessing(BlessingType.Crusader_RoyalGuard);
    }

    private void WarBanner()
    {
        if (!SessionManager.IsLootingActive)
        {
            return;
        }

        if (!HasBlessing(BlessingType.Crusader_WarBanner))
        {
            return;
        }

        if (warBannerPrefab == null || warBannerDuration <= 0f)
        {
            return;
        }

        if (!warBannerChance.PercentageLuck())
        {
            return;
        }

        // The banner is placed at a random room position. From there it runs its own damage ticks
        // and ends itself after the duration passed to Init.
        var spawnedWarBanner = Instantiate(warBannerPrefab, GetRandomRoomPosition(), Quaternion.identity, transform.parent);

        if (!spawnedWarBanner.TryGetComponent<WarBanner>(out var warBanner))
        {
            Destroy(spawnedWarBanner);
            return;
        }

        warBanner.Init(this, warBannerDuration);

        UseBlessing(BlessingType.Crusader_WarBanner);
    }

    private void ChargeCommand()
    {
        if (!SessionManager.IsLootingActive)
        {
            return;
        }

        if (!HasBlessing(BlessingType.Crusader_ChargeCommand))
        {
            return;
        }

        if (chargeCommandPrefab == null)
        {
            return;
        }

        if (!chargeCommandChance.PercentageLuck())
        {
            return;
        }

        // Unlike the guard and the banner, this object spawns at the hero's own position.
        var spawnedChargeCommand = Instantiate(chargeCommandPrefab, transform.position, Quaternion.identity, transform.parent);

        if (!spawnedChargeCommand.TryGetComponent<ChargeCommand>(out var chargeCommand))
        {
            Destroy(spawnedChargeCommand);
            return;
        }

        // The blessing is used only when Init returns true.
        if (chargeCommand.Init(this))
        {
            UseBlessing(BlessingType.Crusader_ChargeCommand);
        }
    }

    private Vector3 GetRandomRoomPosition()
    {
        // With a zero boundary there is no area to sample, so the hero's own position is returned.
        if (boundary == Vector2.zero)
        {
            return transform.position;
        }

        float u = Random.value;
        float v = Random.value;

        // This linear map of the unit square gives a uniform point inside a diamond centred on the
        // world origin, with corners at (±boundary.x, 0) and (0, ±boundary.y). For example, u = 1
        // and v = 0 give (0, boundary.y), and u = v = 0.5 give the origin. z is taken from the
        // hero.
        float xPosition = (u + v - 1f) * boundary.x;
        float yPosition = (u - v) * boundary.y;

        return new Vector3(xPosition, yPosition, transform.position.z);
    }

    private void CleanupRoyalGuards()
    {
        // The loop walks backwards so RemoveAt does not shift entries that have not been visited
        // yet. The == null check also catches destroyed guards, because UnityEngine.Object
        // overloads ==.
        for (int i = activeRoyalGuards.Count - 1; i >= 0; i--)
        {
            if (activeRoyalGuards[i] == null || activeRoyalGuards[i].IsDespawning)
            {
                activeRoyalGuards.RemoveAt(i);
            }
        }
    }

    public void ReleaseRoyalGuard(RoyalGuard guard)
    {
        // Called from the guard's DespawnCR. Removing a guard that is not in the list leaves the
        // list unchanged.
        activeRoyalGuards.Remove(guard);
    }

    private void ClearRoyalGuards()
    {
        // The loop walks backwards because Despawn starts DespawnCR, which runs up to its first
        // yield immediately and calls ReleaseRoyalGuard. That removes the current entry while this
        // loop is still running.
        for (int i = activeRoyalGuards.Count - 1; i >= 0; i--)
        {
            if (activeRoyalGuards[i] != null)
            {
                activeRoyalGuards[i].Despawn();
            }
        }

        // Clear drops any entries left over, such as destroyed ones that the null check skipped.
        activeRoyalGuards.Clear();
    }

    private void StartKingsDecree()
    {
        if (!HasBlessing(BlessingType.Crusader_KingsDecree))
        {
            return;
        }

        // Both the interval and the bonus must be positive; otherwise no loop starts.
        if (kingsDecreeInterval <= 0f || kingsDecreeCriticalChanceBonus <= 0f)
        {
            return;
        }

        // Stopping first keeps only one loop running if this is called again while an earlier loop
        // is still active.
        StopKingsDecree();
        kingsDecreeCoroutine = StartCoroutine(KingsDecreeCR());
    }

    private void StopKingsDecree()
    {
        if (kingsDecreeCoroutine == null)
        {
            return;
        }

        StopCoroutine(kingsDecreeCoroutine);
        kingsDecreeCoroutine = null;
    }

    private IEnumerator KingsDecreeCR()
    {
        // One WaitForSeconds is reused for every cycle, so the interval is fixed when the
        // coroutine starts.
        var wait = new WaitForSeconds(kingsDecreeInterval);

        while (true)
        {
            // The wait comes first, so the first buff arrives one full interval after the start.
            // With an interval of 10, buffs come at 10 s, 20 s, and so on.
            yield return wait;

            GameEvents.CombatEvents.HeroCriticalChanceBuff?.Invoke(kingsDecreeCriticalChanceBonus);
            PlayKingsDecreeParticle();
            UseBlessing(BlessingType.Crusader_KingsDecree);
        }
    }

    private void PlayKingsDecreeParticle()
    {
        if (kingsDecreeParticle == null)
        {
            return;
        }

        kingsDecreeParticle.Play();
    }

    private void RoyalTreasure(Mob mob)
    {
        if (!HasBlessing(BlessingType.Crusader_RoyalTreasure))
        {
            return;
        }

        if (royalTreasureKillInterval <= 0)
        {
            return;
        }

        // Chests never count toward the interval.
        if (mob == null || mob is Chest)
        {
            return;
        }

        if (!IsCrusaderKill(mob))
        {
            return;
        }

        // With an interval of 5, the fifth credited kill resets the count to 0 and requests a
        // GoldenChest at the hero's position.
        royalTreasureKillCount++;

        if (royalTreasureKillCount < royalTreasureKillInterval)
        {
            return;
        }

        royalTreasureKillCount = 0;
        UseBlessing(BlessingType.Crusader_RoyalTreasure);
        GameEvents.CombatEvents.TreasureChestSpawnRequested?.Invoke(ChestType.GoldenChest, transform.position);
    }

    /// <summary>
    /// A kill counts if the last attacker is this hero or a RoyalGuard owned by it. The as cast
    /// gives null for any other attacker type, which returns false.
    /// </summary>
    private bool IsCrusaderKill(Mob mob)
    {
        if (mob.LastAttacker == this)
        {
            return true;
        }

        var royalGuard = mob.LastAttacker as RoyalGuard;
        return royalGuard != null && royalGuard.Owner == this;
    }
}
