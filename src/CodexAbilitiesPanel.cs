/*
 * Fills a codex panel with one CodexAbilityUI entry per player ability by cloning a template
 * prefab under the content transform. Entries are built on the first Refresh and then reused, so
 * later calls only update them. The ability list comes from StateManager's ability data with null
 * and None entries skipped, and a fixed seven-ability list is used when that data is missing.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class CodexAbilitiesPanel : MonoBehaviour, CodexPanel
{
    [SerializeField] private Transform content;
    [SerializeField] private GameObject abilityPrefab;

    private readonly List<CodexAbilityUI> abilities = new List<CodexAbilityUI>();

    public void Refresh()
    {
        if (content == null || abilityPrefab == null)
        {
            Debug.LogError("CodexAbilitiesPanel needs content and ability prefab references.");
            return;
        }

        // The list is empty only before the first build, or when no clone had the component. In
        // that case, every Refresh rebuilds the entries.
        if (abilities.Count == 0)
            BuildAbilities();

        for (int i = 0; i < abilities.Count; i++)
            abilities[i].Refresh();
    }

    private void BuildAbilities()
    {
        ClearContent();
        // The template is deactivated so it never shows as an entry itself. Each clone is
        // activated separately.
        abilityPrefab.SetActive(false);

        PlayerAbilityType[] abilityTypes = GetAbilityTypes();

        for (int i = 0; i < abilityTypes.Length; i++)
        {
            GameObject itemObject = Object.Instantiate(abilityPrefab, content);
            itemObject.SetActive(true);

            CodexAbilityUI item = itemObject.GetComponent<CodexAbilityUI>();
            // A clone without the component stays under content but is neither initialised nor
            // tracked.
            if (item == null)
            {
                Debug.LogError($"{abilityPrefab.name} needs a CodexAbilityUI component.");
                continue;
            }

            item.Init(abilityTypes[i]);
            abilities.Add(item);
        }
    }

    private void ClearContent()
    {
        abilities.Clear();

        // Children are walked backwards and the template is skipped, so the template survives even
        // when it sits under content.
        for (int i = content.childCount - 1; i >= 0; i--)
        {
            Transform child = content.GetChild(i);
            if (abilityPrefab != null && child.gameObject == abilityPrefab)
                continue;

            Destroy(child.gameObject);
        }
    }

    private static PlayerAbilityType[] GetAbilityTypes()
    {
        if (StateManager.PlayerAbilityData?.abilities != null)
        {
            return StateManager.PlayerAbilityData.abilities
                    .Where(x => x != null && x.type != PlayerAbilityType.None)
                    .Select(x => x.type)
                    .ToArray();
        }

        // Fallback list used only when StateManager has no ability data.
        return new[]
        {
            PlayerAbilityType.Lightning,
            PlayerAbilityType.FallenSwords,
            PlayerAbilityType.ArrowRain,
            PlayerAbilityType.Tornado,
            PlayerAbilityType.Meteor,
            PlayerAbilityType.WarHorn,
            PlayerAbilityType.Necromancy
        };
    }
}
