/*
 * Plays a looping sprite animation on each coin and drives them all from one static list rather
 * than from per-object Update calls. Each animator finds its coin type's data when enabled and
 * registers itself; ManagedUpdateAll, which must be called from elsewhere every frame, advances
 * every registered one. Registration uses swap-removal, with each animator remembering its own
 * list index, so adding and removing take constant time. Move switches a coin to its idle sprite
 * and takes it off the list.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

[Serializable]
public class CoinSpriteAnimationData
{
    public CoinType coinType;
    public Sprite[] animation;
    public Sprite idle;
    public float frameDuration = 0.1166f;
}

public class CoinSpriteAnimator : MonoBehaviour
{
    private const float DefaultFrameDuration = 0.1f;
    /// <summary>
    /// Preallocated for 512 entries; each entry's runtimeIndex must equal its position in this
    /// list.
    /// </summary>
    private static readonly List<CoinSpriteAnimator> ActiveAnimators = new List<CoinSpriteAnimator>(512);

    [Header("References")]
    [SerializeField] private Coin coin;
    [SerializeField] private SpriteRenderer spriteRenderer;

    private CoinSpriteAnimationData animationData;
    private Sprite[] currentAnimation;
    private Sprite idle;
    private int currentFrameIndex = 0;
    private float timer = 0f;
    private float frameDuration;
    private int runtimeIndex = -1;

    /// <summary>
    /// Clears the static list at subsystem registration, so entries from an earlier play session do
    /// not survive when domain reload is disabled.
    /// </summary>
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    private static void ResetRuntimeState()
    {
        ActiveAnimators.Clear();
    }

    void OnEnable()
    {
        animationData = FindAnimationData();
        if (animationData == null)
        {
            currentAnimation = null;
            return;
        }

        idle = animationData.idle;
        // Data durations of zero or less fall back to 0.1 seconds, so the frame loop does not step
        // on every call.
        frameDuration = animationData.frameDuration > 0f
            ? animationData.frameDuration
            : DefaultFrameDuration;
        currentAnimation = animationData.animation;
        currentFrameIndex = 0;
        timer = 0f;
        Register(this);
    }

    void OnDisable()
    {
        Unregister(this);
    }

    internal static void ManagedUpdateAll(float deltaTime)
    {
        // Walking backwards means any entry swapped into a removed slot comes from a higher index
        // that was already processed, so no animator is skipped or ticked twice.
        for (int i = ActiveAnimators.Count - 1; i >= 0; i--)
        {
            CoinSpriteAnimator animator = ActiveAnimators[i];
            // Unity's null check also catches destroyed animators; these and inactive ones are
            // swept out here.
            if (animator == null || !animator.isActiveAndEnabled)
            {
                RemoveAt(i);
                continue;
            }

            animator.ManagedUpdate(deltaTime);
        }
    }

    private void ManagedUpdate(float deltaTime)
    {
        if (currentAnimation == null || currentAnimation.Length == 0)
        {
            return;
        }

        timer += deltaTime;

        if (timer < frameDuration)
        {
            return;
        }

        // Subtracting keeps the overshoot, so frame timing does not drift at uneven frame rates;
        // still only one frame advances per call.
        timer -= frameDuration;

        // The frame at the current index is shown before the index moves on, so the first frame
        // appears one frame duration after enabling.
        spriteRenderer.sprite = currentAnimation[currentFrameIndex];
        currentFrameIndex = (currentFrameIndex + 1) % currentAnimation.Length;
    }

    public void Move()
    {
        currentAnimation = null;
        spriteRenderer.sprite = idle;
        Unregister(this);
    }

    private CoinSpriteAnimationData FindAnimationData()
    {
        if (StateManager.SpriteData?.coinSpriteAnimationData == null)
        {
            return null;
        }

        List<CoinSpriteAnimationData> dataList = StateManager.SpriteData.coinSpriteAnimationData;
        for (int i = 0; i < dataList.Count; i++)
        {
            CoinSpriteAnimationData data = dataList[i];
            if (data != null && data.coinType == coin.coinType)
            {
                return data;
            }
        }

        return null;
    }

    private static void Register(CoinSpriteAnimator animator)
    {
        int index = animator.runtimeIndex;
        // Skips an animator already in the list at its recorded index, so registering twice adds
        // no duplicate.
        if (index >= 0 && index < ActiveAnimators.Count && (object)ActiveAnimators[index] == animator)
        {
            return;
        }

        animator.runtimeIndex = ActiveAnimators.Count;
        ActiveAnimators.Add(animator);
    }

    private static void Unregister(CoinSpriteAnimator animator)
    {
        int index = animator.runtimeIndex;
        // A stale or foreign index only resets runtimeIndex to -1 and leaves the list untouched.
        if (index < 0 || index >= ActiveAnimators.Count || (object)ActiveAnimators[index] != animator)
        {
            animator.runtimeIndex = -1;
            return;
        }

        RemoveAt(index);
    }

    private static void RemoveAt(int index)
    {
        int lastIndex = ActiveAnimators.Count - 1;
        CoinSpriteAnimator removed = ActiveAnimators[index];
        CoinSpriteAnimator moved = ActiveAnimators[lastIndex];

        // Moves the last entry into the removed slot and then trims the end; when index is the
        // last slot, both refer to the same animator.
        ActiveAnimators[index] = moved;
        ActiveAnimators.RemoveAt(lastIndex);

        if (moved != null && index != lastIndex)
        {
            moved.runtimeIndex = index;
        }

        // This reset runs last, so when the removed animator was also the last one it ends at -1
        // rather than at its old index.
        if (removed != null)
        {
            removed.runtimeIndex = -1;
        }
    }
}
