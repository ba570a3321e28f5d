/*
 * Pooled loot pickup. Init moves it from its pool parent to a given parent and position, scales it
 * in and starts a pulsing outline. After that it collects itself when the AutoLoot skill is owned,
 * or waits for the player's trigger. Collect raises CollectItem, plays a shrink, and then
 * Deactivate hides it, resets it and moves it back under the pool parent. LootingDone makes it
 * uncollectible, and ClearMobs deactivates it.
 */
using DG.Tweening;
using UnityEngine;
using Utils.Skills;

public class DropItem : MonoBehaviour
{
    private static readonly int OutlineAlpha = Shader.PropertyToID("_OutlineAlpha");

    public ItemType type;

    public SpriteRenderer icon;
    private MaterialPropertyBlock iconProperties;
    private Tweener outlineTween;
    private float outlineAlpha;

    private Transform poolParent; // Transform where this object is sitting when in pool.

    private bool isCollectible;

    private Sequence initSeq, collectSeq;

    void Start()
    {
        GameEvents.GameplayEvents.LootingDone += Passive;
        GameEvents.GameplayEvents.ClearMobs += Deactivate;
    }

    void OnDestroy()
    {
        GameEvents.GameplayEvents.LootingDone -= Passive;
        GameEvents.GameplayEvents.ClearMobs -= Deactivate;
    }

    public void Init(ItemType type, Vector3 pos, Transform parent)
    {
        // The current parent is captured before reparenting, so Init must run while the item still
        // sits under its pool transform.
        poolParent = transform.parent;

        this.type = type;
        if (icon != null)
            icon.sprite = type.GetItemData().icon;

        isCollectible = false;

        transform.parent = parent;
        transform.position = pos;

        // Sorting order drops as y rises, so items lower on screen draw in front: y = 1.5 gives
        // −150 + 25 = −125.
        if (icon != null)
            icon.sortingOrder = -(int)(transform.position.y * 100f) + 25;

        transform.localScale = Vector3.zero;

        StartOutlineTween();

        initSeq?.Kill();

        initSeq = DOTween.Sequence()
            .Append(transform.DOScale(1f, 0.25f))
            .Append(transform.DOScale(0.9f, 0.05f))
            .OnComplete(() =>
            {
                if (SkillExtension.HasSkill(SkillType.AutoLoot))
                {
                    Collect();

                    return;
                }

                // Pickup stays blocked until the pop-in finishes, so nothing is collected
                // mid-animation.
                initSeq.Kill();

                isCollectible = true;
            });
    }

    void OnTriggerEnter2D(Collider2D collision)
    {
        if (!isCollectible)
            return;

        if (!collision.TryGetComponent(out HoverAttacker player))
            return;

        Collect();
    }

    public void Collect()
    {
        // This returns early only when the item is both uncollectible and of type None, so the
        // AutoLoot path can still collect while isCollectible is false. Clearing the flag right
        // after stops a later trigger from collecting again.
        if (!isCollectible && type == ItemType.None)
            return;

        isCollectible = false;

        GameEvents.GameplayEvents.CollectItem?.Invoke(type);

        initSeq?.Kill();

        collectSeq = DOTween.Sequence()
            .Append(transform.DOScale(1.25f, 0.1f))
            .Append(transform.DOScale(0f, 0.25f))
            .OnComplete(() =>
            {
                collectSeq.Kill();
                collectSeq = null;

                Deactivate();
            });
    }

    public void Deactivate()
    {
        // Kills tweens targeting the transform, such as scale tweens still running when the item
        // is cleared mid-animation.
        DOTween.Kill(transform);
        collectSeq?.Kill();
        collectSeq = null;
        ResetOutlineTween();

        if (poolParent != null)
            transform.parent = poolParent;

        // Setting the None type and the uncollectible state makes a stray Collect call on a pooled
        // item return early.
        type = ItemType.None;
        isCollectible = false;

        gameObject.SetActive(false);
    }

    public void Passive()
    {
        isCollectible = false;
    }

    private void StartOutlineTween()
    {
        if (icon == null)
            return;

        outlineTween?.Kill();
        SetOutlineAlpha(0f);

        // The alpha loops between 0 and 1 every 0.5 s without end. It is killed when the outline
        // restarts or the item deactivates.
        outlineTween = DOTween.To(() => outlineAlpha, SetOutlineAlpha, 1f, 0.5f)
            .SetTarget(this)
            .SetLoops(-1, LoopType.Yoyo)
            .SetEase(Ease.InOutQuad);
    }

    private void ResetOutlineTween()
    {
        outlineTween?.Kill();
        outlineTween = null;

        SetOutlineAlpha(0f);
    }

    private void SetOutlineAlpha(float value)
    {
        outlineAlpha = value;

        if (icon == null)
            return;

        // One property block is reused, so the outline alpha changes per renderer without creating
        // a material instance.
        iconProperties ??= new MaterialPropertyBlock();
        icon.GetPropertyBlock(iconProperties);
        iconProperties.SetFloat(OutlineAlpha, value);
        icon.SetPropertyBlock(iconProperties);
    }
}
