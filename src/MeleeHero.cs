/*
 * Melee hero behavior. A wait state picks a target and decides between attacking and moving, and a
 * move state walks straight at the target. Hit plays the weapon's hit sound and fires the hit
 * collider in the facing direction. Start registers the hero with two collection events so that
 * other code can gather live melee and damage heroes, and OnDestroy removes those handlers.
 */
using System.Collections.Generic;
using UnityEngine;

public class MeleeHero : Hero
{
    public float attackRange = 0.1f;
    [Header("Melee Hero")]
    public MeleeCollider hitCollider;

    public ParticleSystem braveryPotionParticle;

    protected override void Start()
    {
        base.Start();

        // Each handler adds this hero to a list supplied by whoever raises the event. The handlers
        // are removed in OnDestroy so the events do not keep reaching a destroyed hero.
        GameEvents.CombatEvents.CollectActiveMeleeHeroes += CollectActiveMeleeHero;
        GameEvents.CombatEvents.CollectActiveDamageHeroes += CollectActiveDamageHero;
    }

    protected override void OnDestroy()
    {
        GameEvents.CombatEvents.CollectActiveMeleeHeroes -= CollectActiveMeleeHero;
        GameEvents.CombatEvents.CollectActiveDamageHeroes -= CollectActiveDamageHero;

        base.OnDestroy();
    }

    private void CollectActiveMeleeHero(List<MeleeHero> heroes)
    {
        heroes.Add(this);
    }

    private void CollectActiveDamageHero(List<Hero> heroes)
    {
        heroes.Add(this);
    }

    #region Wait State
    public override void HeroState_Wait()
    {
        //-- Search for new target
        if (currentTarget == null)
        {
            SetTarget();
        }

        //-- If there is a target
        if (currentTarget != null)
        {
            //-- Set hero sprite
            moveDirection = (currentTarget.transform.position - transform.position).normalized;
            animator.SetDirectionIndex(moveDirection);

            //-- Check if can attack
            if (Distance(currentTarget) <= attackRange * 1.25f)
            {
                //Check if can attack
                if (Time.time - lastAttackTime >= weapon.attackCooldown)
                {
                    SetHeroStateToAttack();
                }
            }
            else
            {
                SetHeroStateToMove();
            }
        }
    }
    #endregion

    #region Move State
    public override void HeroState_Move()
    {
        //Check for target
        if (currentTarget == null)
        {
            //Search for new target
            SetTarget();

            //No target available
            if (currentTarget == null)
            {
                SetHeroStateToIdle();
                return;
            }

            // A new target was found, so movement starts on the next call.
            return;
        }

        //-- Move position
        transform.position = Vector3.MoveTowards(transform.position, currentTarget.transform.position, moveSpeed * Time.deltaTime);

        //-- Set hero sprite
        moveDirection = (currentTarget.transform.position - transform.position).normalized;
        animator.SetDirectionIndex(moveDirection);

        //-- Check distance
        if (Distance(currentTarget) <= attackRange)
        {
            SetHeroStateToIdle();
        }
    }
    #endregion

    public override void SetHeroStateToAttack()
    {
        base.SetHeroStateToAttack();
        AudioManager.Play(weapon.attackSFX.clip, AudioType.Gameplay, weapon.attackSFX.volume, false, RandomPitch.Low, weapon.attackSFX.priority);
    }

    #region Atack State
    public override void OnAttackEnd()
    {
        SetHeroStateToIdle();
    }
    #endregion

    public virtual void Hit()
    {
        AudioManager.Play(weapon.hitSFX.clip, AudioType.Gameplay, weapon.hitSFX.volume, false, RandomPitch.Low, weapon.hitSFX.priority);

        // The collider is fired in the current moveDirection, which the wait and move states keep
        // pointed at the target.
        hitCollider.Play(moveDirection);
    }

    public void PlayBraveryPotionParticle()
    {
        if (braveryPotionParticle == null)
        {
            return;
        }

        braveryPotionParticle.Play();
    }
}
