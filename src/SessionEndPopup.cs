/*
 * Presents the end-of-session summary and applies its rewards. Show stops any earlier reveal,
 * resets the previous presentation, opens the popup and starts InitData. InitData first commits
 * loot to coin balances and registers high scores through ApplySessionRewards, then reveals loot
 * and item rows one at a time. Rows built by the coroutine are tracked so the next Show can
 * destroy them. PlayAgain and Upgrade stop the coroutine, lock both buttons and hand off to a
 * scene transition; with auto play on, a timed coroutine presses Play Again itself.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using DG.Tweening;
using Utils.Coins;
using Utils.Extensions;

public class SessionEndPopup : Popup
{
    private const float SteamDeckPopupScale = 1.25f;
    /// <summary>
    /// Shared by every instance so each reveal step reuses one wait object instead of allocating a
    /// new one.
    /// </summary>
    private static readonly WaitForSeconds RowRevealDelay = new WaitForSeconds(0.1f);

    [Header("Resources")]
    public Transform content;
    public GameObject sessionResourcePrefab;
    public GameObject resourcePrefab;
    public GameObject sessionEndItemPrefab;

    [Space(10)]
    public TextMeshProUGUI EXP;
    public TextMeshProUGUI skeletonsKilled;
    public Button playAgain, upgrade;

    /// <summary>
    /// Set once InitData has committed the rewards and reset to false by each Show, so it tells
    /// whether the current session's rewards are in.
    /// </summary>
    public bool RewardsApplied { get; private set; }

    /// <summary>
    /// For each coin type, whether this session's loot set a new high score; ApplySessionRewards
    /// fills it and the loot rows read it for their best marker.
    /// </summary>
    private readonly Dictionary<CoinType, bool> newHighScores = new Dictionary<CoinType, bool>();
    /// <summary>
    /// Every row InitData instantiated, so ResetPresentation removes only these and leaves other
    /// children of content in place, such as the EXP text that is moved to the end after each row.
    /// </summary>
    private readonly List<GameObject> generatedRows = new List<GameObject>();
    private Coroutine initRoutine;

    public Coroutine autoPlayCR;

    public void Show(SessionData sessionData)
    {
        SteamDeckPopupScaleUtility.ApplyScale(transform, SteamDeckPopupScale);
        // Stopping the old reveal before the reset keeps a coroutine from an earlier Show from
        // adding rows after they are cleared.
        StopInitRoutine();
        ResetPresentation();
        base.Show();
        initRoutine = StartCoroutine(InitData(sessionData));

        if(StateManager.PlayerData.settingsData.IsAutoPlay)
        {
            autoPlayCR = StartCoroutine(AutoPlayControl());
        }
    }

    public IEnumerator AutoPlayControl()
    {
        yield return new WaitForSeconds(2.5f);

        // Acts only if both buttons are still interactable. PlayAgain and Upgrade both disable
        // them, so a manual choice within the 2.5 seconds takes precedence.
        if(playAgain.interactable && upgrade.interactable)
        {
            playAgain.interactable = upgrade.interactable = false;

            CloseImmediately();
        
            PlayAgain();
        }

        autoPlayCR = null;
    }

    private void OnDestroy()
    {
        StopInitRoutine();
    }

    public IEnumerator InitData(SessionData sessionData)
    {
        if(sessionData == null)
        {
            initRoutine = null;
            yield break;
        }

        // Shows the values without a highlight first; they are written again after the rewards are
        // applied, once the high-score flags are known.
        SetGatheredEXP(sessionData.GatheredEXP, false);
        SetSkeletonsKilled(sessionData, false);

        int lootCount = sessionData.loots?.Count ?? 0;
        // Rewards are committed before the first yield, so they are applied even if the reveal
        // coroutine is stopped early.
        ApplySessionRewards(sessionData, newHighScores, out bool killsHighScore, out bool experienceHighScore);
        SetGatheredEXP(sessionData.GatheredEXP, experienceHighScore);
        SetSkeletonsKilled(sessionData, killsHighScore);
        RewardsApplied = true;

        for(int i=0; i<lootCount; i++)
        {
            Balance loot = sessionData.loots[i];
            // Guild tokens and null or zero loot get no row here; the guild token balance gets one
            // row after both loops.
            if(ShouldShowSessionLoot(loot) && content != null && sessionResourcePrefab != null && resourcePrefab != null)
            {
                // The delay comes before each instantiate, so with three visible loot entries the
                // first row appears after 0.1 s and the last after 0.3 s.
                yield return RowRevealDelay;

                // Each visible loot entry yields two rows: the session amount with its animated
                // value and best marker, then a ResourceUI showing the coin balance after the
                // reward.
                GameObject sessionResourceInstance = Instantiate(sessionResourcePrefab, content);
                if(sessionResourceInstance == null)
                    continue;

                generatedRows.Add(sessionResourceInstance);

                SessionResourceUI sessionResourceUI = sessionResourceInstance.GetComponent<SessionResourceUI>();
                if(sessionResourceUI != null)
                {
                    sessionResourceUI.SetCollectionEventsEnabled(false);
                    sessionResourceUI.Init(loot.type);
                    sessionResourceUI.SetAnimateValue(loot.value);
                    sessionResourceUI.SetBest(newHighScores.TryGetValue(loot.type, out bool isNewHighScore) && isNewHighScore);
                }

                GameObject resourceInstance = Instantiate(resourcePrefab, content, false);
                if(resourceInstance == null)
                    continue;

                generatedRows.Add(resourceInstance);

                ResourceUI resourceUI = resourceInstance.GetComponent<ResourceUI>();
                if(resourceUI != null)
                {
                    resourceUI.Init(loot.type.GetCoinBalance(), false);
                }

                // Keeps the EXP text after every row added so far.
                EXP?.transform.SetAsLastSibling();
            }
        }

        int itemCount = sessionData.items?.Count ?? 0;
        for(int i=0; i<itemCount; i++)
        {
            // Zero-count items are skipped. Each remaining item gets two rows from the same
            // prefab: first the count gathered this session, then the count that GetItem returns
            // for that type.
            if(sessionData.items[i].count != 0 && content != null && sessionEndItemPrefab != null)
            {
                yield return RowRevealDelay;

                GameObject sessionEndItemInstance = Instantiate(sessionEndItemPrefab, content);
                if(sessionEndItemInstance == null)
                    continue;

                generatedRows.Add(sessionEndItemInstance);

                SessionEndItemUI sessionEndItemUI = sessionEndItemInstance.GetComponent<SessionEndItemUI>();
                if(sessionEndItemUI != null)
                {
                    sessionEndItemUI.Init(sessionData.items[i].type, sessionData.items[i].count);
                }

                GameObject itemInstance = Instantiate(sessionEndItemPrefab, content);
                if(itemInstance == null)
                    continue;

                generatedRows.Add(itemInstance);

                SessionEndItemUI itemUI = itemInstance.GetComponent<SessionEndItemUI>();
                if(itemUI != null)
                {
                    itemUI.Init(sessionData.items[i].type, sessionData.items[i].type.GetItem().count);
                }

                EXP?.transform.SetAsLastSibling();
            }
        }

        // Closing row with the guild token balance; it is added whether or not the session looted
        // any tokens.
        if(content != null && resourcePrefab != null)
        {
            GameObject instance = Instantiate(resourcePrefab, content, false);
            generatedRows.Add(instance);

            ResourceUI resourceUI = instance.GetComponent<ResourceUI>();
            if(resourceUI != null)
            {
                resourceUI.Init(CoinType.GuildToken.GetCoinBalance(), false);
            }
        }
        
        initRoutine = null;
    }

    void SetGatheredEXP(int value, bool isNewHighScore)
    {
        if(EXP == null)
            return;

        EXP.SetTextIfChanged(LocalizationManager.GetString(Table.UI, "Session_GatheredEXP").Format(value.FormatBigNumber(2)));
        ApplyHighScoreTextAnimation(EXP, isNewHighScore);
    }

    void SetSkeletonsKilled(SessionData sessionData, bool isNewHighScore)
    {
        // When a boss tier was defeated, the kills label shows that tier's text instead of the
        // kill count, and the kills high-score highlight is turned off.
        string bossTierKey = sessionData.DefeatedBossTier switch
        {
            BossFightTier.Tier1 => "BossTier1Killed",
            BossFightTier.Tier2 => "BossTier2Killed",
            _ => null
        };

        if(skeletonsKilled != null)
        {
            skeletonsKilled.SetTextIfChanged(bossTierKey != null
                ? LocalizationManager.GetString(Table.UI, bossTierKey)
                : LocalizationManager.GetString(Table.UI, "Stats_SkeletonsKilled").Format(sessionData.GatheredKills.FormatBigNumber(2)));
        }

        ApplyHighScoreTextAnimation(skeletonsKilled, bossTierKey == null && isNewHighScore);
    }

    void ApplyHighScoreTextAnimation(TMP_Text text, bool isNewHighScore)
    {
        if(text == null)
            return;

        TextAnimator animator = text.GetComponent<TextAnimator>();
        // An animator is added only when a highlight is needed; an existing one is toggled, which
        // turns off a highlight left from the previous session.
        if(animator == null && isNewHighScore)
            animator = text.gameObject.AddComponent<TextAnimator>();

        if(animator != null)
            animator.enabled = isNewHighScore;
    }

    private bool ShouldShowSessionLoot(Balance loot)
    {
        return HasLootValue(loot) && loot.type != CoinType.GuildToken;
    }

    private static bool HasLootValue(Balance loot)
    {
        return loot != null && loot.value > 0;
    }

    public static void ApplySessionRewards(
        SessionData sessionData,
        Dictionary<CoinType, bool> highScores,
        out bool killsHighScore,
        out bool experienceHighScore)
    {
        // highScores may be null. In that case the caller gets no per-coin flags, but balances and
        // records are still updated.
        highScores?.Clear();

        int lootCount = sessionData.loots?.Count ?? 0;
        for(int i=0; i<lootCount; i++)
        {
            Balance loot = sessionData.loots[i];
            if(!HasLootValue(loot))
                continue;

            CoinType coinType = loot.type;
            // Adds the loot to the stored balance; for example, a balance of 40 plus loot of 15
            // becomes 55.
            coinType.SetCoinBalance(coinType.GetCoinBalance().value + loot.value);
        }

        // Kill and EXP records are registered after balances change and before per-coin records,
        // and all of it is saved once at the end.
        killsHighScore = SessionStatsExtension.RegisterSkeletonsKilledHighScore(sessionData.GatheredKills);
        experienceHighScore = SessionStatsExtension.RegisterGatheredEXPHighScore(sessionData.GatheredEXP);

        // Repeated coin types are each registered, and the dictionary keeps the flag of the last
        // entry for that type.
        for(int i=0; i<lootCount; i++)
        {
            Balance loot = sessionData.loots[i];
            if(!HasLootValue(loot))
                continue;

            bool isNewHighScore = loot.type.RegisterSessionLootHighScore(loot.value);
            if(highScores != null)
                highScores[loot.type] = isNewHighScore;
        }

        SaveManager.Save();
    }

    public void PlayAgain()
    {
        StopInitRoutine();

        if(playAgain != null)
            playAgain.interactable = false;

        if(upgrade != null)
            upgrade.interactable = false;

        if(SceneTransition.instance == null)
            return;

        // When reached from AutoPlayControl, this stops that same coroutine; autoPlayCR is cleared
        // here either way.
        if(autoPlayCR != null)
        {
            StopCoroutine(autoPlayCR);
            autoPlayCR = null;
        }

        SceneTransition.instance.LoadScene(
            () => {
                    GameEvents.GameplayEvents.ClearMobs?.Invoke();
                    Close();
                    GameEvents.GameplayEvents.SessionRestart?.Invoke();
                }, 
            GameState.Play );
    }

    public void Upgrade()
    {
        StopInitRoutine();

        if(playAgain != null)
            playAgain.interactable = false;

        if(upgrade != null)
            upgrade.interactable = false;

        if(SceneTransition.instance == null)
            return;

        if(autoPlayCR != null)
        {
            StopCoroutine(autoPlayCR);
            autoPlayCR = null;
        }

        ReturnToUpgrades(this);
    }

    /// <summary>
    /// Static so other popups can use the same path back. The transition callback closes source and
    /// the session HUD popups, then shows the upgrade popup.
    /// </summary>
    public static void ReturnToUpgrades(Popup source)
    {
        if(SceneTransition.instance == null)
            return;

        SceneTransition.instance.LoadScene(
            () => {
                    source.Close();
                    Viewers.Popups.SessionPartyPopup()?.Close();
                    Viewers.Popups.SessionInventoryPopup()?.Close();
                    Viewers.Popups.SessionTimerPopup()?.Close();
                    Viewers.Popups.SessionResourcePopup()?.Close();
                    Viewers.Popups.SessionExperiencePopup()?.Close();
                    Viewers.Popups.SessionRoomInfoPopup()?.Close();
                    // The ability popup is looked up only after the viewer registry confirms it is
                    // registered and not null, instead of using the null-conditional call the
                    // other popups use.
                    if(Viewers.IsRegistered(ViewerType.SessionAbilityPopup) && !Viewers.IsNull(ViewerType.SessionAbilityPopup))
                        Viewers.Popups.SessionAbilityPopup().Close();
                    Viewers.Popups.ZoomPopup()?.Close();
                    Viewers.Popups.UpgradePopup()?.Show();
                },
            GameState.Upgrade );
    }

    private void StopInitRoutine()
    {
        if(initRoutine == null)
            return;

        StopCoroutine(initRoutine);
        initRoutine = null;
    }

    private void ResetPresentation()
    {
        RewardsApplied = false;
        newHighScores.Clear();

        if(playAgain != null)
            playAgain.interactable = true;

        if(upgrade != null)
            upgrade.interactable = true;

        for(int i=generatedRows.Count-1; i>=0; i--)
        {
            GameObject generatedRow = generatedRows[i];
            // Destroyed rows compare equal to null in Unity, so rows already removed are skipped.
            // The rest are deactivated first because Destroy only takes effect at the end of the
            // frame.
            if(generatedRow == null)
                continue;

            generatedRow.SetActive(false);
            Destroy(generatedRow);
        }
        generatedRows.Clear();
    }
}
