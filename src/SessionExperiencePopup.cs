/*
 * Shows the player's level and experience bar during a session. The bar tweens on each XP gain,
 * and a level-up banner rises and fades on each level up. Awake records the banner's starting
 * position so every animation and RefreshForSession can put it back. Event handlers are attached
 * in Start and removed in OnDestroy. At the maximum guild level, SetMax pins the bar full and
 * shows a max label.
 */
using UnityEngine;
using UnityEngine.UI;
using Utils.Extensions;
using Utils.Progression;
using TMPro;
using DG.Tweening;

public class SessionExperiencePopup : Popup 
{ 
    public Slider xpBar;
    public TextMeshProUGUI level;
    public TextMeshProUGUI xp;
    public CanvasGroup levelUpPanel;
    public GameObject levelUpText;
    public SFX levelUpSFX;

    private RectTransform levelUpPanelRect;
    private Vector3 panelOriginalPos;
    private Tween xpTween;

    private void Awake()
    {
        levelUpPanelRect = levelUpPanel.GetComponent<RectTransform>();
        // Captured once. Each level-up and each refresh returns the banner to this position, so
        // repeated animations never leave it higher.
        panelOriginalPos = levelUpPanelRect.position;
    }

    private void Start()
    {
        level.text = $"{StateManager.PlayerData.XP.level}";

        GameEvents.GameplayEvents.SessionXPGained += UpdateValues;
        GameEvents.LevelUp += LevelUp;
    }

    private void OnDestroy()
    {
        StopRuntimeAnimations();
        GameEvents.GameplayEvents.SessionXPGained -= UpdateValues;
        GameEvents.LevelUp -= LevelUp;
    }

    public override void Show()
    {
        base.Show();
        UpdateValues();
    }

    public void LevelUp()
    {
        // Kills any running banner tweens, so a second level-up restarts the animation from the
        // beginning instead of stacking moves.
        StopLevelUpAnimation();

        AudioManager.Play(levelUpSFX.clip, AudioType.Gameplay, levelUpSFX.volume, false, RandomPitch.Low, levelUpSFX.priority);
        level.text = $"{LevelExtension.GetLevel()}";
        levelUpText.SetActive(true);
        levelUpPanelRect.position = panelOriginalPos;

        levelUpPanel.alpha = 0;
        levelUpPanel.DOFade(1, 0.5f)
            .OnComplete(() => {levelUpPanel.DOFade(0, 2f);} );

        // Raises the banner 100 units over 2 s while it fades in for 0.5 s and then out over 2 s;
        // when the move ends the banner's position is restored and the text is hidden.
        levelUpPanelRect.DOAnchorPosY(levelUpPanelRect.anchoredPosition.y + 100f, 2f, false)
            .OnComplete(()=> {levelUpPanelRect.position = panelOriginalPos; levelUpText.SetActive(false);} );
        
        UpdateValues();
    }

    public void UpdateValues(int a = 0)
    {
        if(LevelExtension.GetLevel() == LevelExtension.MaxGuildLevel && xpBar.maxValue != 1f)
        {
            SetMax();
            return;
        }

        xp.text = $"{LevelExtension.GetCurrentXP().FormatBigNumber(2)} / {LevelExtension.GetNextLevelXP().FormatBigNumber(2)} XP";
        xpTween?.Kill();
        // Killing the previous tween lets rapid XP gains animate from the bar's current value to
        // the latest XP over 0.25 s.
        xpTween = DOTween.To(() => xpBar.value, x => xpBar.value = x, LevelExtension.GetCurrentXP(), 0.25f)
            .SetEase(Ease.OutQuad);
        xpBar.maxValue = LevelExtension.GetNextLevelXP();
    }

    public void RefreshForSession()
    {
        // Unlike UpdateValues, this sets the bar at once without a tween and hides the banner, for
        // the start of a session.
        StopRuntimeAnimations();
        levelUpPanelRect.position = panelOriginalPos;
        levelUpPanel.alpha = 0;
        levelUpText.SetActive(false);

        level.text = $"{LevelExtension.GetLevel()}";

        if(LevelExtension.GetLevel() == LevelExtension.MaxGuildLevel)
        {
            SetMax();
            return;
        }

        int currentXP = LevelExtension.GetCurrentXP();
        int nextLevelXP = LevelExtension.GetNextLevelXP();

        xpBar.maxValue = nextLevelXP;
        xpBar.value = currentXP;
        xp.text = $"{currentXP.FormatBigNumber(2)} / {nextLevelXP.FormatBigNumber(2)} XP";
    }

    public void SetMax()
    {
        xp.text = LocalizationManager.GetString(Table.SkillTree, "Skill_Max");
        // Value equals maxValue, so the bar is drawn full; the same number is used for both.
        xpBar.maxValue = 120f;
        xpBar.value = 120f;
    }

    private void StopRuntimeAnimations()
    {
        xpTween?.Kill();
        xpTween = null;
        StopLevelUpAnimation();
    }

    private void StopLevelUpAnimation()
    {
        levelUpPanel.DOKill();
        levelUpPanelRect.DOKill();
        levelUpText.transform.DOKill();
    }
}
