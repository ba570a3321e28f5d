using System;
using System.Linq;
using UnityEngine;
using Utils.Progression;

/// <summary>
/// Sandbox build-only helpers for applying ready-made test profiles.
/// </summary>
public static class TestEnvironmentService
{
    /// <summary>
    /// Applies a sandbox profile and optional unlock flags to the current session.
    /// </summary>
    /// <param name="options">Sandbox options to apply.</param>
    public static void Apply(TestEnvironmentOptions options)
    {
        if (options == null)
        {
            Debug.LogError("Test environment options are missing.");
            return;
        }

        if (!CanApplyInCurrentBuild())
        {
            Debug.LogWarning("Sandbox tools are disabled for this build.");
            return;
        }

        // Settings are copied before any profile swap, so a fresh sandbox profile keeps the
        // player's language, display and audio choices instead of the defaults a new profile would
        // carry.
        SettingsData settingsCopy = CloneSettings(StateManager.PlayerData?.settingsData);
        // A missing session profile forces a fresh one even when CurrentSave was requested,
        // because every unlock step below writes into playerData and needs a non-null target.
        bool shouldCreateFreshProfile = options.profile == TestEnvironmentProfile.FreshSandbox || StateManager.PlayerData == null;
        PlayerData playerData = shouldCreateFreshProfile ? CreateFreshPlayerData(settingsCopy) : StateManager.PlayerData;

        if (options.unlockAllCoinTypes)
        {
            UnlockAllCoinTypes(playerData, options.coinsPerType);
        }

        if (options.unlockAllEnemies)
        {
            UnlockAllEnemies(playerData);
        }

        if (options.unlockAllItems)
        {
            UnlockAllItems(playerData, options.itemsPerType);
        }

        if (options.unlockAllWeapons)
        {
            UnlockAllWeapons(playerData);
        }

        if (options.unlockAllRooms)
        {
            UnlockAllRooms(playerData, options.maxAllRoomLevels);
        }

        if (options.unlockAllHeroes)
        {
            UnlockAllHeroes(playerData, options.unlockAllBlessings);
        }

        if (options.unlockAllPlayerAbilities)
        {
            UnlockAllPlayerAbilities(playerData);
        }

        // Selections run after all unlock steps so the requested weapon and room can be found in
        // the lists those steps just filled; before them, the preferred values could be rejected
        // and replaced by fallbacks.
        SetActiveSelections(playerData, options);
        // The profile is installed on StateManager only after it is fully built, so nothing reads
        // a half-unlocked fresh profile through StateManager while the steps run.
        StateManager.PlayerData = playerData;
        // Codex reconciliation runs on the installed profile, after enemies, items and the other
        // unlocks have been added, so discoveries reflect the final content.
        StatisticsExtension.ReconcileCodexDiscoveries(playerData);

        // Only a replaced profile needs open popups closed and the skill tree and upgrade popup
        // reshaped, since those views were built against the previous profile.
        if (shouldCreateFreshProfile)
        {
            Viewers.CloseAllActivePopupsImmediately();
            Utils.Ascension.AscensionExtension.ApplySkillTreeShape();
            Utils.Ascension.AscensionExtension.ApplyUpgradePopupShape();
        }

        // Save comes before reapplying settings and raising events, so listeners that react to the
        // events see the profile that is already persisted.
        SaveManager.Save();
        // Reapplies the settings carried into the profile, including the copied language, which
        // the LanguageChanged event below then asks views to redraw.
        SaveManager.ApplyLoadedSettingsData();
        GameEvents.HasGameplayData?.Invoke(true);
        GameEvents.SettingsEvents.LanguageChanged?.Invoke();

        Debug.Log($"Applied test environment. Profile: {options.profile}, Weapon: {playerData.Weapon}, Room: {playerData.RoomType}");
    }

    /// <summary>
    /// Returns true when sandbox utilities should be available in the current build.
    /// </summary>
    public static bool CanApplyInCurrentBuild() => SandboxBuildSettingsProvider.IsSandboxBuild();

