/*
 * Spawns treasure chests from object pools. Start builds the pools and subscribes to game events.
 * Entering Play reads chest chance and reward-bonus shared values from skills, and each level tile
 * creation stores that tile's TileData. After each non-boss mob death, wooden and golden chests
 * are rolled separately. A spawn places a pooled Chest under the tile's enemy parent, sets its
 * type and reward count before activation, then plays the appear sound.
 */
using System.Collections.Generic;
using UnityEngine;
using Utils.Skills;

public class ChestManager : MonoBehaviour
{
    private const int BaseWoodenChestCoinCount = 5;
    private const int BaseGoldenChestItemCount = 3;

    /// <summary>
    /// These stay null until the first Init in Play, and kill-based spawning skips a null chance.
    /// </summary>
    private SharedValue woodenChestSpawn;
    private SharedValue woodenChestRewardBonus;
    private SharedValue goldenChestSpawn;
    private SharedValue goldenChestRewardBonus;

    public List<PoolObject> woodenChests;
    public List<PoolObject> goldenChests;

    [Header("Audio")]
    public SFX woodenChestAppearSFX;
    public SFX goldenChestAppearSFX;

    TileData tileData;
    /// <summary>
    /// Holds only the most recently spawned chest.
    /// </summary>
    Chest chest;

    private void Start()
    {
        CreatePools(woodenChests);
        CreatePools(goldenChests);
        GameEvents.GameStateChanged += Init;
        GameEvents.CombatEvents.MobDied += SpawnChestAfterAKill;
        GameEvents.CombatEvents.TreasureChestSpawnRequested += SpawnChestAt;
        // Spawning needs tileData, so no chest appears until a tile has been created.
        GameEvents.VisualEvents.LevelTileCreated += InitTile;
    }

    private void OnDestroy()
    {
        GameEvents.GameStateChanged -= Init;
        GameEvents.CombatEvents.MobDied -= SpawnChestAfterAKill;
        GameEvents.CombatEvents.TreasureChestSpawnRequested -= SpawnChestAt;
        GameEvents.VisualEvents.LevelTileCreated -= InitTile;
    }

    void CreatePools(List<PoolObject> pools)
    {
        if (pools == null)
        {
            return;
        }

        for (int i = 0; i < pools.Count; i++)
        {
            if (pools[i] == null)
            {
                continue;
            }

            pools[i].CreatePool(pools[i].transform, false);
        }
    }

    public void Init(GameState state)
    {
        if (state != GameState.Play)
            return;

        woodenChestSpawn = SkillExtension.GetSharedValue(SharedValueType.WoodenChestChance);
        woodenChestRewardBonus = SkillExtension.GetSharedValue(SharedValueType.WoodenChestRewardBonus);
        goldenChestSpawn = SkillExtension.GetSharedValue(SharedValueType.GoldenChestChance);
        goldenChestRewardBonus = SkillExtension.GetSharedValue(SharedValueType.GoldenChestRewardBonus);
    }

    public void InitTile(UnityEngine.Tilemaps.Tilemap tileMap)
    {
        tileData = tileMap.GetComponent<TileData>();
    }

    public void SpawnChestAfterAKill(Mob mob)
    {
        if (mob is BossBase)
            return;

        if (EndingFinaleRuntime.SuppressProgressionRewards)
        {
            return;
        }

        if (tileData == null)
            return;

        // The two rolls are independent, so one kill can spawn both a wooden and a golden chest at
        // separate random points.
        if (woodenChestSpawn != null && KExtensions.PercentageLuck(woodenChestSpawn.value, 0f))
            SpawnChestAt(ChestType.WoodenChest, KExtensions.GetRandomSpawnPoint(tileData));

        if (goldenChestSpawn != null && KExtensions.PercentageLuck(goldenChestSpawn.value, 0f))
            SpawnChestAt(ChestType.GoldenChest, KExtensions.GetRandomSpawnPoint(tileData));
    }

    public void SpawnChestAt(ChestType chestType, Vector3 position)
    {
        if (EndingFinaleRuntime.SuppressProgressionRewards)
        {
            return;
        }

        List<PoolObject> chestPools = GetChestPools(chestType);
        if (chestPools == null || chestPools.Count == 0 || tileData == null)
            return;

        // One pool is picked at random from the type's list.
        chest = chestPools[UnityEngine.Random.Range(0, chestPools.Count)].GetObjFromPool<Chest>();
        chest.chestType = chestType;
        chest.count = GetChestRewardCount(chestType);
        // The pool transform is recorded before reparenting so Chest.Die can move the chest back
        // under it.
        chest.SetPoolParent(chest.transform.parent);
        chest.transform.SetParent(tileData.enemyParent, false);
        // Type and position are set before SetActive(true) because Chest.OnEnable reads chestType
        // for HP and the y position for sorting order.
        chest.transform.position = position;
        chest.gameObject.SetActive(true);
        PlayAppearSFX(chestType);
    }

    private List<PoolObject> GetChestPools(ChestType chestType)
    {
        // With no golden pools, a golden request falls back to the wooden pools while keeping
        // ChestType.GoldenChest, so the chest still drops items.
        if (chestType == ChestType.GoldenChest && goldenChests != null && goldenChests.Count > 0)
            return goldenChests;

        return woodenChests;
    }

    private int GetChestRewardCount(ChestType chestType)
    {
        if (chestType == ChestType.GoldenChest)
            return GetBonusRewardCount(BaseGoldenChestItemCount, goldenChestRewardBonus);

        return GetBonusRewardCount(BaseWoodenChestCoinCount, woodenChestRewardBonus);
    }

    private int GetBonusRewardCount(int baseCount, SharedValue rewardBonus)
    {
        // Negative bonuses count as 0. With base 5 and a 30 % bonus, scaled is 6.5: 6 are
        // guaranteed and a 50 % roll adds a seventh. The result is never below 1.
        float bonusPercent = Mathf.Max(0f, rewardBonus != null ? rewardBonus.value : 0f);
        float scaled = baseCount * (1f + (bonusPercent / 100f));
        int guaranteedCount = Mathf.FloorToInt(scaled);
        float remainder = scaled - guaranteedCount;

        if (remainder > 0f && Random.value < remainder)
            guaranteedCount++;

        return Mathf.Max(1, guaranteedCount);
    }

    private void PlayAppearSFX(ChestType chestType)
    {
        SFX appearSFX = chestType == ChestType.GoldenChest ? goldenChestAppearSFX : woodenChestAppearSFX;
        if (appearSFX.clip == null)
        {
            return;
        }

        AudioManager.Play(appearSFX.clip, AudioType.Gameplay, appearSFX.volume, false, RandomPitch.Low, appearSFX.priority, true);
    }
}
