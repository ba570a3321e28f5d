/*
 * Shows one ability slot: its icon, a mouse-button hint and a cooldown overlay. Init fixes the
 * slot, resolves the ability selected for it and starts the cooldown display if the ability
 * manager reports time remaining. While cooling down, a coroutine polls the manager each frame to
 * drive a bottom-up fill and a countdown in tenths, then hides the overlay and plays a short scale
 * bump. AbilitySlotUsed events for this slot and ability bump and restart the cooldown, and
 * session start and end events decide whether the mouse hint may show, which it does only when no
 * cooldown is running.
 */
using System.Collections;
using TMPro;
using Unity.VisualScripting;
using UnityEngine;
using UnityEngine.UI;

public class SessionAbilitySlotUI : MonoBehaviour
{
    /// <summary>
    /// Local x distance of the mouse hint from the slot centre; secondary slots place it on the
    /// right, all others on the left.
    /// </summary>
    private const float MouseIconOffsetX = 1.5f;

    [SerializeField] private Image icon;
    [SerializeField] private Image mouseButtonIcon;
    [SerializeField] private Sprite primaryMouseButtonSprite;
    [SerializeField] private Sprite secondaryMouseButtonSprite;
    [SerializeField] private GameObject cooldownBlocker;
    [SerializeField] private Image cooldownFill;
    [SerializeField] private TextMeshProUGUI cooldownText;
    [SerializeField] private float bumpScale = 1.12f;
    [SerializeField] private float bumpDuration = 0.08f;

    private PlayerAbilitySlotType slotType;
    private PlayerAbilityType abilityType;
    private PlayerAbilityManager abilityManager;
    private Coroutine cooldownRoutine;
    private Coroutine bumpRoutine;
    private Vector3 baseScale;
    /// <summary>
    /// Divisor for the fill ratio; replaced by the manager's duration each time a cooldown starts.
    /// </summary>
    private float cooldownDuration = 1f;
    /// <summary>
    /// Last tenth count written to the text; -1 forces the next update to write.
    /// </summary>
    private int displayedCooldownTenth = -1;
    private bool isSessionActive;

    private void Awake()
    {
        baseScale = transform.localScale;
        ConfigureCooldownFill();
        // isSessionActive is still false here, so the mouse hint starts hidden as well.
        SetCooldownVisible(false);
    }

    private void OnEnable()
    {
        GameEvents.PlayerAbilityEvents.AbilitySlotUsed += OnAbilitySlotUsed;

        GameEvents.GameplayEvents.SessionStarted += OnSessionStarted;
        GameEvents.GameplayEvents.SessionEnded += OnSessionEnded;
    }

    private void OnDisable()
    {
        GameEvents.PlayerAbilityEvents.AbilitySlotUsed -= OnAbilitySlotUsed;

        GameEvents.GameplayEvents.SessionStarted -= OnSessionStarted;
        GameEvents.GameplayEvents.SessionEnded -= OnSessionEnded;

        StopCooldownRoutine();
        StopBumpRoutine();
    }

    public void Init(PlayerAbilitySlotType slotType)
    {
        this.slotType = slotType;
        // The selected ability is read only here, so a later selection change needs another Init.
        abilityType = Utils.PlayerAbilities.PlayerAbilityExtension.GetSelectedAbility(slotType);
        abilityManager = StateManager.playerAbilityManager;

        RefreshIcon();
        RefreshMouseIcon();
        StartCooldown();
    }

    private void OnAbilitySlotUsed(PlayerAbilitySlotType usedSlotType, PlayerAbilityType usedAbilityType)
    {
        // Events for other slots, or for this slot with a different ability, are ignored.
        if (usedSlotType != slotType || usedAbilityType != abilityType)
        {
            return;
        }

        PlayBump();
        StartCooldown();
    }

