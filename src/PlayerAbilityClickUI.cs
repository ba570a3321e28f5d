/*
 * Choice button for one player ability. Init stores the ability type, the slot to fill and an
 * optional popup, records the current scale, and fills the icon and info texts. A press assigns
 * the ability to the slot and closes the popup. Hovering grows the button 10% and shows the info
 * panel; leaving the button or disabling it undoes this.
 */
using DG.Tweening;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Utils;
using Utils.Coins;
using Utils.Extensions;
using Utils.PlayerAbilities;

public class PlayerAbilityClickUI : DefaultButton, IPointerEnterHandler, IPointerExitHandler
{
    public PlayerAbilityType type;
    public Image icon;

    public GameObject infoPanel;
    public TextMeshProUGUI nameText;
    public TextMeshProUGUI descriptionText;
    public TextMeshProUGUI cooldownText;

    private PlayerAbilitySlot targetSlot;
    private PlayerAbilitySelectionPopup popup;
    private Vector3 defaultScale;
    
    public void Init(
        PlayerAbilityType type,
        PlayerAbilitySlot targetSlot,
        PlayerAbilitySelectionPopup popup = null)
    {
        this.type = type;
        this.targetSlot = targetSlot;
        this.popup = popup;
        // Hover and OnDisable return the button to this scale, so Init must run first; before Init
        // it is zero and the button would shrink to nothing.
        defaultScale = transform.localScale;
        
        Refresh();
        FillInfo();
        SetInfoPanelVisible(false);
    }

    /// <summary>
    /// Replaces the base press handling entirely, so the assignment happens on pointer down rather
    /// than on click.
    /// </summary>
    public override void OnPointerDown(PointerEventData eventData)
    {
        if (targetSlot != null)
        {
            targetSlot.Assign(type);
        }

        SetInfoPanelVisible(false);

        if (popup != null)
        {
            popup.Close();
        }
    }
    
    public override void OnPointerEnter(PointerEventData eventData)
    {
        // Stops any running scale tween so the enter and exit animations do not fight.
        transform.DOKill();
        transform.DOScale(defaultScale * 1.1f, 0.12f).SetEase(Ease.OutBack);
        FillInfo();
        SetInfoPanelVisible(true);
    }

    public override void OnPointerExit(PointerEventData eventData)
    {
        transform.DOKill();
        transform.DOScale(defaultScale, 0.12f).SetEase(Ease.OutSine);
        SetInfoPanelVisible(false);
    }
    
    private void OnDisable()
    {
        transform.DOKill();
        transform.localScale = defaultScale;
        SetInfoPanelVisible(false);
    }

    private void Refresh()
    {
        if (icon == null)
        {
            return;
        }

        icon.sprite = type.GetIcon();
        icon.rectTransform.localScale = Vector3.one * type.GetIconSize();
    }

    private void FillInfo()
    {
        // With no ability data, the texts are not filled and the panel stays hidden.
        if (type.GetAbility() == null)
        {
            SetInfoPanelVisible(false);
            return;
        }

        if (nameText != null)
        {
            nameText.text = type.GetName();
        }

        if (descriptionText != null)
        {
            descriptionText.text = type.GetDescription();
        }

        if (cooldownText != null)
        {
            // The "0.#" format writes 2.5 as "2.5" and 3.0 as "3".
            cooldownText.text = StringManipulation.Format(LocalizationManager.GetString(Table.UI, "Cooldown_Seconds"), type.GetCooldown().ToString("0.#"));
        }
    }

    private void SetInfoPanelVisible(bool visible)
    {
        if (infoPanel != null)
        {
            infoPanel.SetActive(visible);
        }
    }
}
