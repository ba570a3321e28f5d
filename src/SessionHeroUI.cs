/*
 * Displays one hero's row during a session: avatar, level, blessing icons and a live damage
 * readout. Init clears the previous avatar, hides old blessing icons and refills them, reusing
 * inactive icon children before instantiating the prefab. Damage events are filtered to this row's
 * hero type and summed. SessionStarted resets the totals and starts a coroutine that refreshes the
 * info text every quarter second until SessionEnded stops it. Shamans show scaled boosted damage
 * instead of DPS.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.Serialization;
using TMPro;
using Utils.Extensions;
using static GameEvents.CombatEvents;
using static GameEvents.GameplayEvents;

public class SessionHeroUI : MonoBehaviour
{
    /// <summary>
    /// Static and readonly, so every instance's coroutine reuses this one wait object instead of
    /// allocating a new one each tick.
    /// </summary>
    private static readonly WaitForSeconds dpsInterval = new(0.25f);

    HeroType type;

    [Header("References")]
    public Transform avatarParent;
    public TextMeshProUGUI levelText;
    public TextMeshProUGUI infoText;

    [Space(5f)]
    public RectTransform blessingParent;
    public GameObject blessingIconPrefab;
    private RuntimeLayoutOptimizer blessingLayoutOptimizer;

    private Coroutine dpsRoutine;
    private string lastInfoText;
    private bool isSessionActive;
    private string dpsText;
    private string boostedText;

    private float sessionStart;
    private int totalDamage;
    private int totalBoostedDamage;

    private void Awake()
    {
        // Only blessingParent's own layout is managed (includeChildren false); blessing icons
        // request a rebuild through this optimizer after they are laid out.
        blessingLayoutOptimizer = RuntimeLayoutOptimizer.GetOrAdd(blessingParent, false);
    }

    private void Start()
    {
        HeroDamage += OnHeroDamage;
        HeroDamageBoosted += OnHeroDamageBoosted;

        SessionStarted += SetSessionStart;
        SessionEnded += OnSessionEnd;

        dpsText = LocalizationManager.GetString(Table.UI, "SessionHero_DPS");
        boostedText = LocalizationManager.GetString(Table.UI, "SessionHero_Boost");
    }

    private void OnDestroy()
    {
        HeroDamage -= OnHeroDamage;
        HeroDamageBoosted -= OnHeroDamageBoosted;

        SessionStarted -= SetSessionStart;
        SessionEnded -= OnSessionEnd;
    }

    public void Init(HeroType type)
    {
        this.type = type;

        ClearAvatar();
        HideBlessingIcons();

        var levelPrefix = LocalizationManager.GetString(Table.UI, "Level_Short");
        // The bracketed localized prefix is passed to Format as a template, together with the
        // player hero's current level.
        levelText.SetTextIfChanged($"[{levelPrefix}]".Format($"{GuildExtension.GetPlayerHero(type).level}"));

        var heroData = FindHeroData(type);
        if (heroData != null)
        {
            Instantiate(heroData.avatar, avatarParent);
        }

        InitBlessings();
    }

    public void InitBlessings()
    {
        var playerHero = GuildExtension.GetPlayerHero(type);
        var heroData = FindHeroData(type);
        if (playerHero == null || heroData == null) return;

        // Each blessing takes the first inactive child or a new icon, so calling this again
        // without HideBlessingIcons first activates extra icons rather than reusing ones already
        // shown.
        for (int i = 0; i < playerHero.blessings.Count; i++)
        {
            var item = GetReusableBlessingIcon();
            // Null comes back when no icon can be found or created, for example with no parent or
            // prefab; that blessing is skipped.
            if (item == null) continue;

            item.gameObject.SetActive(true);
            item.Init(type, playerHero.blessings[i]);
        }

        blessingLayoutOptimizer?.RequestRebuild();
    }

    public void SetSessionStart()
    {
        isSessionActive = true;
        sessionStart = Time.time;
        totalDamage = 0;
        totalBoostedDamage = 0;
        // Clears the previous session's readout; the cached lastInfoText makes this a no-op when
        // it is already empty.
        SetInfoText(string.Empty);

        // Stops a routine left over from an earlier start so that two loops never update the text
        // at once.
        if(dpsRoutine != null)
        {
            StopCoroutine(dpsRoutine);
        }

        dpsRoutine = StartCoroutine(UpdateDPS());
    }

    public void OnSessionEnd()
    {
        isSessionActive = false;
        if (dpsRoutine != null)
        {
            StopCoroutine(dpsRoutine);
            dpsRoutine = null;
        }
    }

    IEnumerator UpdateDPS()
    {
        // The flag is checked every quarter second, so clearing isSessionActive also ends the
        // loop.
        while (isSessionActive)
        {
            UpdateInfoText();
            yield return dpsInterval;
        }
    }

    void UpdateInfoText()
    {
        // Shamans report boosted damage multiplied by 1.5; for example, 1000 boosted damage shows
        // 1500 and the boost label. Until any boost arrives, the text stays empty.
        if (type == HeroType.Shaman)
        {
            if (totalBoostedDamage != 0)
            {
                SetInfoText($"{((int)(totalBoostedDamage * 1.5f)).FormatBigNumber(2)} {boostedText}");
            }
            return;
        }

        // Other heroes keep the cleared text until they have dealt damage, then show whole-number
        // DPS.
        if (totalDamage != 0)
        {
            SetInfoText($"{GetDPS()} {dpsText}");
        }
    }

    public void OnHeroDamage(Hero hero, int damage)
    {
        if (hero.unitType != type) return;

        totalDamage += damage;
    }

    public void OnHeroDamageBoosted(HeroType heroType, int damage)
    {
        if (heroType != type) return;

        totalBoostedDamage += damage;
    }

    public int GetDPS()
    {
        // Elapsed time is floored at 0.01 s so that a read right at session start never divides by
        // zero; for example, 500 damage over 2 s gives 250.
        float elapsedTime = Mathf.Max(Time.time - sessionStart, 0.01f);
        return (int)(totalDamage / elapsedTime);
    }

    public void Remove()
    {
        gameObject.SetActive(false);
    }

    private void SetInfoText(string value)
    {
        if (lastInfoText == value) return;

        lastInfoText = value;
        infoText.SetTextIfChanged(value);
    }

    private static HeroData FindHeroData(HeroType heroType)
    {
        if (StateManager.HeroesData?.Heroes == null) return null;

        for (int i = 0; i < StateManager.HeroesData.Heroes.Count; i++)
        {
            var heroData = StateManager.HeroesData.Heroes[i];
            if (heroData != null && heroData.heroType == heroType)
                return heroData;
        }

        return null;
    }

    private void ClearAvatar()
    {
        if (avatarParent == null) return;

        // Destroy takes effect at the end of the frame, so the old avatar is still a child until
        // then, alongside the newly instantiated one.
        for (int i = avatarParent.childCount - 1; i >= 0; i--)
        {
            Destroy(avatarParent.GetChild(i).gameObject);
        }
    }

    private void HideBlessingIcons()
    {
        if (blessingParent == null) return;

        for (int i = 0; i < blessingParent.childCount; i++)
        {
            blessingParent.GetChild(i).gameObject.SetActive(false);
        }
    }

    private BlessingIconUI GetReusableBlessingIcon()
    {
        if (blessingParent == null) return null;

        for (int i = 0; i < blessingParent.childCount; i++)
        {
            var child = blessingParent.GetChild(i);
            // Only inactive children that carry a BlessingIconUI are reused; active ones belong to
            // blessings already shown.
            if (child != null && !child.gameObject.activeSelf && child.TryGetComponent(out BlessingIconUI reusedBlessingIconUI))
            {
                return reusedBlessingIconUI;
            }
        }

        if (blessingIconPrefab == null) return null;

        return Instantiate(blessingIconPrefab, blessingParent).GetComponent<BlessingIconUI>();
    }
}
