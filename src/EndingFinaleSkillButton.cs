/*
 * A button that raises FinaleStartRequested when its required skill is held or set to None;
 * otherwise a click only logs a warning.
 */
using Utils.Skills;
using UnityEngine;
using UnityEngine.Events;

public sealed class EndingFinaleSkillButton : DefaultButton
{
    [SerializeField] private SkillType requiredSkill = SkillType.Ending2;

    public override void OnEnable()
    {
        base.OnEnable();
        RegisterButtonClick();
    }

    /// <summary>
    /// The listener is dropped while the button is disabled and added again by OnEnable.
    /// </summary>
    private void OnDisable()
    {
        UnregisterButtonClick();
    }

    public override void OnClick()
    {
        base.OnClick();
        RequestFinaleStart();
    }

    public void RequestFinaleStart()
    {
        if (!IsUnlocked())
        {
            Debug.LogWarning($"{nameof(EndingFinaleSkillButton)} ignored click because required skill {requiredSkill} is not unlocked.", this);
            return;
        }

        GameEvents.EndingEvents.FinaleStartRequested?.Invoke();
    }

    private bool IsUnlocked()
    {
        return requiredSkill == SkillType.None || SkillExtension.HasSkill(requiredSkill);
    }

    private void RegisterButtonClick()
    {
        if (button == null)
        {
            Debug.LogWarning($"{nameof(EndingFinaleSkillButton)} needs a Button on the same GameObject.", this);
            return;
        }

        // Removing before adding keeps repeated OnEnable calls from attaching OnClick twice, so
        // one click raises the event once.
        button.onClick.RemoveListener(OnClick);
        button.onClick.AddListener(OnClick);
    }

    private void UnregisterButtonClick()
    {
        if (button != null)
        {
            button.onClick.RemoveListener(OnClick);
        }
    }
}
