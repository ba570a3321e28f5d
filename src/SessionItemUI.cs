/*
 * Shows a running count of one item type collected during a session. Init records the item's
 * stored count and hides the entry from layout at zero. Each CollectItem event for this type
 * reveals the entry, moves it to the end of its parent's layout, increments the session count, and
 * plays a sound and bump animations. When LootingDone fires, SaveData writes the stored count plus
 * the session count back to the item.
 */
using UnityEngine;
using UnityEngine.Serialization;
using UnityEngine.UI;
using TMPro;
using Utils.Extensions;
using DG.Tweening;
using static GameEvents.GameplayEvents;

public class SessionItemUI : MonoBehaviour
{
    public CanvasGroup canvasGroup;
    public ItemType type;
    public Image icon;
    public RectTransform target;
    public int value;
    public TextMeshProUGUI text;

    public SFX collectItemSFX;
    private LayoutElement layoutElement;
    private bool isVisibleInLayout;
    private int baseValue;
    private Sequence seq;

    public void Start()
    {
        CollectItem += UpdateValue;
        LootingDone += SaveData;
    }

    private void OnDestroy()
    {
        StopAnimations();
        CollectItem -= UpdateValue;
        LootingDone -= SaveData;
    }

    private void OnDisable()
    {
        StopAnimations();
    }

    public void Init(ItemType type)
    {
        this.type = type;
        icon.sprite = type.GetItemData().icon;
        // Captured once, so SaveData adds session gains to the count held at Init; for example, a
        // base of 4 plus 3 collected saves 7.
        baseValue = type.GetItem().count;

        SetValue(0);

        // Alpha 0 together with ignoreLayout keeps the entry invisible and taking no space until
        // its first collection.
        canvasGroup.alpha = 0;
        SetVisibleInLayout(false);
    }

    public void SetValue(int value)
    {
        this.value = value;
        text.text = "x" + value.FormatBigNumber(2);
    }

    public void SetAnimateValue(int previousValue)
    {
        TextExtension.TextAnimBigNumberWithText("x{0}", previousValue, value, text, 0.2f);
    }

    public void UpdateValue(ItemType type)
    {
        if (this.type != type) return;
        if (!isVisibleInLayout)
        {
            SetVisibleInLayout(true);
            // Moving the entry last makes entries appear in the order their items were first
            // collected.
            transform.SetAsLastSibling();
            RebuildParentLayout();
        }

        int previousValue = value;
        value++;
        AudioManager.Play(collectItemSFX.clip, AudioType.Gameplay, collectItemSFX.volume, false, RandomPitch.None, collectItemSFX.priority, false);

        UpdateAnimation();
        SetAnimateValue(previousValue);
        icon.transform.BumpAnim(1f, 1.15f, 0.2f);
    }

    public void SaveData()
    {
        type.GetItem().count = baseValue + value;
    }

    private void SetVisibleInLayout(bool visible)
    {
        // The LayoutElement is looked up lazily and added when absent, so the prefab needs none of
        // its own.
        if (layoutElement == null)
        {
            layoutElement = GetComponent<LayoutElement>();
        }

        if (layoutElement == null)
        {
            layoutElement = gameObject.AddComponent<LayoutElement>();
        }

        isVisibleInLayout = visible;
        layoutElement.ignoreLayout = !visible;
    }

    private void RebuildParentLayout()
    {
        if (transform.parent is RectTransform parentRectTransform)
        {
            // A RuntimeLayoutOptimizer on the parent takes over the rebuild; without one, the
            // layout is rebuilt immediately.
            var optimizer = parentRectTransform.GetComponent<RuntimeLayoutOptimizer>();
            if (optimizer != null)
            {
                optimizer.RequestRebuild();
                return;
            }

            LayoutRebuilder.ForceRebuildLayoutImmediate(parentRectTransform);
        }
    }

    public void UpdateAnimation()
    {
        // Killing the previous sequence keeps rapid collections from stacking scale tweens on the
        // same transform.
        seq?.Kill(false);
        canvasGroup.alpha = 1;

        seq = DOTween.Sequence();
        seq.Append(transform.DOScale(1.1f, 0.1f));
        seq.Append(transform.DOScale(1f, 0.1f));
    }

    private void StopAnimations()
    {
        seq?.Kill(false);
        seq = null;

        transform.DOKill(false);
        icon.transform.DOKill(false);
        text.transform.DOKill(false);
    }
}
