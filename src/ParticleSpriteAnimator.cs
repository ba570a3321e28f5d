/*
 * Plays a one-shot sprite sequence on a SpriteRenderer and can run a callback on a chosen frame.
 * When it ends, it deactivates the object, destroys it, or leaves the last sprite shown. Playing
 * animators sit in one static list, which a hidden Driver object walks every frame through
 * ManagedUpdateAll. The Driver is created on first registration and kept across scene loads. Each
 * animator stores its slot in runtimeIndex, so Register and Unregister take constant time using
 * swap-remove. An action frame of 99 means the callback runs when the sequence ends.
 */
using UnityEngine;
using System;
using System.Collections.Generic;

public class ParticleSpriteAnimator : MonoBehaviour
{
    private static readonly List<ParticleSpriteAnimator> ActiveAnimators = new List<ParticleSpriteAnimator>(128);
    private static Driver updateDriver;

    [Header("References")]
    [SerializeField] private SpriteRenderer spriteRenderer;

    [Space(5)]
    [SerializeField] private Sprite[] sprites;
    [SerializeField] private float defaultFrameDuration = 0.1f; // seconds per frame
    private int currentFrame;
    private int actionFrame;
    private float timer;
    private Action frameAction;
    private bool actionInvoked;
    private bool isPlaying;
    private bool deactivateOnComplete;
    private bool destroyOnComplete;
    /// <summary>
    /// Slot in ActiveAnimators, or -1 when the animator is not listed. Register and RemoveAt keep
    /// it in step.
    /// </summary>
    private int runtimeIndex = -1;

    public float Duration
    {
        get
        {
            if ( sprites == null )
                return 0f;

            // Example: 8 sprites at 0.1 s give 0.8 s. Playback clamps the frame time to at least
            // 0.01 s, which this value does not.
            return sprites.Length * defaultFrameDuration;
        }
    }

    [RuntimeInitializeOnLoadMethod( RuntimeInitializeLoadType.SubsystemRegistration )]
    private static void ResetRuntimeState()
    {
        ActiveAnimators.Clear();
        updateDriver = null;
    }

    public void Play( Vector3 worldPos, int actionFrame = 99, Action action = null )
    {
        // Inactive objects ignore every Play variant.
        if ( !isActiveAndEnabled )
            return;

        transform.position = worldPos;
        // This variant moves to worldPos and deactivates the object when finished.
        StartAnimation( actionFrame, action, true, false );
    }

    public void Play()
    {
        if ( !isActiveAndEnabled )
            return;

        // Destroys the GameObject when finished.
        StartAnimation( 99, null, false, true );
    }

    public void PassivePlay()
    {
        if ( !isActiveAndEnabled )
            return;

        // Leaves the object active and showing its last sprite.
        StartAnimation( 99, null, false, false );
    }

    private static void ManagedUpdateAll( float deltaTime )
    {
        // Walks backwards, so the swap-remove in RemoveAt only pulls in an element that has
        // already been updated this frame. The clamps keep i valid if callbacks add or remove
        // animators mid-loop. Newly added animators sit past i and start on the next frame.
        int i = ActiveAnimators.Count - 1;
        while ( i >= 0 )
        {
            if ( i >= ActiveAnimators.Count )
            {
                i = ActiveAnimators.Count - 1;
                continue;
            }

            ParticleSpriteAnimator animator = ActiveAnimators[ i ];
            if ( animator == null || !animator.isActiveAndEnabled )
            {
                // Destroyed or disabled entries are dropped here.
                RemoveAt( i );
                i = Mathf.Min( i - 1, ActiveAnimators.Count - 1 );
                continue;
            }

            animator.ManagedUpdate( deltaTime );
            i = Mathf.Min( i - 1, ActiveAnimators.Count - 1 );
        }
    }

    private void StartAnimation( int actionFrame, Action action, bool deactivateOnComplete, bool destroyOnComplete )
    {
        if ( sprites == null || sprites.Length == 0 || spriteRenderer == null )
        {
            // Without sprites or a renderer the callback runs at once. For the world-position
            // Play, the object also deactivates.
            action?.Invoke();

            if ( deactivateOnComplete )
                Deactivate();

            return;
        }

        this.actionFrame = actionFrame;
        frameAction = action;
        this.deactivateOnComplete = deactivateOnComplete;
        this.destroyOnComplete = destroyOnComplete;
        actionInvoked = false;
        currentFrame = 0;
        timer = 0f;
        isPlaying = true;
        spriteRenderer.sprite = sprites[ 0 ];
        // Lets an actionFrame of 0 fire immediately with the first sprite.
        InvokeActionIfNeeded( 0 );
        // Register does nothing when the animator is already listed, so replaying mid-sequence
        // simply restarts it.
        Register( this );
    }

