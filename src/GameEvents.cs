/*
 * Acts as the game's static signal hub. Each signal is a public static Action field, grouped into
 * nested classes by area. Listeners attach with += and senders fire with ?.Invoke, because
 * invoking a null delegate throws. The fields are static, so they outlive scenes and any
 * MonoBehaviour; that is why GameManager, ItemDropManager and PoolManager each remove their
 * handlers in OnDestroy. The lazily created instance is separate, and the delegates work whether
 * or not it exists. The fields are plain delegates rather than events, so any class can invoke
 * them directly, as ItemDropManager does with CollectItem.
 */
using System;
using UnityEngine;
using UnityEngine.Tilemaps;

public class GameEvents : MonoBehaviour
{
    /// <summary>
    /// Backing field for instance; the getter fills it on first access when it is empty.
    /// </summary>
    public static GameEvents _instance;

    public static GameEvents instance
    {
        get
        {
            // Unity's bool conversion treats a destroyed component as false, so a destroyed
            // instance is replaced rather than returned.
            if (_instance)
            {
                return _instance;
            }

            // Creates a host GameObject for the component and keeps it across scene loads.
            _instance = new GameObject(nameof(GameEvents)).AddComponent<GameEvents>();
            DontDestroyOnLoad(_instance.gameObject);
            return _instance;
        }
    }

    public static Action LevelUp;
    /// <summary>
    /// GameManager handles GameStateChanged by mirroring the state. PoolManager also handles it,
    /// clearing projectile pools for every state except Play.
    /// </summary>
    public static Action<GameState> GameStateChanged;
    public static Action<DungeonRoom> LoadRoom;
    public static Action ClearRoom;
    /// <summary>
    /// Reaches GameManager.InitGame, and only values sent before GameManager.Start affect the menu
    /// popup.
    /// </summary>
    public static Action<bool> HasGameplayData;

    public class VisualEvents
    {
        /// <summary>
        /// The two color signals differ in type: Color32 carries byte channels, while Color carries
        /// float channels.
        /// </summary>
        public static Action<Color32, float> SetBackgroundColor;
        public static Action<Color, float> SetFadedBackgroundColor;
        public static Action<ViewerType> PopupOpened;
        public static Action<ViewerType> PopupClosed;
        public static Action<Tilemap> LevelTileCreated;
        public static Action UpdateSkillTreeArea;
        public static Action UpdateAscensionTreeArea;
        public static Action<int> ZoomLevelChanged;
    }

    public class AscensionEvents
    {
        public static Action<AscensionNodeType> UnlockNode;
        public static Action<AscensionNodeType> PurchaseNode;
        public static Action AscensionPerformed;
        public static Action AscensionTreeFinalized;
    }

    public class CodexEvents
    {
        public static Action<CodexTab> NewDiscovery;
    }

    public class PoolEvents
    {
        public static Action CreateCoinPool;
        public static Action CreateEnemyPool;
        public static Action CreateWeaponPool;
        public static Action<WeaponPoolObject> SetWeaponPool;
    }

    public class GameplayEvents
    {
        public static Action ClearMobs;
        public static Action SessionStarted;
        public static Action LootingDone;
        public static Action SessionEndRequested;
        public static Action SessionEnded;
        public static Action SessionRestart;
        public static Action<float> SessionDurationExtended;

        /// <summary>
        /// Sends the parent whose children ItemDropManager.Init reads as SessionItemUI entries.
        /// </summary>
        public static Action<Transform> InventoryCreated;

        public static Action<CoinType, int> CollectCoin;
        public static Action<int> SessionXPGained;
        /// <summary>
        /// ItemDropManager.DropItem raises this directly in simulation mode instead of spawning a
        /// pickup.
        /// </summary>
        public static Action<ItemType> CollectItem;

        /// <summary>
        /// Gives ItemDropManager the itemParent under which later dropped items are placed.
        /// </summary>
        public static Action<TileData> InitialSpawn;
        public static Action<int> SpawnEnemy;
        public static Action<Vector3, int, float, bool> SpawnEnemyAt;
        public static Action GainedRoomXP;

        public static Action PartyChanged;
        public static Action<HeroType> HeroAssignedToParty;
        public static Action<bool> ActivateHeroSelectionTutorial;
        public static Action<bool> IsAutoPlayChanged;
        public static Action<Mob> BossSpawned;
    }

    public class CombatEvents
    {
        /// <summary>
        /// Feeds ItemDropManager.CheckDrop, which rolls a chance and may drop an item for the mob.
        /// </summary>
        public static Action<Mob> MobDied;
        public static Action<Mob> MobKilledWithMark;
        public static Action<Mob> MobMarked;
        public static Action<Chest> ChestDestroyed;
        public static Action<WeaponType, int, bool> PlayerWeaponDamage;

