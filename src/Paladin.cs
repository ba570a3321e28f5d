/*
 * Support hero whose skill strikes a random living enemy: it plays a sprite effect there and, on a
 * set animation frame, damages every enemy in a radius around that spot. Blessing values are read
 * once in Start, and each cast runs the blessing hooks before any damage; Second Judgment may
 * strike a second spot at a percentage of the damage. Ally lists are filled at session start,
 * which also starts the Enlightened timer whose coroutine calls Skill repeatedly while a glow and
 * a light fade up. OnSessionEnd stops that coroutine and turns every light, effect and glow off.
 */
using System.Collections;
using System.Collections.Generic;
using DG.Tweening;
using UnityEngine;
using UnityEngine.Rendering.Universal;

public class Paladin : SupportHero
{
    /// <summary>
    /// The shader property ID is resolved once, so the glow tweens and the reset in OnSessionEnd
    /// avoid string lookups.
    /// </summary>
    private static readonly int Glow = Shader.PropertyToID("_Glow");
    [Header("Paladin")]
    public ParticleSpriteAnimator skillVFX;
    [SerializeField] private Light2D skillVFXLight;
    [SerializeField] private float skillVFXLightIntensity = 1f;
    [SerializeField] private float skillRadius = 1f;
    /// <summary>
    /// Frame of the skill effect on which damage is applied; Min(0) keeps it from going negative in
    /// the inspector.
    /// </summary>
    [SerializeField, Min(0)] private int skillDamageFrameIndex = 2;
    [SerializeField] private Vector3 skillVFXOffset = Vector3.up * 0.5f;
    [Header("Enlightened")]
    [SerializeField] private Light2D enlightenedLight;
    [SerializeField] private float enlightenedGlowIntensity = 8f;
    [SerializeField] private float enlightenedLightIntensity = 8f;
    [SerializeField] private float enlightenedFadeDuration = 0.25f;
    /// <summary>
    /// Reused buffer filled by the radar query in DamageSkillTargets, so a cast allocates no new
    /// list.
    /// </summary>
    private readonly List<Mob> skillTargets = new List<Mob>();
    /// <summary>
    /// These ally lists are filled only in OnSessionStart, so heroes that appear later are not seen
    /// until the next session.
    /// </summary>
    private readonly List<Hero> holyPrecisionTargets = new List<Hero>();
    private readonly List<RangedHero> holyFocusTargets = new List<RangedHero>();
    private Vector3 lastSkillPosition;
    private int sacredTeachingsAttackInterval;
    private float sacredTeachingsXPBonus;
    private int sacredTeachingsAttackCount;
    private float divineThunderChance;
    private float divineOathChance;
    private float divineOathBonus;
    private float holyPrecisionBonus;
    private float secondJudgmentDamagePercent;
    private float holyFocusChance;
    private float holyFocusDuration;
    private float enlightenedInterval;
    private float enlightenedChance;
    private float enlightenedDuration;
    private float enlightenedStrikeInterval;
    /// <summary>
    /// Handle of the running Enlightened coroutine; null means none is running, which is what lets
    /// a new one start and what OnSessionEnd checks before stopping it.
    /// </summary>
    private Coroutine enlightenedCR;
    /// <summary>
    /// True while Enlightened runs; Skill checks it to skip its own flash light, because the
    /// Enlightened light is already lit.
    /// </summary>
    private bool isEnlightened;
    private float sacredBountyChance;

    protected override void Start()
    {
        base.Start();

        // Each value is read once here by blessing and index, so blessing changes after Start are
        // not picked up. The interval is rounded because SacredTeachings uses it as a modulus.
        sacredTeachingsAttackInterval = Mathf.RoundToInt(GetBlessingValue(BlessingType.Paladin_SacredTeachings, 0, 5f));
        sacredTeachingsXPBonus = GetBlessingValue(BlessingType.Paladin_SacredTeachings, 1, 5f);
        divineThunderChance = GetBlessingValue(BlessingType.Paladin_DivineThunder, 0, 20f);
        divineOathChance = GetBlessingValue(BlessingType.Paladin_DivineOath, 0, 10f);
        divineOathBonus = GetBlessingValue(BlessingType.Paladin_DivineOath, 1, 2f);
        holyPrecisionBonus = GetBlessingValue(BlessingType.Paladin_HolyPrecision, 0, 1f);
        secondJudgmentDamagePercent = GetBlessingValue(BlessingType.Paladin_SecondJudgment, 0, 50f);
        holyFocusChance = GetBlessingValue(BlessingType.Paladin_HolyFocus, 0, 10f);
        holyFocusDuration = GetBlessingValue(BlessingType.Paladin_HolyFocus, 1, 2f);
        enlightenedInterval = GetBlessingValue(BlessingType.Paladin_Enlightened, 0, 15f);
        enlightenedChance = GetBlessingValue(BlessingType.Paladin_Enlightened, 1, 20f);
        enlightenedDuration = GetBlessingValue(BlessingType.Paladin_Enlightened, 2, 5f);
        enlightenedStrikeInterval = GetBlessingValue(BlessingType.Paladin_Enlightened, 3, 1f);
        sacredBountyChance = GetBlessingValue(BlessingType.Paladin_SacredBounty, 0, 50f);
    }

