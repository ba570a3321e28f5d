/*
 * Fills one overview row from a CodexStatEntry. A discovered entry shows its label and value. An
 * undiscovered entry shows "???" and "??" and uses the undiscovered background.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class CodexStatRowUI : MonoBehaviour
{
    [SerializeField] private TMP_Text labelText;
    [SerializeField] private TMP_Text valueText;
    [SerializeField] private Image background;
    [SerializeField] private Sprite discoveredSprite;
    [SerializeField] private Sprite undiscoveredSprite;

    public void Init(CodexStatEntry entry)
    {
        if (labelText == null || valueText == null)
        {
            Debug.LogError("CodexStatRowUI needs label and value text references.");
            return;
        }

        bool discovered = entry.IsDiscovered;

        labelText.text = discovered
            ? CodexText.GetLabel(entry.LabelKey, entry.LabelFallback ?? entry.LabelKey)
            : "???";
        valueText.text = discovered ? entry.Value : "??";

        if (background != null)
        {
            Sprite sprite = discovered ? discoveredSprite : undiscoveredSprite;
            // With no sprite assigned for the state, the background keeps its current sprite.
            if (sprite != null)
            {
                background.sprite = sprite;
            }
        }
    }
}
