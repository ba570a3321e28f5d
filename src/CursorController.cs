/*
 * Shows a click cursor texture while the left mouse button is held and the default texture
 * otherwise, with both using one hotspot.
 */
using UnityEngine;

public class CursorController : MonoBehaviour
{
	[SerializeField] private Texture2D defaultCursor, clickCursor;
	[SerializeField] private Vector2 hotspot = Vector2.zero;

	private void Start()
	{
		Cursor.SetCursor(defaultCursor, hotspot, CursorMode.Auto);
	}

	private void Update()
	{
		// Presses aren't tracked while the cursor is hidden.
		if (!Cursor.visible)
			return;

		if (Input.GetMouseButtonDown(0))
			Cursor.SetCursor(clickCursor, hotspot, CursorMode.Auto);

		if (Input.GetMouseButtonUp(0))
			Cursor.SetCursor(defaultCursor, hotspot, CursorMode.Auto);
	}
}
