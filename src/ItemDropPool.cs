/*
 * Serializable pairing of a coin type with its coin pool.
 */
using System;

[Serializable]
public class ItemDropPool
{
    public CoinType type;
    public CoinPoolObject pool;
}
