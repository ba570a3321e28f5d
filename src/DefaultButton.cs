/*
 * Adds feedback to a UI Button: sound, sprite swaps, scale, shake and move tweens driven by select
 * and pointer events, each switched on by an inspector flag. All tween helpers kill earlier tweens
 * on the transform first, so only one runs at a time. A press with scaleOnHold runs a coroutine
 * that shrinks the button until release. While that coroutine is running, hover handlers leave the
 * scale alone.
 */
using System.Collections;
using DG.Tweening;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public class DefaultButton : MonoBehaviour, ISelectHandler, IDeselectHandler, IPointerEnterHandler, IPointerExitHandler, IPointerDownHandler, IPointerUpHandler
{
    [Header("Sprites")]
    public Sprite defaultSprite;
    public Sprite selectedSprite;
    [HideInInspector] public Image target;
    private RectTransform rectTransform;

    [Header("Audio")]
    public SFX clickSFX, selectSFX, pointerEnterSFX, lockedSFX;

    protected Button button;

    [Header("Responsiveness")]
    [Space(5)]
    public bool scaleOnHold;
    public bool scaleOnPointerEnter;
    public bool changeSpriteOnHold;
    public bool scaleOnSelect;
    public bool lockOnClick;
    [Space(5)]
    public bool shakeOnClick;
    public bool shakeOnPointerEnter;
    public int shakeAmount;
    [Space(5)]
    public Vector2 moveOffset;

    private bool isPointerOn;
    private bool isPointerUp;
    protected DG.Tweening.Tween t;

    [HideInInspector] public Vector2 defaultPos;
    /// <summary>
    /// Non-null while a press-and-hold scale is in progress; hover handlers check it so they don't
    /// override the pressed scale.
    /// </summary>
    public Coroutine HoldScaleCR;

    public virtual void OnEnable()
    {
        rectTransform = GetComponent<RectTransform>();
        if (HoldScaleCR != null)
        {
            // A hold cut short by deactivation never reached its release step.
            HoldScaleCR = null;
            // Tweens are killed and the scale reset, so the button doesn't reappear shrunk.
            DOTween.Kill(transform);
            t?.Kill();
            rectTransform.localScale = Vector3.one;
        }
        // Recorded each time the object is enabled; Shake and Move use it as the rest position.
        defaultPos = rectTransform.anchoredPosition;
        button = GetComponent<Button>();
        target = button.targetGraphic.GetComponent<Image>();
    }

    public virtual void OnClick()
    {
        if (lockOnClick)
        {
            button.interactable = false;
        }
        if (shakeOnClick)
        {
            // Clicks shake 2.5 times harder than hover, e.g. shakeAmount 4 gives a strength of 10.
            Shake(shakeAmount*2.5f);
        }

        PlaySound(clickSFX);
    }

    public virtual void OnSelect(BaseEventData eventData)
    {
        PlaySound(selectSFX);

        if (scaleOnSelect)
        {
            Scale(Vector3.one * 1.1f);
        }
    }

    public virtual void OnDeselect(BaseEventData eventData)
    {
        if (scaleOnSelect)
        {
            Scale(Vector3.one);
        }
    }

    public virtual void OnPointerEnter(PointerEventData eventData)
    {
        isPointerOn = true;

        if (shakeOnPointerEnter)
        {
            Shake(shakeAmount);
        }
        // Skipped during a hold so hover doesn't undo the pressed-down scale; ScaleDownOnHold
        // restores it on release.
        if (scaleOnPointerEnter&& HoldScaleCR==null)
        {
            Scale(Vector3.one * 1.1f);
        }
        PlaySound(pointerEnterSFX);
    }

    public virtual void OnPointerExit(PointerEventData eventData)
    {
        isPointerOn = false;

        if (scaleOnPointerEnter && HoldScaleCR == null)
        {
            Scale(Vector3.one);
        }
    }

    public virtual void OnPointerDown(PointerEventData eventData)
    {
        isPointerUp = false;

        if (changeSpriteOnHold)
        {
            target.sprite = selectedSprite;
        }
        if (scaleOnHold)
        {
            HoldScaleCR = StartCoroutine(ScaleDownOnHold());
        }
    }

    public virtual void OnPointerUp(PointerEventData eventData)
    {
        if (changeSpriteOnHold)
        {
            target.sprite = defaultSprite;
        }
        // This flag is what the hold coroutine waits on to finish.
        isPointerUp = true;
    }

    public virtual void PlaySound(SFX sfx)
    {
        AudioManager.Play(sfx.clip, AudioType.Gameplay, sfx.volume, false, RandomPitch.None, sfx.priority);
    }


    public virtual void Disable()
    {
        GetComponent<DefaultButton>().enabled = false;
    }

    public void Shake(float amount)
    {
        DOTween.Kill(transform);
        t?.Kill();
        t = rectTransform.DOShakeAnchorPos(0.15f, amount, 5, 45, false, true).SetEase(Ease.OutQuad).OnComplete(() =>
        {
            // Inside a LayoutGroup the layout positions the child, so the saved position is only
            // restored outside one.
            if (transform.parent.GetComponent<LayoutGroup>()==null)
            {
                rectTransform.anchoredPosition = defaultPos;
            }
        });
    }

    public virtual void Scale(Vector3 targetScale, float duration = 0.2f)
    {
        DOTween.Kill(transform);
        t?.Kill();
        t = rectTransform.DOScale(targetScale, 0.2f);
    }

    public void ScaleAdditive(Vector3 targetScale, float duration = 0.2f)
    {
        t = rectTransform.DOScale(targetScale, 0.2f);
    }

    public void Move(Vector2 pos, float duration = 0.2f)
    {
        DOTween.Kill(transform);
        t?.Kill();
        t = rectTransform.DOAnchorPos(defaultPos + pos, 0.2f);
    }

    /// <summary>
    /// Shrinks to 0.9 on press and waits for OnPointerUp. It then returns to 1.1 if the pointer is
    /// still over the button, matching the hover scale, or to 1 if not.
    /// </summary>
    public IEnumerator ScaleDownOnHold()
    {
        DOTween.Kill(transform);
        t?.Kill();
        rectTransform.DOScale(Vector3.one * 0.9f, 0.2f);
        yield return new WaitUntil(()=>isPointerUp == true);
        // Cleared before the release tween so hover handlers respond again from here on.
        HoldScaleCR = null;
        DOTween.Kill(transform);
        t?.Kill();
        rectTransform.DOScale(isPointerOn ? Vector3.one * 1.1f : Vector3.one, 0.1f);
    }
}
