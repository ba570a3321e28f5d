/*
 * Shows zoom-level buttons that highlight the current level, plus an end button that requests the
 * end of the looting session. The highlight follows ZoomLevelChanged while the popup is enabled.
 * It is also rebuilt from the current room's saved zoom on enable, on Show and in
 * RefreshForSession. The end button appears on SessionStarted and hides on SessionEnded. It stays
 * hidden while a boss fight is active, and Escape or Space presses it whenever it is visible.
 */
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

public class ZoomPopup : Popup
{
    [SerializeField] private DefaultButton level0Button;
    [SerializeField] private DefaultButton level1Button;
    [SerializeField] private DefaultButton level2Button;
    [SerializeField] private DefaultButton level3Button;
    [SerializeField] private Button endButton;

    private void Start()
    {
        GameEvents.GameplayEvents.SessionStarted += EnableEndButton;
        GameEvents.GameplayEvents.SessionEnded += DisableEndButton;
        DisableEndButton();
    }

    private void Update()
    {
        if (Input.GetKeyDown(KeyCode.Escape) || Input.GetKeyDown(KeyCode.Space))
        {
            // Escape and Space do nothing unless the end button is currently active.
            if (endButton.gameObject.activeSelf)
                OnEndLootingButton();
        }
    }

    private void OnEnable()
    {
        GameEvents.VisualEvents.ZoomLevelChanged += Refresh;
        Refresh(GetCurrentRoomZoomLevel());
    }

    private void OnDisable()
    {
        GameEvents.VisualEvents.ZoomLevelChanged -= Refresh;
    }

    private void OnDestroy()
    {
        GameEvents.GameplayEvents.SessionStarted -= EnableEndButton;
        GameEvents.GameplayEvents.SessionEnded -= DisableEndButton;
    }

    public override void Show()
    {
        // An active boss fight hides the end button; Show never turns it on.
        if (BossFightRuntime.IsActive)
            DisableEndButton();

        Refresh(GetCurrentRoomZoomLevel());
        base.Show();
    }

    public void SetZoomLevel(int level)
    {
        // Does nothing when no camera controller is set.
        StateManager.cameraController?.SetZoomLevel(level, true);
    }

    public void RefreshForSession()
    {
        DisableEndButton();
        Refresh(GetCurrentRoomZoomLevel());
    }

    public void OnEndLootingButton()
    {
        // The button is hidden before the boss check, so a press during a boss fight hides it but
        // requests nothing.
        DisableEndButton();
        if (BossFightRuntime.IsActive)
            return;

        GameEvents.GameplayEvents.SessionEndRequested?.Invoke();
    }

    private void EnableEndButton()
    {
        if (BossFightRuntime.IsActive)
        {
            DisableEndButton();
            return;
        }

        endButton.gameObject.SetActive(true);
        endButton.interactable = true;
    }

    private void DisableEndButton()
    {
        endButton.gameObject.SetActive(false);
        endButton.interactable = false;
    }

    private void Refresh(int selectedLevel)
    {
        // All four buttons are reset to default before the chosen one is selected, so at most one
        // looks selected.
        SetDefault(level0Button);
        SetDefault(level1Button);
        SetDefault(level2Button);
        SetDefault(level3Button);
        Select(GetButton(selectedLevel));
    }

    private int GetCurrentRoomZoomLevel()
    {
        PlayerRoom room = StateManager.PlayerData?.Rooms?.FirstOrDefault(x => x.type == StateManager.PlayerData.RoomType);
        // Uses the saved zoom of the room matching RoomType; without player data or a matching
        // room, it falls back to the camera's current level, then to 1.
        return room == null ? StateManager.cameraController?.CurrentZoomLevel ?? 1 : room.ZoomLevel;
    }

    private DefaultButton GetButton(int level)
    {
        // Any level other than 0, 2 or 3, such as -1 or 7, highlights the level 1 button.
        switch (level)
        {
            case 0: return level0Button;
            case 2: return level2Button;
            case 3: return level3Button;
            default: return level1Button;
        }
    }

    private static void Select(DefaultButton defaultButton)
    {
        if (defaultButton == null)
            return;

        defaultButton.GetComponent<Button>()?.Select();
        // The selection handler is called directly with no event data, and then the sprite is
        // swapped to the selected one.
        defaultButton.OnSelect(null);

        Image image = GetTargetImage(defaultButton);
        if (image != null)
            image.sprite = defaultButton.selectedSprite;
    }

    private static void SetDefault(DefaultButton defaultButton)
    {
        if (defaultButton == null)
            return;

        defaultButton.OnDeselect(null);

        Image image = GetTargetImage(defaultButton);
        if (image != null)
            image.sprite = defaultButton.defaultSprite;
    }

    private static Image GetTargetImage(DefaultButton defaultButton)
    {
        // Prefers the explicit target image; otherwise it uses the Button's target graphic when
        // that is an Image, or else null.
        if (defaultButton.target != null)
            return defaultButton.target;

        return defaultButton.GetComponent<Button>()?.targetGraphic as Image;
    }
}
