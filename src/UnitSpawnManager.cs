/*
 * Spawns enemies, a boss and the party heroes for a tile in response to game events, taking
 * regular enemies from per-type pools. CreateEnemyPool rebuilds those pools in a coroutine keyed
 * by a hash of the spawn settings. The initial-spawn coroutine waits for that build, clears the
 * previous tile's units and spawns new ones a batch per frame. The lootingDone flag is set by the
 * looting-done and session-end events and cleared by session start or a new initial spawn;
 * coroutines check it between steps to abort. Later spawns go through SpawnEnemyInternal, which
 * caps tracked enemies at GetInitialSpawnCount unless told to ignore the cap.
 */
using UnityEngine;
using System.Collections;
using System.Linq;
using System.Collections.Generic;
using DG.Tweening;

public class UnitSpawnManager : MonoBehaviour {
    /// <summary>
    /// Marks that no pool build is finished or running.
    /// </summary>
    private const int NoPreparedPoolSignature = int.MinValue;
    /// <summary>
    /// Pools updated per frame by CreatePools before it yields.
    /// </summary>
    private const int EnemyPoolsPerFrame = 3;
    /// <summary>
    /// Enemies spawned per frame by the initial spawn before it yields.
    /// </summary>
    private const int InitialEnemiesPerFrame = 15;

    public List<UnitSpawnPool> enemyPools;
    /// <summary>
    /// Built in Start from enemyPools; later edits to that list are only seen if
    /// BuildEnemyPoolLookup runs again.
    /// </summary>
    private readonly Dictionary<EnemyType, UnitSpawnPool> enemyPoolLookup = new Dictionary<EnemyType, UnitSpawnPool>();
    private Coroutine prewarmEnemyPoolCR;
    private Coroutine initialSpawnCR;
    private bool lootingDone;
    /// <summary>
    /// Signatures of the last finished build and of the running build; CreateEnemyPool compares
    /// both to decide whether to skip or restart.
    /// </summary>
    private int preparedEnemyPoolSignature = NoPreparedPoolSignature;
    private int creatingEnemyPoolSignature = NoPreparedPoolSignature;
    private BossBase spawnedBoss;

    void Start() {
        BuildEnemyPoolLookup();
        GameEvents.GameplayEvents.InitialSpawn += InitialSpawn;
        GameEvents.GameplayEvents.SpawnEnemy += SpawnEnemies;
        GameEvents.GameplayEvents.SpawnEnemyAt += SpawnEnemiesAt;
        GameEvents.PoolEvents.CreateEnemyPool += CreateEnemyPool;
        GameEvents.CombatEvents.MobDied += SpawnEnemyOnDeath;
        GameEvents.GameplayEvents.SessionStarted += OnSessionStarted;
        GameEvents.GameplayEvents.LootingDone += OnLootingDone;
        // Session end shares the looting-done handler, so it also aborts an initial spawn in
        // progress.
        GameEvents.GameplayEvents.SessionEnded += OnLootingDone;
        prewarmEnemyPoolCR = StartCoroutine(PrewarmEnemyPoolFromSave());
    }

    private void OnDestroy() {
        GameEvents.GameplayEvents.InitialSpawn -= InitialSpawn;
        GameEvents.GameplayEvents.SpawnEnemy -= SpawnEnemies;
        GameEvents.GameplayEvents.SpawnEnemyAt -= SpawnEnemiesAt;
        GameEvents.PoolEvents.CreateEnemyPool -= CreateEnemyPool;
        GameEvents.CombatEvents.MobDied -= SpawnEnemyOnDeath;
        GameEvents.GameplayEvents.SessionStarted -= OnSessionStarted;
        GameEvents.GameplayEvents.LootingDone -= OnLootingDone;
        GameEvents.GameplayEvents.SessionEnded -= OnLootingDone;
        PoolCR = null;
        prewarmEnemyPoolCR = null;
        initialSpawnCR = null;
    }

    void OnSessionStarted() {
        lootingDone = false;
    }

    void OnLootingDone() {
        lootingDone = true;
        if (initialSpawnCR != null) {
            StopCoroutine(initialSpawnCR);
            initialSpawnCR = null;
        }
    }

    void BuildEnemyPoolLookup() {
        enemyPoolLookup.Clear();
        for (int i = 0; i < enemyPools.Count; i++) {
            UnitSpawnPool _oSpawnPool = enemyPools[i];
            // Null slots and None types are skipped; if two slots share a type, the later one
            // wins.
            if (_oSpawnPool == null || _oSpawnPool.type == EnemyType.None) continue;
            enemyPoolLookup[_oSpawnPool.type] = _oSpawnPool;
        }
    }

