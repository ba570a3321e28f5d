/*
 * Plays the attack motion of weapon animators tied to mobs, driving their position, rotation and
 * scale from Update. Play picks a motion from the weapon type in StateManager.PlayerData. It then
 * builds a WeaponAnimation or StaffAnimation record whose phase lengths add up to one attack
 * cooldown, and appends it to one of two lists. Each frame, records move forward phase by phase;
 * at the strike a record plays sound and calls GiveDamage. When its last phase ends or its weapon
 * is no longer valid, the record is swap-removed and its sprites are hidden. Animators come from a
 * WeaponPoolObject that is set by event or found in the scene; public Prepare methods and
 * coroutine versions of each motion sit alongside.
 */
using System.Collections;
using System.Collections.Generic;
using DG.Tweening;
using UnityEngine;

public class WeaponAnimatorManager : MonoBehaviour
{
    /// <summary>
    /// Set in Awake to the last instance awakened, so other code can reach the manager through the
    /// type without holding a reference.
    /// </summary>
    public static WeaponAnimatorManager Instance;
    /// <summary>
    /// Holds the animator most recently handed out by Init; within this class it is written and
    /// read only there.
    /// </summary>
    WeaponAnimator weaponAnimator;
    /// <summary>
    /// Filled by the SetWeaponPool event or by ResolveWeaponPoolIfNeeded; while it stays null, Init
    /// returns null and EnsureWeaponPoolReady returns false.
    /// </summary>
    public WeaponPoolObject weaponPool; //pool obj to pool weapons
    /// <summary>
    /// Active non-staff motions, one struct per record. Entries are structs, so every change must
    /// be written back by index. Removal swaps the last entry into the gap, so list order carries
    /// no meaning. The starting capacity of 64 lets that many run before the list grows.
    /// </summary>
    readonly List<WeaponAnimation> activeWeaponAnimations = new(64);
    /// <summary>
    /// Same storage rules as the list above, for staff casts. Play cancels a weapon's entries in
    /// both lists before starting a new one, so a weapon has at most one record across the two
    /// lists.
    /// </summary>
    readonly List<StaffAnimation> activeStaffAnimations = new(64);

    /// <summary>
    /// The seven motions StartWeaponAnimation can build. Play sends any weapon type it does not
    /// list to Hammer, and it maps the warhammer type to the Greataxe motion.
    /// </summary>
    enum WeaponAnimationKind
    {
        Dagger,
        Bow,
        Sword,
        Axe,
        Spear,
        Hammer,
        Greataxe
    }

    /// <summary>
    /// One staff cast in progress: three phases that share PhaseDuration, with Elapsed reset at
    /// each phase change. The rotations trace the pose path from start to the first target, to the
    /// second target, and back to start. The projectile scales are the shrunken cast size and the
    /// size it grows back to.
    /// </summary>
    struct StaffAnimation
    {
        public WeaponAnimator Weapon;
        public Vector3 ProjectileStartPosition;
        public Vector3 ProjectileStartScale;
        public Vector3 ProjectileCastScale;
        public Quaternion StartRotation;
        public Quaternion FirstTargetRotation;
        public Quaternion SecondTargetRotation;
        public float PhaseDuration;
        public float Elapsed;
        /// <summary>
        /// 0 raises the staff, 1 swings it on while the projectile flies in, and any other value
        /// swings it back to the start rotation.
        /// </summary>
        public int Phase;
    }

    /// <summary>
    /// One melee or bow motion. Its slots are shared, and their meaning depends on Kind: PositionC
    /// holds the projectile start for Bow but the thrust tip for Spear, and only Spear reads
    /// DurationD. Slots a kind never sets stay at their default, which decides whether ScaleA is
    /// restored on removal.
    /// </summary>
    struct WeaponAnimation
    {
        public WeaponAnimator Weapon;
        public WeaponAnimationKind Kind;
        public Vector3 PositionA;
        public Vector3 PositionB;
        public Vector3 PositionC;
        public Vector3 ScaleA;
        public Vector3 ScaleB;
        public Quaternion RotationA;
        public Quaternion RotationB;
        public float DurationA;
        public float DurationB;
        public float DurationC;
        public float DurationD;
        public float Elapsed;
        /// <summary>
        /// Index of the current phase. Each Advance method resets Elapsed to zero when it moves
        /// this on, so time that runs past the end of a phase is dropped rather than carried over.
        /// </summary>
        public int Phase;
        /// <summary>
        /// Side captured when the motion started. AdvanceBow reads it to pick the projectile
        /// target, because Play flips the animator's own isLeft right after starting.
        /// </summary>
        public bool IsLeft;
    }

    //<--Start Up & Set Up-->
    void Awake()
    {
        // Awake runs before any Start, so Instance is already set when other objects' Start
        // methods run.
        Instance = this;
    }
    void Start()
    {
        // Both the death event and the chest event route to Deactivate. It cancels the mob's
        // record, calls Deactivate on its animator and clears the mob's reference, so the record
        // is not advanced after that event.
        GameEvents.CombatEvents.MobDied += Deactivate;
        GameEvents.CombatEvents.ChestDestroyed += Deactivate;
        GameEvents.PoolEvents.SetWeaponPool += SetWeapon;
    }

    void OnDestroy()
    {
        // The unsubscribes mirror Start, so the events keep no delegate to a destroyed manager.
        // The clears that follow hide any sprite still mid-motion.
        GameEvents.CombatEvents.MobDied -= Deactivate;
        GameEvents.CombatEvents.ChestDestroyed -= Deactivate;
        GameEvents.PoolEvents.SetWeaponPool -= SetWeapon;
        ClearWeaponAnimations();
        ClearStaffAnimations();
    }

    void Update()
    {
        // One scaled frame delta is read and shared, so both lists advance by the same time;
        // weapon motions are advanced before staff casts.
        float deltaTime = Time.deltaTime;
        UpdateWeaponAnimations(deltaTime);
        UpdateStaffAnimations(deltaTime);
    }
    
    //<--Weapon Pool-->
    public void SetWeapon(WeaponPoolObject weaponPool)
    {
        // Replacing the pool does not touch animators already handed out; they keep the poolParent
        // that was set when they were fetched.
        this.weaponPool = weaponPool;
    }

    public WeaponAnimator Init(Mob mob)
    {
        // Finds a pool on demand when none is set; failure here means no pool matches the current
        // weapon, or there is no player data yet.
        if (!EnsureWeaponPoolReady())
        {
            return null;
        }

        // The pool can hand back null, in which case nothing is activated and the caller gets
        // null.
        weaponAnimator = weaponPool.GetObjFromPool<WeaponAnimator>();
        if (weaponAnimator == null)
        {
            return null;
        }

        // The order is: point poolParent at the pool's transform, activate the object, then Init
        // it with the mob. The animator is returned active and is also kept in weaponAnimator.
        weaponAnimator.poolParent = weaponPool.transform;
        weaponAnimator.gameObject.SetActive(true);
        weaponAnimator.Init(mob);
        return weaponAnimator;
    }

    public bool EnsureWeaponPoolReady()
    {
        // Calls the resolver on every check. Once a pool is set the resolver returns at once, so
        // only calls made before a match pay for the scene search.
        ResolveWeaponPoolIfNeeded();
        return weaponPool != null;
    }

    void ResolveWeaponPoolIfNeeded()
    {
        // No search while a pool is set, or while there is no player data to match against; in the
        // second case the search runs again on a later call.
        if (weaponPool != null || StateManager.PlayerData == null)
        {
            return;
        }

        // Passing true includes inactive objects, so a pool on a disabled GameObject can still be
        // found. Every call that gets here and finds no match repeats this full search.
        WeaponPoolObject[] pools = FindObjectsOfType<WeaponPoolObject>(true);
        for (int i = 0; i < pools.Length; i++)
        {
            WeaponPoolObject candidate = pools[i];
            // The first pool whose weaponType equals the player's weapon wins; null entries and
            // later matches are ignored.
            if (candidate == null || candidate.weaponType != StateManager.PlayerData.Weapon)
            {
                continue;
            }

            weaponPool = candidate;
            // A poolCount of zero or less is raised to 1 before the warm-up fetch below, so a
            // count of 0 or -3 ends as 1.
            if (weaponPool.poolCount <= 0)
            {
                weaponPool.poolCount = 1;
            }
            // Fetches once right away to warm the pool up; the returned object is not kept.
            weaponPool.GetObjFromPool<WeaponAnimator>();
            return;
        }
    }

