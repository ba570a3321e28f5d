/*
 * Shows the icon of one hero and blessing pair and plays a punch-and-flash animation each time
 * that blessing is used in combat. Init looks up the sprite in the hero data and records the
 * icon's resting scale and color. Start subscribes to the BlessingUsed event and OnDestroy removes
 * it, and the handler ignores every pair except its own before building a DOTween sequence. An
 * optional glow image is shown only while a sequence runs, and it is reset and hidden again when
 * that sequence is killed.
 */
using DG.Tweening;
using UnityEngine;
using UnityEngine.UI;

public class BlessingIconUI : MonoBehaviour
{
    public BlessingType blessingType;
    public HeroType heroType;
    public Image icon;
    
    /// <summary>
    /// Multiplier applied to the icon's resting scale at the peak of each pulse.
    /// </summary>
    [SerializeField, Min(1f)] private float punchScale = 1.18f;
    [SerializeField, Min(1f)] private float glowPunchScale = 1.45f;
    [SerializeField, Min(0.01f)] private float punchDuration = 0.18f;
    /// <summary>
    /// The inspector limits this to 1 to 3, and the loop in PlayIconFeedback also clamps it to at
    /// least 1.
    /// </summary>
    [SerializeField, Range(1, 3)] private int punchCount = 2;
    [SerializeField, Range(0f, 1f)] private float glowAlpha = 0.25f;
    [SerializeField] private Image glowIcon;
    
    /// <summary>
    /// The running animation, if any. Its OnKill callback sets this back to null, so null means
    /// nothing is playing.
    /// </summary>
    private Sequence feedbackSequence;
    /// <summary>
    /// Resting values that every pulse returns to. They are captured in Awake and captured again in
    /// Init.
    /// </summary>
    private Vector3 defaultIconScale = Vector3.one;
    private Vector3 defaultGlowScale = Vector3.one;
    private Color defaultIconColor = Color.white;
    private Color defaultGlowColor = Color.white;
    private static readonly Color FlashColor = new Color(1f, 0.92f, 0.35f, 1f);

    private void Awake()
    {
        if (icon != null)
        {
            defaultIconScale = icon.transform.localScale;
            defaultIconColor = icon.color;
        }

        if (glowIcon != null)
        {
            defaultGlowScale = glowIcon.transform.localScale;
            defaultGlowColor = glowIcon.color;
            // The glow stays hidden until a feedback sequence needs it.
            glowIcon.gameObject.SetActive(false);
        }
    }
    
    private void Start()
    {
        GameEvents.CombatEvents.BlessingUsed += OnBlessingUse;
    }
    
    private void OnDestroy()
    {
        GameEvents.CombatEvents.BlessingUsed -= OnBlessingUse;
        // Killing the sequence here runs its OnKill, which resets and hides the glow.
        feedbackSequence?.Kill();
    }

    public void OnBlessingUse(HeroType heroType,BlessingType blessingType)
    {
        // Every icon receives every BlessingUsed event, so only the matching hero and blessing
        // pair reacts.
        if (heroType != this.heroType || blessingType != this.blessingType)
            return;

        PlayFeedback();
    }

    private void PlayFeedback()
    {
        PlayIconFeedback();
    }

    private void PlayIconFeedback()
    {
        if (icon == null)
            return;

        // Killing the old sequence first runs its OnKill, which resets the glow and clears the
        // field. The icon is then snapped back to rest, so a retrigger in mid-punch starts from
        // the resting scale and color rather than from the enlarged, tinted state.
        feedbackSequence?.Kill();
        icon.transform.localScale = defaultIconScale;
        icon.color = defaultIconColor;
        PrepareGlowIcon();

        // SetUpdate(true) drives the sequence on unscaled time, so the punch still plays while
        // Time.timeScale is 0.
        feedbackSequence = DOTween.Sequence().SetTarget(icon).SetUpdate(true);

        // Each pulse splits punchDuration into a 45% rise and a 55% settle. With the defaults of
        // 0.18 s and 2 pulses, that is 0.081 s up and 0.099 s back, or 0.36 s in all.
        for (int count = Mathf.Max(1, punchCount), i = 0; i < count; i++)
        {
            feedbackSequence
                .Append(icon.transform.DOScale(defaultIconScale * punchScale, punchDuration * 0.45f).SetEase(Ease.OutQuad))
                .Join(icon.DOColor(FlashColor, punchDuration * 0.45f).SetEase(Ease.OutQuad));
            // The glow tweens are joined to the rise step so they run in parallel with the icon.
            // They are dropped when there is no glow image.
            JoinGlowTween(GlowScaleTween(defaultGlowScale * glowPunchScale, punchDuration * 0.45f, Ease.OutQuad));
            JoinGlowTween(GlowAlphaTween(glowAlpha, punchDuration * 0.45f, Ease.OutQuad));

            // OutBack overshoots slightly around the resting scale before it settles.
            feedbackSequence
                .Append(icon.transform.DOScale(defaultIconScale, punchDuration * 0.55f).SetEase(Ease.OutBack))
                .Join(icon.DOColor(defaultIconColor, punchDuration * 0.55f).SetEase(Ease.OutQuad));
            JoinGlowTween(GlowScaleTween(defaultGlowScale, punchDuration * 0.55f, Ease.OutBack));
            JoinGlowTween(GlowAlphaTween(0f, punchDuration * 0.55f, Ease.OutQuad));
        }

        // DOTween kills a finished sequence by default, so this cleanup runs both after normal
        // completion and on an explicit Kill.
        feedbackSequence.OnKill(() =>
        {
            feedbackSequence = null;
            ResetGlowIcon();
        });
    }
    
