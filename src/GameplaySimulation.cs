/*
 * Plays the game automatically to measure progression, and writes a text report of each run. Start
 * subscribes handlers to the game's events and runs OnMenu. After that, every GameStateChanged
 * stops the running coroutine and starts the one for Menu, Upgrade, Map or Play. Menu starts runs,
 * Upgrade buys skills and weapons and sets up heroes, abilities and the expedition, Map picks a
 * room, and Play steers the attacker until the session ends, then sends the session-end popup to
 * Upgrade, Play Again or the end of the run. The event handlers collect figures in
 * currentSessionStats, which is non-null only during a session. FinalizeCurrentSession adds those
 * figures to runDatas[^1], the current run. Timeline lines go into reportBuilder and session
 * blocks into sessionReportBuilder; both are joined and saved to a file when the run completes, or
 * earlier if the object is disabled or destroyed.
 */
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using Newtonsoft.Json;
using UnityEngine;
using UnityEngine.UI;
using Utils.Coins;
using Utils.PlayerAbilities;
using Utils.Skills;
using Object = UnityEngine.Object;

public class GameplaySimulation : MonoBehaviour
{
    /// <summary>
    /// Folder under Application.persistentDataPath that WriteRunReport creates if needed and writes
    /// one text file per run into.
    /// </summary>
    const string ReportDirectoryName = "SimulationReports";
    /// <summary>
    /// Relative to Application.dataPath. ExportCheckpointIfNeeded writes PlayerData JSON here, and
    /// only when finishSimulationAfterSkill is not None.
    /// </summary>
    const string CheckpointExportDirectory = "-1_Data/Simulation Start States/Generated";

    [Header("Debugging")]
    public bool debugLogsEnabled = true;
    /// <summary>
    /// When false, WriteRunReport returns at once, so no report file is written, and the partial
    /// flushes in OnDisable and OnDestroy write nothing either.
    /// </summary>
    public bool writeRunReport = true;
    /// <summary>
    /// Adds a one-line console summary per session in FinalizeCurrentSession; the detailed session
    /// block is always appended to the report regardless.
    /// </summary>
    public bool logSessionSummary = true;

    /// <summary>
    /// Copied into Time.timeScale once in Start and reset to 1 in OnDisable. Scaled time also
    /// speeds up the WaitForSeconds delays and Time.deltaTime used by the hover movement.
    /// </summary>
    [Header("Parameters")] [Range(0, 50)] public int timeScale;
    /// <summary>
    /// Maximum world units per scaled second that the attacker moves toward its target in
    /// OnGameplay.
    /// </summary>
    [Range(1, 20)] public int hoverSpeed;

    /// <summary>
    /// One RunData per run, in run order. The last entry is always the current run, and Count + 1
    /// gives the next run ID.
    /// </summary>
    public List<RunData> runDatas = new List<RunData>();
    /// <summary>
    /// After the first run, OnMenu starts another only when isLoop is set and fewer than
    /// simulationCount runs exist; the first run starts regardless of these two.
    /// </summary>
    public bool isLoop;
    public int simulationCount;
    [Space(5)]
    public bool skillsOrdered;
    /// <summary>
    /// Used for any run whose ID has no matching entry in runSimulationStyles.
    /// </summary>
    public GameplaySimulationStyle defaultSimulationStyle = GameplaySimulationStyle.Balanced;
    /// <summary>
    /// Entry i sets the style of run i + 1, so run 1 uses index 0; see GetRunSimulationStyle.
    /// </summary>
    public List<GameplaySimulationStyle> runSimulationStyles = new List<GameplaySimulationStyle>();
    public bool autoPlaceHeroes = true;
    public bool autoSelectAbilities = true;
    public bool autoUseAbilities = true;
    public bool autoManageExpeditions = true;
    public bool autoPurchaseExpeditionUpgrades = true;
    [Min(0.05f)]
    public float abilityUseCheckInterval = 0.25f;

    [Header("Start State")]
    public bool loadPlayerDataFromReference;
    public TextAsset playerDataReference;
    /// <summary>
    /// When not None, buying this skill at any level ends the run at the next end check, and a
    /// PlayerData checkpoint is exported when the run completes.
    /// </summary>
    public SkillType finishSimulationAfterSkill = SkillType.None;

    /// <summary>
    /// Counts visits to the upgrade screen in the current run. StartNewRun sets it to 0 and
    /// OnUpgrade increments it first, so the first visit logs as 1.
    /// </summary>
    int UpgradeID = -1;

    /// <summary>
    /// Console timeline details longer than this are cut to 93 characters plus "...", giving 96 in
    /// total.
    /// </summary>
    const int MaxConsoleTimelineDetailLength = 96;
    /// <summary>
    /// After this many item-shortage checks in a row on a weapon, RegisterWeaponItemBlock stops
    /// trying that weapon for a while.
    /// </summary>
    const int WeaponMissingItemSkipThreshold = 5;
    /// <summary>
    /// Number of sessions, counted by totalSimulationSessionCount, during which an item-blocked
    /// weapon is skipped before it is tried again.
    /// </summary>
    const int WeaponItemBlockRetrySessions = 8;

    [Header("Datas")] public SkillTreeData skillTreeData;

    public EquipmentData weaponData;

    public ItemDropManager autoCollector;

    [Header("Upgrades")] public List<SkillType> focusedSkills;
    public List<WeaponType> focusedWeapons;
    public List<PlayerAbilityType> focusedAbilities;

    /// <summary>
    /// Position in focusedSkills for ordered mode. It moves forward only when the skill reaches max
    /// level or is skipped as maxed or an endpoint.
    /// </summary>
    public int currentSkillIndex;
    /// <summary>
    /// Index into the list from GetWeaponProgressionPlan. ResolveCurrentWeaponTargetIndex
    /// recomputes it, and it equals the plan's Count when there is no target.
    /// </summary>
    public int currentWeaponIndex;
    public int currentAbilityIndex;

    /// <summary>
    /// The state coroutine now running. OnGameStateChange stops it before starting the next one,
    /// and each state coroutine sets it to null when it finishes.
    /// </summary>
    Coroutine SimulatorCR;
    
    /// <summary>
    /// Sessions since the last upgrade visit. OnGameplay increments it and OnUpgrade resets it when
    /// play continues, so SessionStart's playCount + 1 is the session number since that visit.
    /// </summary>
    int playCount;
    /// <summary>
    /// Holds the report header, timeline and run summary. AppendRunSummary copies
    /// sessionReportBuilder into it, and WriteRunReport saves it to disk.
    /// </summary>
    StringBuilder reportBuilder;
    /// <summary>
    /// Collects session blocks and upgrade snapshots during the run. They are added to the main
    /// report under SESSION DETAILS only when the run summary is built.
    /// </summary>
    StringBuilder sessionReportBuilder;
    /// <summary>
    /// Non-null only from SessionStart until FinalizeCurrentSession, so handlers that use the
    /// null-conditional ignore events outside a session.
    /// </summary>
    SessionSimulationStats currentSessionStats;
    /// <summary>
    /// Largest single-session gain per coin type in this run. A gain above it is logged as a NEW
    /// BEST record.
    /// </summary>
    Dictionary<CoinType, long> bestSessionCoins = new Dictionary<CoinType, long>();
    /// <summary>
    /// Item-shortage checks in a row per weapon. It is reset when the weapon gets skipped or the
    /// shortage ends.
    /// </summary>
    Dictionary<WeaponType, int> weaponMissingItemChecks = new Dictionary<WeaponType, int>();
    /// <summary>
    /// Value of totalSimulationSessionCount at which a skipped weapon becomes eligible again.
    /// </summary>
    Dictionary<WeaponType, int> weaponItemSkipUntilSession = new Dictionary<WeaponType, int>();
    /// <summary>
    /// Elapsed time of the last timeline event per category, used for the SameType column.
    /// </summary>
    Dictionary<string, float> lastTimelineTimes = new Dictionary<string, float>();
    float nextAbilityUseCheckTime;
    float lastTimelineTime;
    int timelineEventCount;
    /// <summary>
    /// Sessions started in the current run. Unlike playCount it is never reset by upgrades, so it
    /// serves as the clock for weapon retry timing.
    /// </summary>
    int totalSimulationSessionCount;
    /// <summary>
    /// Set once the report file is written, so WriteRunReport and FlushPartialRunReport do not
    /// write a second file for the same run.
    /// </summary>
    bool currentRunReportWritten;
    /// <summary>
    /// Set when finishSimulationAfterSkill is bought. HasSimulationReachedSkillEnd then reports the
    /// run as finished.
    /// </summary>
    bool simulationFinishRequested;
    /// <summary>
    /// Chooses Continue over Play on the menu, and skips the new-game popup in OnMenu, for runs
    /// that resumed a loaded state.
    /// </summary>
    bool currentRunLoadedStartState;
    GameplaySimulationStyle activeSimulationStyle = GameplaySimulationStyle.Balanced;
    /// <summary>
    /// Cached by GetExpeditionRuntimeManager after the first scene lookup.
    /// </summary>
    ExpeditionRuntimeManager expeditionRuntimeManager;
    
    /// <summary>
    /// Pool of skills that chaotic mode may buy. Prune and purchase failures remove entries, and
    /// OnSkillUnlock adds new ones.
    /// </summary>
    public List<SkillType> chaoticSkills;
    /// <summary>
    /// Purchasable subset of chaoticSkills from the last request or purchase step.
    /// </summary>
    List<SkillType> currentChaoticSkills;
    /// <summary>
    /// Set when WeaponUnlockRequest finds a target with enough items and coins. It stays set until
    /// the next ForgeWeapon, and while set OnGameplay routes toward the upgrade screen.
    /// </summary>
    bool IsWeaponFocused;
    /// <summary>
    /// Set by SessionStart and cleared by SessionEnd. It ends the hover loop in OnGameplay.
    /// </summary>
    bool isSessionActive;

    /// <summary>
    /// Every event subscribed here is unsubscribed in OnDestroy, so the two lists must change
    /// together. OnMenu is started directly instead of waiting for a state change event.
    /// </summary>
    void Start()
    {
        // Clears any list set in the Inspector so run IDs start at 1.
        runDatas = new List<RunData>();
        autoCollector.isSimulation = true;

        // Game time runs at the configured speed for the whole simulation.
        UnityEngine.Time.timeScale = timeScale;

        GameEvents.GameStateChanged += OnGameStateChange;
        GameEvents.GameplayEvents.SessionStarted += SessionStart;
        GameEvents.GameplayEvents.LootingDone += SessionEnd;
        GameEvents.GameplayEvents.CollectCoin += OnCoinCollected;
        GameEvents.GameplayEvents.CollectItem += OnItemCollected;
        GameEvents.GameplayEvents.SessionXPGained += OnSessionXPGained;
        GameEvents.GameplayEvents.GainedRoomXP += OnRoomXPGained;
        GameEvents.CombatEvents.MobDied += OnMobDied;
        GameEvents.CombatEvents.PlayerWeaponDamage += OnPlayerWeaponDamage;
        GameEvents.CombatEvents.HeroDamage += OnHeroDamage;
        GameEvents.CombatEvents.AbilityDamage += OnAbilityDamage;
        GameEvents.CombatEvents.BlessingUsed += OnBlessingUsed;
        GameEvents.PlayerAbilityEvents.AbilityUnlocked += OnAbilityUnlocked;
        GameEvents.PlayerAbilityEvents.AbilitySlotSelected += OnAbilitySlotSelected;
        GameEvents.PlayerAbilityEvents.AbilitySlotUsed += OnAbilityUsed;
        GameEvents.ExpeditionEvents.RewardGenerated += OnExpeditionRewardGenerated;
        GameEvents.UpgradeEvents.UnlockSkill += OnSkillUnlock;
        GameEvents.UpgradeEvents.WeaponUnlocked += OnWeaponUnlocked;
        GameEvents.UpgradeEvents.BlessingUnlocked += OnBlessingUnlocked;
        GameEvents.ProgressionEvents.UnlockUpgradeTab += OnUpgradeTabUnlocked;
        GameEvents.ProgressionEvents.UnlockCoin += OnCoinUnlocked;
        GameEvents.ProgressionEvents.PartySlotUnlocked += OnPartySlotUnlocked;
        GameEvents.ProgressionEvents.OnHeroUnlocked += OnHeroUnlocked;
        GameEvents.ProgressionEvents.RoomLevelUp += OnRoomLevelUp;

        SimulatorCR = StartCoroutine(OnMenu());
    }

