/*
 * Drives one floating damage number and its reuse state. Init marks it in use, restores the cached
 * font size, colours it yellow for critical hits and white otherwise, and writes the number.
 * SetAlpha fades the text through a MaterialPropertyBlock on _FaceColor, and HideForReuse marks it
 * available and turns its renderer off.
 */
using TMPro;
using UnityEngine;

public class DamageText : MonoBehaviour
{
    private static readonly int FaceColor = Shader.PropertyToID("_FaceColor");
    public TextMeshPro text;
    private float defaultFontSize;
    private Color currentTextColor = Color.white;
    private Renderer textRenderer;
    private MaterialPropertyBlock textProperties;
    public bool IsAvailable { get; private set; } = true;

    /// <summary>
    /// Caches the starting font size and renderer; if text is unset, later calls return early.
    /// </summary>
    private void Awake()
    {
        if (text != null)
        {
            defaultFontSize = text.fontSize;
            textRenderer = text.GetComponent<Renderer>();
        }
    }

    public void Init(float damage, bool isCritical)
    {
        // Marked in use even when text is missing, so a caller cannot take it again before
        // HideForReuse.
        IsAvailable = false;
        if (text == null)
            return;
        if (textRenderer != null)
            textRenderer.enabled = true;
        text.fontSize = defaultFontSize;
        currentTextColor = isCritical ? Color.yellow : Color.white;
        currentTextColor.a = 1f;
        text.color = currentTextColor;
        SetAlpha(1f);
        // The {0:0} format prints the damage after a minus sign with no decimal places.
        text.SetText("-{0:0}", damage);
    }

    public void SetAlpha(float alpha)
    {
        if (textRenderer == null)
            return;

        // Created once and reused, so fades do not allocate and the shared material is left
        // untouched.
        if (textProperties == null)
            textProperties = new MaterialPropertyBlock();

        currentTextColor.a = Mathf.Clamp01(alpha);
        textRenderer.GetPropertyBlock(textProperties);
        textProperties.SetColor(FaceColor, currentTextColor);
        textRenderer.SetPropertyBlock(textProperties);
    }

    public void HideForReuse()
    {
        IsAvailable = true;
        if (text == null)
            return;

        SetAlpha(0f);
        if (textRenderer != null)
            textRenderer.enabled = false;
    }
}