    /// <summary>
    /// The pair is stored even when no blessing is found, so event filtering still works, but the
    /// sprite and the recorded defaults are then left untouched.
    /// </summary>
    public void Init(HeroType heroType, BlessingType blessingType)
    {
        this.blessingType = blessingType;
        this.heroType = heroType;

        Blessing blessing = FindBlessing(heroType,blessingType);
        if (blessing == null)
            return;

        if (icon != null)
        {
            icon.sprite = blessing.icon;
            defaultIconScale = icon.transform.localScale;
            defaultIconColor = icon.color;
        }

        if (glowIcon != null)
        {
            glowIcon.sprite = blessing.icon;
            defaultGlowScale = glowIcon.transform.localScale;
            defaultGlowColor = glowIcon.color;
            ResetGlowIcon();
        }
    }
    
    /// <summary>
    /// Linear search that returns the first blessing of the given type under any hero of the given
    /// type. If a matching hero lacks it, the search continues with later heroes. It returns null
    /// when the data is missing or nothing matches.
    /// </summary>
    private static Blessing FindBlessing(HeroType heroType, BlessingType blessingType)
    {
        if (StateManager.HeroesData?.Heroes == null)
            return null;

        for (int i = 0; i < StateManager.HeroesData.Heroes.Count; i++)
        {
            HeroData hero = StateManager.HeroesData.Heroes[i];
            if (hero == null || hero.heroType != heroType || hero.blessings == null)
                continue;

            for (int j = 0; j < hero.blessings.Count; j++)
            {
                Blessing blessing = hero.blessings[j];
                if (blessing != null && blessing.type == blessingType)
                    return blessing;
            }
        }

        return null;
    }

    /// <summary>
    /// Copies the icon's current sprite so the glow matches it. The glow starts fully transparent
    /// so it can fade in.
    /// </summary>
    private void PrepareGlowIcon()
    {
        if (glowIcon == null)
            return;

        glowIcon.gameObject.SetActive(true);
        glowIcon.sprite = icon.sprite;
        glowIcon.transform.localScale = defaultGlowScale;
        SetGlowAlpha(0f);
    }

    /// <summary>
    /// Returns null when there is no glow image, and JoinGlowTween skips null tweens.
    /// </summary>
    private Tween GlowScaleTween(Vector3 targetScale, float duration, Ease ease)
    {
        return glowIcon == null ? null : glowIcon.transform.DOScale(targetScale, duration).SetEase(ease);
    }

    private Tween GlowAlphaTween(float targetAlpha, float duration, Ease ease)
    {
        return glowIcon == null ? null : glowIcon.DOFade(targetAlpha, duration).SetEase(ease);
    }

    private void JoinGlowTween(Tween tween)
    {
        if (feedbackSequence != null && tween != null)
            feedbackSequence.Join(tween);
    }

    /// <summary>
    /// Restores the glow's resting scale and its default color at zero alpha, then hides it.
    /// </summary>
    private void ResetGlowIcon()
    {
        if (glowIcon == null)
            return;

        glowIcon.transform.localScale = defaultGlowScale;
        glowIcon.color = defaultGlowColor;
        SetGlowAlpha(0f);
        glowIcon.gameObject.SetActive(false);
    }

    /// <summary>
    /// Keeps the default glow RGB and replaces only the alpha.
    /// </summary>
    private void SetGlowAlpha(float alpha)
    {
        if (glowIcon == null)
            return;

        Color color = defaultGlowColor;
        color.a = alpha;
        glowIcon.color = color;
    }
}
