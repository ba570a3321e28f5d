/*
 * In sandbox builds, rebuilds the upgrade popup and the room selection popup when they are open.
 * It destroys each popup and the popups that depend on it, creates and shows a fresh copy, and
 * then restores the previous view. For the upgrade popup this is the open child tab, and for the
 * room popup it is the player's selected room. The state to restore is read before anything is
 * destroyed, because the destroy steps remove the popups that state is read from.
 */
using System.Linq;
using UnityEngine;

public static class SandboxUiRefreshService
{
    public static void RefreshOpenViews()
    {
        if (!SandboxBuildSettingsProvider.IsSandboxBuild())
        {
            return;
        }

        // Each flow returns early when its root popup is not open, so neither, one or both may
        // rebuild.
        RefreshUpgradeFlow();
        RefreshMapFlow();
    }

    private static void RefreshUpgradeFlow()
    {
        if (Viewers.IsNull(ViewerType.UpgradePopup))
        {
            return;
        }

        // Captured before any destroy, since it is found by checking which child popups are still
        // open.
        var childViewerType = GetOpenUpgradeChildType();

        if (!Viewers.IsNull(ViewerType.SkillInfoPopup))
        {
            DestroyPopup(Viewers.FindPopup<SkillInfoPopup>(ViewerType.SkillInfoPopup));
        }

        DestroyUpgradeChild(childViewerType);
        DestroyPopup(Viewers.FindPopup<UpgradePopup>(ViewerType.UpgradePopup));

        var refreshedPopup = Viewers.Popups.UpgradePopup();
        refreshedPopup.Show();
        // The tab is restored only after the new popup is shown, by clicking the tab button that
        // matches the saved child type.
        RestoreUpgradeTab(refreshedPopup, childViewerType);
    }

    private static void RefreshMapFlow()
    {
        if (Viewers.IsNull(ViewerType.RoomSelectionPopup))
        {
            return;
        }

        // Read before the popups are torn down, so the same room can be selected on the fresh
        // popup.
        var selectedRoomType = StateManager.PlayerData.RoomType;

        if (!Viewers.IsNull(ViewerType.RoomInfoPopup))
        {
            DestroyPopup(Viewers.FindPopup<RoomInfoPopup>(ViewerType.RoomInfoPopup));
        }

        DestroyPopup(Viewers.FindPopup<RoomSelectionPopup>(ViewerType.RoomSelectionPopup));

        var refreshedPopup = Viewers.Popups.RoomSelectionPopup();
        refreshedPopup.Show();

        var roomIndex = GetRoomIndex(selectedRoomType);
        // GetRoomIndex falls back to 0 when the room is missing, so this selects the first entry
        // if one exists. For example, with rooms [A, B, C] and C selected, the index is 2, which
        // needs at least three content children.
        if (roomIndex >= 0 && roomIndex < refreshedPopup.content.childCount)
        {
            refreshedPopup.ChangeLevelIndexClick(roomIndex);
        }
    }

    /// <summary>
    /// Checked in a fixed priority order and the first open popup wins. MenuPopup means none is
    /// open, which RestoreUpgradeTab treats as nothing to restore.
    /// </summary>
    private static ViewerType GetOpenUpgradeChildType()
    {
        if (!Viewers.IsNull(ViewerType.ExpeditionPopup))
        {
            return ViewerType.ExpeditionPopup;
        }

        if (!Viewers.IsNull(ViewerType.InventoryPopup))
        {
            return ViewerType.InventoryPopup;
        }

        if (!Viewers.IsNull(ViewerType.BlacksmithPopup))
        {
            return ViewerType.BlacksmithPopup;
        }

        if (!Viewers.IsNull(ViewerType.GuildPopup))
        {
            return ViewerType.GuildPopup;
        }

        if (!Viewers.IsNull(ViewerType.SkillTreePopup))
        {
            return ViewerType.SkillTreePopup;
        }

        if (!Viewers.IsNull(ViewerType.AscensionTreePopup))
        {
            return ViewerType.AscensionTreePopup;
        }

        return ViewerType.MenuPopup;
    }

    /// <summary>
    /// MenuPopup, or any type without a case, destroys nothing.
    /// </summary>
    private static void DestroyUpgradeChild(ViewerType childViewerType)
    {
        switch (childViewerType)
        {
            case ViewerType.SkillTreePopup:
                DestroyPopup(Viewers.FindPopup<SkillTreePopup>(ViewerType.SkillTreePopup));
                break;
            case ViewerType.AscensionTreePopup:
                DestroyPopup(Viewers.FindPopup<AscensionTreePopup>(ViewerType.AscensionTreePopup));
                break;
            case ViewerType.GuildPopup:
                DestroyPopup(Viewers.FindPopup<GuildPopup>(ViewerType.GuildPopup));
                break;
            case ViewerType.BlacksmithPopup:
                DestroyPopup(Viewers.FindPopup<BlacksmithPopup>(ViewerType.BlacksmithPopup));
                break;
            case ViewerType.InventoryPopup:
                DestroyPopup(Viewers.FindPopup<InventoryPopup>(ViewerType.InventoryPopup));
                break;
            case ViewerType.ExpeditionPopup:
                DestroyPopup(Viewers.FindPopup<ExpeditionPopup>(ViewerType.ExpeditionPopup));
                break;
        }
    }

    private static void RestoreUpgradeTab(UpgradePopup upgradePopup, ViewerType childViewerType)
    {
        if (upgradePopup == null || childViewerType == ViewerType.MenuPopup)
        {
            return;
        }

        // Passing true includes inactive tab buttons in the search.
        var tabButton = upgradePopup.GetComponentsInChildren<UpgradeTabButton>(true)
            .FirstOrDefault(x => x.type == childViewerType);

        if (tabButton == null)
        {
            return;
        }

        var button = tabButton.GetComponent<UnityEngine.UI.Button>();
        if (button == null)
        {
            return;
        }

        button.onClick.Invoke();
    }

    private static int GetRoomIndex(DungeonRoomType roomType)
    {
        for (var index = 0; index < StateManager.PlayerData.Rooms.Count; index++)
        {
            if (StateManager.PlayerData.Rooms[index].type == roomType)
            {
                return index;
            }
        }

        // A missing room yields 0, not -1, so the caller's non-negative check always passes.
        return 0;
    }

    private static void DestroyPopup<T>(T popup) where T : Popup
    {
        if (popup == null || popup.gameObject == null)
        {
            return;
        }

        // DestroyImmediate removes the object at once rather than at the end of the frame, so it
        // is gone before the replacement popup is created.
        Object.DestroyImmediate(popup.gameObject);
    }
}
