/*
 * Shows one enemy's codex card: frame, name, description, avatar, kill and drop statistics and
 * default item drop. The whole card switches between a revealed and a locked look depending on
 * IsEnemyDiscovered. Init sets the enemy type and calls Refresh, which runs the Set* steps in
 * turn, each reading enemy data from StateManager. Locked cards show "???" or zero values in
 * LockedColor, a darkened avatar with its animators disabled, and an item icon drawn with
 * unknownItemMaterial. Hovering scales the card up slightly around the scale captured in Awake.
 */
using System.Linq;
using DG.Tweening;
using Utils.Extensions;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public class CodexEnemyUI : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
{
    private const string UnknownText = "???";
    private const float HoverScaleMultiplier = 1.05f;
    private const float HoverTweenDuration = 0.12f;

    [Header("Enemy")]
    [SerializeField] private EnemyType enemyType;
    [SerializeField] private Image frameImage;
    [SerializeField] private Image maskImage;
    [SerializeField] private Sprite lockedFrameSprite;
    [SerializeField] private Sprite unlockedFrameSprite;
    [SerializeField] private Transform avatarParent;
    [SerializeField] private float avatarScale = 1f;
    [SerializeField] private TMP_Text nameText;
    [SerializeField] private TMP_Text descriptionText;

    [Header("Stats")]
    [SerializeField] private TMP_Text firstSeenLabelText;
    [SerializeField] private TMP_Text firstSeenValueText;
    [SerializeField] private TMP_Text killedLabelText;
    [SerializeField] private TMP_Text killedValueText;
    [SerializeField] private TMP_Text droppedItemLabelText;
    [SerializeField] private TMP_Text droppedItemValueText;

    [Header("Drop")]
    [SerializeField] private TMP_Text itemDropLabelText;
    [SerializeField] private Image itemIconImage;
    [SerializeField] private Material unknownItemMaterial;

    /// <summary>
    /// Dark opaque gray used for locked text, the locked avatar tint and, when no
    /// unknownItemMaterial is set, the locked item icon.
    /// </summary>
    private static readonly Color LockedColor = new Color(0.101960786f, 0.101960786f, 0.101960786f, 1f);

    private GameObject avatar;
    /// <summary>
    /// The hover tweens and OnDisable scale relative to this value, so it must be captured before
    /// any tween changes the transform.
    /// </summary>
    private Vector3 defaultScale;
    public EnemyType EnemyType => enemyType;

    private void Awake()
    {
        defaultScale = transform.localScale;
    }

    private void OnDisable()
    {
        // Killing the tween before the reset stops a running hover tween from overwriting the
        // restored scale.
        transform.DOKill();
        transform.localScale = defaultScale;
    }

    public void OnPointerEnter(PointerEventData eventData)
    {
        // Any running hover tween is killed first so enter and exit tweens never fight. The target
        // is 5% larger and takes 0.12 s to reach.
        transform.DOKill();
        transform.DOScale(defaultScale * HoverScaleMultiplier, HoverTweenDuration)
            .SetEase(Ease.OutQuad);
    }


    public void OnPointerExit(PointerEventData eventData)
    {
        transform.DOKill();
        transform.DOScale(defaultScale, HoverTweenDuration)
            .SetEase(Ease.OutSine);
    }


    /// <summary>
    /// Rebinds the card to another enemy type and redraws it at once.
    /// </summary>
    public void Init(EnemyType type)
    {
        enemyType = type;
        Refresh();
    }

    public void Refresh()
    {
        // Every later step takes this one flag, so a card is either fully revealed or fully
        // locked.
        bool isUnlocked = enemyType.IsEnemyDiscovered();
        SetFrame(isUnlocked);
        SetIdentity(isUnlocked);
        SetAvatar(isUnlocked);
        SetStats(isUnlocked);
        // These four types hide the drop label, value and icon, and SetItemDrop is not called for
        // them.
        bool showItemDrop = enemyType != EnemyType.DemonicSkeletonLord &&
                            enemyType != EnemyType.SecondAscensionBoss &&
                            enemyType != EnemyType.DemonKing &&
                            enemyType != EnemyType.Imp;

        if (droppedItemLabelText != null) droppedItemLabelText.gameObject.SetActive(showItemDrop);
        if (droppedItemValueText != null) droppedItemValueText.gameObject.SetActive(showItemDrop);
        if (itemDropLabelText != null) itemDropLabelText.gameObject.SetActive(showItemDrop);
        if (itemIconImage != null) itemIconImage.gameObject.SetActive(showItemDrop);

        if (showItemDrop)
        {
            SetItemDrop(isUnlocked);
        }
    }

    private void SetFrame(bool isUnlocked)
    {
        Sprite sprite = isUnlocked ? unlockedFrameSprite : lockedFrameSprite;
        SetImageSprite(frameImage, sprite);
        SetImageSprite(maskImage, sprite);
    }

    private static void SetImageSprite(Image image, Sprite sprite)
    {
        if (image == null)
        {
            return;
        }

        image.sprite = sprite;
        // Unity draws a sprite-less Image as a plain rectangle, so the image is hidden when no
        // sprite is set.
        image.enabled = sprite != null;
    }

    private void SetIdentity(bool isUnlocked)
    {
        SetText(nameText, isUnlocked ? FormatEnumName(enemyType.ToString()) : UnknownText, isUnlocked);
        SetText(descriptionText, isUnlocked ? GetDescriptionText() : UnknownText, isUnlocked);
    }

    private void SetAvatar(bool isUnlocked)
    {
        // The previous avatar is removed first, so repeated Refresh calls never stack avatars.
        ClearAvatar();

        GameObject avatarAsset = GetEnemyData()?.avatar;
        if (avatarParent == null || avatarAsset == null)
        {
            return;
        }

        avatar = Instantiate(avatarAsset, avatarParent);
        // Multiplies the prefab's own scale: for example, prefab scale 2 with avatarScale 0.5
        // gives 1.
        avatar.transform.localScale *= avatarScale;
        if (!isUnlocked)
        {
            ApplyLockedAvatarTint(avatar);
            StopAvatarAnimation(avatar);
        }
    }

    private static void ApplyLockedAvatarTint(GameObject target)
    {
        // The true argument includes inactive children, so parts enabled later are tinted too.
        foreach (Graphic graphic in target.GetComponentsInChildren<Graphic>(true))
        {
            graphic.color = LockedColor;
        }

        foreach (SpriteRenderer renderer in target.GetComponentsInChildren<SpriteRenderer>(true))
        {
            renderer.color = LockedColor;
        }
    }

    private static void StopAvatarAnimation(GameObject target)
    {
        // Disables every animator type found, inactive children included, so the locked avatar
        // stays still.
        foreach (MobSpriteAnimator animator in target.GetComponentsInChildren<MobSpriteAnimator>(true))
        {
            animator.enabled = false;
        }

        foreach (SpriteAnimatorUI animator in target.GetComponentsInChildren<SpriteAnimatorUI>(true))
        {
            animator.enabled = false;
        }

        foreach (Animator animator in target.GetComponentsInChildren<Animator>(true))
        {
            animator.enabled = false;
        }
    }

    private void SetStats(bool isUnlocked)
    {
        // Statistic may be null for an enemy with no record; the ?? 0 below then shows zero.
        EnemyStatistic statistic = enemyType.GetEnemyStatistic();

        SetText(
            firstSeenLabelText,
            CodexText.GetLabel("Enemy_FirstSeen", "First Seen"),
            isUnlocked
        );
        SetText(firstSeenValueText, isUnlocked ? GetFirstSeenText() : UnknownText, isUnlocked);

        // On Steam Deck both first-seen texts are hidden after being filled.
        if (SteamDeckPopupScaleUtility.IsRunningOnSteamDeck())
        {
            firstSeenLabelText.gameObject.SetActive(false);
            firstSeenValueText.gameObject.SetActive(false);
        }

        SetText(
            killedLabelText,
            CodexText.GetLabel("Enemy_TimesKilled", "Killed"),
            isUnlocked
        );
        // Locked cards show 0 and 0x instead of real counts, so the totals stay hidden until
        // discovery.
        SetText(killedValueText, isUnlocked ? FormatNumber(statistic?.TotalKills ?? 0) : "0", isUnlocked);

        SetText(
            droppedItemLabelText,
            CodexText.GetLabel("Enemy_DroppedItems", "Dropped Items"),
            isUnlocked
        );
        SetText(droppedItemValueText, isUnlocked ? FormatItemCount(statistic?.DroppedItems ?? 0) : "0x", isUnlocked);
    }

    private void SetItemDrop(bool isUnlocked)
    {
        // Missing enemy data falls back to ItemType.None.
        ItemType dropType = GetEnemyData()?.defaultItemDrop.type ?? ItemType.None;
        Item item = dropType.GetItemData();

        SetText(
            itemDropLabelText,
            CodexText.GetLabel("Enemy_ItemDrop", "Item Drop"),
            isUnlocked
        );

        if (itemIconImage == null)
        {
            return;
        }

        itemIconImage.sprite = item != null ? item.icon : null;
        itemIconImage.enabled = itemIconImage.sprite != null;
        // Locked icons use unknownItemMaterial; setting null sends unlocked icons back to the
        // default UI material.
        itemIconImage.material = isUnlocked ? null : unknownItemMaterial;
        // White keeps the icon's own colours. LockedColor is used only when the card is locked and
        // no unknownItemMaterial is assigned.
        itemIconImage.color = isUnlocked || unknownItemMaterial != null ? Color.white : LockedColor;
    }

    private static void SetText(TMP_Text text, string value, bool isUnlocked)
    {
        if (text == null)
        {
            return;
        }

        text.text = value;
        // Labels take the locked colour too, not only values.
        text.color = isUnlocked ? Color.white : LockedColor;
    }

    private void ClearAvatar()
    {
        if (avatar != null)
        {
            Destroy(avatar);
            avatar = null;
        }

        if (avatarParent == null)
        {
            return;
        }

        // Also destroys any other children under avatarParent, not just the tracked avatar,
        // walking from last to first.
        for (int i = avatarParent.childCount - 1; i >= 0; i--)
        {
            Destroy(avatarParent.GetChild(i).gameObject);
        }
    }

    private Enemy GetEnemyData()
    {
        // Returns the first non-null entry matching enemyType, or null when the data or its list
        // is missing.
        return StateManager.EnemyData?.Enemies?.FirstOrDefault(x => x != null && x.type == enemyType);
    }

    private string GetFirstSeenText()
    {
        // First seen is the first room, in list order, that lists this enemy type; if no room
        // does, "???" is shown.
        DungeonRoom room = StateManager.DungeonData?.Rooms?.FirstOrDefault(x =>
            x != null &&
            x.enemies != null &&
            x.enemies.Any(enemy => enemy.type == enemyType)
        );

        return room?.name == null ? UnknownText : room.name.GetLocalizedString();
    }

    private string GetDescriptionText()
    {
        // The key is built from the enum name, so Warrior gives CodexEnemy_WarriorDesc, with the
        // English text from the switch passed as the fallback.
        return CodexText.Get(
            $"CodexEnemy_{enemyType}Desc",
            GetDescriptionFallback(enemyType)
        );
    }

    private static string GetDescriptionFallback(EnemyType type)
    {
        switch (type)
        {
            case EnemyType.Warrior:
                return "A restless skeleton that guards the first broken halls.";
            case EnemyType.Archer:
                return "A brittle marksman watching the dark from cracked stone.";
            case EnemyType.Brute:
                return "A heavy-boned brute built to slow careless invaders.";
            case EnemyType.Wizard:
                return "A dead caster still clinging to old dungeon magic.";
            case EnemyType.Berserker:
                return "A blood-crazed skeleton that charges through the crypt.";
            case EnemyType.DarkArcher:
                return "A shadowed archer whose arrows come from deeper dark.";
            case EnemyType.Knight:
                return "An armored skeleton bound to forgotten royal commands.";
            case EnemyType.Necromancer:
                return "A tomb priest that whispers power back into dead bones.";
            case EnemyType.DeathLord:
                return "The dead king's chosen horror, crowned by the final dark.";
            // Types without a case, such as DemonKing and Imp, fall back to "???".
            default:
                return UnknownText;
        }
    }

    /// <summary>
    /// Inserts a space before every capital letter that is not first and not after whitespace.
    /// DarkArcher gives Dark Archer, and a run of capitals is split letter by letter.
    /// </summary>
    private static string FormatEnumName(string value)
    {
        if (string.IsNullOrEmpty(value))
        {
            return string.Empty;
        }

        var builder = new System.Text.StringBuilder(value.Length + 4);

        for (int i = 0; i < value.Length; i++)
        {
            char c = value[i];

            if (i > 0 &&
                char.IsUpper(c) &&
                !char.IsWhiteSpace(value[i - 1]))
            {
                builder.Append(' ');
            }

            builder.Append(c);
        }

        return builder.ToString();
    }

    /// <summary>
    /// Shortening is left to the FormatBigNumber extension, called with 2.
    /// </summary>
    private static string FormatNumber(long value)
    {
        return value.FormatBigNumber(2);
    }

    /// <summary>
    /// Appends x to the formatted count, so a formatted 12 becomes 12x.
    /// </summary>
    private static string FormatItemCount(long value)
    {
        return FormatNumber(value) + "x";
    }
}
