/*
 * Base behavior for heroes that attack from range. The hero joins combat events that gather active
 * damage and ranged heroes, aims at its target while waiting, and picks between attacking and
 * repositioning by the attack cooldown. Subclasses supply Shoot. It also runs a timed Holy Focus
 * state that plays attack animations at random enemies at double animation speed while a light and
 * a shader glow fade in and out. Session start resets those visuals, and session end cancels any
 * running focus.
 */
using System.Collections;
using DG.Tweening;
using UnityEngine;
using UnityEngine.Rendering.Universal;

public class RangedHero : Hero
{
    /// <summary>
    /// Shader property ID looked up once and reused for every glow read, write and tween.
    /// </summary>
    private static readonly int Glow = Shader.PropertyToID("_Glow");

    [Header("Ranged")]
    [SerializeField] private float paladinHolyFocusLightIntensity = 1f;
    [SerializeField] private float paladinHolyFocusLightFadeDuration = 0.2f;
    [SerializeField] private Light2D paladinHolyFocusLight;
    /// <summary>
    /// Null when no Holy Focus is running; EndHolyFocus clears it.
    /// </summary>
    private Coroutine holyFocusCR;

    protected override void Start()
    {
        base.Start();

        // Both handlers add this hero to the list the event supplies; they are removed in
        // OnDestroy.
        GameEvents.CombatEvents.CollectActiveDamageHeroes += CollectActiveDamageHero;
        GameEvents.CombatEvents.CollectActiveRangedHeroes += CollectActiveRangedHero;
    }

    protected override void OnDestroy()
    {
        GameEvents.CombatEvents.CollectActiveDamageHeroes -= CollectActiveDamageHero;
        GameEvents.CombatEvents.CollectActiveRangedHeroes -= CollectActiveRangedHero;

        base.OnDestroy();
    }

    private void CollectActiveDamageHero(System.Collections.Generic.List<Hero> heroes)
    {
        heroes.Add(this);
    }

    private void CollectActiveRangedHero(System.Collections.Generic.List<RangedHero> heroes)
    {
        heroes.Add(this);
    }

    public override void OnSessionEnd()
    {
        base.OnSessionEnd();

        StopHolyFocus();
    }

    public override void OnSessionStart()
    {
        base.OnSessionStart();

        ResetHolyFocusLight();
    }

    public override void HeroState_Wait()
    {
        if (currentTarget == null)
        {
            SetTarget();
        }

        if (currentTarget != null)
        {
            // Normalized direction to the target's aim point, reused by the attack and walk
            // animations.
            moveDirection = (currentTarget.aimPos.position - transform.position).normalized;
            animator.SetDirectionIndex(moveDirection);

            // With a 1.2 second cooldown and the last attack at 10.0, at time 11.0 only 1.0 has
            // passed, so the hero patrols instead.
            if (Time.time - lastAttackTime >= weapon.attackCooldown)
            {
                SetHeroStateToAttack();
            }
            else
            {
                SetHeroStateToPatrol();
            }
        }
    }

    public override void SetHeroStateToPatrol()
    {
        // Picks a new position within half the radar radius.
        SetTargetPos(radarRadius / 2f);

        // Play walk animation
        animator.Play(AnimationType.Walk, moveDirection);

        // Update state to Patrol
        currentState = UnitState.Patrol;
    }

    public override void OnAttackEnd()
    {
        SetHeroStateToIdle();
    }

    // HitAnimation event calls this function
    public virtual void Shoot()
    {

    }

    public void StartHolyFocus(float duration)
    {
        // A zero or negative duration is ignored and no state change happens.
        if (duration <= 0f)
            return;

        if (holyFocusCR != null)
        {
            // A new focus cancels a running one and resets its visuals before starting over.
            StopHolyFocus();
        }

        holyFocusCR = StartCoroutine(HolyFocusCR(duration));
    }

