/*
 * Plays frame-by-frame sprite animations for an expedition enemy. Clips are picked from the shared
 * mob animation data by enemy type, animation type and one of eight facing directions. Play
 * selects the direction and clip and shows the first frame at once, and Update then advances one
 * frame each time frameDuration has passed, either looping or stopping on the last frame.
 * GetDuration recomputes the direction index from its argument, which overwrites the index that
 * playback uses.
 */
using UnityEngine;
using System.Linq;

public class ExpeditionEnemyAnimator : MonoBehaviour
{
    [Header("References")]
    [SerializeField] private ExpeditionEnemy enemy;
    [SerializeField] private SpriteRenderer spriteRenderer;

    // Current animation state
    private AnimationData currentAnimation;
    private int currentFrameIndex;
    private int directionIndex;
    private float timer;
    /// <summary>
    /// This is set once a non-looping clip has shown its last frame, and Update does nothing more
    /// until Play clears it.
    /// </summary>
    private bool isComplete;

    private void Awake()
    {
        if (enemy == null)
        {
            // The enemy is found up the hierarchy, and its unitType selects the clip set.
            enemy = GetComponentInParent<ExpeditionEnemy>();
        }

        if (spriteRenderer == null)
        {
            spriteRenderer = GetComponent<SpriteRenderer>();
            if (spriteRenderer == null) spriteRenderer = GetComponentInChildren<SpriteRenderer>();
        }
    }

    private void Update()
    {
        if (isComplete || currentAnimation == null || spriteRenderer == null)
            return;

        // A clip with no frames for the current direction never advances.
        if (GetLength(currentAnimation) == 0)
            return;

        timer += Time.deltaTime;

        // The timer resets to zero instead of subtracting frameDuration, so leftover time is
        // dropped and at most one frame advances per Update.
        if (timer < currentAnimation.frameDuration)
            return;

        timer = 0f;

        // Set sprite
        spriteRenderer.sprite = GetSprite(currentAnimation, currentFrameIndex);

        // Animation complete
        if (!currentAnimation.isLoop && currentFrameIndex == GetLength(currentAnimation) - 1)
        {
            isComplete = true;
            return;
        }

        // Looping clips wrap from the last index back to 0.
        currentFrameIndex = (currentFrameIndex + 1) % GetLength(currentAnimation);
    }

    // ============================================================
    // PUBLIC
    // ============================================================

    public void Play(AnimationType type, Vector2 direction)
    {
        SetDirectionIndex(direction);
        SetAnimation(type);
        ResetAnimator();
    }

    public float GetDuration(AnimationType type, Vector2 direction)
    {
        SetDirectionIndex(direction);

        // An enemy type with no entry gives null, and the null-conditional below turns that into a
        // zero duration.
        var enemyAnim = StateManager.SpriteData.mobSpriteAnimationData
            .FirstOrDefault(x => x.enemyType == enemy.unitType);

        var anim = enemyAnim?.animations.FirstOrDefault(x => x.animationType == type);

        if (anim == null || anim.directions == null || anim.directions.Length == 0)
            return 0f;

        // Clips with fewer than eight directions reuse the last direction for higher indices. For
        // example, index 5 with 4 directions uses 3.
        int safeDirectionIndex = Mathf.Clamp(directionIndex, 0, anim.directions.Length - 1);

        // Duration is frame count times frameDuration, so 6 frames at 0.1 give 0.6 seconds.
        return (anim.directions[safeDirectionIndex].animation?.Length ?? 0) * anim.frameDuration;
    }

    // ============================================================
    // STATE LOGIC
    // ============================================================

    private void SetDirectionIndex(Vector2 direction)
    {
        // Atan2 gives -180 to 180 degrees, and adding 360 before the modulo maps this to 0 to 360.
        // For example, down (0,-1) gives -90, then 270, then index 6.
        float angle = Mathf.Atan2(direction.y, direction.x) * Mathf.Rad2Deg;
        angle = (angle + 360f) % 360f;

        // Rounds to the nearest 45 degree sector; angles near 360 round to 8, which wraps to 0.
        directionIndex = Mathf.RoundToInt(angle / 360f * 8f); // 0,45,90,135,180,225,270,315
        if (directionIndex == 8) directionIndex = 0;
    }

    private void SetAnimation(AnimationType type)
    {
        var enemyAnim = StateManager.SpriteData.mobSpriteAnimationData
            .FirstOrDefault(x => x.enemyType == enemy.unitType);

        // This is null when the type or animation has no entry, and Update then stays idle.
        currentAnimation = enemyAnim?.animations
            .FirstOrDefault(x => x.animationType == type);
    }

    private Sprite GetSprite(AnimationData animationData, int frameIndex)
    {
        if (animationData.directions == null || animationData.directions.Length == 0)
            return null;

        // The same clamping as in GetDuration, plus a frame clamp, so a short direction still
        // returns a sprite.
        var safeDirectionIndex = Mathf.Clamp(directionIndex, 0, animationData.directions.Length - 1);
        var directionAnimation = animationData.directions[safeDirectionIndex].animation;
        if (directionAnimation == null || directionAnimation.Length == 0)
            return null;

        var safeFrameIndex = Mathf.Clamp(frameIndex, 0, directionAnimation.Length - 1);
        return directionAnimation[safeFrameIndex];
    }

    private int GetLength(AnimationData animationData)
    {
        if (animationData.directions == null || animationData.directions.Length == 0)
            return 0;

        var safeDirectionIndex = Mathf.Clamp(directionIndex, 0, animationData.directions.Length - 1);
        return animationData.directions[safeDirectionIndex].animation?.Length ?? 0;
    }

    private void ResetAnimator()
    {
        currentFrameIndex = 0;
        timer = 0f;
        isComplete = false;

        // Frame 0 is shown immediately and the index moves to 1, so the first timed tick shows the
        // second frame; a one-frame clip wraps back to 0.
        if (currentAnimation != null && spriteRenderer != null && GetLength(currentAnimation) > 0)
        {
            spriteRenderer.sprite = GetSprite(currentAnimation, currentFrameIndex);
            currentFrameIndex = (currentFrameIndex + 1) % GetLength(currentAnimation);
        }
    }
}