    private Mob mob;
    private EnemyType type;
    /// <summary>
    /// tileData, mobParent and heroParent hold the current tile that every spawn uses.
    /// </summary>
    private TileData tileData;
    private Transform mobParent;
    private Transform heroParent;
    private Hero hero;
    /// <summary>
    /// The running pool build; InitialSpawnRoutine waits until this is null.
    /// </summary>
    public Coroutine PoolCR;

    /// <summary>
    /// A request that matches the finished build does nothing. One that matches the running build
    /// lets it continue. Any other request stops the running build and starts a new one.
    /// </summary>
    public void CreateEnemyPool() {
        int _fSignature = BuildCurrentEnemyPoolSignature();
        if (preparedEnemyPoolSignature == _fSignature) return;
        if (PoolCR != null) {
            if (creatingEnemyPoolSignature == _fSignature) return;
            StopCoroutine(PoolCR);
            PoolCR = null;
            creatingEnemyPoolSignature = NoPreparedPoolSignature;
        }

        creatingEnemyPoolSignature = _fSignature;
        PoolCR = StartCoroutine(CreatePools(_fSignature));
    }

    public IEnumerator CreatePools(int poolSignature) {
        // Both static lists are replaced, so enemies tracked before the build are no longer in
        // currentEnemies.
        EnemyExtension.currentEnemyPools = new List<EnemyPoolObject>();
        EnemyExtension.currentEnemies = new List<Mob>();
        for (int count = 0; count < enemyPools.Count; count++) {
            UnitSpawnPool _oSpawnPool = enemyPools[count];
            if (_oSpawnPool?.pool == null) continue;

            // A type missing from EnemyExtension.enemyPool passes null to UpdateEnemyPool.
            RoomEnemy _oEnemy = EnemyExtension.enemyPool.FirstOrDefault(x => x.type == _oSpawnPool.type);

            _oSpawnPool.pool.UpdateEnemyPool(_oEnemy);
            // Yields after every third pool but not after the last, so 7 pools are updated 3, 3
            // and 1 over three frames.
            if (count + 1 < enemyPools.Count && (count + 1) % EnemyPoolsPerFrame == 0) {
                yield return null;
            }
        }

        // The signature is recorded only when the loop completes; a stopped build leaves
        // preparedEnemyPoolSignature unchanged.
        preparedEnemyPoolSignature = poolSignature;
        creatingEnemyPoolSignature = NoPreparedPoolSignature;
        PoolCR = null;
    }

    private IEnumerator PrewarmEnemyPoolFromSave() {
        // Waits up to 120 frames for player and dungeon data, then carries on with whatever has
        // loaded.
        for (int _fAttempt = 0; _fAttempt < 120; _fAttempt++) {
            if (StateManager.PlayerData != null && StateManager.DungeonData?.Rooms != null) break;
            yield return null;
        }

        prewarmEnemyPoolCR = null;
        // Nothing is prewarmed during the ending finale or when player data never arrived.
        if (EndingFinaleRuntime.IsActive || StateManager.PlayerData == null) yield break;

        DungeonRoomType _fRoomType = ResolvePrewarmRoomType();
        // The resolved room is written back only when none was set, so a saved room type is kept.
        if (StateManager.PlayerData.RoomType == DungeonRoomType.None) {
            StateManager.PlayerData.RoomType = _fRoomType;
        }
        EnemyExtension.CreateEnemyPool(_fRoomType);
    }

    private static DungeonRoomType ResolvePrewarmRoomType() {
        // Uses the saved room type first, then the first player room that has a type, then
        // MossyAntechamber.
        DungeonRoomType _fRoomType = StateManager.PlayerData?.RoomType ?? DungeonRoomType.None;
        if (_fRoomType != DungeonRoomType.None) return _fRoomType;

        _fRoomType = (StateManager.PlayerData?.Rooms?.FirstOrDefault(x => x != null && x.type != DungeonRoomType.None)?.type) ?? DungeonRoomType.None;
        return _fRoomType == DungeonRoomType.None ? DungeonRoomType.MossyAntechamber : _fRoomType;
    }