    /// <summary>
    /// Flushes the report before the handlers are detached, so an unfinished run still gets its
    /// summary and file. The flush does nothing if the run's report was already written.
    /// </summary>
    void OnDestroy()
    {
        FlushPartialRunReport("Destroyed");

        GameEvents.GameStateChanged -= OnGameStateChange;
        GameEvents.GameplayEvents.SessionStarted -= SessionStart;
        GameEvents.GameplayEvents.LootingDone -= SessionEnd;
        GameEvents.GameplayEvents.CollectCoin -= OnCoinCollected;
        GameEvents.GameplayEvents.CollectItem -= OnItemCollected;
        GameEvents.GameplayEvents.SessionXPGained -= OnSessionXPGained;
        GameEvents.GameplayEvents.GainedRoomXP -= OnRoomXPGained;
        GameEvents.CombatEvents.MobDied -= OnMobDied;
        GameEvents.CombatEvents.PlayerWeaponDamage -= OnPlayerWeaponDamage;
        GameEvents.CombatEvents.HeroDamage -= OnHeroDamage;
        GameEvents.CombatEvents.AbilityDamage -= OnAbilityDamage;
        GameEvents.CombatEvents.BlessingUsed -= OnBlessingUsed;
        GameEvents.PlayerAbilityEvents.AbilityUnlocked -= OnAbilityUnlocked;
        GameEvents.PlayerAbilityEvents.AbilitySlotSelected -= OnAbilitySlotSelected;
        GameEvents.PlayerAbilityEvents.AbilitySlotUsed -= OnAbilityUsed;
        GameEvents.ExpeditionEvents.RewardGenerated -= OnExpeditionRewardGenerated;
        GameEvents.UpgradeEvents.UnlockSkill -= OnSkillUnlock;
        GameEvents.UpgradeEvents.WeaponUnlocked -= OnWeaponUnlocked;
        GameEvents.UpgradeEvents.BlessingUnlocked -= OnBlessingUnlocked;
        GameEvents.ProgressionEvents.UnlockUpgradeTab -= OnUpgradeTabUnlocked;
        GameEvents.ProgressionEvents.UnlockCoin -= OnCoinUnlocked;
        GameEvents.ProgressionEvents.PartySlotUnlocked -= OnPartySlotUnlocked;
        GameEvents.ProgressionEvents.OnHeroUnlocked -= OnHeroUnlocked;
        GameEvents.ProgressionEvents.RoomLevelUp -= OnRoomLevelUp;
    }

    /// <summary>
    /// Resets Time.timeScale to 1 so the simulation's speed does not outlast the component.
    /// </summary>
    void OnDisable()
    {
        FlushPartialRunReport("Disabled");
        UnityEngine.Time.timeScale = 1F;
    }

    #region States

    /// <summary>
    /// Only one state coroutine runs at a time. Any other state stops the old coroutine and starts
    /// nothing, which leaves the simulation idle until a listed state comes.
    /// </summary>
    public void OnGameStateChange(GameState state)
    {
        if (SimulatorCR is not null)
            StopCoroutine(SimulatorCR);

        switch (state)
        {
            case GameState.Menu:
                SimulatorCR = StartCoroutine(OnMenu());
                return;
            case GameState.Upgrade:
                SimulatorCR = StartCoroutine(OnUpgrade());
                return;
            case GameState.Map:
                SimulatorCR = StartCoroutine(OnMap());
                return;
            case GameState.Play:
                SimulatorCR = StartCoroutine(OnGameplay());
                return;
        }
    }

    /// <summary>
    /// Order matters here. The style is picked before the report header, which prints it. The save
    /// is loaded before the weapon plan and chaotic pool are built, so owned weapons and known
    /// skills reflect the start state. The run is added before any timeline event, because
    /// LogTimelineEvent needs runDatas[^1] for its timestamps.
    /// </summary>
    public void StartNewRun()
    {
        // For example, after two finished runs Count is 2, so this run gets ID 3 and style index
        // 2.
        var runID = runDatas.Count + 1;
        activeSimulationStyle = GetRunSimulationStyle(runID);

        var runData = new RunData
        {
            runID = runID,
            runStartTime = Time.time
        };

        // Without a reference, the saved file is removed. TryLoadSimulationStartState then returns
        // false at once, and the branch below loads a fresh user.
        if (!loadPlayerDataFromReference)
            DeletePersistentPlayerData();

        currentRunLoadedStartState = TryLoadSimulationStartState();
        // A failed or missing reference falls back to a fresh save, so a run never starts on stale
        // persistent data.
        if (!currentRunLoadedStartState)
        {
            DeletePersistentPlayerData();
            SaveManager.LoadUser();
        }

        PopulateFocusedWeaponsIfEmpty();
        
        // Builds the chaotic pool from the skills of the save just loaded.
        if (!skillsOrdered)
            ChaoticOrderPrep();

        currentSkillIndex = 0;
        currentWeaponIndex = 0;
        currentAbilityIndex = 0;
        playCount = 0;
        IsWeaponFocused = false;
        UpgradeID = 0;
        reportBuilder = new StringBuilder(4096);
        sessionReportBuilder = new StringBuilder(4096);
        bestSessionCoins = new Dictionary<CoinType, long>();
        weaponMissingItemChecks = new Dictionary<WeaponType, int>();
        weaponItemSkipUntilSession = new Dictionary<WeaponType, int>();
        lastTimelineTimes = new Dictionary<string, float>();
        lastTimelineTime = 0F;
        timelineEventCount = 0;
        totalSimulationSessionCount = 0;
        currentRunReportWritten = false;
        simulationFinishRequested = false;

        // Must come before AppendReportHeader and LogTimelineEvent: the timeline returns early on
        // an empty run list and measures time from this run's start.
        runDatas.Add(runData);
        AppendReportHeader(runID);
        LogTimelineEvent("Run", "Started", $"Mode={GetSimulationMode()}, StartState={GetSimulationStartStateName()}, FinishSkill={finishSimulationAfterSkill}, TimeScale={timeScale}, HoverSpeed={hoverSpeed}");

        var menuPopup = Viewers.FindPopup<MenuPopup>(ViewerType.MenuPopup);
        // A loaded start state resumes it through Continue; a fresh run starts through Play, and
        // OnMenu then dismisses the new-game popup.
        if (currentRunLoadedStartState)
        {
            if (menuPopup is not null)
                menuPopup.ContinueButton();
        }
        else
        {
            menuPopup?.PlayButton();
        }
    }

    /// <summary>
    /// Public way to end the current run from the upgrade screen.
    /// </summary>
    public void RunEnded()
    {
        RunEndedFromUpgrade();
    }

    /// <summary>
    /// Returns true only when the option is on, a reference is assigned and SaveManager accepts its
    /// text. Each failure is logged and returns false so the caller starts fresh.
    /// </summary>
    bool TryLoadSimulationStartState()
    {
        if (!loadPlayerDataFromReference) return false;

        if (playerDataReference == null)
        {
            LogWarning($"Simulation start state is enabled, but no PlayerData reference is assigned. Starting fresh.");
            return false;
        }

        if (!SaveManager.TryLoadSimulationPlayerData(playerDataReference.text))
        {
            LogWarning($"Simulation failed to load start state from {playerDataReference.name}. Starting fresh.");
            return false;
        }

        LogWarning($"Simulation loaded start state from {playerDataReference.name}.");
        return true;
    }

    /// <summary>
    /// Removes PlayerData.json from the persistent data folder; nothing happens if the file is
    /// absent.
    /// </summary>
    static void DeletePersistentPlayerData()
    {
        var filePath = Application.persistentDataPath + "/PlayerData.json";
        if (File.Exists(filePath))
            File.Delete(filePath);
    }

    /// <summary>
    /// Gives "Fresh", the reference asset's name, or "MissingReference". It is used in the timeline
    /// and in the checkpoint file name.
    /// </summary>
    string GetSimulationStartStateName()
    {
        if (!loadPlayerDataFromReference) return "Fresh";
        return playerDataReference != null ? playerDataReference.name : "MissingReference";
    }

    /// <summary>
    /// Ends the run while the upgrade screen is open, then presses its Menu button. That leads back
    /// to OnMenu, which may start the next run.
    /// </summary>
    void RunEndedFromUpgrade()
    {
        CompleteRun();

        Viewers.FindPopup<UpgradePopup>(ViewerType.UpgradePopup)?.MenuButton();
    }

    /// <summary>
    /// Ends the run from the session-end popup. Its Play Again and Upgrade buttons are disabled
    /// first so nothing else can route the session. The scene load closes every session popup and
    /// shows the menu, and it asks for GameState.Menu.
    /// </summary>
    void RunEndedFromSession(SessionEndPopup sessionEndPopup)
    {
        CompleteRun();

        if (sessionEndPopup != null)
        {
            sessionEndPopup.playAgain.interactable = false;
            sessionEndPopup.upgrade.interactable = false;
        }

        SceneTransition.instance.LoadScene(delegate
        {
            sessionEndPopup?.Close();
            Viewers.Popups.SessionPartyPopup(null)?.Close();
            Viewers.Popups.SessionInventoryPopup(null)?.Close();
            Viewers.Popups.SessionTimerPopup(null)?.Close();
            Viewers.Popups.SessionResourcePopup(null)?.Close();
            Viewers.Popups.SessionExperiencePopup(null)?.Close();
            Viewers.Popups.SessionRoomInfoPopup(null)?.Close();
            // Checked for registration first, because this popup is closed without a
            // null-conditional.
            if (Viewers.IsRegistered(ViewerType.SessionAbilityPopup) && !Viewers.IsNull(ViewerType.SessionAbilityPopup))
                Viewers.Popups.SessionAbilityPopup(null).Close();
            Viewers.Popups.ZoomPopup(null)?.Close();
            Viewers.Popups.MenuPopup(null).Show(true);
        }, GameState.Menu);
    }

    /// <summary>
    /// The end time is stored first because the timeline, console log and summary all use the run's
    /// duration. The checkpoint export adds its path to the report, so it has to run before
    /// WriteRunReport saves the file.
    /// </summary>
    void CompleteRun()
    {
        runDatas[^1].runEndTime = Time.time;
        LogTimelineEvent("Run", "Completed", $"Duration={(runDatas[^1].runEndTime - runDatas[^1].runStartTime).FormatTime()}");
        LogWarning($"Run {runDatas[^1].runID} is lasted {(runDatas[^1].runEndTime - runDatas[^1].runStartTime).FormatTime()}.");
        AppendRunSummary();
        ExportCheckpointIfNeeded();
        WriteRunReport();
    }

    /// <summary>
    /// Waits for the scene transition only after the first run, since there is none before it. The
    /// first run always starts; later runs start only when looping and below simulationCount,
    /// otherwise the simulation idles on the menu. A second later, the new-game popup is dismissed
    /// for fresh runs.
    /// </summary>
    public IEnumerator OnMenu()
    {
        if (runDatas.Count > 0)
            yield return new WaitUntil(() => SceneTransition.instance.isCompleted);

        yield return new WaitUntil(() => !Viewers.IsNull(ViewerType.MenuPopup));

        if (runDatas.Count == 0)
        {
            StartNewRun();
        }
        else if (isLoop && runDatas.Count < simulationCount)
        {
            LogWarning("-----------------------------------------------------------------------");
            StartNewRun();
        }

        yield return new WaitForSeconds(1F);

        if (!currentRunLoadedStartState && !Viewers.IsNull(ViewerType.NewGamePopup))
        {
            Viewers.FindPopup<NewGamePopup>(ViewerType.NewGamePopup)?.Continue();
        }

        SimulatorCR = null;
    }

    /// <summary>
    /// Runs once per visit to the upgrade screen. It forges the focused weapon, buys skills until
    /// none is ready, then places heroes, selects abilities, manages the expedition, buys at most
    /// one blessing and records a snapshot. Finally it ends the run or goes to the map.
    /// </summary>
    public IEnumerator OnUpgrade()
    {
        yield return new WaitUntil(() => SceneTransition.instance.isCompleted);
        yield return new WaitUntil(() => !Viewers.IsNull(ViewerType.UpgradePopup));

        UpgradeID++;

        if (IsWeaponFocused)
            ForgeWeapon();

        if (skillsOrdered)
        {
            // The request is checked again after each purchase, so buying continues until nothing
            // is affordable. The yields spread purchases over frames; chaotic mode waits half a
            // scaled second between buys.
            while (UpgradeRequestOrder())
            {
                yield return new WaitForEndOfFrame();
                UpgradeSkillOrder();
                yield return new WaitForEndOfFrame();
            }
        }
        else
        {
            while (UpgradeRequestChaotic())
            {
                yield return new WaitForEndOfFrame();
                UpgradeSkillChaotic();
                yield return new WaitForSeconds(0.5F);
            }
        }

        AutoPlaceUnlockedHeroes();
        SelectFocusedAbilities();
        AutoManageExpedition();
        BlessHero(HeroBlessingRequest());
        LogUpgradeSnapshot();

        // Checked after purchases, so a purchase of the finish skill during this visit ends the
        // run right here.
        if (HasSimulationReachedSkillEnd())
        {
            RunEndedFromUpgrade();
        }
        else
        {
            playCount = 0;
            Viewers.FindPopup<UpgradePopup>(ViewerType.UpgradePopup)?.MapButton();
        }

        SimulatorCR = null;
    }

    #endregion

    #region Upgrade

    /// <summary>
    /// Skips maxed and endpoint skills first, then reports whether the current focused skill can be
    /// bought now. It returns false once the list is used up.
    /// </summary>
    public bool UpgradeRequestOrder()
    {
        AdvanceFocusedSkillPastSimulationEndpoints();
        if (currentSkillIndex > focusedSkills.Count - 1) return false;
        return IsSkillPurchaseReady(focusedSkills[currentSkillIndex]);
    }

