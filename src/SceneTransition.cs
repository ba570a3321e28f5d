/*
 * Plays a full-screen curtain transition that covers the view, runs a caller's action while
 * covered, then uncovers it. LoadScene kills any running tweens and resets the visuals. It calls
 * Init to pick the label, fire object and torch material for the target state. It then builds two
 * DOTween sequences that share `duration`: the curtain slides in, holds while the action and state
 * event run, and slides out, while the panel scales up and back down alongside it. `isCompleted`
 * stays false from Init until the curtain sequence finishes. Awake stores the static instance and
 * hides everything.
 */
using System;
using DG.Tweening;
using DG.Tweening.Core;
using DG.Tweening.Plugins.Options;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class SceneTransition : MonoBehaviour
{
    public static SceneTransition instance;
    /// <summary>
    /// Added to the hidden offset so the curtain's edge sits 4 units past the parent's bounds
    /// instead of exactly on them.
    /// </summary>
    private const float CurtainOverscan = 4f;

    #region Reference Assignment
    private RectTransform curtainRect;
    #endregion

    #region Components
    private Sequence curtainSequence;
    private Sequence transitionPanelSequence;
    #endregion

    #region Inspector
    public float duration;
    public Transform curtain;
    public Transform transitionPanel;
    public TextMeshProUGUI transitionInfo;

    [Space(5)]
    public GameObject firePlay;
    public GameObject fireUpgrade;
    public GameObject fireMenu;
    public GameObject fireMap;

    [Space(5)]
    public Image torchLight;
    public Material playMat;
    public Material upgradeMat;
    public Material menuMat;
    public Material mapMat;

    [Space(5)]
    public SFX openingSFX;
    public SFX closingSFX;
    public SFX fireSFX;
    /// <summary>
    /// Returned when the sequence starts, faded up during the slide-in and faded back to zero by
    /// the same sequence before the slide-out.
    /// </summary>
    private AudioSource fire;
    #endregion

    /// <summary>
    /// Cleared by Init and set again by the curtain's OnComplete or HideImmediately, so it reads
    /// false only while a transition is running.
    /// </summary>
    [HideInInspector] public bool isCompleted = true;

    private void Awake()
    {
        instance = this;
        // Null when curtain is a plain Transform; the movement helpers then fall back to local
        // position.
        curtainRect = curtain as RectTransform;
        HideImmediately();
    }

    public void LoadScene(Action action, GameState state)
    {
        // Killing the earlier sequences lets LoadScene restart mid-transition; a killed DOTween
        // sequence does not run its OnComplete, which is why the visuals are reset right after.
        curtainSequence?.Kill();
        transitionPanelSequence?.Kill();

        SetTransitionVisualsActive(true);
        // The curtain starts at the positive hidden offset, slides to 0 to cover, and leaves
        // toward the negative offset, so it enters from one side and exits the other.
        SetCurtainHidden();
        SetTransitionPanelScale(Vector3.zero);

        Init(state);

        // Timing as fractions of duration is 0.3 in, 0.4 hold and 0.3 out; with duration 2 that is
        // 0.6s, 0.8s and 0.6s.
        curtainSequence = DOTween.Sequence()
            .AppendCallback(() =>
            {
                AudioManager.Play(openingSFX.clip, AudioType.Gameplay, openingSFX.volume, randomPitch: RandomPitch.Low, priority: openingSFX.priority);
                fire = AudioManager.Play(fireSFX.clip, AudioType.Gameplay, 0f, randomPitch: RandomPitch.Low, priority: fireSFX.priority);
                // The fire volume ramps from 0 to its configured volume over the same time the
                // curtain takes to slide in.
                AudioManager.VolumeHandler(fire, fireSFX.volume, duration * 0.3f);
            })
            .Append(MoveCurtainToY(0f, duration * 0.3f))
            .AppendCallback(() =>
            {
                // Runs only once the curtain has reached 0 and covers the view.
                action();
                GameEvents.GameStateChanged?.Invoke(state);
                ApplyCoveredStateVisuals(state);
                if (!Viewers.IsNull(ViewerType.SkillInfoPopup)) Viewers.Popups.SkillInfoPopup().Close();
                if (!Viewers.IsNull(ViewerType.SettingsPopup)) Viewers.Popups.SettingsPopup().Close();
            })
            .AppendInterval(duration * 0.4f)
            .AppendCallback(() =>
            {
                AudioManager.Play(closingSFX.clip, AudioType.Gameplay, closingSFX.volume, randomPitch: RandomPitch.Low, priority: closingSFX.priority);
                AudioManager.VolumeHandler(fire, 0f, duration * 0.3f);
                // SkillInfoPopup is closed a second time so one opened during the hold is gone
                // before the view is uncovered.
                if (!Viewers.IsNull(ViewerType.SkillInfoPopup)) Viewers.Popups.SkillInfoPopup().Close();
            })
            .Append(MoveCurtainToY(-GetCurtainHiddenOffsetY(), duration * 0.3f))
            .OnComplete(() =>
            {
                // Returning to the hidden position and disabling the visuals leaves the next
                // LoadScene a known starting state.
                SetCurtainHidden();
                SetTransitionPanelScale(Vector3.zero);
                SetFiresActive(false);
                SetTransitionVisualsActive(false);
                isCompleted = true;
            });

        // With duration 2, the panel grows from 0.4s to 0.6s, finishing as the curtain covers, and
        // shrinks from 1.3s to 1.5s, partway into the slide-out.
        transitionPanelSequence = DOTween.Sequence()
            .AppendInterval(duration * 0.2f)
            .Append(transitionPanel.DOScale(Vector3.one, duration * 0.1f))
            .AppendInterval(duration * 0.35f)
            .Append(transitionPanel.DOScale(Vector3.zero, duration * 0.1f));
    }

    /// <summary>
    /// Uses the anchored position for a UI curtain and the local Y otherwise, always with a linear
    /// ease.
    /// </summary>
    private Tween MoveCurtainToY(float y, float moveDuration)
    {
        if (curtainRect != null)
        {
            return curtainRect.DOAnchorPosY(y, moveDuration).SetEase(Ease.Linear);
        }

        return curtain.DOLocalMoveY(y, moveDuration).SetEase(Ease.Linear);
    }

    private void SetCurtainHidden()
    {
        SetCurtainY(GetCurtainHiddenOffsetY());
    }

    private void HideImmediately()
    {
        SetTransitionPanelScale(Vector3.zero);
        SetFiresActive(false);
        SetTransitionVisualsActive(false);
        isCompleted = true;
    }

    private void SetTransitionPanelScale(Vector3 scale)
    {
        if (transitionPanel == null) return;

        transitionPanel.localScale = scale;
    }

    private void SetCurtainY(float y)
    {
        if (curtainRect != null)
        {
            Vector2 position = curtainRect.anchoredPosition;
            position.y = y;
            curtainRect.anchoredPosition = position;
            return;
        }

        Vector3 localPosition = curtain.localPosition;
        localPosition.y = y;
        curtain.localPosition = localPosition;
    }

    private float GetCurtainHiddenOffsetY()
    {
        // Forces a layout pass so the rect heights read below reflect the current canvas size.
        Canvas.ForceUpdateCanvases();

        if (curtainRect == null)
        {
            // Fixed offset used for a non-UI curtain.
            return 1084f;
        }

        var parentRect = curtainRect.parent as RectTransform;
        float parentHeight = parentRect != null ? parentRect.rect.height : 0f;
        float curtainHeight = curtainRect.rect.height;

        // The offset is the larger of the parent and curtain heights plus the overscan; a parent
        // of 1080 and a curtain of 1200 give 1204, and the floor of 1 keeps zero-size rects above
        // zero.
        return Mathf.Max(parentHeight, curtainHeight, 1f) + CurtainOverscan;
    }
    
    private void SetFiresActive(bool isActive)
    {
        SetActiveIfNotNull(firePlay, isActive);
        SetActiveIfNotNull(fireUpgrade, isActive);
        SetActiveIfNotNull(fireMenu, isActive);
        SetActiveIfNotNull(fireMap, isActive);
    }

    private void SetTransitionVisualsActive(bool isActive)
    {
        SetActiveIfNotNull(curtain != null ? curtain.gameObject : null, isActive);
        SetActiveIfNotNull(transitionPanel != null ? transitionPanel.gameObject : null, isActive);
    }

    private void SetActiveIfNotNull(GameObject gameObject, bool isActive)
    {
        if (gameObject != null)
        {
            gameObject.SetActive(isActive);
        }
    }

    private void ApplyCoveredStateVisuals(GameState state)
    {
        // Only Menu and Upgrade change the background, setting it to black while the curtain still
        // covers the view.
        if (state == GameState.Menu || state == GameState.Upgrade)
        {
            GameEvents.VisualEvents.SetBackgroundColor?.Invoke(Color.black, 0f);
        }
    }
    
    public void Init(GameState state)
    {
        isCompleted = false;
        SetFiresActive(false);

        // None sets only the text, with no fire and the torch material left as it was; any other
        // state leaves the text unchanged too.
        switch (state)
        {
            // None
            case GameState.None:
                transitionInfo.text = LocalizationManager.GetString(Table.UI, "SceneTransition_None");
                break;

            // Menu
            case GameState.Menu:
                transitionInfo.text = LocalizationManager.GetString(Table.UI, "SceneTransition_Menu");
                fireMenu.SetActive(true);
                torchLight.material = menuMat;
                break;
            
            // Play
            case GameState.Play:
                transitionInfo.text = LocalizationManager.GetString(Table.UI, "SceneTransition_Play");
                firePlay.SetActive(true);
                torchLight.material = playMat;
                break;

            // Upgrade
            case GameState.Upgrade:
                transitionInfo.text = LocalizationManager.GetString(Table.UI, "SceneTransition_Upgrade");
                fireUpgrade.SetActive(true);
                torchLight.material = upgradeMat;
                break;
            
            // Map
            case GameState.Map:
                transitionInfo.text = LocalizationManager.GetString(Table.UI, "SceneTransition_Map");
                fireMap.SetActive(true);
                torchLight.material = mapMat;
                break;
        }
    }
}
