/*
 * A second-stage boss minion that emerges from hiding and then, while its owner lives and the
 * fight is active, waits a random interval and heals the owner by playing its Attack animation
 * toward it. A non-looping heal particle effect plays with each heal and is hidden again by
 * CancelBossActions.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.Rendering.Universal;

public class BossMob : PortalBossBase
{
    [SerializeField]
    private Vector2 healInterval = new Vector2(4f, 8f);
    [SerializeField]
    private ParticleSystem healVFX;

    /// <summary>
    /// Owner set by InitializeImp; every heal goes to this object.
    /// </summary>
    private SecondAscensionBoss king;

    public override int AscensionStage => 2;
    public bool IsEmerging { get; private set; }

    protected override void Awake()
    {
        base.Awake();
        if (healVFX == null)
            return;
        healVFX.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
        ParticleSystem.MainModule healMain = healVFX.main;
        healMain.loop = false;
        // The effect plays once and disables its own object when it stops.
        healMain.stopAction = ParticleSystemStopAction.Disable;
        healVFX.gameObject.SetActive(false);
    }

    public override void Die()
    {
        if (currentState == UnitState.Die)
            return;
        // HP is forced to 0 before the base death runs, so HP-based checks read zero.
        HP =  0;
        base.Die();
    }

    public void InitializeImp(SecondAscensionBoss owner)
    {
        king = owner;
        // Hidden until Emerge completes; IsEmerging stays true during that time.
        SetHidden();
        IsEmerging = true;
        StartCoroutine(ImpRoutine());
    }
    private IEnumerator ImpRoutine()
    {
        yield return Emerge(transform.position);
        IsEmerging = false;

        if (!HasPortalSetup)
        {
            Debug.LogError("Imp needs a non-looping Attack animation to heal.", this);
            yield break;
        }

        while (king != null && king.HP > 0 && BossFightRuntime.IsActive)
        {
            // Waits while the owner is alive but cannot receive healing.
            while (king != null && king.HP > 0 && !king.CanReceiveImpHealing)
                yield return null;

            // Waits a random time between x and max(x, y), both floored at 0.1; the default is 4
            // to 8 s. If y < x, the wait is always x.
            yield return new WaitForSeconds(Random.Range(Mathf.Max(0.1f, healInterval.x),
                Mathf.Max(0.1f, Mathf.Max(healInterval.x, healInterval.y))));

            // The owner is checked again after the wait and after the attack, since its state can
            // change in between.
            if (king != null && king.CanReceiveImpHealing)
            {
                scriptedAction = true;
                PlayHealVFX();
                yield return PlayAttack((Vector2)(king.transform.position - transform.position)
                    .normalized);
                if (king != null && king.CanReceiveImpHealing)
                    king.ReceiveImpHeal();
                scriptedAction = false;
                SetMobStateToPatrol();
            }
        }
    }

    private void PlayHealVFX()
    {
        if (healVFX == null)
            return;

        ParticleSystemRenderer healRenderer = healVFX.GetComponent<ParticleSystemRenderer>();
        if (healRenderer != null)
            healRenderer.sortingOrder = spriteRenderer.sortingOrder - 1;

        healVFX.gameObject.SetActive(true);
        healVFX.Clear(true);
        healVFX.Play(true);
    }

    public override void CancelBossActions()
    {
        base.CancelBossActions();
        IsEmerging = false;

        if (healVFX != null)
        {
            healVFX.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            healVFX.gameObject.SetActive(false);
        }
    }
}
