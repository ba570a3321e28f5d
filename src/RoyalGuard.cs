/*
 * Temporary summoned fighter owned by a Crusader. The owner spawns it and calls Init with itself
 * and a lifetime before Start runs. Start then either deletes it at once outside looting, or gives
 * it the guard weapon with damage scaled from the owner, scales it in and starts a lifetime timer.
 * Session end, looting done, mob clearing or a non-Play game state end it early. Despawn runs a
 * single death sequence: it releases the guard from its owner's list, disables hitting, plays the
 * death animation and then deletes the object. Damage the guard deals is credited to the owner.
 */
using System.Collections;
using DG.Tweening;
using UnityEngine;

public class RoyalGuard : MeleeHero
{
    /// <summary>
    /// An owner weapon damage of 20 gives the guard 9. Results below 1 are raised to 1.
    /// </summary>
    private const float OwnerDamageMultiplier = 0.45f;

    [SerializeField] private float spawnAnimationDuration = 0.15f;
    [Header("Royal Guard")]
    [SerializeField] private WeaponData royalGuardWeapon;
    [SerializeField] private float fallbackDeathDuration = 0.5f;
    [SerializeField] private float deathRemoveDelay = 0.2f;

    //========PRIVATE=========
    private float lifetime;
    private Coroutine lifetimeCoroutine;
    private Vector3 originalScale;
    /// <summary>
    /// Set at the start of DespawnCR and never cleared. It turns Despawn, Hit and GiveDamage into
    /// no-ops and lets the owner's cleanup drop this guard.
    /// </summary>
    private bool isDespawning;

    public Crusader Owner { get; private set; }
    public bool IsDespawning => isDespawning;

    public void Init(Crusader owner, float duration)
    {
        Owner = owner;
        lifetime = duration;
    }

    protected override void Start()
    {
        // base.Start is not called, so the guard is never registered in MeleeHero's melee and
        // damage hero collections. OnDestroy likewise does not call base.
        GameEvents.GameplayEvents.SessionEnded += OnSessionEnd;
        GameEvents.GameplayEvents.LootingDone += OnSessionEnd;
        GameEvents.GameplayEvents.ClearMobs += Delete;
        GameEvents.GameStateChanged += OnGameStateChanged;
        GameEvents.CombatEvents.MobDied += OnMobDied;
        GameEvents.CombatEvents.ChestDestroyed += OnMobDied;

        if (!SessionManager.IsLootingActive)
        {
            Delete();
            return;
        }

        // ApplyWeaponOverride reads Owner, so Init must already have been called by this point.
        ApplyWeaponOverride();
        ConfigureHitCollider();
        InitialParameters();
        SetHeroStateToIdle();
        PlaySpawnAnimation();
        StartLifetime();
    }

    /// <summary>
    /// Empty overrides keep the base session-start and level-up behavior from running on a guard.
    /// </summary>
    public override void OnSessionStart()
    {
    }

    public override void OnLevelUp()
    {
    }

    public override void OnSessionEnd()
    {
        Despawn();
    }

    public void Despawn()
    {
        if (isDespawning)
        {
            return;
        }

        // A running lifetime timer is stopped first. The same field then holds the despawn
        // coroutine, so OnDestroy can stop whichever one is active.
        if (lifetimeCoroutine != null)
        {
            StopCoroutine(lifetimeCoroutine);
            lifetimeCoroutine = null;
        }

        lifetimeCoroutine = StartCoroutine(DespawnCR());
    }

    public override void Hit()
    {
        if (isDespawning)
        {
            return;
        }

        // The collider may be unassigned on the prefab. One more lazy lookup is tried, and if that
        // finds nothing the hit is skipped.
        if (hitCollider == null)
        {
            ConfigureHitCollider();
            if (hitCollider == null)
            {
                return;
            }
        }

        AudioManager.Play(weapon.hitSFX.clip, AudioType.Gameplay, weapon.hitSFX.volume, false, RandomPitch.Low, weapon.hitSFX.priority);

        hitCollider.Play(moveDirection);
    }

