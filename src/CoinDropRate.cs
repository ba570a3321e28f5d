/// <summary>
/// Serializable pairing of a coin type with a float drop rate.
/// </summary>
[System.Serializable]
public class CoinDropRate
{
    public CoinType type;
    public float rate;
    public CoinDropRate(CoinType type, float rate)
    {
        this.type = type;
        this.rate = rate;
    }
}
