/*
 * Upgrades a loaded PlayerData save in place so that older save layouts match what the current
 * build expects. Migrate reads the stored version once and runs the MigrateTo steps in ascending
 * order, each gated by IsLowerVersion. Most steps only log, while a few rewrite heroes, settings
 * or the whole record. Version strings are compared as whole numbers made by removing their dots.
 * After the chain, the save is stamped with the running build's version, so a later call with the
 * same data runs no steps until the build version rises.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using UnityEngine;

public class VersionMigrator : MonoBehaviour
{
    /// <summary>
    /// Every gate compares against the same original oldV, so the steps add up: a save at "1.0.8"
    /// runs only 1.0.9 and the 1.1.x steps, while a save with no version runs all fourteen. Returns
    /// quietly on null input, leaving nothing stamped.
    /// </summary>
    public static void Migrate(PlayerData playerData)
    {
        if (playerData == null) return;
        // A missing or empty version is treated as "0.0.0", which becomes 0 and is lower than
        // every target, so the oldest saves get the full chain.
        string oldV = string.IsNullOrEmpty(playerData.ApplicationVersion) ? "0.0.0" : playerData.ApplicationVersion;

        // The order of these calls matters because later steps build on earlier results, for
        // example 1.0.9 adds to the resetCount that 1.0.3 sets.
        if (IsLowerVersion(oldV, "1.0.0")) MigrateTo_1_0_0(playerData);
        if (IsLowerVersion(oldV, "1.0.1")) MigrateTo_1_0_1(playerData);
        if (IsLowerVersion(oldV, "1.0.2")) MigrateTo_1_0_2(playerData);
        if (IsLowerVersion(oldV, "1.0.3")) MigrateTo_1_0_3(playerData);
        if (IsLowerVersion(oldV, "1.0.4")) MigrateTo_1_0_4(playerData);
        if (IsLowerVersion(oldV, "1.0.5")) MigrateTo_1_0_5(playerData);
        if (IsLowerVersion(oldV, "1.0.6")) MigrateTo_1_0_6(playerData);
        if (IsLowerVersion(oldV, "1.0.7")) MigrateTo_1_0_7(playerData);
        if (IsLowerVersion(oldV, "1.0.8")) MigrateTo_1_0_8(playerData);
        if (IsLowerVersion(oldV, "1.0.9")) MigrateTo_1_0_9(playerData);
        if (IsLowerVersion(oldV, "1.1.0")) MigrateTo_1_1_0(playerData);
        if (IsLowerVersion(oldV, "1.1.1")) MigrateTo_1_1_1(playerData);
        if (IsLowerVersion(oldV, "1.1.2")) MigrateTo_1_1_2(playerData);
        if (IsLowerVersion(oldV, "1.1.3")) MigrateTo_1_1_3(playerData);

        // This is the only place the version is written after the steps run. A save whose version
        // fails to parse skips every step but is still stamped here.
        playerData.ApplicationVersion = Application.version;
    }

    static void MigrateTo_1_0_0(PlayerData playerData)
    {
        Debug.Log("Migrating save → 1.0.0");

        // Saves from before 1.0.0 are marked as having finished the tutorial.
        playerData.isTutorialDone = true;
    }

    static void MigrateTo_1_0_1(PlayerData playerData)
    {
        Debug.Log("Migrating save → 1.0.1");

    }

    static void MigrateTo_1_0_2(PlayerData playerData)
    {
        Debug.Log("Migrating save → 1.0.2");

    }

    static void MigrateTo_1_0_3(PlayerData playerData)
    {
        Debug.Log("Migrating save → 1.0.3");


        // Each hero is rebuilt from scratch into a fresh PlayerHero. Only heroType, blessings and
        // level carry over, and any other hero fields keep their constructor defaults.
        List<PlayerHero> migratedHeroes = new List<PlayerHero>();
        // Reads from a clone made by ClonePlayerHero rather than from the live Heroes list, which
        // is replaced at the end of this step.
        List<PlayerHero> sourceHeroes = playerData.Heroes.ClonePlayerHero();
        for (int i = 0; i < sourceHeroes.Count; i++)
        {

            PlayerHero hero = new PlayerHero();
            hero.blessings = new List<BlessingType>();
            hero.heroType = sourceHeroes[i].heroType;


            for (int j = 0; j < sourceHeroes[i].blessings.Count; j++)
            {
                hero.blessings.Add(sourceHeroes[i].blessings[j]);
            }
            hero.level = sourceHeroes[i].level;
            // Every migrated hero starts with 3 resets. If the save also runs 1.0.9, that step
            // adds 3 more, so a save at "1.0.2" ends with 6.
            hero.resetCount = 3;
            migratedHeroes.Add(hero);

        }

        playerData.Heroes =migratedHeroes;


        // Saves in the middle of the chain, before later steps run and before Migrate writes the
        // new version stamp.
        SaveManager.Save();


    }

    static void MigrateTo_1_0_4(PlayerData playerData)
    {
        Debug.Log("Migrating save → 1.0.4");

        // Copies the old settings first, then replaces the object with a new SettingsData. Only
        // the fields listed below carry over, and every other setting takes its default.
        SettingsData settingsData = playerData.settingsData.CloneSettingsData();

        playerData.settingsData = new SettingsData();

        playerData.settingsData.languageCode = settingsData.languageCode;
        playerData.settingsData.IsFullscreen = settingsData.IsFullscreen;
        playerData.settingsData.IsVsync = settingsData.IsVsync;
        playerData.settingsData.resolution = settingsData.resolution;
        playerData.settingsData.Volume_Gameplay = settingsData.Volume_Gameplay;
        playerData.settingsData.Volume_Music = settingsData.Volume_Music;
        playerData.settingsData.IsMuted = settingsData.IsMuted;
        playerData.settingsData.IsAutoUseAbilitiesEnabled = settingsData.IsAutoUseAbilitiesEnabled;
        // Auto play is forced off for every migrated save, whatever it was before.
        playerData.settingsData.IsAutoPlay = false;

        SaveManager.Save();

    }

    static void MigrateTo_1_0_5(PlayerData playerData)
    {
        Debug.Log("Migrating save → 1.0.5");

    }
    static void MigrateTo_1_0_6(PlayerData playerData)
    {
        Debug.Log("Migrating save → 1.0.6");
    }
    
    static void MigrateTo_1_0_7(PlayerData playerData)
    {
        Debug.Log("Migrating save → 1.0.7");
        
    }
    
    static void MigrateTo_1_0_8(PlayerData playerData)
    {
        Debug.Log("Migrating save → 1.0.8");
    }

    static void MigrateTo_1_0_9(PlayerData playerData)
    {
        Debug.Log("Migrating save → 1.0.9");

        for (int i = 0; i < playerData.Heroes.Count; i++)
        {

            // Adds to the existing count rather than setting it, so each hero gains 3 resets on
            // top of what it had.
            playerData.Heroes[i].resetCount += 3;
        }


    }

    static void MigrateTo_1_1_0(PlayerData playerData)
    {
        Debug.Log("Migrating save → 1.1.0");

        // v1.0.9 payload'ı derin-kopyala.
        PlayerData legacy = playerData.Clone();

        // Yeni şemanın boş iskeletini oluştur.
        PlayerData rebuilt = new PlayerData();

        // ==== A) Saf aktarım — tüm önceki durum alanları değişmedi ====
        rebuilt.ApplicationVersion = legacy.ApplicationVersion;
        // Settings, Weapon, Expedition and the other non-list values are assigned by reference
        // from the clone. Lists go through CopyList so that a missing list becomes an empty one.
        rebuilt.settingsData = legacy.settingsData;
        rebuilt.Weapon = legacy.Weapon;
        rebuilt.SelectedPlayerAbility = legacy.SelectedPlayerAbility;
        rebuilt.SelectedSecondaryPlayerAbility = legacy.SelectedSecondaryPlayerAbility;
        rebuilt.HasSecondaryPlayerAbilitySlot = legacy.HasSecondaryPlayerAbilitySlot;
        rebuilt.RoomType = legacy.RoomType;
        rebuilt.PlayerTutorials = CopyList(legacy.PlayerTutorials);
        rebuilt.Skills = CopyList(legacy.Skills);
        rebuilt.AscensionNodes = CopyList(legacy.AscensionNodes);
        rebuilt.AscensionValues = CopyList(legacy.AscensionValues);
        rebuilt.AscensionCount = legacy.AscensionCount;
        rebuilt.PlayerAbilities = CopyList(legacy.PlayerAbilities);
        rebuilt.Weapons = CopyList(legacy.Weapons);
        rebuilt.SharedValues = CopyList(legacy.SharedValues);
        rebuilt.Heroes = CopyList(legacy.Heroes);
        rebuilt.Party = CopyList(legacy.Party);
        rebuilt.Enemies = CopyList(legacy.Enemies);
        rebuilt.Coins = CopyList(legacy.Coins);
        rebuilt.CoinSessionHighScores = CopyList(legacy.CoinSessionHighScores);
        // A missing statistics object is replaced by a new one so later code finds a value here.
        rebuilt.Statistics = legacy.Statistics ?? new PlayerStatistics();
        rebuilt.BestSkeletonsKilled = legacy.BestSkeletonsKilled;
        rebuilt.BestGatheredEXP = legacy.BestGatheredEXP;
        rebuilt.Rooms = CopyList(legacy.Rooms);
        rebuilt.Inventory = CopyList(legacy.Inventory);
        rebuilt.XP = legacy.XP;
        rebuilt.Expedition = legacy.Expedition;
        rebuilt.isDemoCompleted = legacy.isDemoCompleted;
        rebuilt.isTutorialDone = legacy.isTutorialDone;

        // ==== B) Yeni alanlar — legacy harita/bool alanları ====
        rebuilt.EndingSequenceCompleted = legacy.EndingSequenceCompleted;
        rebuilt.PendingBossTier = legacy.PendingBossTier;
        rebuilt.BossTier1Completed = legacy.BossTier1Completed;
        rebuilt.BossTier2Completed = legacy.BossTier2Completed;
        rebuilt.LastMusicRoom = legacy.LastMusicRoom;

        // ==== C) Codex backfill — mevcut koleksiyonlardaki benzersiz değerler ====
        rebuilt.Codex = new CodexDiscoveries();
        // The Codex is filled from what the save already holds, with duplicates removed. For
        // example, heroes of types A, A, B give a Heroes entry of A, B. These reads cannot meet
        // null lists because the lists above came through CopyList.
        rebuilt.Codex.Heroes = rebuilt.Heroes.Select(x => x.heroType).Distinct().ToList();
        rebuilt.Codex.Enemies = rebuilt.Enemies.Select(x => x.type).Distinct().ToList();
        rebuilt.Codex.Rooms = rebuilt.Rooms.Select(x => x.type).Distinct().ToList();
        rebuilt.Codex.Coins = rebuilt.Coins.Select(x => x.type).Distinct().ToList();
        // None is left out so that an empty ability slot is not recorded as a discovered ability.
        rebuilt.Codex.Abilities = rebuilt.PlayerAbilities.Where(x => x != PlayerAbilityType.None).Distinct().ToList();
        rebuilt.Codex.Weapons = rebuilt.Weapons.Distinct().ToList();

        // Writes the rebuilt values back into the same instance instead of returning a new object,
        // because the caller keeps its reference to playerData.
        ApplyRebuiltPlayerData(playerData, rebuilt);
    }
    static void MigrateTo_1_1_1(PlayerData playerData)
    {
        Debug.Log("Migrating save → 1.1.1");
    }

    static void MigrateTo_1_1_2(PlayerData playerData)
    {
        Debug.Log("Migrating save → 1.1.2");
    }
    
    static void MigrateTo_1_1_3(PlayerData playerData)
    {
        Debug.Log("Migrating save → 1.1.3");
    }
    
    /// <summary>
    /// Returns a new list holding the same elements, so items that are reference types are shared
    /// and not duplicated. A null source gives an empty list.
    /// </summary>
    static List<T> CopyList<T>(List<T> source)
    {
        return source == null ? new List<T>() : new List<T>(source);
    }

    /// <summary>
    /// Copies each field listed here from newData onto playerData. Any PlayerData field not named
    /// here keeps its previous value.
    /// </summary>
    static void ApplyRebuiltPlayerData(PlayerData playerData, PlayerData newData)
    {
        playerData.ApplicationVersion = newData.ApplicationVersion;
        playerData.settingsData = newData.settingsData;
        playerData.Weapon = newData.Weapon;
        playerData.SelectedPlayerAbility = newData.SelectedPlayerAbility;
        playerData.SelectedSecondaryPlayerAbility = newData.SelectedSecondaryPlayerAbility;
        playerData.HasSecondaryPlayerAbilitySlot = newData.HasSecondaryPlayerAbilitySlot;
        playerData.RoomType = newData.RoomType;
        playerData.PlayerTutorials = newData.PlayerTutorials;
        playerData.Skills = newData.Skills;
        playerData.AscensionNodes = newData.AscensionNodes;
        playerData.AscensionValues = newData.AscensionValues;
        playerData.AscensionCount = newData.AscensionCount;
        playerData.PlayerAbilities = newData.PlayerAbilities;
        playerData.Weapons = newData.Weapons;
        playerData.SharedValues = newData.SharedValues;
        playerData.Heroes = newData.Heroes;
        playerData.Party = newData.Party;
        playerData.Enemies = newData.Enemies;
        playerData.Coins = newData.Coins;
        playerData.CoinSessionHighScores = newData.CoinSessionHighScores;
        playerData.Statistics = newData.Statistics;
        playerData.BestSkeletonsKilled = newData.BestSkeletonsKilled;
        playerData.BestGatheredEXP = newData.BestGatheredEXP;
        playerData.Rooms = newData.Rooms;
        playerData.Inventory = newData.Inventory;
        playerData.XP = newData.XP;
        playerData.Expedition = newData.Expedition;
        playerData.isDemoCompleted = newData.isDemoCompleted;
        playerData.isTutorialDone = newData.isTutorialDone;
        playerData.EndingSequenceCompleted = newData.EndingSequenceCompleted;
        playerData.PendingBossTier = newData.PendingBossTier;
        playerData.BossTier1Completed = newData.BossTier1Completed;
        playerData.BossTier2Completed = newData.BossTier2Completed;
        playerData.LastMusicRoom = newData.LastMusicRoom;
        playerData.Codex = newData.Codex;
    }

    /// <summary>
    /// Returns true only when oldV is strictly lower. For example, "1.0.3" gives 103 and "1.0.4"
    /// gives 104, so the 1.0.4 step runs. Equal versions return false.
    /// </summary>
    static bool IsLowerVersion(string oldV, string targetV)
    {
        try
        {
            int oldNumeric = ToNumericVersion(oldV);
            int targetNumeric = ToNumericVersion(targetV);
            return oldNumeric < targetNumeric;
        }
        catch (Exception ex)
        {
            Debug.LogError("Version format hatası: " + ex.Message);
            // Any parse failure counts as "not lower", so that step is skipped instead of stopping
            // the chain.
            return false;
        }
    }

    /// <summary>
    /// Drops every dot and reads the remaining characters as one integer. For example, "1.1.3"
    /// becomes "113", which is 113.
    /// </summary>
    public static int ToNumericVersion(string version)
    {
        string numericString = "";
        foreach (char c in version)
        {
            if (c != '.')
                numericString += c;
        }
        // int.Parse throws on an empty result or on any character other than a digit.
        // IsLowerVersion catches this and logs it.
        return int.Parse(numericString);
    }
}
