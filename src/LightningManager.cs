/*
 * Runs the lightning skill. When the game state becomes Play it reads the chance of a strike after
 * a kill and installs a clone of the lightning weapon; while a session is running, each mob death
 * rolls that chance and strikes a random enemy. Strikes can also be requested through a game event
 * that carries a position. A strike plays a pooled sprite animation whose Light2D fades up and
 * back down, and deals damage from the animation's callback. Session end and mob clearing stop
 * kill-triggered strikes, kill the light tweens and deactivate the pool.
 */
using System.Collections.Generic;
using System.Linq;
using DG.Tweening;
using UnityEngine;
using UnityEngine.Rendering.Universal;
using Utils.PlayerAbilities;

public class LightningManager : Attacker
{
    public PoolObject lightningPool;
    public float lightningSpawnChanceAfterKill;
    private bool isSpawnable;
    private Mob target;

    [SerializeField]
    private float lightningLightIntensity = 1f;

    void Start()
    {
        // The pool is built before any event is subscribed, because every strike takes its
        // animator from it.
        lightningPool.CreatePool(transform, false);
        GameEvents.GameStateChanged += Init;
        GameEvents.CombatEvents.MobDied += LightningSpawnControl;
        GameEvents.CombatEvents.LightningAttackRequested += LightningAttack;
        GameEvents.GameplayEvents.SessionStarted += Spawnable;
        GameEvents.GameplayEvents.SessionEnded += NotSpawnable;
        GameEvents.GameplayEvents.SessionEnded += Cleanup;
        GameEvents.GameplayEvents.ClearMobs += Cleanup;
    }

    private void OnDestroy()
    {
        GameEvents.GameStateChanged -= Init;
        GameEvents.CombatEvents.MobDied -= LightningSpawnControl;
        GameEvents.CombatEvents.LightningAttackRequested -= LightningAttack;
        GameEvents.GameplayEvents.SessionStarted -= Spawnable;
        GameEvents.GameplayEvents.SessionEnded -= NotSpawnable;
        GameEvents.GameplayEvents.SessionEnded -= Cleanup;
        GameEvents.GameplayEvents.ClearMobs -= Cleanup;
    }

    public void Init(GameState state)
    {
        if (state != GameState.Play)
        {
            return;
        }

        // Read again each time the state becomes Play, so a changed shared value takes effect on
        // the next run.
        lightningSpawnChanceAfterKill = StateManager.PlayerData.SharedValues.FirstOrDefault(x => x.type == SharedValueType.LightningSpawnChanceAfterKill).value;
        SetWeapon(StateManager.WeaponsData.skills.FirstOrDefault(x => x.weaponType == WeaponType.LightningSkill).Clone());
    }

    public override void SetWeapon(WeaponData weaponData)
    {
        base.SetWeapon(weaponData);
        // The sound comes from the shared skill entry of the same weapon type, and damage comes
        // from the current Lightning ability level.
        weapon.attackSFX = StateManager.WeaponsData.skills.FirstOrDefault(x => x.weaponType == weapon.weaponType).attackSFX;
        weapon.damage = PlayerAbilityType.Lightning.GetDamage();
    }

    public void Update()
    {
    }

    public void Spawnable()
    {
        isSpawnable = true;
    }

    public void NotSpawnable()
    {
        isSpawnable = false;
    }
    private void Cleanup()
    {
        // Kill-triggered strikes are switched off first, so no new strike takes an object from the
        // pool while it is being deactivated.
        NotSpawnable();

        var lights = lightningPool != null
            ? lightningPool.GetComponentsInChildren<Light2D>(true)
            : null;

        if (lights != null)
        {
            for (int i = 0; i < lights.Length; i++)
            {
                // Tweens created in PlayLightningLight target the light itself. Killing them stops
                // a running fade from changing the intensity of a pooled light after it is hidden.
                DOTween.Kill(lights[i]);
                lights[i].enabled = false;
            }
        }

        lightningPool?.DeactivatePool();
    }

    public void LightningSpawnControl(Mob mob)
    {
        if (!isSpawnable)
        {
            return;
        }

        // lightningSpawnChanceAfterKill is passed unchanged to KExtensions.PercentageLuck, and a
        // success strikes a random enemy.
        if (KExtensions.PercentageLuck(lightningSpawnChanceAfterKill))
        {
            LightningAttack();
        }
    }

    public void LightningAttack()
    {
        // With no enemy available the strike is dropped, and no sound or animation plays.
        target = Radar.GetRandomEnemy();
        if (target == null)
        {
            return;
        }
        LightningAttack(target.transform.position);
    }

    public void LightningAttack(Vector3 worldPos)
    {
        // Covers a strike requested before the Play state has installed a weapon. If Init still
        // leaves no weapon, the request is ignored.
        if (weapon == null)
        {
            Init(GameState.Play);
            if (weapon == null)
            {
                return;
            }
        }

        // Refreshed on every strike, so ability upgrades made during a session apply to the next
        // hit.
        weapon.damage = PlayerAbilityType.Lightning.GetDamage();

        // A new list for each strike, because the callback runs later and captures it. Overlapping
        // strikes therefore cannot overwrite each other's targets.
        List<Mob> hitMobs = new List<Mob>();
        AudioManager.Play(weapon.attackSFX.clip, AudioType.Gameplay, weapon.attackSFX.volume, false, RandomPitch.Medium, weapon.attackSFX.priority);
        ParticleSpriteAnimator lightning = lightningPool.GetObjFromPool<ParticleSpriteAnimator>();

        lightning.gameObject.SetActive(true);
        PlayLightningLight(lightning);
        // Enemies are gathered inside the callback, so hits depend on who stands within range when
        // the animator calls it, not when the strike was requested.
        lightning.Play(worldPos, 2, () =>
        {
            Radar.GetEnemiesInRangeSkill(worldPos, 1f, hitMobs);
            GridManager.Instance?.ShakeTiles(0.2f, 0.025f);

            for (int i = 0; i < hitMobs.Count; i++)
            {
                GiveDamage(this, hitMobs[i]);
            }
        });
    }

    private void PlayLightningLight(ParticleSpriteAnimator lightning)
    {
        var light = lightning.GetComponentInChildren<Light2D>(true);
        if (light == null)
        {
            return;
        }

        // Pooled lights are reused, so any fade left over from an earlier strike is killed before
        // the intensity is reset to 0.
        DOTween.Kill(light);
        light.enabled = true;
        light.intensity = 0f;

        // Example: a Duration of 0.6 gives 0.3s up to lightningLightIntensity and 0.3s back to 0,
        // after which the light is disabled. A Duration of 0 still gives 0.01s for each half.
        float halfDuration = Mathf.Max(0.01f, lightning.Duration * 0.5f);
        DOTween.To(
            () => light.intensity,
            x => light.intensity = x,
            lightningLightIntensity,
            halfDuration
        ).SetTarget(light)
         .OnComplete(() =>
         {
             DOTween.To(
                     () => light.intensity,
                     x => light.intensity = x,
                     0f,
                     halfDuration
                 )
                 .SetTarget(light)
                 .OnComplete(() =>
                 {
                     light.enabled = false;
                 });
         });
    }
}
