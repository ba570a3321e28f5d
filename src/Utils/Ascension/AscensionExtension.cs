/*
 * Runs the ascension reset and the ascension node tree stored in StateManager's player data.
 * PerformAscension captures what should survive, rebuilds player data through SaveManager, writes
 * the kept parts back, re-adds the accumulated ascension values onto the fresh shared values, and
 * then swaps the skill tree and upgrade popup prefabs to fit the new count and purchased nodes. A
 * node goes from having no entry to having a discovered or unlocked entry, then to revealed, then
 * to purchased. Purchasing adds each node value both to a lasting ascension value and to its
 * mapped shared value, then runs any structural effect. Node names and descriptions are localized
 * strings with the node's values filled in as format arguments.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Localization;
using Utils.Coins;
using Utils.Extensions;
using Utils.Progression;
using Utils.Skills;

namespace Utils.Ascension
{
    public static class AscensionExtension
    {
        private const CoinType TokenType = CoinType.AscensionToken;

        /// <summary>
        /// CanAscend allows ascending only from counts 0 and 1, so the count stops at this value.
        /// </summary>
        public const int MaxAscensionCount = 2;

        /// <summary>
        /// Indexed by the ascension count before ascending. Count 0 and count 1 each give 12, and
        /// GetNextAscensionTokenReward returns 0 for any index outside the array.
        /// </summary>
        private static readonly long[] TokenRewardByAscensionCount =
        {
            12L,
            12L
        };

        /// <summary>
        /// Returns false when there is no player data. Count 0 may always ascend, count 1 needs the
        /// first boss cleared, and any higher count may not ascend.
        /// </summary>
        public static bool CanAscend()
        {
            PlayerData playerData = StateManager.PlayerData;

            return playerData != null && playerData.AscensionCount switch
            {
                0 => true,
                // Second Ascension only requires completing the first boss
                1 => playerData.BossTier1Completed,
                _ => false,
            };
        }


        public static long GetNextAscensionTokenReward()
        {
            // With no player data the index falls back to 0, so the reward shown is the first
            // entry.
            int ascensionIndex = StateManager.PlayerData?.AscensionCount ?? 0;

            return ascensionIndex >= 0 && ascensionIndex < TokenRewardByAscensionCount.Length
                ? TokenRewardByAscensionCount[ascensionIndex]
                : 0L;
        }

        public static AscensionNode GetNode(AscensionNodeType type)
        {
            // Looks up the node definition from the tree data, not the player's entry, and returns
            // null when no definition has that type.
            return StateManager.AscensionTreeData.Nodes.FirstOrDefault(x => x.type == type);
        }

        /// <summary>
        /// Returns the purchased node's second value rounded to an int, so values {x, 2.6} give 3.
        /// It returns 0 when the node is not purchased or has fewer than two values.
        /// </summary>
        public static int GetRaiseTheDeadSkeletonLimitBonus()
        {
            if (!IsPurchased(AscensionNodeType.RaiseTheDead))
            {
                return 0;
            }

            float[] values = GetNode(AscensionNodeType.RaiseTheDead)?.values;

            return values != null && values.Length > 1 ?
                Mathf.RoundToInt(values[1])
                : 0;
        }

        /// <summary>
        /// Count 0 uses the default tree. Counts 1 and 2 let their tier pick a variant from the
        /// RangersWelcome and TwinArcana purchases. Any other count has no tier, so it logs an
        /// error and leaves the current popup prefab in place.
        /// </summary>
        public static void ApplySkillTreeShape()
        {
            AscensionTreeData data = StateManager.AscensionTreeData;

            if (data == null)
            {
                return;
            }

            bool hasRangersWelcome = IsPurchased(AscensionNodeType.RangersWelcome);
            bool hasTwinArcana = IsPurchased(AscensionNodeType.TwinArcana);
            int ascensionIndex = StateManager.PlayerData?.AscensionCount ?? 0;
            AscensionSkillTreePrefabs tier = ascensionIndex switch
            {
                1 => data.Ascension1SkillTrees,
                2 => data.Ascension2SkillTrees,
                _ => null,
            };
            GameObject prefab = ascensionIndex == 0 ?
                data.DefaultSkillTree
                : tier?.Select(hasRangersWelcome, hasTwinArcana);

            if (prefab == null)
            {
                Debug.LogError($"Assign the skill tree prefab for ascension tier {ascensionIndex} and its purchased-node variant in AscensionTreeData.");
            }

            if (prefab != null)
            {
                Viewers.SetPrefab(ViewerType.SkillTreePopup, prefab);
            }
        }

        /// <summary>
        /// A purchased Reinforcement node selects the wide popup. A missing prefab leaves the
        /// current one without any log.
        /// </summary>
        public static void ApplyUpgradePopupShape()
        {
            AscensionTreeData data = StateManager.AscensionTreeData;

            if (data == null)
            {
                return;
            }

            GameObject prefab = IsPurchased(AscensionNodeType.Reinforcement) ?
                data.WideUpgradePopup
                : data.DefaultUpgradePopup;

            if (prefab != null)
            {
                Viewers.SetPrefab(ViewerType.UpgradePopup, prefab);
            }
        }

        /// <summary>
        /// Order matters here: everything that must survive is read before CreatePlayerData resets
        /// the data, and written back right after it.
        /// </summary>
        public static void PerformAscension(long tokenReward = 0)
        {
            // Clears the saved skill tree viewport, since the tree prefab may change below.
            SkillTreePopup.ResetSavedViewportState();

            PlayerData playerData = StateManager.PlayerData;
            // Reconciled before the codex is cloned, so the copy kept across the reset includes
            // these discoveries.
            StatisticsExtension.ReconcileCodexDiscoveries(playerData);

            bool bossTier1Completed = playerData.BossTier1Completed;
            bool bossTier2Completed = playerData.BossTier2Completed;

            List<PlayerAscensionNode> retainedNodes = playerData.AscensionNodes?.Clone() ?? new List<PlayerAscensionNode>();
            List<AscensionValue> retainedValues = playerData.AscensionValues?.Clone() ?? new List<AscensionValue>();
            CodexDiscoveries retainedCodex = playerData.Codex?.Clone() ?? new CodexDiscoveries();
            List<TutorialType> retainedTutorials = playerData.PlayerTutorials?.Clone() ?? new List<TutorialType>();
            // Only the ten lifetime counters below are written back into the Statistics object
            // present after the reset. Any other statistics field keeps its reset value.
            PlayerStatistics retainedStatistics = playerData.Statistics ?? new PlayerStatistics();
            int nextAscensionCount = playerData.AscensionCount + 1;
            // The token balance is read now, because the reset would otherwise lose it.
            long retainedAscensionTokens = CoinExtension.HasCoin(CoinType.AscensionToken)
                ? CoinExtension.GetCoinValue(CoinType.AscensionToken)
                : 0L;
            long retainedTotalDamageDealt = retainedStatistics.TotalDamageDealt;
            long retainedTotalEnemiesKilled = retainedStatistics.TotalEnemiesKilled;
            long retainedTotalXpGained = retainedStatistics.TotalXPGained;
            long retainedTotalCoinsCollected = retainedStatistics.TotalCoinsCollected;
            long retainedTotalLootingSeconds = retainedStatistics.TotalLootingSeconds;
            long retainedTotalSpawnedEnemies = retainedStatistics.TotalSpawnedEnemies;
            long retainedSessionsPlayed = retainedStatistics.SessionsPlayed;
            long retainedWoodenChestsDestroyed = retainedStatistics.WoodenChestsDestroyed;
            long retainedGoldenChestsDestroyed = retainedStatistics.GoldenChestsDestroyed;
            long retainedExpeditionCoinsCollected = retainedStatistics.ExpeditionCoinsCollected;

            SaveManager.CreatePlayerData(playerData, true);
            playerData.AscensionNodes = retainedNodes;
            playerData.AscensionValues = retainedValues;
            playerData.AscensionCount = nextAscensionCount;
            playerData.BossTier1Completed = bossTier1Completed;
            playerData.BossTier2Completed = bossTier2Completed;
            playerData.Codex = retainedCodex;
            playerData.PlayerTutorials = retainedTutorials;
            playerData.Statistics.TotalDamageDealt = retainedTotalDamageDealt;
            playerData.Statistics.TotalEnemiesKilled = retainedTotalEnemiesKilled;
            playerData.Statistics.TotalXPGained = retainedTotalXpGained;
            playerData.Statistics.TotalCoinsCollected = retainedTotalCoinsCollected;
            playerData.Statistics.TotalLootingSeconds = retainedTotalLootingSeconds;
            playerData.Statistics.TotalSpawnedEnemies = retainedTotalSpawnedEnemies;
            playerData.Statistics.SessionsPlayed = retainedSessionsPlayed;
            playerData.Statistics.WoodenChestsDestroyed = retainedWoodenChestsDestroyed;
            playerData.Statistics.GoldenChestsDestroyed = retainedGoldenChestsDestroyed;
            playerData.Statistics.ExpeditionCoinsCollected = retainedExpeditionCoinsCollected;
            CoinExtension.UnlockCoin(CoinType.AscensionToken);
            // Adding the top-up after InitialAssignments puts the accumulated ascension bonuses on
            // top of the newly assigned shared values.
            SaveManager.InitialAssignments();
            TopUpSharedValuesFromAscension();
            // Stays true until FinalizeAscensionTree clears it.
            playerData.AscensionTreeUnlocked = true;
            // A negative reward adds nothing. For example, 5 kept tokens plus a reward of 12 gives
            // a balance of 17.
            CoinExtension.SetCoinBalance(CoinType.AscensionToken, retainedAscensionTokens + Math.Max(0L, tokenReward));
            // Runs after AscensionCount is raised, so the prefabs match the new tier.
            ApplySkillTreeShape();
            ApplyUpgradePopupShape();
            GameEvents.AscensionEvents.AscensionPerformed?.Invoke();
            SaveManager.Save();
        }

        /// <summary>
        /// Does nothing when the flag is already false, so the finalize event fires only once for
        /// each ascension.
        /// </summary>
        public static void FinalizeAscensionTree()
        {
            if (StateManager.PlayerData == null ||
                !StateManager.PlayerData.AscensionTreeUnlocked)
            {
                return;
            }

            StateManager.PlayerData.AscensionTreeUnlocked = false;
            ApplySkillTreeShape();
            ApplyUpgradePopupShape();
            GameEvents.AscensionEvents.AscensionTreeFinalized?.Invoke();
            SaveManager.Save();
        }

        /// <summary>
        /// Returns false when the player data, the node list or the node's entry is missing.
        /// </summary>
        public static bool IsPurchased(this AscensionNodeType type)
        {
            return StateManager.PlayerData?.AscensionNodes?.FirstOrDefault(x => x.type == type)?.isPurchased == true;
        }

        /// <summary>
        /// Counts any entry, including the ones added by DiscoverNode.
        /// </summary>
        public static bool IsUnlocked(AscensionNodeType type)
        {
            return StateManager.PlayerData.AscensionNodes.Any(x => x.type == type);
        }

        public static bool IsRevealed(AscensionNodeType type)
        {
            PlayerAscensionNode node = StateManager.PlayerData.AscensionNodes.FirstOrDefault(x => x.type == type);

            return node != null && node.isRevealed;
        }

        /// <summary>
        /// Returns false once the node is purchased, because GetNodeCost then gives null. It also
        /// needs the cost's coin type to be unlocked and the CoinExtension purchase check to pass.
        /// </summary>
        public static bool IsPurchasable(AscensionNodeType type)
        {
            Cost cost = GetNodeCost(type);

            return cost != null && CoinExtension.HasCoin(cost.type) &&
                   CoinExtension.IsPurchasable(cost);
        }

        public static Cost GetNodeCost(AscensionNodeType type)
        {
            return IsPurchased(type) ? null : GetNode(type).cost;
        }

        /// <summary>
        /// Adds an entry built with true where DiscoverNode passes false. None and types that
        /// already have an entry are ignored, so an existing discovered entry is left unchanged.
        /// </summary>
        public static void UnlockNode(AscensionNodeType type)
        {
            if (type == AscensionNodeType.None || IsUnlocked(type))
            {
                return;
            }

            StateManager.PlayerData.AscensionNodes.Add(new PlayerAscensionNode(type, true));
            GameEvents.AscensionEvents.UnlockNode?.Invoke(type);
        }

        public static void DiscoverNode(AscensionNodeType type)
        {
            if (type == AscensionNodeType.None || IsUnlocked(type))
            {
                return;
            }

            StateManager.PlayerData.AscensionNodes.Add(new PlayerAscensionNode(type, false));
            GameEvents.AscensionEvents.UnlockNode?.Invoke(type);
        }

        /// <summary>
        /// A type with no entry is handed to UnlockNode instead. A node already revealed raises no
        /// event.
        /// </summary>
        public static void RevealNode(AscensionNodeType type)
        {
            PlayerAscensionNode node = StateManager.PlayerData.AscensionNodes.FirstOrDefault(x => x.type == type);

            if (node == null)
            {
                UnlockNode(type);
                return;
            }

            if (node.isRevealed)
            {
                return;
            }

            node.isRevealed = true;
            GameEvents.AscensionEvents.UnlockNode?.Invoke(type);
        }

        public static void PurchaseNode(AscensionNodeType type)
        {
            // The cost is read before the purchased flag is set, because GetNodeCost returns null
            // once the node counts as purchased. The coins are charged after the effects are
            // applied.
            Cost cost = GetNodeCost(type);

            if (!IsRevealed(type) || !IsPurchasable(type))
            {
                return;
            }

            StateManager.PlayerData.AscensionNodes.FirstOrDefault(x => x.type == type).isPurchased = true;
            ApplyAscensionValues(type);
            ApplyStructuralNodeEffect(type);

            CoinExtension.Purchase(cost);
            GameEvents.AscensionEvents.PurchaseNode?.Invoke(type);
        }

        /// <summary>
        /// RangersWelcome unlocks the Ranger, puts it in the first empty slot and adds 12 guild
        /// tokens. Reinforcement unlocks a party slot. VeteransGround forces every room's level to
        /// 2. Any other type has no structural effect.
        /// </summary>
        private static void ApplyStructuralNodeEffect(AscensionNodeType type)
        {
            switch (type)
            {
                case AscensionNodeType.RangersWelcome:
                    GuildExtension.UnlockHero(HeroType.Ranger);
                    GuildExtension.AssignHeroToFirstEmptySlot(HeroType.Ranger);
                    CoinExtension.SetCoinBalance(CoinType.GuildToken, CoinExtension.GetCoinValue(CoinType.GuildToken) + 12);
                    break;
                case AscensionNodeType.Reinforcement:
                    GuildExtension.UnlockPartySlot();
                    break;
                case AscensionNodeType.VeteransGround:
                    // Iterates a ToList snapshot, so changes to Rooms made while leveling do not
                    // disturb the loop.
                    foreach (PlayerRoom room in StateManager.PlayerData.Rooms.ToList())
                    {
                        room.type.ForceLevelTo(2);
                    }
                    break;
            }
        }

        /// <summary>
        /// Pairs the types and values by index and stops at the shorter array. For example, types
        /// {WeaponDamage} with values {10} add 10 to the WeaponDamage ascension value and 10 to the
        /// WeaponDamage shared value. The ascension total survives PerformAscension, and
        /// TopUpSharedValuesFromAscension adds it again afterwards.
        /// </summary>
        private static void ApplyAscensionValues(AscensionNodeType type)
        {
            AscensionNode node = GetNode(type);

            if (node.valueTypes == null || node.values == null)
            {
                return;
            }

            for (int i = 0; i < node.valueTypes.Length && i < node.values.Length; i++)
            {
                if (node.valueTypes[i] == AscensionValueType.None)
                {
                    continue;
                }

                GetAscensionValue(node.valueTypes[i]).value += node.values[i];

                SharedValueType mapped = MapToSharedValue(node.valueTypes[i]);

                if (mapped != SharedValueType.None)
                {
                    SkillExtension.GetSharedValue(mapped).value += node.values[i];
                }
            }
        }

        /// <summary>
        /// Creates a zero-valued entry on first request, so callers can add to the result directly.
        /// It returns null for None or when there is no player data.
        /// </summary>
        public static AscensionValue GetAscensionValue(AscensionValueType type)
        {
            if (type == AscensionValueType.None || StateManager.PlayerData == null)
            {
                return null;
            }

            StateManager.PlayerData.AscensionValues ??= new List<AscensionValue>();

            AscensionValue value = StateManager.PlayerData.AscensionValues.FirstOrDefault(x => x != null && x.type == type);

            if (value != null)
            {
                return value;
            }

            value = new AscensionValue { type = type, value = 0f };
            StateManager.PlayerData.AscensionValues.Add(value);

            return value;
        }

        /// <summary>
        /// Attack speed maps to attack duration and cooldown maps to cooldown reduction. Unmapped
        /// types return None, so they only build up as ascension values.
        /// </summary>
        private static SharedValueType MapToSharedValue(AscensionValueType type)
        {
            return type switch
            {
                AscensionValueType.ItemDropChance => SharedValueType.ItemDropChance,
                AscensionValueType.DoubleDropChance => SharedValueType.DoubleDropChance,
                AscensionValueType.WeaponDamage => SharedValueType.WeaponDamage,
                AscensionValueType.WeaponAreaSize => SharedValueType.WeaponAreaSize,
                AscensionValueType.WeaponAttackSpeed => SharedValueType.WeaponAttackDuration,
                AscensionValueType.WeaponCritChance => SharedValueType.WeaponCritChance,
                AscensionValueType.AbilityDamage => SharedValueType.AbilityDamage,
                AscensionValueType.AbilityCooldown => SharedValueType.AbilityCooldownReduction,
                AscensionValueType.CoinValue => SharedValueType.CoinValue,
                AscensionValueType.InitialSpawnCount => SharedValueType.InitialSpawnCount,
                _ => SharedValueType.None,
            };
        }

        /// <summary>
        /// Each call adds the full totals again, so it must run only once for each freshly assigned
        /// set of shared values. Null and zero entries are skipped.
        /// </summary>
        public static void TopUpSharedValuesFromAscension()
        {
            List<AscensionValue> ascensionValues = StateManager.PlayerData?.AscensionValues;

            if (ascensionValues == null)
            {
                return;
            }

            for (int i = 0; i < ascensionValues.Count; i++)
            {
                AscensionValue v = ascensionValues[i];

                if (v == null || v.value == 0f)
                {
                    continue;
                }

                SharedValueType mapped = MapToSharedValue(v.type);

                if (mapped != SharedValueType.None)
                {
                    SkillExtension.GetSharedValue(mapped).value += v.value;
                }
            }
        }

        public static string GetNodeName(this AscensionNodeType type)
        {
            AscensionNode node = GetNode(type);

            return FormatNodeText(GetNodeText(node).GetName(), node);
        }

        public static string GetNodeUpgradeDescription(this AscensionNodeType type)
        {
            AscensionNode node = GetNode(type);

            return FormatNodeText(GetNodeText(node).GetDescription(), node);
        }

        /// <summary>
        /// Falls back to the enum name when the key is empty, when the lookup returns blank text or
        /// the raw entry key, or when it throws. A null node gives the name of None.
        /// </summary>
        private static string GetNodeText(AscensionNode node)
        {
            if (node?.upgradeKey == null || node.upgradeKey.IsEmpty)
            {
                return node?.type.ToString() ?? AscensionNodeType.None.ToString();
            }

            try
            {
                string text = node.upgradeKey.GetLocalizedString();

                if (!string.IsNullOrWhiteSpace(text) &&
                    text != node.upgradeKey.TableEntryReference.Key)
                {
                    return text;
                }
            }
            catch
            {
                // Keep the raw enum name as a visible indicator if string-table access fails.
            }

            return node.type.ToString();
        }

        /// <summary>
        /// The node values become the format arguments {0}, {1} and so on. For example, "+{0}%
        /// damage" with values {10} gives "+10% damage". A node with no values returns the text
        /// unformatted.
        /// </summary>
        private static string FormatNodeText(string text, AscensionNode node)
        {
            int length = node.values?.Length ?? 0;

            if (length == 0)
            {
                return text;
            }

            object[] args = new object[length];

            for (int i = 0; i < length; i++)
            {
                args[i] = node.values[i];
            }

            try
            {
                return string.Format(text, args);
            }
            catch (FormatException)
            {
                // Ascension upgrade text is designer-supplied. Keep it visible if a localized placeholder lacks a value.
                return text;
            }
        }
    }
}