    //<--Animation-->
    public void Play(WeaponAnimator weapon)
    {
        // A null weapon does nothing, and its side is not toggled.
        if (weapon == null)
        {
            return;
        }

        // Cancelling with hideVisuals true clears any record already in either list for this
        // weapon, so a new Play restarts from the Prepare pose instead of stacking a second
        // record. StopAllCoroutines stops any coroutine version started on the weapon itself.
        CancelWeaponAnimation(weapon, true);
        CancelStaffAnimation(weapon, true);
        weapon.StopAllCoroutines();
        // Without player data the method returns after the cancels, so no motion starts and isLeft
        // keeps its value.
        if (StateManager.PlayerData == null)
        {
            return;
        }

        // The weapon type picks the motion, and the side comes from the animator's own isLeft flag
        // as it stands before the flip below.
        switch (StateManager.PlayerData.Weapon)
        {
            case WeaponType.ThiefsDagger:
            case WeaponType.VenomfangDagger:
                StartWeaponAnimation(weapon, weapon.isLeft, WeaponAnimationKind.Dagger);
                break;
            case WeaponType.WoodenBow:
            case WeaponType.TombCrossbow:
            case WeaponType.ViperBow:
            case WeaponType.VoidsteelArbalest:
                StartWeaponAnimation(weapon, weapon.isLeft, WeaponAnimationKind.Bow);
                break;
            case WeaponType.SilverSword:
            case WeaponType.EmberbrandSword:
                StartWeaponAnimation(weapon, weapon.isLeft, WeaponAnimationKind.Sword);
                break;
            case WeaponType.GroveStaff:
            case WeaponType.EternalScepter:
                StartStaffAnimation(weapon, weapon.isLeft);
                break;
            case WeaponType.RustedHatchet:
                StartWeaponAnimation(weapon, weapon.isLeft, WeaponAnimationKind.Axe);
                break;
            case WeaponType.DemonicGreataxe:
            case WeaponType.LightforgedWarhammer:
                StartWeaponAnimation(weapon, weapon.isLeft, WeaponAnimationKind.Greataxe);
                break;
            case WeaponType.CrystalLance:
            case WeaponType.NightfallLance:
                StartWeaponAnimation(weapon, weapon.isLeft, WeaponAnimationKind.Spear);
                break;
            // Any weapon type not listed above falls through to the Hammer motion.
            default:
                StartWeaponAnimation(weapon, weapon.isLeft, WeaponAnimationKind.Hammer);
                break;
        }

        // The side flips after every Play that gets past the player-data check, even when the
        // start method returned early. Repeated hits therefore alternate left, right, left.
        weapon.isLeft = !weapon.isLeft;
    }

    public void Deactivate(Mob mob)
    {
        // Only mobs that still hold an animator are touched. Clearing mob.weaponAnimator
        // afterwards turns a second event for the same mob into a no-op.
        if (mob.weaponAnimator != null)
        {
            CancelWeaponAnimation(mob.weaponAnimator, true);
            CancelStaffAnimation(mob.weaponAnimator, true);
            mob.weaponAnimator.Deactivate();
            mob.weaponAnimator = null;
        }
    }

    void StartWeaponAnimation(WeaponAnimator weapon, bool isLeft, WeaponAnimationKind kind)
    {
        // Without a sprite or without weapon data no record is added and visibility is left alone;
        // Play still flips the side afterwards.
        if (weapon == null || weapon.sprite == null || StateManager.attacker?.weapon == null)
        {
            return;
        }

        // Every phase length below is a fraction of this cooldown, and each kind's fractions sum
        // to 1. For a cooldown of 1.2 s the dagger gets 0.51 s out, 0.18 s pulse and 0.51 s back,
        // 1.2 s in all.
        float attackCooldown = StateManager.attacker.weapon.attackCooldown;
        WeaponAnimation animation = new()
        {
            Weapon = weapon,
            Kind = kind,
            IsLeft = isLeft,
            Phase = 0,
            Elapsed = 0f
        };

        switch (kind)
        {
            // Each case calls its Prepare method first, so the A values read from the transform
            // are the freshly set start pose rather than wherever the last motion left the sprite.
            case WeaponAnimationKind.Dagger:
                PrepareDagger(weapon, isLeft);
                animation.DurationA = attackCooldown * 0.425f;
                animation.DurationB = attackCooldown * 0.15f;
                animation.DurationC = attackCooldown * 0.425f;
                animation.PositionA = weapon.sprite.localPosition;
                // The dagger strikes at the animator's own local origin.
                animation.PositionB = Vector3.zero;
                animation.ScaleA = weapon.sprite.localScale;
                // The pulse scale adds 0.4 to x and y. Phase 1 jumps to this size on its first
                // frame and shrinks back to ScaleA.
                animation.ScaleB = animation.ScaleA + new Vector3(0.4f, 0.4f, 0f);
                break;
            case WeaponAnimationKind.Bow:
                // Bow needs its projectile transform; without it nothing is prepared, shown or
                // added.
                if (weapon.spriteProj == null)
                {
                    return;
                }

                PrepareBow(weapon, isLeft);
                animation.DurationA = attackCooldown * 0.5f;
                animation.DurationB = attackCooldown * 0.5f;
                animation.PositionA = weapon.sprite.localPosition;
                // The draw pulls the bow a further 0.05 outward on its side. RotationB turns it 5
                // degrees past the Prepare angle: -135 becomes -140, or 45 becomes 50.
                animation.PositionB = animation.PositionA + (isLeft ? new Vector3(-0.05f, 0f, 0f) : new Vector3(0.05f, 0f, 0f));
                // PositionC stores where the projectile starts, so AdvanceBow can fly it from
                // there to the fixed target near the origin.
                animation.PositionC = weapon.spriteProj.localPosition;
                animation.ScaleA = weapon.sprite.localScale;
                animation.ScaleB = animation.ScaleA * 1.075f;
                animation.RotationA = weapon.sprite.localRotation;
                animation.RotationB = Quaternion.Euler(0f, 0f, isLeft ? -140 : 50);
                // The projectile is shown and the attack sound plays here at the start of the
                // draw. The melee kinds play their attack sound at the strike instead.
                weapon.SetProjectileVisible(true);
                AudioManager.Play(StateManager.attacker.weapon.attackSFX.clip, AudioType.Gameplay, StateManager.attacker.weapon.attackSFX.volume, false, RandomPitch.Low, StateManager.attacker.weapon.attackSFX.priority, true);
                break;
            case WeaponAnimationKind.Sword:
                PrepareSword(weapon, isLeft);
                animation.DurationA = attackCooldown * 0.45f;
                animation.DurationB = attackCooldown * 0.1f;
                animation.DurationC = attackCooldown * 0.45f;
                animation.PositionA = weapon.sprite.localPosition;
                // The sword slides 0.08 toward the centre and 0.03 up while it swings to ±80
                // degrees. On the left this moves x from -0.175 to -0.095.
                animation.PositionB = animation.PositionA + (isLeft ? new Vector3(0.08f, 0.03f, 0f) : new Vector3(-0.08f, 0.03f, 0f));
                animation.RotationA = weapon.sprite.localRotation;
                animation.RotationB = Quaternion.Euler(0f, 0f, isLeft ? -80 : 80);
                break;
            case WeaponAnimationKind.Axe:
                PrepareAxe(weapon, isLeft);
                animation.DurationA = attackCooldown * 0.45f;
                animation.DurationB = attackCooldown * 0.1f;
                animation.DurationC = attackCooldown * 0.45f;
                animation.RotationA = weapon.sprite.localRotation;
                // Axe keeps the x and y angles the transform reports after PrepareAxe and drives
                // only z, to -80 on both sides.
                Vector3 lr = weapon.sprite.localEulerAngles;
                animation.RotationB = Quaternion.Euler(lr.x, lr.y, -80f);
                break;
            case WeaponAnimationKind.Spear:
                PrepareSpear(weapon, isLeft);
                animation.DurationA = attackCooldown * 0.2f;
                animation.DurationB = attackCooldown * 0.275f;
                animation.DurationC = attackCooldown * 0.15f;
                animation.DurationD = attackCooldown * 0.375f;
                animation.PositionA = weapon.sprite.localPosition;
                // The spear winds up 0.045 outward and 0.01 down, then thrusts 0.325 inward from
                // the start. On the left side: start (-0.28, -0.015), wind-up (-0.325, -0.025),
                // tip (0.045, 0), just past the origin.
                animation.PositionB = animation.PositionA + (isLeft ? new Vector3(-0.045f, -0.01f, 0f) : new Vector3(0.045f, -0.01f, 0f));
                animation.PositionC = animation.PositionA + (isLeft ? new Vector3(0.325f, 0.015f, 0f) : new Vector3(-0.325f, 0.015f, 0f));
                animation.ScaleA = weapon.sprite.localScale;
                // ScaleB is a 10 percent squash, used as the peak of the pulse in phase 2.
                animation.ScaleB = animation.ScaleA * 0.9f;
                break;
            case WeaponAnimationKind.Hammer:
                PrepareHammer(weapon, isLeft);
                animation.DurationA = attackCooldown * 0.425f;
                animation.DurationB = attackCooldown * 0.15f;
                animation.DurationC = attackCooldown * 0.425f;
                animation.RotationA = weapon.sprite.localRotation;
                // The hammer swings to ±70 degrees and, after the strike, pulses up to 1.125 times
                // its scale.
                animation.RotationB = Quaternion.Euler(0f, 0f, isLeft ? -70 : 70);
                animation.ScaleA = weapon.sprite.localScale;
                animation.ScaleB = animation.ScaleA * 1.125f;
                break;
            case WeaponAnimationKind.Greataxe:
                PrepareGreataxe(weapon, isLeft);
                animation.DurationA = attackCooldown * 0.44f;
                animation.DurationB = attackCooldown * 0.12f;
                animation.DurationC = attackCooldown * 0.44f;
                animation.RotationA = weapon.sprite.localRotation;
                Vector3 gr = weapon.sprite.localEulerAngles;
                // As with Axe, x and y are kept from the reported angles, but z here is ±75
                // depending on the side.
                animation.RotationB = Quaternion.Euler(gr.x, gr.y, isLeft ? -75 : 75);
                break;
        }

        // Every duration is raised to at least 0.01 s, so a zero cooldown gives 0.01 s phases,
        // each finishing within one 60 fps frame. DurationD is raised for every kind, although
        // only Spear reads it.
        animation.DurationA = Mathf.Max(0.01f, animation.DurationA);
        animation.DurationB = Mathf.Max(0.01f, animation.DurationB);
        animation.DurationC = Mathf.Max(0.01f, animation.DurationC);
        animation.DurationD = Mathf.Max(0.01f, animation.DurationD);
        // The sprite is shown only once the record is fully built; the early returns above leave
        // visibility unchanged.
        weapon.SetSpriteVisible(true);
        activeWeaponAnimations.Add(animation);
    }