        public static Action<Hero, int> HeroDamage;
        public static Action<HeroType, int> HeroDamageBoosted;
        public static Action<PlayerAbilityType, int> AbilityDamage;
        public static Action<HeroType, BlessingType> BlessingUsed;
        public static Action<float, float> HeroCombatSpeedBuff;
        public static Action<float, float, float> HeroTemporaryCombatSpeedBuff;
        public static Action<float, float> HeroDivineOathBuff;
        public static Action<float> HeroCriticalChanceBuff;

        /// <summary>
        /// Every subscriber receives the same List instance, so handlers can add to it and the
        /// caller reads the combined result after Invoke returns.
        /// </summary>
        public static Action<System.Collections.Generic.List<MeleeHero>> CollectActiveMeleeHeroes;
        public static Action<System.Collections.Generic.List<Hero>> CollectActiveDamageHeroes;
        public static Action<System.Collections.Generic.List<RangedHero>> CollectActiveRangedHeroes;

        public static Action<ChestType, Vector3> TreasureChestSpawnRequested;

        /// <summary>
        /// ItemDropRequested goes straight to ItemDropManager.DropItem. BonusItemDropRequested
        /// first passes its chance roll there and excludes chests and bosses.
        /// </summary>
        public static Action<ItemType, Vector3> ItemDropRequested;
        public static Action<Mob, float> BonusItemDropRequested;

        public static Action<Vector3> LightningAttackRequested;
        public static Action FallenSwordsAttackRequested;
        public static Action<Vector3, float> FallenSwordsAttackAtPositionRequested;
        public static Action<Vector3, float> ArrowRainAttackRequested;
        public static Action<Vector3, float> TornadoAttackRequested;
        public static Action<Vector3, float> MeteorAttackRequested;
        public static Action WarHornRequested;
        public static Action<Vector3, float> NecromancyRequested;
    }

    public class PlayerAbilityEvents
    {
        public static Action<PlayerAbilityType> AbilityUnlocked;
        public static Action<PlayerAbilityType> AbilitySelected;
        public static Action<PlayerAbilitySlotType, PlayerAbilityType> AbilitySlotSelected;
        public static Action SecondarySlotUnlocked;
        public static Action<PlayerAbilityType> AbilityUsed;
        public static Action<PlayerAbilitySlotType, PlayerAbilityType> AbilitySlotUsed;
        /// <summary>
        /// PlayerAbilityAutoUseSettings raises this with the new value, and only when the flag
        /// actually changes.
        /// </summary>
        public static Action<bool> AutoUseChanged;
    }

    public class EndingEvents
    {
        public static Action FinaleStartRequested;
        public static Action FinaleAvailabilityChanged;
        public static Action EndingSequenceStarted;
        public static Action FinaleCompleted;
    }

    public class UpgradeEvents
    {
        public static Action<SkillType> UnlockSkill;
        public static Action<SkillType> PurchaseSkill;
        public static Action<CoinType> UpdateCoinValue;
        public static Action<ItemType> ItemSold;
        public static Action<WeaponType> WeaponUnlocked;
        public static Action<WeaponType> EquipWeapon;
        public static Action<bool> GuildTokenState;
        public static Action<BlessingUI, HeroType, BlessingType> BlessingUnlocked;

        public static Action NewRoomUnlocked;
        public static Action<HeroType> BlessingReset;
    }

    public class ProgressionEvents
    {
        public static Action<ViewerType> UnlockUpgradeTab;
        public static Action<CoinType> UnlockCoin;
        public static Action<int> GuildXPGained;
        public static Action PartySlotUnlocked;
        public static Action<HeroType> OnHeroUnlocked;
        public static Action<EnemyType> EnemyUnlocked;
        public static Action<DungeonRoomType> RoomLevelUp;
        public static Action FirstRoomUnlocked;
    }

    public class ExpeditionEvents
    {
        public static Action Unlocked;
        public static Action<ExpeditionState> StateChanged;
        public static Action<HeroType> HeroAssigned;
        public static Action HeroRemoved;
        public static Action<HeroType> HeroSelectionRequested;
        public static Action AssignmentChanged;
        public static Action<CoinType> CoinTypeChanged;
        public static Action<DungeonRoomType> RoomChanged;
        public static Action<DungeonRoomType> RoomSelectionRequested;
        public static Action<int> SkeletonKilled;
        public static Action<ExpeditionSimulationResult> RewardGenerated;
        public static Action<ExpeditionState> UpgradePurchased;
        public static Action<ExpeditionRuntimeSnapshot> PopupOpened;
        public static Action PopupClosed;
    }

    public class SettingsEvents
    {
        public static Action LanguageChanged;
        public static Action VolumeChanged;
        public static Action<bool> Mute;
    }

    public class TestEvents
    {
    }
}
