/// <summary>
/// Members take implicit values from 0, so SessionResourcePopup is 0. It is also the value of an
/// unset ViewerType field; no member stands for an empty choice. Tier2BossHealthPopup is 39, and
/// inserting a member anywhere shifts every later value, which matters wherever these numbers are
/// stored.
/// </summary>
public enum ViewerType
{
    SessionResourcePopup,
    SessionTimerPopup,
    SessionEndPopup,
    SessionExperiencePopup,
    MenuPopup,
    UpgradePopup,
    RoomSelectionPopup,
    SessionInfoPopup,
    SessionPartyPopup,
    SkillTreePopup,
    GuildPopup,
    BlacksmithPopup,
    SkillInfoPopup,
    RoomInfoPopup,
    InventoryPopup,
    SessionInventoryPopup,
    BlessingSelectionPopup,
    BlessingInfoPopup,
    SettingsPopup,
    TutorialPopup,
    NewGamePopup,
    GameCompletedPopup,
    HeroSelectionPopup,
    SessionRoomInfoPopup,
    ExpeditionPopup,
    ExpeditionRoomInfoPopup,
    ExpeditionHeroInfoPopup,
    PlayerAbilitySelectionPopup,
    ZoomPopup,
    SessionAbilityPopup,
    CodexPopup,
    EndingSequencePopup,
    NoEnemyWarningPopup,
    BlessingResetPopup,
    AscensionTreePopup,
    AscensionNodeInfoPopup,
    AscensionConfirmPopup,
    AscensionFinalizationPopup,
    BossHealthPopup,
    Tier2BossHealthPopup
}