    void UpdateWeaponAnimations(float deltaTime)
    {
        // The loop walks backwards, so swap-removal at i only moves an entry that was already
        // visited into slot i. The guard at the top pulls i back when advancing an entry set off
        // removals that shrank the list below i.
        for (int i = activeWeaponAnimations.Count - 1; i >= 0; i--)
        {
            if (i >= activeWeaponAnimations.Count)
            {
                i = activeWeaponAnimations.Count - 1;
                continue;
            }

            // This is a copy of the struct; changes reach the list only through the write-back
            // below.
            WeaponAnimation animation = activeWeaponAnimations[i];
            WeaponAnimator weapon = animation.Weapon;
            // A record is dropped and hidden, without advancing, if its weapon is gone, has lost
            // its mob or sprite, is inactive in the hierarchy, or if the weapon data is missing.
            if (!IsWeaponAnimationValid(weapon))
            {
                RemoveWeaponAnimationAt(i, true);
                i = Mathf.Min(i, activeWeaponAnimations.Count);
                continue;
            }

            animation.Elapsed += deltaTime;
            bool keepAnimation = AdvanceWeaponAnimation(ref animation);
            // Advancing can call GiveDamage and play sounds, and anything those set off may cancel
            // entries and swap others into i. If slot i no longer holds this weapon, the copy is
            // discarded rather than written over a different record.
            if (!IsWeaponAnimationStillAt(i, weapon))
            {
                i = Mathf.Min(i, activeWeaponAnimations.Count);
                continue;
            }

            // true means phases remain. false means the motion has finished, and the removal hides
            // the sprite and restores ScaleA when one was recorded.
            if (keepAnimation)
            {
                activeWeaponAnimations[i] = animation;
            }
            else
            {
                RemoveWeaponAnimationAt(i, true);
            }

            // After a removal the list may be shorter than i. Clamping i to Count lets the loop's
            // decrement land on the new last index.
            i = Mathf.Min(i, activeWeaponAnimations.Count);
        }
    }

    /// <summary>
    /// Dispatches on Kind. An unknown kind returns false, so its record is removed on its first
    /// frame.
    /// </summary>
    bool AdvanceWeaponAnimation(ref WeaponAnimation animation)
    {
        return animation.Kind switch
        {
            WeaponAnimationKind.Dagger => AdvanceDagger(ref animation),
            WeaponAnimationKind.Bow => AdvanceBow(ref animation),
            WeaponAnimationKind.Sword => AdvanceSword(ref animation),
            WeaponAnimationKind.Axe => AdvanceAxe(ref animation),
            WeaponAnimationKind.Spear => AdvanceSpear(ref animation),
            WeaponAnimationKind.Hammer => AdvanceHammer(ref animation),
            WeaponAnimationKind.Greataxe => AdvanceGreataxe(ref animation),
            _ => false
        };
    }

    /// <summary>
    /// The dagger runs in three phases: a lunge from the side to the origin, a scale pulse at the
    /// origin, then the return. Damage and the attack sound land when the lunge completes; the hit
    /// sound plays only at the end of the return.
    /// </summary>
    bool AdvanceDagger(ref WeaponAnimation animation)
    {
        WeaponAnimator weapon = animation.Weapon;
        if (animation.Phase == 0)
        {
            float normalized = GetNormalized(animation.Elapsed, animation.DurationA);
            weapon.sprite.localPosition = Vector3.Lerp(animation.PositionA, animation.PositionB, normalized);
            if (normalized < 1f)
            {
                return true;
            }

            // Example: with DurationA at 0.51, frames of 0.2 s give normalized 0.39, then 0.78,
            // then 1 on the third frame. That frame plays the sound and deals damage once, then
            // moves to phase 1.
            PlayAttackSfx(RandomPitch.None);
            StateManager.attacker.GiveDamage(StateManager.attacker, weapon.mob);
            animation.Phase = 1;
            animation.Elapsed = 0f;
            return true;
        }

        if (animation.Phase == 1)
        {
            float normalized = GetNormalized(animation.Elapsed, animation.DurationB);
            // The lerp runs from the enlarged ScaleB down to ScaleA, so the sprite pops to full
            // size and then shrinks back.
            weapon.sprite.localScale = Vector3.Lerp(animation.ScaleB, animation.ScaleA, normalized);
            if (normalized < 1f)
            {
                return true;
            }

            // Snaps position and scale to the end values of this phase before the return begins.
            weapon.sprite.localPosition = animation.PositionB;
            weapon.sprite.localScale = animation.ScaleA;
            animation.Phase = 2;
            animation.Elapsed = 0f;
            return true;
        }

        float finalNormalized = GetNormalized(animation.Elapsed, animation.DurationC);
        weapon.sprite.localPosition = Vector3.Lerp(animation.PositionB, animation.PositionA, finalNormalized);
        if (finalNormalized < 1f)
        {
            return true;
        }

        PlayHitSfx(RandomPitch.None);
        // The motion ends at the origin, not at PositionA. The removal that follows hides the
        // sprite, and the next Play repositions it through PrepareDagger.
        weapon.sprite.localPosition = Vector3.zero;
        return false;
    }

    /// <summary>
    /// The bow runs in two phases: the draw, while the projectile flies to ±0.1 on x, then the
    /// release back to the rest pose. Damage and the hit sound come at the end of the draw.
    /// </summary>
    bool AdvanceBow(ref WeaponAnimation animation)
    {
        WeaponAnimator weapon = animation.Weapon;
        // IsWeaponAnimationValid does not look at spriteProj, so Bow checks it here and ends the
        // record if the projectile is missing.
        if (weapon.spriteProj == null)
        {
            return false;
        }

        if (animation.Phase == 0)
        {
            float normalized = GetNormalized(animation.Elapsed, animation.DurationA);
            weapon.sprite.localPosition = Vector3.Lerp(animation.PositionA, animation.PositionB, normalized);
            weapon.sprite.localScale = Vector3.Lerp(animation.ScaleA, animation.ScaleB, normalized);
            weapon.sprite.localRotation = Quaternion.Lerp(animation.RotationA, animation.RotationB, normalized);
            // The projectile target sits 0.1 toward the bow's side of the origin, chosen from the
            // IsLeft captured at start.
            weapon.spriteProj.localPosition = Vector3.Lerp(
                animation.PositionC,
                animation.IsLeft ? new Vector3(-0.1f, 0f, 0f) : new Vector3(0.1f, 0f, 0f),
                normalized);
            if (normalized < 1f)
            {
                return true;
            }

            // The projectile hides at the strike, while the bow keeps its drawn pose and eases
            // back during phase 1.
            weapon.SetProjectileVisible(false);
            PlayHitSfx(RandomPitch.Low);
            StateManager.attacker.GiveDamage(StateManager.attacker, weapon.mob);
            animation.Phase = 1;
            animation.Elapsed = 0f;
            return true;
        }

        float finalNormalized = GetNormalized(animation.Elapsed, animation.DurationB);
        weapon.sprite.localPosition = Vector3.Lerp(animation.PositionB, animation.PositionA, finalNormalized);
        weapon.sprite.localScale = Vector3.Lerp(animation.ScaleB, animation.ScaleA, finalNormalized);
        weapon.sprite.localRotation = Quaternion.Lerp(animation.RotationB, animation.RotationA, finalNormalized);
        if (finalNormalized < 1f)
        {
            return true;
        }

        // Position, scale and rotation are all snapped back to the rest pose captured at start.
        weapon.sprite.localPosition = animation.PositionA;
        weapon.sprite.localScale = animation.ScaleA;
        weapon.sprite.localRotation = animation.RotationA;
        return false;
    }