    /// <summary>
    /// Success is judged by comparing the level before and after. If the level did not rise, the
    /// index stays put and the skill is tried again on a later visit.
    /// </summary>
    public void UpgradeSkillOrder()
    {
        AdvanceFocusedSkillPastSimulationEndpoints();
        if (currentSkillIndex > focusedSkills.Count - 1) return;

        var skillType = focusedSkills[currentSkillIndex];
        var skillLevelBefore = skillType.GetSkillLevel();

        skillType.PurchaseSkill();

        if (skillType.GetSkillLevel() <= skillLevelBefore)
        {
            LogTimelineEvent("Skill", "Purchase Blocked", $"{skillType} | Revealed={skillType.IsRevealed()} | Purchasable={skillType.IsPurchasable()}");
            return;
        }

        TryPlaceHeroUnlockedBySkill(skillType);
        LogPurchasedSkill(skillType);
        RequestSimulationFinishIfNeeded(skillType);
        Log($"Upgrade ID: <color=#FFFFFF>{UpgradeID}</color> -- " + $"<color=#4CAF50>{skillType.GetSkillName()}</color> " +
            $"is upgraded to level <color=#2196F3>{skillType.GetSkillLevel()}</color> " +
            $"after <color=#FF9800>{playCount}</color> session.");
        
        // The index moves only at max level, so each focused skill is bought to its maximum before
        // the next one is started.
        if (skillType.IsMaxLevel())
            currentSkillIndex++;
    }

    /// <summary>
    /// Builds the pool from the player's skill list. Null entries, duplicates and skills that are
    /// not revealed, already maxed or endpoints are left out. With no player data the pool stays
    /// empty.
    /// </summary>
    public void ChaoticOrderPrep()
    {
        chaoticSkills = new List<SkillType>();

        if (StateManager.PlayerData?.Skills == null)
            return;

        for (int i = 0; i < StateManager.PlayerData.Skills.Count; i++)
        {
            var playerSkill = StateManager.PlayerData.Skills[i];
            if (playerSkill == null) continue;
            if (!IsSkillAvailableForSimulation(playerSkill.type)) continue;
            if (chaoticSkills.Contains(playerSkill.type)) continue;

            chaoticSkills.Add(playerSkill.type);
        }
    }

    /// <summary>
    /// Adds newly unlocked skills to the chaotic pool during a run, using the same availability
    /// rule and no duplicates.
    /// </summary>
    public void OnSkillUnlock(SkillType type)
    {
        if (!IsSkillAvailableForSimulation(type)) return;
        if (chaoticSkills.Contains(type)) return;

        chaoticSkills.Add(type);
    }

    /// <summary>
    /// Prunes the pool, then caches the skills that can be bought now. It returns false when the
    /// pool is empty or nothing is affordable.
    /// </summary>
    public bool UpgradeRequestChaotic()
    {
        PruneChaoticSkills();
        if (chaoticSkills.Count == 0) return false;

        currentChaoticSkills = GetPurchasableChaoticSkills();
        return currentChaoticSkills.Count > 0;
    }

    /// <summary>
    /// Candidates are computed again because state may have changed since the request, across the
    /// yield. A failed purchase removes the skill from the pool, unlike ordered mode, so it is not
    /// retried unless OnSkillUnlock adds it back.
    /// </summary>
    public void UpgradeSkillChaotic()
    {
        PruneChaoticSkills();
        currentChaoticSkills = GetPurchasableChaoticSkills();
        var selectedSkill = SelectChaoticSkillByStyle(currentChaoticSkills);
        if (selectedSkill == SkillType.None)
        {
            LogError("No valid chaotic skill purchase candidate was found.");
            return;
        }

        var skillLevelBefore = selectedSkill.GetSkillLevel();
        selectedSkill.PurchaseSkill();

        if (selectedSkill.GetSkillLevel() <= skillLevelBefore)
        {
            LogTimelineEvent("Skill", "Purchase Blocked", $"{selectedSkill} | Revealed={selectedSkill.IsRevealed()} | Purchasable={selectedSkill.IsPurchasable()}");
            chaoticSkills.Remove(selectedSkill);
            return;
        }

        TryPlaceHeroUnlockedBySkill(selectedSkill);
        LogPurchasedSkill(selectedSkill);
        RequestSimulationFinishIfNeeded(selectedSkill);
        Log($"Upgrade ID: <color=#FFFFFF>{UpgradeID}</color> -- " + $"<color=#4CAF50>{selectedSkill.GetSkillName()}</color> " +
            $"is upgraded to level <color=#2196F3>{selectedSkill.GetSkillLevel()}</color> " +
            $"after <color=#FF9800>{playCount}</color> session.");
        
        if (selectedSkill.IsMaxLevel())
            chaoticSkills.Remove(selectedSkill);
    }

    /// <summary>
    /// A skill is ready when it is not None, is revealed, is not an endpoint and is affordable now.
    /// </summary>
    bool IsSkillPurchaseReady(SkillType type)
    {
        return type != SkillType.None && type.IsRevealed() && !IsSimulationEndpointSkill(type) && type.IsPurchasable();
    }

    /// <summary>
    /// True once the finish skill was bought or is maxed. Otherwise, ordered mode ends when its
    /// index passes the list, and chaotic mode when the pruned pool is empty. A pool that is
    /// non-empty but unaffordable returns false, so play continues.
    /// </summary>
    bool HasSimulationReachedSkillEnd()
    {
        if (simulationFinishRequested || IsFinishSkillCompleted()) return true;

        if (skillsOrdered)
        {
            AdvanceFocusedSkillPastSimulationEndpoints();
            return currentSkillIndex > focusedSkills.Count - 1;
        }

        PruneChaoticSkills();
        return chaoticSkills.Count == 0;
    }

    /// <summary>
    /// Any purchase of the finish skill counts, even at level 1. IsFinishSkillCompleted covers
    /// start states where the skill is already maxed.
    /// </summary>
    void RequestSimulationFinishIfNeeded(SkillType type)
    {
        if (finishSimulationAfterSkill == SkillType.None) return;
        if (type != finishSimulationAfterSkill) return;

        simulationFinishRequested = true;
        LogTimelineEvent("Run", "Finish Requested", $"{type} purchased");
    }

    bool IsFinishSkillCompleted()
    {
        return finishSimulationAfterSkill != SkillType.None && finishSimulationAfterSkill.IsMaxLevel();
    }

    /// <summary>
    /// Creates the pool on demand. It then drops skills that became maxed, hidden or endpoints
    /// since they were added.
    /// </summary>
    void PruneChaoticSkills()
    {
        if (chaoticSkills == null)
        {
            chaoticSkills = new List<SkillType>();
            return;
        }

        chaoticSkills.RemoveAll(type => !IsSkillAvailableForSimulation(type));
    }

    /// <summary>
    /// Moves the ordered index past every maxed or endpoint skill in a row, logging each one, so
    /// callers always see a skill worth trying or the end of the list.
    /// </summary>
    void AdvanceFocusedSkillPastSimulationEndpoints()
    {
        while (currentSkillIndex <= focusedSkills.Count - 1 &&
               (focusedSkills[currentSkillIndex].IsMaxLevel() || IsSimulationEndpointSkill(focusedSkills[currentSkillIndex])))
        {
            var skipped = focusedSkills[currentSkillIndex];
            currentSkillIndex++;
            LogTimelineEvent("Skill", "Skipped", $"{skipped} | Maxed={skipped.IsMaxLevel()} | Endpoint={IsSimulationEndpointSkill(skipped)}");
        }
    }

    List<SkillType> GetPurchasableChaoticSkills()
    {
        var purchasableSkills = new List<SkillType>();

        for (int i = 0; i < chaoticSkills.Count; i++)
        {
            var skillType = chaoticSkills[i];
            if (!IsSkillPurchaseReady(skillType)) continue;

            purchasableSkills.Add(skillType);
        }

        return purchasableSkills;
    }

    /// <summary>
    /// Keeps the highest score. When two scores are about equal, the later candidate replaces the
    /// kept one with a chance of one half, so list order does not always win ties.
    /// </summary>
    SkillType SelectChaoticSkillByStyle(List<SkillType> candidates)
    {
        if (candidates == null || candidates.Count == 0) return SkillType.None;

        var selectedSkill = SkillType.None;
        var selectedScore = float.MinValue;

        for (int i = 0; i < candidates.Count; i++)
        {
            var skillType = candidates[i];
            var score = GetSkillStyleScore(skillType, activeSimulationStyle);
            if (score > selectedScore || Mathf.Approximately(score, selectedScore) && Random.value > 0.5F)
            {
                selectedScore = score;
                selectedSkill = skillType;
            }
        }

        return selectedSkill;
    }

    /// <summary>
    /// Score = random 0–0.25 + style weight + low-level bonus. Weights and the low-level bonus move
    /// in steps of at least 4, so the random part only separates skills that would otherwise tie.
    /// Example, Balanced: a level-0 coin unlock also counts as economy, so 100+220+180+20 = 520
    /// plus random.
    /// </summary>
    float GetSkillStyleScore(SkillType type, GameplaySimulationStyle style)
    {
        if (type == SkillType.None) return float.MinValue;

        var randomTieBreaker = Random.Range(0F, 0.25F);

        switch (style)
        {
            case GameplaySimulationStyle.Combat:
                return randomTieBreaker + GetCombatScore(type) + GetLowLevelPreference(type);

            case GameplaySimulationStyle.Economy:
                return randomTieBreaker + GetEconomyScore(type) + GetLowLevelPreference(type);

            case GameplaySimulationStyle.RoomRush:
                return randomTieBreaker + GetRoomRushScore(type) + GetLowLevelPreference(type);

            case GameplaySimulationStyle.Balanced:
            default:
                return randomTieBreaker + GetBalancedScore(type) + GetLowLevelPreference(type);
        }
    }

    /// <summary>
    /// Categories overlap and add up. A hero unlock is also combat, since IsCombatSkill includes
    /// hero and party skills, so it scores 100+190+180 = 470 before the low-level bonus.
    /// </summary>
    float GetBalancedScore(SkillType type)
    {
        var score = 100F;

        if (IsRoomUnlockSkill(type)) score += 260F;
        if (IsCoinUnlockSkill(type)) score += 220F;
        if (IsHeroOrPartySkill(type)) score += 190F;
        if (IsAbilityUnlockSkill(type)) score += 190F;
        if (IsEconomySkill(type)) score += 180F;
        if (IsCombatSkill(type)) score += 180F;
        if (IsProgressionSkill(type)) score += 140F;

        return score;
    }

    /// <summary>
    /// Ability unlocks also count as combat, so 50+620+430 = 1100. A hero or party skill scores
    /// 50+620+390 = 1060, and both lead this style.
    /// </summary>
    float GetCombatScore(SkillType type)
    {
        var score = 50F;

        if (IsCombatSkill(type)) score += 620F;
        if (IsAbilityUnlockSkill(type)) score += 430F;
        if (IsHeroOrPartySkill(type)) score += 390F;
        if (IsEnemyUnlockSkill(type)) score += 260F;
        if (IsProgressionSkill(type)) score += 180F;
        if (IsEconomySkill(type)) score += 110F;
        if (IsCoinUnlockSkill(type)) score += 100F;
        if (IsRoomUnlockSkill(type)) score += 80F;

        return score;
    }

    /// <summary>
    /// A coin unlock also counts as economy, so it scores 50+650+520 = 1220, the highest here for a
    /// skill in no other category.
    /// </summary>
    float GetEconomyScore(SkillType type)
    {
        var score = 50F;

        if (IsEconomySkill(type)) score += 650F;
        if (IsCoinUnlockSkill(type)) score += 520F;
        if (IsProgressionSkill(type)) score += 320F;
        if (IsRoomUnlockSkill(type)) score += 260F;
        if (IsCombatSkill(type)) score += 130F;
        if (IsHeroOrPartySkill(type)) score += 120F;
        if (IsAbilityUnlockSkill(type)) score += 100F;

        return score;
    }

    /// <summary>
    /// A room unlock in no other category scores 50+850 = 900. A coin unlock still scores higher,
    /// because it also counts as economy: 50+560+470 = 1080.
    /// </summary>
    float GetRoomRushScore(SkillType type)
    {
        var score = 50F;

        if (IsRoomUnlockSkill(type)) score += 850F;
        if (IsCoinUnlockSkill(type)) score += 560F;
        if (IsEconomySkill(type)) score += 470F;
        if (IsProgressionSkill(type)) score += 340F;
        if (IsCombatSkill(type)) score += 130F;
        if (IsHeroOrPartySkill(type)) score += 120F;
        if (IsAbilityUnlockSkill(type)) score += 110F;

        return score;
    }

    /// <summary>
    /// Adds 20 at level 0, 16 at level 1, 12 at level 2, and 0 from level 5 up, so lower-level
    /// skills are bought first within a category.
    /// </summary>
    float GetLowLevelPreference(SkillType type)
    {
        var skillLevel = type.GetSkillLevel();
        return Mathf.Max(0F, 20F - skillLevel * 4F);
    }

    /// <summary>
    /// Combat covers the listed shared values. Any other skill counts as combat when it unlocks an
    /// ability, a hero or a party slot.
    /// </summary>
    bool IsCombatSkill(SkillType type)
    {
        return GetSharedValueType(type) switch
        {
            SharedValueType.InitialSpawnCount or
            SharedValueType.ChanceToSpawnSkeletonOnDeath or
            SharedValueType.WeaponAreaSize or
            SharedValueType.WeaponDamage or
            SharedValueType.WeaponAttackDuration or
            SharedValueType.WeaponCritChance or
            SharedValueType.MagicalAttackChance or
            SharedValueType.NecroticRitual or
            SharedValueType.FallenSwordsChanceEverySecond or
            SharedValueType.AbilityDamage or
            SharedValueType.AbilityArea or
            SharedValueType.AbilityCooldownReduction or
            SharedValueType.AbilityDuration or
            SharedValueType.ExecutionChance or
            SharedValueType.EchoCastChance or
            SharedValueType.TwinCastChance
                => true,
            _ => IsAbilityUnlockSkill(type) || IsHeroOrPartySkill(type),
        };
    }

