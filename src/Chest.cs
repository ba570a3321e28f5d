/*
 * Implements a breakable treasure chest as a Mob that only takes damage while looting or the
 * ending finale is active. Enabling resets tweens, shader values, scale, sorting order and HP from
 * chestType, then registers with MobRuntimeUpdateManager so ManagedUpdate can drive the delayed
 * death cleanup. Hits squash the sprite and flash shader floats through per-renderer
 * MaterialPropertyBlocks. Death disables the collider and plays a squash-and-close sequence. It
 * then raises ChestDestroyed, grants room XP, and drops coins or items weighted by enemy spawn
 * chances, and 0.75 seconds later hands over to the base death.
 */
using System;
using System.Collections.Generic;
using DG.Tweening;
using UnityEngine;
using Utils;
using Utils.Progression;
using Object = UnityEngine.Object;

public class Chest : Mob
{
    private const float WoodenChestHP = 50f;
    private const float GoldenChestHP = 100f;

    [Header("Chest")]
    public ChestType chestType;

    /// <summary>
    /// Number of rewards dropped: coins for a wooden chest, item rolls for a golden one;
    /// ChestManager sets it before activation.
    /// </summary>
    public int count = 0;
    public Transform spriteParent;
    public SpriteRenderer chest_Top;
    public SpriteRenderer chest_Bot;
    public SpriteRenderer chest_Shadow;
    /// <summary>
    /// One block per renderer, so the top, bottom and critical-shake values do not overwrite each
    /// other.
    /// </summary>
    private MaterialPropertyBlock chestTopProperties;
    private MaterialPropertyBlock chestBottomProperties;
    private MaterialPropertyBlock criticalHitProperties;
    private Tweener chestTopMaterialTween;
    private Tweener chestBottomMaterialTween;
    private Tweener criticalHitMaterialTween;

    protected override void OnEnable()
    {
        ConfigureMobRigidbody();
        // A chest reused from the pool may still have a cleanup pending from its last death;
        // cancelling it keeps the fresh chest from being removed.
        CancelDeathCleanup();
        EnsureMaterialPropertyBlocks();
        KillMaterialTweens();
        ResetMaterialEffects();

        spriteParent.transform.localScale = Vector3.one;
        chest_Top.transform.localScale = Vector3.one * 0.3f;
        chest_Bot.transform.localScale = Vector3.one * 0.3f;

        // Sorting follows height so lower chests draw in front; at y = 1.23 the bottom gets -123 +
        // 15 = -108, the top -107 and the shadow -109.
        chest_Bot.sortingOrder = (-((int)(transform.position.y * 100f)) + 15);
        chest_Top.sortingOrder = chest_Bot.sortingOrder + 1;
        chest_Shadow.sortingOrder = chest_Bot.sortingOrder - 1;

        currentState = UnitState.None;

        // chestType must already be set when the object is enabled, since HP is taken from it
        // here.
        maxHP = GetMaxHP();
        HP = maxHP;

        Collider2D mobCollider = GetComponent<Collider2D>();
        if (mobCollider != null)
        {
            mobCollider.enabled = true;
        }

        MobRuntimeUpdateManager.Register(this);
    }

    protected override void OnDisable()
    {
        KillMaterialTweens();
        MobRuntimeUpdateManager.Unregister(this);
    }

    public override void ManagedUpdate(float deltaTime)
    {
        // This override replaces any base per-frame behaviour with just the timed death cleanup
        // check.
        ProcessDeathCleanup();
    }

    /// <summary>
    /// Empty override: chests ignore being marked.
    /// </summary>
    public override void GetMark()
    {
    }

    public override void GetDamage(Attacker attacker, float amount, bool isCritical)
    {
        // Outside looting and the finale, chests are invulnerable and a hit shows no number or
        // effect.
        if (!SessionManager.IsLootingActive && !EndingFinaleRuntime.IsActive)
        {
            return;
        }

        if (currentState == UnitState.Die)
            return;

        SetLastAttacker(attacker);
        hitTime = Time.time;
        DamageTextManager.Instance.Play(damageTextPos.position, amount, isCritical);
        HitEffects(attacker.weapon.weaponType, isCritical);
        BaseGetDamage(attacker, amount, isCritical);
    }

