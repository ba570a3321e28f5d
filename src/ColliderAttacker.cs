/*
 * On 2D trigger contact with a Mob, the owning Hero deals it damage.
 */
using UnityEngine;

public class ColliderAttacker : Attacker
{
    public Hero owner;

    private void OnTriggerEnter2D(Collider2D collision)
    {
        if (!collision.TryGetComponent<Mob>(out var mob))
            return;

        owner.GiveDamage(owner, mob);
    }
}