    private int BuildCurrentEnemyPoolSignature() {
        // unchecked lets the multiply-add hash wrap on overflow instead of throwing.
        unchecked {
            int _fSignature = 17;
            // Hashes the spawn count, then the room type, then each enemy's type and spawn chance
            // in list order, so reordering enemyPool changes the signature.
            _fSignature = (_fSignature * 31) + GetInitialSpawnCount();
            _fSignature = (_fSignature * 31) + (int)(StateManager.PlayerData?.RoomType ?? DungeonRoomType.None);
            if (EnemyExtension.enemyPool == null) return _fSignature;

            for (int count = 0; count < EnemyExtension.enemyPool.Count; count++) {
                RoomEnemy _oEnemy = EnemyExtension.enemyPool[count];
                if (_oEnemy == null) continue;

                _fSignature = (_fSignature * 31) + (int)_oEnemy.type;
                // Spawn chance is rounded to thousandths: 0.25 and 0.2504 both give 250, so
                // smaller changes do not trigger a rebuild.
                _fSignature = (_fSignature * 31) + Mathf.RoundToInt(_oEnemy.spawnChance * 1000f);
            }
            return _fSignature;
        }
    }

    public void InitialSpawn(TileData tileData) {
        if (EndingFinaleRuntime.IsActive) return;
        if (tileData == null) return;

        // A new initial spawn clears the flag and replaces any earlier routine, so only the latest
        // tile is filled.
        lootingDone = false;
        if (initialSpawnCR != null) {
            StopCoroutine(initialSpawnCR);
        }

        initialSpawnCR = StartCoroutine(InitialSpawnRoutine(tileData));
    }

    private IEnumerator InitialSpawnRoutine(TileData tileData) {
        // Waits for a pending pool build but gives up if looting ends meanwhile.
        while (PoolCR != null) {
            if (lootingDone) {
                initialSpawnCR = null;
                yield break;
            }
            yield return null;
        }

        if (lootingDone) {
            initialSpawnCR = null;
            yield break;
        }

        this.tileData = tileData;
        // A boss from an earlier fight is deleted along with the tracked enemies.
        if (spawnedBoss != null) {
            spawnedBoss.Delete();
            spawnedBoss = null;
        }
        ClearTrackedEnemies();
        // Runs before heroParent is reassigned, so it removes the heroes under the previous tile's
        // hero parent.
        ClearExistingHeroes();
        mobParent = tileData.enemyParent;
        heroParent = tileData.heroParent;
        ClearPartyUI();

        // A boss fight spawns only the boss here; its extra enemies come later through
        // SpawnBossWaveEnemy.
        if (BossFightRuntime.IsActive) {
            SpawnBoss();
        } else {
            int _fInitialSpawnCount = GetInitialSpawnCount();
            for (int count = 0; count < _fInitialSpawnCount; count++) {
                if (lootingDone) {
                    initialSpawnCR = null;
                    yield break;
                }

                SpawnEnemyInternal(false, Vector3.zero, 0, false);
                // Spawns fifteen per frame with no yield after the last, so 40 enemies arrive as
                // 15, 15 and 10 over three frames; calls past the room cap spawn nothing.
                if (count + 1 < _fInitialSpawnCount && (count + 1) % InitialEnemiesPerFrame == 0) {
                    yield return null;
                }
            }
        }

        // All heroes spawn in one frame, and None entries in the party are skipped.
        int _fHeroCount = StateManager.PlayerData.Party.Count;
        for (int count = 0; count < _fHeroCount; count++) {
            HeroType heroType = StateManager.PlayerData.Party[count];
            if (heroType == HeroType.None) continue;

            if (lootingDone) {
                initialSpawnCR = null;
                yield break;
            }
            SpawnHero(heroType);
        }

        initialSpawnCR = null;
    }

    private static void ClearTrackedEnemies() {
        if (EnemyExtension.currentEnemies == null) {
            EnemyExtension.currentEnemies = new List<Mob>();
            return;
        }

        // Only active enemies get Delete, but the list is emptied either way.
        for (int i = EnemyExtension.currentEnemies.Count - 1; i >= 0; i--) {
            Mob mob = EnemyExtension.currentEnemies[i];
            if (mob != null && mob.isActiveAndEnabled) {
                mob.Delete();
            }
        }

        EnemyExtension.currentEnemies.Clear();
    }

    private void ClearExistingHeroes() {
        if (heroParent == null) return;

        for (int i = heroParent.childCount - 1; i >= 0; i--) {
            GameObject heroObject = heroParent.GetChild(i).gameObject;
            // Deactivated first because Destroy only takes effect at the end of the frame.
            heroObject.SetActive(false);
            Destroy(heroObject);
        }
    }

    private static void ClearPartyUI() {
        if (Viewers.IsNull(ViewerType.SessionPartyPopup)) return;

        Viewers.Popups.SessionPartyPopup().ClearHeroes();
    }