    /// <summary>
    /// The sword runs in three phases: swing and slide, a still hold, then swing back. The attack
    /// sound, the hit sound and damage all fire together at the end of the swing.
    /// </summary>
    bool AdvanceSword(ref WeaponAnimation animation)
    {
        WeaponAnimator weapon = animation.Weapon;
        if (animation.Phase == 0)
        {
            float normalized = GetNormalized(animation.Elapsed, animation.DurationA);
            weapon.sprite.localRotation = Quaternion.Lerp(animation.RotationA, animation.RotationB, normalized);
            weapon.sprite.localPosition = Vector3.Lerp(animation.PositionA, animation.PositionB, normalized);
            if (normalized < 1f)
            {
                return true;
            }

            PlayAttackSfx(RandomPitch.None);
            PlayHitSfx(RandomPitch.None);
            StateManager.attacker.GiveDamage(StateManager.attacker, weapon.mob);
            animation.Phase = 1;
            animation.Elapsed = 0f;
            return true;
        }

        if (animation.Phase == 1)
        {
            // The hold moves nothing, so it compares raw Elapsed to DurationB instead of
            // interpolating.
            if (animation.Elapsed < animation.DurationB)
            {
                return true;
            }

            animation.Phase = 2;
            animation.Elapsed = 0f;
            return true;
        }

        float finalNormalized = GetNormalized(animation.Elapsed, animation.DurationC);
        weapon.sprite.localRotation = Quaternion.Lerp(animation.RotationB, animation.RotationA, finalNormalized);
        weapon.sprite.localPosition = Vector3.Lerp(animation.PositionB, animation.PositionA, finalNormalized);
        if (finalNormalized < 1f)
        {
            return true;
        }

        // Only position is snapped; rotation ends wherever the final lerp at normalized 1 put it.
        weapon.sprite.localPosition = animation.PositionA;
        return false;
    }

    /// <summary>
    /// The axe motion is rotation only: chop to z -80, hold, chop back. On the last phase it
    /// returns whether the lerp is still short of 1, so the record ends on the frame normalized
    /// reaches 1.
    /// </summary>
    bool AdvanceAxe(ref WeaponAnimation animation)
    {
        WeaponAnimator weapon = animation.Weapon;
        if (animation.Phase == 0)
        {
            float normalized = GetNormalized(animation.Elapsed, animation.DurationA);
            weapon.sprite.localRotation = Quaternion.Lerp(animation.RotationA, animation.RotationB, normalized);
            if (normalized < 1f)
            {
                return true;
            }

            PlayAttackSfx(RandomPitch.None);
            StateManager.attacker.GiveDamage(StateManager.attacker, weapon.mob);
            animation.Phase = 1;
            animation.Elapsed = 0f;
            return true;
        }

        if (animation.Phase == 1)
        {
            if (animation.Elapsed < animation.DurationB)
            {
                return true;
            }

            animation.Phase = 2;
            animation.Elapsed = 0f;
            return true;
        }

        float finalNormalized = GetNormalized(animation.Elapsed, animation.DurationC);
        weapon.sprite.localRotation = Quaternion.Lerp(animation.RotationB, animation.RotationA, finalNormalized);
        // There is no snap or sound at the end. Axe never sets ScaleA, so the removal hides the
        // sprite but leaves its scale as it is.
        return finalNormalized < 1f;
    }

    /// <summary>
    /// The spear runs in four phases: wind-up, thrust, a squash pulse at the tip, then the retract.
    /// Damage and the attack sound fire when the thrust reaches the tip; the hit sound fires after
    /// the pulse.
    /// </summary>
    bool AdvanceSpear(ref WeaponAnimation animation)
    {
        WeaponAnimator weapon = animation.Weapon;
        if (animation.Phase == 0)
        {
            float normalized = GetNormalized(animation.Elapsed, animation.DurationA);
            weapon.sprite.localPosition = Vector3.Lerp(animation.PositionA, animation.PositionB, normalized);
            if (normalized < 1f)
            {
                return true;
            }

            animation.Phase = 1;
            animation.Elapsed = 0f;
            return true;
        }

        if (animation.Phase == 1)
        {
            float normalized = GetNormalized(animation.Elapsed, animation.DurationB);
            weapon.sprite.localPosition = Vector3.Lerp(animation.PositionB, animation.PositionC, normalized);
            if (normalized < 1f)
            {
                return true;
            }

            PlayAttackSfx(RandomPitch.None);
            StateManager.attacker.GiveDamage(StateManager.attacker, weapon.mob);
            animation.Phase = 2;
            animation.Elapsed = 0f;
            return true;
        }

        if (animation.Phase == 2)
        {
            float normalized = GetNormalized(animation.Elapsed, animation.DurationC);
            // scaleMix rises and falls as a triangle. Normalized 0.25 gives 0.5, 0.5 gives 1 (the
            // full 0.9 squash), 0.75 gives 0.5, and 1 gives 0, so the pulse ends at ScaleA.
            float scaleMix = normalized < 0.5f ? normalized * 2f : (1f - normalized) * 2f;
            weapon.sprite.localScale = Vector3.Lerp(animation.ScaleA, animation.ScaleB, scaleMix);
            if (normalized < 1f)
            {
                return true;
            }

            PlayHitSfx(RandomPitch.None);
            // Scale is snapped to ScaleA before the retract starts.
            weapon.sprite.localScale = animation.ScaleA;
            animation.Phase = 3;
            animation.Elapsed = 0f;
            return true;
        }

        float finalNormalized = GetNormalized(animation.Elapsed, animation.DurationD);
        weapon.sprite.localPosition = Vector3.Lerp(animation.PositionC, animation.PositionA, finalNormalized);
        if (finalNormalized < 1f)
        {
            return true;
        }

        // Like the dagger, the spear ends at the origin rather than at PositionA.
        weapon.sprite.localPosition = Vector3.zero;
        return false;
    }

    /// <summary>
    /// The hammer swings to ±70, pulses up to 1.125 scale, then swings back. Damage and the attack
    /// sound come at the end of the swing; this motion plays no hit sound.
    /// </summary>
    bool AdvanceHammer(ref WeaponAnimation animation)
    {
        WeaponAnimator weapon = animation.Weapon;
        if (animation.Phase == 0)
        {
            float normalized = GetNormalized(animation.Elapsed, animation.DurationA);
            weapon.sprite.localRotation = Quaternion.Lerp(animation.RotationA, animation.RotationB, normalized);
            if (normalized < 1f)
            {
                return true;
            }

            PlayAttackSfx(RandomPitch.None);
            StateManager.attacker.GiveDamage(StateManager.attacker, weapon.mob);
            animation.Phase = 1;
            animation.Elapsed = 0f;
            return true;
        }

        if (animation.Phase == 1)
        {
            float normalized = GetNormalized(animation.Elapsed, animation.DurationB);
            // This is the same triangle as the spear pulse: ScaleB is reached at the midpoint of
            // the phase and ScaleA again at its end.
            float scaleMix = normalized < 0.5f ? normalized * 2f : (1f - normalized) * 2f;
            weapon.sprite.localScale = Vector3.Lerp(animation.ScaleA, animation.ScaleB, scaleMix);
            if (normalized < 1f)
            {
                return true;
            }

            weapon.sprite.localScale = animation.ScaleA;
            animation.Phase = 2;
            animation.Elapsed = 0f;
            return true;
        }

        float finalNormalized = GetNormalized(animation.Elapsed, animation.DurationC);
        weapon.sprite.localRotation = Quaternion.Lerp(animation.RotationB, animation.RotationA, finalNormalized);
        return finalNormalized < 1f;
    }

    /// <summary>
    /// Greataxe matches Axe, except that the target z is ±75 depending on the side and the hold
    /// lasts 12 percent of the cooldown.
    /// </summary>
    bool AdvanceGreataxe(ref WeaponAnimation animation)
    {
        WeaponAnimator weapon = animation.Weapon;
        if (animation.Phase == 0)
        {
            float normalized = GetNormalized(animation.Elapsed, animation.DurationA);
            weapon.sprite.localRotation = Quaternion.Lerp(animation.RotationA, animation.RotationB, normalized);
            if (normalized < 1f)
            {
                return true;
            }

            PlayAttackSfx(RandomPitch.None);
            StateManager.attacker.GiveDamage(StateManager.attacker, weapon.mob);
            animation.Phase = 1;
            animation.Elapsed = 0f;
            return true;
        }

        if (animation.Phase == 1)
        {
            if (animation.Elapsed < animation.DurationB)
            {
                return true;
            }

            animation.Phase = 2;
            animation.Elapsed = 0f;
            return true;
        }

        float finalNormalized = GetNormalized(animation.Elapsed, animation.DurationC);
        weapon.sprite.localRotation = Quaternion.Lerp(animation.RotationB, animation.RotationA, finalNormalized);
        return finalNormalized < 1f;
    }

    /// <summary>
    /// Every Advance method uses this. It floors the duration at 0.01 s and clamps the ratio to 0
    /// to 1: elapsed 0.3 over duration 0.51 gives 0.588, and elapsed 0.6 gives 1.
    /// </summary>
    static float GetNormalized(float elapsed, float duration)
    {
        return Mathf.Clamp01(elapsed / Mathf.Max(0.01f, duration));
    }

    /// <summary>
    /// Checked once per record per frame before advancing; any false result removes the record with
    /// its visuals hidden. activeInHierarchy is false when the animator's object or any parent is
    /// disabled.
    /// </summary>
    static bool IsWeaponAnimationValid(WeaponAnimator weapon)
    {
        return weapon != null &&
               weapon.mob != null &&
               StateManager.attacker?.weapon != null &&
               weapon.gameObject.activeInHierarchy &&
               weapon.sprite != null;
    }

