/*
 * Keeps a static registry that maps each ViewerType to its Viewer entry and creates UI instances
 * from the entry's prefab on demand. ViewerManager fills it in Awake through Add. Get and the
 * typed Popups accessors then return the live instance, or instantiate a new one under the entry's
 * transform and cache it in Viewer.item. IsNull and IsRegistered let callers check state without
 * creating anything, and SetPrefab swaps the prefab and drops the cached instance.
 */
using System.Collections.Generic;
using UnityEngine;

public static class Viewers
{
    /// <summary>
    /// Keyed by ViewerType; Add keeps a single entry per type.
    /// </summary>
    private static readonly Dictionary<ViewerType, Viewer> Items = new();

    public static T FindPopup<T>(ViewerType type)
    {
        // This indexes Items directly, so an unregistered type throws KeyNotFoundException; the
        // component lookup runs on the cached item object.
        return Unity.VisualScripting.ComponentHolderProtocol.GetComponent<T>(Items[type].item);
    }

    public static GameObject GetPrefab(ViewerType type)
    {
        // Returns null for an unregistered type instead of throwing.
        return Items.TryGetValue(type, out var item) ? item.prefab : null;
    }

    public static bool IsNull(ViewerType type)
    {
        // True when the type is unregistered or no instance is cached. Unity's Object truthiness
        // also treats a destroyed instance as null, so destroyed popups count as absent.
        return !Items.ContainsKey(type) || !Items[type].item;
    }


    public static bool IsRegistered(ViewerType type)
    {
        return Items.ContainsKey(type);
    }

    public static void CloseAllActivePopupsImmediately()
    {
        // Popups are gathered in one pass and closed in a second, so the closing calls run outside
        // the enumeration of Items.Values.
        var popupsToClose = new List<Popup>();

        foreach (var viewer in Items.Values)
        {
            // item bir UnityEngine.Object olduğu için null kontrolü yapıyoruz
            if (viewer.item is Popup popup && popup != null)
                popupsToClose.Add(popup);
        }

        for (int i = 0; i < popupsToClose.Count; i++)
            popupsToClose[i].CloseImmediately(); // Popup üzerindeki metot
    }


	/// <summary>
	/// Returns the live instance for the type, or instantiates the prefab under the entry's
	/// transform and caches its T component. An unregistered type throws at the Items lookup. If
	/// the prefab has no T component, GetComponent yields null, item stays null, and the next call
	/// instantiates again.
	/// </summary>
	public static T Get<T>(ViewerType type, System.Action<T> callBack = null) where T : Object
	{
		// Bu viewer sahnede duruyorsa geri dön
		if (!IsNull(type)) return (T)Items[type].item;

		// Viewer prefab'dan yeni bir nesne oluştur
		T result = Object.Instantiate(Items[type].prefab, Items[type].transform).GetComponent<T>();
		// Caching here makes later IsNull calls return false and lets later Get calls reuse this
		// instance.
		Items[type].item = result;

		// Eğer panel ise    
		if (result is Popup popup)
			popup.SetViewerType(type);

		return result;
	}


    public static void Add(Viewer item)
    {
        // Removing first makes re-registration replace the old entry, because Dictionary.Add alone
        // throws on a duplicate key. The replaced entry's cached instance is no longer tracked.
        Items.Remove(item.type);
        Items.Add(item.type, item);
    }

    public static void SetPrefab(ViewerType type, GameObject prefab)
    {
        // A null or destroyed prefab, an unregistered type, and a prefab identical to the current
        // one are all ignored.
        if (!prefab)
            return;

        if (!Items.TryGetValue(type, out var item))
            return;

        if (item.prefab == prefab)
            return;

        // The cached instance is detached so the next Get builds from the new prefab; the old one
        // is closed at once if it is still a live Popup.
        var oldItem = item.item;
        item.prefab = prefab;
        item.item = null;

        if (oldItem is Popup popup && popup)
            popup.CloseImmediately();
    }

