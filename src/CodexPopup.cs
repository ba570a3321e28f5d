/*
 * Runs a codex window whose tabs are each bound to a panel. Show first reconciles saved
 * discoveries, scales the popup and wires the tab buttons. It then opens the popup and selects the
 * default tab. Selecting a tab clears its pending notifications, restyles every button as selected
 * and as locked or unlocked, and activates only the matching panel, refreshing it. Escape closes
 * the popup while Update is running.
 */
using System.Collections.Generic;
using UnityEngine;

public class CodexPopup : Popup
{
    private const float SteamDeckPopupScale = 1.4f;
    [SerializeField] private List<CodexTabButton> tabButtons = new List<CodexTabButton>();
    [Header("Navigation")]
    [SerializeField] private CodexTab defaultTab;
    public override void Show()
    {
        StatisticsExtension.ReconcileCodexDiscoveries(StateManager.PlayerData);
        SteamDeckPopupScaleUtility.ApplyScale(transform, SteamDeckPopupScale);
        InitTabButtons();
        base.Show();
        SelectTab(defaultTab);
    }

    [Header("Panels")]
    [SerializeField] private List<CodexPanelBinding> panels = new List<CodexPanelBinding>();
    private CodexTab selectedTab;

    private void Update()
    {
        if (!Input.GetKeyDown(KeyCode.Escape))
        {
            return;
        }

        Close();
    }
    public void SelectTab(CodexTab tab)
    {
        // Locked tabs are ignored and the previous selection stays, including when Show asks for a
        // locked default tab.
        if (!StatisticsExtension.IsTabUnlocked(tab))
        {
            return;
        }

        selectedTab = tab;
        CodexNotificationCenter.ClearPending(tab);
        RefreshTabButtons();
        ShowSelectedPanel();
    }

    private void InitTabButtons()
    {
        // Entries left empty in the inspector are dropped first so the loops here never reach a
        // null button.
        tabButtons.RemoveAll(x => x == null);
        for (int i = 0; i < tabButtons.Count; i++)
        {
            tabButtons[i].Init(this);
        }
    }

    private void RefreshTabButtons()
    {
        for (int i = 0; i < tabButtons.Count; i++)
        {
            var button = tabButtons[i];
            button.SetState(button.Tab == selectedTab, StatisticsExtension.IsTabUnlocked(button.Tab));
        }
    }

    private void ShowSelectedPanel()
    {
        for (int i = 0; i < panels.Count; i++)
        {
            if (panels[i].Panel == null)
            {
                continue;
            }

            var isSelected = panels[i].Tab == selectedTab;
            panels[i].Panel.SetActive(isSelected);
            if (isSelected)
            {
                panels[i].Panel.GetComponent<CodexPanel>()?.Refresh();
            }
        }
    }
}

/// <summary>
/// Inspector pairing of a codex tab with the panel object shown for it.
/// </summary>
[System.Serializable]
public class CodexPanelBinding
{
    public CodexTab Tab;
    public GameObject Panel;
}
