/*
 * Shows one overview group: a translated title above one row per entry. Init validates its
 * references, destroys the old rows and rebuilds them. Each entry goes to a CodexStatRowUI on a
 * rowPrefab clone.
 */
using TMPro;
using UnityEngine;

public class CodexStatGroupUI : MonoBehaviour
{
    [SerializeField] private TMP_Text titleText;
    [SerializeField] private Transform content;
    [SerializeField] private GameObject rowPrefab;

    public void Init(CodexStatGroup group)
    {
        if (titleText == null || content == null || rowPrefab == null)
        {
            Debug.LogError("CodexStatGroupUI needs title, content, and row prefab references.");
            return;
        }

        Clear();

        // The key is also the default text, so a title without a translation shows its raw key.
        titleText.text = CodexText.Get(group.TitleKey, group.TitleKey);

        // A group with a null entry array shows only its title.
        if (group.Entries == null)
        {
            return;
        }

        for (int i = 0; i < group.Entries.Length; i++)
        {
            GameObject rowObject = Instantiate(rowPrefab, content);
            CodexStatRowUI rowUI = rowObject.GetComponent<CodexStatRowUI>();

            if (rowUI == null)
            {
                Debug.LogError($"{rowPrefab.name} needs a CodexStatRowUI component.");
                Destroy(rowObject);
                continue;
            }

            rowUI.Init(group.Entries[i]);
        }
    }

    private void Clear()
    {
        for (int i = content.childCount - 1; i >= 0; i--)
        {
            Destroy(content.GetChild(i).gameObject);
        }
    }
}
