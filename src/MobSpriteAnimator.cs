/*
 * Plays eight-direction sprite animations for a mob, using the sprite data entry whose enemy type
 * matches the mob's unit type. Awake finds that entry and indexes its animations by type. Play
 * snaps a direction vector to a 45° sector, selects the animation and rewinds it. ManagedUpdate
 * advances frames on a timer once OnEnable has registered the component with
 * MobRuntimeUpdateManager. Looping animations are remembered, so a finished one-shot falls back to
 * the last loop. When AnimationCompleted has listeners, the switch and the event come one frame
 * duration later.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public class MobSpriteAnimator : MonoBehaviour
{
    [Header("References")]
    [SerializeField] private Mob mob;
    [SerializeField] private SpriteRenderer spriteRenderer;

    private readonly Dictionary<AnimationType, AnimationData> animationLookup = new Dictionary<AnimationType, AnimationData>( 8 );
    private MobSpriteAnimationData animationData;
    private AnimationData currentAnimation;
    /// <summary>
    /// Last looping animation set through SetAnimation. A finished one-shot returns to it.
    /// </summary>
    private AnimationData cachedAnimation;

    private int currentFrameIndex;
    private int directionIndex;
    private float timer;
    /// <summary>
    /// Set when a one-shot reached its last frame while AnimationCompleted had listeners. The next
    /// frame tick switches back and raises the event.
    /// </summary>
    private bool completionPending;

    public event Action<AnimationType> AnimationCompleted;

    public bool HasNonLoopingAnimation( AnimationType type )
    {
        // True only when the type has an entry that does not loop, has a positive frame duration
        // and has frames in the current direction, because GetLength reads directionIndex.
        return animationLookup.TryGetValue( type, out var animation ) &&
               animation != null &&
               !animation.isLoop &&
               animation.frameDuration > 0f &&
               GetLength( animation ) > 0;
    }

    private void Awake()
    {
        animationData = FindAnimationData();
        BuildAnimationLookup();
    }

    private void OnEnable()
    {
        MobRuntimeUpdateManager.Register( this );
    }

    private void OnDisable()
    {
        MobRuntimeUpdateManager.Unregister( this );
    }

    /// <summary>
    /// Starts at -1. Nothing in this class reads or changes it afterwards.
    /// </summary>
    internal int RuntimeUpdateIndex { get; set; } = -1;

    public void ManagedUpdate( float deltaTime )
    {
        if ( currentAnimation == null )
            return;

        timer += deltaTime;
        if ( timer < currentAnimation.frameDuration )
            return;

        // Subtracting keeps the overshoot instead of dropping it. Only one frame advances per
        // call, even when deltaTime spans several durations.
        timer -= currentAnimation.frameDuration;

        if ( completionPending )
        {
            AnimationType completedType = currentAnimation.animationType;
            completionPending = false;
            // Restores the last looping animation; before any looping animation has been set,
            // cachedAnimation is null and playback stops on the last frame.
            currentAnimation = cachedAnimation;
            currentFrameIndex = 0;
            AnimationCompleted?.Invoke( completedType );
            return;
        }

        // The current index is drawn first and advanced after, so after Play frame 0 appears once
        // the first duration has elapsed.
        spriteRenderer.sprite = GetSprite( currentAnimation, currentFrameIndex );

        if ( !currentAnimation.isLoop && currentFrameIndex == GetLength( currentAnimation ) - 1 )
        {
            // Die holds its last frame: each later tick redraws it and returns without completing.
            if ( currentAnimation.animationType == AnimationType.Die )
                return;

            if ( AnimationCompleted != null )
            {
                completionPending = true;
            }
            else
            {
                // Without listeners the fallback happens right after the last frame is drawn. If
                // no loop has been cached yet, currentAnimation becomes null and playback stops.
                currentAnimation = cachedAnimation;
                currentFrameIndex = 0;
            }
            return;
        }

        int length = GetLength( currentAnimation );
        // Wraps looping animations. Example: with 6 frames, index 5 goes to 0.
        currentFrameIndex = ( currentFrameIndex + 1 ) % length;
    }

    private void SetDirectionIndex( Vector2 dir )
    {
        // Example: (0,-1) gives -90°, shifted to 270°, so index 6. (1,1) gives 45°, so index 1.
        // The index selects the entry in directions.
        float angle = Mathf.Atan2( dir.y, dir.x ) * Mathf.Rad2Deg;
        angle = ( angle + 360f ) % 360f;

        // Snaps to 45° increments
        directionIndex = Mathf.RoundToInt( angle / 45f );

        // Safety wrap for 0–7
        if ( directionIndex == 8 )
            directionIndex = 0;
    }

    public void Play( AnimationType type, Vector3 direction )
    {
        SetDirectionIndex( direction );
        SetAnimation( type );
        // Clears the index and any pending completion but leaves timer as it was.
        ResetAnimator();
    }

    public void SetAnimation( AnimationType type )
    {
        // TryGetValue sets currentAnimation to null for a missing type, so an unknown type stops
        // playback until a later successful call. The frame index is not reset here; Play does
        // that.
        if ( !animationLookup.TryGetValue( type, out currentAnimation ) || currentAnimation == null )
            return;

        if ( currentAnimation.isLoop )
            cachedAnimation = currentAnimation;
    }

    public Sprite GetSprite(
        AnimationData animationData,
        int frameIndex )
    {
        return animationData.directions[ directionIndex ].animation[ frameIndex ];
    }

    public float GetFrameDuration(
        AnimationData animationData )
    {
        return animationData.frameDuration;
    }

    public int GetLength(
        AnimationData animationData )
    {
        return animationData.directions[ directionIndex ].animation.Length;
    }

    public void ResetAnimator()
    {
        completionPending = false;
        currentFrameIndex = 0;
    }

    private MobSpriteAnimationData FindAnimationData()
    {
        // Without sprite data or a mob reference this returns null, which leaves the lookup empty
        // and the animator idle.
        if ( StateManager.SpriteData?.mobSpriteAnimationData == null || mob == null )
            return null;

        for ( int i = 0; i < StateManager.SpriteData.mobSpriteAnimationData.Count; i++ )
        {
            MobSpriteAnimationData candidate = StateManager.SpriteData.mobSpriteAnimationData[ i ];

            if ( candidate != null && candidate.enemyType == mob.unitType )
                return candidate;
        }

        return null;
    }

    private void BuildAnimationLookup()
    {
        animationLookup.Clear();

        if ( animationData?.animations == null )
            return;

        for ( int i = 0; i < animationData.animations.Count; i++ )
        {
            AnimationData animation = animationData.animations[ i ];
            if ( animation != null )
                animationLookup[ animation.animationType ] = animation;
        }
    }
}
