/*
 * Copies objects by round-tripping them through JsonUtils: each method serializes its input to
 * JSON, then deserializes that text into a new value of the same type. The two typed variants do
 * this for SettingsData and hero lists.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

public static class CloneExtension
{
    public static T Clone<T>(this T data)
    {
        string json = JsonUtils.ToJson(data);
        return JsonUtils.ToDeSerialize<T>(json);
    }

    public static SettingsData CloneSettingsData(this SettingsData settingsData)
    {
        string json = JsonUtils.ToJson(settingsData);
        return JsonUtils.ToDeSerialize<SettingsData>(json);
    }

    public static List<PlayerHero> ClonePlayerHero(this List<PlayerHero> playerHeroes)
    {
        string json = JsonUtils.ToJson(playerHeroes);
        return JsonUtils.ToDeSerialize<List<PlayerHero>>(json);
    }
}