    public void SpawnEnemies(int count) {
        // Event-driven spawns are skipped outside active looting, and each one is still capped by
        // the room limit.
        if (!CanSpawnDuringActiveLooting()) return;

        for (int i = 0; i < count; i++) {
            SpawnEnemy();
        }
    }

    public void SpawnEnemiesAt(Vector3 center, int count, float radius, bool ignoreRoomLimit) {
        if (!CanSpawnDuringActiveLooting()) return;

        // Negative counts become zero, and the radius is at least 0.01.
        int _fCount = Mathf.Max(0, count);
        float _fRadius = Mathf.Max(0.01f, radius);
        for (int i = 0; i < _fCount; i++) {
            SpawnEnemyAt(center, _fRadius, ignoreRoomLimit);
        }
    }

    public void SpawnEnemy() {
        if (!CanSpawnDuringActiveLooting()) return;

        SpawnEnemyInternal(false, Vector3.zero, 0, false);
    }

    public Mob SpawnBossWaveEnemy(BossBase boss) {
        // Only the boss this manager spawned may add enemies, and only while it is the active
        // fight's boss and looting runs; these spawns ignore the room cap.
        if (boss == null ||
            boss != spawnedBoss ||
            BossFightRuntime.Boss != boss ||
            !BossFightRuntime.IsActive ||
            !SessionManager.IsLootingActive ||
            lootingDone) {
            return null;
        }

        return SpawnEnemyInternal(true, Vector3.zero, 0, false);
    }

    private Mob SpawnEnemyInternal(bool ignoreRoomLimit, Vector3 center, float radius, bool useCenter) {
        if (tileData == null || mobParent == null) return null;
        if (EnemyExtension.currentEnemies == null) EnemyExtension.currentEnemies = new List<Mob>();
        // With an initial spawn count of 20, no regular spawn happens once 20 enemies are tracked.
        if (!ignoreRoomLimit && EnemyExtension.currentEnemies.Count >= GetInitialSpawnCount()) return null;

        type = EnemyExtension.UnitTypeToSpawn();
        if (type == EnemyType.None) return null;
        // A type without a pool entry spawns nothing.
        if (!enemyPoolLookup.TryGetValue(type, out UnitSpawnPool _oSpawnPool) || _oSpawnPool.pool == null) return null;

        // Returns an inactive object and grows the pool if needed; activating it below marks it as
        // taken.
        mob = _oSpawnPool.pool.GetObjFromPool<Mob>();
        if (mob == null) return null;

        mob.boundary = tileData.tileBoundaries;
        // Parented without keeping world position, then placed by world position, either anywhere
        // in the tile or near the given center.
        mob.transform.SetParent(mobParent, false);
        mob.transform.position = useCenter ? GetSpawnPointNear(center, radius) : GetRandomSpawnPoint();
        mob.gameObject.SetActive(true);
        EnemyExtension.currentEnemies.Add(mob);
        StatisticsExtension.RegisterSpawnedEnemies(1);
        return mob;
    }

    private void SpawnBoss() {
        // Without boss data, the fight and the session are ended instead.
        if (!BossFightRuntime.TryGetBossData(BossFightRuntime.ActiveAscensionStage, out Enemy _fBossData)) {
            Debug.LogError($"Missing boss configuration for ascension {BossFightRuntime.ActiveAscensionStage}.");
            BossFightRuntime.End();
            GameEvents.GameplayEvents.SessionEnded?.Invoke();
            return;
        }

        // The boss is instantiated rather than pooled, and tracked in currentEnemies like other
        // enemies.
        GameObject _lBossObject = Instantiate(_fBossData.prefab, mobParent.position, Quaternion.identity, mobParent);
        spawnedBoss = _lBossObject.GetComponent<BossBase>();
        spawnedBoss.boundary = tileData.tileBoundaries;
        spawnedBoss.OverrideRuntimeHP(_fBossData.HP);
        spawnedBoss.InitializeBoss(this);
        EnemyExtension.currentEnemies.Add(spawnedBoss);
        StatisticsExtension.RegisterSpawnedEnemies(1);
        BossFightRuntime.SetBoss(spawnedBoss);
    }

    private void SpawnEnemyAt(Vector3 center, float radius, bool ignoreRoomLimit) {
        SpawnEnemyInternal(ignoreRoomLimit, center, radius, true);
    }