    public override void OnSessionStart()
    {
        base.OnSessionStart();
        // Both ally caches are refreshed before Enlightened can begin calling Skill, which reads
        // them.
        CacheHolyPrecisionTargets();
        CacheHolyFocusTargets();
        StartEnlightened();
    }

    public override void OnSessionEnd()
    {
        base.OnSessionEnd();

        // Stopping the coroutine mid-way skips its own cleanup at the end, so the flag, glow and
        // lights are reset by hand below.
        if (enlightenedCR != null)
        {
            StopCoroutine(enlightenedCR);
            enlightenedCR = null;
        }

        isEnlightened = false;
        if (skillVFXLight != null)
        {
            // DOKill cancels the tweens tagged with this light through SetTarget, so no pending
            // ramp changes its intensity after it is zeroed.
            skillVFXLight.DOKill();
            skillVFXLight.intensity = 0f;
            skillVFXLight.enabled = false;
        }

        if (skillVFX != null)
        {
            skillVFX.gameObject.SetActive(false);
        }

        KillMaterialTweens();
        SetMaterialFloat(Glow, 0f);

        if (enlightenedLight != null)
        {
            enlightenedLight.DOKill();
            enlightenedLight.intensity = 0f;
            enlightenedLight.enabled = false;
        }
    }

    public override void Skill()
    {
        Mob target = GetSkillTarget();
        if (target == null) return;

        AudioManager.Play(weapon.attackSFX.clip, AudioType.Gameplay, weapon.attackSFX.volume, false, RandomPitch.Low, weapon.attackSFX.priority, false);

        // The position is captured now, so the deferred damage lands where the target stood at
        // cast time, even if it moves or dies before the damage frame.
        Vector3 skillPosition = target.transform.position;
        lastSkillPosition = skillPosition;
        // The blessing hooks run on every cast before any damage, and each one does its own checks
        // and chance rolls.
        SacredTeachings();
        DivineThunder(skillPosition);
        DivineOath();
        HolyPrecision();
        HolyFocus();

        // Without an effect, damage and Second Judgment apply at once and the method returns
        // before reaching base.Skill.
        if (skillVFX == null)
        {
            DamageSkillTargets(skillPosition);
            SecondJudgment(target);
            return;
        }

        // Reparenting to the hero's parent with world position kept means the effect does not
        // follow the hero while it plays.
        skillVFX.transform.SetParent(transform.parent, true);
        skillVFX.gameObject.SetActive(true);
        // The callback fires on frame skillDamageFrameIndex of the effect, so the damage matches
        // the visible strike.
        skillVFX.Play(skillPosition + skillVFXOffset, skillDamageFrameIndex, () =>
        {
            DamageSkillTargets(skillPosition);
            SecondJudgment(target);
        });
        if (!isEnlightened)
        {
            PlaySkillVFXLight();
        }
        base.Skill();
    }

    public override void GiveDamage(Attacker attacker, IDamagable damagable, int damage)
    {
        // Checked before the base call so it compares against HP before this hit lands; a null
        // target yields false and skips Sacred Bounty.
        bool willKill = damagable != null && damage >= damagable.HP;

        base.GiveDamage(attacker, damagable, damage);
        // DamageSkillTargets calls this override, so every mob hit by the skill can trigger Sacred
        // Bounty.
        SacredBounty(willKill, damagable);
    }

    private void SacredBounty(bool willKill, IDamagable damagable)
    {
        if (!willKill) return;
        if (!HasBlessing(BlessingType.Paladin_SacredBounty)) return;

        Mob mob = damagable as Mob;
        // Only a kill of a non-chest Mob requests a bonus drop, passing sacredBountyChance with
        // it.
        if (mob == null || mob is Chest) return;

        UseBlessing(BlessingType.Paladin_SacredBounty);
        GameEvents.CombatEvents.BonusItemDropRequested?.Invoke(mob, sacredBountyChance);
    }

