/*
 * Handles guild and room levelling, both stored in StateManager. The guild's XP requirement
 * follows a power curve up to level 39 and then grows by a fixed step per level, up to level 120.
 * Each room's requirement comes from a fixed table, and its maximum level is the number of bonuses
 * its dungeon definition lists. In both systems XP is added first and LevelUp then runs in a loop
 * while the current XP covers the requirement. Each level-up subtracts the requirement, so
 * leftover XP carries over, and it pays a reward: guild tokens for the guild, or the bonus at that
 * level's index for a room. The stored nextLevelXP is recomputed on every read, so a stale saved
 * value corrects itself.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Utils.Coins;

namespace Utils.Progression
{
    public static class LevelExtension
    {
        public const int MaxGuildLevel = 120;
        private const float GuildXPRequirementMultiplier = 0.95f;
        private const int GuildLinearCurveStartLevel = 40;
        private const int GuildLinearRequirementStep = 55000;

        /// <summary>
        /// Returns 0 at the cap, and the level-up loops treat that as "stop". From level 40 on, the
        /// requirement is the level-39 value plus 55000 for each level past 39. For example, level
        /// 41 needs the level-39 value plus 110000, rounded to a multiple of 10.
        /// </summary>
        public static int GetGuildLevelRequirement(int currentLevel)
        {
            if (currentLevel >= MaxGuildLevel)
            {
                return 0;
            }

            if (currentLevel >= GuildLinearCurveStartLevel)
            {
                var baseRequirement = GetEarlyGuildLevelRequirement(GuildLinearCurveStartLevel - 1);
                var levelsPastLinearStart = currentLevel - (GuildLinearCurveStartLevel - 1);
                return RoundToStep(baseRequirement + (GuildLinearRequirementStep * levelsPastLinearStart), 10);
            }

            return GetEarlyGuildLevelRequirement(currentLevel);
        }

        /// <summary>
        /// Uses round(0.95 × (100 + 20 × (level+1)^3.05)) to the nearest 10. Level 0 gives 0.95 ×
        /// 120 = 114, which becomes 110. Level 1 gives 0.95 × (100 + 20 × 2^3.05) ≈ 252.4, which
        /// becomes 250. Negative levels are treated as level 0.
        /// </summary>
        private static int GetEarlyGuildLevelRequirement(int currentLevel)
        {
            var oneBasedLevel = Mathf.Max(1, currentLevel + 1);
            return RoundToStep((100f + (20f * Mathf.Pow(oneBasedLevel, 3.05f))) * GuildXPRequirementMultiplier, 10);
        }

        public static void SetLevel(int level)
        {
            StateManager.PlayerData.XP.level = Mathf.Clamp(level, 0, MaxGuildLevel);
        }

        public static int GetLevel()
        {
            return StateManager.PlayerData.XP.level;
        }

        public static void SetCurrentXP(int exp)
        {
            StateManager.PlayerData.XP.currentXP = exp;
        }

        public static int GetCurrentXP()
        {
            return StateManager.PlayerData.XP.currentXP;
        }

        public static void SetNextLevelEXP()
        {
            StateManager.PlayerData.XP.nextLevelXP = GetGuildLevelRequirement(GetLevel());
        }

        /// <summary>
        /// Recomputing here keeps the saved nextLevelXP in line with the current formula and level.
        /// </summary>
        public static int GetNextLevelXP()
        {
            var next = GetGuildLevelRequirement(GetLevel());
            if (StateManager.PlayerData.XP.nextLevelXP != next)
            {
                StateManager.PlayerData.XP.nextLevelXP = next;
            }
            return StateManager.PlayerData.XP.nextLevelXP;
        }

        public static int GetKillXP()
        {
            // The float shared value is cast to int, which drops any fraction.
            return (int)StateManager.PlayerData.SharedValues.FirstOrDefault(x => x.type == SharedValueType.KillXP).value;
        }

        public static void AddKillXP()
        {
            // A running session's KillXP takes priority. Outside a session, the player's shared
            // KillXP value is used.
            float baseValue = StateManager.SessionData?.Values.KillXP ?? GetKillXP();
            float modifiedValue = baseValue;

            if (RollDoubleXP())
            {
                modifiedValue *= 2f;
            }

            // The fractional part is carried between kills, but only within a session. For
            // example, 2.5 XP per kill awards 2 and then 3 (2.5 + 0.5). Without a session the
            // fraction is dropped.
            if (StateManager.SessionData != null)
            {
                modifiedValue += StateManager.SessionData.PendingFractionalEXP;
                StateManager.SessionData.PendingFractionalEXP = modifiedValue - Mathf.Floor(modifiedValue);
            }

            var value = Mathf.FloorToInt(modifiedValue);
            AddGuildXP(value);

            // Fires with the floored amount even when AddGuildXP ignores it at the level cap.
            GameEvents.GameplayEvents.SessionXPGained?.Invoke(value);
        }

        private static bool RollDoubleXP()
        {
            float chance = StateManager.PlayerData?.SharedValues?
                .FirstOrDefault(x => x.type == SharedValueType.DoubleXPChance)?
                .value ?? 0f;
            if (chance <= 0f)
            {
                return false;
            }

            // DoubleXPChance is a percent. For example, 25 doubles the XP on about a quarter of
            // kills. Values above 100 act as 100.
            return Random.Range(0f, 100f) < Mathf.Clamp(chance, 0f, 100f);
        }

        public static void AddExpeditionXP(float percent, int killCount)
        {
            if (percent <= 0f || killCount <= 0)
            {
                return;
            }

            // Awards percent of the current level's requirement for each kill, with a minimum of
            // 1. For example, a requirement of 250 at 2% for 3 kills gives 15.
            var value = Mathf.Max(1, Mathf.RoundToInt(GetNextLevelXP() * (percent / 100f) * killCount));
            if (value <= 0)
            {
                return;
            }

            AddGuildXP(value);
        }

        private static void AddGuildXP(int value)
        {
            if (value <= 0 || GetLevel() >= MaxGuildLevel)
            {
                return;
            }

            SetCurrentXP(GetCurrentXP() + value);
            GameEvents.ProgressionEvents.GuildXPGained?.Invoke(value);

            // Several levels can be gained from one award. The check that the requirement is above
            // 0 keeps the loop from spinning once the requirement becomes 0.
            while (GetLevel() < MaxGuildLevel && GetNextLevelXP() > 0 && GetCurrentXP() >= GetNextLevelXP())
            {
                LevelUp();
            }
        }

        public static void LevelUp()
        {
            if (GetLevel() >= MaxGuildLevel)
            {
                return;
            }

            int next = GetNextLevelXP();
            // Subtracting the requirement instead of resetting keeps any overflow for the next
            // level.
            SetCurrentXP(GetCurrentXP() - next);
            SetLevel(GetLevel() + 1);
            // Adds one GuildToken per level. If GuildToken is not unlocked, SetCoinBalance ignores
            // the write, but the statistic is still recorded.
            CoinExtension.SetCoinBalance(CoinType.GuildToken, CoinExtension.GetCoinValue(CoinType.GuildToken) + 1);
            StatisticsExtension.RegisterCoinCollected(CoinType.GuildToken, 1);
            if (Utils.Ascension.AscensionExtension.IsPurchased(AscensionNodeType.GuildFavor))
            {
                var favorValues = Utils.Ascension.AscensionExtension.GetNode(AscensionNodeType.GuildFavor)?.values;
                // GuildFavor values are read as [tokens, interval]. With {3, 10}, levels 10, 20,
                // 30 and so on each add 3 more tokens. A missing or non-positive value turns the
                // bonus off.
                int levelInterval = favorValues != null && favorValues.Length > 1 ? Mathf.RoundToInt(favorValues[1]) : 0;
                int tokenBonus = favorValues != null && favorValues.Length > 0 ? Mathf.RoundToInt(favorValues[0]) : 0;
                if (levelInterval > 0 && tokenBonus > 0 && GetLevel() % levelInterval == 0)
                {
                    CoinExtension.SetCoinBalance(CoinType.GuildToken, CoinExtension.GetCoinValue(CoinType.GuildToken) + tokenBonus);
                    StatisticsExtension.RegisterCoinCollected(CoinType.GuildToken, tokenBonus);
                }
            }
            // At the cap, leftover XP is cleared, and the requirement refreshed below becomes 0.
            if (GetLevel() >= MaxGuildLevel)
            {
                SetCurrentXP(0);
            }
            SetNextLevelEXP();

            GameEvents.LevelUp?.Invoke();
        }

        /// <summary>
        /// Rounds to the nearest multiple of step, with a minimum of step. For example, 114 becomes
        /// 110 and 4 becomes 10.
        /// </summary>
        private static int RoundToStep(float value, int step)
        {
            return Mathf.Max(step, Mathf.RoundToInt(value / step) * step);
        }
    }

    public static class RoomLevelExtension
    {
        /// <summary>
        /// The XP needed to leave each level, indexed by the room's current level, starting from 0.
        /// </summary>
        private static readonly Dictionary<DungeonRoomType, int[]> RoomXPRequirements = new Dictionary<DungeonRoomType, int[]>
        {
            { DungeonRoomType.MossyAntechamber,    new[] { 255, 380, 535, 715, 915 } },
            { DungeonRoomType.RustyMines,          new[] { 1250, 1920, 2560, 3190, 3820 } },
            { DungeonRoomType.CrystalHollows,      new[] { 3080, 4630, 6160, 7695, 9240 } },
            { DungeonRoomType.BuriedCatacombs,     new[] { 4805, 7205, 9605, 12000, 14400 } },
            { DungeonRoomType.SwampedCrypt,        new[] { 7695, 11545, 15390, 19240, 23085 } },
            { DungeonRoomType.AltarOfAshes,        new[] { 10390, 15585, 20780, 25970, 31165 } },
            { DungeonRoomType.ObsidianCaverns,     new[] { 14965, 22445, 29925, 37405, 44885 } },
            { DungeonRoomType.SanctumOfTheDeadKing, new[] { 18705, 28055, 37405, 46760, 56110 } },
        };

        /// <summary>
        /// The maximum level is the number of bonuses in the room's dungeon definition. An unknown
        /// room gives 0, so its requirement is 0. For example, MossyAntechamber at level 2 with
        /// five bonuses needs 535. Rooms without a table, or levels past the table, fall back to
        /// 3000.
        /// </summary>
        public static int GetRoomLevelRequirement(this DungeonRoomType type, int currentLevel)
        {
            int maxLevel = StateManager.DungeonData?.Rooms?.FirstOrDefault(x => x.type == type)?.bonuses?.Count ?? 0;
            if (currentLevel >= maxLevel) return 0;
            if (RoomXPRequirements.TryGetValue(type, out int[] table) && currentLevel >= 0 && currentLevel < table.Length)
                return table[currentLevel];
            return 3000;
        }

        public static void UnlockRoom(DungeonRoomType type)
        {
            if (type == DungeonRoomType.None) return;
            if (StateManager.PlayerData.Rooms.Any(x => x.type == type)) return;

            var dungeonRoom = StateManager.DungeonData.Rooms.FirstOrDefault(r => r.type == type);
            if (dungeonRoom == null) return;

            PlayerRoom room = new PlayerRoom();
            room.type = type;
            // New rooms start at level 0 with no XP, and their first requirement is filled in
            // right away.
            room.EXP = new Experience(0, 0, GetRoomLevelRequirement(type, 0));
            room.bonuses = new List<RoomBonusType>();
            room.ZoomLevel = 1; // Default zoom level for new rooms

            // The event fires before the room is added to PlayerData.Rooms, so listeners that run
            // right away will not find it yet.
            GameEvents.UpgradeEvents.NewRoomUnlocked?.Invoke();
            StateManager.PlayerData.Rooms.Add(room);
            StatisticsExtension.DiscoverRoom(type);
            if (Utils.Ascension.AscensionExtension.IsPurchased(AscensionNodeType.VeteransGround))
            {
                // With VeteransGround, new rooms jump to level 2 and get the bonuses for levels 1
                // and 2, with no XP spent.
                ForceLevelTo(type, 2);
            }
        }

        public static bool HasRoom(this DungeonRoomType type)
        {
            return type != DungeonRoomType.None && StateManager.PlayerData?.Rooms != null && StateManager.PlayerData.Rooms.Any(x => x.type == type);
        }

        public static void SetLevel(DungeonRoomType type, int level)
        {
            var room = StateManager.PlayerData.Rooms.FirstOrDefault(x => x.type == type);
            if (room == null) return;
            room.EXP.level = level;
        }

        public static int GetLevel(this DungeonRoomType type)
        {
            return StateManager.PlayerData.Rooms.FirstOrDefault(x => x.type == type)?.EXP?.level ?? 0;
        }

        public static void SetCurrentXP(DungeonRoomType type, int exp)
        {
            var room = StateManager.PlayerData.Rooms.FirstOrDefault(x => x.type == type);
            if (room == null) return;
            room.EXP.currentXP = exp;
        }

        public static int GetCurrentXP(this DungeonRoomType type)
        {
            return StateManager.PlayerData.Rooms.FirstOrDefault(x => x.type == type)?.EXP?.currentXP ?? 0;
        }

        public static void SetNextLevelEXP(DungeonRoomType type)
        {
            var room = StateManager.PlayerData.Rooms.FirstOrDefault(x => x.type == type);
            if (room == null) return;
            room.EXP.nextLevelXP = GetRoomLevelRequirement(type, room.EXP.level);
        }

        /// <summary>
        /// Returns 0 for a room the player does not own. Otherwise it refreshes the stored
        /// requirement from the table.
        /// </summary>
        public static int GetNextLevelXP(this DungeonRoomType type)
        {
            var room = StateManager.PlayerData.Rooms.FirstOrDefault(x => x.type == type);
            if (room == null) return 0;
            var next = GetRoomLevelRequirement(type, room.EXP.level);
            if (room.EXP.nextLevelXP != next)
            {
                room.EXP.nextLevelXP = next;
            }
            return room.EXP.nextLevelXP;
        }

        /// <summary>
        /// Reads the value from the dungeon definition, whether or not the player has unlocked that
        /// bonus.
        /// </summary>
        public static float GetRoomBonusValue(this DungeonRoomType type, RoomBonusType bonus)
        {
            var room = StateManager.DungeonData.Rooms.FirstOrDefault(x => x.type == type);
            return room?.bonuses?.FirstOrDefault(x => x.type == bonus)?.value ?? 0f;
        }

        public static bool HasRoomBonus(this DungeonRoomType type, RoomBonusType bonus)
        {
            // Returns false for a room the player does not own.
            return StateManager.PlayerData.Rooms.FirstOrDefault(x => x.type == type)?.bonuses.Contains(bonus) ?? false;
        }

        public static float GetUnlockedRoomBonusValue(this DungeonRoomType type, RoomBonusType bonus)
        {
            return HasRoomBonus(type, bonus) ? GetRoomBonusValue(type, bonus) : 0f;
        }

        /// <summary>
        /// Counts the bonuses in the room's dungeon definition, which is the highest level a room
        /// can reach.
        /// </summary>
        public static int GetMaxLevel(DungeonRoomType type)
        {
            return StateManager.DungeonData.Rooms.FirstOrDefault(x => x.type == type).bonuses.Count;
        }

        public static bool IsMaxLevel(this DungeonRoomType type)
        {
            return GetLevel(type) >= GetMaxLevel(type);
        }

        public static void AddXP(this DungeonRoomType type, int amount)
        {
            if (IsMaxLevel(type)) return;

            float batCount = Utils.Skills.SkillExtension.GetSharedValue(SharedValueType.RoomBatCount)?.value ?? 0f;
            float batBonus = Utils.Skills.SkillExtension.GetSharedValue(SharedValueType.RoomBatBonus)?.value ?? 0f;
            // The bonus percent is the bat count times the bonus per bat. For example, 3 bats at 5
            // each gives 15%, so 100 XP becomes 115. The result is floored.
            float bonusPercent = Mathf.Max(0f, batCount) * Mathf.Max(0f, batBonus);
            amount = Mathf.FloorToInt(amount * (1f + (bonusPercent / 100f)));

            SetCurrentXP(type, GetCurrentXP(type) + amount);

            // Several levels can be gained in one call. Reaching the maximum level, or a
            // requirement of 0, ends the loop.
            while (!IsMaxLevel(type) && GetNextLevelXP(type) > 0 && GetCurrentXP(type) >= GetNextLevelXP(type))
            {
                LevelUp(type);
            }

            GameEvents.GameplayEvents.GainedRoomXP?.Invoke();
        }

        public static void AddExpeditionXP(DungeonRoomType type, float percent, int killCount)
        {
            if (type == DungeonRoomType.None || percent <= 0f || killCount <= 0 || IsMaxLevel(type))
            {
                return;
            }

            // Uses the same per-kill percent formula as the guild version, but based on this
            // room's current requirement.
            var value = Mathf.Max(1, Mathf.RoundToInt(GetNextLevelXP(type) * (percent / 100f) * killCount));
            if (value <= 0)
            {
                return;
            }

            AddXP(type, value);
        }

        public static void LevelUp(DungeonRoomType type)
        {
            if (IsMaxLevel(type)) return;

            int next = GetNextLevelXP(type);
            SetCurrentXP(type, GetCurrentXP(type) - next);

            int newLevel = GetLevel(type) + 1;
            SetLevel(type, newLevel);
            // Reaching level n grants the bonus at index n-1 of the dungeon definition.
            GrantBonus(type, newLevel);

            if (IsMaxLevel(type))
            {
                SetCurrentXP(type, 0);
            }
            SetNextLevelEXP(type);

            GameEvents.ProgressionEvents.RoomLevelUp?.Invoke(type);
        }

        /// <summary>
        /// Raises the level up to the lower of targetLevel and the room's maximum, and grants every
        /// bonus passed on the way. It always clears current XP and fires RoomLevelUp once, even
        /// when the level does not change.
        /// </summary>
        public static void ForceLevelTo(this DungeonRoomType type, int targetLevel)
        {
            var room = StateManager.PlayerData.Rooms.FirstOrDefault(x => x.type == type);
            if (room == null) return;

            int cap = Mathf.Min(targetLevel, GetMaxLevel(type));
            while (GetLevel(type) < cap)
            {
                int newLevel = GetLevel(type) + 1;
                SetLevel(type, newLevel);
                GrantBonus(type, newLevel);
            }

            SetCurrentXP(type, 0);
            SetNextLevelEXP(type);

            GameEvents.ProgressionEvents.RoomLevelUp?.Invoke(type);
        }

        /// <summary>
        /// Adds a bonus type only if it is not already in the list, so granting the same level
        /// twice leaves the list unchanged. Out-of-range levels are ignored.
        /// </summary>
        private static void GrantBonus(DungeonRoomType type, int level)
        {
            var dungeonRoom = StateManager.DungeonData.Rooms.FirstOrDefault(r => r.type == type);
            int bonusIndex = level - 1;
            if (bonusIndex < 0 || bonusIndex >= dungeonRoom.bonuses.Count)
                return;

            var playerRoom = StateManager.PlayerData.Rooms.FirstOrDefault(r => r.type == type);
            RoomBonusType bonusType = dungeonRoom.bonuses[bonusIndex].type;
            if (!playerRoom.bonuses.Contains(bonusType))
                playerRoom.bonuses.Add(bonusType);
        }
    }
}
