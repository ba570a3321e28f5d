/*
 * Shows a tooltip that names and describes one of a hero's blessings, placed beside the element
 * that was pointed at. Show scales the popup for the device, then positions it with PopupPos using
 * that same scale, so the size checks match what is drawn. It then fills the text from the hero's
 * blessing data.
 */
using UnityEngine;
using TMPro;
using System.Linq;
using Utils.Extensions;

public class BlessingInfoPopup : Popup
{
    private const float SteamDeckPopupScale = 1.5f;
    public RectTransform rectTransform;
    public TextMeshProUGUI header;
    public TextMeshProUGUI desc;

    public void Show(RectTransform rect, HeroType heroType, BlessingType blessingType)
    {
        float deviceScale = SteamDeckPopupScaleUtility.GetScale(SteamDeckPopupScale);
        SteamDeckPopupScaleUtility.ApplyScale(transform, SteamDeckPopupScale);
        PopupPos(rect, deviceScale);

        // Looks up the blessing's localized key in the hero data; the description template is then
        // filled with the blessing's values.
        var blessingTypeString = StateManager.HeroesData.Heroes
            .FirstOrDefault(x => x.heroType == heroType).blessings
            .FirstOrDefault(y => y.type == blessingType).key
            .GetLocalizedString();

        header.text = blessingTypeString.GetName();
        desc.text = blessingTypeString.GetDescription().Format(heroType.GetBlessing(blessingType).values);

        base.Show();
    }

    /// <summary>
    /// Works in the canvas's local space: it converts the anchor's world position to a canvas point
    /// with a null camera, as an overlay canvas uses. It then pushes the popup back inside the
    /// canvas sides and places it above or below the anchor.
    /// </summary>
    public void PopupPos(RectTransform skill, float devicePopupScale = 1f)
    {
        var canvas = GetComponentInParent<Canvas>().GetComponent<RectTransform>();

        float xdelta = 0;
        float gap = 25f;

        RectTransformUtility.ScreenPointToLocalPointInRectangle(
            canvas,
            RectTransformUtility.WorldToScreenPoint(null, skill.position),
            null,
            out var aPos
        );
        var canvasPos = aPos;

        float canvasWidth = canvas.rect.width;
        float canvasHeight = canvas.rect.height;

        float aposx = aPos.x;
        float aposy = aPos.y;

        float aw = skill.rect.width;
        float ah = skill.rect.height;

        float w = this.rectTransform.rect.width * devicePopupScale;
        float h = this.rectTransform.rect.height * devicePopupScale;

        // adjust width
        if (aposx < 0) // left side
        {
            // Example: canvas 1920 wide, anchor x -900, popup 400 wide; the left edge at -1100 is
            // past -960, so xdelta = 165 and the popup moves right until its edge sits 25 units
            // inside.
            if (aposx - (w / 2) < (-canvasWidth / 2))
            {
                xdelta = (-canvasWidth / 2) - (aposx - (w / 2)) + gap;
                canvasPos += new Vector2(xdelta, 0);
            }
        }
        else // right side
        {
            if (aposx + (w / 2) > (canvasWidth / 2))
            {
                xdelta = (aposx + (w / 2)) - (canvasWidth / 2) + gap;
                canvasPos -= new Vector2(xdelta, 0);
            }
        }

        // adjust height
        if (aposy + ah / 2 + gap + h > canvasHeight / 2 - 100) // top side
        {
            // If the popup placed above the anchor would come within 100 units of the canvas top,
            // it goes below instead. Either way its center moves by half the anchor's height, the
            // gap and half its own height, leaving 25 units between edges.
            canvasPos -= new Vector2(0, ah / 2 + gap + (h / 2));
        }
        else
        {
            canvasPos += new Vector2(0, ah / 2 + gap + (h / 2));
        }

        this.rectTransform.anchoredPosition = canvasPos;
        // Moved last among its siblings so it draws over the rest.
        transform.SetAsLastSibling();
    }
}
