/*
 * Serializable entry holding a value type, token, base value and format.
 */
using System;

[Serializable]
public class PlayerAbilityValue
{
    public PlayerAbilityValueType type;
    public string token;
    public float baseValue;
    public string format = "0.#";
}