    private Mob GetSkillTarget()
    {
        // Returns null instead of a chest, an inactive object or a mob in the Die state.
        Mob target = Radar.GetRandomEnemy();
        if (target == null || target is Chest) return null;

        // Keep this strict here because damage checks are radius-based and can pull dead mobs.
        if (!target.gameObject.activeSelf || target.currentState == UnitState.Die) return null;

        return target;
    }

    private void DamageSkillTargets(Vector3 skillPosition, float damageMultiplier = 1f)
    {
        // Fills the shared skillTargets buffer with enemies within skillRadius of the point, using
        // the isometric range query.
        Radar.GetEnemiesInRangeIsometric(skillPosition, skillRadius, skillTargets);

        // Damage is rolled once per cast and shared by all targets, then scaled and floored at 1:
        // a roll of 30 at multiplier 0.5 gives 15, and a roll of 1 at 0.4 rounds to 0 and becomes
        // 1.
        int damage = Mathf.Max(1, Mathf.RoundToInt(CalculateDamage(false) * damageMultiplier));
        for (int i = 0; i < skillTargets.Count; i++)
        {
            Mob mob = skillTargets[i];
            if (mob == null || mob is Chest || !mob.gameObject.activeSelf || mob.currentState == UnitState.Die) continue;

            GiveDamage(this, mob, damage);
        }
    }

    private void SecondJudgment(Mob firstTarget)
    {
        if (!HasBlessing(BlessingType.Paladin_SecondJudgment)) return;
        if (secondJudgmentDamagePercent <= 0f) return;

        // A fresh random pick; if it repeats the first target, no second strike happens on this
        // cast.
        Mob target = GetSkillTarget();
        if (target == null || target == firstTarget) return;

        // The percent becomes a multiplier, so the default of 50 deals half damage around the
        // second target.
        DamageSkillTargets(target.transform.position, secondJudgmentDamagePercent / 100f);
        UseBlessing(BlessingType.Paladin_SecondJudgment);
    }

    private void SacredTeachings()
    {
        if (!HasBlessing(BlessingType.Paladin_SacredTeachings)) return;
        if (sacredTeachingsAttackInterval <= 0) return;

        sacredTeachingsAttackCount++;
        // The counter never resets, so with an interval of 5 the XP bonus is added on casts 5, 10,
        // 15 and so on.
        if (sacredTeachingsAttackCount % sacredTeachingsAttackInterval != 0) return;

        StateManager.SessionData?.AddKillXPBonusPercentage(sacredTeachingsXPBonus);
        UseBlessing(BlessingType.Paladin_SacredTeachings);
    }

    private void DivineThunder(Vector3 skillPosition)
    {
        if (!HasBlessing(BlessingType.Paladin_DivineThunder)) return;
        if (!divineThunderChance.PercentageLuck()) return;

        GameEvents.CombatEvents.LightningAttackRequested?.Invoke(skillPosition);
        UseBlessing(BlessingType.Paladin_DivineThunder);
    }

    private void DivineOath()
    {
        if (!HasBlessing(BlessingType.Paladin_DivineOath)) return;
        if (!divineOathChance.PercentageLuck()) return;

        // The same bonus value is passed as both event arguments.
        GameEvents.CombatEvents.HeroDivineOathBuff?.Invoke(divineOathBonus, divineOathBonus);
        UseBlessing(BlessingType.Paladin_DivineOath);
    }

    private void CacheHolyPrecisionTargets()
    {
        holyPrecisionTargets.Clear();
        GameEvents.CombatEvents.CollectActiveDamageHeroes?.Invoke(holyPrecisionTargets);
    }

    private void HolyPrecision()
    {
        if (!HasBlessing(BlessingType.Paladin_HolyPrecision)) return;
        if (holyPrecisionTargets.Count == 0) return;

        // There is no chance roll here: whenever the blessing and a cached ally exist, one random
        // ally gets the crit buff on every cast.
        Hero hero = holyPrecisionTargets[Random.Range(0, holyPrecisionTargets.Count)];
        if (hero == null) return;

        hero.ApplyCriticalChanceBuff(holyPrecisionBonus);
        UseBlessing(BlessingType.Paladin_HolyPrecision);
    }