    /// <summary>
    /// The pattern's "or" binds tighter than "||", so the shared-value test is one term. Coin
    /// unlocks, chest unlocks and AutoLoot also count as economy.
    /// </summary>
    bool IsEconomySkill(SkillType type)
    {
        return GetSharedValueType(type) is
            SharedValueType.CoinValue or
            SharedValueType.ItemDropChance or
            SharedValueType.ItemValue or
            SharedValueType.WoodenChestChance or
            SharedValueType.WoodenChestRewardBonus or
            SharedValueType.DoubleDropChance ||
            IsCoinUnlockSkill(type) ||
            type == SkillType.UnlockWoodenChest ||
            type == SkillType.UnlockGoldenChest ||
            type == SkillType.AutoLoot;
    }

    bool IsProgressionSkill(SkillType type)
    {
        return GetSharedValueType(type) is
            SharedValueType.SessionDuration or
            SharedValueType.KillXP or
            SharedValueType.DoubleXPChance ||
            type == SkillType.UnlockExpeditions ||
            type == SkillType.GuildBatCount1 ||
            type == SkillType.GuildBatCount2 ||
            type == SkillType.GuildBatBonus1 ||
            type == SkillType.GuildBatBonus2 ||
            type == SkillType.RoomBatCount1 ||
            type == SkillType.RoomBatCount2 ||
            type == SkillType.RoomBatBonus1 ||
            type == SkillType.RoomBatBonus2;
    }

    /// <summary>
    /// Relies on the room unlock members being declared one after another between these two enum
    /// values; the coin and enemy ranges below rely on the same.
    /// </summary>
    bool IsRoomUnlockSkill(SkillType type)
    {
        return type >= SkillType.UnlockRoom_RustyMines && type <= SkillType.UnlockRoom_SanctumOfTheDeadKing;
    }

    bool IsCoinUnlockSkill(SkillType type)
    {
        return type >= SkillType.UnlockCoin_Silver && type <= SkillType.UnlockCoin_Diamond;
    }

    bool IsEnemyUnlockSkill(SkillType type)
    {
        return type >= SkillType.UnlockEnemy_Archer && type <= SkillType.UnlockEnemy_Knight;
    }

    bool IsHeroOrPartySkill(SkillType type)
    {
        // && binds tighter than ||. This gives two separate ranges: party slots 1 to 4, and the
        // hero unlocks.
        return type >= SkillType.UnlockPartySlot1 && type <= SkillType.UnlockPartySlot4 ||
               type >= SkillType.UnlockHero_Barbarian && type <= SkillType.UnlockHero_Crusader;
    }

    bool IsAbilityUnlockSkill(SkillType type)
    {
        return type is
            SkillType.UnlockAbility_Lightning or
            SkillType.UnlockAbility_FallenSwords or
            SkillType.UnlockAbility_ArrowRain or
            SkillType.UnlockAbility_Tornado or
            SkillType.UnlockAbility_Meteor or
            SkillType.UnlockAbility_WarHorn or
            SkillType.UnlockAbility_Necromancy;
    }

    /// <summary>
    /// Skills whose lookup returns null map to None, so they match no shared-value category.
    /// </summary>
    SharedValueType GetSharedValueType(SkillType type)
    {
        var skill = type.GetSkill();
        return skill is null ? SharedValueType.None : skill.sharedType;
    }

    /// <summary>
    /// Rule for staying in the chaotic pool: not None, revealed, below max level and not an
    /// endpoint.
    /// </summary>
    bool IsSkillAvailableForSimulation(SkillType type)
    {
        return type != SkillType.None && type.IsRevealed() && !type.IsMaxLevel() && !IsSimulationEndpointSkill(type);
    }

    /// <summary>
    /// A skill whose cost is no coin type and zero count is treated as an endpoint and never
    /// bought. A null cost does not count as an endpoint.
    /// </summary>
    bool IsSimulationEndpointSkill(SkillType type)
    {
        var cost = type.GetSkillCost();
        return cost != null && cost.type == CoinType.None && cost.count == 0;
    }

    #endregion

    #region Weapon

    /// <summary>
    /// Called after each session while no weapon is focused. It returns true, and sets the focus,
    /// only when the next eligible weapon has both enough items and enough coins. A shortage of
    /// items counts toward a temporary skip; a shortage of coins clears that count, since the items
    /// are there.
    /// </summary>
    public bool WeaponUnlockRequest()
    {
        if (!SkillType.WeaponAreaSize1.HasSkill())
        {
            LogTimelineEvent("Weapon", "Waiting", $"{SkillType.WeaponAreaSize1} is not purchased. Blacksmith is locked.");
            return false;
        }

        var weaponPlan = GetWeaponProgressionPlan();
        if (weaponPlan.Count == 0)
        {
            LogTimelineEvent("Weapon", "Skipped", "No weapon progression plan available.");
            return false;
        }

        // Points the index at the first weapon in the plan that is not owned and not being
        // skipped.
        ResolveCurrentWeaponTargetIndex(weaponPlan);
        
        // No target: either every unowned weapon is being skipped for now, or every planned weapon
        // is owned.
        if (currentWeaponIndex > weaponPlan.Count - 1)
        {
            if (HasUnforgedWeapon(weaponPlan))
                LogTimelineEvent("Weapon", "Skipped", "All remaining weapon targets are temporarily item-blocked.");
            else
            {
                LogTimelineEvent("Weapon", "All Forged");
                LogWarning($"All Weapons Forged at => {(Time.time - runDatas[^1].runStartTime).FormatTime()}");
            }
            return false;
        }
        
        var targetWeapon = weaponPlan[currentWeaponIndex];
        
        var hasEnoughItems = targetWeapon.HasEnoughItems();
        var hasEnoughCoins = targetWeapon.HasEnoughCoins();

        if (!hasEnoughItems)
        {
            RegisterWeaponItemBlock(targetWeapon);
            IsWeaponFocused = false;
            return false;
        }

        if (!hasEnoughCoins)
        {
            ClearWeaponItemBlock(targetWeapon);
            LogTimelineEvent("Weapon", "Waiting", $"{targetWeapon.GetName()} | Missing coins");
            IsWeaponFocused = false;
            return false;
        }

        if (!IsWeaponFocused)
        {
            LogTimelineEvent("Weapon", "Focused", targetWeapon.GetName());
            LogWarning($"Weapon {targetWeapon.GetName()} Focused at => {(Time.time - runDatas[^1].runStartTime).FormatTime()}");
        }

        IsWeaponFocused = true;
        ClearWeaponItemBlock(targetWeapon);
        return true;
    }

    /// <summary>
    /// Forges the target chosen by the last WeaponUnlockRequest. It counts as a success only if the
    /// weapon was not owned before and is owned after. The focus is cleared in every case, so the
    /// next session checks again.
    /// </summary>
    public void ForgeWeapon()
    {
        var weaponPlan = GetWeaponProgressionPlan();
        if (currentWeaponIndex > weaponPlan.Count - 1)
        {
            IsWeaponFocused = false;
            return;
        }

        var targetWeapon = weaponPlan[currentWeaponIndex];
        var ownedBefore = targetWeapon.HasWeapon();
        targetWeapon.ForgeWeapon();

        if (!targetWeapon.HasWeapon() || ownedBefore)
        {
            LogTimelineEvent("Weapon", "Forge Blocked", $"{targetWeapon.GetName()} | Items={targetWeapon.HasEnoughItems()} | Coins={targetWeapon.HasEnoughCoins()}");
            IsWeaponFocused = false;
            return;
        }

        // Equips the newly forged weapon directly in player data.
        StateManager.PlayerData.Weapon = targetWeapon;
        LogTimelineEvent("Weapon", "Forged", $"{targetWeapon.GetName()} | SessionsSinceUpgrade={playCount}");
        Log($"Upgrade ID: <color=#FFFFFF>{UpgradeID}</color> -- " + $"<color=#4CAF50>{targetWeapon.GetName()}</color> " +
            $"is forged after <color=#FF9800>{playCount}</color> session.");
        currentWeaponIndex++;
        IsWeaponFocused = false;
    }

    void SkipOwnedFocusedWeapons(List<WeaponType> weaponPlan)
    {
        while (currentWeaponIndex < weaponPlan.Count && weaponPlan[currentWeaponIndex].HasWeapon())
        {
            LogTimelineEvent("Weapon", "Already Owned", weaponPlan[currentWeaponIndex].GetName());
            currentWeaponIndex++;
        }
    }

    /// <summary>
    /// Sets the index to the plan's Count when no weapon qualifies, which callers read as no
    /// target.
    /// </summary>
    void ResolveCurrentWeaponTargetIndex(List<WeaponType> weaponPlan)
    {
        for (int i = 0; i < weaponPlan.Count; i++)
        {
            var weaponType = weaponPlan[i];
            if (weaponType.HasWeapon() || IsWeaponTemporarilySkipped(weaponType)) continue;

            currentWeaponIndex = i;
            return;
        }

        currentWeaponIndex = weaponPlan.Count;
    }

    /// <summary>
    /// Example: a weapon blocked at session 10 is stored as 18. It is skipped while the session
    /// count is below 18 and tried again from session 18.
    /// </summary>
    bool IsWeaponTemporarilySkipped(WeaponType weaponType)
    {
        return weaponItemSkipUntilSession != null &&
               weaponItemSkipUntilSession.TryGetValue(weaponType, out var retryAfterSession) &&
               totalSimulationSessionCount < retryAfterSession;
    }

    bool HasUnforgedWeapon(List<WeaponType> weaponPlan)
    {
        for (int i = 0; i < weaponPlan.Count; i++)
        {
            if (!weaponPlan[i].HasWeapon()) return true;
        }

        return false;
    }

    /// <summary>
    /// Counts shortage checks for a weapon. The fifth check in a row sets the retry session to the
    /// current count plus 8 and resets the counter, so the cycle can repeat; checks one to four are
    /// only logged.
    /// </summary>
    void RegisterWeaponItemBlock(WeaponType weaponType)
    {
        weaponMissingItemChecks ??= new Dictionary<WeaponType, int>();
        weaponItemSkipUntilSession ??= new Dictionary<WeaponType, int>();

        weaponMissingItemChecks.TryGetValue(weaponType, out var checkCount);
        checkCount++;
        weaponMissingItemChecks[weaponType] = checkCount;

        if (checkCount >= WeaponMissingItemSkipThreshold)
        {
            weaponItemSkipUntilSession[weaponType] = totalSimulationSessionCount + WeaponItemBlockRetrySessions;
            weaponMissingItemChecks[weaponType] = 0;
            LogTimelineEvent("Weapon", "Skipped", $"{weaponType.GetName()} | Missing items after {WeaponMissingItemSkipThreshold} checks | RetryAfterSessions={WeaponItemBlockRetrySessions}");
            return;
        }

        LogTimelineEvent("Weapon", "Waiting", $"{weaponType.GetName()} | Missing items | Check={checkCount}/{WeaponMissingItemSkipThreshold}");
    }

    /// <summary>
    /// Clears both the shortage counter and any skip, so a weapon that later lacks items starts
    /// counting from one again.
    /// </summary>
    void ClearWeaponItemBlock(WeaponType weaponType)
    {
        weaponMissingItemChecks?.Remove(weaponType);
        weaponItemSkipUntilSession?.Remove(weaponType);
    }

    bool IsFocusedWeaponIndexValid()
    {
        return TryGetCurrentWeaponTarget(out _);
    }

    /// <summary>
    /// Used by OnGameplay to check that the focused weapon can still be paid for, without
    /// recomputing the index.
    /// </summary>
    bool TryGetCurrentWeaponTarget(out WeaponType targetWeapon)
    {
        var weaponPlan = GetWeaponProgressionPlan();
        if (currentWeaponIndex >= 0 && currentWeaponIndex < weaponPlan.Count)
        {
            targetWeapon = weaponPlan[currentWeaponIndex];
            return true;
        }

        targetWeapon = WeaponType.None;
        return false;
    }

    /// <summary>
    /// Returns the focused list itself when it is set. Otherwise it lists every weapon type from
    /// the data that is not None and lies before LightningSkill in the enum, owned or not.
    /// </summary>
    List<WeaponType> GetWeaponProgressionPlan()
    {
        if (focusedWeapons != null && focusedWeapons.Count > 0)
            return focusedWeapons;

        var sourceWeapons = StateManager.WeaponsData?.weapons ?? weaponData?.weapons;
        if (sourceWeapons == null)
            return new List<WeaponType>();

        return sourceWeapons
            .Where(x => x != null && x.weaponType != WeaponType.None && x.weaponType < WeaponType.LightningSkill)
            .Select(x => x.weaponType)
            .ToList();
    }

