/*
 * Requests extra enemy spawns as mobs die, based on the owned BoneHarvest skill tiers. On entering
 * play state or starting a session it rebuilds one kill counter per owned tier, using the tier's
 * floored skill value as the kills needed. Each mob death advances every counter. The thresholds
 * crossed across all tiers are summed into one SpawnEnemy request. Counting runs only between
 * session start and session end.
 */
using System.Collections.Generic;
using UnityEngine;
using Utils.Skills;

public class BoneHarvestManager : MonoBehaviour
{
    private sealed class BoneHarvestState
    {
        public BoneHarvestState(int killsPerSkeleton)
        {
            KillsPerSkeleton = killsPerSkeleton;
        }

        public int KillsPerSkeleton { get; }
        /// <summary>
        /// Counts kills since this tier last triggered; it starts at zero whenever the states are
        /// rebuilt.
        /// </summary>
        public int KillCounter { get; set; }
    }

    private static readonly SkillType[] BoneHarvestSkills =
    {
        SkillType.BoneHarvest1,
        SkillType.BoneHarvest2,
        SkillType.BoneHarvest3,
        SkillType.BoneHarvest4,
        SkillType.BoneHarvest5
    };

    private readonly List<BoneHarvestState> activeHarvests = new();
    private bool isActive;

    void Start()
    {
        GameEvents.GameStateChanged += Init;
        GameEvents.CombatEvents.MobDied += OnMobDied;
        GameEvents.GameplayEvents.SessionStarted += OnSessionStarted;
        GameEvents.GameplayEvents.SessionEnded += OnSessionEnded;
    }

    void OnDestroy()
    {
        GameEvents.GameStateChanged -= Init;
        GameEvents.CombatEvents.MobDied -= OnMobDied;
        GameEvents.GameplayEvents.SessionStarted -= OnSessionStarted;
        GameEvents.GameplayEvents.SessionEnded -= OnSessionEnded;
    }

    private void Init(GameState state)
    {
        if (state != GameState.Play)
            return;

        // Rebuilds the counters but leaves isActive unchanged; only session start turns counting
        // on.
        RefreshActiveHarvests();
    }

    private void OnSessionStarted()
    {
        RefreshActiveHarvests();
        isActive = activeHarvests.Count > 0;
    }

    private void OnSessionEnded()
    {
        isActive = false;
    }

    private void OnMobDied(Mob mob)
    {
        if (!isActive || activeHarvests.Count == 0)
            return;

        int spawnCount = 0;

        for (int i = 0; i < activeHarvests.Count; i++)
        {
            BoneHarvestState harvest = activeHarvests[i];
            harvest.KillCounter++;

            if (harvest.KillCounter >= harvest.KillsPerSkeleton)
            {
                // Each counter rises by one per death, so each tier adds at most one spawn. For
                // example, tiers needing 3 and 5 kills both trigger on the 15th death, spawning 2.
                spawnCount += harvest.KillCounter / harvest.KillsPerSkeleton;
                harvest.KillCounter %= harvest.KillsPerSkeleton;
            }
        }

        if (spawnCount > 0)
            GameEvents.GameplayEvents.SpawnEnemy?.Invoke(spawnCount);
    }

    private void RefreshActiveHarvests()
    {
        activeHarvests.Clear();

        for (int i = 0; i < BoneHarvestSkills.Length; i++)
        {
            SkillType type = BoneHarvestSkills[i];

            if (!type.HasSkill())
                continue;

            // Values that floor below 1 skip the tier, which also keeps the division and modulo
            // above from using zero.
            int killsPerSkeleton = Mathf.FloorToInt(type.GetSkillValue());

            if (killsPerSkeleton > 0)
                activeHarvests.Add(new BoneHarvestState(killsPerSkeleton));
        }
    }
}
