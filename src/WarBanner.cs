/*
 * Timed area-damage object placed by a Crusader. Init stores the owner and the duration and
 * subscribes to the session and state events that can end it early. During looting it also sets
 * the draw order, starts a looping sound and begins the damage ticks. Each tick hits living
 * enemies within the radius for a share of the owner's weapon damage, credited to the owner, until
 * the duration runs out. Despawn then stops the ticks and the sound and destroys the object.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class WarBanner : MonoBehaviour
{
    [Header("War Banner")]
    [SerializeField, Min(0.05f)] private float radius = 1f;
    [SerializeField, Min(0.05f)] private float tickInterval = 0.5f;
    /// <summary>
    /// Percent of the owner's weapon damage dealt per tick. A value of 25 on a damage of 20 gives 5
    /// per tick, and the result is never below 1.
    /// </summary>
    [SerializeField, Min(1f)] private float ownerDamagePercentage = 25f;

    [Header("References")]
    [SerializeField] private SpriteRenderer spriteRenderer;

    [Header("Audio")]
    [SerializeField] private SFX loopSFX;

    private Crusader owner;
    private readonly List<Mob> targets = new List<Mob>();
    private float duration;
    private Coroutine damageCoroutine;
    private AudioSource loopAudioSource;
    private bool isDespawning;

    public void Init(Crusader owner, float duration)
    {
        this.owner = owner;
        this.duration = duration;

        GameEvents.GameplayEvents.SessionEnded += Despawn;
        GameEvents.GameplayEvents.LootingDone += Despawn;
        GameEvents.GameplayEvents.ClearMobs += Despawn;
        GameEvents.GameStateChanged += OnGameStateChanged;

        if (!SessionManager.IsLootingActive)
        {
            Despawn();
            return;
        }

        UpdateSortingOrder();
        PlayLoopSFX();
        damageCoroutine = StartCoroutine(DamageCR());
    }

    private void Awake()
    {
        // Awake runs during Instantiate, before Crusader calls Init, so the renderer is found
        // before UpdateSortingOrder uses it.
        if (spriteRenderer == null)
        {
            spriteRenderer = GetComponentInChildren<SpriteRenderer>();
        }
    }

    private IEnumerator DamageCR()
    {
        float elapsed = 0f;
        var wait = new WaitForSeconds(tickInterval);

        // Damage is dealt at the start of each interval. A duration of 2 with an interval of 0.5
        // deals damage at 0, 0.5, 1 and 1.5 s, four ticks in all, and then despawns.
        while (elapsed < duration)
        {
            DamageNearbyMobs();
            yield return wait;
            elapsed += tickInterval;
        }

        damageCoroutine = null;
        Despawn();
    }

    private void DamageNearbyMobs()
    {
        // Without an owner weapon there is nothing to base the damage on, so the banner removes
        // itself.
        if (owner == null || owner.weapon == null)
        {
            Despawn();
            return;
        }

        // targets is reused as the result list for every query.
        Radar.GetEnemiesInRangeIsometric(transform.position, radius, targets);

        if (targets.Count == 0)
        {
            return;
        }

        int damage = Mathf.Max(1, Mathf.RoundToInt(owner.weapon.damage * ownerDamagePercentage / 100f));

        for (int i = 0; i < targets.Count; i++)
        {
            var target = targets[i];

            if (target == null || target.currentState == UnitState.Die)
            {
                continue;
            }

            owner.GiveDamage(owner, target, damage);
        }
    }

    public void Despawn()
    {
        if (isDespawning)
        {
            return;
        }

        // The flag is set first so that repeated calls from events or from the tick loop do
        // nothing.
        isDespawning = true;

        if (damageCoroutine != null)
        {
            StopCoroutine(damageCoroutine);
            damageCoroutine = null;
        }

        StopLoopSFX();
        // Destroy takes effect at the end of the frame. OnDestroy then calls StopLoopSFX again,
        // which does nothing because the source reference was already cleared.
        Destroy(gameObject);
    }

    private void OnDestroy()
    {
        StopLoopSFX();

        GameEvents.GameplayEvents.SessionEnded -= Despawn;
        GameEvents.GameplayEvents.LootingDone -= Despawn;
        GameEvents.GameplayEvents.ClearMobs -= Despawn;
        GameEvents.GameStateChanged -= OnGameStateChanged;
    }

    private void OnGameStateChanged(GameState state)
    {
        if (state != GameState.Play)
        {
            Despawn();
        }
    }

    private void PlayLoopSFX()
    {
        if (loopSFX.clip == null)
        {
            return;
        }

        loopAudioSource = AudioManager.Play(loopSFX.clip, AudioType.Gameplay, loopSFX.volume, true, RandomPitch.None, loopSFX.priority);
    }

    private void StopLoopSFX()
    {
        if (loopAudioSource == null)
        {
            return;
        }

        AudioManager.Instance.StopLoopSRC(loopAudioSource, 0.25f);
        loopAudioSource = null;
    }

    private void UpdateSortingOrder()
    {
        if (spriteRenderer == null)
        {
            return;
        }

        // Lower y draws in front: y = 1.5 gives order -150 and y = -0.5 gives 50. The order is set
        // only once, in Init.
        spriteRenderer.sortingOrder = -(int)(transform.position.y * 100f);
    }
}