    /// <summary>
    /// Fills focusedWeapons once per run with weapons not yet owned, without duplicates and in data
    /// order, using the same filter as GetWeaponProgressionPlan. It must run after the save is
    /// loaded so ownership is correct.
    /// </summary>
    void PopulateFocusedWeaponsIfEmpty()
    {
        if (focusedWeapons != null && focusedWeapons.Count > 0)
            return;

        var sourceWeapons = StateManager.WeaponsData?.weapons ?? weaponData?.weapons;
        if (sourceWeapons == null)
        {
            focusedWeapons = new List<WeaponType>();
            LogTimelineEvent("Weapon", "Plan Missing", "No weapon data found.");
            return;
        }

        focusedWeapons = sourceWeapons
            .Where(x => x != null && x.weaponType != WeaponType.None && x.weaponType < WeaponType.LightningSkill)
            .Select(x => x.weaponType)
            .Where(type => !type.HasWeapon())
            .Distinct()
            .ToList();
    }

    /// <summary>
    /// Returns the first hero, in party-data order, that has blessing slots left and can afford the
    /// blessing cost. It returns None otherwise. A null blessing list is replaced with an empty one
    /// so it can be counted.
    /// </summary>
    public HeroType HeroBlessingRequest()
    {
        if (StateManager.PlayerData.Heroes.Count == 0) return HeroType.None;

        for (int i = 0; i < StateManager.PlayerData.Heroes.Count; i++)
        {
            var playerHero = StateManager.PlayerData.Heroes[i];
            var heroData = playerHero.heroType.GetHeroData();
            playerHero.blessings ??= new List<BlessingType>();

            if (heroData?.blessings == null) continue;
            if (playerHero.blessings.Count >= heroData.blessings.Count) continue;
            if (!playerHero.heroType.GetBlessingCost().IsPurchasable()) continue;

            return playerHero.heroType;
        }

        return HeroType.None;
    }

    /// <summary>
    /// Buys at most one random blessing for the given hero per upgrade visit.
    /// </summary>
    public void BlessHero(HeroType type)
    {
        if (type == HeroType.None) return;
        type.UnlockRandomBlessing();
    }

    #endregion

    #region Map

    /// <summary>
    /// Picks the room with the latest data order among those unlocked and starts it. When no room
    /// UI is available it logs the failure and leaves the map open, with no coroutine running.
    /// </summary>
    public IEnumerator OnMap()
    {
        yield return new WaitUntil(() => SceneTransition.instance.isCompleted);
        yield return new WaitUntil(() => !Viewers.IsNull(ViewerType.RoomSelectionPopup));

        var roomSelectionPopup = Viewers.FindPopup<RoomSelectionPopup>(ViewerType.RoomSelectionPopup);
        var roomIndex = GetSimulationRoomIndex(roomSelectionPopup);
        if (roomIndex < 0)
        {
            LogTimelineEvent("Room", "Selection Failed", "No unlocked room UI was available.");
            SimulatorCR = null;
            yield break;
        }

        roomSelectionPopup.ChangeLevelIndexClick(roomIndex);
        // Logged after the click, so it shows the room the popup just selected.
        LogTimelineEvent("Room", "Selected", StateManager.PlayerData.RoomType.ToString());
        roomSelectionPopup.Play();

        SimulatorCR = null;
    }

    #endregion

    #region Session

    /// <summary>
    /// Fires on SessionStarted. OnGameplay increments playCount only later, so playCount + 1 is
    /// this session's number since the last upgrade. The first ability attempt is allowed at once.
    /// </summary>
    public void SessionStart()
    {
        isSessionActive = true;
        totalSimulationSessionCount++;
        currentSessionStats = new SessionSimulationStats(playCount + 1, Time.time, StateManager.PlayerData.RoomType);
        currentSessionStats.startGuildTokens = GetCoinValue(CoinType.GuildToken);
        nextAbilityUseCheckTime = Time.time;
        LogTimelineEvent("Session", $"Started #{currentSessionStats.sessionIndex}",
            $"Room={currentSessionStats.roomType}, Weapon={StateManager.PlayerData.Weapon}, Party={FormatParty()}");
    }

    /// <summary>
    /// Runs on LootingDone. Clearing the flag ends the hover loop in OnGameplay, and the session's
    /// figures are added to the run.
    /// </summary>
    public void SessionEnd()
    {
        isSessionActive = false;
        FinalizeCurrentSession();
    }

    /// <summary>
    /// Steers the attacker toward a random living enemy every frame until the session ends. After
    /// the rewards are applied it chooses the next step: upgrade if the focused weapon is
    /// affordable, upgrade if a skill can be bought, end the run if no skills remain, otherwise
    /// play again.
    /// </summary>
    public IEnumerator OnGameplay()
    {
        yield return new WaitUntil(() => SceneTransition.instance.isCompleted);
        // Either the session has already begun or a tutorial popup blocks it; the tutorial is
        // dismissed when the session is not active yet.
        yield return new WaitUntil(() => isSessionActive is true || !Viewers.IsNull(ViewerType.TutorialPopup));
        if (!isSessionActive)
            Viewers.Popups.TutorialPopup().OnButtonClick();
        yield return new WaitUntil(() => isSessionActive is true);
        yield return new WaitUntil(() => StateManager.attacker != null);

        playCount++;
        var hoverAttacker = StateManager.attacker.GetComponent<Transform>();
        StateManager.attacker.isSimulation = true;

        // Starts every session from the origin.
        hoverAttacker.position = Vector3.zero;

        Mob currentTarget = null;
        while (isSessionActive)
        {
            // The Unity null check also catches destroyed mobs, so a new target is picked when the
            // old one dies or disappears.
            if (currentTarget == null || currentTarget.HP <= 0F)
            {
                currentTarget = Radar.GetRandomEnemy();
            }

            if (currentTarget != null)
            {
                // Only x and y follow the target's aim point; the attacker keeps its own z.
                var attackerPos = new Vector3(currentTarget.aimPos.position.x, currentTarget.aimPos.position.y, hoverAttacker.position.z);
                // Example: hoverSpeed 10 at a scaled deltaTime of 0.02 moves at most 0.2 units
                // this frame, without overshooting the target.
                hoverAttacker.position = Vector3.MoveTowards(hoverAttacker.position, attackerPos, hoverSpeed * Time.deltaTime);
            }

            TryUseAbilities(currentTarget);
            yield return null;
        }

        yield return new WaitUntil(() => !Viewers.IsNull(ViewerType.SessionEndPopup));
        var sessionEndPopup = Viewers.FindPopup<SessionEndPopup>(ViewerType.SessionEndPopup);
        yield return new WaitUntil(() => sessionEndPopup == null || sessionEndPopup.RewardsApplied);

        // May set IsWeaponFocused from this session's rewards, before the routing below reads it.
        if (!IsWeaponFocused)
        {
            WeaponUnlockRequest();
        }

        if (IsWeaponFocused)
        {
            // The focus stays set until a forge attempt, so coins are checked again. If they fell
            // short, the player plays again and keeps the focus.
            if (TryGetCurrentWeaponTarget(out var targetWeapon) && targetWeapon.HasEnoughCoins())
            {
                LogTimelineEvent("Weapon", "Upgrade Route", targetWeapon.GetName());
                sessionEndPopup?.Upgrade();
            }
            else
            {
                sessionEndPopup?.PlayAgain();
            }
        }
        else if (skillsOrdered && UpgradeRequestOrder() || !skillsOrdered && UpgradeRequestChaotic())
        {
            sessionEndPopup?.Upgrade();
        }
        else if (HasSimulationReachedSkillEnd())
        {
            LogTimelineEvent("Run", "Ending", "No remaining simulation skills.");
            RunEndedFromSession(sessionEndPopup);
        }
        else
        {
            sessionEndPopup?.PlayAgain();
        }

        SimulatorCR = null;
    }

    /// <summary>
    /// Does nothing when auto-use is off, when there is no ability manager, or before the next
    /// allowed time. Both slots aim at the target's position, or at the origin with no target; the
    /// secondary slot is used only if it exists.
    /// </summary>
    void TryUseAbilities(Mob currentTarget)
    {
        if (!autoUseAbilities) return;
        if (StateManager.playerAbilityManager == null) return;
        if (Time.time < nextAbilityUseCheckTime) return;

        nextAbilityUseCheckTime = Time.time + abilityUseCheckInterval;
        var targetPosition = currentTarget != null ? currentTarget.transform.position : Vector3.zero;
        StateManager.playerAbilityManager.TryUseSelected(PlayerAbilitySlotType.Primary, targetPosition);

        if (PlayerAbilityExtension.HasSecondarySlot())
            StateManager.playerAbilityManager.TryUseSelected(PlayerAbilitySlotType.Secondary, targetPosition);
    }

    /// <summary>
    /// Places the hero at once when the purchased skill is one of the six hero unlocks.
    /// </summary>
    void TryPlaceHeroUnlockedBySkill(SkillType skillType)
    {
        if (!TryGetUnlockedHero(skillType, out var heroType)) return;

        PlaceHero(heroType);
    }

    /// <summary>
    /// Tries every owned hero. PlaceHero ignores heroes already in the party, so only new or
    /// unplaced ones take free slots.
    /// </summary>
    void AutoPlaceUnlockedHeroes()
    {
        if (!autoPlaceHeroes || StateManager.PlayerData?.Heroes == null) return;

        for (int i = 0; i < StateManager.PlayerData.Heroes.Count; i++)
        {
            PlaceHero(StateManager.PlayerData.Heroes[i].heroType);
        }
    }

    /// <summary>
    /// Puts the hero into the first empty party slot. When all slots are full it logs the failure;
    /// OnPartySlotUnlocked tries again later.
    /// </summary>
    void PlaceHero(HeroType heroType)
    {
        if (!autoPlaceHeroes || heroType == HeroType.None || StateManager.PlayerData?.Party == null) return;
        if (StateManager.PlayerData.Party.Contains(heroType)) return;

        for (int i = 0; i < StateManager.PlayerData.Party.Count; i++)
        {
            if (StateManager.PlayerData.Party[i] != HeroType.None) continue;

            StateManager.PlayerData.Party[i] = heroType;
            LogTimelineEvent("Hero", "Placed", $"{GetHeroName(heroType)} -> Slot {i}");
            LogWarning($"Hero <color=#4CAF50>{GetHeroName(heroType)}</color> placed in party slot {i} at => {ElapsedRunTime()}");
            return;
        }

        LogTimelineEvent("Hero", "Placement Failed", $"{GetHeroName(heroType)} | No free party slot");
        LogWarning($"Hero <color=#4CAF50>{GetHeroName(heroType)}</color> is unlocked but no party slot is free at => {ElapsedRunTime()}");
    }

    /// <summary>
    /// Puts the most recently unlocked ability in the primary slot and the next most recent in the
    /// secondary slot. Example: Lightning then Tornado unlocked gives Tornado primary and Lightning
    /// secondary. It reselects only when the slot holds something else.
    /// </summary>
    void SelectFocusedAbilities()
    {
        if (!autoSelectAbilities || StateManager.PlayerData == null) return;

        var unlockedAbilities = GetUnlockedFocusedAbilitiesByUnlockOrder();
        if (unlockedAbilities.Count == 0) return;

        var targetAbility = unlockedAbilities[^1];
        if (targetAbility != PlayerAbilityType.None && StateManager.PlayerData.SelectedPlayerAbility != targetAbility)
            targetAbility.SelectAbility(PlayerAbilitySlotType.Primary);

        if (!PlayerAbilityExtension.HasSecondarySlot()) return;

        var targetSecondaryAbility = PlayerAbilityType.None;
        for (int i = unlockedAbilities.Count - 2; i >= 0; i--)
        {
            if (unlockedAbilities[i] == targetAbility) continue;

            targetSecondaryAbility = unlockedAbilities[i];
            break;
        }

        if (targetSecondaryAbility != PlayerAbilityType.None &&
            StateManager.PlayerData.SelectedSecondaryPlayerAbility != targetSecondaryAbility)
            targetSecondaryAbility.SelectAbility(PlayerAbilitySlotType.Secondary);
    }

    /// <summary>
    /// Points the expedition at the latest unlocked room and the preferred owned hero, changing
    /// each only when it differs. Affordable upgrades are then bought if allowed.
    /// </summary>
    void AutoManageExpedition()
    {
        if (!autoManageExpeditions || StateManager.PlayerData?.Expedition == null) return;

        var runtime = GetExpeditionRuntimeManager();
        if (runtime == null) return;

        var targetRoom = GetHighestUnlockedRoomInDataOrder();
        if (targetRoom != DungeonRoomType.None && runtime.State.Slot.SelectedRoomType != targetRoom)
        {
            runtime.SetRoom(targetRoom);
            LogTimelineEvent("Expedition", "Room Selected", targetRoom.ToString());
        }

        var targetHero = GetExpeditionHeroTarget();
        if (targetHero != HeroType.None && runtime.State.Slot.AssignedHero != targetHero)
        {
            runtime.AssignHero(targetHero);
            LogTimelineEvent("Expedition", "Hero Assigned", GetHeroName(targetHero));
        }

        if (autoPurchaseExpeditionUpgrades)
            PurchaseAffordableExpeditionUpgrades(runtime);
    }

    /// <summary>
    /// The Unity null check triggers a new scene search if the cached manager was destroyed.
    /// </summary>
    ExpeditionRuntimeManager GetExpeditionRuntimeManager()
    {
        if (expeditionRuntimeManager == null)
            expeditionRuntimeManager = FindObjectOfType<ExpeditionRuntimeManager>();

        return expeditionRuntimeManager;
    }