    /// <summary>
    /// Unlocks all content using the current saved sandbox settings.
    /// </summary>
    /// <param name="options">Current serialized sandbox options.</param>
    public static void UnlockAllFromCurrentOptions(TestEnvironmentOptions options)
    {
        // Guarantees a profile exists before Apply, which makes Apply keep the current progress
        // rather than take its own fresh-profile path when the options ask for CurrentSave.
        if (!EnsureCurrentPlayerData())
        {
            return;
        }

        // A new options object is built so a null argument still yields a complete set: all unlock
        // flags on, 999999 coins per type, 999 of each item, ThiefsDagger equipped and
        // MossyAntechamber active.
        Apply(new TestEnvironmentOptions
        {
            profile = options != null ? options.profile : TestEnvironmentProfile.CurrentSave,
            unlockAllWeapons = options != null ? options.unlockAllWeapons : true,
            unlockAllEnemies = options != null ? options.unlockAllEnemies : true,
            unlockAllItems = options != null ? options.unlockAllItems : true,
            unlockAllRooms = options != null ? options.unlockAllRooms : true,
            maxAllRoomLevels = options != null ? options.maxAllRoomLevels : true,
            unlockAllHeroes = options != null ? options.unlockAllHeroes : true,
            unlockAllBlessings = options != null ? options.unlockAllBlessings : true,
            unlockAllPlayerAbilities = options != null ? options.unlockAllPlayerAbilities : true,
            unlockAllCoinTypes = options != null ? options.unlockAllCoinTypes : true,
            coinsPerType = options != null ? options.coinsPerType : 999999,
            itemsPerType = options != null ? options.itemsPerType : 999,
            equippedWeapon = options != null ? options.equippedWeapon : WeaponType.ThiefsDagger,
            activeRoom = options != null ? options.activeRoom : DungeonRoomType.MossyAntechamber
        });
    }

    /// <summary>
    /// Unlocks a single weapon and optionally equips it.
    /// </summary>
    /// <param name="type">Weapon type to unlock.</param>
    /// <param name="equip">True when the weapon should be equipped immediately.</param>
    public static void UnlockWeapon(WeaponType type, bool equip = false)
    {
        // None and LightningSkill are never added to the weapon list; UnlockAllWeapons and
        // SetEquippedWeapon apply the same exclusion.
        if (!EnsureCurrentPlayerData() || type == WeaponType.None || type == WeaponType.LightningSkill)
        {
            return;
        }

        // The Contains check keeps the weapon list free of duplicates and raises WeaponUnlocked
        // only for a weapon that was actually added.
        if (!StateManager.PlayerData.Weapons.Contains(type))
        {
            StateManager.PlayerData.Weapons.Add(type);
            GameEvents.UpgradeEvents.WeaponUnlocked?.Invoke(type);
        }

        if (equip)
        {
            StateManager.PlayerData.Weapon = type;
            GameEvents.UpgradeEvents.EquipWeapon?.Invoke(type);
        }

        PersistCurrentState();
    }

    /// <summary>
    /// Unlocks a single enemy entry in the player profile.
    /// </summary>
    /// <param name="type">Enemy type to unlock.</param>
    public static void UnlockEnemy(EnemyType type)
    {
        if (!EnsureCurrentPlayerData() || type == EnemyType.None)
        {
            return;
        }

        Enemy enemy = StateManager.EnemyData.Enemies.FirstOrDefault(x => x.type == type);
        // Enemies missing from the enemy definitions are ignored, and one already in the profile
        // is left untouched, so the stored HP and item drop are never reset.
        if (enemy == null || StateManager.PlayerData.Enemies.Any(x => x.type == type))
        {
            return;
        }

        StateManager.PlayerData.Enemies.Add(new PlayerEnemy(enemy.type, enemy.HP, enemy.defaultItemDrop));
        PersistCurrentState();
    }

