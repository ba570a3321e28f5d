/*
 * Loads, creates, repairs and saves the single PlayerData held in StateManager.PlayerData, with
 * SaveSystem doing the disk work. LoadUser reads the save file and runs VersionMigrator when the
 * stored version differs from the running build. LoadActiveUser then installs the data, fills null
 * collections, adds missing shared values, checks the ability selections, raises the gameplay and
 * language events and applies display and audio settings, and the result is written back. With no
 * usable file, CreatePlayerData builds a fresh profile, grants the starting unlocks and saves.
 * TryLoadSimulationPlayerData follows the same install steps from a JSON string and does not call
 * Save.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Localization.Settings;
using Utils.Extensions;
using static UnityEngine.Screen;

public static class SaveManager
{
    /// <summary>
    /// A null from LoadFile means either no file or a file that failed to deserialize. In the
    /// second case SaveSystem has already renamed the bad file with an ".invalid-" timestamp, so
    /// the fresh profile written here does not overwrite it.
    /// </summary>
    public static void LoadUser()
    {
        if(SaveSystem.FileCheck())
        {
            PlayerData temp = SaveSystem.LoadFile<PlayerData>();

            if (temp == null)
            {
                CreatePlayerData();
                return;
            }

            // Migration runs before LoadActiveUser, so the repairs there apply to the migrated
            // data rather than the raw file.
            if (temp.ApplicationVersion != Application.version)
            {
                VersionMigrator.Migrate(temp);
            }

            LoadActiveUser(temp);

            // Writing straight after loading puts the migrated and repaired data on disk, so the
            // next launch reads that form.
            Save();
        }
        else
        {
            CreatePlayerData();
        }
    }

    public static void Save()
    {
        SaveSystem.SaveFile<PlayerData>();
    }

    /// <summary>
    /// Returns false for blank JSON, a null result or any exception. An exception thrown after
    /// StateManager.PlayerData is assigned leaves the partly installed data in place.
    /// </summary>
    public static bool TryLoadSimulationPlayerData(string json)
    {
        if (string.IsNullOrWhiteSpace(json))
        {
            Debug.LogError("Simulation player data json is empty.");
            return false;
        }

        try
        {
            PlayerData temp = JsonUtils.ToDeSerialize<PlayerData>(json);
            if (temp == null)
            {
                Debug.LogError("Simulation player data json could not be deserialized.");
                return false;
            }

            // Stamping the running version means no migration step runs, and VersionMigrator is
            // never called on this path.
            temp.ApplicationVersion = Application.version;
            StateManager.PlayerData = temp;
            EnsurePlayerDataCollections(StateManager.PlayerData);
            EnsureSharedValues(StateManager.PlayerData);
            EnsureCoinSessionHighScores(StateManager.PlayerData);
            EnsurePlayerAbilitySlots(StateManager.PlayerData);
            GameEvents.HasGameplayData?.Invoke(true);
            GameEvents.SettingsEvents.LanguageChanged?.Invoke();
            ApplyLoadedSettingsData();
            return true;
        }
        catch (Exception e)
        {
            Debug.LogError("Simulation player data load failed: " + e.Message);
            return false;
        }
    }

    /// <summary>
    /// The order matters: EnsurePlayerAbilitySlots reads PlayerAbilities.Count and
    /// ApplyLoadedSettingsData reads settingsData.resolution, and both are only sure to be non-null
    /// after EnsurePlayerDataCollections. HasGameplayData gets true here; CreatePlayerData sends
    /// false.
    /// </summary>
    static void LoadActiveUser(PlayerData temp)
    {
        StateManager.PlayerData = temp;
        EnsurePlayerDataCollections(StateManager.PlayerData);
        EnsureSharedValues(StateManager.PlayerData);
        EnsureCoinSessionHighScores(StateManager.PlayerData);
        EnsurePlayerAbilitySlots(StateManager.PlayerData);
        GameEvents.HasGameplayData?.Invoke(true);
        GameEvents.SettingsEvents.LanguageChanged?.Invoke();
        ApplyLoadedSettingsData();
    }

    /// <summary>
    /// Replaces each null object or list with an empty one and leaves non-null ones alone, so a
    /// save whose JSON lacks a field still loads with usable collections. Expedition is left null
    /// on purpose, since UnlockExpedition reads null as not yet unlocked. A replaced settingsData
    /// has no resolution, which makes ApplyLoadedSettingsData choose one.
    /// </summary>
    static void EnsurePlayerDataCollections(PlayerData playerData)
    {
        if (playerData == null)
        {
            return;
        }

        if (playerData.settingsData == null)
        {
            playerData.settingsData = new SettingsData();
        }

        if (playerData.Skills == null)
        {
            playerData.Skills = new List<PlayerSkill>();
        }

        if (playerData.AscensionNodes == null)
        {
            playerData.AscensionNodes = new List<PlayerAscensionNode>();
        }

        if (playerData.AscensionValues == null)
        {
            playerData.AscensionValues = new List<AscensionValue>();
        }

        if (playerData.Codex == null)
        {
            playerData.Codex = new CodexDiscoveries();
        }

        if (playerData.PlayerAbilities == null)
        {
            playerData.PlayerAbilities = new List<PlayerAbilityType>();
        }

        if (playerData.PlayerTutorials == null)
        {
            playerData.PlayerTutorials = new List<TutorialType>();
        }

        if (playerData.Heroes == null)
        {
            playerData.Heroes = new List<PlayerHero>();
        }

        if (playerData.Party == null)
        {
            playerData.Party = new List<HeroType>();
        }

        if (playerData.Coins == null)
        {
            playerData.Coins = new List<Balance>();
        }

        if (playerData.CoinSessionHighScores == null)
        {
            playerData.CoinSessionHighScores = new List<CoinSessionHighScore>();
        }

        if (playerData.Statistics == null)
        {
            playerData.Statistics = new PlayerStatistics();
        }

        // Runs after Statistics is ensured, so an old save that has Statistics but lacks the newer
        // lists gets each one filled in separately.
        if (playerData.Statistics.CoinsCollected == null)
        {
            playerData.Statistics.CoinsCollected = new List<CoinCollectedStatistic>();
        }

        if (playerData.Statistics.HeroStatistics == null)
        {
            playerData.Statistics.HeroStatistics = new List<HeroStatistic>();
        }

        if (playerData.Statistics.AbilityStatistics == null)
        {
            playerData.Statistics.AbilityStatistics = new List<AbilityStatistic>();
        }

        if (playerData.Statistics.EnemyStatistics == null)
        {
            playerData.Statistics.EnemyStatistics = new List<EnemyStatistic>();
        }

        if (playerData.Statistics.RoomSessions == null)
        {
            playerData.Statistics.RoomSessions = new List<RoomSessionStatistic>();
        }

        if (playerData.SharedValues == null)
        {
            playerData.SharedValues = new List<SharedValue>();
        }

        if (playerData.Enemies == null)
        {
            playerData.Enemies = new List<PlayerEnemy>();
        }

        if (playerData.Rooms == null)
        {
            playerData.Rooms = new List<PlayerRoom>();
        }

        if (playerData.Inventory == null)
        {
            playerData.Inventory = new List<PlayerItem>();
        }

        if (playerData.Weapons == null)
        {
            playerData.Weapons = new List<WeaponType>();
        }

        if (playerData.XP == null)
        {
            // Same starting experience as CreatePlayerData uses.
            playerData.XP = new Experience(0, 0, Utils.Progression.LevelExtension.GetGuildLevelRequirement(0));
        }

        // Runs last, once Codex and Statistics both exist.
        StatisticsExtension.ReconcileCodexDiscoveries(playerData);
    }

    /// <summary>
    /// StateManager.PlayerData must be set before InitialAssignments, which writes RoomType on it
    /// directly. With hasAlreadySettings true, the new PlayerData has no settings, so
    /// EnsurePlayerDataCollections gives it a blank SettingsData rather than the InitSettingsData
    /// defaults.
    /// </summary>
    public static void CreatePlayerData(bool hasAlreadySettings = false)
    {
        StateManager.PlayerData = CreatePlayerData(new PlayerData(), hasAlreadySettings);
        GameEvents.HasGameplayData?.Invoke(false);
        InitialAssignments();
        Save();
    }

    /// <summary>
    /// The replacement object has every list null, and nothing here fills them until
    /// CreatePlayerData or LoadUser runs.
    /// </summary>
    public static void DeletePlayerData()
    {
        StateManager.PlayerData = new PlayerData();
        SaveSystem.Delete();
    }

    /// <summary>
    /// Resets the fields listed below on the object passed in. Fields not listed, such as RoomType,
    /// isTutorialDone, EndingSequenceCompleted and LastMusicRoom, keep whatever that object already
    /// holds.
    /// </summary>
    public static PlayerData CreatePlayerData(PlayerData playerData, bool hasAlreadySettings = false)
    {
        playerData.ApplicationVersion = Application.version;
        playerData.Skills = new List<PlayerSkill>();
        playerData.AscensionNodes = new List<PlayerAscensionNode>();
        playerData.AscensionCount = 0;
        playerData.PlayerAbilities = new List<PlayerAbilityType>();
        playerData.PlayerTutorials = new List<TutorialType>();
        playerData.Heroes = new List<PlayerHero>();
        playerData.Party = new List<HeroType>();
        playerData.Coins = new List<Balance>();
        playerData.CoinSessionHighScores = new List<CoinSessionHighScore>();
        playerData.Statistics = new PlayerStatistics();
        playerData.BestSkeletonsKilled = 0;
        playerData.BestGatheredEXP = 0;
        playerData.SharedValues = new List<SharedValue>();
        playerData.Enemies = new List<PlayerEnemy>();
        playerData.XP = new Experience(0, 0, Utils.Progression.LevelExtension.GetGuildLevelRequirement(0));
        playerData.Rooms = new List<PlayerRoom>();
        playerData.Inventory = new List<PlayerItem>();
        playerData.Expedition = null;
        playerData.Weapon = WeaponType.None;
        playerData.SelectedPlayerAbility = PlayerAbilityType.None;
        playerData.SelectedSecondaryPlayerAbility = PlayerAbilityType.None;
        playerData.HasSecondaryPlayerAbilitySlot = false;
        playerData.Weapons = new List<WeaponType>();
        playerData.isDemoCompleted = false;
        playerData.AscensionNodes = new List<PlayerAscensionNode>();
        playerData.AscensionValues = new List<AscensionValue>();
        playerData.AscensionCount = 0;
        playerData.PendingBossTier = BossFightTier.None;
        playerData.BossTier1Completed = false;
        playerData.BossTier2Completed = false;
        playerData.Codex = new CodexDiscoveries();
        playerData.AscensionTreeUnlocked = false;

        if(!hasAlreadySettings)
        {
            InitSettingsData(playerData);
        }

        // Makes a new SharedValue for each template entry, so the profile's entries are separate
        // objects from those in StateManager.SharedValueData.
        for (int i = 0; i < StateManager.SharedValueData.sharedValues.Count; i++)
        {
            SharedValue sh = new SharedValue();
            sh.type = StateManager.SharedValueData.sharedValues[i].type;
            sh.value = StateManager.SharedValueData.sharedValues[i].value;
            playerData.SharedValues.Add(sh);
        }

        EnsurePlayerDataCollections(playerData);
        EnsureCoinSessionHighScores(playerData);
        EnsurePlayerAbilitySlots(playerData);

        return playerData;
    }

    /// <summary>
    /// PlayerAbilities must be non-null. Example with owned abilities [A, B]: a primary of None, or
    /// one not owned, becomes A. Without the secondary slot the secondary is cleared. With the
    /// slot, a secondary equal to A, or one not owned, becomes None. The secondary is never filled
    /// in automatically.
    /// </summary>
    static void EnsurePlayerAbilitySlots(PlayerData playerData)
    {
        if (playerData == null)
        {
            return;
        }

        if (playerData.PlayerAbilities.Count == 0)
        {
            playerData.SelectedPlayerAbility = PlayerAbilityType.None;
            playerData.SelectedSecondaryPlayerAbility = PlayerAbilityType.None;
            return;
        }

        if (playerData.SelectedPlayerAbility == PlayerAbilityType.None ||
            !playerData.PlayerAbilities.Contains(playerData.SelectedPlayerAbility))
        {
            playerData.SelectedPlayerAbility = playerData.PlayerAbilities.FirstOrDefault(x => x != PlayerAbilityType.None);
        }

        if (!playerData.HasSecondaryPlayerAbilitySlot)
        {
            playerData.SelectedSecondaryPlayerAbility = PlayerAbilityType.None;
            return;
        }

        if (playerData.SelectedSecondaryPlayerAbility == playerData.SelectedPlayerAbility ||
            !playerData.PlayerAbilities.Contains(playerData.SelectedSecondaryPlayerAbility))
        {
            playerData.SelectedSecondaryPlayerAbility = PlayerAbilityType.None;
        }
    }

    static void EnsureCoinSessionHighScores(PlayerData playerData)
    {
        if (playerData == null)
        {
            return;
        }

        if (playerData.CoinSessionHighScores == null)
        {
            playerData.CoinSessionHighScores = new List<CoinSessionHighScore>();
        }
    }

    /// <summary>
    /// Matches entries by type and adds only the types the player lacks, keeping existing values
    /// even if the defaults have changed. Example: defaults {X, Y} and player {X} leaves X as it
    /// was and appends Y with its default value. Null entries are skipped, and nothing happens if
    /// the template has not loaded.
    /// </summary>
    static void EnsureSharedValues(PlayerData playerData)
    {
        if (playerData == null || StateManager.SharedValueData?.sharedValues == null)
        {
            return;
        }

        if (playerData.SharedValues == null)
        {
            playerData.SharedValues = new List<SharedValue>();
        }

        for (int i = 0; i < StateManager.SharedValueData.sharedValues.Count; i++)
        {
            SharedValue defaultValue = StateManager.SharedValueData.sharedValues[i];
            if (defaultValue == null)
            {
                continue;
            }

            bool exists = playerData.SharedValues.Any(x => x != null && x.type == defaultValue.type);
            if (exists)
            {
                continue;
            }

            playerData.SharedValues.Add(new SharedValue
            {
                type = defaultValue.type,
                value = defaultValue.value
            });
        }
    }

    /// <summary>
    /// Once Expedition exists, later calls return before the events, so the unlock events fire only
    /// once per profile. Nothing is saved here.
    /// </summary>
    public static void UnlockExpedition(PlayerData playerData)
    {
        if (playerData == null)
        {
            return;
        }

        if (playerData.Expedition != null)
        {
            return;
        }

        playerData.Expedition = CreateExpeditionState();
        GameEvents.ExpeditionEvents.Unlocked?.Invoke();
        GameEvents.ProgressionEvents.UnlockUpgradeTab?.Invoke(ViewerType.ExpeditionPopup);
    }

    private static ExpeditionState CreateExpeditionState()
    {
        return new ExpeditionState();
    }

    /// <summary>
    /// Works on StateManager.PlayerData, so it is meant to run after a fresh profile is installed.
    /// Each weapon and hero is unlocked before it is equipped or assigned.
    /// </summary>
    public static void InitialAssignments()
    {
        Utils.Skills.SkillExtension.UnlockSkill(SkillType.MoreSkeletons1);
        EnemyExtension.UnlockEnemy(EnemyType.Warrior);
        Utils.Progression.RoomLevelExtension.UnlockRoom(DungeonRoomType.MossyAntechamber);
        StateManager.PlayerData.RoomType = DungeonRoomType.MossyAntechamber;

        Utils.Coins.CoinExtension.UnlockCoin(CoinType.GuildToken);
        Utils.Coins.CoinExtension.UnlockCoin(CoinType.Bronze);


        WeaponExtension.UnlockWeapon(WeaponType.ThiefsDagger);
        WeaponExtension.SetWeapon(WeaponType.ThiefsDagger);
        
        if (Utils.Ascension.AscensionExtension.IsPurchased(AscensionNodeType.RangersWelcome))
        {
            GuildExtension.UnlockHero(HeroType.Ranger);
            GuildExtension.AssignHeroToFirstEmptySlot(HeroType.Ranger);
            // Reads the balance after GuildToken was unlocked above and adds 12 to it, so the
            // bonus adds to that balance instead of replacing it.
            Utils.Coins.CoinExtension.SetCoinBalance(CoinType.GuildToken, Utils.Coins.CoinExtension.GetCoinValue(CoinType.GuildToken) + 12);
        }

        if (Utils.Ascension.AscensionExtension.IsPurchased(AscensionNodeType.Reinforcement))
        {
            GuildExtension.UnlockPartySlot();
        }

    }

    /// <summary>
    /// Needs a non-null settingsData. An empty resolution makes HandleInitialResolution pick and
    /// store one; otherwise the stored size, fullscreen and vSync are applied. Ability auto-use
    /// settings and loop volumes are refreshed in both cases.
    /// </summary>
    public static void ApplyLoadedSettingsData()
    {
        if(string.IsNullOrEmpty(StateManager.PlayerData.settingsData.resolution))
        {
            HandleInitialResolution(StateManager.PlayerData);
        }
        else
        {
            Screen.SetResolution(StateManager.PlayerData.settingsData.resolution.GetScreenWidth(), StateManager.PlayerData.settingsData.resolution.GetScreenHeight(),StateManager.PlayerData.settingsData.IsFullscreen);
            QualitySettings.vSyncCount = StateManager.PlayerData.settingsData.IsVsync ? 1 : 0;
        }

        PlayerAbilityAutoUseSettings.LoadFromPlayerData(StateManager.PlayerData);

        AudioManager.UpdateLoopVolumes();
    }

    /// <summary>
    /// The language code comes from the locale the Localization package has selected right now, so
    /// that selection must exist when this runs.
    /// </summary>
    public static void InitSettingsData(PlayerData playerData)
    {
        playerData.settingsData = new SettingsData();
        playerData.settingsData.IsFullscreen = true;
        playerData.settingsData.IsVsync = true;
        playerData.settingsData.Volume_Gameplay = 0.5f;
        playerData.settingsData.Volume_Music = 0.5f;
        playerData.settingsData.IsMuted = false;
        playerData.settingsData.IsAutoPlay = false;
        playerData.settingsData.IsAutoUseAbilitiesEnabled = false;
        playerData.settingsData.languageCode = UnityEngine.Localization.Settings.LocalizationSettings.SelectedLocale.Identifier.Code;

        HandleInitialResolution(playerData);
    }

    /// <summary>
    /// Formats the current screen resolution as "W x H" and compares it exactly with each entry of
    /// StateManager.SupportedResolutions, so those entries must use the same format. Example: 2560
    /// by 1440 gives "2560 x 1440", which is used if listed; an unlisted size leaves "1920 x 1080".
    /// Any stored resolution is overwritten.
    /// </summary>
    public static void HandleInitialResolution(PlayerData playerData)
    {
        string currentResolution;

        currentResolution = string.Format("{0} x {1}", Screen.currentResolution.width, Screen.currentResolution.height);

        playerData.settingsData.resolution = "1920 x 1080";

        for (int i = 0; i < StateManager.SupportedResolutions.Count; i++)
        {
            if(currentResolution.Equals(StateManager.SupportedResolutions[i]))
            {
                playerData.settingsData.resolution = StateManager.SupportedResolutions[i];
            }
        }

        Screen.SetResolution(playerData.settingsData.resolution.GetScreenWidth(), playerData.settingsData.resolution.GetScreenHeight(), playerData.settingsData.IsFullscreen);
        // A vSyncCount of 1 waits for each vertical blank, and 0 turns vSync off.
        QualitySettings.vSyncCount = playerData.settingsData.IsVsync ? 1 : 0;
    }
}