    /// <summary>
    /// Returns the first owned hero in this fixed priority order, or None.
    /// </summary>
    HeroType GetExpeditionHeroTarget()
    {
        if (StateManager.PlayerData?.Heroes == null) return HeroType.None;

        var preferredHeroes = new[]
        {
            HeroType.Shaman,
            HeroType.Paladin,
            HeroType.Crusader,
            HeroType.Barbarian,
            HeroType.Ranger,
            HeroType.Pyromancer,
        };

        for (int i = 0; i < preferredHeroes.Length; i++)
        {
            if (GuildExtension.HasHero(preferredHeroes[i])) return preferredHeroes[i];
        }

        return HeroType.None;
    }

    /// <summary>
    /// Each pass buys at most one upgrade: the first affordable one in priority order. The next
    /// pass starts again from the top, so all affordable RewardCooldown levels come before
    /// CoinMultiplier. It stops after a pass with no purchase, or after 12 purchases.
    /// </summary>
    void PurchaseAffordableExpeditionUpgrades(ExpeditionRuntimeManager runtime)
    {
        if (runtime == null || !runtime.IsUnlocked) return;

        var preferredUpgrades = new[]
        {
            ExpeditionUpgradeType.RewardCooldown,
            ExpeditionUpgradeType.CoinMultiplier,
            ExpeditionUpgradeType.ChestDropRate,
        };

        for (int loop = 0; loop < 12; loop++)
        {
            var purchasedAny = false;

            for (int i = 0; i < preferredUpgrades.Length; i++)
            {
                var upgradeType = preferredUpgrades[i];
                var cost = runtime.GetUpgradeCost(upgradeType);
                if (cost == null) continue;
                if (!runtime.CanPurchaseUpgrade(upgradeType)) continue;
                if (!runtime.PurchaseUpgrade(upgradeType)) continue;

                // The cost was read before the purchase, so the log shows the price paid next to
                // the new level.
                LogTimelineEvent("Expedition", "Upgrade Purchased", $"{upgradeType} | Level={ExpeditionUpgradeService.GetLevel(runtime.State, upgradeType)} | Cost={cost.value} {cost.type}");
                purchasedAny = true;
                break;
            }

            if (!purchasedAny)
                return;
        }
    }

    /// <summary>
    /// Lists abilities that are owned: first those unlocked this run, in event order, then any
    /// others from player data, such as a loaded start state. There are no duplicates and no None.
    /// </summary>
    List<PlayerAbilityType> GetUnlockedFocusedAbilitiesByUnlockOrder()
    {
        var unlockedAbilities = new List<PlayerAbilityType>();

        if (runDatas is { Count: > 0 })
        {
            var currentRun = runDatas[^1];
            foreach (var unlock in currentRun.abilityUnlocks)
            {
                if (unlock.type == PlayerAbilityType.None) continue;
                if (!unlock.type.HasAbility()) continue;
                if (unlockedAbilities.Contains(unlock.type)) continue;

                unlockedAbilities.Add(unlock.type);
            }
        }

        foreach (var ability in StateManager.PlayerData.PlayerAbilities)
        {
            if (ability == PlayerAbilityType.None) continue;
            if (!ability.HasAbility()) continue;
            if (unlockedAbilities.Contains(ability)) continue;

            unlockedAbilities.Add(ability);
        }

        return unlockedAbilities;
    }

    /// <summary>
    /// A room unlock gets an extra Room Unlocked event, which the console shows as a warning.
    /// </summary>
    void LogPurchasedSkill(SkillType skillType)
    {
        LogTimelineEvent("Skill", "Purchased", $"{skillType.GetSkillName()} | Level={skillType.GetSkillLevel()} | SessionsSinceUpgrade={playCount}");
        if (TryGetUnlockedRoom(skillType, out var roomType))
            LogTimelineEvent("Room", "Unlocked", roomType.ToString());
    }

    /// <summary>
    /// Returns the child index of the room UI whose type matches the preferred room. If none
    /// matches, it returns the player's room count minus one, clamped to the children: 3 rooms and
    /// 5 children give 2, and 0 rooms give 0. A missing popup, content or room list gives -1.
    /// </summary>
    int GetSimulationRoomIndex(RoomSelectionPopup popup)
    {
        if (popup == null || popup.content == null || popup.content.childCount == 0 || StateManager.PlayerData?.Rooms == null)
            return -1;

        var preferredRoom = GetHighestUnlockedRoomInDataOrder();
        for (int i = 0; i < popup.content.childCount; i++)
        {
            var roomUI = popup.content.GetChild(i).GetComponent<RoomUI>();
            if (roomUI != null && roomUI.type == preferredRoom)
                return i;
        }

        return Mathf.Clamp(StateManager.PlayerData.Rooms.Count - 1, 0, popup.content.childCount - 1);
    }

    /// <summary>
    /// Keeps the last room in dungeon data order that the player has unlocked. If the data lists
    /// none of them, it falls back to the player's first room.
    /// </summary>
    DungeonRoomType GetHighestUnlockedRoomInDataOrder()
    {
        var highestRoom = DungeonRoomType.None;
        if (StateManager.DungeonData?.Rooms == null || StateManager.PlayerData?.Rooms == null)
            return highestRoom;

        for (int i = 0; i < StateManager.DungeonData.Rooms.Count; i++)
        {
            var room = StateManager.DungeonData.Rooms[i];
            if (room == null || room.type == DungeonRoomType.None) continue;
            if (!StateManager.PlayerData.Rooms.Any(playerRoom => playerRoom.type == room.type)) continue;

            highestRoom = room.type;
        }

        if (highestRoom == DungeonRoomType.None)
            return StateManager.PlayerData.Rooms.FirstOrDefault()?.type ?? DungeonRoomType.None;

        return highestRoom;
    }

    /// <summary>
    /// Ends the session's stats. The duration is kept at 0.01s or more so it stays positive. Coins
    /// and items are snapshotted, records are checked, and the totals are added to the current run.
    /// Clearing the stats afterwards makes a second call do nothing and makes late events be
    /// ignored.
    /// </summary>
    void FinalizeCurrentSession()
    {
        if (currentSessionStats == null) return;

        currentSessionStats.duration = Mathf.Max(0.01F, Time.time - currentSessionStats.startTime);
        currentSessionStats.endCoins = SnapshotCoins();
        currentSessionStats.endItems = SnapshotItems();
        currentSessionStats.endGuildTokens = GetCoinValue(CoinType.GuildToken);
        RecordNewBestSessionCoins(currentSessionStats);

        if (runDatas.Count > 0)
        {
            runDatas[^1].sessionCount++;
            runDatas[^1].kills += currentSessionStats.kills;
            runDatas[^1].xp += currentSessionStats.xp;
            runDatas[^1].roomXPEvents += currentSessionStats.roomXPEvents;
            runDatas[^1].AddActiveSessionCoins(currentSessionStats.coins);
            runDatas[^1].playerWeaponDamage += currentSessionStats.TotalPlayerWeaponDamage;
            runDatas[^1].playerWeaponHits += currentSessionStats.playerWeaponHits;
            runDatas[^1].playerCriticalHits += currentSessionStats.playerCriticalHits;
            runDatas[^1].playerWeaponKills += currentSessionStats.playerWeaponKills;
            runDatas[^1].heroDamage += currentSessionStats.TotalHeroDamage;
            runDatas[^1].abilityUses += currentSessionStats.TotalAbilityUses;
            runDatas[^1].abilityDamage += currentSessionStats.TotalAbilityDamage;
        }

        var sessionSummary = BuildSessionSummary(currentSessionStats);
        if (logSessionSummary)
            Log(sessionSummary);

        LogTimelineEvent("Session", $"Ended #{currentSessionStats.sessionIndex}",
            $"Kills={currentSessionStats.kills}, XP={currentSessionStats.xp}, Coins={FormatBalances(currentSessionStats.coins)}");

        AppendSessionBlock(currentSessionStats);
        currentSessionStats = null;
    }

    /// <summary>
    /// Minutes are kept at 0.01 or more for the per-minute rates. Example: 120 kills in 90 seconds
    /// is 1.5 minutes, giving 80.0/min.
    /// </summary>
    string BuildSessionSummary(SessionSimulationStats stats)
    {
        var duration = stats.duration;
        var minutes = Mathf.Max(0.01F, duration / 60F);
        return $"Session {stats.sessionIndex:000} | {stats.roomType} | {KExtensions.FormatTime(duration)} | " +
               $"Kills {stats.kills} ({stats.kills / minutes:0.0}/min) | XP {stats.xp} ({stats.xp / minutes:0.0}/min) | " +
               $"Coins {FormatBalances(stats.coins)} | Abilities {FormatDictionary(stats.abilityUses)}";
    }

    void AppendSessionBlock(SessionSimulationStats stats)
    {
        var duration = stats.duration;
        var minutes = Mathf.Max(0.01F, duration / 60F);
        AppendSessionLine($"SESSION {stats.sessionIndex:000}");
        AppendSessionLine($"  Time: {KExtensions.FormatTime(duration)}");
        AppendSessionLine($"  Room: {stats.roomType}");
        AppendSessionLine($"  Kills: {stats.kills} ({stats.kills / minutes:0.0}/min)");
        AppendSessionLine($"  XP: {stats.xp} ({stats.xp / minutes:0.0}/min)");
        AppendSessionLine($"  Room XP Events: {stats.roomXPEvents}");
        AppendSessionLine($"  Coins Gained: {FormatBalances(stats.coins)}");
        AppendSessionLine($"  Expedition Coins: {FormatDictionary(stats.expeditionCoins)} | Kills={stats.expeditionKills} | Chests={stats.expeditionChests}");
        AppendSessionLine($"  New Best Coins: {FormatNewBestCoins(stats)}");
        AppendSessionLine($"  Items Gained: {FormatItemCounts(stats.items)}");
        AppendSessionLine($"  Guild Tokens: {stats.startGuildTokens} -> {stats.endGuildTokens}");
        AppendSessionLine($"  Player Weapon Damage: {FormatDictionary(stats.playerWeaponDamage)}");
        AppendSessionLine($"  Player Weapon Hits: {stats.playerWeaponHits} | Critical Hits: {stats.playerCriticalHits} ({FormatPercentage(stats.playerCriticalHits, stats.playerWeaponHits)}) | Direct Kills: {stats.playerWeaponKills}");
        AppendSessionLine($"  Hero Damage: {FormatDictionary(stats.heroDamage)}");
        AppendSessionLine($"  Ability Uses: {FormatDictionary(stats.abilityUses)}");
        AppendSessionLine($"  Ability Damage: {FormatDictionary(stats.abilityDamage)}");
        AppendSessionLine($"  Blessings Used: {FormatDictionary(stats.blessingsUsed)}");
        AppendSessionLine($"  End Coins: {FormatBalances(stats.endCoins)}");
        AppendSessionLine($"  End Items: {FormatItemCounts(stats.endItems)}");
        AppendSessionLine(string.Empty);
    }

    /// <summary>
    /// Called from CompleteRun and from FlushPartialRunReport. The session details are copied in
    /// first, so they sit above the run summary, followed by totals, shares and the final player
    /// state.
    /// </summary>
    void AppendRunSummary()
    {
        if (runDatas.Count == 0 || StateManager.PlayerData == null) return;

        var run = runDatas[^1];

        var duration = Mathf.Max(0.01F, run.runEndTime - run.runStartTime);
        var minutes = Mathf.Max(0.01F, duration / 60F);

        if (sessionReportBuilder != null && sessionReportBuilder.Length > 0)
        {
            AppendSection("SESSION DETAILS");
            AppendReportLine(sessionReportBuilder.ToString().TrimEnd());
        }

        AppendSection("RUN SUMMARY");
        AppendReportLine($"Duration: {KExtensions.FormatTime(duration)}");
        AppendReportLine($"Sessions: {run.sessionCount}");
        AppendReportLine($"Kills: {run.kills} ({run.kills / minutes:0.0}/min)");
        AppendReportLine($"XP: {run.xp} ({run.xp / minutes:0.0}/min)");
        AppendReportLine($"Room XP Events: {run.roomXPEvents}");
        AppendReportLine($"Expedition Coins: {FormatDictionary(run.expeditionCoins)}");
        AppendReportLine($"Expedition Kills: {run.expeditionKills}");
        AppendReportLine($"Expedition Chests: {run.expeditionChests}");
        AppendReportLine($"Expedition Coin Share: {FormatExpeditionCoinShare(run)}");
        AppendReportLine($"Expedition Setup: {FormatExpeditionSetup()}");
        AppendReportLine($"Player Weapon Damage: {run.playerWeaponDamage}");
        AppendReportLine($"Player Weapon Hits: {run.playerWeaponHits}");
        AppendReportLine($"Player Critical Hits: {run.playerCriticalHits} ({FormatPercentage(run.playerCriticalHits, run.playerWeaponHits)})");
        AppendReportLine($"Player Weapon Kills: {run.playerWeaponKills}");
        AppendReportLine($"Hero Damage: {run.heroDamage}");
        AppendReportLine($"Ability Uses: {run.abilityUses}");
        AppendReportLine($"Ability Damage: {run.abilityDamage}");
        AppendReportLine($"Combat Damage Share: {FormatCombatDamageShare(run)}");
        AppendReportLine($"Ability Unlocks: {FormatAbilityUnlocks(run)}");
        AppendReportLine($"Final Weapon: {StateManager.PlayerData.Weapon}");
        AppendReportLine($"Final Party: {FormatParty()}");
        AppendReportLine($"Final Abilities: Primary={StateManager.PlayerData.SelectedPlayerAbility}, Secondary={StateManager.PlayerData.SelectedSecondaryPlayerAbility}");
        AppendReportLine($"Final Coins: {FormatBalances(SnapshotCoins())}");
    }

