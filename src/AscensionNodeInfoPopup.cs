/*
 * Shows an info panel beside an ascension tree node with its name, description and icon, plus
 * either its cost or a purchased marker. Every node purchase event reruns Init, and each Init
 * restarts a coroutine that closes the panel once the ascension tree popup is gone. Placement is
 * worked out in the parent canvas's local space, shifted sideways to stay inside the canvas width
 * and flipped below the node when there is no room above it.
 */
using System.Collections;
using DG.Tweening;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using System.Linq;
using Utils.Ascension;
using Utils.Coins;
using Utils.Extensions;

public class AscensionNodeInfoPopup : Popup
{
    /// <summary>
    /// Passed to SteamDeckPopupScaleUtility; the value GetScale returns is what PopupPos multiplies
    /// the panel size by.
    /// </summary>
    const float SteamDeckPopupScale = 1.5f;
    static readonly Color LockedIconColor = new Color32(73, 73, 73, 255);
    
    public RectTransform rectTransform;
    [Header("References")] public TextMeshProUGUI header;
    public TextMeshProUGUI desc;
    public Image icon;

    [Space(3)] public TextMeshProUGUI cost;
    public Image coinType;
    public GameObject purchased;

    Coroutine ControlCR;

    public void Show(RectTransform rect, float popupScale, AscensionNodeType type)
    {
        var devicePopupScale = SteamDeckPopupScaleUtility.GetScale(SteamDeckPopupScale);
        SteamDeckPopupScaleUtility.ApplyScale(transform, SteamDeckPopupScale);
        PopupPos(rect, popupScale, devicePopupScale);
        Init(type);
        base.Show();
    }

    /// <summary>
    /// Uses its own 0.1-second fade and destroys the object directly instead of going through the
    /// base Close path.
    /// </summary>
    public override void Close()
    {
        canvasGroup
            .DOFade(0f, 0.1f)
            .OnComplete(() =>
            {
                if (this == null || gameObject == null || canvasGroup == null) return;
                Destroy(gameObject);
            });
    }

    void Start()
    {
        // Each purchase event reruns Init with the node type the event carries.
        GameEvents.AscensionEvents.PurchaseNode += Init;
    }

    void OnDestroy()
    {
        GameEvents.AscensionEvents.PurchaseNode -= Init;
    }

    public void Init(AscensionNodeType type)
    {
        // Stopping the earlier watcher keeps a single Control coroutine per panel when Init runs
        // again.
        if (ControlCR != null)
            StopCoroutine(ControlCR);

        ControlCR = StartCoroutine(Control());

        header.text = type.GetNodeName();
        desc.text = type.GetNodeUpgradeDescription();
        icon.sprite = AscensionExtension.GetNode(type).icon;

        var cost = AscensionExtension.GetNodeCost(type);
        // A null cost is shown as already purchased: price and coin icon are hidden and the
        // purchased marker is shown.
        if (cost == null)
        {
            this.cost.gameObject.SetActive(false);
            coinType.gameObject.SetActive(false);
            purchased.SetActive(true);
            return;
        }

        purchased.SetActive(false);
        this.cost.gameObject.SetActive(true);
        coinType.gameObject.SetActive(true);

        // The price turns red when it cannot be afforded, and the coin icon is greyed when the
        // player has none of that coin type.
        this.cost.color = CoinExtension.IsPurchasable(cost) ? Color.white : GameColors.WarningRed;
        this.cost.text = cost.count.FormatBigNumber(2);
        coinType.sprite = StateManager.SpriteData.coinSpriteAnimationData
            .FirstOrDefault(x => x.coinType == cost.type).idle;
        coinType.color = CoinExtension.HasCoin(cost.type) ? Color.white : LockedIconColor;
    }

    public void PopupPos(RectTransform node, float popupScale, float devicePopupScale = 1f)
    {
        var canvasRect = GetComponentInParent<Canvas>().GetComponent<RectTransform>();

        var xOffset = 0f;
        var offset = 10f;

        RectTransformUtility.ScreenPointToLocalPointInRectangle(
            canvasRect,
            RectTransformUtility.WorldToScreenPoint(null, node.position),
            null,
            out Vector2 nodePosition);
        var popupPosition = nodePosition;

        var canvasWidth = canvasRect.rect.width;
        var canvasHeight = canvasRect.rect.height;

        var nodeX = nodePosition.x;
        var nodeY = nodePosition.y;
        var nodeHeight = node.rect.height;

        // The node's scaled height is used as the gap around the node.
        var scaledNodeHeight = nodeHeight * popupScale;
        var popupWidth = rectTransform.rect.width * devicePopupScale;
        var popupHeight = rectTransform.rect.height * devicePopupScale;

        if (nodeX < 0)
        {
            // The half-width tests assume a centred canvas pivot, and offset is a 10-unit margin.
            // Example: canvas 1920, node x -900, popup 400. The left edge is -1100, which is less
            // than -960, so the shift is -960 + 1100 + 10 = 150.
            if (nodeX - popupWidth / 2f < -canvasWidth / 2f)
            {
                xOffset = -(canvasWidth / 2f) - (nodeX - popupWidth / 2f) + offset;
                popupPosition += new Vector2(xOffset, 0f);
            }
        }
        else
        {
            // Mirror of the left case. Example: canvas 1920, node x 900, popup 400. The right edge
            // is 1100, past 960, so the panel moves left by 1100 - 960 + 10 = 150.
            if (nodeX + popupWidth / 2f > canvasWidth / 2f)
            {
                xOffset = nodeX + popupWidth / 2f - canvasWidth / 2f + offset;
                popupPosition -= new Vector2(xOffset, 0f);
            }
        }

        // Flips below when placing above would reach a band 100 units under the top. Example:
        // canvas height 1080, node y 300, scaled height 80, popup height 200: 300 + 40 + 10 + 200
        // = 550 > 440, so the centre drops by 40 + 10 + 100 = 150.
        if (nodeY + scaledNodeHeight / 2f + offset + popupHeight > canvasHeight / 2f - 100f)
            popupPosition -= new Vector2(0f, scaledNodeHeight / 2f + offset + popupHeight / 2f);
        else
            popupPosition += new Vector2(0f, scaledNodeHeight / 2f + offset + popupHeight / 2f);

        rectTransform.anchoredPosition = popupPosition;
        // Moves the panel to the end of its sibling order so it draws over the other children.
        transform.SetAsLastSibling();
    }

    public IEnumerator Control()
    {
        // Once the tree popup viewer is null, the handle is cleared and the panel closes with no
        // fade.
        yield return new WaitUntil(() => Viewers.IsNull(ViewerType.AscensionTreePopup));
        ControlCR = null;
        CloseImmediately();
    }
}
