/*
 * Deals one hit of area damage timed to a sprite animation. Play stores the hero and damage and
 * starts the animator, whose callback at damageFrameIndex switches the trigger collider on. Each
 * living non-chest Mob entering the trigger is then damaged through the hero.
 */
using UnityEngine;

public class AreaDamageEffect : MonoBehaviour
{
    [SerializeField] private ParticleSpriteAnimator spriteAnimator;
    [SerializeField] private Collider2D damageCollider;
    [SerializeField, Min(0)] private int damageFrameIndex = 2;

    private Hero source;
    private int damage;
    private bool damageEnabled;

    private void Awake()
    {
        damageCollider.enabled = false;
    }

    private void OnEnable()
    {
        damageEnabled = false;
        damageCollider.enabled = false;
    }

    public void Play(Hero source, Vector3 position, int damage)
    {
        this.source = source;
        this.damage = damage;

        // The collider stays off until the animator reaches damageFrameIndex and calls
        // EnableDamage, so no damage can land before that frame.
        spriteAnimator.Play(position, damageFrameIndex, EnableDamage);
    }

    private void EnableDamage()
    {
        // Arming is skipped if the hero was destroyed or deactivated before the damage frame came.
        if (source == null || !source.gameObject.activeInHierarchy)
        {
            return;
        }

        damageEnabled = true;
        damageCollider.enabled = true;
    }

    private void OnTriggerEnter2D(Collider2D collision)
    {
        if (!damageEnabled || source == null)
        {
            return;
        }

        if (!collision.TryGetComponent(out Mob mob))
        {
            return;
        }

        if (mob is Chest || mob.currentState == UnitState.Die)
        {
            return;
        }

        source.GiveDamage(source, mob, damage);
    }

    private void OnDisable()
    {
        damageEnabled = false;
        damageCollider.enabled = false;
        // Clearing source and damage lets a pooled instance start fresh on its next Play.
        source = null;
        damage = 0;
    }
}
