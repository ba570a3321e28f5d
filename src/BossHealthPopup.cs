/*
 * Shows a boss's health as a bar and an HP text. Show stores the boss and draws at once. After
 * that, Update polls the boss each frame, and Refresh redraws only when current or max HP has
 * changed, easing the bar over 0.25 seconds. The tween is killed on close, on destroy and before
 * each new one, so only one tween drives the bar.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using DG.Tweening;
using System;
using Utils.Extensions;

public class BossHealthPopup : Popup
{
    public Slider hpBar;
    public TextMeshProUGUI hpText;

    private Mob boss;
    private Tween hpTween;
    /// <summary>
    /// Starting at -1 makes the first comparison differ from any real, clamped value.
    /// </summary>
    private float lastHP = -1.0f;
    private float lastMaxHP = -1.0f;

    protected virtual void Awake()
    {
        if (hpBar != null)
        {
            hpBar.minValue = 0.0f;
            hpBar.wholeNumbers = false;
            hpBar.interactable = false;
        }
    }

    protected virtual void OnDestroy()
    {
        hpTween?.Kill();
    }

    public virtual void Show(Mob spawnedBoss)
    {
        if (spawnedBoss == null)
        {
            return;
        }

        boss = spawnedBoss;
        Show();
        Refresh(true);
    }

    protected virtual void Update()
    {
        if (boss == null)
        {
            return;
        }

        Refresh();
    }

    protected override void OnClosed()
    {
        hpTween?.Kill();
        base.OnClosed();
    }

    private void Refresh(bool immediate = false)
    {
        var max = Mathf.Max(0.0f, boss.maxHP);
        var current = Mathf.Clamp(boss.HP, 0.0f, max);

        if (!immediate && current == lastHP && max == lastMaxHP)
        {
            return;
        }

        lastHP = current;
        lastMaxHP = max;

        if (hpBar != null)
        {
            hpTween?.Kill();
            // At least 1, so a boss with zero max HP still gives the slider a non-empty range.
            hpBar.maxValue = Mathf.Max(1.0f, max);

            if (immediate)
            {
                hpBar.value = current;
            }
            else
            {
                hpTween = DOTween.To(() => hpBar.value, x => hpBar.value = x, current, 0.25f)
                    .SetEase(Ease.OutQuad);
            }
        }

        if (hpText != null)
        {
            // Rounded up, so a boss with 0.2 HP left shows 1 rather than 0.
            var currentHP = (long)Math.Ceiling(current);
            var maxHP = (long)Math.Ceiling(max);
            hpText.text = $"{currentHP.FormatBigNumber()} / {maxHP.FormatBigNumber()} HP";
        }
    }
}