    public override void HitEffects(WeaponType weaponType, bool isCritical)
    {
        // Killing the scale and material tweens first lets rapid hits restart the effect from full
        // strength instead of stacking.
        spriteParent.DOKill();
        chest_Top.transform.DOKill();
        chest_Bot.transform.DOKill();
        KillMaterialTweens();
        ResetMaterialEffects();

        // Squashes to 1.25 x 0.75 over 0.075 s, then returns to 1 over another 0.075 s.
        spriteParent.transform.DOScale(new Vector3(1.25f, 0.75f, 1f), 0.075f).OnComplete(() =>
        {
            spriteParent.transform.DOScale(Vector3.one, 0.075f);
        });

        // Lightning hits set glow to 100 (the GoldenChestHP value) and fade it to 0 over 0.25 s;
        // other weapons flash the hit blend from 1 to 0 over 0.15 s.
        if (weaponType == WeaponType.LightningSkill)
        {
            chestTopMaterialTween = TweenRendererFloat(chest_Top, chestTopProperties, GlowIntensity, GoldenChestHP, 0f, 0.25f);
            chestBottomMaterialTween = TweenRendererFloat(chest_Bot, chestBottomProperties, GlowIntensity, GoldenChestHP, 0f, 0.25f);
        }
        else
        {
            chestTopMaterialTween = TweenRendererFloat(chest_Top, chestTopProperties, HitEffectBlend, 1f, 0f, 0.15f);
            chestBottomMaterialTween = TweenRendererFloat(chest_Bot, chestBottomProperties, HitEffectBlend, 1f, 0f, 0.15f);
        }

        if (!isCritical)
        {
            return;
        }

        // Critical hits also shake the base sprite renderer's UVs, with speed 20 falling to 0
        // within 0.05 s.
        criticalHitMaterialTween = TweenRendererFloat(spriteRenderer, criticalHitProperties, ShakeUvSpeed, 20f, 0f, 0.05f);
    }

    private static Tweener TweenRendererFloat(SpriteRenderer renderer, MaterialPropertyBlock properties, int propertyId, float startValue, float endValue, float duration)
    {
        // The captured local holds the tween's current value, since the getter cannot read it back
        // from the block; the start value is written at once so the first frame already shows it.
        float currentValue = startValue;
        SetRendererFloat(renderer, properties, propertyId, currentValue);
        return DOTween.To(
            () => currentValue,
            value =>
            {
                currentValue = value;
                SetRendererFloat(renderer, properties, propertyId, value);
            },
            endValue,
            duration);
    }

    private static void SetRendererFloat(SpriteRenderer renderer, MaterialPropertyBlock properties, int propertyId, float value)
    {
        if (renderer == null || properties == null)
        {
            return;
        }

        // Reading the block back first keeps the other properties already on the renderer's block
        // when one float changes.
        renderer.GetPropertyBlock(properties);
        properties.SetFloat(propertyId, value);
        renderer.SetPropertyBlock(properties);
    }

    private void EnsureMaterialPropertyBlocks()
    {
        if (chestTopProperties == null)
        {
            chestTopProperties = new MaterialPropertyBlock();
        }

        if (chestBottomProperties == null)
        {
            chestBottomProperties = new MaterialPropertyBlock();
        }

        if (criticalHitProperties == null)
        {
            criticalHitProperties = new MaterialPropertyBlock();
        }
    }

    private void ResetMaterialEffects()
    {
        SetRendererFloat(chest_Top, chestTopProperties, GlowIntensity, 0f);
        SetRendererFloat(chest_Top, chestTopProperties, HitEffectBlend, 0f);
        SetRendererFloat(chest_Bot, chestBottomProperties, GlowIntensity, 0f);
        SetRendererFloat(chest_Bot, chestBottomProperties, HitEffectBlend, 0f);
        SetRendererFloat(spriteRenderer, criticalHitProperties, ShakeUvSpeed, 0f);
    }

    private void KillMaterialTweens()
    {
        chestTopMaterialTween?.Kill();
        chestBottomMaterialTween?.Kill();
        criticalHitMaterialTween?.Kill();
        chestTopMaterialTween = null;
        chestBottomMaterialTween = null;
        criticalHitMaterialTween = null;
    }

    public override void Die()
    {
        // State is set first so later GetDamage calls and CompleteDeathCleanup see the chest as
        // dead.
        currentState = UnitState.Die;

        // Removed from the current enemy list immediately rather than at cleanup.
        EnemyExtension.currentEnemies?.Remove(this);

        Collider2D mobCollider = GetComponent<Collider2D>();
        if (mobCollider != null)
        {
            mobCollider.enabled = false;
        }

        spriteParent.DOKill();
        if (chest_Top != null) chest_Top.transform.DOKill();
        if (chest_Bot != null) chest_Bot.transform.DOKill();

        PlayDieSFX();

        if (poolParent != null)
        {
            // Reparents to the pool transform recorded by ChestManager.SpawnChestAt.
            transform.parent = poolParent;
        }

        // Without the sprite parts no animation can run, so the event and cleanup happen at once,
        // with no XP or drops.
        if (spriteParent == null || chest_Top == null)
        {
            GameEvents.CombatEvents.ChestDestroyed?.Invoke(this);
            ScheduleDeathCleanup(0.75f);
            return;
        }

        Sequence sequence = DOTween.Sequence();

        // The sequence lasts 0.5 s: a 0.2 s squash, a 0.1 s restore, then the lid shrinks to 0
        // over 0.2 s. Only then do the event, XP and drops fire.
        sequence.Append(
                spriteParent.DOScale(new Vector3(1.5f, 0.5f, 1f), 0.2f)
            )
            .Append(
                spriteParent.DOScale(Vector3.one, 0.1f)
            )
            .Append(
                chest_Top.transform.DOScale(0f, 0.2f)
            )
            .AppendCallback(() =>
            {
                GameEvents.CombatEvents.ChestDestroyed?.Invoke(this);
                // During the ending finale chests can still be broken, but XP and drops are
                // withheld.
                if (!EndingFinaleRuntime.SuppressProgressionRewards)
                {
                    if (StateManager.PlayerData != null)
                        StateManager.PlayerData.RoomType.AddXP(20);

                    ChestDrops();
                }
                ScheduleDeathCleanup(0.75f);
            });
    }

