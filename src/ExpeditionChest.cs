/*
 * Reuses a gameplay Chest component as an expedition actor that is only visual. It takes the
 * Chest's sprite and aim references, disables the Chest and every child 2D collider, and drives
 * the sprites itself. Idle restores the resting scales and sorting orders, and die plays a
 * squash-then-shrink tween. References are filled lazily from the Chest before each state change,
 * and values already assigned in the inspector are kept.
 */
using DG.Tweening;
using UnityEngine;

public class ExpeditionChest : ExpeditionActor
{
    /// <summary>
    /// This matches the die tween's total length: 0.2 + 0.1 + 0.2 seconds.
    /// </summary>
    private const float DieDuration = 0.5f;

    [Header("Chest References")]
    public Transform spriteParent;
    public SpriteRenderer chest_Top;
    public SpriteRenderer chest_Bot;
    public SpriteRenderer chest_Shadow;
    public Transform projectileTarget;

    private Chest chest;

    private void Awake()
    {
        ResolveChest();
        DisableGameplayChest();
    }

    private void OnEnable()
    {
        SetEnemyStateToIdle();
    }

    public override void Init(EnemyType enemyType)
    {
        ResolveChest();
        DisableGameplayChest();
        SetEnemyStateToIdle();
    }

    public override void SetLookDirection(Vector2 direction)
    {
    }

    public override void SetEnemyStateToIdle()
    {
        ResolveReferences();
        ResetChestVisuals();
    }

    public override void SetEnemyStateToDie()
    {
        ResolveReferences();
        // Without these three references no tween runs, but GetDieDuration still reports 0.5.
        if (spriteParent == null || chest_Top == null || chest_Bot == null)
        {
            return;
        }

        // Killing the existing tweens on the same targets stops earlier idle or die tweens without
        // completing them, so the new sequence starts from the current scale.
        DOTween.Kill(spriteParent, false);
        DOTween.Kill(chest_Top.transform, false);
        DOTween.Kill(chest_Bot.transform, false);

        var sequence = DOTween.Sequence();
        // The sequence squashes to 1.5 by 0.5, springs back to 1 and then shrinks the lid to zero,
        // with each step starting after the one before.
        sequence.Append(spriteParent.DOScale(new Vector3(1.5f, 0.5f, 1.0f), 0.2f));
        sequence.Append(spriteParent.DOScale(Vector3.one, 0.1f));
        sequence.Append(chest_Top.transform.DOScale(Vector3.zero, 0.2f));
    }

    public override float GetDieDuration()
    {
        return DieDuration;
    }

    public override Vector3 GetProjectileTargetPosition()
    {
        ResolveReferences();
        return projectileTarget != null ? projectileTarget.position : transform.position;
    }

    private void ResolveChest()
    {
        // Once a Chest has been found, later calls skip the lookup and the reference pass.
        if (chest != null)
        {
            return;
        }

        chest = GetComponent<Chest>();
        ResolveReferences();
    }

    private void ResolveReferences()
    {
        // Each missing reference is copied from the Chest, and fields that are already set stay as
        // they are.
        if (chest == null)
        {
            chest = GetComponent<Chest>();
        }

        if (chest == null)
        {
            return;
        }

        if (spriteParent == null)
        {
            spriteParent = chest.spriteParent;
        }

        if (chest_Top == null)
        {
            chest_Top = chest.chest_Top;
        }

        if (chest_Bot == null)
        {
            chest_Bot = chest.chest_Bot;
        }

        if (chest_Shadow == null)
        {
            chest_Shadow = chest.chest_Shadow;
        }

        if (projectileTarget == null)
        {
            // The aim point falls back from Chest.aimPos to the lid's transform, then to this
            // object's own transform.
            projectileTarget = chest.aimPos != null ? chest.aimPos : (chest_Top != null ? chest_Top.transform : transform);
        }
    }

    private void DisableGameplayChest()
    {
        if (chest != null)
        {
            chest.enabled = false;
        }

        // GetComponentsInChildren also returns this object's own colliders, so after this loop no
        // collider in the hierarchy takes part in collisions.
        var colliders = GetComponentsInChildren<Collider2D>();
        foreach (var collider2D in colliders)
        {
            collider2D.enabled = false;
        }
    }

    private void ResetChestVisuals()
    {
        if (spriteParent != null)
        {
            DOTween.Kill(spriteParent, false);
            spriteParent.localScale = Vector3.one;
        }

        if (chest_Top != null)
        {
            DOTween.Kill(chest_Top.transform, false);
            // The lid and base rest at 0.3 scale, not 1, and die shrinks the lid from there to
            // zero.
            chest_Top.transform.localScale = Vector3.one * 0.3f;
        }

        if (chest_Bot != null)
        {
            DOTween.Kill(chest_Bot.transform, false);
            chest_Bot.transform.localScale = Vector3.one * 0.3f;
        }

        ApplySorting();
    }

    private void ApplySorting()
    {
        if (chest_Bot == null)
        {
            return;
        }

        // Lower objects draw on top. For example, y = 1.5 gives -150 + 15 = -135 for the base,
        // -134 for the lid and -136 for the shadow.
        chest_Bot.sortingOrder = -(int)(transform.position.y * 100) + 15;
        if (chest_Top != null)
        {
            chest_Top.sortingOrder = chest_Bot.sortingOrder + 1;
        }

        if (chest_Shadow != null)
        {
            chest_Shadow.sortingOrder = chest_Bot.sortingOrder - 1;
        }
    }
}
