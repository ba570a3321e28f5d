/*
 * Animates numbers in TMP_Text by tweening a value from a start to an end with DOTween, writing
 * each step as text and bumping the text's scale. Every TextAnim entry point shares one static
 * tween and kills it with completion before starting a new one, so only one counting animation
 * runs at a time across all texts, and the interrupted one jumps to its final text. Some entry
 * points read their start value back from the current text through OnlyNumbers. All text writes go
 * through SetTextIfChanged, which skips identical strings.
 */
using DG.Tweening;
using UnityEngine;
using TMPro;
using Utils.Extensions;

public static class TextExtension
{
    /// <summary>
    /// Shared by every text and every call; it holds null after an increment whose start equals its
    /// end.
    /// </summary>
    private static Tween _chipTextTween;

    public static void TextAnim(int value, TMP_Text t, float duration = 0.25f)
    {
        // Kill(true) completes the previous tween first, so its OnComplete writes that text's
        // final value.
        _chipTextTween?.Kill(true);

        // Digits are joined in order, ignoring separators, so "1,250" starts the count at 1250.
        int oldValue = t.text.OnlyNumbers();
        _chipTextTween = TextIncrement(t, oldValue, value, duration);

        // The bump runs from scale 1 to 1.1 over 0.2 seconds, independent of the count duration.
        BumpAnim(t.transform, 1f, 1.1f, 0.2f);
    }

    public static void TextAnimBigNumber(int start, int end, TMP_Text t, float duration = 0.25f)
    {
        _chipTextTween?.Kill(true);

        _chipTextTween = TextIncrementBigNumber(t,start, end, duration);

        BumpAnim(t.transform, 1f, 1.1f, 0.2f);
    }

    public static void TextAnimBigNumber(long start, long end, TMP_Text t, float duration = 0.25f)
    {
        _chipTextTween?.Kill(true);

        _chipTextTween = TextIncrementBigNumber(t, start, end, duration);

        BumpAnim(t.transform, 1f, 1.1f, 0.2f);
    }

    public static void TextAnimBigNumberWithText(string text,int start, int end, TMP_Text t, float duration = 0.25f)
    {
        _chipTextTween?.Kill(true);

        _chipTextTween = TextIncrementBigNumberWithText(t, text, start, end, duration);

        BumpAnim(t.transform, 0.9f, 1f, 0.2f);
    }

    public static void TextAnimWithText(string text,float value, TMP_Text t, float duration = 1f)
    {
        _chipTextTween?.Kill(true);

        // The start comes from the integer digits in the text, even though the target is a float.
        int oldValue = t.text.OnlyNumbers();
        _chipTextTween = TextIncrementWithText(t, text, oldValue, value, duration);

        BumpAnim(t.transform, 0.9f, 1f, 0.2f);
    }

    /// <summary>
    /// Returns the counting tween so callers can chain or kill it; it is null when start equals
    /// end.
    /// </summary>
    public static Tween TextAnimForSeconds(string text, float start, float end, TMP_Text t, float duration = 1f)
    {
        _chipTextTween?.Kill(true);

        _chipTextTween = TextIncrementWithTextSeconds(t, text, start, end, duration);

        BumpAnim(t.transform, 0.9f, 1f, 0.2f);

        return _chipTextTween;
    }


    /* ANIMATIONS */
    public static void Bump(
       this Transform transform,
       float fromScale = 0f,
       float toBumpScale = 1f,
       float duration = .5f)
    {
        BumpAnim(transform, fromScale, toBumpScale, duration);
    }

    public static Sequence BumpAnim(
        this Transform transform,
        float fromScale = 0f,
        float toBumpScale = 1f,
        float duration = .5f)
    {
        // DOComplete finishes any running tweens on this transform so bumps do not stack. The
        // scale then snaps to fromScale, grows to toBumpScale in 40% of the duration and settles
        // at 1 in the remaining 60%. With 0.2 seconds that is 0.08 up and 0.12 back, always ending
        // at scale 1.
        transform.DOComplete();
        Vector3 initialScale = Vector3.one;
        transform.localScale = fromScale * Vector3.one;

        return DOTween
            .Sequence()
            .Append(transform
                .DOScale(initialScale * toBumpScale, duration * 0.4f)
                .SetEase(Ease.OutElastic))
            .Append(transform
                .DOScale(initialScale, duration * 0.6f)
                .SetEase(Ease.OutElastic));
    }

