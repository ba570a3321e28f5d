/*
 * Plays directional sprite animations for a hero, adding a speed multiplier, optional holds and
 * duration queries. Clip data is chosen by hero type, which an inspector override can replace.
 * Play runs a clip and lets one-shots return to the last loop; PlayAndHold stops a one-shot on its
 * last frame; PlayAndHoldAtFrame freezes on a chosen frame until Resume. Events go to the hero by
 * method name when a hero is assigned, and a one-shot that ends with no loop to return to stops
 * the animator.
 */
using System.Linq;
using UnityEngine;
using Unity.VisualScripting;

/// <summary>
/// Clip list for one hero type, matched against the resolved animation type.
/// </summary>
[System.Serializable]
public class HeroSpriteAnimationData
{
    public HeroType heroType;
    public System.Collections.Generic.List<AnimationData> animations;
}

public class HeroSpriteAnimator : MonoBehaviour
{
    [Header("References")]
    [SerializeField] private Hero hero;
    [SerializeField] private SpriteRenderer spriteRenderer;
    [SerializeField] private HeroType animationTypeOverride;

    private HeroSpriteAnimationData animationData;
    private AnimationData currentAnimation;
    private AnimationData cachedAnimation;
    private int currentFrameIndex;
    private int directionIndex;
    private float timer;
    private bool holdCurrentAnimationOnComplete;
    private bool holdAtFrame;
    private int holdFrameIndex;
    private float speedMultiplier = 1f;

    private void Awake()
    {
        // Resolves the type through AnimationType, so an override set in the inspector picks
        // another hero's clips; with no match, animationData stays null and SetAnimation does
        // nothing.
        animationData = StateManager.SpriteData.heroSpriteAnimationData.FirstOrDefault(x => x.heroType == AnimationType);
    }

    private void Update()
    {
        if (currentAnimation == null) return;

        timer += Time.deltaTime;
        // Higher multipliers shorten frames: a duration of 0.075 at speed 1.5 gives 0.05 seconds.
        float frameDuration = currentAnimation.frameDuration / speedMultiplier;

        if (timer < frameDuration) return;
        timer = 0f;

        spriteRenderer.sprite = GetSprite(currentAnimation, currentFrameIndex);

        // The held frame is shown and the step then ends before events or advancing, so that
        // frame's event is not called until Resume and the next step.
        if (holdAtFrame && currentFrameIndex == holdFrameIndex)
        {
            return;
        }

        if (currentAnimation.animationEvent.frameIndex != 0 && hero != null && currentAnimation.animationEvent.frameIndex == currentFrameIndex)
        {
            hero.Invoke(currentAnimation.animationEvent.name, 0);
        }

        if (!currentAnimation.isLoop && currentFrameIndex == GetLength(currentAnimation) - 1)
        {
            // Holding skips the end event and the return to the loop, so the last frame is redrawn
            // on every step.
            if (holdCurrentAnimationOnComplete)
            {
                return;
            }

            if (!string.IsNullOrEmpty(currentAnimation.endEvent) && hero != null)
            {
                hero.Invoke(currentAnimation.endEvent, 0);
            }

            // If no loop was ever played, the clip simply ends: Update stops at its first check
            // and the last sprite stays on screen.
            if (cachedAnimation == null)
            {
                currentAnimation = null;
                return;
            }

            SetAnimation(cachedAnimation.animationType);
            currentFrameIndex = 0;
        }
        else
        {
            currentFrameIndex = (currentFrameIndex + 1) % GetLength(currentAnimation);
        }
    }

    public void SetDirectionIndex(Vector2 dir)
    {
        float angle = Mathf.Atan2(dir.y, dir.x) * Mathf.Rad2Deg;
        angle = (angle + 360f) % 360f;
        directionIndex = Mathf.RoundToInt(angle / 45f);
        if (directionIndex == 8) directionIndex = 0;
    }

    /// <summary>
    /// HeroType.None means no override.
    /// </summary>
    private HeroType AnimationType => animationTypeOverride == HeroType.None ? hero.unitType : animationTypeOverride;

    public void Play(AnimationType type, Vector3 direction)
    {
        holdCurrentAnimationOnComplete = false;
        holdAtFrame = false;
        SetDirectionIndex(direction);
        SetAnimation(type);
        ResetAnimator();
    }