    /// <summary>
    /// Unlocks a room and optionally activates or maxes it.
    /// </summary>
    /// <param name="type">Dungeon room type to unlock.</param>
    /// <param name="setActive">True when the room should become the active room.</param>
    /// <param name="maxLevel">True when the room should be maxed immediately.</param>
    public static void UnlockRoom(DungeonRoomType type, bool setActive = false, bool maxLevel = false)
    {
        if (!EnsureCurrentPlayerData() || type == DungeonRoomType.None)
        {
            return;
        }

        DungeonRoom roomDefinition = StateManager.DungeonData.Rooms.FirstOrDefault(x => x.type == type);
        if (roomDefinition == null)
        {
            return;
        }

        PlayerRoom playerRoom = StateManager.PlayerData.Rooms.FirstOrDefault(x => x.type == type);
        if (playerRoom == null)
        {
            // A new room starts at level 0 with 0 XP and the level-0 requirement as its next
            // threshold; UnlockAllRooms builds rooms the same way.
            playerRoom = new PlayerRoom
            {
                type = type,
                EXP = new Experience(0, 0, type.GetRoomLevelRequirement(0)),
                bonuses = new System.Collections.Generic.List<RoomBonusType>(),
                ZoomLevel = 1
            };
            StateManager.PlayerData.Rooms.Add(playerRoom);
        }

        if (maxLevel)
        {
            // save: false on both calls lets this method persist once at the end instead of saving
            // up to three times.
            MaxRoom(type, save: false);
        }

        if (setActive)
        {
            SetActiveRoom(type, save: false);
        }

        PersistCurrentState();
    }

    /// <summary>
    /// Raises an unlocked room to its maximum level and grants all of its bonuses.
    /// </summary>
    /// <param name="type">Dungeon room type to max.</param>
    /// <param name="save">True when the change should be persisted immediately.</param>
    public static void MaxRoom(DungeonRoomType type, bool save = true)
    {
        if (!EnsureCurrentPlayerData() || type == DungeonRoomType.None)
        {
            return;
        }

        DungeonRoom roomDefinition = StateManager.DungeonData.Rooms.FirstOrDefault(x => x.type == type);
        PlayerRoom playerRoom = StateManager.PlayerData.Rooms.FirstOrDefault(x => x.type == type);
        if (roomDefinition == null || playerRoom == null)
        {
            return;
        }

        // The maximum level equals the number of bonus definitions for the room; a room with 4
        // bonuses ends at level 4 with its next threshold taken from the level-4 requirement.
        playerRoom.EXP.level = roomDefinition.bonuses.Count;
        playerRoom.EXP.currentXP = 0;
        playerRoom.EXP.nextLevelXP = type.GetRoomLevelRequirement(playerRoom.EXP.level);
        // Distinct stops a bonus type listed twice in the definition from being granted twice.
        playerRoom.bonuses = roomDefinition.bonuses.Select(x => x.type).Distinct().ToList();

        if (save)
        {
            PersistCurrentState();
        }
    }

    /// <summary>
    /// Unlocks an item entry and creates a zero-count inventory record.
    /// </summary>
    /// <param name="type">Item type to unlock.</param>
    public static void UnlockItem(ItemType type)
    {
        if (!EnsureCurrentPlayerData() || type == ItemType.None)
        {
            return;
        }

        Item item = StateManager.ItemData.Items.FirstOrDefault(x => x.type == type);
        if (item == null)
        {
            return;
        }

        // An existing inventory entry is left as is, so its count and price are not reset by a
        // repeat unlock.
        if (StateManager.PlayerData.Inventory.FirstOrDefault(x => x.type == type) == null)
        {
            StateManager.PlayerData.Inventory.Add(new PlayerItem
            {
                type = item.type,
                count = 0,
                price = new Balance(item.defaultPrice.type, item.defaultPrice.value)
            });
        }

        PersistCurrentState();
    }

    /// <summary>
    /// Adds an item count, unlocking it first when needed.
    /// </summary>
    /// <param name="type">Item type to update.</param>
    /// <param name="amount">Amount to add or subtract.</param>
    public static void AddItem(ItemType type, int amount)
    {
        if (!EnsureCurrentPlayerData() || type == ItemType.None || amount == 0)
        {
            return;
        }

        // Unlocking first guarantees an inventory entry exists for the lookup below; the lookup
        // can still come back empty when the item has no definition.
        UnlockItem(type);

        PlayerItem inventoryItem = StateManager.PlayerData.Inventory.FirstOrDefault(x => x.type == type);
        if (inventoryItem == null)
        {
            return;
        }

        // Counts are floored at zero, so subtracting 5 from a count of 3 leaves 0 rather than -2.
        inventoryItem.count = Mathf.Max(0, inventoryItem.count + amount);
        PersistCurrentState();
    }

