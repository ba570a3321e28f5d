/*
 * Sizes a coin pool from a drop rate and the player's InitialSpawnCount shared value, resizing
 * through the inherited ResizePool with this transform.
 */
using System.Linq;

public class CoinPoolObject : PoolObject
{
    public void UpdateCoinPool(CoinDropRate coinDropRate)
    {
        int coinToCreate = CalculateCoinPoolCount(coinDropRate);

        ResizePool(coinToCreate, transform);
    }

    public void Increase(int count)
    {
        ResizePool(count, transform);
    }

    public void Decrease(int count)
    {
        ResizePool(count, transform);
    }

    /// <summary>
    /// Example: a spawn count of 50 and a rate of 30 give 2 × 50 × 0.3 = 30 objects; fractions are
    /// cut off, and a null rate gives 0.
    /// </summary>
    public int CalculateCoinPoolCount(CoinDropRate rate)
    {
        if (rate == null) return 0;
        var spawnCount = StateManager.PlayerData.SharedValues.FirstOrDefault(x => x.type == SharedValueType.InitialSpawnCount).value;
        return (int)(2f * spawnCount * (rate.rate / 100f));
    }
}
