/*
 * Attaches a pooled weapon visual to a Mob's aim point and keeps its sprite, projectile sprite and
 * glow layered around the mob. Awake caches the renderers once. Init parents the object to the mob
 * and hides all three parts, and RefreshSortingOrder keeps the layering in step with the mob.
 * Deactivate resets everything and returns it to the pool parent for reuse. Parts are shown and
 * hidden through Renderer.enabled while their GameObjects stay active.
 */
using DG.Tweening;
using UnityEngine;

public class WeaponAnimator : MonoBehaviour
{
    public Transform poolParent, sprite, glowSprite, spriteProj;
    public HoverAttacker player;
    public Mob mob;
    public ParticleSpriteAnimator SpriteProjectileAnimator { get; private set; }

    private SpriteRenderer sr, glowSR, srProj;
    public bool isLeft;
    private Vector3 cachedScale;
    private int cachedSortingOrder = int.MinValue;

    private void Awake()
    {
        sr = sprite?.GetComponent<SpriteRenderer>();
        glowSR = glowSprite != null ? glowSprite.GetComponent<SpriteRenderer>() : null;
        srProj = spriteProj != null ? spriteProj.GetComponent<SpriteRenderer>() : null;
        SpriteProjectileAnimator = spriteProj != null ? spriteProj.GetComponent<ParticleSpriteAnimator>() : null;
        // The sprite's scale captured here is restored on each Deactivate.
        cachedScale = sprite != null ? sprite.localScale : Vector3.one;
        player = StateManager.attacker;
    }

    public void Init(Mob mob)
    {
        // With no mob or no aim point the call does nothing, and any earlier state stays.
        if (mob == null || mob.aimPos == null)
            return;

        this.mob = mob;
        transform.parent = mob.aimPos;
        transform.localPosition = Vector3.zero;
        // Picks a side with about even odds on each Init.
        isLeft = Random.Range(0f, 1f) >= 0.5f;
        // Resetting the cache forces the RefreshSortingOrder call below to write the orders.
        cachedSortingOrder = int.MinValue;
        EnsureVisualGameObjectsActive();
        SetSpriteVisible(false);
        SetProjectileVisible(false);
        SetGlowVisible(false);
        RefreshSortingOrder();
    }

    public void RefreshSortingOrder()
    {
        if (mob == null || sr == null || mob.spriteRenderer == null) return;

        // For example, a mob order of 10 gives the weapon and projectile 9 and the glow 10, so the
        // weapon sits behind the mob and the glow is level with it.
        int sortingOrder = mob.spriteRenderer.sortingOrder - 1;
        if (cachedSortingOrder == sortingOrder) return;

        cachedSortingOrder = sortingOrder;
        sr.sortingOrder = sortingOrder;

        if (srProj != null) srProj.sortingOrder = sr.sortingOrder;
        if (glowSR != null) glowSR.sortingOrder = sr.sortingOrder + 1;
    }

    public void Deactivate()
    {
        mob = null;
        cachedSortingOrder = int.MinValue;

        if (poolParent != null)
            transform.parent = poolParent;

        if (sprite != null)
        {
            // Kills tweens on the sprite before resetting it, so a running tween cannot move it
            // after the reset.
            sprite.DOKill(false);
            SetSpriteVisible(false);
            sprite.localPosition = Vector3.zero;
            sprite.localScale = cachedScale;
        }

        if (spriteProj != null)
        {
            spriteProj.DOKill(false);
            SetProjectileVisible(false);
            spriteProj.localPosition = Vector3.zero;
            // The projectile always returns to unit scale, not to a cached scale.
            spriteProj.localScale = Vector3.one;
        }

        SetGlowVisible(false);
        // Deactivated last, after the parts are reset and the object is back under the pool
        // parent.
        gameObject.SetActive(false);
    }

    public void SetSpriteVisible(bool visible)
    {
        SetTransformRendererVisible(sprite, sr, visible);
    }

    public void SetProjectileVisible(bool visible)
    {
        SetTransformRendererVisible(spriteProj, srProj, visible);
    }

    public void SetGlowVisible(bool visible)
    {
        SetTransformRendererVisible(glowSprite, glowSR, visible);
    }

    private void EnsureVisualGameObjectsActive()
    {
        EnsureTransformActive(sprite);
        EnsureTransformActive(spriteProj);
        EnsureTransformActive(glowSprite);
    }

    private static void EnsureTransformActive(Transform target)
    {
        if (target != null && !target.gameObject.activeSelf)
        {
            target.gameObject.SetActive(true);
        }
    }

    private static void SetTransformRendererVisible(Transform target, Renderer renderer, bool visible)
    {
        if (target == null) return;

        // The GameObject is kept active; visibility is switched through Renderer.enabled only.
        EnsureTransformActive(target);

        if (renderer != null)
        {
            renderer.enabled = visible;
        }
    }
}
