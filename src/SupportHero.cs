/*
 * Base for support heroes: while waiting, a hero attacks once the weapon cooldown has passed since
 * its last attack, and otherwise patrols. Skill is an empty hook.
 */
using UnityEngine;

public class SupportHero : Hero
{
    public override void HeroState_Wait()
    {
        if (Time.time - lastAttackTime >= weapon.attackCooldown)
        {
            SetHeroStateToAttack();
            return;
        }
        else
        {
            SetHeroStateToPatrol();
            return;
        }
    }
    public override void SetHeroStateToAttack()
    {
        base.SetHeroStateToAttack();
    }
    public virtual void Skill()
    {
    }
}