    string FormatAbilityUnlocks(RunData run)
    {
        if (run?.abilityUnlocks == null || run.abilityUnlocks.Count == 0) return "None";

        return string.Join(", ", run.abilityUnlocks.Select(x =>
            $"{x.type.GetName()} @ {KExtensions.FormatTime(x.elapsedTime)} ({x.completedSessions} sessions)"));
    }

    /// <summary>
    /// Writes the report at most once per run. The file name carries the run ID and a timestamp, so
    /// runs never overwrite each other's files.
    /// </summary>
    void WriteRunReport()
    {
        if (!writeRunReport || currentRunReportWritten || reportBuilder is null || runDatas.Count == 0) return;

        var directory = Path.Combine(Application.persistentDataPath, ReportDirectoryName);
        Directory.CreateDirectory(directory);

        var fileName = $"GameplaySimulation_Run_{runDatas[^1].runID}_{System.DateTime.Now:yyyyMMdd_HHmmss}.txt";
        var filePath = Path.Combine(directory, fileName);
        File.WriteAllText(filePath, reportBuilder.ToString());
        currentRunReportWritten = true;

        LogWarning($"Gameplay simulation report written: {filePath}");
    }

    /// <summary>
    /// Saves the player data at the end of a run that has a finish skill, so later runs can start
    /// from it. The path is added to the report, which is why this comes before WriteRunReport.
    /// </summary>
    void ExportCheckpointIfNeeded()
    {
        if (finishSimulationAfterSkill == SkillType.None) return;
        if (StateManager.PlayerData is null || runDatas.Count == 0) return;

        var directory = Path.Combine(Application.dataPath, CheckpointExportDirectory);
        Directory.CreateDirectory(directory);

        var startStateName = GetSafeFileName(GetSimulationStartStateName());
        var finishSkillName = GetSafeFileName(finishSimulationAfterSkill.ToString());
        var fileName = $"PlayerData_{startStateName}_To_{finishSkillName}_Run_{runDatas[^1].runID}_{System.DateTime.Now:yyyyMMdd_HHmmss}.json";
        var filePath = Path.Combine(directory, fileName);
        var json = JsonUtils.ToJson(StateManager.PlayerData, "unknown", Formatting.None);

        File.WriteAllText(filePath, json);
        AppendReportLine(string.Empty);
        AppendReportLine($"Checkpoint Export: {filePath}");
        LogWarning($"Simulation checkpoint exported: {filePath}");
    }

    /// <summary>
    /// Replaces each character that is invalid in a file name with '_'. Blank input becomes "None".
    /// </summary>
    static string GetSafeFileName(string value)
    {
        if (string.IsNullOrWhiteSpace(value)) return "None";

        var safeValue = value;
        var invalidCharacters = Path.GetInvalidFileNameChars();
        for (int i = 0; i < invalidCharacters.Length; i++)
            safeValue = safeValue.Replace(invalidCharacters[i], '_');

        return safeValue;
    }

    /// <summary>
    /// Compares each positive coin gain with this run's best. Example: a best of 500 and a gain of
    /// 800 record 800, keep 500 as the previous value and log a NEW BEST; a first gain shows "none"
    /// as previous.
    /// </summary>
    void RecordNewBestSessionCoins(SessionSimulationStats stats)
    {
        if (stats is null || stats.coins.Count == 0) return;

        bestSessionCoins ??= new Dictionary<CoinType, long>();

        foreach (var coin in stats.coins)
        {
            if (coin.Key == CoinType.None) continue;
            if (coin.Value <= 0) continue;

            bestSessionCoins.TryGetValue(coin.Key, out var previousBest);
            if (coin.Value <= previousBest) continue;

            bestSessionCoins[coin.Key] = coin.Value;
            stats.previousBestCoins[coin.Key] = previousBest;
            stats.newBestCoins[coin.Key] = coin.Value;

            var previousBestText = previousBest > 0 ? previousBest.ToString() : "none";
            LogTimelineEvent("Record", "NEW BEST", $"{coin.Key}: {coin.Value} | Previous={previousBestText} | Session={stats.sessionIndex:000}");
        }
    }

    /// <summary>
    /// Saves what the run has so far when it stops early. A session in progress is finalized. If
    /// the run never got an end time, it ends at the later of the last timeline event and now; for
    /// example, a run started at 100s and stopped at 460s gets 360s.
    /// </summary>
    void FlushPartialRunReport(string reason)
    {
        if (currentRunReportWritten || reportBuilder is null || runDatas is null || runDatas.Count == 0) return;

        if (currentSessionStats is not null && Time.time >= currentSessionStats.startTime)
            FinalizeCurrentSession();
        else
            currentSessionStats = null;

        var run = runDatas[^1];
        if (run.runEndTime <= 0F)
        {
            var fallbackElapsed = Mathf.Max(lastTimelineTime, Time.time - run.runStartTime);
            run.runEndTime = run.runStartTime + fallbackElapsed;
        }

        LogTimelineEvent("Run", "Interrupted", $"Reason={reason}, Duration={(run.runEndTime - run.runStartTime).FormatTime()}");
        AppendRunSummary();
        WriteRunReport();
    }

    /// <summary>
    /// Adds balances, party and selected abilities after each upgrade visit to the session details
    /// part of the report.
    /// </summary>
    void LogUpgradeSnapshot()
    {
        if (StateManager.PlayerData is null) return;

        AppendSessionLine($"UPGRADE SNAPSHOT {UpgradeID:000}");
        AppendSessionLine($"  Coins: {FormatBalances(SnapshotCoins())}");
        AppendSessionLine($"  Party: {FormatParty()}");
        AppendSessionLine($"  Abilities: Primary={StateManager.PlayerData.SelectedPlayerAbility}, Secondary={StateManager.PlayerData.SelectedSecondaryPlayerAbility}");
        AppendSessionLine(string.Empty);
    }

    void Log(string message)
    {
        if (!debugLogsEnabled) return;
        Debug.Log(message);
    }

    void LogWarning(string message)
    {
        if (!debugLogsEnabled) return;
        Debug.LogWarning(message);
    }

    void LogError(string message)
    {
        if (!debugLogsEnabled) return;
        Debug.LogError(message);
    }

    /// <summary>
    /// Elapsed time never goes backwards because of the Max. The delta is measured from the
    /// previous event and is 0 for the first. SameType is measured from the last event of the same
    /// category and is 0 the first time. Example: last event at 65s, last Skill event at 40s, Skill
    /// now at 70s gives +5s and +30s.
    /// </summary>
    void LogTimelineEvent(string category, string eventName, string detail = null)
    {
        if (runDatas is null || runDatas.Count == 0) return;

        var elapsed = Mathf.Max(lastTimelineTime, Time.time - runDatas[^1].runStartTime);
        var delta = timelineEventCount == 0 ? 0F : elapsed - lastTimelineTime;
        var safeCategory = category ?? "Event";
        var sameTypeDelta = lastTimelineTimes is not null && lastTimelineTimes.TryGetValue(safeCategory, out var lastSameTypeTime)
            ? elapsed - lastSameTypeTime
            : 0F;

        timelineEventCount++;
        lastTimelineTime = elapsed;
        lastTimelineTimes ??= new Dictionary<string, float>();
        lastTimelineTimes[safeCategory] = elapsed;

        var line = $"{timelineEventCount:0000} | {KExtensions.FormatTime(elapsed),8} | +{KExtensions.FormatTime(delta),8} | {safeCategory,-10} | +{KExtensions.FormatTime(sameTypeDelta),8} | {eventName}";
        if (!string.IsNullOrWhiteSpace(detail)) line += $" | {detail}";
        AppendReportLine(line);

        LogTimelineToConsole(safeCategory, eventName, detail, elapsed);
    }

    /// <summary>
    /// Important unlock events go out as warnings so they stand out in the console; all others go
    /// out as normal logs.
    /// </summary>
    void LogTimelineToConsole(string category, string eventName, string detail, float elapsed)
    {
        var shortLine = GetShortTimelineLine(category, eventName, detail, elapsed);
        var coloredLine = $"<color={GetTimelineColor(category)}>{shortLine}</color>";

        if (IsImportantTimelineEvent(category, eventName))
        {
            LogWarning(coloredLine);
            return;
        }

        Log(coloredLine);
    }

    string GetShortTimelineLine(string category, string eventName, string detail, float elapsed)
    {
        var line = $"[{KExtensions.FormatTime(elapsed)}] {category.ToUpperInvariant()} {eventName}";
        if (!string.IsNullOrWhiteSpace(detail))
            line += $": {GetCompactTimelineDetail(detail)}";

        return line;
    }

    /// <summary>
    /// Example: a 120-character detail becomes its first 93 characters plus "...".
    /// </summary>
    string GetCompactTimelineDetail(string detail)
    {
        if (string.IsNullOrWhiteSpace(detail) || detail.Length <= MaxConsoleTimelineDetailLength) return detail;

        return detail[..(MaxConsoleTimelineDetailLength - 3)] + "...";
    }

    /// <summary>
    /// Only unlock events, and party slot unlocks, count as important.
    /// </summary>
    bool IsImportantTimelineEvent(string category, string eventName)
    {
        return category switch
        {
            "Room" => eventName is "Unlocked",
            "Coin" => eventName is "Unlocked",
            "Ability" => eventName is "Unlocked",
            "Hero" => eventName is "Unlocked",
            "Party" => eventName is "Slot Unlocked",
            _ => false,
        };
    }

    string GetTimelineColor(string category)
    {
        return category switch
        {
            "Skill" => "#64B5F6",
            "Weapon" => "#FFB74D",
            "Hero" => "#81C784",
            "Party" => "#AED581",
            "Room" => "#4DD0E1",
            "Coin" => "#FFD54F",
            "Ability" => "#BA68C8",
            "Blessing" => "#F06292",
            "Session" => "#90A4AE",
            "Run" => "#FFFFFF",
            "UI" => "#A1887F",
            "Record" => "#4DB6AC",
            _ => "#E0E0E0",
        };
    }

    /// <summary>
    /// The column header matches the fields that LogTimelineEvent writes: number, elapsed, delta,
    /// category, same-category delta and event.
    /// </summary>
    void AppendReportHeader(int runID)
    {
        AppendReportLine("GAMEPLAY SIMULATION REPORT");
        AppendReportLine($"Run ID: {runID}");
        AppendReportLine($"Created: {System.DateTime.Now:yyyy-MM-dd HH:mm:ss}");
        AppendReportLine($"Mode: {GetSimulationMode()}");
        AppendReportLine($"Active Style: {activeSimulationStyle}");
        AppendReportLine($"Run Styles: {FormatList(runSimulationStyles)}");
        AppendReportLine($"Time Scale: {timeScale}");
        AppendReportLine($"Hover Speed: {hoverSpeed}");
        AppendReportLine($"Focused Skills: {FormatList(focusedSkills)}");
        AppendReportLine($"Focused Weapons: {FormatList(focusedWeapons)}");
        AppendReportLine($"Focused Abilities: {FormatList(focusedAbilities)}");
        AppendReportLine(string.Empty);
        AppendReportLine("TIMELINE");
        AppendReportLine("No   | Elapsed  | Delta    | Type       | SameType | Event");
        AppendReportLine("-----+----------+----------+------------+----------+------------------------------------------------------------");
    }

    /// <summary>
    /// Starts a blank line and underlines the title with dashes of the same length.
    /// </summary>
    void AppendSection(string title)
    {
        AppendReportLine(string.Empty);
        AppendReportLine(title);
        AppendReportLine(new string('-', title.Length));
    }

    /// <summary>
    /// Does nothing until StartNewRun creates the builder.
    /// </summary>
    void AppendReportLine(string message)
    {
        reportBuilder?.AppendLine(message);
    }

    void AppendSessionLine(string message)
    {
        sessionReportBuilder?.AppendLine(message);
    }

    void OnCoinCollected(CoinType type, int amount)
    {
        currentSessionStats?.AddCoin(type, amount);
    }

    /// <summary>
    /// Expedition rewards count toward the run even between sessions, and toward the session only
    /// while one is active. Rewards with a value of zero or less are skipped.
    /// </summary>
    void OnExpeditionRewardGenerated(ExpeditionSimulationResult result)
    {
        if (result == null || !result.HasRewards) return;

        if (runDatas.Count > 0)
        {
            runDatas[^1].expeditionKills += result.KillCount;
            if (result.IsChest)
                runDatas[^1].expeditionChests++;
        }

        if (currentSessionStats != null)
        {
            currentSessionStats.expeditionKills += result.KillCount;
            if (result.IsChest)
                currentSessionStats.expeditionChests++;
        }

        for (int i = 0; i < result.Rewards.Count; i++)
        {
            var reward = result.Rewards[i];
            if (reward == null || reward.value <= 0) continue;

            if (runDatas.Count > 0)
                runDatas[^1].AddExpeditionCoin(reward.type, reward.value);

            currentSessionStats?.AddExpeditionCoin(reward.type, reward.value);
        }
    }