    private IEnumerator HolyFocusCR(float duration)
    {
        float endTime = Time.time + duration;
        bool isLightFadingOut = false;

        currentState = UnitState.Skill;
        animator.SetSpeedMultiplier(2f);
        PlayHolyFocusLight(duration);

        while (Time.time < endTime)
        {
            // Fade-out starts once the time left is at most the fade duration: with 3 seconds and
            // a 0.2 fade it starts at 2.8 seconds.
            if (!isLightFadingOut && Time.time >= endTime - paladinHolyFocusLightFadeDuration)
            {
                isLightFadingOut = true;
                FadeOutHolyFocusLight(endTime - Time.time);
            }

            // Each pass only turns the hero and plays the attack animation; an unsuitable random
            // enemy skips that swing but still waits.
            Mob targetMob = Radar.GetRandomEnemy();
            if (targetMob != null
                && !(targetMob is Chest)
                && targetMob.gameObject.activeSelf
                && targetMob.currentState != UnitState.Die)
            {
                moveDirection = (targetMob.aimPos.position - transform.position).normalized;
                animator.Play(AnimationType.Attack, moveDirection);
            }

            // Waits one Attack clip length per pass, never less than 0.05 seconds.
            yield return new WaitForSeconds(GetHolyFocusAttackInterval());
        }

        // On a natural end visuals and animation speed are reset before the hero returns to idle.
        EndHolyFocus();
        SetHeroStateToIdle();
    }

    private float GetHolyFocusAttackInterval()
    {
        // La cadencia visual es la del clip Attack.
        return Mathf.Max(0.05f, animator.GetAnimationDuration(AnimationType.Attack));
    }

    private void PlayHolyFocusLight(float duration)
    {
        // The fade-in never takes more than half the focus: a 0.3 second focus fades in over 0.15
        // seconds.
        float fadeInDuration = Mathf.Min(paladinHolyFocusLightFadeDuration, duration * 0.5f);

        if (paladinHolyFocusLight != null)
        {
            // Killing earlier tweens on the light keeps an old fade from fighting this one.
            DOTween.Kill(paladinHolyFocusLight, false);
            paladinHolyFocusLight.enabled = true;
            paladinHolyFocusLight.intensity = 0f;
            DOTween.To(() => paladinHolyFocusLight.intensity, x => paladinHolyFocusLight.intensity = x, paladinHolyFocusLightIntensity, fadeInDuration)
                .SetTarget(paladinHolyFocusLight);
        }

        KillMaterialTweens();
        // The glow rises from 0 to 25 over the same fade-in time as the light.
        TweenMaterialFloat(Glow, 0f, 25f, fadeInDuration);
    }

    private void StopHolyFocus()
    {
        if (holyFocusCR == null)
            return;

        StopCoroutine(holyFocusCR);
        EndHolyFocus();
    }

    private void EndHolyFocus()
    {
        holyFocusCR = null;
        UpdateCombatAnimationSpeed();
        ResetHolyFocusLight();
    }

    private void FadeOutHolyFocusLight(float duration)
    {
        // The floor keeps a fade from getting a zero or negative duration.
        float fadeDuration = Mathf.Max(0.01f, duration);

        if (paladinHolyFocusLight != null)
        {
            DOTween.Kill(paladinHolyFocusLight, false);
            DOTween.To(() => paladinHolyFocusLight.intensity, x => paladinHolyFocusLight.intensity = x, 0f, fadeDuration)
                .SetTarget(paladinHolyFocusLight)
                .OnComplete(() => paladinHolyFocusLight.enabled = false);
        }

        KillMaterialTweens();
        // Fades from the glow's current value, so an unfinished fade-in does not jump.
        TweenMaterialFloat(Glow, GetMaterialFloat(Glow), 0f, fadeDuration);
    }

    private void ResetHolyFocusLight()
    {
        KillMaterialTweens();
        // Sets the glow to 0 and turns the light off at once, with no fade.
        SetMaterialFloat(Glow, 0f);

        if (paladinHolyFocusLight != null)
        {
            DOTween.Kill(paladinHolyFocusLight, false);
            paladinHolyFocusLight.intensity = 0f;
            paladinHolyFocusLight.enabled = false;
        }
    }
}
