/*
 * Button that buys one expedition upgrade type through the runtime manager and shows its cost with
 * a coin icon and state colour. Hovering shows a panel that compares the current value with the
 * next level's value. OnEnable subscribes Refresh to the expedition StateChanged event and
 * OnDisable removes it, and Refresh redraws the hover panel when it is open. When no manager is
 * assigned, the first one found in the scene is used.
 */
using DG.Tweening;
using static GameEvents;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Utils.Extensions;

public class ExpeditionUpgradeButton : DefaultButton
{
    [SerializeField] private ExpeditionRuntimeManager runtimeManager;
    [SerializeField] private ExpeditionUpgradeType upgradeType;

    [SerializeField] private GameObject infoObject;
    [SerializeField] private TMP_Text infoNameText;
    [SerializeField] private TMP_Text previousValueText;
    [SerializeField] private TMP_Text nextValueText;
    [SerializeField] private Image costIcon;
    [SerializeField] private TMP_Text costText;
    /// <summary>
    /// Cached by GetUpgradeArrowObject after the first successful lookup.
    /// </summary>
    private GameObject upgradeArrowObject;
    private Color defaultCostColor = Color.white;
    /// <summary>
    /// Used when there is no cost, meaning the upgrade is at its last level.
    /// </summary>
    private static readonly Color MaxCostColor = new Color32(0x00, 0x61, 0x10, 0xFF);

    private void Awake()
    {
        // Keeps the inspector colour so affordable costs can return to it after warning red.
        if (costText != null)
            defaultCostColor = costText.color;
    }

    public override void OnEnable()
    {
        base.OnEnable();

        GameEvents.ExpeditionEvents.StateChanged += Refresh;
        if (button != null)
        {
            // Removing before adding keeps repeated enables from registering the click twice.
            button.onClick.RemoveListener(OnClick);
            button.onClick.AddListener(OnClick);
        }
        ResolveRuntimeManager();
        Refresh(runtimeManager != null ? runtimeManager.State : null);
    }

    private void OnDisable()
    {
        GameEvents.ExpeditionEvents.StateChanged -= Refresh;
        if (button != null)
            button.onClick.RemoveListener(OnClick);
    }

    public void SetUpgradeType(ExpeditionUpgradeType type)
    {
        upgradeType = type;
        Refresh(runtimeManager != null ? runtimeManager.State : null);
    }

    public override void OnPointerEnter(PointerEventData eventData)
    {
        base.OnPointerEnter(eventData);
        ShowInfo();
    }

    public override void OnPointerExit(PointerEventData eventData)
    {
        base.OnPointerExit(eventData);
        HideInfo();
    }

    public override void OnClick()
    {
        base.OnClick();
        ResolveRuntimeManager();
        if (runtimeManager == null) return;
        runtimeManager.PurchaseUpgrade(upgradeType);
    }

    private void ShowInfo()
    {
        if (infoObject != null) infoObject.SetActive(true);

        ExpeditionUpgradeDefinition def = ExpeditionUpgradeService.GetDefinition(upgradeType);

        float currentValue = runtimeManager != null
            ? GetCurrentValue()
            : ExpeditionUpgradeService.GetCurrentValue(null, upgradeType);

        // Here canPurchase means a next level exists (non-null cost), not that it is affordable.
        bool canPurchase = runtimeManager != null && runtimeManager.GetUpgradeCost(upgradeType) != null;
        // Next value is the current value plus the definition's step; otherwise it repeats the
        // current value.
        float nextValue = canPurchase && def != null
            ? ExpeditionUpgradeService.GetCurrentValue(runtimeManager.State, upgradeType) + def.valueStep
            : currentValue;

        nextValue = Mathf.Max(0, nextValue);

        if (infoNameText != null)
            infoNameText.text = def != null && def.name != null
                ? def.name.GetLocalizedString()
                : string.Empty;

        if (previousValueText != null)
            previousValueText.text = FormatUpgradeValue(currentValue);

        SetUpgradeValueTransitionVisible(canPurchase);

        if (nextValueText != null)
            nextValueText.text = canPurchase ? FormatUpgradeValue(nextValue) : string.Empty;
    }


