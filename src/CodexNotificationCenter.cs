using System;
using System.Collections.Generic;

/// <summary>
/// Lightweight codex notification bus. Producers raise per-tab pending events and
/// listeners are told whenever a tab's pending state changes.
/// </summary>
public static class CodexNotificationCenter
{
    /// <summary>
    /// Raised only on a real change: adding an already pending tab or clearing a tab that is not
    /// pending fires nothing.
    /// </summary>
    public static event Action<CodexTab> PendingChanged;

    private static readonly HashSet<CodexTab> PendingTabs = new HashSet<CodexTab>();

    public static bool HasAnyPending => PendingTabs.Count > 0;

    public static bool HasPending(CodexTab tab) => PendingTabs.Contains(tab);

    public static void AddPending(CodexTab tab)
    {
        // None is never stored, so HasAnyPending cannot be turned on by it.
        if (tab == CodexTab.None) return;
        if (!PendingTabs.Add(tab)) return;

        PendingChanged?.Invoke(tab);
    }

    public static void ClearPending(CodexTab tab)
    {
        if (!PendingTabs.Remove(tab)) return;

        PendingChanged?.Invoke(tab);
    }
}