    /// <summary>
    /// Confirms that slot index still belongs to weapon after calls that may have reordered or
    /// shrunk the list.
    /// </summary>
    bool IsWeaponAnimationStillAt(int index, WeaponAnimator weapon)
    {
        return index >= 0 &&
               index < activeWeaponAnimations.Count &&
               activeWeaponAnimations[index].Weapon == weapon;
    }

    /// <summary>
    /// Walks backwards so swap-removal cannot skip an entry. It removes every matching record,
    /// although Play keeps that to at most one.
    /// </summary>
    void CancelWeaponAnimation(WeaponAnimator weapon, bool hideVisuals)
    {
        for (int i = activeWeaponAnimations.Count - 1; i >= 0; i--)
        {
            if (activeWeaponAnimations[i].Weapon == weapon)
            {
                RemoveWeaponAnimationAt(i, hideVisuals);
            }
        }
    }

    /// <summary>
    /// Removal by swapping with the last entry costs O(1) but loses order. The record is copied
    /// first, so its ScaleA is still available once the slot is overwritten.
    /// </summary>
    void RemoveWeaponAnimationAt(int index, bool hideVisuals)
    {
        if (index < 0 || index >= activeWeaponAnimations.Count)
        {
            return;
        }

        WeaponAnimation animation = activeWeaponAnimations[index];
        WeaponAnimator weapon = animation.Weapon;
        int lastIndex = activeWeaponAnimations.Count - 1;
        activeWeaponAnimations[index] = activeWeaponAnimations[lastIndex];
        activeWeaponAnimations.RemoveAt(lastIndex);

        // With hideVisuals false only the record is removed; every call in this class passes true.
        if (!hideVisuals || weapon == null)
        {
            return;
        }

        if (weapon.spriteProj != null)
        {
            weapon.SetProjectileVisible(false);
        }

        if (weapon.sprite != null)
        {
            // A zero ScaleA marks a kind that never recorded scale (Sword, Axe and Greataxe), so
            // their scale is left alone; for the other kinds an interrupted pulse is undone.
            // Position and rotation are not restored here.
            if (animation.ScaleA != Vector3.zero)
            {
                weapon.sprite.localScale = animation.ScaleA;
            }
            weapon.SetSpriteVisible(false);
        }
    }

    /// <summary>
    /// Runs on destroy; each removal hides its weapon's projectile and sprite.
    /// </summary>
    void ClearWeaponAnimations()
    {
        for (int i = activeWeaponAnimations.Count - 1; i >= 0; i--)
        {
            RemoveWeaponAnimationAt(i, true);
        }
    }

    /// <summary>
    /// Plays the attack clip of the current weapon data with the pitch mode the caller passes;
    /// nothing plays when there is no weapon data.
    /// </summary>
    static void PlayAttackSfx(RandomPitch randomPitch)
    {
        if (StateManager.attacker?.weapon == null)
        {
            return;
        }

        SFX sfx = StateManager.attacker.weapon.attackSFX;
        AudioManager.Play(sfx.clip, AudioType.Gameplay, sfx.volume, false, randomPitch, sfx.priority, true);
    }

    /// <summary>
    /// Same as PlayAttackSfx, but with the hit clip.
    /// </summary>
    static void PlayHitSfx(RandomPitch randomPitch)
    {
        if (StateManager.attacker?.weapon == null)
        {
            return;
        }

        SFX sfx = StateManager.attacker.weapon.hitSFX;
        AudioManager.Play(sfx.clip, AudioType.Gameplay, sfx.volume, false, randomPitch, sfx.priority, true);
    }
    //<--Dagger-->
    public void PrepareDagger(WeaponAnimator weapon, bool isLeft)
    {
        // The dagger starts 0.32 out to the side and 0.02 down; the right side is turned 180
        // degrees about y, which mirrors the sprite.
        weapon.sprite.localPosition = isLeft ? new Vector3(-0.32f, -0.02f, 0f) : new Vector3(0.32f, -0.02f, 0f);
        weapon.sprite.localRotation = Quaternion.Euler(0f, isLeft ? 0 : 180, 0f);        
    }

    /// <summary>
    /// Coroutine form of the dagger motion, with the same timings as the list-driven Dagger. If the
    /// mob becomes null it stops where it is, without hiding the sprite, and its pulse comes from
    /// DOShakeScale rather than a scale lerp.
    /// </summary>
    public IEnumerator DaggerAnimCR(WeaponAnimator weapon, bool isLeft) //dagger attack animation (DG.Tweening)   
    {
        //set up instant parameters variables before starting attack animation
        DOTween.Kill(weapon.sprite);               
        // Killing tweens first removes any shake left on the sprite transform before the pose is
        // reset.
        PrepareDagger(weapon, isLeft);
        float half = StateManager.attacker.weapon.attackCooldown * 0.425f;
        float pause = StateManager.attacker.weapon.attackCooldown * 0.15f;
        Vector3 start = weapon.sprite.localPosition;
        Vector3 cachedScale = weapon.sprite.localScale;
        weapon.SetSpriteVisible(true);
        //lerp weapon sprite from start pos to enemy 1st half
        float counter =  0f;
        while (counter < half)
        {
            if (weapon.mob == null)
            {
                yield break;
            }
            counter += Time.deltaTime;
            // t can pass 1 on the last frame, but Vector3.Lerp clamps it, so the sprite stops
            // exactly at the origin. With a zero cooldown the loop body never runs.
            float t = counter / half;
            weapon.sprite.localPosition = Vector3.Lerp(start, Vector3.zero, t);
            yield return null;
        }
        if (weapon.mob == null)
        {
            yield break;
        }
        AudioManager.Play(StateManager.attacker.weapon.attackSFX.clip, AudioType.Gameplay,StateManager.attacker.weapon.attackSFX.volume, false, RandomPitch.None, StateManager.attacker.weapon.attackSFX.priority, true); //attack sfx   
         StateManager.attacker.GiveDamage(StateManager.attacker, weapon.mob); //give damage
        //start of 2nd half of the animation, scale up weapon
        // A DOTween shake stands in for the pulse. It is killed after the pause so that the scale
        // can be restored cleanly.
        weapon.sprite.DOShakeScale(pause, new Vector3(0.4f, 0.4f, 0), 5, 25, false);
        yield return new WaitForSeconds(pause);
        //reset scale and return weapon to start pos by lerping via timer
        DOTween.Kill(weapon.sprite);
        weapon.sprite.localPosition = Vector3.zero;
        weapon.sprite.localScale = cachedScale;
        counter = 0f;
        while (counter < half)
        {
            if (weapon.mob == null)
            {
                yield break;
            }
            counter += Time.deltaTime;
            float t = counter / half;
            weapon.sprite.localPosition = Vector3.Lerp(Vector3.zero, start, t);
            yield return null;
        }
        // The hit sound plays and the sprite hides after the return, as in the list-driven dagger;
        // position ends at the origin.
        AudioManager.Play(StateManager.attacker.weapon.hitSFX.clip, AudioType.Gameplay, StateManager.attacker.weapon.hitSFX.volume, false, RandomPitch.None, StateManager.attacker.weapon.hitSFX.priority, true); //hit sfx   
        weapon.sprite.localPosition = Vector3.zero;
        weapon.SetSpriteVisible(false);
    }