    private void ManagedUpdate( float deltaTime )
    {
        if ( !isPlaying )
        {
            Unregister( this );
            return;
        }

        // Only one frame advances per call; leftover time carries over.
        float frameTime = Mathf.Max( 0.01f, defaultFrameDuration );

        timer += deltaTime;
        if ( timer < frameTime )
            return;

        timer -= frameTime;
        currentFrame++;

        // Example: 6 sprites show frames 0 to 5 and complete on the sixth elapsed frame time,
        // about 0.6 s at 0.1 s.
        if ( currentFrame >= sprites.Length )
        {
            CompleteAnimation();
            return;
        }

        spriteRenderer.sprite = sprites[ currentFrame ];
        InvokeActionIfNeeded( currentFrame );
    }

    private void InvokeActionIfNeeded( int frame )
    {
        // Fires at most once per play, and only when the shown frame equals actionFrame. An
        // actionFrame at or past the sprite count fires only if it is 99, from CompleteAnimation.
        if ( actionInvoked || frameAction == null || actionFrame != frame )
            return;

        actionInvoked = true;
        frameAction.Invoke();
    }

    private void CompleteAnimation()
    {
        if ( !actionInvoked && actionFrame == 99 )
        {
            actionInvoked = true;
            frameAction?.Invoke();
        }

        // The animator is unregistered before Destroy or Deactivate, so the list never keeps a
        // finished animator.
        isPlaying = false;
        frameAction = null;
        Unregister( this );

        if ( destroyOnComplete )
        {
            Destroy( gameObject );
            return;
        }

        if ( deactivateOnComplete )
            Deactivate();
    }

    public void Deactivate()
    {
        gameObject.SetActive( false );
    }

    private void OnDisable()
    {
        // Also reached through Deactivate. Unregister accepts an animator already removed by
        // CompleteAnimation.
        isPlaying = false;
        frameAction = null;
        Unregister( this );
    }

    private static void Register( ParticleSpriteAnimator animator )
    {
        int index = animator.runtimeIndex;
        if ( index >= 0 && index < ActiveAnimators.Count && ActiveAnimators[ index ] == animator )
            return;

        animator.runtimeIndex = ActiveAnimators.Count;
        ActiveAnimators.Add( animator );
        EnsureDriver();
    }

    private static void Unregister( ParticleSpriteAnimator animator )
    {
        int index = animator.runtimeIndex;
        // A -1 or stale index means the animator is not listed, so the index is only cleared.
        if ( index < 0 || index >= ActiveAnimators.Count || ActiveAnimators[ index ] != animator )
        {
            animator.runtimeIndex = -1;
            return;
        }

        RemoveAt( index );
    }

    private static void RemoveAt( int index )
    {
        if ( index < 0 || index >= ActiveAnimators.Count )
            return;

        int lastIndex = ActiveAnimators.Count - 1;
        ParticleSpriteAnimator removed = ActiveAnimators[ index ];
        ParticleSpriteAnimator moved = ActiveAnimators[ lastIndex ];

        // Example: [A,B,C] with index 0 becomes [C,B], C.runtimeIndex 0 and A -1. When index is
        // the last slot, moved and removed are the same animator and it ends at -1.
        ActiveAnimators[ index ] = moved;
        ActiveAnimators.RemoveAt( lastIndex );

        if ( moved != null && index != lastIndex )
            moved.runtimeIndex = index;

        if ( removed != null )
            removed.runtimeIndex = -1;
    }

    private static void EnsureDriver()
    {
        if ( updateDriver != null )
            return;

        GameObject obj = new GameObject( "ParticleSpriteAnimator Driver" );
        // Keeps the driver, and with it all particle updates, alive across scene changes.
        DontDestroyOnLoad( obj );
        updateDriver = obj.AddComponent<Driver>();
    }

    private sealed class Driver : MonoBehaviour
    {
        private void Update()
        {
            ManagedUpdateAll( Time.deltaTime );
        }
    }
}
