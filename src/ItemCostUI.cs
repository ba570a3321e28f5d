/*
 * Draws one item cost: the item's icon, greyed when ItemExtension.HasItem is false, and an xN
 * count that turns red when IsAffordable is false. If the item is the default drop of an enemy
 * that IsEnemyUnlocked reports as locked, a warning names that enemy. The warning's object and
 * text can be set in the inspector, or Awake finds them by name under this object.
 */
using DG.Tweening;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Utils.Extensions;

public class ItemCostUI : MonoBehaviour
{
    public ItemCost itemCost;
    public Image icon;
    public TextMeshProUGUI count;
    [SerializeField] private GameObject lockedItemInfoObject;
    [SerializeField] private TextMeshProUGUI lockedItemInfoText;

    private static readonly Color LockedIconColor = new Color32(73, 73, 73, 255);
    private Color defaultCountColor;

    private void Awake()
    {
        if (count != null)
        {
            // Keeps the prefab's count colour so it can be restored when a cost is affordable.
            defaultCountColor = count.color;
        }

        ResolveLockedItemInfoReferences();
    }

    public void Init(ItemCost weaponCost)
    {
        itemCost = new ItemCost(weaponCost.type, weaponCost.count);
        icon.sprite = itemCost.type.GetItemData().icon;
        icon.color = ItemExtension.HasItem(itemCost.type) ? Color.white : LockedIconColor;
        count.text = "x" + itemCost.count.FormatBigNumber(2);
        count.color = itemCost.IsAffordable() ? defaultCountColor : GameColors.WarningRed;
        RefreshLockedItemInfo();
    }

    private void RefreshLockedItemInfo()
    {
        Enemy sourceEnemy = FindLockedItemSourceEnemy(itemCost.type);
        bool showInfo = sourceEnemy != null;

        if (lockedItemInfoObject != null)
            lockedItemInfoObject.SetActive(showInfo);

        // The object is hidden when no locked enemy drops the item; the text is filled only when
        // there is such an enemy and a text component was found.
        if (!showInfo || lockedItemInfoText == null)
            return;

        string template = LocalizationManager.GetString(Table.UI, "ItemUnlockedInfo");
        lockedItemInfoText.text = template.Format(GetEnemyName(sourceEnemy.type));
        lockedItemInfoText.color = GameColors.WarningRed;
    }

    private Enemy FindLockedItemSourceEnemy(ItemType type)
    {
        if (type == ItemType.None || StateManager.EnemyData?.Enemies == null)
            return null;

        // Picks the first enemy whose default drop is this item and which is not unlocked yet;
        // null entries and enemies without a drop are skipped.
        return StateManager.EnemyData.Enemies
            .FirstOrDefault(x => x != null
                && x.defaultItemDrop != null
                && x.defaultItemDrop.type == type
                && !EnemyExtension.IsEnemyUnlocked(x.type));
    }

    private void ResolveLockedItemInfoReferences()
    {
        if (lockedItemInfoObject == null)
        {
            Transform warningTransform = transform.Find("Item Locked Warning");
            lockedItemInfoObject = warningTransform != null ? warningTransform.gameObject : null;
        }

        if (lockedItemInfoText == null && lockedItemInfoObject != null)
        {
            // Passing true includes inactive children, since the warning object may be hidden at
            // this point.
            lockedItemInfoText = lockedItemInfoObject.GetComponentInChildren<TextMeshProUGUI>(true);
        }
    }

    private string GetEnemyName(EnemyType type)
    {
        // Five types have their own keys, so Knight uses Enemy_DarkKnight; any other type T looks
        // up Enemy_T by its enum name.
        string key = type switch
        {
            EnemyType.Warrior => "Enemy_SkeletonWarrior",
            EnemyType.Archer => "Enemy_SkeletonArcher",
            EnemyType.Brute => "Enemy_SkeletonBrute",
            EnemyType.Berserker => "Enemy_SkeletonBerserker",
            EnemyType.Knight => "Enemy_DarkKnight",
            _ => $"Enemy_{type}"
        };

        return LocalizationManager.GetString(Table.UI, key);
    }
}
