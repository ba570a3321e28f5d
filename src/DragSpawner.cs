/*
 * Lets the player drag a hero avatar onto a party slot. Pressing spawns the avatar of this
 * spawner's hero type under the parent canvas, and Update keeps it under the mouse every frame.
 * Releasing raycasts at the mouse, hands the type to the first HeroSlot found and destroys the
 * avatar, while the hero-selection hint is hidden for the length of the drag.
 */
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public class DragSpawner : DefaultButton
{
    public GameObject dragPrefab;
    public HeroType type;

    private GameObject currentDrag;
    private RectTransform dragRect;
    private Canvas canvas;

    private void Awake()
    {
        canvas = GetComponentInParent<Canvas>();
    }

    public override void OnPointerDown(PointerEventData eventData)
    {
        currentDrag = Instantiate(StateManager.HeroesData.Heroes.FirstOrDefault(x => x.heroType == type).avatar, canvas.transform);
        dragRect = currentDrag.GetComponent<RectTransform>();

        // Passing true tells listeners to hide the hint while the drag is in progress.
        if (!StateManager.PlayerData.PlayerTutorials.Contains(TutorialType.HeroSelection))
        {
            GameEvents.GameplayEvents.ActivateHeroSelectionTutorial?.Invoke(true);
        }
    }

    public override void OnPointerUp(PointerEventData eventData)
    {
        if (currentDrag == null) return;

        eventData.position = Input.mousePosition;

        var raycastResults = new List<RaycastResult>();
        EventSystem.current.RaycastAll(eventData, raycastResults);
        foreach (var result in raycastResults)
        {
            // Hits are child graphics of a slot, so the HeroSlot is looked up on the hit's parent;
            // break keeps the hero to the first slot in RaycastAll's order.
            if (result.gameObject.transform.parent != null)
            {
                HeroSlot slot = result.gameObject.transform.parent.GetComponent<HeroSlot>();
                if (slot != null)
                {
                    slot.Assign(type);
                    break;
                }
            }
        }

        // If Assign has just completed the tutorial, it has already raised true, so this check
        // fails and the hint stays hidden; otherwise false brings the hint back.
        if (!StateManager.PlayerData.PlayerTutorials.Contains(TutorialType.HeroSelection))
        {
            GameEvents.GameplayEvents.ActivateHeroSelectionTutorial?.Invoke(false);
        }

        Destroy(currentDrag);
    }

    private void Update()
    {
        if (currentDrag != null)
        {
            Vector2 localPoint;
            RectTransformUtility.ScreenPointToLocalPointInRectangle(canvas.transform as RectTransform, Input.mousePosition, canvas.worldCamera, out localPoint);
            dragRect.anchoredPosition = localPoint;
        }
    }
}