    public class Popups
    {
        /// <summary>
        /// These are typed shortcuts over Get, with T inferred from the callback parameter type.
        /// Each one instantiates its popup if none is live, so callers that only want to check
        /// existence use IsNull instead.
        /// </summary>
        public static SessionResourcePopup SessionResourcePopup(System.Action<SessionResourcePopup> callBack = null) => Get(ViewerType.SessionResourcePopup, callBack);
        public static SessionTimerPopup SessionTimerPopup(System.Action<SessionTimerPopup> callBack = null) => Get(ViewerType.SessionTimerPopup, callBack);
        public static SessionEndPopup SessionEndPopup(System.Action<SessionEndPopup> callBack = null) => Get(ViewerType.SessionEndPopup, callBack);
        public static SessionExperiencePopup SessionExperiencePopup(System.Action<SessionExperiencePopup> callBack = null) => Get(ViewerType.SessionExperiencePopup, callBack);
        public static MenuPopup MenuPopup(System.Action<MenuPopup> callBack = null) => Get(ViewerType.MenuPopup, callBack);
        public static UpgradePopup UpgradePopup(System.Action<UpgradePopup> callBack = null) => Get(ViewerType.UpgradePopup, callBack);
        public static RoomSelectionPopup RoomSelectionPopup(System.Action<RoomSelectionPopup> callBack = null) => Get(ViewerType.RoomSelectionPopup, callBack);
        public static SessionInfoPopup SessionInfoPopup(System.Action<SessionInfoPopup> callBack = null) => Get(ViewerType.SessionInfoPopup, callBack);
        public static SessionPartyPopup SessionPartyPopup(System.Action<SessionPartyPopup> callBack = null) => Get(ViewerType.SessionPartyPopup, callBack);
        public static SkillTreePopup SkillTreePopup(System.Action<SkillTreePopup> callBack = null) => Get(ViewerType.SkillTreePopup, callBack);
        public static GuildPopup GuildPopup(System.Action<GuildPopup> callBack = null) => Get(ViewerType.GuildPopup, callBack);
        public static BlacksmithPopup BlacksmithPopup(System.Action<BlacksmithPopup> callBack = null) => Get(ViewerType.BlacksmithPopup, callBack);
        public static SkillInfoPopup SkillInfoPopup(System.Action<SkillInfoPopup> callBack = null) => Get(ViewerType.SkillInfoPopup, callBack);
        public static RoomInfoPopup RoomInfoPopup(System.Action<RoomInfoPopup> callBack = null) => Get(ViewerType.RoomInfoPopup, callBack);
        public static InventoryPopup InventoryPopup(System.Action<InventoryPopup> callBack = null) => Get(ViewerType.InventoryPopup, callBack);
        public static ExpeditionPopup ExpeditionPopup(System.Action<ExpeditionPopup> callBack = null) => Get(ViewerType.ExpeditionPopup, callBack);
        public static SessionInventoryPopup SessionInventoryPopup(System.Action<SessionInventoryPopup> callBack = null) => Get(ViewerType.SessionInventoryPopup, callBack);
        public static BlessingSelectionPopup BlessingSelectionPopup(System.Action<BlessingSelectionPopup> callBack = null) => Get(ViewerType.BlessingSelectionPopup, callBack);
        public static BlessingInfoPopup BlessingInfoPopup(System.Action<BlessingInfoPopup> callBack = null) => Get(ViewerType.BlessingInfoPopup, callBack);
        public static SettingsPopup SettingsPopup(System.Action<SettingsPopup> callBack = null) => Get(ViewerType.SettingsPopup, callBack);
        public static TutorialPopup TutorialPopup(System.Action<TutorialPopup> callBack = null) => Get(ViewerType.TutorialPopup, callBack);
        public static NewGamePopup NewGamePopup(System.Action<NewGamePopup> callBack = null) => Get(ViewerType.NewGamePopup, callBack);
        public static GameCompletedPopup GameCompletedPopup(System.Action<GameCompletedPopup> callBack = null) => Get(ViewerType.GameCompletedPopup, callBack);
        public static HeroSelectionPopup HeroSelectionPopup(System.Action<HeroSelectionPopup> callBack = null) => Get(ViewerType.HeroSelectionPopup, callBack);
        public static SessionRoomInfoPopup SessionRoomInfoPopup(System.Action<SessionRoomInfoPopup> callBack = null) => Get(ViewerType.SessionRoomInfoPopup, callBack);
		public static SessionAbilityPopup SessionAbilityPopup(System.Action<SessionAbilityPopup> callBack = null) => Get(ViewerType.SessionAbilityPopup, callBack);
        public static ExpeditionRoomInfoPopup ExpeditionRoomInfoPopup(System.Action<ExpeditionRoomInfoPopup> callBack = null) => Get(ViewerType.ExpeditionRoomInfoPopup, callBack);
        public static ExpeditionHeroInfoPopup ExpeditionHeroInfoPopup(System.Action<ExpeditionHeroInfoPopup> callBack = null) => Get(ViewerType.ExpeditionHeroInfoPopup, callBack);
        public static ZoomPopup ZoomPopup(System.Action<ZoomPopup> callBack = null) => Get(ViewerType.ZoomPopup, callBack);
        public static PlayerAbilitySelectionPopup PlayerAbilitySelectionPopup(System.Action<PlayerAbilitySelectionPopup> callBack = null) => Get(ViewerType.PlayerAbilitySelectionPopup, callBack);
        public static CodexPopup CodexPopup(System.Action<CodexPopup> callBack = null) => Get(ViewerType.CodexPopup, callBack);
        public static EndingSequencePopup EndingSequencePopup(System.Action<EndingSequencePopup> callBack = null) => Get(ViewerType.EndingSequencePopup, callBack);
        public static NoEnemyWarningPopup NoEnemyWarningPopup(System.Action<NoEnemyWarningPopup> callBack = null) => Get(ViewerType.NoEnemyWarningPopup, callBack);
        public static BlessingResetPopup BlessingResetPopup(System.Action<BlessingResetPopup> callBack = null) => Get(ViewerType.BlessingResetPopup, callBack);
		public static AscensionTreePopup AscensionTreePopup(System.Action<AscensionTreePopup> callBack = null) => Get(ViewerType.AscensionTreePopup, callBack);
		public static AscensionNodeInfoPopup AscensionNodeInfoPopup(System.Action<AscensionNodeInfoPopup> callBack = null) => Get(ViewerType.AscensionNodeInfoPopup, callBack);
		public static AscensionConfirmPopup AscensionConfirmPopup(System.Action<AscensionConfirmPopup> callBack = null) => Get(ViewerType.AscensionConfirmPopup, callBack);
        public static AscensionFinalizationPopup AscensionFinalizationPopup(System.Action<AscensionFinalizationPopup> callBack = null) => Get(ViewerType.AscensionFinalizationPopup, callBack);
        public static BossHealthPopup BossHealthPopup(System.Action<BossHealthPopup> callBack = null) => Get(ViewerType.BossHealthPopup, callBack);
        public static Tier2BossHealthPopup Tier2BossHealthPopup(System.Action<Tier2BossHealthPopup> callBack = null) => Get(ViewerType.Tier2BossHealthPopup, callBack);
    }
}