    private void RefreshIcon()
    {
        var abilityIcon = Utils.PlayerAbilities.PlayerAbilityExtension.GetIcon(abilityType);

        if (icon == null)
        {
            return;
        }

        icon.enabled = abilityIcon != null;
        icon.sprite = abilityIcon;
        icon.rectTransform.localScale = Vector3.one * Utils.PlayerAbilities.PlayerAbilityExtension.GetIconSize(abilityType);
    }

    private void StartCooldown()
    {
        StopCooldownRoutine();

        // Without a resolvable manager the remaining time reads 0, so the overlay simply stays
        // hidden.
        if (GetRemainingCooldown() > 0f)
        {
            cooldownDuration = GetCooldownDuration();
            cooldownRoutine = StartCoroutine(CooldownRoutine());
            return;
        }

        SetCooldownVisible(false);
    }

    private IEnumerator CooldownRoutine()
    {
        SetCooldownVisible(true);
        SetMouseIconVisible(false);

        while (true)
        {
            float remainingCooldown = GetRemainingCooldown();
            if (remainingCooldown <= 0f)
            {
                break;
            }

            UpdateCooldown(remainingCooldown);
            // Polls once per frame, keeping the manager the only source of the remaining time.
            yield return null;
        }

        SetCooldownVisible(false);
        cooldownRoutine = null;
        SetMouseIconVisible(isSessionActive);

        // The bump marks the ability as ready again.
        PlayBump();
    }

    private void UpdateCooldown(float remainingCooldown)
    {
        if (cooldownFill != null)
        {
            // Example: 3 seconds left of a 6-second cooldown gives a fill of 0.5; clamping caps
            // any larger remainder at 1.
            cooldownFill.fillAmount = Mathf.Clamp01(remainingCooldown / cooldownDuration);
        }

        // Rounding up means the text never shows 0.0 while time remains: 1.23 s gives 12.3, then
        // 13, shown as "1.3". The text is rewritten only when this count changes.
        int remainingCooldownTenth = Mathf.CeilToInt(remainingCooldown * 10f);
        if (remainingCooldownTenth == displayedCooldownTenth || cooldownText == null)
        {
            return;
        }

        displayedCooldownTenth = remainingCooldownTenth;
        cooldownText.SetText("{0:0.0}", remainingCooldownTenth * 0.1f);
    }

    private void SetCooldownVisible(bool visible)
    {
        // Reset so the first UpdateCooldown after showing always writes fresh text.
        displayedCooldownTenth = -1;

        if (cooldownBlocker != null)
        {
            SetActiveIfChanged(cooldownBlocker, visible);
        }

        if (cooldownText != null)
        {
            SetActiveIfChanged(cooldownText.gameObject, visible);
        }

        if (cooldownFill != null)
        {
            cooldownFill.enabled = visible;
            // When shown, the fill starts at the current ratio instead of a stale value.
            cooldownFill.fillAmount = visible
            ? Mathf.Clamp01(GetRemainingCooldown() / cooldownDuration)
            : 0f;
        }

        // The hint may show only during a session and while the overlay is hidden.
        SetMouseIconVisible(isSessionActive && !visible);
    }

    private void ConfigureCooldownFill()
    {
        if (cooldownFill == null)
        {
            return;
        }

        cooldownFill.type = Image.Type.Filled;
        cooldownFill.fillMethod = Image.FillMethod.Vertical;
        cooldownFill.fillOrigin = (int)Image.OriginVertical.Bottom;
    }

    private float GetRemainingCooldown()
    {
        if (!TryResolveAbilityManager())
        {
            return 0f;
        }

        return abilityManager.GetRemainingCooldown(abilityType);
    }

    private float GetCooldownDuration()
    {
        if (!TryResolveAbilityManager())
        {
            // A small positive duration keeps the fill ratio's divisor above zero.
            return 0.01f;
        }

        return abilityManager.GetCooldownDuration(abilityType);
    }

    private bool TryResolveAbilityManager()
    {
        if (abilityManager is null)
        {
            abilityManager = StateManager.playerAbilityManager;
        }

        return abilityManager != null;
    }

