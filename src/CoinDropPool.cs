/*
 * Serializable pairing of a coin type with its pool object.
 */
using System;

[Serializable]
public class CoinDropPool
{
    public CoinType type;
    public CoinPoolObject pool;
}
