/*
 * Turns drags on a ScrollRect into movement along a fixed diagonal, then snaps the content to the
 * nearest of the popup's positions and reports that index to the popup. Arrow clicks only ask the
 * popup to change index, and SetCenter moves the content without reporting back.
 */
using DG.Tweening;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public class DiagonalScroll : MonoBehaviour, IBeginDragHandler, IDragHandler, IEndDragHandler
{
	bool canDrag = true;
	public RoomSelectionPopup popup;
	[SerializeField] ScrollRect scrollRect;
	Vector2 cachedScrollPos;
	Vector2 scrollPos;
	public int currentIndex;
	public void OnBeginDrag(PointerEventData eventData)
	{
		if (!canDrag) return;

		cachedScrollPos = eventData.position;
	}
	public void OnDrag(PointerEventData eventData)
	{
		if (!canDrag) return;

		scrollPos = eventData.position;
		var dir = scrollPos - cachedScrollPos;
		cachedScrollPos = scrollPos;

		// The drag delta is averaged into one value, so a drag in any direction moves along the
		// diagonal.
		var val = (dir.x + dir.y) / 2;
		scrollRect.content.anchoredPosition += new Vector2(val, val) * scrollRect.scrollSensitivity / 2;

		// This projects the position onto the line x = 2y while keeping x + y; for example, (30,
		// 0) becomes (20, 10).
		var temp = (scrollRect.content.anchoredPosition.x + scrollRect.content.anchoredPosition.y) / 3;
		scrollRect.content.anchoredPosition = new Vector2(temp * 2, temp);
	}
	public void OnEndDrag(PointerEventData eventData)
	{
		if (!canDrag) return;

		// Dragging stays off until the snap tween completes, so a new drag can't interrupt it.
		canDrag = false;
		int index = 0;
		float leastDist = float.MaxValue;
		for (int i = 0; i < popup.poses.Count; i++)
		{
			var distance = Vector2.Distance(scrollRect.content.anchoredPosition, -popup.poses[i]);
			if (distance < leastDist)
			{
				leastDist = distance;
				index = i;
			}
		}

		currentIndex = index;

		scrollRect.velocity = Vector2.zero;

		scrollRect.content.DOLocalMove(-popup.poses[currentIndex], 0.22f).SetEase(Ease.OutCubic).OnComplete(() =>
		{
			popup.ChangeLevelIndexScroll(currentIndex);
			canDrag = true;
		});
	}
	public void SetCenter(int i)
	{
		currentIndex = i;
		scrollRect.velocity = Vector2.zero;

		scrollRect.content.DOLocalMove(-popup.poses[currentIndex], 0.2f).SetEase(Ease.OutCubic);
	}
	public void ButtonClick(bool left)
	{
		int temp = left ? -1 : 1;
		// Clicks that would step past either end of the positions are ignored.
		if (currentIndex + temp < 0 || currentIndex + temp > popup.poses.Count - 1) return;

		popup.ChangeLevelIndexClick(currentIndex + temp);
	}
}