    private void RefreshMouseIcon()
    {
        if (mouseButtonIcon == null)
        {
            return;
        }

        // When IsRunningOnSteamDeck is true the hint object is deactivated and its sprite and
        // position are left untouched.
        if (SteamDeckPopupScaleUtility.IsRunningOnSteamDeck())
        {
            mouseButtonIcon.gameObject.SetActive(false);
            return;
        }

        mouseButtonIcon.sprite = slotType == PlayerAbilitySlotType.Secondary
            ? secondaryMouseButtonSprite
            : primaryMouseButtonSprite;
        mouseButtonIcon.rectTransform.localPosition = new Vector3(
            slotType == PlayerAbilitySlotType.Secondary ? MouseIconOffsetX : -MouseIconOffsetX,
            mouseButtonIcon.rectTransform.localPosition.y,
            mouseButtonIcon.rectTransform.localPosition.z);
        // Without an assigned sprite the Image stays disabled, and SetMouseIconVisible keeps its
        // object inactive.
        mouseButtonIcon.enabled = mouseButtonIcon.sprite != null;
        SetMouseIconVisible(isSessionActive && GetRemainingCooldown() <= 0f);
    }

    private void SetMouseIconVisible(bool visible)
    {
        if (mouseButtonIcon != null)
        {
            SetActiveIfChanged(mouseButtonIcon.gameObject, visible && mouseButtonIcon.sprite != null);
        }
    }

    private static void SetActiveIfChanged(GameObject target, bool active)
    {
        // Skips SetActive when the object is already in the requested state.
        if (target != null && target.activeSelf != active)
        {
            target.SetActive(active);
        }
    }

    private void OnSessionStarted()
    {
        isSessionActive = true;
        // Session start shows the hint only if no cooldown is running.
        SetMouseIconVisible(GetRemainingCooldown() <= 0f);
    }

    private void OnSessionEnded()
    {
        isSessionActive = false;
        SetMouseIconVisible(false);
    }

    private void PlayBump()
    {
        // Unity cannot start a coroutine on an inactive object, so the bump is skipped instead.
        if (!gameObject.activeInHierarchy)
        {
            return;
        }

        // Stopping first snaps the scale back to baseScale, so overlapping bumps always start from
        // it.
        StopBumpRoutine();
        bumpRoutine = StartCoroutine(BumpRoutine());
    }

    private IEnumerator BumpRoutine()
    {
        Vector3 targetScale = baseScale * bumpScale;
        // Grows over bumpDuration, then shrinks back over another; with 0.08 s and 1.12 the slot
        // peaks at 1.12 times baseScale and the bump lasts 0.16 s.
        yield return ScaleOverTime(baseScale, targetScale, bumpDuration);
        yield return ScaleOverTime(targetScale, baseScale, bumpDuration);
        bumpRoutine = null;
    }

    private IEnumerator ScaleOverTime(Vector3 from, Vector3 to, float duration)
    {
        // Non-positive durations snap straight to the end scale.
        if (duration <= 0f)
        {
            transform.localScale = to;
            yield break;
        }

        float elapsed = 0f;
        while (elapsed < duration)
        {
            elapsed += Time.deltaTime;
            float t = Mathf.Clamp01(elapsed / duration);
            transform.localScale = Vector3.LerpUnclamped(from, to, t);
            yield return null;
        }

        // Sets the exact end scale once the loop has run its course.
        transform.localScale = to;
    }

    private void StopCooldownRoutine()
    {
        if (cooldownRoutine == null)
        {
            return;
        }

        StopCoroutine(cooldownRoutine);
        cooldownRoutine = null;
    }

    private void StopBumpRoutine()
    {
        if (bumpRoutine != null)
        {
            StopCoroutine(bumpRoutine);
            bumpRoutine = null;
        }

        // Runs even when no bump is active, so OnDisable always leaves the slot at baseScale.
        transform.localScale = baseScale;
    }
}
