/*
 * Drives the main orthographic camera's zoom, post-processing profile and background color from
 * game events. Zoom is a level from 0 to 3 that picks a multiplier on a cached base orthographic
 * size. The mouse wheel changes the level only in the Play state with the pointer off UI, and that
 * level is stored on the player's current room and saved. Room loads restore the stored level, an
 * expedition popup overrides it with its own multiplier until closed, and the ending finale pins
 * it at the default level.
 */
using System.Collections;
using DG.Tweening;
using TMPro;
using UnityEngine;
using UnityEngine.Experimental.Rendering.Universal;
using UnityEngine.Rendering;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using System.Linq;

public class CameraController : MonoBehaviour
{
	[Header("Gameplay Zoom")]
	[SerializeField] private CameraZoomSettings zoomSettings = new CameraZoomSettings();

	public Camera cam;
	public Volume GlobalVolume;
	Color32 defaultColor;

	private int currentZoomLevel = 1;
	private bool isGameplayActive;
	private PixelPerfectCamera pixelPerfectCamera;
	private int lastScreenWidth;
	private int lastScreenHeight;
	private float defaultOrthographicSize;
	private Coroutine resolutionZoomRoutine;
	private bool isExpeditionPopupZoomActive;
	private int zoomLevelBeforeExpeditionPopup = 1;
	private bool isEndingFinaleZoomLocked;

	public int CurrentZoomLevel => currentZoomLevel;

	void Awake()
	{
		StateManager.cameraController = this;
		if (cam != null)
			defaultColor = cam.backgroundColor;
		// With no camera assigned, this falls back to a pixel-perfect component on this object.
		pixelPerfectCamera = cam != null ? cam.GetComponent<PixelPerfectCamera>() : GetComponent<PixelPerfectCamera>();
		CacheScreenSize();
		// This size is the base that every zoom multiplier scales, and it is refreshed only after
		// a resolution change.
		CacheDefaultOrthographicSize();

		GameEvents.VisualEvents.SetBackgroundColor += SetBackgroundColor;
	}

	public void Start()
	{
		GameEvents.LoadRoom += SetGlobalVolume;
		GameEvents.LoadRoom += ApplyRoomZoom;
		GameEvents.GameStateChanged += ControlGlobalVolume;
		GameEvents.GameStateChanged += ControlGameplayZoom;
		GameEvents.ExpeditionEvents.PopupOpened += ApplyExpeditionPopupZoom;
		GameEvents.ExpeditionEvents.PopupClosed += ClearExpeditionPopupZoom;
	}

	public void OnDestroy()
	{
		GameEvents.VisualEvents.SetBackgroundColor -= SetBackgroundColor;
		GameEvents.LoadRoom -= SetGlobalVolume;
		GameEvents.LoadRoom -= ApplyRoomZoom;
		GameEvents.GameStateChanged -= ControlGlobalVolume;
		GameEvents.GameStateChanged -= ControlGameplayZoom;
		GameEvents.ExpeditionEvents.PopupOpened -= ApplyExpeditionPopupZoom;
		GameEvents.ExpeditionEvents.PopupClosed -= ClearExpeditionPopupZoom;
	}

	void Update()
	{
		ReapplyZoomIfResolutionChanged();

		if (!isGameplayActive || cam == null || IsPointerOverUI())
			return;

		float scroll = Input.mouseScrollDelta.y;
		if (Mathf.Approximately(scroll, 0f))
			return;

		// Wheel up raises the level, which picks a smaller multiplier and so zooms in; for
		// example, going from level 1 to 2 turns size 5 into 4.3.
		SetZoomLevel(currentZoomLevel + (scroll > 0 ? 1 : -1));
	}

	public void SetGlobalVolume(DungeonRoom room)
	{
		GlobalVolume.profile = room.volume;
	}

	public VolumeProfile defaultVolume;
	public void ControlGlobalVolume(GameState state)
	{
		// States not listed keep the profile set by the last room load.
		GlobalVolume.enabled = true;
		switch (state)
		{
			case GameState.Menu:
			case GameState.Upgrade:
			case GameState.Map:
				GlobalVolume.profile = defaultVolume;
				break;
		}
	}

	private void ControlGameplayZoom(GameState state)
	{
		isEndingFinaleZoomLocked = state == GameState.EndingFinale;
		isGameplayActive = state == GameState.Play;

		if (isEndingFinaleZoomLocked)
		{
			SetZoomLevel(zoomSettings.DefaultLevel, false);
			return;
		}

		// Leaving Play resets to the default level unless a popup zoom is showing, since closing
		// the popup restores the level itself.
		if (!isGameplayActive && !isExpeditionPopupZoomActive)
			SetZoomLevel(zoomSettings.DefaultLevel, false);
	}

