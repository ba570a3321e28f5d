/// <summary>
/// Serializable pair of an ascension value type and its float amount.
/// </summary>
[System.Serializable]
public class AscensionValue
{
    public AscensionValueType type;
    public float value;
}