    public static Sequence ColorAnim(
        this TMP_Text text,
        Color color,
        float duration = 0.5f)
    {

        Color originalColor = text.color;

        var sequence = DOTween.Sequence();

        // A zero-length DOColor applies the color at once; OnComplete restores the color captured
        // when this was called.
        sequence.Append(text.DOColor(color, 0f));

        sequence.AppendInterval(duration);

        sequence.OnComplete(() => text.DOColor(originalColor, 0f));
        return sequence;
    }

    public static Tween TextIncrement(TMP_Text txt, int start, int end, float duration = 0.3f)
    {
        // When start equals end, the text is left untouched and null is returned, whereas the
        // big-number variants write the end value.
        if (start != end)
            return DOTween.To(() => start, x => SetTextIfChanged(txt, x.ToString()), end, duration).OnComplete(() => SetTextIfChanged(txt, end.ToString()));

        return null;
    }

    public static Tween TextIncrementBigNumber(TMP_Text txt, int start, int end, float duration = 0.3f)
    {
        if(start != end)
            return DOTween.To(() => start, x => SetTextIfChanged(txt, x.FormatBigNumber(2)), end, duration).OnComplete(() => SetTextIfChanged(txt, end.FormatBigNumber(2)));

        // Writes the formatted end value even without a tween, so the text always shows the
        // target.
        SetTextIfChanged(txt, end.FormatBigNumber(2));
        return null;
    }

    public static Tween TextIncrementBigNumber(TMP_Text txt, long start, long end, float duration = 0.3f)
    {
        if (start != end)
            return DOTween.To(() => start, x => SetTextIfChanged(txt, x.FormatBigNumber(2)), end, duration).OnComplete(() => SetTextIfChanged(txt, end.FormatBigNumber(2)));

        SetTextIfChanged(txt, end.FormatBigNumber(2));
        return null;
    }

    public static Tween TextIncrementBigNumberWithText(TMP_Text txt, string text, int start, int end, float duration = 0.3f)
    {
        if (start != end)
            return DOTween.To(() => start, x => SetTextIfChanged(txt, string.Format(text, x.FormatBigNumber(2))), end, duration).OnComplete(() => SetTextIfChanged(txt, string.Format(text, end.FormatBigNumber(2))));

        SetTextIfChanged(txt, string.Format(text, end.FormatBigNumber(2)));
        return null;
    }

    public static Tween TextIncrementWithText(TMP_Text txt, string text, float start, float end, float duration = 0.3f)
    {
        if (start != end)
            return DOTween.To(() => start, x => SetTextIfChanged(txt, string.Format(text, (int)x)), end, duration).OnComplete(() => SetTextIfChanged(txt, string.Format(text, end)));

        return null;
    }

    public static Tween TextIncrementWithTextSeconds(TMP_Text txt, string text, float start, float end, float duration = 0.3f)
    {
        if (start != end)
            return DOTween.To(() => start, x => SetTextIfChanged(txt, string.Format(text, x.ToString("F2"))), end, duration).OnComplete(() => SetTextIfChanged(txt, string.Format(text, end)));

        return null;
    }



    #region OPTIMIZATION
    public static void SetTextIfChanged(this TMP_Text text, string value)
    {
        // A null text is ignored, and equal strings are not reassigned on each tween step.
        if (text == null || text.text == value)
            return;

        text.text = value;
    }

    public static int OnlyNumbers(this string s)
    {
        if (string.IsNullOrEmpty(s)) return 0;

        int result = 0;

        for (int i = 0; i < s.Length; i++)
        {
            char c = s[i];

            if (char.IsNumber(c))
            {
                // For example, "Lv 3/10" yields 310.
                result = result * 10 + (c - '0');
            }
        }

        return result;
    }
    #endregion
}
