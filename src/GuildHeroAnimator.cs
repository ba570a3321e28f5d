/*
 * Plays directional sprite animations for a guild hero, one frame per frame duration, from its own
 * Update. Play sets the facing sector and the clip and restarts it. Looping clips are remembered,
 * so a one-shot clip, after its last frame, calls its end event on the hero by method name and
 * returns to the last looping clip. Mid-clip events are also called on the hero by name.
 */
using System.Linq;
using UnityEngine;
using Unity.VisualScripting;

public class GuildHeroAnimator : MonoBehaviour
{
    [Header("References")]
    [SerializeField] private GuildHero hero;
    [SerializeField] private SpriteRenderer spriteRenderer;

    private HeroSpriteAnimationData animationData;
    private AnimationData currentAnimation;
    private AnimationData cachedAnimation;
    private int currentFrameIndex;
    private int directionIndex;
    private float timer;

    private void Awake()
    {
        // SetAnimation queries the sprite data again for clips, using the same hero type.
        animationData = StateManager.SpriteData.heroSpriteAnimationData.FirstOrDefault(x => x.heroType == hero.unitType);
    }

    private void Update()
    {
        if (currentAnimation == null) return;

        timer += Time.deltaTime;
        float frameDuration = currentAnimation.frameDuration;

        if (timer < frameDuration) return;
        // The timer is reset rather than reduced, so leftover time is dropped at each step.
        timer = 0f;

        spriteRenderer.sprite = GetSprite(currentAnimation, currentFrameIndex);

        // Only a nonzero event frame index is checked, so an event set on frame 0 is never called.
        if (currentAnimation.animationEvent.frameIndex != 0 && currentAnimation.animationEvent.frameIndex == currentFrameIndex)
        {
            // MonoBehaviour.Invoke with a zero delay calls the hero method with this name.
            hero.Invoke(currentAnimation.animationEvent.name, 0);
        }

        if (!currentAnimation.isLoop && currentFrameIndex == GetLength(currentAnimation) - 1)
        {
            if (!string.IsNullOrEmpty(currentAnimation.endEvent))
            {
                hero.Invoke(currentAnimation.endEvent, 0);
            }

            // Needs a looping clip to have been set earlier, because cachedAnimation is
            // dereferenced here.
            SetAnimation(cachedAnimation.animationType);
            currentFrameIndex = 0;
        }
        else
        {
            currentFrameIndex = (currentFrameIndex + 1) % GetLength(currentAnimation) ;
        }
    }

    /// <summary>
    /// The direction maps to one of eight 45 degree sectors counted counterclockwise from +x.
    /// Example: (0, 1) gives 90 degrees, index 2. Angles that round to 360 wrap to index 0.
    /// </summary>
    public void SetDirectionIndex(Vector2 dir)
    {
        float angle = Mathf.Atan2(dir.y, dir.x) * Mathf.Rad2Deg;
        angle = (angle + 360f) % 360f;
        directionIndex = Mathf.RoundToInt(angle / 45f);
        if (directionIndex == 8) directionIndex = 0;
    }

    public void Play(AnimationType type, Vector3 direction)
    {
        SetDirectionIndex(direction);
        SetAnimation(type);
        ResetAnimator();
    }

    public void SetAnimation(AnimationType type)
    {
        // Needs sprite data for the hero's type and a clip of the requested type, because both
        // lookups are dereferenced directly.
        currentAnimation = StateManager.SpriteData.heroSpriteAnimationData
            .FirstOrDefault(x => x.heroType == hero.unitType)
            .animations
            .FirstOrDefault(x => x.animationType == type);

        var nullCheck = currentAnimation.animationEvent.name.NullIfEmpty();

        // Only looping clips become the return target, so playing a one-shot leaves the previous
        // loop in place.
        if (currentAnimation.isLoop)
        {
            cachedAnimation = currentAnimation;
        }
    }

    public Sprite GetSprite(AnimationData animationData, int frameIndex)
    {
        // directions must have an entry for every sector index reached, 0 to 7, and frameIndex
        // must be within that direction's frames.
        return animationData.directions[directionIndex].animation[frameIndex];
    }

    public float GetFrameDuration(AnimationData animationData)
    {
        return animationData.frameDuration;
    }

    public int GetLength(AnimationData animationData)
    {
        return animationData.directions[directionIndex].animation.Length;
    }

    public void ResetAnimator()
    {
        currentFrameIndex = 0;
    }
}
