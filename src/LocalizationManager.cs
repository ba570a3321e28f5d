/*
 * Looks up a localized string by key, using the enum value's name as the table.
 */
using UnityEngine.Localization.Settings;

public static class LocalizationManager
{
    public static string GetString(Table table, string key)
    {
        return LocalizationSettings.StringDatabase.GetLocalizedString(table.ToString(), key);
    }
}