	private void ApplyRoomZoom(DungeonRoom room)
	{
		if (isExpeditionPopupZoomActive)
			return;

		if (room == null)
			return;

		var playerRoom = GetPlayerRoom(room.type);
		// A stored level outside 0..3 is clamped, and the clamped value is written back to the
		// room in memory without saving.
		int zoomLevel = zoomSettings.ClampLevel(playerRoom != null ? playerRoom.ZoomLevel : zoomSettings.DefaultLevel);

		if (playerRoom != null && playerRoom.ZoomLevel != zoomLevel)
			playerRoom.ZoomLevel = zoomLevel;

		SetZoomLevel(zoomLevel, false);
	}

	private void ApplyExpeditionPopupZoom(ExpeditionRuntimeSnapshot dto)
	{
		// The level is recorded only on the first open, so a repeat open keeps the original, and
		// the popup zoom leaves currentZoomLevel untouched.
		if (!isExpeditionPopupZoomActive)
			zoomLevelBeforeExpeditionPopup = currentZoomLevel;

		isExpeditionPopupZoomActive = true;
		ApplyZoomMultiplier(zoomSettings.ExpeditionMultiplier);
	}

	private void ClearExpeditionPopupZoom()
	{
		if (!isExpeditionPopupZoomActive)
			return;

		isExpeditionPopupZoomActive = false;
		int zoomLevel = isGameplayActive ? zoomLevelBeforeExpeditionPopup : zoomSettings.DefaultLevel;
		SetZoomLevel(zoomLevel, false);
	}

	public void SetZoomLevel(int level, bool saveRoomPreference = true)
	{
		// The finale lock blocks only preference-saving calls such as wheel input, while calls
		// passing false still apply.
		if (isEndingFinaleZoomLocked && saveRoomPreference)
			return;

		int zoomLevel = zoomSettings.ClampLevel(level);
		// Calls passing false skip this check, so they always reapply the zoom and raise
		// ZoomLevelChanged.
		if (zoomLevel == currentZoomLevel && saveRoomPreference)
			return;

		currentZoomLevel = zoomLevel;
		ApplyZoomMultiplier(zoomSettings.GetMultiplier(zoomLevel));

		if (saveRoomPreference)
			SaveCurrentRoomZoom(zoomLevel);

		GameEvents.VisualEvents.ZoomLevelChanged?.Invoke(zoomLevel);
	}

	private void ApplyZoomMultiplier(float multiplier)
	{
		if (pixelPerfectCamera != null)
			pixelPerfectCamera.enabled = Mathf.Approximately(multiplier, 1f);

		if (cam == null)
			return;

		cam.orthographicSize = defaultOrthographicSize * multiplier;
	}

	private PlayerRoom GetPlayerRoom(DungeonRoomType roomType)
	{
		if (roomType == DungeonRoomType.None || StateManager.PlayerData?.Rooms == null)
			return null;

		return StateManager.PlayerData.Rooms.FirstOrDefault(x => x.type == roomType);
	}

	private void SaveCurrentRoomZoom(int zoomLevel)
	{
		// This uses the player's current room type rather than the last loaded room, and with no
		// matching room nothing is stored or saved.
		var playerRoom = GetPlayerRoom(StateManager.PlayerData?.RoomType ?? DungeonRoomType.None);
		if (playerRoom == null)
			return;

		playerRoom.ZoomLevel = zoomLevel;
		SaveManager.Save();
	}

	private bool IsPointerOverUI()
	{
		return EventSystem.current != null && EventSystem.current.IsPointerOverGameObject();
	}

	private void ReapplyZoomIfResolutionChanged()
	{
		if (Screen.width == lastScreenWidth && Screen.height == lastScreenHeight)
			return;

		CacheScreenSize();
		if (cam == null)
			return;

		if (resolutionZoomRoutine != null)
			StopCoroutine(resolutionZoomRoutine);

		resolutionZoomRoutine = StartCoroutine(ReapplyZoomAfterResolutionChange());
	}

	private void CacheScreenSize()
	{
		lastScreenWidth = Screen.width;
		lastScreenHeight = Screen.height;
	}

	private IEnumerator ReapplyZoomAfterResolutionChange()
	{
		int zoomLevel = currentZoomLevel;

		if (pixelPerfectCamera != null)
			pixelPerfectCamera.enabled = true;

		yield return null;
		if (pixelPerfectCamera != null)
			CacheDefaultOrthographicSize();

		if (isExpeditionPopupZoomActive)
			ApplyZoomMultiplier(zoomSettings.ExpeditionMultiplier);
		else
			SetZoomLevel(zoomLevel, false);

		resolutionZoomRoutine = null;
	}

	private void CacheDefaultOrthographicSize()
	{
		if (cam != null)
			defaultOrthographicSize = cam.orthographicSize;
	}

	public void SetBackgroundColor(Color32 color, float duration)
	{
		// Black is treated as a request to return to the camera's starting background color.
		if (color == Color.black)
			color = defaultColor;

		// Killing running tweens first stops an earlier fade from fighting this one.
		cam.DOKill();
		cam.DOColor(color, duration);
	}
}
