/*
 * Serializable price made of a coin type and a long count of that coin.
 */
using System;
using System.Numerics;
[Serializable]
public class Cost
{
    public CoinType type;
    public long count;
    public Cost (CoinType type, long count)
    {
        this.count = count;
        this.type = type;
    }
}
