/*
 * Swings a short melee hitbox. Play turns the parent toward the snapped move direction and enables
 * the collider for 0.1 seconds, and each living Mob it touches in that time takes damage from the
 * owner.
 */
using UnityEngine;

public class MeleeCollider : MonoBehaviour
{
    public Collider2D col;
    public Hero owner;
    public Transform parent;
    private int directionIndex;

    public void Play(Vector2 moveDirection)
    {
        float angle = SetDirectionAngle(moveDirection);
        parent.transform.rotation = Quaternion.Euler(0, 0, angle);
        col.enabled = true;
        Invoke(nameof(EndAttack), 0.1f);
    }

    private void OnTriggerEnter2D(Collider2D collision)
    {
        if (!collision.TryGetComponent<Mob>(out Mob mob) || mob.currentState == UnitState.Die)
            return;

        owner.GiveDamage(owner, mob);
    }
    
    private float SetDirectionAngle(Vector2 dir)
    {
        float angleDeg = Mathf.Atan2(dir.y, dir.x) * Mathf.Rad2Deg;

        // Snap directionIndex in 45 degree intervals
        directionIndex = Mathf.RoundToInt(angleDeg / 45f);
        if (directionIndex == 8) directionIndex = 7;

        return directionIndex * 45f;
    }

    public void EndAttack()
    {
        col.enabled = false;
    }
}
