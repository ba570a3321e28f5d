/*
 * A button for one blessing choice inside a selection popup. Clicking it hands that blessing back
 * to the popup.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using DG.Tweening;
using Utils.Extensions;

public class BlessingOptionUI : DefaultButton
{
    [Header("Blessing Option")] private BlessingSelectionPopup popup;
    
    public Blessing blessing;
    public Image icon;
    public TextMeshProUGUI blessingName;
    public TextMeshProUGUI blessingDesc;

    public void Init(BlessingSelectionPopup popup, Blessing blessing)
    {
        this.popup = popup;
        this.blessing = blessing;

        icon.sprite = blessing.icon;

        // The localized key is passed to the GetName and GetDescription extensions, and the
        // description is then formatted with blessing.values.
        string key = blessing.key.GetLocalizedString();
        blessingName.text = key.GetName();
        blessingDesc.text = key.GetDescription().Format(blessing.values);

        // The option pops in from zero scale to full size over 0.1 s with a slight overshoot.
        transform.localScale = Vector3.zero;
        transform.DOScale(Vector3.one, .1f).SetEase(Ease.OutBack);
    }

    public override void OnClick()
    {
        base.OnClick();
        // This relies on Init having set popup first.
        popup.OnSelectBlessing(blessing);
    }
}
