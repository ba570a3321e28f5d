/*
 * Links skill types to the player's saved progress in StateManager. Skill definitions are looked
 * up in the progression, combat and loot lists, and per-player PlayerSkill entries track level and
 * reveal state; level -1 means the skill is known but not bought. PurchaseSkill checks reveal
 * state and cost, raises the level and adds to any shared value. It then charges the cost and
 * hands off to OnSkillPurchase, which applies unlocks from the lookup tables or a switch before
 * the purchase event fires. The rest builds localized names and descriptions, falling back to
 * built-in text and padding format arguments so placeholders never throw.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Localization;
using UnityEngine.Localization.Settings;
using Utils.Coins;
using Utils.Extensions;
using Utils.PlayerAbilities;
using Utils.Progression;

namespace Utils.Skills {
    public static class SkillExtension {
        /// <summary>
        /// Each lookup table maps an unlock skill to the game element it opens; the keys in the
        /// five tables are all different, so TryHandleMappedUnlock matches at most one.
        /// </summary>
        private static readonly Dictionary<SkillType, DungeonRoomType> RoomUnlocks = new Dictionary<SkillType, DungeonRoomType> {
            { SkillType.UnlockRoom_RustyMines, DungeonRoomType.RustyMines },
            { SkillType.UnlockRoom_CrystalHollows, DungeonRoomType.CrystalHollows },
            { SkillType.UnlockRoom_BuriedCatacombs, DungeonRoomType.BuriedCatacombs },
            { SkillType.UnlockRoom_SwampedCrypt, DungeonRoomType.SwampedCrypt },
            { SkillType.UnlockRoom_AltarOfAshes, DungeonRoomType.AltarOfAshes },
            { SkillType.UnlockRoom_ObsidianCaverns, DungeonRoomType.ObsidianCaverns },
            { SkillType.UnlockRoom_SanctumOfTheDeadKing, DungeonRoomType.SanctumOfTheDeadKing }
        };
        private static readonly Dictionary<SkillType, EnemyType> EnemyUnlocks = new Dictionary<SkillType, EnemyType> {
            { SkillType.UnlockEnemy_Archer, EnemyType.Archer },
            { SkillType.UnlockEnemy_Brute, EnemyType.Brute },
            { SkillType.UnlockEnemy_Wizard, EnemyType.Wizard },
            { SkillType.UnlockEnemy_Berserker, EnemyType.Berserker },
            { SkillType.UnlockEnemy_DarkArcher, EnemyType.DarkArcher },
            { SkillType.UnlockEnemy_Knight, EnemyType.Knight },
            { SkillType.UnlockEnemy_Necromancer, EnemyType.Necromancer },
            { SkillType.UnlockEnemy_DeathLord, EnemyType.DeathLord }
        };
        private static readonly Dictionary<SkillType, HeroType> HeroUnlocks = new Dictionary<SkillType, HeroType> {
            { SkillType.UnlockHero_Barbarian, HeroType.Barbarian },
            { SkillType.UnlockHero_Shaman, HeroType.Shaman },
            { SkillType.UnlockHero_Ranger, HeroType.Ranger },
            { SkillType.UnlockHero_Paladin, HeroType.Paladin },
            { SkillType.UnlockHero_Pyromancer, HeroType.Pyromancer },
            { SkillType.UnlockHero_Crusader, HeroType.Crusader }
        };
        private static readonly Dictionary<SkillType, CoinType> CoinUnlocks = new Dictionary<SkillType, CoinType> {
            { SkillType.UnlockCoin_Silver, CoinType.Silver },
            { SkillType.UnlockCoin_Gold, CoinType.Gold },
            { SkillType.UnlockCoin_Emerald, CoinType.Emerald },
            { SkillType.UnlockCoin_Ruby, CoinType.Ruby },
            { SkillType.UnlockCoin_Diamond, CoinType.Diamond }
        };
        private static readonly Dictionary<SkillType, PlayerAbilityType> AbilityUnlocks = new Dictionary<SkillType, PlayerAbilityType> {
            { SkillType.UnlockAbility_Lightning, PlayerAbilityType.Lightning },
            { SkillType.UnlockAbility_FallenSwords, PlayerAbilityType.FallenSwords },
            { SkillType.UnlockAbility_ArrowRain, PlayerAbilityType.ArrowRain },
            { SkillType.UnlockAbility_Tornado, PlayerAbilityType.Tornado },
            { SkillType.UnlockAbility_Meteor, PlayerAbilityType.Meteor },
            { SkillType.UnlockAbility_WarHorn, PlayerAbilityType.WarHorn },
            { SkillType.UnlockAbility_Necromancy, PlayerAbilityType.Necromancy }
        };

        /// <summary>
        /// Searches the progression, combat and loot lists in that order and returns the first
        /// stored definition that matches. Only when no list contains the type does the result pass
        /// through CloneExtension.Clone.
        /// </summary>
        public static Skill GetSkill(this SkillType type) {
            Skill newSkill = new Skill();

            newSkill = StateManager.SkillTreeData.skillData.ProgressionSkills.FirstOrDefault(x => x.type == type);
            if (newSkill is not null) return newSkill;

            newSkill = StateManager.SkillTreeData.skillData.CombatSkills.FirstOrDefault(x => x.type == type);
            if (newSkill is not null) return newSkill;

            newSkill = StateManager.SkillTreeData.skillData.LootSkills.FirstOrDefault(x => x.type == type);
            if (newSkill is not null) return newSkill;

            return CloneExtension.Clone(newSkill);
        }
        /// <summary>
        /// Level is zero-based once bought, so with upgradeCount 3 the levels 0, 1 and 2 give 1, 2
        /// and 3 against 3. The skill is therefore maxed after its third purchase, and an unowned
        /// skill never counts as maxed.
        /// </summary>
        public static bool IsMaxLevel(this SkillType type) {
            if (!HasSkill(type)) return false;
            return StateManager.PlayerData.Skills.FirstOrDefault(x => x.type == type).level + 1 >= GetSkillUpgradeCount(type);
        }
        /// <summary>
        /// A missing or zero upgradeCount is treated as a single purchase.
        /// </summary>
        public static int GetSkillUpgradeCount(this SkillType type) {
            var upgradeCount = GetSkill(type).upgradeCount;
            return upgradeCount > 0 ? upgradeCount : 1;
        }
        /// <summary>
        /// Owned means an entry exists and has been bought at least once (level 0 or more); entries
        /// at -1 are only known.
        /// </summary>
        public static bool HasSkill(this SkillType type) {
            if (!StateManager.PlayerData.Skills.Any(x => x.type == type)) return false;
            return StateManager.PlayerData.Skills.FirstOrDefault(x => x.type == type).level > -1;
        }
        /// <summary>
        /// True for any entry, including one at level -1 that has never been bought.
        /// </summary>
        public static bool IsUnlocked(this SkillType type) {
            return StateManager.PlayerData.Skills.Any(x => x.type == type);
        }
        public static bool IsRevealed(this SkillType type) {
            PlayerSkill skill = StateManager.PlayerData.Skills.FirstOrDefault(x => x.type == type);
            return skill != null && skill.isRevealed;
        }
        /// <summary>
        /// Returns false when maxed, because GetSkillCost then gives null. Otherwise it checks
        /// CoinExtension.HasCoin for the cost's coin type before asking CoinExtension whether the
        /// cost can be paid.
        /// </summary>
        public static bool IsPurchasable(this SkillType type) {
            var cost = GetSkillCost(type);
            if (cost == null) return false;
            if (!CoinExtension.HasCoin(cost.type)) return false;

            return CoinExtension.IsPurchasable(cost);
        }
        /// <summary>
        /// Converts the stored zero-based level to a purchase count: 0 when unowned, 1 after the
        /// first purchase.
        /// </summary>
        public static int GetSkillLevel(this SkillType type) {
            if (HasSkill(type)) return StateManager.PlayerData.Skills.FirstOrDefault(x => x.type == type).level + 1;
            return 0;
        }
        /// <summary>
        /// Returns -1 for unowned skills; once owned it is the definition's single upgrade value,
        /// not scaled by level.
        /// </summary>
        public static float GetSkillValue(this SkillType type) {
            if (!HasSkill(type)) return -1f;
            return GetSkill(type).upgrade.value;
        }
        public static float GetUpgradedSkillValue(SkillType type) {
            return GetSkill(type).upgrade.value;
        }

        public static Cost GetSkillCost(this SkillType type) {
            if (IsMaxLevel(type)) return null;
            return GetSkill(type).upgrade.cost;
        }

        /// <summary>
        /// Ignores None and types already present, so no duplicate entries appear; the new entry
        /// starts at -1.
        /// </summary>
        public static void UnlockSkill(this SkillType type) {
            if (type == SkillType.None || IsUnlocked(type)) return;
            StateManager.PlayerData.Skills.Add(new PlayerSkill(type, -1, true));
            GameEvents.UpgradeEvents.UnlockSkill?.Invoke(type);
        }
        /// <summary>
        /// Same as UnlockSkill except the new entry is created with false as its third argument,
        /// and the same UnlockSkill event is raised.
        /// </summary>
        public static void DiscoverSkill(this SkillType type) {
            if (type == SkillType.None || IsUnlocked(type)) return;
            StateManager.PlayerData.Skills.Add(new PlayerSkill(type, -1, false));
            GameEvents.UpgradeEvents.UnlockSkill?.Invoke(type);
        }
        /// <summary>
        /// With no entry it falls through to UnlockSkill. An already revealed entry does nothing,
        /// and otherwise the flag is set and the same UnlockSkill event is raised.
        /// </summary>
        public static void RevealSkill(this SkillType type) {
            PlayerSkill skill = StateManager.PlayerData.Skills.FirstOrDefault(x => x.type == type);

            if (skill == null) {
                UnlockSkill(type);
                return;
            }

            if (skill.isRevealed) return;

            skill.isRevealed = true;
            GameEvents.UpgradeEvents.UnlockSkill?.Invoke(type);
        }
        public static void PurchaseSkill(this SkillType type) {
            // The cost must be read before the level goes up, because after the final purchase
            // IsMaxLevel turns true and GetSkillCost would return null.
            var cost = GetSkillCost(type);
            if (!IsRevealed(type)) return;
            if (!IsPurchasable(type)) return;

            // IsRevealed already required an entry, so this lookup finds one. The level rises
            // before the shared value is updated, so HasSkill is true and GetSkillValue returns
            // the real value, not -1.
            StateManager.PlayerData.Skills.FirstOrDefault(x => x.type == type).level++;

            if (IsSharedSkill(type)) GetSharedValue(type).value += GetSkillValue(type);

            // Coins are charged only after the level and shared value change; the unlock handling
            // and event then see the new level.
            CoinExtension.Purchase(cost);
            OnSkillPurchase(type);
            GameEvents.UpgradeEvents.PurchaseSkill?.Invoke(type);
        }
        /// <summary>
        /// Applies the side effects of a purchased skill. Table-driven unlocks are handled first
        /// and return, and only the first room also raises FirstRoomUnlocked; types matched by
        /// neither the tables nor the switch have no side effect here.
        /// </summary>
        public static void OnSkillPurchase(SkillType type) {
            if (TryHandleMappedUnlock(type)) {
                if (type == SkillType.UnlockRoom_RustyMines) GameEvents.ProgressionEvents.FirstRoomUnlocked?.Invoke();
                return;
            }

            switch (type) {
                // The first party slot also opens the guild tab; later slots only add a slot.
                case SkillType.UnlockPartySlot1:
                    GuildExtension.UnlockPartySlot();
                    GameEvents.ProgressionEvents.UnlockUpgradeTab?.Invoke(ViewerType.GuildPopup);
                    GameEvents.ProgressionEvents.PartySlotUnlocked?.Invoke();
                    return;
                case SkillType.UnlockPartySlot2:
                case SkillType.UnlockPartySlot3:
                case SkillType.UnlockPartySlot4:
                    GuildExtension.UnlockPartySlot();
                    GameEvents.ProgressionEvents.PartySlotUnlocked?.Invoke();
                    return;
                case SkillType.WeaponAreaSize1:
                    // Only the first purchase, when the level has just become 1, opens the
                    // blacksmith tab; later levels break out with no effect.
                    if (GetSkillLevel(SkillType.WeaponAreaSize1) != 1) break;
                    GameEvents.ProgressionEvents.UnlockUpgradeTab?.Invoke(ViewerType.BlacksmithPopup);
                    return;
                case SkillType.ItemDropChance1:
                    GameEvents.ProgressionEvents.UnlockUpgradeTab?.Invoke(ViewerType.InventoryPopup);
                    return;
                case SkillType.UnlockExpeditions:
                    GameEvents.ProgressionEvents.UnlockUpgradeTab?.Invoke(ViewerType.ExpeditionPopup);
                    // Replaces any existing expedition state with a fresh unlocked one.
                    StateManager.PlayerData.Expedition = new ExpeditionState { IsUnlocked = true };
                    GameEvents.ExpeditionEvents.Unlocked?.Invoke();
                    return;
                case SkillType.SecondaryAbilitySlot:
                    PlayerAbilityExtension.UnlockSecondarySlot();
                    return;
                case SkillType.Ending2:
                    GameEvents.EndingEvents.FinaleAvailabilityChanged?.Invoke();
                    return;
                case SkillType.DemonicSkeletonLord:
                    BossFightRuntime.RequestBossFight(BossFightTier.Tier1);
                    return;
                case SkillType.DemonKing:
                    // The Demon King is recorded as discovered before the tier-two fight is
                    // requested.
                    StatisticsExtension.DiscoverEnemy(EnemyType.DemonKing);
                    BossFightRuntime.RequestBossFight(BossFightTier.Tier2);
                    return;
            }
        }
        /// <summary>
        /// Checks rooms, enemies, heroes, coins and abilities in turn; a match unlocks that element
        /// and returns true, and coins also raise UnlockCoin.
        /// </summary>
        private static bool TryHandleMappedUnlock(SkillType type) {
            if (RoomUnlocks.TryGetValue(type, out var roomType)) {
                RoomLevelExtension.UnlockRoom(roomType);
                return true;
            }

            if (EnemyUnlocks.TryGetValue(type, out var enemyType)) {
                EnemyExtension.UnlockEnemy(enemyType);
                return true;
            }

            if (HeroUnlocks.TryGetValue(type, out var heroType)) {
                GuildExtension.UnlockHero(heroType);
                return true;
            }

            if (CoinUnlocks.TryGetValue(type, out var coinType)) {
                CoinExtension.UnlockCoin(coinType);
                GameEvents.ProgressionEvents.UnlockCoin?.Invoke(coinType);
                return true;
            }

            if (AbilityUnlocks.TryGetValue(type, out var abilityType)) {
                PlayerAbilityExtension.UnlockAbility(abilityType);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Uses the part before '=' in the localized or fallback text, formatted with no upgrade
        /// value, so placeholders get only the skill's own arguments or blanks.
        /// </summary>
        public static string GetSkillName(this SkillType type) {
            Skill skill = GetSkill(type);
            return FormatSkillText(StringManipulation.GetName(GetSkillText(skill)), skill, null);
        }
        /// <summary>
        /// Unowned skills preview the definition's upgrade value, maxed skills show their current
        /// value, and otherwise GetUpgradedSkillValue supplies it.
        /// </summary>
        public static string GetSkillUpgradeDescription(this SkillType type) {
            Skill skill = GetSkill(type);
            string description = StringManipulation.GetDescription(GetSkillText(skill));

            if (!HasSkill(type)) return FormatSkillText(description, skill, skill.upgrade.value);

            if (IsMaxLevel(type)) return FormatSkillText(description, skill, GetSkillValue(type));

            return FormatSkillText(description, skill, GetUpgradedSkillValue(type));
        }
        /// <summary>
        /// Uses the fallback when the skill or key is missing, the localized string is blank or
        /// equals the entry key, or the lookup throws.
        /// </summary>
        private static string GetSkillText(Skill skill) {
            string fallbackText = GetFallbackSkillText(skill != null ? skill.type : SkillType.None);
            if (skill?.upgradeKey == null || skill.upgradeKey.IsEmpty) return fallbackText;

            try {
                string localizedValue = skill.upgradeKey.GetLocalizedString();
                if (!string.IsNullOrWhiteSpace(localizedValue) && localizedValue != skill.upgradeKey.TableEntryReference.Key) return localizedValue;
            } catch {
                return fallbackText;
            }

            return fallbackText;
        }
        /// <summary>
        /// The default returns the enum name, which has no '=', so both GetName and GetDescription
        /// return it whole.
        /// </summary>
        private static string GetFallbackSkillText(SkillType type) {
            switch (type) {
                case SkillType.FallenSwords_Upgrade:
                    return "Blade Storm = Fallen Swords drops +{0} additional swords.";
                case SkillType.Tornado_Spawn:
                    return "Wandering Cyclone = Every {0} seconds, +{1}% chance to spawn Tornado on a random point.";
                default:
                    return type.ToString();
            }
        }
        /// <summary>
        /// Text needing no arguments is returned as is, and a FormatException also returns the raw
        /// text.
        /// </summary>
        private static string FormatSkillText(string text, Skill skill, float? upgradeValue) {
            object[] args = GetSkillFormatArgs(text, skill, upgradeValue);
            if (args.Length == 0) return text;

            try {
                return string.Format(text, args);
            } catch (FormatException) {
                return text;
            }
        }
        /// <summary>
        /// Builds format arguments in order: the upgrade value first when one is given and not
        /// zero, then each localized upgrade argument. For example, "Gain +{0} {1}" with value 5
        /// and one argument "Gold" gives [5, "Gold"]. A zero value is left out, so the skill
        /// arguments shift down to index 0.
        /// </summary>
        private static object[] GetSkillFormatArgs(string text, Skill skill, float? upgradeValue) {
            int skillArgCount = skill.upgradeArgs != null ? skill.upgradeArgs.Length : 0;
            float displayUpgradeValue = GetDisplayUpgradeValue(skill, upgradeValue);
            bool hasUpgradeValueArg = upgradeValue.HasValue && displayUpgradeValue != 0f;
            if (skill.type == SkillType.Tornado_Spawn) {
                // Tornado_Spawn always takes two arguments: {0} is the tornado auto-spawn interval
                // and {1} is the chance value, or 0 when it is missing.
                return new object[] { TornadoManager.AutoSpawnIntervalSeconds, hasUpgradeValueArg ? displayUpgradeValue : 0f };
            }

            int upgradeValueArgCount = hasUpgradeValueArg ? 1 : 0;
            int requiredArgCount = GetRequiredFormatArgCount(text);

            // Nothing to supply and no placeholders, so FormatSkillText returns the text
            // unchanged.
            if (skillArgCount == 0 && upgradeValueArgCount == 0 && requiredArgCount == 0) return new object[0];

            // The array covers both the highest placeholder and the supplied values. Slots not
            // filled stay empty strings, so "{0} Strike" with no values becomes " Strike" instead
            // of throwing.
            object[] args = new object[Math.Max(requiredArgCount, skillArgCount + upgradeValueArgCount)];
            for (int i = 0; i < args.Length; i++) {
                args[i] = string.Empty;
            }

            int offset = 0;
            if (hasUpgradeValueArg) {
                args[0] = displayUpgradeValue;
                offset = 1;
            }

            for (int i = 0; i < skillArgCount; i++) {
                args[i + offset] = GetSkillArgText(skill.upgradeArgs[i]);
            }

            return args;
        }
        /// <summary>
        /// Counts placeholders by the highest index seen: a '{' followed by digits and then '}',
        /// ':' or ',' counts. "Every {0} seconds, +{1}%" gives 2, and text with none gives 0. A '{'
        /// followed directly by another '{' is skipped at that spot, and digits that fail int
        /// parsing are ignored.
        /// </summary>
        private static int GetRequiredFormatArgCount(string text) {
            if (string.IsNullOrEmpty(text)) return 0;

            int maxIndex = -1;
            for (int i = 0; i < text.Length; i++) {
                if (text[i] != '{' || i + 1 >= text.Length || text[i + 1] == '{') continue;

                int numberStart = i + 1;
                int numberEnd = numberStart;
                while (numberEnd < text.Length && char.IsDigit(text[numberEnd])) {
                    numberEnd++;
                }

                if (numberEnd == numberStart || numberEnd >= text.Length) continue;

                char terminator = text[numberEnd];
                if (terminator != '}' && terminator != ':' && terminator != ',') continue;

                if (int.TryParse(text.Substring(numberStart, numberEnd - numberStart), out int argIndex)) {
                    maxIndex = Math.Max(maxIndex, argIndex);
                }
            }

            return maxIndex + 1;
        }
        private static float GetDisplayUpgradeValue(Skill skill, float? upgradeValue) {
            if (!upgradeValue.HasValue) return 0f;
            // War Horn spawn values are shown as their magnitude, so -2 is displayed as 2.
            if (skill.type == SkillType.WarHorn_Spawn) return Math.Abs(upgradeValue.Value);
            return upgradeValue.Value;
        }
        /// <summary>
        /// Uses the name part of the localized argument text. A blank result, or an exception
        /// during lookup, shows the raw entry key instead, and a null argument gives an empty
        /// string.
        /// </summary>
        private static string GetSkillArgText(LocalizedString arg) {
            if (arg == null) return string.Empty;

            try {
                string localizedValue = arg.GetLocalizedString();
                return string.IsNullOrWhiteSpace(localizedValue) ? arg.TableEntryReference.Key : StringManipulation.GetName(localizedValue);
            } catch {
                return arg.TableEntryReference.Key;
            }
        }
        /// <summary>
        /// Returns null when the skill has no shared type or the description is blank. Coin value
        /// shows CoinExtension's drop bonus instead of the stored number, and other shared types
        /// show the accumulated SharedValue.value.
        /// </summary>
        public static string GetSkillTotalValueDescription(this SkillType type) {
            if (GetSkill(type).sharedType == SharedValueType.None) return null;

            string description = GetSharedValueDesc(GetSkill(type).sharedType);
            if (string.IsNullOrWhiteSpace(description)) return null;

            if (IsSharedSkill(type)) {
                var sharedValue = GetSharedValue(type);
                if (sharedValue == null) return null;

                if (GetSkill(type).sharedType == SharedValueType.CoinValue) return StringManipulation.Format(description, CoinExtension.GetCoinDropValueBonusPercent());

                return StringManipulation.Format(description, sharedValue.value);
            }

            if (!HasSkill(type)) return null;
            return StringManipulation.Format(description, GetSkillValue(type));
        }
        public static bool IsSharedSkill(this SkillType type) {
            return GetSkill(type).sharedType != SharedValueType.None;
        }
        public static SharedValue GetSharedValue(this SkillType type) {
            if (!IsSharedSkill(type)) return null;

            return GetSharedValue(GetSkill(type).sharedType);
        }
        /// <summary>
        /// Creates the player's SharedValues list on first use. An existing entry is returned after
        /// normalizing; otherwise a new one is seeded from SharedValueData (or 0) and appended.
        /// Later calls therefore return the same instance, and PurchaseSkill's additions accumulate
        /// in it.
        /// </summary>
        public static SharedValue GetSharedValue(this SharedValueType type) {
            if (type == SharedValueType.None || StateManager.PlayerData == null) return null;

            if (StateManager.PlayerData.SharedValues == null) {
                StateManager.PlayerData.SharedValues = new List<SharedValue>();
            }

            var existingValue = StateManager.PlayerData.SharedValues.FirstOrDefault(x => x != null && x.type == type);
            if (existingValue != null) {
                NormalizeSharedValue(existingValue);
                return existingValue;
            }

            var defaultValue = StateManager.SharedValueData?.sharedValues?.FirstOrDefault(x => x != null && x.type == type);
            var newValue = new SharedValue {
                type = type,
                value = GetDefaultSharedValue(type, defaultValue)
            };
            StateManager.PlayerData.SharedValues.Add(newValue);
            return newValue;
        }
        /// <summary>
        /// Only the fallen sword count is adjusted: it is raised to the ability's base sword count
        /// if it falls below it.
        /// </summary>
        private static void NormalizeSharedValue(SharedValue sharedValue) {
            if (sharedValue == null || sharedValue.type != SharedValueType.FallenSwordCount) return;

            var defaultValue = StateManager.SharedValueData?.sharedValues?.FirstOrDefault(x => x != null && x.type == sharedValue.type);
            float minimumValue = GetDefaultSharedValue(sharedValue.type, defaultValue);
            if (sharedValue.value < minimumValue) sharedValue.value = minimumValue;
        }
        /// <summary>
        /// The fallen sword count's default comes from the ability's base sword count rather than
        /// from SharedValueData.
        /// </summary>
        private static float GetDefaultSharedValue(SharedValueType type, SharedValue defaultValue) {
            if (type == SharedValueType.FallenSwordCount) return GetFallenSwordsBaseCount();
            return defaultValue == null ? 0f : defaultValue.value;
        }
        /// <summary>
        /// Returns the base value of the first SwordCount entry in the Fallen Swords ability, or 0
        /// when the ability or the entry is missing.
        /// </summary>
        private static float GetFallenSwordsBaseCount() {
            var ability = PlayerAbilityExtension.GetAbility(PlayerAbilityType.FallenSwords);
            if (ability?.abilityValues == null) return 0f;

            for (int i = 0; i < ability.abilityValues.Count; i++) {
                var value = ability.abilityValues[i];
                if (value != null && value.type == PlayerAbilityValueType.SwordCount) return value.baseValue;
            }

            return 0f;
        }
        /// <summary>
        /// Uses the same fallback rule as skill text: a missing key, a blank result, a result equal
        /// to the entry key, or an exception all give the built-in description.
        /// </summary>
        public static string GetSharedValueDesc(SharedValueType type) {
            SharedValue value = StateManager.SharedValueData.sharedValues.FirstOrDefault(x => x.type == type);
            if (value == null || value.key == null || value.key.IsEmpty) return GetFallbackSharedValueDescription(type);

            try {
                string localizedValue = value.key.GetLocalizedString();
                return string.IsNullOrWhiteSpace(localizedValue) || localizedValue == value.key.TableEntryReference.Key
                    ? GetFallbackSharedValueDescription(type)
                    : localizedValue;
            } catch {
                return GetFallbackSharedValueDescription(type);
            }
        }
        /// <summary>
        /// Types without built-in text give an empty string, which makes
        /// GetSkillTotalValueDescription return null.
        /// </summary>
        private static string GetFallbackSharedValueDescription(SharedValueType type) {
            switch (type) {
                case SharedValueType.FallenSwordCount:
                    return "Fallen Sword Count = {0}";
                case SharedValueType.TornadoChance:
                    return "Total Random Tornado Chance = {0}%";
                default:
                    return string.Empty;
            }
        }
    }
}