    public void PlayAndHold(AnimationType type, Vector3 direction)
    {
        holdCurrentAnimationOnComplete = true;
        holdAtFrame = false;
        SetDirectionIndex(direction);
        SetAnimation(type);
        ResetAnimator();
    }

    public void PlayAndHoldAtFrame(AnimationType type, Vector3 direction, int frameIndex)
    {
        // holdAtFrame keeps its previous value until SetAnimation has run, and is set to true only
        // once a clip was found.
        holdCurrentAnimationOnComplete = false;
        SetDirectionIndex(direction);
        SetAnimation(type);
        ResetAnimator();

        if (currentAnimation == null)
        {
            holdAtFrame = false;
            return;
        }

        holdAtFrame = true;
        // The request is clamped into the clip's frames: 20 on an 8-frame clip holds frame 7, and
        // a negative value holds frame 0.
        holdFrameIndex = Mathf.Clamp(frameIndex, 0, GetCurrentAnimationLength() - 1);
    }

    public void Resume()
    {
        holdAtFrame = false;
        holdCurrentAnimationOnComplete = false;
    }

    public void SetAnimation(AnimationType type)
    {
        if (animationData == null)
        {
            return;
        }

        // An unknown type sets currentAnimation to null, which stops Update until another clip is
        // set.
        currentAnimation = animationData.animations
            .FirstOrDefault(x => x.animationType == type);

        if (currentAnimation == null)
        {
            return;
        }

        var nullCheck = currentAnimation.animationEvent.name.NullIfEmpty();

        if (currentAnimation.isLoop)
        {
            cachedAnimation = currentAnimation;
        }
    }

    public Sprite GetSprite(AnimationData animationData, int frameIndex)
    {
        return animationData.directions[directionIndex].animation[frameIndex];
    }

    public float GetFrameDuration(AnimationData animationData)
    {
        return animationData.frameDuration;
    }

    public float GetAnimationDuration(AnimationType type)
    {
        // Uses the current direction's frame count, so 0.075 seconds × 8 frames at speed 2 gives
        // 0.3 seconds. Needs animationData to be set.
        AnimationData clip = animationData.animations
            .FirstOrDefault(x => x.animationType == type);

        if (clip == null)
        {
            return 0f;
        }

        return (clip.frameDuration * clip.directions[directionIndex].animation.Length) / speedMultiplier;
    }

    public void SetSpeedMultiplier(float value)
    {
        // Floored at 0.01 so the divisions in Update and the duration methods never divide by zero
        // or a negative.
        speedMultiplier = Mathf.Max(0.01f, value);
    }

    public int GetLength(AnimationData animationData)
    {
        return animationData.directions[directionIndex].animation.Length;
    }

    public float GetCurrentAnimationRemainingDuration()
    {
        if (currentAnimation == null)
        {
            return 0f;
        }

        // The current frame counts as remaining, so index 3 of 8 leaves 5 frames.
        int remainingFrames = Mathf.Max(0, GetCurrentAnimationLength() - currentFrameIndex);
        return (remainingFrames * currentAnimation.frameDuration) / speedMultiplier;
    }

    private int GetCurrentAnimationLength()
    {
        // Returns 1 when there is no clip, so callers clamping to length − 1 get 0.
        return currentAnimation == null ? 1 : GetLength(currentAnimation);
    }

    public void ResetAnimator()
    {
        currentFrameIndex = 0;
    }
}

/// <summary>
/// Clip list for one enemy type, with the same layout as the hero data.
/// </summary>
[System.Serializable]
public class MobSpriteAnimationData
{
    public EnemyType enemyType;
    public System.Collections.Generic.List<AnimationData> animations;
}

/// <summary>
/// One clip: frame arrays per direction, indexed by the animator's direction sector; an optional
/// mid-clip event; an optional end event name called when a one-shot finishes; and seconds per
/// frame before any speed multiplier.
/// </summary>
[System.Serializable]
public class AnimationData
{
    public AnimationType animationType;
    public bool isLoop;

    [Space(5)]
    public AnimationDirection[] directions;

    [Space(5)]
    public AnimationEvent animationEvent;
    public string endEvent;
    public float frameDuration = 0.075f;
}

/// <summary>
/// Frames for one facing, in playback order.
/// </summary>
[System.Serializable]
public class AnimationDirection
{
    public Sprite[] animation;
}