    //<--Bows-->
    public void PrepareBow(WeaponAnimator weapon, bool isLeft)
    {
        // The bow rests 0.4 out, tilted -135 or 45 degrees. The projectile is placed 0.1 further
        // out and turned 180 degrees about y on the right side.
        weapon.sprite.localPosition = isLeft ? new Vector3(-0.4f, 0, 0) : new Vector3(0.4f, 0, 0);
        weapon.sprite.localRotation = Quaternion.Euler(0f, 0f,isLeft ? -135 : 45);
        weapon.spriteProj.localPosition = weapon.sprite.localPosition;
        weapon.spriteProj.localPosition += isLeft ? new Vector3(-0.1f, 0f, 0f) : new Vector3(0.1f, 0f, 0f);
        weapon.spriteProj.localRotation = Quaternion.Euler(0f, isLeft ? 0 : 180, 0f);
    }
    /// <summary>
    /// Coroutine form of the bow, with the same poses, sounds and two equal halves as AdvanceBow.
    /// </summary>
    public IEnumerator BowAnimCR(WeaponAnimator weapon, bool isLeft) //bow attack animation   
    {
        //set up instant parameters variables before starting attack animation
        PrepareBow(weapon, isLeft);
        float half = StateManager.attacker.weapon.attackCooldown / 2f;
        Vector3 bowStart = weapon.sprite.localPosition;
        Vector3 bowDraw = bowStart + (isLeft ? new Vector3(-0.05f, 0f, 0f) : new Vector3(0.05f, 0f, 0f));
        Vector3 projStart = weapon.spriteProj.localPosition;
        // The projectile target is fixed near the origin, 0.1 toward the bow's side.
        Vector3 target = isLeft ? new Vector3(-0.1f, 0, 0) : new Vector3(0.1f, 0, 0);
        Vector3 startScale = weapon.sprite.localScale;
        Vector3 drawScale = startScale * 1.075f;
        Quaternion startRot = weapon.sprite.localRotation;
        Quaternion drawRot = Quaternion.Euler(0f, 0f, isLeft ? -140 : 50);
        weapon.SetSpriteVisible(true);
        weapon.SetProjectileVisible(true);
        //bow sfx   
         AudioManager.Play(StateManager.attacker.weapon.attackSFX.clip, AudioType.Gameplay,StateManager.attacker.weapon.attackSFX.volume, false, RandomPitch.Low, StateManager.attacker.weapon.attackSFX.priority, true);
        //lerp projectile to enemy 1st half
        float counter =  0f;
        while (counter < half)
        {
            if (weapon.mob == null)
            {
                yield break;
            }
            counter += Time.deltaTime;
            float t = counter / half;
            weapon.sprite.localPosition = Vector3.Lerp(bowStart, bowDraw, t);
            weapon.sprite.localScale = Vector3.Lerp(startScale, drawScale, t);
            weapon.sprite.localRotation = Quaternion.Lerp(startRot, drawRot, t);
            weapon.spriteProj.localPosition = Vector3.Lerp(projStart, target, t);
            yield return null;
        }
        //start of 2nd half of the animation, callback attack, hide projectile and return weapon back to start pos
        counter =  0f;
        // Between the halves the projectile hides, the hit sound plays and damage is dealt once,
        // before the release loop runs.
        weapon.SetProjectileVisible(false);
        AudioManager.Play(StateManager.attacker.weapon.hitSFX.clip, AudioType.Gameplay, StateManager.attacker.weapon.hitSFX.volume, false, RandomPitch.Low, StateManager.attacker.weapon.hitSFX.priority, true); //hit sfx   
        StateManager.attacker.GiveDamage(StateManager.attacker, weapon.mob); //give damage
        while (counter < half)
        {
            if (weapon.mob == null)
            {
                yield break;
            }
            counter += Time.deltaTime;
            float t = counter / half;
            weapon.sprite.localPosition = Vector3.Lerp(bowDraw, bowStart, t);
            weapon.sprite.localScale = Vector3.Lerp(drawScale, startScale, t);
            weapon.sprite.localRotation = Quaternion.Lerp(drawRot, startRot, t);
            yield return null;
        }
        //reset t ransform, hide weapon sprite, then ready weapon animator to be put in the pool
        weapon.sprite.localPosition = bowStart;
        weapon.sprite.localScale = startScale;
        weapon.sprite.localRotation = startRot;
        weapon.SetSpriteVisible(false);
    }

    //<--Sword-->
    public void PrepareSword(WeaponAnimator weapon, bool isLeft)
    {
        // The sword rests 0.175 out and 0.15 down, turned ±25 degrees about y depending on the
        // side.
        weapon.sprite.localPosition = isLeft ? new Vector3(-0.175f, -0.15f, 0) : new Vector3(0.175f, -0.15f, 0);
        weapon.sprite.localRotation = Quaternion.Euler(0f, isLeft ? 25 : -25, 0f);
    }
    /// <summary>
    /// Coroutine form of the sword: swing, then a WaitForSeconds hold with both sounds and damage
    /// at its start, then the swing back.
    /// </summary>
    public IEnumerator SwordAnimCR(WeaponAnimator weapon, bool isLeft) //sword attack animatione
    {
        //set up instant parameters variables before starting attack animation
        PrepareSword(weapon, isLeft);
        float half = StateManager.attacker.weapon.attackCooldown * 0.45f;
        float pause = StateManager.attacker.weapon.attackCooldown * 0.1f;
        Quaternion startRot = weapon.sprite.localRotation;
        Quaternion targetRot = Quaternion.Euler(0f, 0f, isLeft ? -80 : 80);
        Vector3 startPos = weapon.sprite.localPosition;
        Vector3 targetPos = startPos + (isLeft ? new Vector3(0.08f, 0.03f, 0f) : new Vector3(-0.08f, 0.03f, 0f));
        weapon.SetSpriteVisible(true);
        //lerp swords rotation to enemy 1st half
        float counter =  0f;
        while (counter < half)
        {
            if (weapon.mob == null)
            {
                yield break;
            }
            counter += Time.deltaTime;
            float t = counter / half;
            weapon.sprite.localRotation = Quaternion.Lerp(startRot, targetRot, t);
            weapon.sprite.localPosition = Vector3.Lerp(startPos, targetPos, t);
            yield return null;
        }
        if (weapon.mob == null)
        {
            yield break;
        }
        AudioManager.Play(StateManager.attacker.weapon.attackSFX.clip, AudioType.Gameplay, StateManager.attacker.weapon.attackSFX.volume, false, RandomPitch.None, StateManager.attacker.weapon.attackSFX.priority, true); //attack sfx   
        AudioManager.Play(StateManager.attacker.weapon.hitSFX.clip, AudioType.Gameplay, StateManager.attacker.weapon.hitSFX.volume, false, RandomPitch.None, StateManager.attacker.weapon.hitSFX.priority, true); //hit sfx   
        StateManager.attacker.GiveDamage(StateManager.attacker, weapon.mob); //give damage
        yield return new WaitForSeconds(pause);
        //lerp swords rotation back to start pos
        counter = 0f;
        while (counter < half)
        {
            if (weapon.mob == null)
            {
                yield break;
            }
            counter += Time.deltaTime;
            float t = counter / half;
            weapon.sprite.localRotation = Quaternion.Lerp(targetRot, startRot, t);
            weapon.sprite.localPosition = Vector3.Lerp(targetPos, startPos, t);
            yield return null;
        }
        // Position is snapped; rotation is left to the last lerp, whose clamped t has reached 1.
        weapon.sprite.localPosition = startPos;
        //ready weapon animator to be put in the pool
        weapon.SetSpriteVisible(false);
    }

    //<--Axe-->
    public void PrepareAxe(WeaponAnimator weapon, bool isLeft)
    {
        // The axe rests 0.18 out and 0.12 down, mirrored on the right by a 180-degree turn about
        // y.
        weapon.sprite.localPosition = isLeft ? new Vector3(-0.18f, -0.12f, 0) : new Vector3(0.18f, -0.12f, 0);
        weapon.sprite.localRotation = Quaternion.Euler(0f, isLeft ? 0 : 180, 0f);
    }
    /// <summary>
    /// Coroutine form of the axe: rotation only, z to -80, a hold, then back, with the attack sound
    /// and damage at the strike.
    /// </summary>
    public IEnumerator AxeAnimCR(WeaponAnimator weapon, bool isLeft) //axe attack animation
    {
        //set up instant parameters variables before starting attack animation
        PrepareAxe(weapon, isLeft);
        float half = StateManager.attacker.weapon.attackCooldown * 0.45f;
        float pause = StateManager.attacker.weapon.attackCooldown * 0.1f;
        Quaternion startRot = weapon.sprite.localRotation;
        Vector3 local = weapon.sprite.localEulerAngles;
        Quaternion targetRot = Quaternion.Euler(local.x, local.y, -80f);
        weapon.SetSpriteVisible(true);
        //lerp weapon rotation to enemy 1st half
        float counter =  0f;
        while (counter < half)
        {
            if (weapon.mob == null)
            {
                yield break;
            }
            counter += Time.deltaTime;
            float t = counter / half;
            weapon.sprite.localRotation = Quaternion.Lerp(startRot, targetRot, t);
            yield return null;
        }
        if (weapon.mob == null)
        {
            yield break;
        }
        AudioManager.Play(StateManager.attacker.weapon.attackSFX.clip, AudioType.Gameplay, StateManager.attacker.weapon.attackSFX.volume, false, RandomPitch.None, StateManager.attacker.weapon.attackSFX.priority, true); //attack sfx   
        StateManager.attacker.GiveDamage(StateManager.attacker, weapon.mob); //give damage
        yield return new WaitForSeconds(pause);
        //lerp weapon rotation back to start pos
        counter = 0f;
        while (counter < half)
        {
            if (weapon.mob == null)
            {
                yield break;
            }
            counter += Time.deltaTime;
            float t = counter / half;
            weapon.sprite.localRotation = Quaternion.Lerp(targetRot, startRot, t);
            yield return null;
        }
        //ready weapon animator to be put in the pool
        weapon.SetSpriteVisible(false);
    }
    //<--Staff-->
    public void PrepareStaff(WeaponAnimator weapon, bool isLeft)
    {
        // The staff rests 0.45 out and 0.05 down, tilted 75 degrees on the left and upright on the
        // right; its projectile starts 0.15 above it.
        weapon.sprite.localPosition = isLeft ? new Vector3(-0.45f, -0.05f, 0) : new Vector3(0.45f, -0.05f, 0);
        weapon.sprite.localRotation = Quaternion.Euler(0f, 0f,isLeft ? 75 : 0);
        weapon.spriteProj.localPosition = weapon.sprite.localPosition;
        weapon.spriteProj.localPosition += new Vector3(0f, 0.15f, 0f);
    }

