/*
 * Shows one hero row per party member and reuses hidden rows before instantiating new ones.
 * ClearHeroes only deactivates rows, so later InitHeroUI calls take the first inactive child that
 * has a SessionHeroUI.
 */
using UnityEngine;
using UnityEngine.Tilemaps;

public class SessionPartyPopup : Popup
{
    public Transform content;
    public GameObject heroPrefab;
    private RuntimeLayoutOptimizer layoutOptimizer;

    private void Awake()
    {
        layoutOptimizer = RuntimeLayoutOptimizer.GetOrAdd(content as RectTransform);
        layoutOptimizer?.RequestRebuild();
    }

    public void InitHeroUI(HeroType type)
    {
        SessionHeroUI heroUI = GetReusableHeroUI();
        if(heroUI == null)
            return;

        heroUI.gameObject.SetActive(true);
        heroUI.Init(type);
        layoutOptimizer?.RequestRebuild();
    }

    public void ClearHeroes()
    {
        for(int i=content.childCount-1; i>=0; i--)
        {
            // Rows are hidden rather than destroyed so GetReusableHeroUI can reuse them.
            content.GetChild(i).gameObject.SetActive(false);
        }

        layoutOptimizer?.RequestRebuild();
    }

    private SessionHeroUI GetReusableHeroUI()
    {
        if(content == null)
            return null;

        for(int i=0; i<content.childCount; i++)
        {
            Transform child = content.GetChild(i);
            if(child != null && !child.gameObject.activeSelf && child.TryGetComponent<SessionHeroUI>(out var heroUI))
                return heroUI;
        }

        if(heroPrefab == null)
            return null;

        // A new row is instantiated only when no inactive row is free.
        return Instantiate(heroPrefab, content).GetComponent<SessionHeroUI>();
    }

    public void RefreshForSession()
    {
        ClearHeroes();
    }
}