    private void CacheHolyFocusTargets()
    {
        holyFocusTargets.Clear();
        GameEvents.CombatEvents.CollectActiveRangedHeroes?.Invoke(holyFocusTargets);
    }

    private void HolyFocus()
    {
        if (!HasBlessing(BlessingType.Paladin_HolyFocus)) return;
        if (holyFocusTargets.Count == 0) return;
        if (!holyFocusChance.PercentageLuck()) return;

        RangedHero hero = holyFocusTargets[Random.Range(0, holyFocusTargets.Count)];
        if (hero == null) return;

        hero.StartHolyFocus(holyFocusDuration);
        UseBlessing(BlessingType.Paladin_HolyFocus);
    }

    private void StartEnlightened()
    {
        if (!HasBlessing(BlessingType.Paladin_Enlightened)) return;
        if (enlightenedInterval <= 0f) return;
        // The callback starts the coroutine only when none is running, so Enlightened windows
        // never overlap.
        OverTimeEffect(enlightenedInterval, enlightenedChance, () =>
        {
            if (enlightenedCR == null)
            {
                enlightenedCR = StartCoroutine(EnlightenedCR());
            }
        });
    }

    private IEnumerator EnlightenedCR()
    {
        UseBlessing(BlessingType.Paladin_Enlightened);
        isEnlightened = true;
        StartEnlightenedGlow();
        // The interval is floored at 0.1 s, so a zero or negative value cannot make the loop
        // strike every frame.
        float strikeInterval = Mathf.Max(0.1f, enlightenedStrikeInterval);
        // With a 5 s duration and a 1 s interval, strikes land about 0, 1, 2, 3 and 4 s after the
        // start.
        float endTime = Time.time + enlightenedDuration;
        while (Time.time < endTime)
        {
            // Each strike is a normal cast, so it also runs every blessing hook and may trigger
            // Second Judgment.
            Skill();
            yield return new WaitForSeconds(strikeInterval);
        }

        isEnlightened = false;
        StopEnlightenedGlow();
        // Clearing the handle last lets the next OverTimeEffect trigger start a new window.
        enlightenedCR = null;
    }

    private void StartEnlightenedGlow()
    {
        // Running material tweens are stopped, and the new tween starts from the current glow
        // value, so a fade-out in progress turns smoothly into a fade-in.
        KillMaterialTweens();
        TweenMaterialFloat(Glow, GetMaterialFloat(Glow), enlightenedGlowIntensity, enlightenedFadeDuration);
        
        if (enlightenedLight == null) return;

        enlightenedLight.DOKill();
        enlightenedLight.enabled = true;
        DOTween.To(() => enlightenedLight.intensity, x => enlightenedLight.intensity = x, enlightenedLightIntensity, enlightenedFadeDuration).SetTarget(enlightenedLight);
    }

    private void StopEnlightenedGlow()
    {
        KillMaterialTweens();
        TweenMaterialFloat(Glow, GetMaterialFloat(Glow), 0f, enlightenedFadeDuration);

        if (enlightenedLight == null) return;

        enlightenedLight.DOKill();
        // The light is disabled only once the fade-out completes; a later DOKill on the light
        // cancels that completion.
        DOTween.To(() => enlightenedLight.intensity, x => enlightenedLight.intensity = x, 0f, enlightenedFadeDuration)
            .SetTarget(enlightenedLight)
            .OnComplete(() => enlightenedLight.enabled = false);
    }

    private void PlaySkillVFXLight()
    {
        if (skillVFXLight == null) return;

        skillVFXLight.DOKill();
        skillVFXLight.enabled = true;
        skillVFXLight.intensity = 0f;

        // The effect's duration is split into an equal rise and fall, so 0.6 s gives 0.3 s up to
        // skillVFXLightIntensity and 0.3 s back to 0. The 0.01 floor keeps both tweens positive.
        // skillVFX is non-null here because Skill calls this only after its null check.
        float halfDuration = Mathf.Max(0.01f, skillVFX.Duration * 0.5f);
        DOTween.To(() => skillVFXLight.intensity, x => skillVFXLight.intensity = x, skillVFXLightIntensity, halfDuration)
            .SetTarget(skillVFXLight)
            .OnComplete(() =>
            {
                // The fall tween is created only when the rise finishes and carries the same
                // target, so DOKill on the light cancels either phase.
                DOTween.To(() => skillVFXLight.intensity, x => skillVFXLight.intensity = x, 0f, halfDuration)
                    .SetTarget(skillVFXLight)
                    .OnComplete(() => skillVFXLight.enabled = false);
            });
    }
}
