/*
 * Basic health holder. Damage subtracts from HP, and the object deactivates once HP reaches zero
 * or below. Heal adds to HP with no maxHP cap, and a mark flag can be set and cleared. The
 * non-virtual Base methods repeat the default damage and death logic so it stays callable next to
 * overrides.
 */
using UnityEngine;

public class Damagable : MonoBehaviour, IDamagable
{
    public float HP { get; protected set; }
    public float maxHP { get; protected set; }
    public bool IsMarked { get; protected set; }

    void Awake()
    {

    }

    public virtual void GetDamage(Attacker attacker, float amount, bool isCritical)
    {
        HP -= amount;
        if (HP <= 0f)
            Die();
    }

    public virtual void Heal(float amount)
    {
        HP += amount;
    }

    public virtual void Die()
    {
        gameObject.SetActive(false);
    }

    // BASE Methods
    public void BaseGetDamage(Attacker attacker, float amount, bool isCritical)
    {
        HP -= amount;
        if (HP <= 0f)
            Die();
    }

    public void BaseDie()
    {
        gameObject.SetActive(false);
    }

    public virtual void GetMark()
    {
        IsMarked = true;
    }

    public virtual void RemoveMark()
    {
        IsMarked = false;
    }
}
