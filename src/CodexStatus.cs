/*
 * Immutable value types that carry overview data from StatisticsExtension to the UI. A group is a
 * title key plus an array of entries. An entry holds a label key, a value string ready for
 * display, a discovered flag and an optional fallback label; by default it is discovered and has
 * no fallback.
 */
using System;
using UnityEngine;

[Serializable]
public readonly struct CodexStatEntry
{
    public CodexStatEntry(string labelKey, string value, bool isDiscovered = true, string labelFallback = null)
    {
        LabelKey = labelKey;
        Value = value;
        IsDiscovered = isDiscovered;
        LabelFallback = labelFallback;
    }

    public string LabelKey { get; }
    public string Value { get; }
    public bool IsDiscovered { get; }
    public string LabelFallback { get; }
}

[Serializable]
public readonly struct CodexStatGroup
{
    public CodexStatGroup(string titleKey, CodexStatEntry[] entries)
    {
        TitleKey = titleKey;
        Entries = entries;
    }

    public string TitleKey { get; }
    public CodexStatEntry[] Entries { get; }
}
