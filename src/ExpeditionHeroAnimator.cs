/*
 * Frame-by-frame sprite animator for an expedition hero. It picks clips from the shared hero
 * animation data by hero type, animation type and eight-way facing, and it also fires named
 * methods on the hero. Play selects the clip and shows its first frame, and Update advances one
 * frame per frameDuration. Update invokes the clip's event method when the event frame is shown
 * and, for non-looping clips, the end event after the last frame. GetDuration also overwrites the
 * facing index used by playback.
 */
using UnityEngine;
using System.Linq;

public class ExpeditionHeroAnimator : MonoBehaviour
{
    [Header("References")]
    [SerializeField] private ExpeditionHero hero;
    [SerializeField] private SpriteRenderer spriteRenderer;

    // Current animation state
    private AnimationData currentAnimation;
    private int currentFrameIndex;
    private int directionIndex;
    private float timer;
    private bool isComplete;

    private void Awake()
    {
        if (hero == null)
        {
            // The hero found up the hierarchy supplies unitType for clip lookup and receives the
            // invoked event methods.
            hero = GetComponentInParent<ExpeditionHero>();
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

        if (GetLength(currentAnimation) == 0)
            return;

        timer += Time.deltaTime;

        // The timer resets to zero rather than carrying over leftover time, so at most one frame
        // advances per Update.
        if (timer < currentAnimation.frameDuration)
            return;

        timer = 0f;

        // Set sprite
        spriteRenderer.sprite = GetSprite(currentAnimation, currentFrameIndex);

        // Trigger frame event
        if (currentAnimation.animationEvent.frameIndex != 0 && currentAnimation.animationEvent.frameIndex == currentFrameIndex)
        {
            // An event frameIndex of 0 is excluded by the check. For example, frameIndex 3 fires
            // when the fourth sprite is shown, and in a looping clip it fires again on every pass.
            hero.Invoke(currentAnimation.animationEvent.name, 0);
        }

        // Animation complete
        if (!currentAnimation.isLoop && currentFrameIndex == GetLength(currentAnimation) - 1)
        {
            // The end event fires once, when the last frame of a non-looping clip is shown and
            // before isComplete halts updates; looping clips never reach this point.
            if (!string.IsNullOrEmpty(currentAnimation.endEvent))
            {
                hero.Invoke(currentAnimation.endEvent, 0);
            }

            isComplete = true;
            return;
        }

        // Looping clips wrap from the last index back to 0.
        currentFrameIndex = (currentFrameIndex + 1) % GetLength(currentAnimation);
    }

    #region Public

    public void Play(AnimationType type, Vector2 direction)
    {
        SetDirectionIndex(direction);
        SetAnimation(type);
        ResetAnimator();
    }

    public float GetDuration(AnimationType type, Vector2 direction)
    {
        SetDirectionIndex(direction);

        var heroAnim = StateManager.SpriteData.heroSpriteAnimationData
            .FirstOrDefault(x => x.heroType == hero.unitType);

        // An unknown hero type gives null, and the null-conditional carries that through to a zero
        // duration.
        var anim = heroAnim?.animations.FirstOrDefault(x => x.animationType == type);

        if (anim == null || anim.directions == null || anim.directions.Length == 0)
            return 0f;

        int safeDirectionIndex = Mathf.Clamp(directionIndex, 0, anim.directions.Length - 1);

        // Duration is frame count times frameDuration, using the clamped direction. For example, 8
        // frames at 0.05 give 0.4 seconds.
        return (anim.directions[safeDirectionIndex].animation?.Length ?? 0) * anim.frameDuration;
    }

    #endregion

    #region State Logic
    private void SetDirectionIndex(Vector2 direction)
    {
        // For the default run direction (1, 0.5), Atan2 gives about 26.6 degrees, which is 0.59
        // sectors and rounds to index 1.
        float angle = Mathf.Atan2(direction.y, direction.x) * Mathf.Rad2Deg;
        angle = (angle + 360f) % 360f;

        // Rounds to the nearest 45 degree sector; 8 wraps to 0.
        directionIndex = Mathf.RoundToInt(angle / 360f * 8f); // 0,45,90,135,180,225,270,315
        if (directionIndex == 8) directionIndex = 0;
    }

    private void SetAnimation(AnimationType type)
    {
        var heroAnim = StateManager.SpriteData.heroSpriteAnimationData
            .FirstOrDefault(x => x.heroType == hero.unitType);

        // This is null when the hero or animation type has no entry, and Update then does nothing.
        currentAnimation = heroAnim?.animations
            .FirstOrDefault(x => x.animationType == type);
    }

    private Sprite GetSprite(AnimationData animationData, int frameIndex)
    {
        if (animationData.directions == null || animationData.directions.Length == 0)
            return null;

        var safeDirectionIndex = Mathf.Clamp(directionIndex, 0, animationData.directions.Length - 1);
        var directionAnimation = animationData.directions[safeDirectionIndex].animation;
        if (directionAnimation == null || directionAnimation.Length == 0)
            return null;

        // Direction and frame are both clamped, so short data still returns a sprite.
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

        // Frame 0 is shown at once and the index moves to 1; no frame event is checked for this
        // first frame.
        if (currentAnimation != null && spriteRenderer != null && GetLength(currentAnimation) > 0)
        {
            spriteRenderer.sprite = GetSprite(currentAnimation, currentFrameIndex);
            currentFrameIndex = (currentFrameIndex + 1) % GetLength(currentAnimation);
        }
    }
    #endregion
}