    public void SpawnEnemyOnDeath(Mob dead) {
        if (!CanSpawnDuringActiveLooting()) return;

        if (EnemyExtension.currentEnemies == null) EnemyExtension.currentEnemies = new List<Mob>();
        // Integer division sets the refill threshold: with a cap of 7, a refill happens while
        // fewer than 3 enemies are tracked.
        if (EnemyExtension.currentEnemies.Count < GetInitialSpawnCount() / 2) {
            SpawnEnemy();
        }

        int _fRand = UnityEngine.Random.Range(0, 100);
        float _sValue = StateManager.PlayerData?.SharedValues?.FirstOrDefault(x => x.type == SharedValueType.ChanceToSpawnSkeletonOnDeath)?.value ?? 0;
        // The shared value is a percent: with 25, a roll of 0..24 spawns an extra enemy, so one
        // death can trigger two spawns, both under the room cap.
        if (_fRand < _sValue) {
            SpawnEnemy();
        }
    }

    private bool CanSpawnDuringActiveLooting()
    {
        // Boss fights block these spawns; boss waves use SpawnBossWaveEnemy instead.
        return SessionManager.IsLootingActive && !lootingDone && !EndingFinaleRuntime.IsActive && !BossFightRuntime.IsActive;
    }

    public void SpawnHero(HeroType type) {
        var _hero = StateManager.HeroesData.Heroes.FirstOrDefault(x => x.heroType == type);
        hero = Instantiate(_hero.prefab, GetRandomSpawnPoint(), Quaternion.identity).GetComponent<Hero>();
        hero.boundary = tileData.tileBoundaries;
        // SetParent with false keeps the random point as a local position, so it becomes an offset
        // from heroParent.
        hero.transform.SetParent(heroParent, false);
        if (!Viewers.IsNull(ViewerType.SessionPartyPopup)) {
            Viewers.Popups.SessionPartyPopup().InitHeroUI(type);
        }
    }

    public Vector2 GetRandomSpawnPoint() {
        float _x = UnityEngine.Random.value;
        float _y = UnityEngine.Random.value;
        // Maps the unit square onto a diamond with corners at (±x,0) and (0,±y) of tileBoundaries.
        // Draws of (1,1) give (x,0), (1,0) give (0,y), and (0.5,0.5) give the center. Because the
        // map is linear, points are uniform over the diamond.
        float _sX = (_x + _y - 1) * tileData.tileBoundaries.x;
        float _sY = (_x - _y) * tileData.tileBoundaries.y;

        return new Vector2(_sX, _sY);
    }

    private Vector2 GetSpawnPointNear(Vector3 center, float radius) {
        float _fX = UnityEngine.Random.value;
        float _fY = UnityEngine.Random.value;
        // The same diamond is scaled by radius around the center, and the center's z is dropped.
        float _fOffsetX = (_fX + _fY - 1) * radius;
        float _fOffsetY = (_fX - _fY) * radius;

        Vector2 _spawnPos = new Vector2(center.x + _fOffsetX, center.y + _fOffsetY);
        if (tileData == null) return _spawnPos;

        Vector2 _boundary = tileData.tileBoundaries;
        // Clamps to the rectangle ±tileBoundaries, which is larger than the diamond of
        // GetRandomSpawnPoint.
        _spawnPos.x = Mathf.Clamp(_spawnPos.x, -_boundary.x, _boundary.x);
        _spawnPos.y = Mathf.Clamp(_spawnPos.y, -_boundary.y, _boundary.y);
        return _spawnPos;
    }

    public int GetInitialSpawnCount() {
        // Session values take precedence while a session exists.
        if (StateManager.SessionData != null) {
            return StateManager.SessionData.Values.SkeletonSpawnCount;
        }

        // Otherwise uses the player's shared value truncated to int, capped by the room's
        // skeletonLimit when that is positive: 30 with a limit of 20 gives 20, and with a limit of
        // 0 gives 30.
        int _playerValue = (int)(StateManager.PlayerData?.SharedValues?.FirstOrDefault(x => x.type == SharedValueType.InitialSpawnCount)?.value ?? 0);
        if (_playerValue <= 0) return 0;

        var _roomData = StateManager.DungeonData?.Rooms?.FirstOrDefault(x => x.type == (StateManager.PlayerData?.RoomType ?? DungeonRoomType.None));
        if (_roomData == null || _roomData.skeletonLimit <= 0) return _playerValue;

        return Mathf.Min(_playerValue, _roomData.skeletonLimit);
    }
}

/// <summary>
/// Pairs an enemy type with its pool for the inspector list.
/// </summary>
[System.Serializable]
public class UnitSpawnPool {
    public EnemyType type;
    public EnemyPoolObject pool;
}
