/*
 * A support hero whose base skill marks nearby enemies. Blessings hook into its session, the end
 * of its attacks, and kills of marked mobs. Start reads each blessing's settings once. Session
 * start resets the kill counters, caches the melee heroes and starts the Bravery Potion and Mind
 * Hex loops, which session end stops. After each attack, Spirit Walk fades the hero out, moves it
 * within its boundary and fades it back in. Each marked kill passes through Death Offering, Grave
 * Pact, Cursed Fortune, Spirit Chain and Mythic Breath in that order; all five ignore null mobs
 * and chests.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using Utils.PlayerAbilities;

public class Shaman : SupportHero
{
    // --------------------------------------------------------------------- //
    //  Core Members
    // --------------------------------------------------------------------- //

    [Header("Spirit Walk")]
    [SerializeField]
    private ParticleSystem spiritWalkDeparturePortal;
    [SerializeField]
    private ParticleSystem spiritWalkArrivalPortal;
    /// <summary>
    /// Added to the position of both portals when they are placed.
    /// </summary>
    [SerializeField]
    private Vector3 spiritWalkPortalOffset = Vector3.up * 0.3f;

    /// <summary>
    /// Handles are kept so OnSessionEnd can stop the endless blessing loops.
    /// </summary>
    private Coroutine braveryPotionCR;
    private Coroutine mindHexCR;

    private float braveryPotionInterval;
    private float braveryPotionBonus;
    private float mindHexInterval;

    /// <summary>
    /// The kill counters below rise with each qualifying marked kill and reset to 0 when their
    /// interval is reached and at session start.
    /// </summary>
    private int gravePactKillInterval;
    private int gravePactSkeletonCount;
    private int gravePactKillCount;

    private int deathOfferingKillInterval;
    private float deathOfferingDurationBonus;
    private int deathOfferingKillCount;
    /// <summary>
    /// Limits Death Offering to MaxDeathOfferingDurationExtensions session extensions per session.
    /// </summary>
    private int deathOfferingDurationExtensionCount;

    private float spiritChainChance;
    private float cursedFortuneItemDropBonus;

    private int mythicBreathKillInterval;
    private int mythicBreathKillCount;

    private readonly List<MeleeHero> meleeHeroes = new List<MeleeHero>();
    /// <summary>
    /// A scratch list reused for every Spirit Chain roll. GetSpiritChainTarget compacts it in
    /// place.
    /// </summary>
    private readonly List<Mob> spiritChainTargets = new List<Mob>();
    public List<Mob> enemies = new List<Mob>();

    /// <summary>
    /// Also used as the radius of the base Skill's marking.
    /// </summary>
    private const float SpiritChainRadius = 0.75f;
    private const int MaxDeathOfferingDurationExtensions = 3;

    private Coroutine spiritWalkCR;
    /// <summary>
    /// Used both as the fade time and as the wait before the teleport, so the hero moves just as
    /// the fade-out ends.
    /// </summary>
    private const float SpiritWalkDelay = 0.1f;

    private static readonly int GhostBlend = Shader.PropertyToID("_GhostBlend");
    private static readonly int InnerOutline = Shader.PropertyToID("_InnerOutlineAlpha");
    /// <summary>
    /// Picked from uniformly by CastRandomMythicAbility; each entry has its own case there.
    /// </summary>
    private static readonly PlayerAbilityType[] MythicBreathAbilities =
    {
        PlayerAbilityType.Lightning,
        PlayerAbilityType.FallenSwords,
        PlayerAbilityType.ArrowRain,
        PlayerAbilityType.Tornado,
        PlayerAbilityType.Meteor,
        PlayerAbilityType.WarHorn,
        PlayerAbilityType.Necromancy
    };

    // --------------------------------------------------------------------- //
    //  Unity / Hero Hooks
    // --------------------------------------------------------------------- //

    protected override void Start()
    {
        base.Start();
        GameEvents.CombatEvents.MobKilledWithMark += OnMobKilledWithMark;
        // Settings are read once here, by blessing and index. Integer settings are rounded from
        // the float, so 9.6 becomes 10.
        braveryPotionInterval = GetBlessingValue(BlessingType.Shaman_BraveryPotion, 0, 10f);
        braveryPotionBonus = GetBlessingValue(BlessingType.Shaman_BraveryPotion, 1, 5f);
        mindHexInterval = GetBlessingValue(BlessingType.Shaman_MindHex, 0, 5f);
        gravePactKillInterval = Mathf.RoundToInt(GetBlessingValue(BlessingType.Shaman_GravePact, 0, 10f));
        gravePactSkeletonCount = Mathf.RoundToInt(GetBlessingValue(BlessingType.Shaman_GravePact, 1, 1f));
        deathOfferingKillInterval = Mathf.RoundToInt(GetBlessingValue(BlessingType.Shaman_DeathOffering, 0, 10f));
        deathOfferingDurationBonus = GetBlessingValue(BlessingType.Shaman_DeathOffering, 1, 2f);
        spiritChainChance = GetBlessingValue(BlessingType.Shaman_SpiritChain, 0, 25f);
        cursedFortuneItemDropBonus = GetBlessingValue(BlessingType.Shaman_CursedFortune, 0, 10f);
        mythicBreathKillInterval = Mathf.RoundToInt(GetBlessingValue(BlessingType.Shaman_MythicBreath, 0, 10f));
    }

    protected override void OnDestroy()
    {
        GameEvents.CombatEvents.MobKilledWithMark -= OnMobKilledWithMark;
        base.OnDestroy();
    }

    public override void OnSessionStart()
    {
        base.OnSessionStart();
        // Counters reset per session, so kill progress never carries over into the next run.
        deathOfferingKillCount = 0;
        deathOfferingDurationExtensionCount = 0;
        gravePactKillCount = 0;
        mythicBreathKillCount = 0;
        // Must run before BraveryPotion, which does not start when the cached list is empty.
        CacheMeleeHeroes();
        BraveryPotion();
        MindHex();
    }

    public override void OnSessionEnd()
    {
        base.OnSessionEnd();

        if (braveryPotionCR != null)
        {
            StopCoroutine(braveryPotionCR);
            braveryPotionCR = null;
        }

        if (mindHexCR != null)
        {
            StopCoroutine(mindHexCR);
            mindHexCR = null;
        }

        // A Spirit Walk cut off mid-fade leaves the material half-ghosted, so both properties are
        // set back to 0, their visible values.
        if (spiritWalkCR != null)
        {
            StopCoroutine(spiritWalkCR);
            spiritWalkCR = null;
            KillMaterialTweens();
            SetMaterialFloat(GhostBlend, 0f);
            SetMaterialFloat(InnerOutline, 0f);
        }

        meleeHeroes.Clear();
        spiritChainTargets.Clear();
    }

    public override void OnAttackEnd()
    {
        base.OnAttackEnd();
        TrySpiritWalk();
    }

    private void TrySpiritWalk()
    {
        if (!HasBlessing(BlessingType.Shaman_SpiritWalk)) return;

        // Hero is already mid-Spirit-Walk; ignore duplicate calls
        if (spiritWalkCR != null) return;

        // The Skill state lasts until SpiritWalkCR calls SetHeroStateToIdle after the teleport.
        currentState= UnitState.Skill;
        spiritWalkCR = StartCoroutine(SpiritWalkCR());
    }
    private void BecomeInvisible()
    {
        // Running tweens are killed first, so a fade-in and a fade-out cannot drive the same
        // property at once. The same applies in BecomeVisible.
        KillMaterialTweens();
        // Fades from the current values to a ghost blend of 0.6 and an inner outline of 1 over
        // SpiritWalkDelay.
        TweenMaterialFloat(GhostBlend, GetMaterialFloat(GhostBlend), 0.6f, SpiritWalkDelay);
        TweenMaterialFloat(InnerOutline, GetMaterialFloat(InnerOutline), 1f, SpiritWalkDelay);
    }

    private void BecomeVisible()
    {
        KillMaterialTweens();
        TweenMaterialFloat(GhostBlend, GetMaterialFloat(GhostBlend), 0f, SpiritWalkDelay);
        TweenMaterialFloat(InnerOutline, GetMaterialFloat(InnerOutline), 0f, SpiritWalkDelay);
    }

    private void PlayPortalEffect(ParticleSystem portal, Vector3 position)
    {
        if (portal == null)
            return;

        var t = portal.transform;
        // The portal is reparented to the hero's parent and keeps its world position, so it stays
        // at the departure point when the hero teleports.
        t.SetParent(transform.parent, worldPositionStays: true);
        t.position = position + spiritWalkPortalOffset;

        portal.gameObject.SetActive(true);
        // Clearing before Play restarts a reused portal from empty.
        portal.Clear(withChildren: true);
        portal.Play(withChildren: true);
    }
    private IEnumerator SpiritWalkCR()
    {
        UseBlessing(BlessingType.Shaman_SpiritWalk);

        // Portal at departure position, then disappear
        PlayPortalEffect(spiritWalkDeparturePortal, transform.position);
        BecomeInvisible();

        yield return new WaitForSeconds(SpiritWalkDelay);

        // Teleport to a random point inside the current room,stop

        transform.position = GetRandomRoomPosition();
        // A random heading. If both components come out zero, normalized gives a zero vector.
        moveDirection = new Vector2(Random.Range(-1f, 1f), Random.Range(-1f, 1f)).normalized;
        SetHeroStateToIdle();

        //appear and portal at arrival position
        PlayPortalEffect(spiritWalkArrivalPortal,transform.position);
        BecomeVisible();

        spiritWalkCR = null;
    }
    private Vector3 GetRandomRoomPosition()
    {
        // A zero boundary means no teleport area; the hero keeps its position, and the portal and
        // fade still play.
        if (boundary == Vector2.zero)
        {
            // No boundary configured – stay where we are.
            return transform.position;
        }

        float x = Random.value;
        float y = Random.value;

        // With x and y in [0, 1], the point falls in a diamond whose corners are (±boundary.x, 0)
        // and (0, ±boundary.y). Example: x=1, y=0 gives (0, boundary.y); x=y=1 gives (boundary.x,
        // 0). The result is used directly as the position, with z kept.
        float localX = (x + y - 1f) * boundary.x;
        float localY = (x - y) * boundary.y;

        return new Vector3(localX, localY, transform.position.z);
    }
    // --------------------------------------------------------------------- //
    //  Skill
    // --------------------------------------------------------------------- //

    public override void Skill()
    {
        BlessingUsed(BlessingType.Shaman_BaseSkill);

        enemies.Clear();
        // The public enemies list is reused and is refilled by Radar on every cast.
        Radar.GetEnemiesInRange(transform.position, SpiritChainRadius, enemies);

        foreach (Mob enemie in enemies)
        {
            // Skips null, inactive, dying and already marked enemies, so each enemy is marked at
            // most once per cast.
            if (enemie == null || !enemie.gameObject.activeSelf || enemie.currentState == UnitState.Die || enemie.IsMarked)
                continue;

            enemie.GetMark();
        }
    }

    // --------------------------------------------------------------------- //
    //  Blessings
    // --------------------------------------------------------------------- //

    private void BraveryPotion()
    {
        if (!HasBlessing(BlessingType.Shaman_BraveryPotion)) return;
        // No loop starts when the blessing is missing, a setting is not positive, or no melee hero
        // was cached.
        if (braveryPotionInterval <= 0f || braveryPotionBonus <= 0f) return;
        if (meleeHeroes.Count == 0) return;

        braveryPotionCR = StartCoroutine(BraveryPotionCR());
    }

    private void CacheMeleeHeroes()
    {
        meleeHeroes.Clear();
        // With no subscriber the list stays empty, and Bravery Potion is skipped for the session.
        GameEvents.CombatEvents.CollectActiveMeleeHeroes?.Invoke(meleeHeroes);
    }

    private IEnumerator BraveryPotionCR()
    {
        while (true)
        {
            // The first buff comes one full interval after session start.
            yield return new WaitForSeconds(braveryPotionInterval);

            // Picks a random hero from the list cached at session start. Heroes added later are
            // not considered.
            MeleeHero target = meleeHeroes[Random.Range(0, meleeHeroes.Count)];
            target.ApplyCombatSpeedBuff(braveryPotionBonus, braveryPotionBonus);
            target.PlayBraveryPotionParticle();
            UseBlessing(BlessingType.Shaman_BraveryPotion);
        }
    }

    private void MindHex()
    {
        if (!HasBlessing(BlessingType.Shaman_MindHex)) return;
        if (mindHexInterval <= 0f) return;

        mindHexCR = StartCoroutine(MindHexCR());
    }

    private IEnumerator MindHexCR()
    {
        while (true)
        {
            yield return new WaitForSeconds(mindHexInterval);

            Mob target = GetRandomMarkableSkeleton();
            // No markable mob means no use is recorded, and the loop waits for the next interval.
            if (target == null)
                continue;

            target.GetMark();
            UseBlessing(BlessingType.Shaman_MindHex);
        }
    }

    private Mob GetRandomMarkableSkeleton()
    {
        if (EnemyExtension.currentEnemies == null || EnemyExtension.currentEnemies.Count == 0)
            return null;

        // Scans every mob once, starting from a random index and wrapping around. With 5 mobs and
        // a start of 3, the order is 3, 4, 0, 1, 2, and the first markable mob is returned.
        int startIndex = Random.Range(0, EnemyExtension.currentEnemies.Count);
        for (int offset = 0; offset < EnemyExtension.currentEnemies.Count; offset++)
        {
            int index = (startIndex + offset) % EnemyExtension.currentEnemies.Count;
            Mob mob = EnemyExtension.currentEnemies[index];
            if (!IsMarkableSkeleton(mob))
                continue;

            return mob;
        }

        return null;
    }

    private bool IsMarkableSkeleton(Mob target)
    {
        // Rejects null mobs, chests, inactive or dying mobs, and mobs that are already marked.
        if (target == null || target is Chest)
            return false;

        if (!target.gameObject.activeSelf || target.currentState == UnitState.Die)
            return false;

        return !target.IsMarked;
    }

    private void OnMobKilledWithMark(Mob mob)
    {
        DeathOffering(mob);
        GravePact(mob);
        CursedFortune(mob);
        SpiritChain(mob);
        MythicBreath(mob);
    }
    private void DeathOffering(Mob mob)
    {

        if (!HasBlessing(BlessingType.Shaman_DeathOffering)) return;
        if (deathOfferingKillInterval <= 0 || deathOfferingDurationBonus <= 0f) return;
        // After three extensions, further kills are no longer even counted.
        if (deathOfferingDurationExtensionCount >= MaxDeathOfferingDurationExtensions) return;

        if (mob == null || mob is Chest)
            return;

        // Example: with an interval of 10, every tenth marked non-chest kill extends the session
        // by deathOfferingDurationBonus, up to the cap.
        deathOfferingKillCount++;
        if (deathOfferingKillCount < deathOfferingKillInterval)
            return;

        deathOfferingKillCount = 0;
        deathOfferingDurationExtensionCount++;
        UseBlessing(BlessingType.Shaman_DeathOffering);
        GameEvents.GameplayEvents.SessionDurationExtended?.Invoke(deathOfferingDurationBonus);
    }

    private void GravePact(Mob mob)
    {
        if (!HasBlessing(BlessingType.Shaman_GravePact)) return;
        if (gravePactKillInterval <= 0 || gravePactSkeletonCount <= 0) return;
        if (mob == null || mob is Chest)
            return;
        gravePactKillCount++;
        if (gravePactKillCount < gravePactKillInterval)
            return;
        gravePactKillCount = 0;
        UseBlessing(BlessingType.Shaman_GravePact);
        // Raises the spawn event with the configured skeleton count once per interval of kills.
        GameEvents.GameplayEvents.SpawnEnemy?.Invoke(gravePactSkeletonCount);

    }

    private void SpiritChain(Mob source)
    {
        if (!HasBlessing(BlessingType.Shaman_SpiritChain)) return;
        if (spiritChainChance <= 0f) return;

        if (source == null || source is Chest)
            return;

        if (!KExtensions.PercentageLuck(spiritChainChance, 0f))
            return;

        // Nearby enemies are searched around the killed mob, not around the Shaman.
        Radar.GetEnemiesInRange(source.transform.position, SpiritChainRadius, spiritChainTargets);
        Mob target = GetSpiritChainTarget(source);
        if (target == null)
            return;

        target.GetMark();
        UseBlessing(BlessingType.Shaman_SpiritChain);
    }

    private Mob GetSpiritChainTarget(Mob source)
    {
        int validCount = 0;

        for (int i = 0; i < spiritChainTargets.Count; i++)
        {
            Mob mob = spiritChainTargets[i];
            // The killed mob can still show up in the range results, so it is excluded by
            // reference.
            if (mob == source)
                continue;

            if (!IsMarkableSkeleton(mob))
                continue;

            // Valid mobs are packed at the front. Example: [source, B, marked C, D] becomes B and
            // D in slots 0 and 1 with validCount 2. Later entries are left as they were.
            spiritChainTargets[validCount] = mob;
            validCount++;
        }

        if (validCount == 0)
            return null;

        return spiritChainTargets[Random.Range(0, validCount)];
    }



    private void CursedFortune(Mob mob)
    {
        if (!HasBlessing(BlessingType.Shaman_CursedFortune)) return;
        if (cursedFortuneItemDropBonus <= 0f) return;
        if (mob == null || mob is Chest)
            return;

        UseBlessing(BlessingType.Shaman_CursedFortune);
        // Unlike the counted blessings, this fires on every qualifying marked kill.
        GameEvents.CombatEvents.BonusItemDropRequested?.Invoke(mob, cursedFortuneItemDropBonus);
    }

    private void MythicBreath(Mob mob)
    {
        if (!HasBlessing(BlessingType.Shaman_MythicBreath)) return;
        if (mythicBreathKillInterval <= 0) return;
        if (mob == null || mob is Chest)
            return;

        mythicBreathKillCount++;
        if (mythicBreathKillCount < mythicBreathKillInterval)
            return;

        mythicBreathKillCount = 0;
        UseBlessing(BlessingType.Shaman_MythicBreath);
        // The ability is cast at the killed mob's position.
        CastRandomMythicAbility(mob.transform.position);
    }

    private void CastRandomMythicAbility(Vector3 position)
    {
        // Random.Range with an int upper bound excludes Length, so each of the seven abilities can
        // be chosen.
        PlayerAbilityType ability = MythicBreathAbilities[Random.Range(0, MythicBreathAbilities.Length)];
        switch (ability)
        {
            case PlayerAbilityType.Lightning:
                GameEvents.CombatEvents.LightningAttackRequested?.Invoke(position);
                break;
            case PlayerAbilityType.FallenSwords:
                GameEvents.CombatEvents.FallenSwordsAttackAtPositionRequested?.Invoke(position, PlayerAbilityType.FallenSwords.GetRadius());
                break;
            case PlayerAbilityType.ArrowRain:
                GameEvents.CombatEvents.ArrowRainAttackRequested?.Invoke(position, PlayerAbilityType.ArrowRain.GetRadius());
                break;
            case PlayerAbilityType.Tornado:
                GameEvents.CombatEvents.TornadoAttackRequested?.Invoke(position, PlayerAbilityType.Tornado.GetRadius());
                break;
            case PlayerAbilityType.Meteor:
                GameEvents.CombatEvents.MeteorAttackRequested?.Invoke(position, PlayerAbilityType.Meteor.GetRadius());
                break;
            case PlayerAbilityType.WarHorn:
                // War Horn is the only request raised without a position or radius.
                GameEvents.CombatEvents.WarHornRequested?.Invoke();
                break;
            case PlayerAbilityType.Necromancy:
                GameEvents.CombatEvents.NecromancyRequested?.Invoke(position, PlayerAbilityType.Necromancy.GetRadius());
                break;
        }
    }
}
