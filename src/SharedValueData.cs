using UnityEngine;
using System.Collections.Generic;
using UnityEngine.Localization;
using Newtonsoft.Json;

/*  Main script to store and get all the shared values in the game. */
[CreateAssetMenu(fileName = "SharedValueData", menuName  = "ScriptableObjects/SharedValueData", order = 1)]
public class SharedValueData : ScriptableObject
{
    public List<SharedValue> sharedValues;
}

[System.Serializable]
public class SharedValue
{
    public SharedValueType type;
    public float value;
    /// <summary>
    /// Excluded from JSON; only type and value are serialized.
    /// </summary>
    [JsonIgnore] public LocalizedString key;
}
