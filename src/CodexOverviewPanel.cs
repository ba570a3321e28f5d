/*
 * Rebuilds the codex overview on each Refresh. It destroys the current children of content, then
 * creates one groupPrefab clone per CodexStatGroup from StatisticsExtension.GetOverviewGroups and
 * hands each group to CodexStatGroupUI.Init. If a reference is missing, it logs an error and
 * returns before anything is cleared. A clone without the component is destroyed and skipped.
 */
using TMPro;
using UnityEngine;

public class CodexOverviewPanel : MonoBehaviour, CodexPanel
{
    [SerializeField] private Transform content;
    [SerializeField] private GameObject groupPrefab;

    public void Refresh()
    {
        if (content == null || groupPrefab == null)
        {
            Debug.LogError("CodexOverviewPanel needs content and group prefab references.");
            return;
        }

        Clear();

        CodexStatGroup[] groups = StatisticsExtension.GetOverviewGroups();

        for (int i = 0; i < groups.Length; i++)
        {
            GameObject groupObject = Instantiate(groupPrefab, content);
            CodexStatGroupUI groupUI = groupObject.GetComponent<CodexStatGroupUI>();

            if (groupUI == null)
            {
                Debug.LogError($"{groupPrefab.name} needs a CodexStatGroupUI component.");
                Destroy(groupObject);
                continue;
            }

            groupUI.Init(groups[i]);
        }
    }

    private void Clear()
    {
        // The loop runs from the last index down to index 0 and calls Destroy on each child.
        for (int i = content.childCount - 1; i >= 0; i--)
        {
            Destroy(content.GetChild(i).gameObject);
        }
    }
}