    /// <summary>
    /// Unlocks a coin balance and initializes it to zero when missing.
    /// </summary>
    /// <param name="type">Coin type to unlock.</param>
    public static void UnlockCoin(CoinType type)
    {
        if (!EnsureCurrentPlayerData() || type == CoinType.None)
        {
            return;
        }

        if (StateManager.PlayerData.Coins.Any(x => x.type == type))
        {
            return;
        }

        StateManager.PlayerData.Coins.Add(new Balance(type, 0));
        PersistCurrentState();
    }

    /// <summary>
    /// Adds a coin balance delta.
    /// </summary>
    /// <param name="type">Coin type to update.</param>
    /// <param name="amount">Amount to add or subtract.</param>
    public static void AddCoin(CoinType type, int amount)
    {
        if (!EnsureCurrentPlayerData() || type == CoinType.None || amount == 0)
        {
            return;
        }

        // UnlockCoin persists on its own when it adds a balance, so a first AddCoin for a type
        // saves twice.
        UnlockCoin(type);

        Balance balance = StateManager.PlayerData.Coins.FirstOrDefault(x => x.type == type);
        if (balance == null)
        {
            return;
        }

        // Balances are floored at zero, so a large negative amount empties the coin type instead
        // of going below zero.
        balance.value = Math.Max(0, balance.value + amount);
        GameEvents.UpgradeEvents.UpdateCoinValue?.Invoke(type);
        PersistCurrentState();
    }

    /// <summary>
    /// Sets a coin balance to an exact value.
    /// </summary>
    /// <param name="type">Coin type to update.</param>
    /// <param name="amount">Exact balance value.</param>
    public static void SetCoin(CoinType type, int amount)
    {
        if (!EnsureCurrentPlayerData() || type == CoinType.None)
        {
            return;
        }

        UnlockCoin(type);

        Balance balance = StateManager.PlayerData.Coins.FirstOrDefault(x => x.type == type);
        if (balance == null)
        {
            return;
        }

        balance.value = Mathf.Max(0, amount);
        GameEvents.UpgradeEvents.UpdateCoinValue?.Invoke(type);
        PersistCurrentState();
    }

    /// <summary>
    /// Unlocks a hero profile entry and optionally fills blessings.
    /// </summary>
    /// <param name="type">Hero type to unlock.</param>
    /// <param name="unlockBlessings">True when all blessing slots should be filled.</param>
    public static void UnlockHero(HeroType type, bool unlockBlessings = false)
    {
        if (!EnsureCurrentPlayerData() || type == HeroType.None)
        {
            return;
        }

        HeroData heroDefinition = StateManager.HeroesData.Heroes.FirstOrDefault(x => x.heroType == type);
        if (heroDefinition == null)
        {
            return;
        }

        PlayerHero playerHero = StateManager.PlayerData.Heroes.FirstOrDefault(x => x.heroType == type);
        if (playerHero == null)
        {
            playerHero = new PlayerHero
            {
                heroType = type,
                level = 1,
                blessings = new System.Collections.Generic.List<BlessingType>()
            };
            StateManager.PlayerData.Heroes.Add(playerHero);
            // OnHeroUnlocked fires only when a new hero entry was created, never for a hero the
            // profile already has.
            GameEvents.ProgressionEvents.OnHeroUnlocked?.Invoke(type);
        }

        if (unlockBlessings)
        {
            // Filled blessings replace the hero's current list, skipping None entries and repeated
            // types.
            playerHero.blessings = heroDefinition.blessings
                .Where(x => x.type != BlessingType.None)
                .Select(x => x.type)
                .Distinct()
                .ToList();
            // The level is one above the blessing count, so 3 blessings give level 4 and no
            // blessings still give level 1.
            playerHero.level = Mathf.Max(1, playerHero.blessings.Count + 1);
        }

        PersistCurrentState();
    }

    /// <summary>
    /// Unlocks the expedition feature for the current profile.
    /// </summary>
    public static void UnlockExpedition()
    {
        if (!EnsureCurrentPlayerData())
        {
            return;
        }

        SaveManager.UnlockExpedition(StateManager.PlayerData);
        PersistCurrentState();
    }

    /// <summary>
    /// Unlocks a player ability and optionally selects it.
    /// </summary>
    /// <param name="type">Ability type to unlock.</param>
    /// <param name="select">True when the ability should become the active ability.</param>
    public static void UnlockPlayerAbility(PlayerAbilityType type, bool select = false)
    {
        UnlockPlayerAbility(type, select, PlayerAbilitySlotType.Primary);
    }

