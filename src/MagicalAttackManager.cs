/*
 * During a session, once per second, this gives a cursor attack to random enemies; the count per
 * second is the MagicalAttackChance shared value rounded down. The count is reloaded when the
 * state becomes Play and at session start. The loop starts only when the count is positive, and it
 * stops at session end or on destroy.
 */
using UnityEngine;

public class MagicalAttackManager : MonoBehaviour
{
    private int attacksPerSecond;
    private Coroutine attackCoroutine;
    private bool isActive;
    void Start()
    {
        GameEvents.GameStateChanged += Init;
        GameEvents.GameplayEvents.SessionStarted += OnSessionStarted;
        GameEvents.GameplayEvents.SessionEnded += OnSessionEnded;
    }

    private void OnDestroy()
    {
        GameEvents.GameStateChanged -= Init;
        GameEvents.GameplayEvents.SessionStarted -= OnSessionStarted;
        GameEvents.GameplayEvents.SessionEnded -= OnSessionEnded;
        StopAttackCoroutine();
    }


    void Init(GameState state)
    {
        if (state != GameState.Play)
        {
            return;
        }

        UpdateSkillValues();
    }

    private void OnSessionStarted()
    {
        UpdateSkillValues();

        // Example: a value of 2.7 floors to 2 attacks each second. Any value below 1 gives 0, so
        // no coroutine is started.
        if (attacksPerSecond <= 0)
        {
            return;
        }

        isActive = true;
        StartAttackCoroutine();
    }

    private void OnSessionEnded()
    {
        isActive = false;
        StopAttackCoroutine();
    }

    private void UpdateSkillValues()
    {
        // A missing shared value counts as 0.
        float magicalAttackChance = Utils.Skills.SkillExtension.GetSharedValue(SharedValueType.MagicalAttackChance)?.value ?? 0f;
        attacksPerSecond = Mathf.FloorToInt(magicalAttackChance);
    }

    private System.Collections.IEnumerator AttackRoutine()
    {
        WaitForSeconds wait = new WaitForSeconds(1f);
        while (isActive)
        {
            // The wait comes before each volley, so the first attacks land one second after the
            // session starts. attacksPerSecond is read on every tick.
            yield return wait;

            for (int i = 0; i < attacksPerSecond; i++)
            {
                MagicalAttack();
            }
        }
    }

    private void StartAttackCoroutine()
    {
        // Stopping first means a repeated session start cannot leave two loops running.
        StopAttackCoroutine();
        attackCoroutine = StartCoroutine(AttackRoutine());
    }

    private void StopAttackCoroutine()
    {
        if (attackCoroutine == null)
        {
            return;
        }

        StopCoroutine(attackCoroutine);
        attackCoroutine = null;
    }

    public void MagicalAttack()
    {
        // Each attack picks its own random enemy, so one volley can hit the same mob more than
        // once.
        Mob mob = Radar.GetRandomEnemy();
        if (mob != null)
        {
            mob.GetCursorAttack(false);
        }
    }
}
