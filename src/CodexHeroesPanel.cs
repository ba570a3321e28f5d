/*
 * Fills a codex panel with one CodexHeroUI per hero type from GetHeroTypes, each instantiated from
 * heroPrefab under content. Refresh builds the entries only while the list is empty and then
 * refreshes each one, so later calls reuse them. ClearContent empties both the list and content
 * before a build.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class CodexHeroesPanel : MonoBehaviour, CodexPanel
{
    [SerializeField] private Transform content;
    [SerializeField] private GameObject heroPrefab;

    private readonly List<CodexHeroUI> heroes = new List<CodexHeroUI>();

    public void Refresh()
    {
        if (content == null || heroPrefab == null)
        {
            Debug.LogError("CodexHeroesPanel needs content and hero prefab references.");
            return;
        }

        // An empty build, for example with no codex heroes, makes every Refresh clear and rebuild
        // again.
        if (heroes.Count == 0)
        {
            BuildHeroes();
        }

        for (int i = 0; i < heroes.Count; i++)
        {
            heroes[i].Refresh();
        }
    }

    private void BuildHeroes()
    {
        ClearContent();

        HeroType[] heroTypes = GetHeroTypes();
        for (int i = 0; i < heroTypes.Length; i++)
        {
            CodexHeroUI ui = Instantiate(heroPrefab, content).GetComponent<CodexHeroUI>();
            if (ui == null)
            {
                Debug.LogError(heroPrefab.name + " needs a CodexHeroUI component.");
                continue;
            }

            ui.Init(heroTypes[i]);
            heroes.Add(ui);
        }
    }

    private void ClearContent()
    {
        heroes.Clear();

        for (int i = content.childCount - 1; i >= 0; i--)
        {
            Destroy(content.GetChild(i).gameObject);
        }
    }

    private static HeroType[] GetHeroTypes()
    {
        // Heroes passing IsCodexHero are kept in data order. A non-null list that is empty or
        // fully filtered yields an empty array, not the fallback below.
        if (StateManager.HeroesData?.Heroes != null)
        {
            return StateManager.HeroesData.Heroes
                .Where(x => x.IsCodexHero())
                .Select(x => x.heroType)
                .ToArray();
        }

        // This list is used only when HeroesData or its Heroes list is null.
        return new[]
        {
            HeroType.Barbarian,
            HeroType.Shaman,
            HeroType.Ranger,
            HeroType.Paladin,
            HeroType.Pyromancer,
            HeroType.Crusader,
        };
    }
}