    /// <summary>
    /// Unlocks a player ability and optionally selects it in the requested combat slot.
    /// </summary>
    /// <param name="type">Ability type to unlock.</param>
    /// <param name="select">True when the ability should become the active ability.</param>
    /// <param name="slotType">Combat slot to update when selecting.</param>
    public static void UnlockPlayerAbility(PlayerAbilityType type, bool select, PlayerAbilitySlotType slotType)
    {
        if (!EnsureCurrentPlayerData() || type == PlayerAbilityType.None)
        {
            return;
        }

        // The ability is unlocked whether or not it is selected; selection and the slot type only
        // matter when select is true.
        Utils.PlayerAbilities.PlayerAbilityExtension.UnlockAbility(type);

        if (select)
        {
            if (slotType == PlayerAbilitySlotType.Secondary && type != PlayerAbilityType.None)
            {
                // The secondary slot is opened before SelectAbility, so a selection aimed at that
                // slot does not target a locked slot.
                Utils.PlayerAbilities.PlayerAbilityExtension.UnlockSecondarySlot();
            }

            Utils.PlayerAbilities.PlayerAbilityExtension.SelectAbility(type, slotType);
        }

        PersistCurrentState();
    }

    /// <summary>
    /// Selects an already unlocked player ability.
    /// </summary>
    /// <param name="type">Ability type to select.</param>
    public static void SelectPlayerAbility(PlayerAbilityType type)
    {
        SelectPlayerAbility(type, PlayerAbilitySlotType.Primary);
    }

    /// <summary>
    /// Selects an already unlocked player ability in a specific combat slot.
    /// </summary>
    /// <param name="type">Ability type to select.</param>
    /// <param name="slotType">Combat slot to update.</param>
    public static void SelectPlayerAbility(PlayerAbilityType type, PlayerAbilitySlotType slotType)
    {
        if (!EnsureCurrentPlayerData())
        {
            return;
        }

        // None passes through to SelectAbility without an unlock, which lets this method clear a
        // slot as well as fill it.
        if (type != PlayerAbilityType.None && !Utils.PlayerAbilities.PlayerAbilityExtension.HasAbility(type))
        {
            UnlockPlayerAbility(type, select: false);
        }

        if (slotType == PlayerAbilitySlotType.Secondary && type != PlayerAbilityType.None)
        {
            Utils.PlayerAbilities.PlayerAbilityExtension.UnlockSecondarySlot();
        }

        Utils.PlayerAbilities.PlayerAbilityExtension.SelectAbility(type, slotType);
        PersistCurrentState();
    }

    /// <summary>
    /// Unlocks the secondary combat ability slot and refreshes open views.
    /// </summary>
    public static void UnlockSecondaryPlayerAbilitySlot()
    {
        if (!EnsureCurrentPlayerData())
        {
            return;
        }

        Utils.PlayerAbilities.PlayerAbilityExtension.UnlockSecondarySlot();
        PersistCurrentState();
    }

    /// <summary>
    /// Ensures the requested number of expedition party slots exist, clamped to the supported maximum.
    /// </summary>
    /// <param name="slotCount">Required visible party slot count.</param>
    public static void EnsurePartySlots(int slotCount)
    {
        if (!EnsureCurrentPlayerData())
        {
            return;
        }

        // The request is clamped to 0..MaxPartySlotCount, and slots are only ever added, so a
        // smaller count never removes existing slots.
        int targetSlotCount = Mathf.Clamp(slotCount, 0, GuildExtension.MaxPartySlotCount);
        while (StateManager.PlayerData.Party.Count < targetSlotCount)
        {
            StateManager.PlayerData.Party.Add(HeroType.None);
        }

        PersistCurrentState();
    }