    protected override void CompleteDeathCleanup()
    {
        // OnEnable resets the state to None, so if the chest was reused before the timer fired,
        // the base death is skipped.
        if (currentState != UnitState.Die)
        {
            return;
        }

        BaseDie();
    }

    public void ChestDrops()
    {
        // Checked again here because ChestDrops is public and may be called from outside Die.
        if (EndingFinaleRuntime.SuppressProgressionRewards)
        {
            return;
        }

        if (chestType == ChestType.WoodenChest)
        {
            for (int i = 0; i < count; i++)
            {
                CoinDropManager.Instance.DropCoin(KExtensions.GetRandomizedDropPos(transform.position, 0.25f), false);
            }
        }
        else if (chestType == ChestType.GoldenChest)
        {
            for (int i = 0; i < count; i++)
            {
                ItemType itemType = GetRandomCurrentRoomMobItem();
                // Ends the whole loop, so a golden chest that finds no droppable enemy type gives
                // nothing more.
                if (itemType == ItemType.None)
                    return;

                GameEvents.CombatEvents.ItemDropRequested?.Invoke(itemType, KExtensions.GetRandomizedDropPos(transform.position, 0.25f));
            }
        }
    }

    private float GetMaxHP()
    {
        if (chestType == ChestType.GoldenChest)
            return GoldenChestHP;

        return WoodenChestHP;
    }

    private void PlayDieSFX()
    {
        if (dieSFX.clip == null)
        {
            return;
        }

        AudioManager.Play(dieSFX.clip, AudioType.Gameplay, dieSFX.volume, false, RandomPitch.None, dieSFX.priority, true);
    }

    private static ItemType GetRandomCurrentRoomMobItem()
    {
        // The global enemy pool takes precedence; room data from StateManager is used only when
        // that pool is null or empty.
        if (EnemyExtension.enemyPool != null && EnemyExtension.enemyPool.Count > 0)
        {
            EnemyType poolEnemyType = GetRandomEnemyFromPool(EnemyExtension.enemyPool);
            if (poolEnemyType == EnemyType.None)
                return ItemType.None;

            return EnemyExtension.GetItemDropType(poolEnemyType);
        }

        DungeonRoom room = FindCurrentDungeonRoom();
        if (room == null || room.enemies == null || room.enemies.Count == 0)
            return ItemType.None;

        EnemyType enemyType = GetRandomEnemyFromPool(room.enemies);
        if (enemyType == EnemyType.None)
            return ItemType.None;

        return EnemyExtension.GetItemDropType(enemyType);
    }

    private static DungeonRoom FindCurrentDungeonRoom()
    {
        if (StateManager.DungeonData?.Rooms == null || StateManager.PlayerData == null)
            return null;

        // The first room whose type matches the player's current room type is used.
        DungeonRoomType currentRoomType = StateManager.PlayerData.RoomType;
        for (int i = 0; i < StateManager.DungeonData.Rooms.Count; i++)
        {
            DungeonRoom room = StateManager.DungeonData.Rooms[i];
            if (room != null && room.type == currentRoomType)
                return room;
        }

        return null;
    }

    private static EnemyType GetRandomEnemyFromPool(List<RoomEnemy> enemies)
    {
        // Weighted pick: null and None entries are skipped and negative chances count as 0. With
        // chances 1 and 3 the total is 4; a roll of 2.5 passes the first (1) and stops at the
        // second (4).
        float totalWeight = 0f;
        for (int i = 0; i < enemies.Count; i++)
        {
            RoomEnemy roomEnemy = enemies[i];
            if (roomEnemy == null || roomEnemy.type == EnemyType.None)
                continue;

            totalWeight += Mathf.Max(0f, roomEnemy.spawnChance);
        }

        if (totalWeight <= 0f)
            return EnemyType.None;

        float randomValue = UnityEngine.Random.Range(0f, totalWeight);
        float accumulatedWeight = 0f;
        for (int i = 0; i < enemies.Count; i++)
        {
            RoomEnemy roomEnemy = enemies[i];
            if (roomEnemy == null || roomEnemy.type == EnemyType.None)
                continue;

            accumulatedWeight += Mathf.Max(0f, roomEnemy.spawnChance);
            if (randomValue <= accumulatedWeight)
                return roomEnemy.type;
        }

        // Fallback if the accumulated sum ends just below the roll.
        return EnemyType.None;
    }
}
