/*
 * Drives mob logic and sprite animation from one central loop instead of each object's own Update.
 * Mob and MobSpriteAnimator instances register into two lists. Each stores its slot in
 * RuntimeUpdateIndex, so adds are deduplicated and removals are constant-time swaps with the last
 * entry. Update gives every live mob a visual update each frame, throttles logic updates by state
 * and ticks animators at about 24 Hz. FixedUpdate runs patrolling mobs on alternate physics ticks,
 * and inactive or destroyed entries are pruned during Update.
 */
using System.Collections.Generic;
using UnityEngine;

public sealed class MobRuntimeUpdateManager : MonoBehaviour
{
    /// <summary>
    /// Animators advance only after at least 1/24 s (about 0.0417 s) has built up, and then by the
    /// whole amount. At 60 fps (0.0167 s per frame) that is every third frame, with a delta of
    /// about 0.05 s.
    /// </summary>
    private const float AnimationTickInterval = 1f / 24f;
    /// <summary>
    /// Idle mobs get ManagedUpdate on one frame in eight, and GetHit mobs on one frame in four.
    /// </summary>
    private const int IdleUpdateFrameInterval = 8;
    private const int GetHitUpdateFrameInterval = 4;
    /// <summary>
    /// Patrol mobs run on every second physics tick with twice the fixed step, so the time they
    /// receive per second matches running on every tick.
    /// </summary>
    private const int PatrolFixedUpdateInterval = 2;

    /// <summary>
    /// Unregister reads this field directly, so unregistering never creates a manager.
    /// </summary>
    private static MobRuntimeUpdateManager instance;

    /// <summary>
    /// 512 is only the starting capacity, and the lists grow past it.
    /// </summary>
    private readonly List<Mob> mobs = new List<Mob>(512);
    private readonly List<MobSpriteAnimator> animators = new List<MobSpriteAnimator>(512);
    private float animationDeltaTime;
    private int fixedUpdateTick;

    public static MobRuntimeUpdateManager Instance
    {
        get
        {
            // Register goes through here, so the first registration creates a persistent manager
            // if none exists yet.
            if (instance != null)
                return instance;

            GameObject runnerObject = new GameObject(nameof(MobRuntimeUpdateManager));
            DontDestroyOnLoad(runnerObject);
            instance = runnerObject.AddComponent<MobRuntimeUpdateManager>();
            return instance;
        }
    }

    private void Awake()
    {
        // Any second manager destroys its own GameObject, so only one set of lists is updated.
        if (instance != null && instance != this)
        {
            Destroy(gameObject);
            return;
        }

        instance = this;
        DontDestroyOnLoad(gameObject);
    }

    public static void Register(Mob mob)
    {
        if (mob == null)
            return;

        Instance.AddMob(mob);
    }

    public static void Unregister(Mob mob)
    {
        if (instance == null || mob == null)
            return;

        instance.RemoveMob(mob);
    }

    public static void Register(MobSpriteAnimator animator)
    {
        if (animator == null)
            return;

        Instance.AddAnimator(animator);
    }

    public static void Unregister(MobSpriteAnimator animator)
    {
        if (instance == null || animator == null)
            return;

        instance.RemoveAnimator(animator);
    }

    private void Update()
    {
        float deltaTime = Time.deltaTime;
        int frameCount = Time.frameCount;

        // Walks backwards because a removal swaps the last entry, already processed this pass,
        // into the current slot. Taking the minimum with Count - 1 keeps the index valid if
        // callbacks shrink the list.
        for (int index = mobs.Count - 1; index >= 0;)
        {
            Mob mob = mobs[index];

            // A destroyed or disabled mob leaves the list here and must register again to be
            // updated.
            if (mob == null || !mob.isActiveAndEnabled)
            {
                RemoveMobAt(index);
                index = Mathf.Min(index - 1, mobs.Count - 1);
                continue;
            }

            mob.ManagedVisualUpdate(deltaTime);

            // Mobs awaiting death cleanup get ManagedUpdate every frame, whatever their state.
            if (mob.HasPendingDeathCleanup)
            {
                mob.ManagedUpdate(deltaTime);
                index = Mathf.Min(index - 1, mobs.Count - 1);
                continue;
            }

            // The slot staggers throttled updates. At frame 100, an Idle mob in slot 4 updates
            // because 104 % 8 == 0, while slot 5 waits until frame 107. A swap-removal that moves
            // a mob changes its phase.
            if (ShouldUpdateMobThisFrame(mob, frameCount, index))
                mob.ManagedUpdate(deltaTime);

            index = Mathf.Min(index - 1, mobs.Count - 1);
        }

        animationDeltaTime += deltaTime;

        if (animationDeltaTime < AnimationTickInterval)
            return;

        // Animators receive the full accumulated time rather than a fixed 1/24 s, so frames that
        // overshoot the interval lose no time.
        float animationPlaybackDelta = animationDeltaTime;
        animationDeltaTime = 0f;

        for (int index = animators.Count - 1; index >= 0;)
        {
            // Guards against the list having shrunk below index during an earlier ManagedUpdate
            // call.
            if (index >= animators.Count)
            {
                index = animators.Count - 1;
                continue;
            }

            MobSpriteAnimator animator = animators[index];
            if (animator == null || !animator.isActiveAndEnabled)
            {
                RemoveAnimatorAt(index);
                index = Mathf.Min(index - 1, animators.Count - 1);
                continue;
            }

            animator.ManagedUpdate(animationPlaybackDelta);
            index = Mathf.Min(index - 1, animators.Count - 1);
        }
    }

