/*
 * Loops a bat's movement sprites on its SpriteRenderer and mirrors it to face left or right. Init
 * looks up the frames for a bat type and sets a frame time scaled by speed. The owner must then
 * call ManagedUpdate every frame to advance the loop, and SetDirection when the heading changes,
 * since nothing here has its own Update. When the type has no move frames, the fallback sprite is
 * shown instead.
 */
using System.Linq;
using UnityEngine;

[RequireComponent(typeof(SpriteRenderer))]
public class BatSpriteAnimator : MonoBehaviour
{
    [SerializeField] private SpriteRenderer spriteRenderer;

    private BatSpriteAnimationData animationData;
    private Sprite[] currentFrames;
    private int currentFrameIndex;
    private float frameDuration = 0.075f;
    private float frameTimer;
    private bool isFacingRight = true;

    private void Awake()
    {
        if (spriteRenderer == null)
        {
            spriteRenderer = GetComponent<SpriteRenderer>();
        }
    }

    public void Init(BatType type, float speedMultiplier)
    {
        // The first entry whose batType matches wins; a missing sprite table or no match leaves
        // animationData null, and every later read goes through null checks.
        animationData = StateManager.SpriteData?.batSpriteAnimationData?
            .FirstOrDefault(x => x != null && x.batType == type);

        float safeSpeed = Mathf.Max(0.1f, speedMultiplier);
        // Faster bats get shorter frames: a data duration of 0.075 at speed 1.8 gives about 0.042
        // seconds. The two floors keep both the divisor and the result positive.
        frameDuration = Mathf.Max(0.01f, (animationData?.frameDuration ?? frameDuration) / safeSpeed);
        currentFrames = animationData?.move;
        // A random start frame and timer phase keep bats spawned together from flapping in step.
        currentFrameIndex = GetRandomFrameIndex(currentFrames);
        frameTimer = Random.Range(0f, frameDuration);
        SetDirection(true);
        ApplyFrame();
    }

    public void SetDirection(bool facingRight)
    {
        if (isFacingRight == facingRight)
        {
            return;
        }

        isFacingRight = facingRight;
        ApplyDirection();
    }

    public void ManagedUpdate(float deltaTime)
    {
        if (currentFrames == null || currentFrames.Length == 0)
        {
            if (animationData?.fallbackSprite != null)
            {
                spriteRenderer.sprite = animationData.fallbackSprite;
            }
            return;
        }

        frameTimer += deltaTime;
        if (frameTimer < frameDuration)
        {
            return;
        }

        // The timer is reset rather than reduced, so time past the boundary is dropped and at most
        // one frame advances per call.
        frameTimer = 0f;
        currentFrameIndex = (currentFrameIndex + 1) % currentFrames.Length;
        ApplyFrame();
    }

    private void ApplyFrame()
    {
        if (currentFrames != null && currentFrames.Length > 0)
        {
            spriteRenderer.sprite = currentFrames[currentFrameIndex];
            return;
        }

        if (animationData?.fallbackSprite != null)
        {
            spriteRenderer.sprite = animationData.fallbackSprite;
        }
    }

    private static int GetRandomFrameIndex(Sprite[] frames)
    {
        return frames == null || frames.Length == 0 ? 0 : Random.Range(0, frames.Length);
    }

    private void ApplyDirection()
    {
        if (spriteRenderer != null)
        {
            // Sprites face right unflipped, so flipX is set only when facing left.
            spriteRenderer.flipX = !isFacingRight;
        }
    }
}
