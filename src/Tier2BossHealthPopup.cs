/*
 * Adds a serialized array of secondary health bars, three by default, to the boss health popup.
 * Each bar binds to one mob, shows its HP with a slider and text, and unbinds itself once that mob
 * is gone or inactive. Awake, Show, OnClosed and OnDestroy clear every bar, and Update refreshes
 * each bar every frame after the base update.
 */
using DG.Tweening;
using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class Tier2BossHealthPopup : BossHealthPopup
{
	[Serializable]
	private class MiniBossBar
	{
		public GameObject root;
		public Slider hpBar;
		public TMP_Text hpText;

		private Mob target;
		private Tween tween;
		/// <summary>
		/// A value of -1 never equals a clamped HP (at least 0) or max (at least 1), so the first
		/// Refresh after Bind always redraws.
		/// </summary>
		private float lastHP = -1f;
		private float lastMaxHP = -1f;

		public void Bind(Mob boss)
		{
			// The old tween is killed without completing, so it stops writing to the slider before
			// the new mob takes over.
			tween?.Kill(false);
			tween = null;
			target = boss;
			lastHP = lastMaxHP = -1f;
			if (root != null)
				root.SetActive(boss != null);
			if (boss != null)
				Refresh(true);
		}

		public void Refresh(bool immediate = false)
		{
			// If the mob is gone or deactivated, an active bar unbinds itself, which hides its
			// root.
			if (target == null || !target.gameObject.activeInHierarchy)
			{
				if (root != null && root.activeSelf)
					Bind(null);
				return;
			}
			// The max is at least 1 and HP is clamped into [0, max]; for example, maxHP 0 and HP
			// -5 display as 0 / 1 HP.
			float max = Mathf.Max(1f, target.maxHP);
			float hp = Mathf.Clamp(target.HP, 0f, max);
			// Skipping unchanged values keeps a running tween from restarting every frame.
			if (hp == lastHP && max == lastMaxHP)
				return;
			lastHP = hp; lastMaxHP = max;
			if (hpBar != null)
			{
				tween?.Kill(false);
				hpBar.minValue = 0f;
				hpBar.maxValue = max;
				hpBar.wholeNumbers = false;
				hpBar.interactable = false;
				// Bind draws at once; later changes animate over 0.25 s, and the tween is linked
				// to root so it dies with the bar.
				if (immediate)
					hpBar.value = hp;
				else
					tween = DOTween.To(() => hpBar.value, x => hpBar.value = x, hp, 0.25f)
						.SetEase(Ease.OutQuad).SetLink(root);
			}
			// Both numbers are rounded up before formatting, so 0.2 HP shows as 1, not 0.
			if (hpText != null)
				hpText.text = Utils.Extensions.StringManipulation.FormatBigNumber((long)Math.Ceiling(hp), 2) + " / " + Utils.Extensions.StringManipulation.FormatBigNumber((long)Math.Ceiling(max), 2) + " HP";
		}
	}

	[SerializeField] private MiniBossBar[] miniBossBars = new MiniBossBar[3];

	protected override void Awake()
	{
		base.Awake();
		ClearMiniBosses();
	}

	public override void Show(Mob spawnedBoss)
	{
		ClearMiniBosses();
		base.Show(spawnedBoss);
	}

	public void BindMiniBoss(int slot, Mob miniBoss)
	{
		// A bad or empty slot logs an error and binds nothing.
		if (slot < 0 || slot >= miniBossBars.Length || miniBossBars[slot] == null)
		{
			Debug.LogError($"Invalid mini-boss HP slot: {slot}", this);
			return;
		}
		miniBossBars[slot].Bind(miniBoss);
	}
	public void HideMiniBoss(int slot) => BindMiniBoss(slot, null);
	public void ClearMiniBosses() { foreach (var bar in miniBossBars) bar?.Bind(null); }
	protected override void Update() { base.Update(); foreach (var bar in miniBossBars) bar?.Refresh(); }
	protected override void OnClosed() { ClearMiniBosses(); base.OnClosed(); }
	protected override void OnDestroy() { ClearMiniBosses(); base.OnDestroy(); }
}
