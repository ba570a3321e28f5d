/*
 * Holds a list of Balance entries, each a coin type with an amount.
 */
using System.Collections.Generic;

public class CoinData
{
    public List<Balance> balances;
}