    public override void GiveDamage(Attacker attacker, IDamagable damagable)
    {
        if (isDespawning)
        {
            return;
        }

        if (damagable == null)
        {
            return;
        }

        // When Owner is set, the Crusader is the attacker passed to the target and to HeroDamage,
        // so the damage is credited to it rather than to the guard.
        Hero owner = this;
        if (Owner != null)
        {
            owner = Owner;
        }
        // The critical roll uses the guard's current weapon, which ApplyWeaponOverride replaces
        // when royalGuardWeapon is assigned.
        bool isCritical = Random.Range(0f, 1f) <= weapon.criticalChance;
        int damage = CalculateDamage(isCritical);

        damagable.GetDamage(owner, damage, isCritical);

        GameEvents.CombatEvents.HeroDamage?.Invoke(owner, damage);
    }

    protected override void OnDestroy()
    {
        // Kills the spawn scale tween so it does not keep running on a destroyed transform.
        transform.DOKill();

        if (lifetimeCoroutine != null)
        {
            StopCoroutine(lifetimeCoroutine);
            lifetimeCoroutine = null;
        }

        GameEvents.GameplayEvents.SessionEnded -= OnSessionEnd;
        GameEvents.GameplayEvents.LootingDone -= OnSessionEnd;
        GameEvents.GameplayEvents.ClearMobs -= Delete;
        GameEvents.GameStateChanged -= OnGameStateChanged;
        GameEvents.CombatEvents.MobDied -= OnMobDied;
        GameEvents.CombatEvents.ChestDestroyed -= OnMobDied;
    }

    private void OnGameStateChanged(GameState state)
    {
        if (state != GameState.Play)
        {
            Despawn();
        }
    }

    private void PlaySpawnAnimation()
    {
        originalScale = transform.localScale;
        transform.localScale = Vector3.zero;

        transform.DOScale(originalScale, spawnAnimationDuration)
            .SetEase(Ease.OutBack);
    }

    private void ApplyWeaponOverride()
    {
        if (royalGuardWeapon == null)
        {
            return;
        }

        SetWeapon(royalGuardWeapon.Clone());
        // The sound entries are assigned explicitly from the source asset after SetWeapon.
        weapon.attackSFX = royalGuardWeapon.attackSFX;
        weapon.hitSFX = royalGuardWeapon.hitSFX;

        if (Owner != null)
        {
            weapon.damage = Mathf.Max(1f, Owner.weapon.damage * OwnerDamageMultiplier);
        }
    }

    private void ConfigureHitCollider()
    {
        if (hitCollider == null)
        {
            // The lookup includes inactive children.
            hitCollider = GetComponentInChildren<MeleeCollider>(true);
        }

        if (hitCollider == null)
        {
            return;
        }

        hitCollider.owner = this;
    }

    private void StartLifetime()
    {
        // A lifetime of zero or less, including the default 0 when Init was never called, deletes
        // the guard at once without the death animation.
        if (lifetime <= 0f)
        {
            Delete();
            return;
        }

        lifetimeCoroutine = StartCoroutine(LifetimeCR());
    }

    private IEnumerator LifetimeCR()
    {
        yield return new WaitForSeconds(lifetime);
        // The timer is over, so its handle is cleared, and the despawn sequence then runs inside
        // this same coroutine.
        lifetimeCoroutine = null;
        yield return DespawnCR();
    }

    private IEnumerator DespawnCR()
    {
        if (isDespawning)
        {
            yield break;
        }

        isDespawning = true;
        // Removes this guard from the owner's list right away so its slot is free for new spawns.
        Owner?.ReleaseRoyalGuard(this);
        currentState = UnitState.Die;

        if (floatingReference != null)
        {
            floatingReference.SetActive(false);
        }

        if (hitCollider != null && hitCollider.col != null)
        {
            // Disabling the collider stops the dying guard from dealing further hits.
            hitCollider.col.enabled = false;
        }

        animator.PlayAndHold(AnimationType.Die, moveDirection);

        float deathDuration = animator.GetAnimationDuration(AnimationType.Die);
        // A 0.6 s death clip waits 0.8 s in total. Without a clip duration, the wait is
        // fallbackDeathDuration plus deathRemoveDelay, 0.7 s by default.
        yield return new WaitForSeconds((deathDuration > 0f ? deathDuration : fallbackDeathDuration) + deathRemoveDelay);

        Delete();
    }

}
