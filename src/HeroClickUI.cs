/*
 * Drives one hero button in a HeroSelectionPopup: it spawns the hero's avatar, picks a frame for
 * party or expedition heroes, and scales up on hover. On pointer down it hands the hero to a
 * HeroSlot or to a callback, then closes the popup. The two Init overloads each clear the other
 * target, so a button set up by either one takes exactly one path.
 */
using System;
using System.Linq;
using DG.Tweening;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public class HeroClickUI : DefaultButton, IPointerEnterHandler, IPointerExitHandler
{
    public HeroType type;
    public RectTransform avatarParent;
    private HeroSlot targetSlot;
    private HeroSelectionPopup popup;
    /// <summary>
    /// Used only when targetSlot is null.
    /// </summary>
    private Action<HeroType> onSelected;
    
    public Image frame;
    public Sprite defaultFrame;
    public Sprite inPartyFrame;
    public Sprite inExpeditionFrame;
    [SerializeField] private GameObject expeditionReference;
    /// <summary>
    /// Captured at Init and restored on pointer exit and on disable, so hover scaling always
    /// returns to the starting size.
    /// </summary>
    private Vector3 defaultScale;

    public void Init(HeroType type, HeroSlot targetSlot, HeroSelectionPopup popup = null)
    {
        this.type = type;
        this.targetSlot = targetSlot;
        this.popup = popup;
        onSelected = null;
        defaultScale = transform.localScale;
        
        // The avatar is shrunk to 0.6 of its prefab scale.
        Instantiate(StateManager.HeroesData.Heroes.FirstOrDefault(x => x.heroType == type).avatar, avatarParent)
            .transform.localScale *= 0.6f;
        HandleFrame();
        SetExpeditionReferenceVisible(false);
    }

    public void Init(HeroType type, Action<HeroType> onSelected, HeroSelectionPopup popup)
    {
        this.type = type;
        this.onSelected = onSelected;
        this.popup = popup;
        targetSlot = null;
        defaultScale = transform.localScale;
        
        Instantiate(StateManager.HeroesData.Heroes.FirstOrDefault(x => x.heroType == type).avatar, avatarParent)
            .transform.localScale *= 0.6f;
        HandleFrame();
        SetExpeditionReferenceVisible(false);
    }
    
    public void HandleFrame()
    {
        // Being in the party takes priority over being on an expedition. With neither, the frame
        // sprite is left as it was.
        if (GuildExtension.IsHeroInParty(type))
        {
            frame.sprite = inPartyFrame;
        }
        else if (GuildExtension.IsHeroInExpedition(type))
        {
            frame.sprite = inExpeditionFrame;
        }
    }

    public override void OnPointerDown(PointerEventData eventData)
    {
        // Selection fires on pointer down, not on a completed click, and a slot target wins over
        // the callback.
        if (targetSlot != null)
            targetSlot.Assign(type);
        else
            onSelected?.Invoke(type);

        if (popup != null)
            popup.Close();
    }
    
    public override void OnPointerEnter(PointerEventData eventData)
    {
        // Killing the running tween first stops an enter and an exit from fighting over scale. For
        // example, a default scale of 1 grows to 1.1 over 0.12 seconds.
        transform.DOKill();
        transform.DOScale(defaultScale * 1.1f, 0.12f).SetEase(Ease.OutBack);
        // The expedition marker appears on hover only for heroes currently on an expedition.
        SetExpeditionReferenceVisible(GuildExtension.IsHeroInExpedition(type));
    }

    public override void OnPointerExit(PointerEventData eventData)
    {
        transform.DOKill();
        transform.DOScale(defaultScale, 0.12f).SetEase(Ease.OutSine);
        SetExpeditionReferenceVisible(false);
    }

    private void OnDisable()
    {
        // Resetting here means a button disabled mid-hover comes back at its default size with the
        // marker hidden.
        transform.DOKill();
        transform.localScale = defaultScale;
        SetExpeditionReferenceVisible(false);
    }

    private void SetExpeditionReferenceVisible(bool isVisible)
    {
        if (expeditionReference != null)
            expeditionReference.SetActive(isVisible);
    }
}
