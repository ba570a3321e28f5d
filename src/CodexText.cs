/*
 * Looks up strings in the Codex localization table with a fallback, and formats them as labels
 * ending in a colon.
 */
using UnityEngine;

public static class CodexText
{
    private const string LabelSuffix = ":";

    public static string Get(string key, string fallback = null)
    {
        if (string.IsNullOrEmpty(key))
        {
            return fallback ?? string.Empty;
        }

        string value = LocalizationManager.GetString(Table.Codex, key);
        // A "???" result is treated as missing when the caller supplied a usable fallback of its
        // own.
        if (value == "???" && !string.IsNullOrEmpty(fallback) && fallback != "???")
        {
            return fallback;
        }

        // An empty result falls back to the fallback and, failing that, to the key itself.
        return !string.IsNullOrEmpty(value) ? value : (fallback ?? key);
    }

    public static string GetLabel(string key, string fallback = null)
    {
        return FormatLabel(Get(key, fallback));
    }

    public static string FormatLabel(string text)
    {
        // Blank text and text already ending in ":" are returned unchanged, so "Health" becomes
        // "Health:" only once.
        if (string.IsNullOrWhiteSpace(text) || text.EndsWith(LabelSuffix))
        {
            return text;
        }

        return text + LabelSuffix;
    }
}
