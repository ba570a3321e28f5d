/*
 * Shows a skill's name, description, optional total, cost or max marker, and level, placed next to
 * the skill element that opened the popup. Show scales the popup for the device, positions it
 * using that same scale, fills it through Init and then displays it. Init also reruns with the
 * purchased skill's type on each PurchaseSkill event, so cost and level reflect the purchase. Each
 * Init restarts the Control coroutine, which closes the popup at once when Viewers reports no
 * SkillTreePopup. Close fades the canvas group out, then destroys the GameObject.
 */
using System.Collections;
using System.Linq;
using DG.Tweening;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Utils.Coins;
using Utils.Extensions;
using Utils.Skills;

public class SkillInfoPopup : Popup
{
    private static readonly Color LockedIconColor = new Color32(73, 73, 73, 255);
    private const float SteamDeckPopupScale = 1.5f;

    public RectTransform rectTransform;

    [Header("References")]
    public TextMeshProUGUI header;
    public TextMeshProUGUI desc;
    public TextMeshProUGUI total;
    public Image icon;

    [Space(3)]
    public TextMeshProUGUI cost;
    public Image coinType;
    public GameObject max;

    [Space(3)]
    public TextMeshProUGUI level;

    Coroutine ControlCR;

    public void Show(RectTransform rect, float popupScale, SkillType type)
    {
        // The device scale is also passed to PopupPos, so the edge clamping uses the scaled size
        // the popup will actually have.
        float devicePopupScale = SteamDeckPopupScaleUtility.GetScale(SteamDeckPopupScale);
        SteamDeckPopupScaleUtility.ApplyScale(transform, SteamDeckPopupScale);
        PopupPos(rect, popupScale, devicePopupScale);
        Init(type);
        base.Show();
    }

    public override void Close()
    {
        canvasGroup.DOFade(0f, 0.1f).OnComplete(() =>
        {
            // Guard against the popup being destroyed (e.g. scene reload) while the
            // fade-out tween is still running — avoids MissingReferenceException on
            // the destroyed GameObject's Transform / CanvasGroup components.
            if (this == null || gameObject == null || canvasGroup == null)
            {
                return;
            }

            Destroy(gameObject);
        });
    }
    
    private void Start()
    {
        GameEvents.UpgradeEvents.PurchaseSkill += Init;
    }
    
    private void OnDestroy()
    {
        GameEvents.UpgradeEvents.PurchaseSkill -= Init;
    }
    
    public void Init(SkillType type)
    {
        // Only one watcher coroutine runs at a time; restarting it on each Init keeps closers from
        // stacking up.
        if (ControlCR is not null)
        {
            StopCoroutine(ControlCR);
        }
        ControlCR = StartCoroutine(Control());

        HandleDesc(type);

        Cost temp = type.GetSkillCost();
        
        // A null cost counts as fully upgraded: the cost and coin icon are hidden and the max
        // marker is shown.
        if (temp == null)
        {
            cost.gameObject.SetActive(false);
            coinType.gameObject.SetActive(false);
            max.SetActive(true);
        }
        else
        {
            max.SetActive(false);
            cost.gameObject.SetActive(true);
            coinType.gameObject.SetActive(true);

            // The cost text turns red when IsPurchasable returns false.
            cost.color = temp.IsPurchasable() ? Color.white : GameColors.WarningRed;
            cost.text = temp.count.FormatBigNumber(2);

            // Takes the idle sprite for the cost's coin type, and tints it with LockedIconColor
            // when HasCoin is false.
            coinType.sprite = StateManager.SpriteData.coinSpriteAnimationData.FirstOrDefault(x => x.coinType == temp.type).idle;
            coinType.color = temp.type.HasCoin() ? Color.white : LockedIconColor;
        }

        // The level reads as current level over upgrade count, for example 3/10, inserted into the
        // localized short level format.
        level.text = LocalizationManager.GetString(Table.UI,"Level_Short").Format($"{type.GetSkillLevel()}/{type.GetSkillUpgradeCount()}");
    }

    public void HandleDesc(SkillType type)
    {
        header.text = type.GetSkillName();
        desc.text = type.GetSkillUpgradeDescription();
        icon.sprite = type.GetSkill().icon;

        // A shared skill shows its total line only when its shared value is nonzero; every other
        // skill hides the line.
        if (type.IsSharedSkill())
        {
            if (type.GetSharedValue().value != 0)
            {
                total.text = type.GetSkillTotalValueDescription();
                total.gameObject.SetActive(true);
            }

            else
            {
                total.gameObject.SetActive(false);
            }

            return;
        }

        total.gameObject.SetActive(false);
    }
    
    public void PopupPos(RectTransform skill, float popupScale, float devicePopupScale = 1f)
    {
        // Converts the skill's screen position into the canvas rect's local space with a null
        // camera, so every position below is in canvas units relative to that rect's pivot.
        RectTransform canvaRect = GetComponentInParent<Canvas>().GetComponent<RectTransform>();

        //Get relation of skill pos based on camera
        RectTransformUtility.ScreenPointToLocalPointInRectangle(canvaRect, RectTransformUtility.WorldToScreenPoint(null, skill.position), null, out var localSkillPos);

        Vector2 localPopupSkillPos = localSkillPos;

        float canvasWidth = canvaRect.rect.width;
        float canvasHeight = canvaRect.rect.height;
        float skillPosX = localSkillPos.x;
        float skillPosY = localSkillPos.y;
        float skillWidth = skill.rect.width;
        // Only the skill's height is scaled by popupScale; the popup's own size uses the device
        // scale.
        float skillHeight = skill.rect.height * popupScale;

        float popupWidth = rectTransform.rect.width * devicePopupScale;
        float popupHeight = rectTransform.rect.height * devicePopupScale;

        float moveX = 0;
        float offset = 10;

        // Horizontal clamp example: canvas width 1920, popup width 400, skill at x = -900. The
        // left edge at -1100 is past -960, so moveX = -960 + 1100 + 10 = 150 and the popup centre
        // moves to -750.
        if (skillPosX < 0)
        {
            if (skillPosX - popupWidth / 2f < -canvasWidth/2f)
            {
                moveX = -canvasWidth / 2f - (skillPosX - popupWidth / 2f) + offset;
                localPopupSkillPos += new Vector2(moveX, 0);
            }
        }
        else
        {
            if (skillPosX + popupWidth / 2f > canvasWidth/2f)
            {
                moveX = skillPosX + popupWidth / 2 - canvasWidth / 2f + offset;
                localPopupSkillPos -= new Vector2(moveX, 0);
            }
        }
        

        // The popup goes above the skill unless its top would come within 100 units of the canvas
        // top half-height, in which case it goes below. The centre is offset by half the skill
        // height, the 10-unit gap and half the popup height.
        if (skillPosY + skillHeight / 2f + offset + popupHeight > canvasHeight / 2f-100)
        {
            localPopupSkillPos -= new Vector2(0, skillHeight/2f+offset+popupHeight/2f);
        }
        else
        {
            localPopupSkillPos += new Vector2(0, skillHeight/2f+offset+popupHeight/2f);
        }

        rectTransform.anchoredPosition = localPopupSkillPos;

        // Moved to last among its siblings so it draws over them.
        transform.SetAsLastSibling();
    }
    
    public IEnumerator Control()
    {
        // WaitUntil checks every frame; ControlCR is cleared before closing, so a later Init does
        // not try to stop a finished coroutine.
        yield return new WaitUntil(() => Viewers.IsNull(ViewerType.SkillTreePopup));
        ControlCR = null;
        CloseImmediately();
    }
}