    private void HideInfo()
    {
        if (infoObject != null) infoObject.SetActive(false);
    }

    private void Refresh(ExpeditionState state)
    {
        ResolveRuntimeManager();

        if (runtimeManager == null) return;

        var cost = runtimeManager.GetUpgradeCost(upgradeType);
        // A null cost marks the max level.
        bool isMax = cost == null;
        // Affordability comes from the manager and is checked only below max.
        bool canPurchase = !isMax && runtimeManager.CanPurchaseUpgrade(upgradeType);

        if (costIcon != null)
        {
            costIcon.gameObject.SetActive(!isMax && cost != null);
            if (cost != null)
                costIcon.sprite = StateManager.SpriteData.coinSpriteAnimationData
                    .Find(x => x.coinType == cost.type)?.idle;
        }

        if (costText != null)
        {
            costText.text = isMax
                ? LocalizationManager.GetString(Table.SkillTree, "Skill_Max")
                : cost.value.FormatBigNumber();
            costText.color = GetCostTextColor(isMax, canPurchase);
            // Rebuilds at once because the new text can change the cost row's width.
            RebuildCostLayout();
        }

        if (infoObject != null && infoObject.activeSelf)
            ShowInfo();
    }

    private void ResolveRuntimeManager()
    {
        if (runtimeManager != null) return;
        runtimeManager = FindObjectOfType<ExpeditionRuntimeManager>();
    }

    private string FormatUpgradeValue(float value)
    {
        // Unlisted upgrade types fall back to the multiplier format.
        string suffix = upgradeType switch
        {
            ExpeditionUpgradeType.CoinMultiplier => "Expeditions_Multiplier_x",
            ExpeditionUpgradeType.RewardCooldown => "Expeditions_Cooldown_Seconds",
            ExpeditionUpgradeType.ChestDropRate => "Expeditions_Percentage",
            _ => "Expeditions_Multiplier_x",
        };
        return LocalizationManager.GetString(Table.Expeditions, suffix).Format(value);
    }

    private float GetCurrentValue()
    {
        return ExpeditionUpgradeService.GetCurrentValue(runtimeManager.State, upgradeType);
    }

    private Color GetCostTextColor(bool isMax, bool canPurchase)
    {
        // Order matters: max shows green even though it also cannot be bought.
        if (isMax)
            return MaxCostColor;
        if (!canPurchase)
            return GameColors.WarningRed;
        return defaultCostColor;
    }

    private void RebuildCostLayout()
    {
        // Rebuilds the text's parent row when it has a RectTransform, else the text itself.
        RectTransform rootRect = costText.transform.parent as RectTransform;
        if (rootRect == null)
            rootRect = costText.rectTransform;

        LayoutRebuilder.ForceRebuildLayoutImmediate(rootRect);
    }

    private void SetUpgradeValueTransitionVisible(bool isVisible)
    {
        // Hides the next value's container and the arrow when there is no next level.
        if (nextValueText != null)
            nextValueText.transform.parent.gameObject.SetActive(isVisible);

        GameObject arrowObject = GetUpgradeArrowObject();
        if (arrowObject != null)
            arrowObject.SetActive(isVisible);
    }

    /// <summary>
    /// Treats the first child of the shared grandparent that is neither value text's parent as the
    /// arrow; returns null if the two parents share no parent.
    /// </summary>
    private GameObject GetUpgradeArrowObject()
    {
        if (upgradeArrowObject != null)
            return upgradeArrowObject;

        if (previousValueText == null || nextValueText == null)
            return null;

        Transform previousParent = previousValueText.transform.parent;
        Transform nextParent = nextValueText.transform.parent;
        Transform rootTransform = previousParent != null && previousParent.parent == nextParent?.parent
            ? previousParent.parent
            : null;

        if (rootTransform == null)
            return null;

        for (int index = 0; index < rootTransform.childCount; index++)
        {
            Transform child = rootTransform.GetChild(index);
            if (child == previousParent || child == nextParent)
                continue;

            upgradeArrowObject = child.gameObject;
            break;
        }

        return upgradeArrowObject;
    }
}
