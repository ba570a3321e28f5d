/*
 * Serializable pair of a coin type and a long amount, one entry in CoinData's balances.
 */
using UnityEngine;
using Newtonsoft.Json;
using TMPro;
using Newtonsoft.Json.Converters;

[System.Serializable]
public class Balance
{
    public CoinType type;
    public long value;

    public Balance(CoinType type, long value)
    {
        this.value = value;
        this.type = type;
    }
}
