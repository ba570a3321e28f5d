/*
 * Manages the player's coin balances and picks which coin type an enemy drop becomes. Balances
 * live in StateManager.PlayerData.Coins, and every read or write first checks ownership through
 * HasCoin, so a coin that has not been unlocked has no balance and ignores writes. CreateCoinPool
 * must run before CoinTypeToDrop: it builds the shared coinPool from the current room's drop
 * rates, keeping only owned coins and spreading the excluded rates over them. Drop amounts are
 * scaled by the CoinValue shared value.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Utils.Coins
{
    public static class CoinExtension
    {
        private const float BaseCoinDropValue = 1f;

        /// <summary>
        /// Shared drop table read by CoinTypeToDrop and replaced on each CreateCoinPool call; it is
        /// null until the first call.
        /// </summary>
        public static List<CoinDropRate> coinPool;

        public static void UnlockCoin(CoinType type)
        {
            // Guarding on HasCoin means a second unlock neither adds a duplicate balance nor
            // records the discovery twice.
            if (type == CoinType.None || HasCoin(type)) return;
            Balance balance = new Balance(type, 0);
            StateManager.PlayerData.Coins.Add(balance);
            StatisticsExtension.DiscoverCoin(type);
        }

        public static bool HasCoin(this CoinType type)
        {
            return StateManager.PlayerData.Coins.Any(x => x.type == type);
        }

        public static bool IsPurchasable(this Cost cost)
        {
            if (!HasCoin(cost.type)) return false;
            return GetCoinValue(cost.type) >= cost.count;
        }

        /// <summary>
        /// Writes the balance as given, with no clamping, and fires UpdateCoinValue only when the
        /// coin is owned.
        /// </summary>
        public static void SetCoinBalance(this CoinType type, long value)
        {
            if (!HasCoin(type))
            {
                return;
            }
            GetCoinBalance(type).value = value;

            GameEvents.UpgradeEvents.UpdateCoinValue?.Invoke(type);
        }

        /// <summary>
        /// Returns true only when an earlier positive record is beaten. Example: a stored 0 and a
        /// value of 50 stores 50 but returns false; a later 80 stores 80 and returns true.
        /// </summary>
        public static bool RegisterSessionLootHighScore(this CoinType type, long value)
        {
            if (type == CoinType.None || value <= 0 || StateManager.PlayerData == null)
            {
                return false;
            }

            if (StateManager.PlayerData.CoinSessionHighScores == null)
            {
                StateManager.PlayerData.CoinSessionHighScores = new List<CoinSessionHighScore>();
            }

            var balance = StateManager.PlayerData.CoinSessionHighScores.FirstOrDefault(x => x.type == type);
            if (balance == null)
            {
                balance = new CoinSessionHighScore(type, 0);
                StateManager.PlayerData.CoinSessionHighScores.Add(balance);
            }

            var previousHighScore = balance.value;
            if (value <= previousHighScore)
            {
                return false;
            }

            balance.value = value;
            return previousHighScore > 0L;
        }

        public static Balance GetCoinBalance(this CoinType type)
        {
            return !HasCoin(type) ? null : StateManager.PlayerData.Coins.FirstOrDefault(x => x.type == type);
        }

        /// <summary>
        /// Returns -1 for a coin that is not owned, so callers can tell an unowned coin from an
        /// owned coin with a balance of 0.
        /// </summary>
        public static long GetCoinValue(this CoinType type)
        {
            return !HasCoin(type) ? -1 : StateManager.PlayerData.Coins.FirstOrDefault(x => x.type == type).value;
        }

        public static int GetCoinDropValue(float bonusPercent = 0f)
        {
            return GetCoinDropValue(BaseCoinDropValue, bonusPercent);
        }

        /// <summary>
        /// The base is raised to at least 1, and the shared CoinValue percent is added to
        /// bonusPercent. Example: base 1, shared 25 and bonus 30 gives 1 × 1.55 = 1.55, which
        /// rounds to 2. The result is never below 1, even with a negative bonus.
        /// </summary>
        public static int GetCoinDropValue(float baseCoinDropValue, float bonusPercent)
        {
            float totalBonusPercent = GetCoinDropValueBonusPercent() + bonusPercent;
            float clampedBaseValue = Mathf.Max(1f, baseCoinDropValue);
            return Mathf.Max(1, Mathf.RoundToInt(clampedBaseValue * (1f + (totalBonusPercent / 100f))));
        }

        public static float GetCoinDropValueBonusPercent()
        {
            float sharedValuePercent = StateManager.PlayerData?.SharedValues?
                .FirstOrDefault(x => x.type == SharedValueType.CoinValue)?
                .value ?? 0f;
            return Mathf.Max(0f, sharedValuePercent);
        }

        /// <summary>
        /// Only ownership is checked here. Whether the balance covers the cost is decided by
        /// IsPurchasable.
        /// </summary>
        public static void Purchase(this Cost cost)
        {
            if (!HasCoin(cost.type)) return;
            long value = GetCoinBalance(cost.type).value - cost.count;
            SetCoinBalance(cost.type, value);
        }

        public static CoinType CoinTypeToDrop()
        {
            // The integer overload is used, so the roll is a whole number from 0 to 99.
            float number = UnityEngine.Random.Range(0, 100);
            float cumulative = 0f;

            // Walks the cumulative rates. With rates 60 and 40, a roll of 59 picks the first entry
            // and 60 picks the second. If the rates add up to less than 100, rolls past the total
            // give None.
            for (int i = 0; i < coinPool.Count; i++)
            {
                cumulative += coinPool[i].rate;

                if (number < cumulative)
                {
                    return coinPool[i].type;
                }
            }

            return CoinType.None;
        }

        /// <summary>
        /// Entries that are None, not owned, or rejected by canInclude give their rate in equal
        /// shares to the kept entries, so the total is preserved. Example: 50 and 30 owned plus 20
        /// unowned become 60 and 40. The entries are copied, so the room's own table is not
        /// changed.
        /// </summary>
        public static List<CoinDropRate> GetUnlockedCoinDropRates(this DungeonRoom room, System.Func<CoinType, bool> canInclude = null)
        {
            List<CoinDropRate> availableCoinDropRates = new List<CoinDropRate>();
            if (room?.coinDropRates == null)
            {
                return availableCoinDropRates;
            }

            float blockedRate = 0f;
            for (int i = 0; i < room.coinDropRates.Count; i++)
            {
                CoinDropRate entry = room.coinDropRates[i];
                bool includeEntry = entry.type != CoinType.None
                    && HasCoin(entry.type)
                    && (canInclude == null || canInclude(entry.type));

                if (!includeEntry)
                {
                    blockedRate += entry.rate;
                    continue;
                }

                availableCoinDropRates.Add(new CoinDropRate(entry.type, entry.rate));
            }

            if (blockedRate <= 0f || availableCoinDropRates.Count <= 0)
            {
                return availableCoinDropRates;
            }

            float distributedRate = blockedRate / availableCoinDropRates.Count;
            for (int i = 0; i < availableCoinDropRates.Count; i++)
            {
                availableCoinDropRates[i].rate += distributedRate;
            }

            return availableCoinDropRates;
        }

        public static void CreateCoinPool(DungeonRoomType type)
        {
            coinPool = new List<CoinDropRate>();

            // A room type not found in DungeonData gives a null room and so an empty pool.
            coinPool = GetUnlockedCoinDropRates(StateManager.DungeonData.Rooms.FirstOrDefault(x => x.type == type));
            GameEvents.PoolEvents.CreateCoinPool?.Invoke();
        }
    }
}
