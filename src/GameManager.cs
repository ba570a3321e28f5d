/*
 * Boots the game from a scene MonoBehaviour. Awake subscribes to HasGameplayData and
 * GameStateChanged, starts audio, copies every inspector-assigned data asset into StateManager's
 * static slots, spawns a background if none exists, loads the user save and ensures statistics
 * tracking. Start then applies layout adjustments and shows the main menu with the last reported
 * gameplay-data flag. It finally plays music for the last remembered room, or the default track.
 * GameState mirrors each GameStateChanged value, and the save is written when the application
 * quits.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Utils.Ascension;

public class GameManager : MonoBehaviour
{
    public GameState GameState;
    [Header("Global References")]
    public SkillTreeData skillTreeData;
    public AscensionTreeData ascensionTreeData;
    public ExpeditionUpgradeData expeditionUpgradeData;
    public ExpeditionBonusData expeditionBonusData;
    public PlayerAbilityData playerAbilityData;
    public SpriteData spriteData;
    public SharedValueData sharedValueData;
    public DungeonData dungeonData;
    public RoomBonusData roomBonusData;
    public EnemyData enemyData;
    public HeroesData partyData;
    public HeroWeaponData heroWeaponData;
    public ItemData itemData;
    public EquipmentData weaponsData;
    public TutorialData tutorialData;
    public LanguageData languageData;
    public SandboxBuildSettings sandboxBuildSettings;
    public GameObject canvas;
    [SerializeField] private GameObject sceneBackgroundPrefab;
    [Header("Steam Deck Prefabs")]
    [SerializeField] private GameObject roomInfoPopupSteamDeckPrefab;
    [Header("Others")]
    public List<string> supportedResolutions;

    public SFX music;
    private bool hasGameplayData;

    private void Awake()
    {
        // Subscribing in Awake means a HasGameplayData raised before Start is already stored when
        // the menu is shown.
        GameEvents.HasGameplayData += InitGame;
        GameEvents.GameStateChanged += UpdateGameState;
        AudioManager.Instance.Init();
        // Runs before SaveManager.LoadUser and the Start calls, so StateManager already holds the
        // data assets when those run.
        InitialAssignments();
        SpawnSceneBackground();
        SaveManager.LoadUser();
        StatisticsExtension.EnsureEventTracking();
    }

    private void OnApplicationQuit()
    {
        // In the editor, this also fires when play mode stops.
        SaveManager.Save();
    }

    void Start()
    {
        AscensionExtension.ApplySkillTreeShape();
        AscensionExtension.ApplyUpgradePopupShape();
        SteamDeckPopupScaleUtility.ApplyPrefabForDevice(ViewerType.RoomInfoPopup, roomInfoPopupSteamDeckPrefab);
        // hasGameplayData holds whatever HasGameplayData last reported before Start, and is false
        // if it never fired.
        Viewers.Popups.MenuPopup(null).Show(hasGameplayData);

        // A value of None skips the lookup. A room type with no matching room, or a room whose
        // music clip is null, also falls back to the default track below.
        DungeonRoomType lastRoom = StateManager.PlayerData.LastMusicRoom;

        DungeonRoom lastPlayedRoom =
            lastRoom == DungeonRoomType.None
            ? null
            : StateManager.DungeonData.Rooms.FirstOrDefault(x => x.type == lastRoom);

        SFX music =
            lastPlayedRoom != null && lastPlayedRoom.music.clip != null
            ? lastPlayedRoom.music
            : this.music;

        AudioManager.Play(music.clip, AudioType.Music, music.volume, true);
    }

    private void OnDestroy()
    {
        GameEvents.GameStateChanged -= UpdateGameState;
        GameEvents.HasGameplayData -= InitGame;
    }

    public void InitGame(bool hasGameplayData)
    {
        this.hasGameplayData = hasGameplayData;
    }

    /// <summary>
    /// Any state not listed leaves GameState as it was.
    /// </summary>
    public void UpdateGameState(GameState state)
    {
        switch (state)
        {
            case GameState.None:
                this.GameState = GameState.None;
                break;
            case GameState.Menu:
                this.GameState = GameState.Menu;
                break;
            case GameState.Play:
                this.GameState = GameState.Play;
                break;
            case GameState.Upgrade:
                this.GameState = GameState.Upgrade;
                break;
            case GameState.Map:
                this.GameState = GameState.Map;
                break;
            case GameState.EndingFinale:
                this.GameState = GameState.EndingFinale;
                break;
        }
    }

    /// <summary>
    /// Lets other code reach these assets through StateManager without a GameManager reference;
    /// unassigned fields are copied as null.
    /// </summary>
    public void InitialAssignments()
    {
        StateManager.SupportedResolutions = this.supportedResolutions;
        StateManager.TutorialData = this.tutorialData;
        StateManager.SkillTreeData = this.skillTreeData;
        StateManager.AscensionTreeData = this.ascensionTreeData;
        StateManager.ExpeditionUpgradeData = this.expeditionUpgradeData;
        StateManager.ExpeditionBonusData = this.expeditionBonusData;
        StateManager.PlayerAbilityData = this.playerAbilityData;
        StateManager.SpriteData = this.spriteData;
        StateManager.SharedValueData = this.sharedValueData;
        StateManager.DungeonData = this.dungeonData;
        StateManager.RoomBonusData = this.roomBonusData;
        StateManager.EnemyData = this.enemyData;
        StateManager.HeroesData = this.partyData;
        StateManager.ItemData = this.itemData;
        StateManager.WeaponsData = this.weaponsData;
        StateManager.HeroWeaponData = this.heroWeaponData;
        StateManager.LanguageData = this.languageData;
        StateManager.sandboxBuildSettings = this.sandboxBuildSettings;
        StateManager.Canvas = this.canvas;
    }

    private void SpawnSceneBackground()
    {
        // Passing true also finds inactive Background objects, so even an inactive one blocks
        // spawning.
        if (Object.FindObjectOfType<Background>(true) != null)
            return;

        // A missing prefab only logs a warning, and the scene then runs without a spawned
        // background.
        if (sceneBackgroundPrefab == null)
        {
            Debug.LogWarning($"{nameof(GameManager)} could not spawn scene background because no prefab was assigned.");
            return;
        }

        Instantiate(sceneBackgroundPrefab);
    }

    public void OnWishlistButton()
    {
        // Opens a fixed store page address through the platform's URL handler.
        Application.OpenURL("https://store.steampowered.com/app/4134650/?utm_medium=game&utm_campaign=demo&utm_source=itchio");
    }
}