    /// <summary>
    /// Builds a three-phase staff cast in which each phase lasts a third of the cooldown, floored
    /// at 0.01 s; a cooldown of 0.9 s gives 0.3 s per phase. The attack sound plays now, and damage
    /// comes at the end of the second phase.
    /// </summary>
    void StartStaffAnimation(WeaponAnimator weapon, bool isLeft)
    {
        if (weapon == null ||
            weapon.sprite == null ||
            weapon.spriteProj == null ||
            StateManager.attacker?.weapon == null)
        {
            return;
        }

        PrepareStaff(weapon, isLeft);
        float phaseDuration = Mathf.Max(0.01f, StateManager.attacker.weapon.attackCooldown / 3f);
        // Read after PrepareStaff, so the projectile's fly-in starts from the freshly placed point
        // above the staff.
        Vector3 projStart = weapon.spriteProj.localPosition;
        Quaternion start = weapon.sprite.localRotation;
        Quaternion target = Quaternion.Euler(0f, 0f, isLeft ? 45 : 30);
        Quaternion target2 = Quaternion.Euler(0f, 0f, isLeft ? 0 : 60);
        Vector3 cachedScale = weapon.spriteProj.localScale;
        // The projectile appears at 85 percent of its scale and grows back to the cached size
        // during phase 1.
        Vector3 castScale = cachedScale * 0.85f;
        weapon.SetSpriteVisible(true);
        // The glow is optional; when present it stays shown until the record is removed.
        if (weapon.glowSprite != null)
        {
            weapon.SetGlowVisible(true);
        }

        // The staff plays its attack sound at the start of the cast with RandomPitch.Low, as the
        // bow does.
        AudioManager.Play(
            StateManager.attacker.weapon.attackSFX.clip,
            AudioType.Gameplay,
            StateManager.attacker.weapon.attackSFX.volume,
            false,
            RandomPitch.Low,
            StateManager.attacker.weapon.attackSFX.priority,
            true);

        activeStaffAnimations.Add(new StaffAnimation
        {
            Weapon = weapon,
            ProjectileStartPosition = projStart,
            ProjectileStartScale = cachedScale,
            ProjectileCastScale = castScale,
            StartRotation = start,
            FirstTargetRotation = target,
            SecondTargetRotation = target2,
            PhaseDuration = phaseDuration,
            Elapsed = 0f,
            Phase = 0
        });
    }

    /// <summary>
    /// Uses the same backward walk, write-back and index clamping as UpdateWeaponAnimations, with
    /// the phase logic written inline. PhaseDuration is already at least 0.01, so the division here
    /// is direct.
    /// </summary>
    void UpdateStaffAnimations(float deltaTime)
    {
        for (int i = activeStaffAnimations.Count - 1; i >= 0; i--)
        {
            if (i >= activeStaffAnimations.Count)
            {
                i = activeStaffAnimations.Count - 1;
                continue;
            }

            StaffAnimation animation = activeStaffAnimations[i];
            WeaponAnimator weapon = animation.Weapon;
            if (!IsStaffAnimationValid(weapon))
            {
                RemoveStaffAnimationAt(i, true);
                i = Mathf.Min(i, activeStaffAnimations.Count);
                continue;
            }

            animation.Elapsed += deltaTime;
            // All three phases share PhaseDuration, so one normalized value serves whichever phase
            // is current.
            float normalized = Mathf.Clamp01(animation.Elapsed / animation.PhaseDuration);

            if (animation.Phase == 0)
            {
                weapon.sprite.localRotation = Quaternion.Lerp(
                    animation.StartRotation,
                    animation.FirstTargetRotation,
                    normalized);

                if (normalized < 1f)
                {
                    activeStaffAnimations[i] = animation;
                    // The early continue skips the clamp at the bottom of the loop. No removal can
                    // have happened on this path, so the loop's own decrement is enough.
                    continue;
                }

                // At the end of phase 0 the projectile appears at cast scale and its animator, if
                // any, plays. The record is written back only if slot i still holds this weapon.
                weapon.SetProjectileVisible(true);
                weapon.SpriteProjectileAnimator?.PassivePlay();
                weapon.spriteProj.localScale = animation.ProjectileCastScale;
                animation.Phase = 1;
                animation.Elapsed = 0f;
                if (IsStaffAnimationStillAt(i, weapon))
                {
                    activeStaffAnimations[i] = animation;
                }
            }
            else if (animation.Phase == 1)
            {
                weapon.sprite.localRotation = Quaternion.Lerp(
                    animation.FirstTargetRotation,
                    animation.SecondTargetRotation,
                    normalized);
                // The projectile flies from above the staff to the origin while growing from cast
                // scale back to its start scale.
                weapon.spriteProj.localPosition = Vector3.Lerp(
                    animation.ProjectileStartPosition,
                    Vector3.zero,
                    normalized);
                weapon.spriteProj.localScale = Vector3.Lerp(
                    animation.ProjectileCastScale,
                    animation.ProjectileStartScale,
                    normalized);

                if (normalized < 1f)
                {
                    activeStaffAnimations[i] = animation;
                    continue;
                }

                // The projectile hides on impact; the sound and damage are checked separately
                // against the weapon data before they run.
                weapon.SetProjectileVisible(false);
                animation.Phase = 2;
                animation.Elapsed = 0f;
                if (StateManager.attacker?.weapon != null)
                {
                    AudioManager.Play(
                        StateManager.attacker.weapon.hitSFX.clip,
                        AudioType.Gameplay,
                        StateManager.attacker.weapon.hitSFX.volume,
                        false,
                        RandomPitch.Low,
                        StateManager.attacker.weapon.hitSFX.priority,
                        true);
                    StateManager.attacker.GiveDamage(StateManager.attacker, weapon.mob);
                }
                // GiveDamage can set off cancels that reorder the list, so the record is written
                // back only if slot i still holds this weapon.
                if (IsStaffAnimationStillAt(i, weapon))
                {
                    activeStaffAnimations[i] = animation;
                }
            }
            else
            {
                // Phase 2 only swings the staff back to its start rotation.
                weapon.sprite.localRotation = Quaternion.Lerp(
                    animation.SecondTargetRotation,
                    animation.StartRotation,
                    normalized);

                if (normalized < 1f)
                {
                    activeStaffAnimations[i] = animation;
                    continue;
                }

                // The last phase ends by removing the record, which hides the glow, projectile and
                // sprite.
                RemoveStaffAnimationAt(i, true);
            }

            // Clamps i after any removals, as the weapon loop does.
            i = Mathf.Min(i, activeStaffAnimations.Count);
        }
    }

    /// <summary>
    /// Like IsWeaponAnimationValid, but this also requires the projectile transform, which phases 0
    /// and 1 touch.
    /// </summary>
    static bool IsStaffAnimationValid(WeaponAnimator weapon)
    {
        return weapon != null &&
               weapon.mob != null &&
               StateManager.attacker?.weapon != null &&
               weapon.gameObject.activeInHierarchy &&
               weapon.sprite != null &&
               weapon.spriteProj != null;
    }

    bool IsStaffAnimationStillAt(int index, WeaponAnimator weapon)
    {
        return index >= 0 &&
               index < activeStaffAnimations.Count &&
               activeStaffAnimations[index].Weapon == weapon;
    }

    /// <summary>
    /// Walks backwards and removes every staff record for this weapon.
    /// </summary>
    void CancelStaffAnimation(WeaponAnimator weapon, bool hideVisuals)
    {
        for (int i = activeStaffAnimations.Count - 1; i >= 0; i--)
        {
            if (activeStaffAnimations[i].Weapon == weapon)
            {
                RemoveStaffAnimationAt(i, hideVisuals);
            }
        }
    }

    /// <summary>
    /// Removes by swapping with the last entry. Hiding also covers the glow sprite, and no scale or
    /// pose is restored.
    /// </summary>
    void RemoveStaffAnimationAt(int index, bool hideVisuals)
    {
        if (index < 0 || index >= activeStaffAnimations.Count)
        {
            return;
        }

        WeaponAnimator weapon = activeStaffAnimations[index].Weapon;
        int lastIndex = activeStaffAnimations.Count - 1;
        activeStaffAnimations[index] = activeStaffAnimations[lastIndex];
        activeStaffAnimations.RemoveAt(lastIndex);

        if (!hideVisuals || weapon == null)
        {
            return;
        }

        if (weapon.glowSprite != null)
        {
            weapon.SetGlowVisible(false);
        }
        if (weapon.spriteProj != null)
        {
            weapon.SetProjectileVisible(false);
        }
        if (weapon.sprite != null)
        {
            weapon.SetSpriteVisible(false);
        }
    }