    /// <summary>
    /// Assigns a hero to the requested expedition slot, creating the required slots and unlocking the hero when needed.
    /// </summary>
    /// <param name="type">Hero type to assign. None clears the slot.</param>
    /// <param name="slotIndex">Zero-based expedition slot index.</param>
    /// <remarks>
    /// Prefer UI selection and confirmation flow for normal feature testing.
    /// This helper is intended for sandbox shortcuts and smoke tests.
    /// </remarks>
    public static void AssignHeroToParty(HeroType type, int slotIndex)
    {
        if (!EnsureCurrentPlayerData() || slotIndex < 0)
        {
            return;
        }

        // Grows the party so slotIndex is a valid index; an index at or beyond MaxPartySlotCount
        // is clamped there and the assignment below can then fail on the index.
        EnsurePartySlots(slotIndex + 1);

        if (type != HeroType.None)
        {
            // Assigning a hero unlocks it first so the party never names a hero missing from the
            // profile; None skips this and just clears the slot.
            UnlockHero(type);
        }

        StateManager.PlayerData.Party[slotIndex] = type;
        PersistCurrentState();
    }

    /// <summary>
    /// Sets the currently active room, unlocking it first when needed.
    /// </summary>
    /// <param name="type">Room type to activate.</param>
    /// <param name="save">True when the change should be persisted immediately.</param>
    public static void SetActiveRoom(DungeonRoomType type, bool save = true)
    {
        if (!EnsureCurrentPlayerData() || type == DungeonRoomType.None)
        {
            return;
        }

        bool hasRoom = StateManager.PlayerData.Rooms.Any(x => x.type == type);
        if (!hasRoom)
        {
            // UnlockRoom persists by itself, so a room unlocked here is saved even when save is
            // false.
            UnlockRoom(type);
        }

        StateManager.PlayerData.RoomType = type;
        // The music room follows the active room, so the soundtrack matches the room that becomes
        // active.
        StateManager.PlayerData.LastMusicRoom = type;

        if (save)
        {
            PersistCurrentState();
        }
    }

    /// <summary>
    /// Sets the currently equipped weapon and unlocks it first when needed.
    /// </summary>
    /// <param name="type">Weapon type to equip.</param>
    /// <param name="save">True when the change should be persisted immediately.</param>
    public static void SetEquippedWeapon(WeaponType type, bool save = true)
    {
        if (!EnsureCurrentPlayerData() || type == WeaponType.None || type == WeaponType.LightningSkill)
        {
            return;
        }

        if (!StateManager.PlayerData.Weapons.Contains(type))
        {
            // UnlockWeapon persists by itself, so a newly unlocked weapon is saved even when save
            // is false.
            UnlockWeapon(type);
        }

        StateManager.PlayerData.Weapon = type;
        GameEvents.UpgradeEvents.EquipWeapon?.Invoke(type);

        if (save)
        {
            PersistCurrentState();
        }
    }

    /// <summary>
    /// Saves the current player profile and refreshes the open sandbox views.
    /// </summary>
    public static void PersistCurrentState()
    {
        if (!EnsureCurrentPlayerData())
        {
            return;
        }

        // Codex discoveries are reconciled before every save, keeping them in step with each
        // single unlock as well as with Apply.
        StatisticsExtension.ReconcileCodexDiscoveries(StateManager.PlayerData);
        SaveManager.Save();
        SandboxUiRefreshService.RefreshOpenViews();
    }

    private static PlayerData CreateFreshPlayerData(SettingsData settingsCopy)
    {
        // A new PlayerData is passed in for SaveManager to fill, and the flag passed is false.
        PlayerData playerData = SaveManager.CreatePlayerData(new PlayerData(), false);
        if (settingsCopy != null)
        {
            playerData.settingsData = settingsCopy;
        }

        // The fresh profile is stamped with the running application's version string.
        playerData.ApplicationVersion = Application.version;
        return playerData;
    }

    private static SettingsData CloneSettings(SettingsData settings)
    {
        if (settings == null)
        {
            return null;
        }

        // Only these settings fields are copied into the new instance; any other settings field
        // starts at its default in the fresh profile.
        return new SettingsData
        {
            languageCode = settings.languageCode,
            IsFullscreen = settings.IsFullscreen,
            IsVsync = settings.IsVsync,
            resolution = settings.resolution,
            Volume_Gameplay = settings.Volume_Gameplay,
            Volume_Music = settings.Volume_Music,
            IsMuted = settings.IsMuted,
            IsAutoUseAbilitiesEnabled = settings.IsAutoUseAbilitiesEnabled
        };
    }