    void OnItemCollected(ItemType type)
    {
        currentSessionStats?.AddItem(type);
    }

    void OnSessionXPGained(int value)
    {
        if (currentSessionStats != null)
            currentSessionStats.xp += value;
    }

    void OnRoomXPGained()
    {
        if (currentSessionStats != null)
            currentSessionStats.roomXPEvents++;
    }

    /// <summary>
    /// Every death counts as a kill, and it is also a weapon kill when the mob's last attacker is a
    /// HoverAttacker.
    /// </summary>
    void OnMobDied(Mob mob)
    {
        if (currentSessionStats != null)
        {
            currentSessionStats.kills++;
            if (mob != null && mob.LastAttacker is HoverAttacker)
                currentSessionStats.playerWeaponKills++;
        }
    }

    void OnPlayerWeaponDamage(WeaponType weaponType, int damage, bool isCritical)
    {
        currentSessionStats?.AddPlayerWeaponDamage(weaponType, damage, isCritical);
    }

    void OnHeroDamage(Hero hero, int damage)
    {
        if (currentSessionStats != null && hero != null)
            currentSessionStats.AddHeroDamage(hero.unitType, damage);
    }

    void OnAbilityDamage(PlayerAbilityType type, int damage)
    {
        currentSessionStats?.AddAbilityDamage(type, damage);
    }

    /// <summary>
    /// Computed in double. Example: 3 of 40 gives "7.5%", and a total of 0 gives "0.0%".
    /// </summary>
    static string FormatPercentage(long value, long total)
    {
        return total > 0 ? $"{value * 100D / total:0.0}%" : "0.0%";
    }

    /// <summary>
    /// Each source's share of the player, hero and ability damage combined.
    /// </summary>
    static string FormatCombatDamageShare(RunData run)
    {
        var totalDamage = run.playerWeaponDamage + run.heroDamage + run.abilityDamage;
        return $"Player={FormatPercentage(run.playerWeaponDamage, totalDamage)}, " +
               $"Heroes={FormatPercentage(run.heroDamage, totalDamage)}, " +
               $"Abilities={FormatPercentage(run.abilityDamage, totalDamage)}";
    }

    /// <summary>
    /// Expedition coins as a share of all coins. Example: 250 from expeditions and 750 from
    /// sessions gives 25.0%.
    /// </summary>
    static string FormatExpeditionCoinShare(RunData run)
    {
        if (run is null) return "0.0%";

        var expeditionTotal = run.expeditionCoins.Values.Sum();
        var activeTotal = run.activeSessionCoins.Values.Sum();
        return $"{FormatPercentage(expeditionTotal, activeTotal + expeditionTotal)} " +
               $"(Expedition={expeditionTotal}, Active={activeTotal})";
    }

    /// <summary>
    /// Shows "Locked" when there is no expedition manager, it is locked, or it has no state.
    /// </summary>
    string FormatExpeditionSetup()
    {
        var runtime = GetExpeditionRuntimeManager();
        if (runtime == null || !runtime.IsUnlocked || runtime.State == null) return "Locked";

        var state = runtime.State;
        var coinLevel = ExpeditionUpgradeService.GetLevel(state, ExpeditionUpgradeType.CoinMultiplier);
        var cooldownLevel = ExpeditionUpgradeService.GetLevel(state, ExpeditionUpgradeType.RewardCooldown);
        var chestLevel = ExpeditionUpgradeService.GetLevel(state, ExpeditionUpgradeType.ChestDropRate);

        return $"Room={state.Slot.SelectedRoomType}, Hero={state.Slot.AssignedHero}, " +
               $"CoinMultiplier L{coinLevel} ({runtime.CoinMultiplier:0.00}x), " +
               $"RewardCooldown L{cooldownLevel} ({runtime.RewardCooldown:0.00}s), " +
               $"ChestDropRate L{chestLevel} ({runtime.ChestDropRate:0.0}%)";
    }

    void OnBlessingUsed(HeroType heroType, BlessingType blessingType)
    {
        currentSessionStats?.AddBlessingUse(blessingType);
    }

    /// <summary>
    /// Keeps only the first unlock of each ability, with the time since run start and the sessions
    /// completed so far. It then reselects abilities at once instead of waiting for the next
    /// upgrade visit.
    /// </summary>
    void OnAbilityUnlocked(PlayerAbilityType type)
    {
        if (runDatas is { Count: > 0 })
        {
            var currentRun = runDatas[^1];
            if (!currentRun.abilityUnlocks.Any(x => x.type == type))
            {
                currentRun.abilityUnlocks.Add(new AbilityUnlockData
                {
                    type = type,
                    elapsedTime = Time.time - currentRun.runStartTime,
                    completedSessions = currentRun.sessionCount,
                });
            }
        }

        LogTimelineEvent("Ability", "Unlocked", type.GetName());
        SelectFocusedAbilities();
    }

    void OnAbilitySlotSelected(PlayerAbilitySlotType slotType, PlayerAbilityType type)
    {
        LogTimelineEvent("Ability", "Selected", $"{slotType}={type}");
    }

    void OnAbilityUsed(PlayerAbilitySlotType slotType, PlayerAbilityType type)
    {
        currentSessionStats?.AddAbilityUse(type);
    }

    void OnBlessingUnlocked(BlessingUI blessingUI, HeroType heroType, BlessingType blessingType)
    {
        LogTimelineEvent("Blessing", "Unlocked", $"{GetHeroName(heroType)} -> {blessingType}");
    }

    /// <summary>
    /// A new slot may take a hero that could not be placed before.
    /// </summary>
    void OnPartySlotUnlocked()
    {
        LogTimelineEvent("Party", "Slot Unlocked", $"Slots={StateManager.PlayerData.Party.Count}");
        AutoPlaceUnlockedHeroes();
    }

    void OnHeroUnlocked(HeroType type)
    {
        LogTimelineEvent("Hero", "Unlocked", GetHeroName(type));
        PlaceHero(type);
    }

    void OnRoomLevelUp(DungeonRoomType type)
    {
        LogTimelineEvent("Room", "Level Up", type.ToString());
    }

    void OnWeaponUnlocked(WeaponType type)
    {
        LogTimelineEvent("Weapon", "Unlocked", type.GetName());
    }

    void OnCoinUnlocked(CoinType type)
    {
        LogTimelineEvent("Coin", "Unlocked", type.ToString());
    }

    void OnUpgradeTabUnlocked(ViewerType type)
    {
        LogTimelineEvent("UI", "Upgrade Tab Unlocked", type.ToString());
    }

    /// <summary>
    /// Maps each hero unlock skill to its hero. It returns false for every other skill.
    /// </summary>
    bool TryGetUnlockedHero(SkillType skillType, out HeroType heroType)
    {
        switch (skillType)
        {
            case SkillType.UnlockHero_Barbarian: heroType = HeroType.Barbarian; return true;
            case SkillType.UnlockHero_Shaman: heroType = HeroType.Shaman; return true;
            case SkillType.UnlockHero_Ranger: heroType = HeroType.Ranger; return true;
            case SkillType.UnlockHero_Paladin: heroType = HeroType.Paladin; return true;
            case SkillType.UnlockHero_Pyromancer: heroType = HeroType.Pyromancer; return true;
            case SkillType.UnlockHero_Crusader: heroType = HeroType.Crusader; return true;
            default: heroType = HeroType.None; return false;
        }
    }

    /// <summary>
    /// Maps each room unlock skill to its room, for the Room Unlocked timeline event.
    /// </summary>
    bool TryGetUnlockedRoom(SkillType skillType, out DungeonRoomType roomType)
    {
        switch (skillType)
        {
            case SkillType.UnlockRoom_RustyMines: roomType = DungeonRoomType.RustyMines; return true;
            case SkillType.UnlockRoom_CrystalHollows: roomType = DungeonRoomType.CrystalHollows; return true;
            case SkillType.UnlockRoom_BuriedCatacombs: roomType = DungeonRoomType.BuriedCatacombs; return true;
            case SkillType.UnlockRoom_SwampedCrypt: roomType = DungeonRoomType.SwampedCrypt; return true;
            case SkillType.UnlockRoom_AltarOfAshes: roomType = DungeonRoomType.AltarOfAshes; return true;
            case SkillType.UnlockRoom_ObsidianCaverns: roomType = DungeonRoomType.ObsidianCaverns; return true;
            case SkillType.UnlockRoom_SanctumOfTheDeadKing: roomType = DungeonRoomType.SanctumOfTheDeadKing; return true;
            default: roomType = DungeonRoomType.None; return false;
        }
    }

    string GetSimulationMode()
    {
        return skillsOrdered ? "Ordered" : $"StyleWeighted/{activeSimulationStyle}";
    }

    /// <summary>
    /// Example: two listed styles give runs 1 and 2 those styles, and run 3 the default style.
    /// </summary>
    GameplaySimulationStyle GetRunSimulationStyle(int runID)
    {
        var styleIndex = runID - 1;
        if (runSimulationStyles != null && styleIndex >= 0 && styleIndex < runSimulationStyles.Count)
            return runSimulationStyles[styleIndex];

        return defaultSimulationStyle;
    }

    /// <summary>
    /// Uses the localized hero name when the hero data has one, otherwise the enum name.
    /// </summary>
    string GetHeroName(HeroType heroType)
    {
        var heroData = heroType.GetHeroData();
        return heroData?.name == null ? heroType.ToString() : heroData.name.GetLocalizedString();
    }

    string ElapsedRunTime()
    {
        return runDatas is { Count: > 0 } ? KExtensions.FormatTime(Time.time - runDatas[^1].runStartTime) : KExtensions.FormatTime(0F);
    }

    /// <summary>
    /// Current balances by coin type. A later entry with the same type overwrites an earlier one.
    /// </summary>
    Dictionary<CoinType, long> SnapshotCoins()
    {
        var coins = new Dictionary<CoinType, long>();
        if (StateManager.PlayerData?.Coins == null) return coins;

        for (int i = 0; i < StateManager.PlayerData.Coins.Count; i++)
        {
            var balance = StateManager.PlayerData.Coins[i];
            if (balance != null) coins[balance.type] = balance.value;
        }

        return coins;
    }

    Dictionary<ItemType, int> SnapshotItems()
    {
        var items = new Dictionary<ItemType, int>();
        if (StateManager.PlayerData?.Inventory == null) return items;

        for (int i = 0; i < StateManager.PlayerData.Inventory.Count; i++)
        {
            var item = StateManager.PlayerData.Inventory[i];
            if (item != null) items[item.type] = item.count;
        }

        return items;
    }

    /// <summary>
    /// Returns 0 when there is no player data, no coin list or no entry of that type.
    /// </summary>
    long GetCoinValue(CoinType type)
    {
        return StateManager.PlayerData?.Coins?.FirstOrDefault(x => x.type == type)?.value ?? 0L;
    }

    string FormatParty()
    {
        if (StateManager.PlayerData?.Party == null) return "None";

        return string.Join(", ", StateManager.PlayerData.Party.Select((hero, index) => $"Slot {index}: {hero}"));
    }

    /// <summary>
    /// Zero balances are dropped, so only coins the player holds or gained are shown.
    /// </summary>
    string FormatBalances(Dictionary<CoinType, long> values)
    {
        return values == null ? "None" : FormatDictionary(values.Where(x => x.Value != 0).ToDictionary(x => x.Key, x => x.Value));
    }

    string FormatNewBestCoins(SessionSimulationStats stats)
    {
        if (stats is null || stats.newBestCoins.Count == 0) return "None";

        return string.Join(", ", stats.newBestCoins.Select(x =>
        {
            stats.previousBestCoins.TryGetValue(x.Key, out var previous);
            var previousText = previous > 0 ? previous.ToString() : "none";
            return $"{x.Key}:{x.Value} (previous {previousText})";
        }));
    }

    string FormatItemCounts(Dictionary<ItemType, int> values)
    {
        return values == null ? "None" : FormatDictionary(values.Where(x => x.Value != 0).ToDictionary(x => x.Key, x => x.Value));
    }

    /// <summary>
    /// The int version keeps zero values, while the long version below drops them.
    /// </summary>
    string FormatDictionary<TKey>(Dictionary<TKey, int> values)
    {
        return values == null || values.Count == 0 ? "None" : string.Join(", ", values.Select(x => $"{x.Key}:{x.Value}"));
    }

    string FormatDictionary<TKey>(Dictionary<TKey, long> values)
    {
        return values == null || values.Count == 0 ? "None" : string.Join(", ", values.Where(x => x.Value != 0).Select(x => $"{x.Key}:{x.Value}"));
    }

    string FormatList<T>(List<T> values)
    {
        return values == null || values.Count == 0 ? "None" : string.Join(", ", values);
    }

    string StripRichText(string text)
    {
        if (string.IsNullOrEmpty(text)) return string.Empty;

        return text
            .Replace("<color=#FFFFFF>", string.Empty)
            .Replace("<color=#4CAF50>", string.Empty)
            .Replace("<color=#2196F3>", string.Empty)
            .Replace("<color=#FF9800>", string.Empty)
            .Replace("</color>", string.Empty);
    }

    #endregion
}