    private void FixedUpdate()
    {
        fixedUpdateTick++;
        float fixedDeltaTime = Time.fixedDeltaTime * PatrolFixedUpdateInterval;

        for (int index = mobs.Count - 1; index >= 0;)
        {
            if (index >= mobs.Count)
            {
                index = mobs.Count - 1;
                continue;
            }

            Mob mob = mobs[index];
            // Inactive or non-patrolling entries are only skipped here; pruning happens in Update.
            if (mob == null || !mob.isActiveAndEnabled || mob.currentState != UnitState.Patrol)
            {
                index--;
                continue;
            }

            // Index parity splits patrol mobs into two halves on alternate ticks. At tick 3, odd
            // slots run and even slots wait.
            if ((fixedUpdateTick + index) % PatrolFixedUpdateInterval == 0)
                mob.ManagedFixedUpdate(fixedDeltaTime);

            index = Mathf.Min(index - 1, mobs.Count - 1);
        }
    }

    private static bool ShouldUpdateMobThisFrame(Mob mob, int frameCount, int runtimeSlot)
    {
        switch (mob.currentState)
        {
            case UnitState.Idle:
                return (frameCount + runtimeSlot) % IdleUpdateFrameInterval == 0;
            case UnitState.GetHit:
                return (frameCount + runtimeSlot) % GetHitUpdateFrameInterval == 0;
            // Other states get no ManagedUpdate from the loop in Update unless death cleanup is
            // pending.
            default:
                return false;
        }
    }

    private void AddMob(Mob mob)
    {
        int index = mob.RuntimeUpdateIndex;
        // Casting to uint turns negatives such as -1 into huge values, so one comparison rejects
        // both negative and too-large slots. ReferenceEquals confirms the slot holds this mob,
        // which makes a repeated Register do nothing.
        if ((uint)index < (uint)mobs.Count && ReferenceEquals(mobs[index], mob))
            return;

        mob.RuntimeUpdateIndex = mobs.Count;
        mobs.Add(mob);
    }

    private void RemoveMob(Mob mob)
    {
        int index = mob.RuntimeUpdateIndex;
        // A mob whose stored slot does not hold it counts as unregistered, and nothing happens.
        if ((uint)index < (uint)mobs.Count && ReferenceEquals(mobs[index], mob))
            RemoveMobAt(index);
    }

    private void RemoveMobAt(int index)
    {
        if ((uint)index >= (uint)mobs.Count)
            return;

        // For example, removing slot 2 of five entries moves slot 4's mob into slot 2 and sets its
        // index to 2, while the removed mob gets -1.
        int lastIndex = mobs.Count - 1;
        Mob removedMob = mobs[index];
        Mob movedMob = mobs[lastIndex];

        mobs[index] = movedMob;
        mobs.RemoveAt(lastIndex);

        if (removedMob != null)
            removedMob.RuntimeUpdateIndex = -1;

        // When the removed entry was already last, it is also the moved one, so its index must
        // stay -1.
        if (index != lastIndex && movedMob != null)
            movedMob.RuntimeUpdateIndex = index;
    }

    private void AddAnimator(MobSpriteAnimator animator)
    {
        // Animators use the same slot bookkeeping as mobs.
        int index = animator.RuntimeUpdateIndex;
        if ((uint)index < (uint)animators.Count && ReferenceEquals(animators[index], animator))
            return;

        animator.RuntimeUpdateIndex = animators.Count;
        animators.Add(animator);
    }

    private void RemoveAnimator(MobSpriteAnimator animator)
    {
        int index = animator.RuntimeUpdateIndex;
        if ((uint)index < (uint)animators.Count && ReferenceEquals(animators[index], animator))
            RemoveAnimatorAt(index);
    }

    private void RemoveAnimatorAt(int index)
    {
        if ((uint)index >= (uint)animators.Count)
            return;

        int lastIndex = animators.Count - 1;
        MobSpriteAnimator removedAnimator = animators[index];
        MobSpriteAnimator movedAnimator = animators[lastIndex];

        animators[index] = movedAnimator;
        animators.RemoveAt(lastIndex);

        if (removedAnimator != null)
            removedAnimator.RuntimeUpdateIndex = -1;

        if (index != lastIndex && movedAnimator != null)
            movedAnimator.RuntimeUpdateIndex = index;
    }
}