    private static void UnlockAllCoinTypes(PlayerData playerData, int amount)
    {
        foreach (CoinType type in Enum.GetValues(typeof(CoinType)))
        {
            if (type == CoinType.None)
            {
                continue;
            }

            Balance balance = playerData.Coins.FirstOrDefault(x => x.type == type);
            if (balance == null)
            {
                balance = new Balance(type, 0);
                playerData.Coins.Add(balance);
            }

            // Every coin type is set to exactly the given amount, replacing higher balances too; a
            // negative amount becomes 0.
            balance.value = Mathf.Max(0, amount);
        }
    }

    private static void UnlockAllEnemies(PlayerData playerData)
    {
        foreach (Enemy enemy in StateManager.EnemyData.Enemies)
        {
            if (enemy == null || enemy.type == EnemyType.None)
            {
                continue;
            }

            if (playerData.Enemies.Any(x => x.type == enemy.type))
            {
                continue;
            }

            playerData.Enemies.Add(new PlayerEnemy(enemy.type, enemy.HP, enemy.defaultItemDrop));
        }
    }

    private static void UnlockAllItems(PlayerData playerData, int amount)
    {
        foreach (Item item in StateManager.ItemData.Items)
        {
            if (item == null || item.type == ItemType.None)
            {
                continue;
            }

            PlayerItem inventoryItem = playerData.Inventory.FirstOrDefault(x => x.type == item.type);
            if (inventoryItem == null)
            {
                inventoryItem = new PlayerItem
                {
                    type = item.type,
                    count = 0,
                    price = new Balance(item.defaultPrice.type, item.defaultPrice.value)
                };
                playerData.Inventory.Add(inventoryItem);
            }

            // Item counts only ever rise here: an existing count of 1500 stays when the amount is
            // 999, and a negative amount never lowers a count.
            inventoryItem.count = Mathf.Max(inventoryItem.count, Mathf.Max(0, amount));
        }
    }

    private static void UnlockAllWeapons(PlayerData playerData)
    {
        foreach (WeaponData weaponData in StateManager.WeaponsData.weapons)
        {
            if (weaponData == null || weaponData.weaponType == WeaponType.None || weaponData.weaponType == WeaponType.LightningSkill)
            {
                continue;
            }

            if (!playerData.Weapons.Contains(weaponData.weaponType))
            {
                playerData.Weapons.Add(weaponData.weaponType);
            }
        }
    }

    private static void UnlockAllRooms(PlayerData playerData, bool maxAllRoomLevels)
    {
        foreach (DungeonRoom room in StateManager.DungeonData.Rooms)
        {
            if (room == null || room.type == DungeonRoomType.None)
            {
                continue;
            }

            PlayerRoom playerRoom = playerData.Rooms.FirstOrDefault(x => x.type == room.type);
            if (playerRoom == null)
            {
                playerRoom = new PlayerRoom
                {
                    type = room.type,
                    EXP = new Experience(0, 0, room.type.GetRoomLevelRequirement(0)),
                    bonuses = new System.Collections.Generic.List<RoomBonusType>(),
                    ZoomLevel = 1
                };
                playerData.Rooms.Add(playerRoom);
            }

            if (maxAllRoomLevels)
            {
                // Mirrors MaxRoom, so the maximum level again equals the definition's bonus count
                // and repeated bonus types are granted once.
                playerRoom.EXP.level = room.bonuses.Count;
                playerRoom.EXP.currentXP = 0;
                playerRoom.EXP.nextLevelXP = room.type.GetRoomLevelRequirement(playerRoom.EXP.level);
                playerRoom.bonuses = room.bonuses.Select(x => x.type).Distinct().ToList();
            }
        }
    }