    /// <summary>
    /// Runs on destroy, hiding each staff weapon as its record goes.
    /// </summary>
    void ClearStaffAnimations()
    {
        for (int i = activeStaffAnimations.Count - 1; i >= 0; i--)
        {
            RemoveStaffAnimationAt(i, true);
        }
    }
    //<--Spear-->
    public void PrepareSpear(WeaponAnimator weapon, bool isLeft)
    {
        // The spear rests 0.28 out and 0.015 down with a 5-degree z tilt, mirrored on the right by
        // a turn about y.
        weapon.sprite.localPosition = isLeft ? new Vector3(-0.28f, -0.015f, 0) : new Vector3(0.28f, -0.015f, 0);
        weapon.sprite.localRotation = Quaternion.Euler(0f, isLeft ? 0 : 180, 5f);
    }
    /// <summary>
    /// Coroutine form of the spear, with the same four timings as AdvanceSpear; the squash at the
    /// tip is a pair of chained DOScale tweens over the pause.
    /// </summary>
    public IEnumerator SpearAnimCR(WeaponAnimator weapon, bool isLeft) //spear attack animation
    {
        //set up instant parameters variables before starting attack animation
        PrepareSpear(weapon, isLeft);
        float anticipation = StateManager.attacker.weapon.attackCooldown * 0.2f;
        float thrust = StateManager.attacker.weapon.attackCooldown * 0.275f;
        float pause = StateManager.attacker.weapon.attackCooldown * 0.15f;
        float retract = StateManager.attacker.weapon.attackCooldown * 0.375f;
        Vector3 start = weapon.sprite.localPosition;
        Vector3 windup = start + (isLeft ? new Vector3(-0.045f, -0.01f, 0f) : new Vector3(0.045f, -0.01f, 0f));
        Vector3 target = start + (isLeft ? new Vector3(0.325f, 0.015f, 0f) : new Vector3(-0.325f, 0.015f, 0f));
        weapon.SetSpriteVisible(true);
        float counter =  0f;
        while (counter < anticipation)
        {
            if (weapon.mob == null)
            {
                yield break;
            }
            counter += Time.deltaTime;
            float t = counter / anticipation;
            weapon.sprite.localPosition = Vector3.Lerp(start, windup, t);
            yield return null;
        }
        counter = 0f;
        while (counter < thrust)
        {
            if (weapon.mob == null)
            {
                yield break;
            }
            counter += Time.deltaTime;
            float t = counter / thrust;
            weapon.sprite.localPosition = Vector3.Lerp(windup, target, t);
            yield return null;
        }
        if (weapon.mob == null)
        {
            yield break;
        }
        AudioManager.Play(StateManager.attacker.weapon.attackSFX.clip, AudioType.Gameplay, StateManager.attacker.weapon.attackSFX.volume, false, RandomPitch.None, StateManager.attacker.weapon.attackSFX.priority, true); //attack sfx   
        StateManager.attacker.GiveDamage(StateManager.attacker, weapon.mob); //give damage
        var cachedScale = weapon.sprite.localScale;
        float halfPause = pause * 0.5f;
        // Squashes to 0.9 over half the pause, then OnComplete eases back over the other half with
        // the overshooting OutBack curve.
        weapon.sprite.DOScale(cachedScale * 0.9f, halfPause).SetEase(Ease.InOutCubic).OnComplete(() => { weapon.sprite.DOScale(cachedScale, halfPause).SetEase(Ease.OutBack); });
        yield return new WaitForSeconds(pause);
        AudioManager.Play(StateManager.attacker.weapon.hitSFX.clip, AudioType.Gameplay, StateManager.attacker.weapon.hitSFX.volume, false, RandomPitch.None, StateManager.attacker.weapon.hitSFX.priority, true); //hit sfx   
        // Killing and resetting ensures the scale returns to cachedScale, even if the chained
        // tweens have not finished when the wait ends.
        DOTween.Kill(weapon.sprite);
        weapon.sprite.localScale = cachedScale;
        counter = 0f;
        while (counter < retract)
        {
            if (weapon.mob == null)
            {
                yield break;
            }
            counter += Time.deltaTime;
            float t = counter / retract;
            weapon.sprite.localPosition = Vector3.Lerp(target, start, t);
            yield return null;
        }
        // Ends at the origin, as AdvanceSpear does.
        weapon.sprite.localPosition = Vector3.zero;
        //ready weapon animator to be put in the pool
        weapon.SetSpriteVisible(false);
    }

    //<--Hammer-->
    public void PrepareHammer(WeaponAnimator weapon, bool isLeft)
    {
        // The hammer rests 0.2 out and 0.05 down, turned ±45 degrees about y.
        weapon.sprite.localPosition = isLeft ? new Vector3(-0.2f, -0.05f, 0) : new Vector3(0.2f, -0.05f, 0);
        weapon.sprite.localRotation = Quaternion.Euler(0f, isLeft ? 45 : -45, 0f);
    }
    /// <summary>
    /// Coroutine form of the hammer: swing to ±70, a DOScale pulse to 1.125 and back over the
    /// pause, then the swing back, with the attack sound and damage at the strike.
    /// </summary>
    public IEnumerator HammerAnimCR(WeaponAnimator weapon, bool isLeft) //hammer attack animation
    {
        //set up instant parameters variables before starting attack animation
        PrepareHammer(weapon, isLeft);
        float half = StateManager.attacker.weapon.attackCooldown * 0.425f;
        float pause = StateManager.attacker.weapon.attackCooldown * 0.15f;
        Quaternion startRot = weapon.sprite.localRotation;
        Quaternion targetRot = Quaternion.Euler(0f, 0f, isLeft ? -70 : 70);
        weapon.SetSpriteVisible(true);
        //lerp weapon rotation: start 1st half
        float counter = 0f;
        while (counter < half)
        {
            if (weapon.mob == null)
            {
                yield break;
            }
            counter += Time.deltaTime;
            float t = counter / half;
            weapon.sprite.localRotation = Quaternion.Lerp(startRot, targetRot, t);
            yield return null;
        }
        if (weapon.mob == null)
        {
            yield break;
        }
        AudioManager.Play(StateManager.attacker.weapon.attackSFX.clip, AudioType.Gameplay, StateManager.attacker.weapon.attackSFX.volume, false, RandomPitch.None, StateManager.attacker.weapon.attackSFX.priority, true); //attack sfx   
        StateManager.attacker.GiveDamage(StateManager.attacker, weapon.mob); //give damage
        var cachedScale = weapon.sprite.localScale;
        float halfPause = pause * 0.5f;
        weapon.sprite.DOScale(cachedScale * 1.125f, halfPause).SetEase(Ease.InOutCubic).OnComplete(() => { weapon.sprite.DOScale(cachedScale, halfPause).SetEase(Ease.OutBack); });
        yield return new WaitForSeconds(pause);
        //lerp weapon rotation: end of 2nd half
        DOTween.Kill(weapon.sprite);
        weapon.sprite.localScale = cachedScale;
        counter = 0f;
        while (counter < half)
        {
            if (weapon.mob == null)
            {
                yield break;
            }
            counter += Time.deltaTime;
            float t = counter / half;
            weapon.sprite.localRotation = Quaternion.Lerp(targetRot, startRot, t);
            yield return null;
        }
        //ready weapon animator to be put in the pool
        weapon.SetSpriteVisible(false);
    }

    //<--Greataxe-->
    public void PrepareGreataxe(WeaponAnimator weapon, bool isLeft)
    {
        // The greataxe rests 0.24 out and 0.18 down, tilted ±60 degrees about z.
        weapon.sprite.localPosition = isLeft ? new Vector3(-0.24f, -0.18f, 0) : new Vector3(0.24f, -0.18f, 0);
        weapon.sprite.localRotation = Quaternion.Euler(0f, 0f,isLeft ? 60 : -60);
    }
    /// <summary>
    /// Coroutine form of the greataxe: like AxeAnimCR, but the z target is ±75 depending on the
    /// side and the hold lasts 12 percent of the cooldown.
    /// </summary>
    public IEnumerator GreataxeAnimCR(WeaponAnimator weapon, bool isLeft) //greataxe attack animation
    {
        //set up instant parameters variables before starting attack animation
        PrepareGreataxe(weapon, isLeft);
        float half = StateManager.attacker.weapon.attackCooldown * 0.44f;
        float pause = StateManager.attacker.weapon.attackCooldown * 0.12f;
        Quaternion startRot = weapon.sprite.localRotation;
        Vector3 local = weapon.sprite.localEulerAngles;
        Quaternion targetRot = Quaternion.Euler(local.x, local.y, isLeft ? -75 : 75);
        weapon.SetSpriteVisible(true);
        //lerp weapon rotation: start 1st half
        float counter =  0f;
        while (counter < half)
        {
            if (weapon.mob == null)
            {
                yield break;
            }
            counter += Time.deltaTime;
            float t = counter / half;
            weapon.sprite.localRotation = Quaternion.Lerp(startRot, targetRot, t);
            yield return null;
        }
        if (weapon.mob == null)
        {
            yield break;
        }
        AudioManager.Play(StateManager.attacker.weapon.attackSFX.clip, AudioType.Gameplay, StateManager.attacker.weapon.attackSFX.volume, false, RandomPitch.None, StateManager.attacker.weapon.attackSFX.priority, true); //attack sfx   
        StateManager.attacker.GiveDamage(StateManager.attacker, weapon.mob); //give damage
        yield return new WaitForSeconds(pause);
        //lerp weapon rotation: end of 2nd half
        counter = 0f;
        while (counter < half)
        {
            if (weapon.mob == null)
            {
                yield break;
            }
            counter += Time.deltaTime;
            float t = counter / half;
            weapon.sprite.localRotation = Quaternion.Lerp(targetRot, startRot, t);
            yield return null;
        }
        //ready weapon animator to be put in the pool
        weapon.SetSpriteVisible(false);
    }
}
