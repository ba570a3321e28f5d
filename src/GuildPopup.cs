/*
 * Opens the guild screen by asking GridManager for the guild grid, then switching to menu lighting
 * and the guild token display and spawning a hero UI per owned hero. Close reverses the grid and
 * token changes, restores default lighting only if no expedition popup is open, and closes without
 * animation. OnDestroy repeats the grid and lighting cleanup.
 */
using UnityEngine;

public class GuildPopup : Popup
{
    public Transform content;
    public GameObject heroUIPrefab;
    public GameObject story;

    [HideInInspector] public TileData tileData;

    public override void Show()
    {
        tileData = GridManager.Instance != null ? GridManager.Instance.ShowGuildGrid() : null;
        // Without tile data the popup logs an error and is not shown.
        if (tileData == null)
        {
            Debug.LogError("GuildPopup could not resolve a guild TileData from GridManager.");
            return;
        }

        GridManager.Instance?.ApplyMenuLighting();
        GameEvents.UpgradeEvents.GuildTokenState?.Invoke(true);

        InitHeroes();
        transform.SetAsFirstSibling();
        base.Show();

        // The tutorial opens when the player owns exactly one hero and has not completed the guild
        // tutorial.
        if (StateManager.PlayerData.Heroes.Count == 1 && !StateManager.PlayerData.PlayerTutorials.Contains(TutorialType.Guild))
            OpenTutorial();
    }

    public void OpenTutorial()
    {
        if (Viewers.IsNull(ViewerType.TutorialPopup))
            Viewers.Popups.TutorialPopup().Show(TutorialType.Guild, null);
    }

    public override void Close()
    {
        GameEvents.UpgradeEvents.GuildTokenState?.Invoke(false);
        GridManager.Instance?.HideGuildGrid();
        RestoreDefaultLightingIfExpeditionIsClosed();
        CloseImmediately();
    }

    private void OnDestroy()
    {
        GridManager.Instance?.HideGuildGrid();
        RestoreDefaultLightingIfExpeditionIsClosed();
    }

    private static void RestoreDefaultLightingIfExpeditionIsClosed()
    {
        // Default lighting is left unchanged while an expedition popup is open.
        if (!Viewers.IsNull(ViewerType.ExpeditionPopup))
            return;

        GridManager.Instance?.ApplyDefaultLighting();
    }

    public void InitHeroes()
    {
        // Each hero in player data gets a HeroUI under content, initialised with this popup and
        // that hero; the story object is hidden as soon as there is at least one hero.
        for (int i = 0; i < StateManager.PlayerData.Heroes.Count; i++)
        {
            story.gameObject.SetActive(false);
            Instantiate(heroUIPrefab, content).GetComponent<HeroUI>().Init(this, StateManager.PlayerData.Heroes[i]);
        }
    }
}