    private static void UnlockAllHeroes(PlayerData playerData, bool unlockBlessings)
    {
        foreach (HeroData heroData in StateManager.HeroesData.Heroes)
        {
            if (heroData == null || heroData.heroType == HeroType.None)
            {
                continue;
            }

            PlayerHero playerHero = playerData.Heroes.FirstOrDefault(x => x.heroType == heroData.heroType);
            if (playerHero == null)
            {
                playerHero = new PlayerHero
                {
                    heroType = heroData.heroType,
                    level = 1,
                    blessings = new System.Collections.Generic.List<BlessingType>()
                };
                playerData.Heroes.Add(playerHero);
            }

            if (unlockBlessings)
            {
                playerHero.blessings = heroData.blessings
                    .Where(x => x.type != BlessingType.None)
                    .Select(x => x.type)
                    .Distinct()
                    .ToList();
                playerHero.level = Mathf.Max(1, playerHero.blessings.Count + 1);
            }
        }

        // Up to three party slots are filled with the first heroes in profile order, overwriting
        // whatever those slots held; slots beyond three are left unchanged.
        int targetCount = Mathf.Min(3, playerData.Heroes.Count);
        while (playerData.Party.Count < targetCount)
        {
            playerData.Party.Add(HeroType.None);
        }

        for (int i = 0; i < targetCount; i++)
        {
            playerData.Party[i] = playerData.Heroes[i].heroType;
        }
    }

    private static void UnlockAllPlayerAbilities(PlayerData playerData)
    {
        // Creates the ability list before the data check below returns early, so a profile with no
        // ability data still ends with an empty, non-null list.
        EnsurePlayerAbilityList(playerData);

        if (StateManager.PlayerAbilityData?.abilities == null)
        {
            return;
        }

        foreach (PlayerAbility ability in StateManager.PlayerAbilityData.abilities)
        {
            if (ability == null || ability.type == PlayerAbilityType.None)
            {
                continue;
            }

            if (!playerData.PlayerAbilities.Contains(ability.type))
            {
                playerData.PlayerAbilities.Add(ability.type);
            }
        }

        // A selection is made only when none exists, picking the first unlocked ability, so an
        // existing choice survives.
        if (playerData.SelectedPlayerAbility == PlayerAbilityType.None && playerData.PlayerAbilities.Count > 0)
        {
            playerData.SelectedPlayerAbility = playerData.PlayerAbilities[0];
        }
    }

    private static void SetActiveSelections(PlayerData playerData, TestEnvironmentOptions options)
    {
        // Preferred choices are honoured only when the profile owns them; otherwise the first
        // owned entry is used.
        WeaponType weapon = ResolveWeapon(playerData, options.equippedWeapon);
        DungeonRoomType room = ResolveRoom(playerData, options.activeRoom);

        playerData.Weapon = weapon;
        playerData.RoomType = room;
        playerData.LastMusicRoom = room;
    }

    private static WeaponType ResolveWeapon(PlayerData playerData, WeaponType preferredWeapon) {
        if (preferredWeapon != WeaponType.None && playerData.Weapons.Contains(preferredWeapon))
        {
            return preferredWeapon;
        }

        // With no owned weapon this yields the enum default value.
        return playerData.Weapons.FirstOrDefault(x => x != WeaponType.None);
    }

    private static DungeonRoomType ResolveRoom(PlayerData playerData, DungeonRoomType preferredRoom)
    {
        if (preferredRoom != DungeonRoomType.None && playerData.Rooms.Any(x => x.type == preferredRoom))
        {
            return preferredRoom;
        }

        // With no owned room this yields the enum default value.
        return playerData.Rooms.Select(x => x.type).FirstOrDefault(x => x != DungeonRoomType.None);
    }

    /// <summary>
    /// Every public helper goes through this check, so none of them touches the profile outside
    /// sandbox builds, and a missing profile is created on demand.
    /// </summary>
    private static bool EnsureCurrentPlayerData()
    {
        if (!CanApplyInCurrentBuild())
        {
            Debug.LogWarning("Sandbox tools are disabled for this build.");
            return false;
        }

        if (StateManager.PlayerData != null)
        {
            return true;
        }

        // A profile created on demand gets the same popup closing and skill tree and upgrade popup
        // reshaping that Apply runs for a fresh profile.
        StateManager.PlayerData = CreateFreshPlayerData(CloneSettings(StateManager.PlayerData?.settingsData));
        Viewers.CloseAllActivePopupsImmediately();
        Utils.Ascension.AscensionExtension.ApplySkillTreeShape();
        Utils.Ascension.AscensionExtension.ApplyUpgradePopupShape();
        return StateManager.PlayerData != null;
    }

    private static void EnsurePlayerAbilityList(PlayerData playerData)
    {
        if (playerData.PlayerAbilities != null)
        {
            return;
        }

        playerData.PlayerAbilities = new System.Collections.Generic.List<PlayerAbilityType>();
    }
}
