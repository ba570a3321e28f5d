/*
 * Moves a trigger-collider hover object with the mouse, or toward random enemies in auto-play, and
 * keeps a list of the mobs it overlaps. Each frame, every listed mob whose own lastDamageTime is
 * at least weapon.attackCooldown old gets a cursor attack. Damage dealt through GiveDamage may
 * first roll an execution that removes a regular mob's remaining HP. In manual play, hovering
 * interactive UI hides the object, disables its collider and clears the list. Finale mode
 * temporarily swaps a selected Necromancy ability for another unlocked one and can block ability
 * input; RestoreDefaultMode puts the saved selections back.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Utils.PlayerAbilities;
using Utils.Skills;

[RequireComponent(typeof(Collider2D))]
[RequireComponent(typeof(Rigidbody2D))]
public class HoverAttacker : Attacker
{
    /// <summary>
    /// Tuning for the first hit on a newly entered mob: with cooldowns up to the threshold the hit
    /// is immediate, otherwise it waits 10% of the cooldown, capped at 0.1 s.
    /// </summary>
    private const float NewTargetAttackDelayRatio = 0.1f;
    private const float MaxNewTargetAttackDelay = 0.1f;
    private const float FreeNewTargetAttackCooldownThreshold = 0.16f;
    /// <summary>
    /// Static and reused by every IsPointerOverUI call, so the per-frame UI raycast allocates
    /// nothing new.
    /// </summary>
    private static readonly List<UnityEngine.EventSystems.RaycastResult> PointerRaycastResults = new(8);
    private static UnityEngine.EventSystems.EventSystem cachedEventSystem;
    private static UnityEngine.EventSystems.PointerEventData pointerEventData;

    /// <summary>
    /// Mobs currently inside the trigger. Entries leave on trigger exit, on MobDied and
    /// ChestDestroyed events, and whenever the pointer moves on or off UI.
    /// </summary>
    public List<Mob> hoverMobs = new();

    private Camera cam;
    private PlayerAbilityManager playerAbilityManager;
    private Collider2D hoverCollider;
    private SpriteRenderer[] visualRenderers;
    private HoverCooldownView[] cooldownViews;
    /// <summary>
    /// Cleared by ConfigureFinaleMode(false, ...) to ignore mouse clicks for abilities;
    /// RestoreDefaultMode sets it back.
    /// </summary>
    private bool allowPlayerAbilityInput = true;
    private bool showCooldownViews = true;
    private bool isPointerOverUI;
    /// <summary>
    /// Guards the saved original selections so that repeated finale configuration cannot overwrite
    /// them with replacements.
    /// </summary>
    private bool hasFinaleAbilityOverride;
    private PlayerAbilityType originalPrimaryAbility;
    private PlayerAbilityType originalSecondaryAbility;

    private float hoverSpeed = 8f;
    private bool isAutoPlay;
    private Mob currentTarget;
    /// <summary>
    /// Makes AutoPlay snap to the world origin once. It is reset each time auto-play is switched
    /// on.
    /// </summary>
    private bool setToCenter;

    /// <summary>
    /// In simulation, Update only attacks; mouse following, pointer checks and ability input are
    /// all skipped.
    /// </summary>
    public bool isSimulation;

    private void Awake()
    {
        // Copies the weapon clone's sound effects from the matching entry in the weapons data.
        SetWeapon(WeaponExtension.GetWeaponClone());
        weapon.attackSFX = StateManager.WeaponsData.weapons.FirstOrDefault(x => x.weaponType == weapon.weaponType).attackSFX;
        weapon.hitSFX = StateManager.WeaponsData.weapons.FirstOrDefault(x => x.weaponType == weapon.weaponType).hitSFX;

        InitScale();

        // Registers this instance globally before any cooldown view or other component asks
        // StateManager for the attacker.
        StateManager.attacker = this;
        cam = StateManager.cameraController.cam;
        hoverCollider = GetComponent<Collider2D>();
        visualRenderers = GetComponentsInChildren<SpriteRenderer>(true);
        // A PlayerAbilityManager is added when missing, so ability input and the cooldown views
        // always have a manager to use.
        playerAbilityManager = GetComponent<PlayerAbilityManager>();
        if (playerAbilityManager == null)
        {
            playerAbilityManager = gameObject.AddComponent<PlayerAbilityManager>();
        }

        cooldownViews = GetComponentsInChildren<HoverCooldownView>(true);
        for (int i = 0; i < cooldownViews.Length; i++)
        {
            if (cooldownViews[i] != null)
            {
                cooldownViews[i].Initialize(playerAbilityManager);
            }
        }

        // Applies the saved auto-play setting straight away, which also sets the cursor's
        // visibility.
        OnAutoPlayChanged(StateManager.PlayerData.settingsData.IsAutoPlay);
    }

    private void Start()
    {
        SetPos();
        // Subscriptions start here and end in OnDestroy, so dead mobs and destroyed chests leave
        // hoverMobs even while they are still inside the trigger.
        GameEvents.CombatEvents.MobDied += RemoveMob;
        GameEvents.CombatEvents.ChestDestroyed += RemoveMob;
        GameEvents.GameplayEvents.IsAutoPlayChanged += OnAutoPlayChanged;
    }

    /// <summary>
    /// The cursor may have been hidden for manual play, so it is shown again when this object goes
    /// away.
    /// </summary>
    private void OnDestroy()
    {
        Cursor.visible = true;
        GameEvents.CombatEvents.MobDied -= RemoveMob;
        GameEvents.CombatEvents.ChestDestroyed -= RemoveMob;
        GameEvents.GameplayEvents.IsAutoPlayChanged -= OnAutoPlayChanged;
    }

    public void OnAutoPlayChanged(bool val)
    {
        isAutoPlay = val;

        if (val)
        {
            // Clearing setToCenter makes the next AutoPlay call jump to the origin.
            // SetPointerOverUI(false) runs before the cursor is shown, because that call may hide
            // the cursor itself.
            setToCenter = false;
            SetPointerOverUI(false);
            Cursor.visible = true;
        }
        else
        {
            Cursor.visible = false;
        }
    }

    public void InitScale()
    {
        // Multiplies the current scale, so each call compounds. The factor is 1 plus
        // WeaponAreaSize divided by 100.
        transform.localScale *= 1 + (StateManager.PlayerData.SharedValues.FirstOrDefault(x => x.type == SharedValueType.WeaponAreaSize).value / 100);
    }

    /// <summary>
    /// Order matters: the position and the pointer state are settled before attacking, so hits
    /// apply to the mobs under the hover object's current position.
    /// </summary>
    void Update()
    {
        if (isSimulation)
        {
            AttackHoverMobs();
            return;
        }

        if (isAutoPlay)
        {
            AutoPlay();
            AttackHoverMobs();
            return;
        }

        // When the pointer is over interactive UI, the frame ends before moving, using abilities
        // or attacking.
        SetPointerOverUI(IsPointerOverUI());
        if (isPointerOverUI)
        {
            return;
        }

        SetPos();
        UsePlayerAbilityInput();
        AttackHoverMobs();
    }

    public void AutoPlay()
    {
        if (!setToCenter)
        {
            transform.position = Vector3.zero;
            setToCenter = true;
        }

        // A new target is picked only when the current one is missing or has no HP left. Radar may
        // return null, in which case the object stays put.
        if (currentTarget == null || currentTarget.HP <= 0)
        {
            currentTarget = Radar.GetRandomEnemy();
        }

        if (currentTarget != null)
        {
            Vector3 target = new(currentTarget.aimPos.position.x, currentTarget.aimPos.position.y, transform.position.z);
            // Moves at most hoverSpeed world units per second toward the target's aim point,
            // keeping this object's own z.
            transform.position = Vector3.MoveTowards(transform.position, target, hoverSpeed * Time.deltaTime);
        }
    }

    private void UsePlayerAbilityInput()
    {
        if (isSimulation)
        {
            return;
        }

        if (!allowPlayerAbilityInput)
        {
            return;
        }

        // Left click tries the primary slot. Right click tries the secondary slot only after the
        // secondary slot is unlocked.
        if (Input.GetMouseButtonDown(0))
        {
            playerAbilityManager.TryUseSelectedAtCursor(PlayerAbilitySlotType.Primary);
        }

        if (Input.GetMouseButtonDown(1))
        {
            if (!PlayerAbilityExtension.HasSecondarySlot())
            {
                return;
            }

            playerAbilityManager.TryUseSelectedAtCursor(PlayerAbilitySlotType.Secondary);
        }
    }

    public void SetPos()
    {
        if (isSimulation)
        {
            return;
        }

        if (!cam)
            return;
        Vector3 target = cam.ScreenToWorldPoint(Input.mousePosition);
        // The converted point would otherwise carry the camera's depth, so z is flattened onto the
        // gameplay plane.
        target.z = 0f;
        transform.position = target;
    }

    private void OnTriggerEnter2D(Collider2D collision)
    {
        if (!collision.TryGetComponent(out Mob mob))
            return;

        // Dying or zero-HP mobs are never added, so they cannot be hit.
        if (mob.currentState == UnitState.Die || mob.HP <= 0)
            return;

        if (!hoverMobs.Contains(mob))
        {
            hoverMobs.Add(mob);

            // The entry delay applies only when the mob is already off cooldown. A mob hit
            // recently keeps its real lastDamageTime.
            if (Time.time - mob.lastDamageTime >= weapon.attackCooldown)
            {
                float attackDelay = weapon.attackCooldown <= FreeNewTargetAttackCooldownThreshold
                    ? 0f
                    : Mathf.Min(weapon.attackCooldown * NewTargetAttackDelayRatio, MaxNewTargetAttackDelay);
                // Back-dates the last hit so the cooldown check passes after attackDelay. Example:
                // cooldown 0.5 gives a delay of min(0.05, 0.1) = 0.05, so lastDamageTime = now −
                // 0.45 and the hit lands 0.05 s later. A cooldown of 0.1 gives a delay of 0, so
                // the hit can land this frame.
                mob.lastDamageTime = Time.time - (weapon.attackCooldown - attackDelay);
            }
        }
    }

    private void OnTriggerExit2D(Collider2D collision)
    {
        if (!collision.TryGetComponent(out Mob mob))
            return;
        if (hoverMobs.Contains(mob))
            hoverMobs.Remove(mob);
    }

    public void RemoveMob(Mob mob)
    {
        hoverMobs.Remove(mob);
    }

    /// <summary>
    /// Uses each mob's own lastDamageTime, so mobs that entered at different times are hit on
    /// separate schedules. This loop does not reset that time.
    /// </summary>
    public void AttackHoverMobs()
    {
        for (int i = 0; i < hoverMobs.Count; i++)
        {
            if (Time.time - hoverMobs[i].lastDamageTime >= weapon.attackCooldown)
            {
                hoverMobs[i].GetCursorAttack(true);
            }
        }
    }

    /// <summary>
    /// A successful execution replaces the normal damage path entirely.
    /// </summary>
    public override void GiveDamage(Attacker attacker, IDamagable damagable)
    {
        if (TryExecuteTarget(attacker, damagable))
        {
            return;
        }

        base.GiveDamage(attacker, damagable);
    }

    private bool TryExecuteTarget(Attacker attacker, IDamagable damagable)
    {
        // Chests, bosses and units already in the Die state are never executed.
        if (damagable is not Mob mob || mob is Chest || mob is BossBase || mob.currentState == UnitState.Die)
        {
            return false;
        }

        float chance = SkillExtension.GetSharedValue(SharedValueType.ExecutionChance)?.value ?? 0f;
            
        // The chance is a percentage from 0 to 100. Example: a chance of 15 executes on a roll of
        // 10 and fails on a roll of 40. A missing shared value counts as 0, which never executes.
        if (chance <= 0f || Random.Range(0f, 100f) > chance)
        {
            return false;
        }

        // Deals the remaining HP rounded up, so 12.3 HP becomes 13 damage, and reports it as
        // weapon damage.
        int damage = Mathf.CeilToInt(mob.HP);
        if (damage <= 0)
        {
            return false;
        }

        damagable.GetDamage(attacker, damage, false);
        GameEvents.CombatEvents.PlayerWeaponDamage?.Invoke(weapon.weaponType, damage, false);
        return true;
    }

    /// <summary>
    /// Acts only on a change of state. Over UI, the cursor is shown, the collider and sprites are
    /// switched off and the hover list is emptied, so nothing is attacked while hidden.
    /// </summary>
    private void SetPointerOverUI(bool value)
    {
        if (isPointerOverUI == value)
        {
            return;
        }

        isPointerOverUI = value;
        Cursor.visible = value;
        hoverMobs.Clear();

        if (hoverCollider != null)
        {
            hoverCollider.enabled = !value;
        }

        for (int i = 0; i < visualRenderers.Length; i++)
        {
            if (visualRenderers[i] != null)
            {
                visualRenderers[i].enabled = !value;
            }
        }

        // Cooldown views stay hidden over UI even if finale mode allows them.
        SetCooldownViewsVisible(showCooldownViews && !value);
    }

    public void ConfigureFinaleMode(bool allowAbilities, bool showCooldown)
    {
        // The override runs first, so HasFinaleUsableAbility checks the replacement selections
        // rather than a Necromancy selection.
        ApplyFinaleAbilityOverride();
        allowPlayerAbilityInput = allowAbilities;
        showCooldownViews = showCooldown;

        if (playerAbilityManager != null)
        {
            playerAbilityManager.SetFinaleActive(allowAbilities && HasFinaleUsableAbility());
        }

        SetCooldownViewsVisible(showCooldownViews && !isPointerOverUI);
    }

    public void RestoreDefaultMode()
    {
        RestoreFinaleAbilityOverride();
        allowPlayerAbilityInput = true;
        showCooldownViews = true;

        if (playerAbilityManager != null)
        {
            playerAbilityManager.SetFinaleActive(true);
        }

        SetCooldownViewsVisible(!isPointerOverUI);
    }

    /// <summary>
    /// The originals are saved once per finale. The secondary slot is touched only if it is
    /// unlocked.
    /// </summary>
    private void ApplyFinaleAbilityOverride()
    {
        if (hasFinaleAbilityOverride || StateManager.PlayerData == null)
        {
            return;
        }

        originalPrimaryAbility = PlayerAbilityExtension.GetSelectedAbility(PlayerAbilitySlotType.Primary);
        originalSecondaryAbility = PlayerAbilityExtension.GetSelectedAbility(PlayerAbilitySlotType.Secondary);
        hasFinaleAbilityOverride = true;

        ApplyFinaleAbilityOverride(PlayerAbilitySlotType.Primary, originalPrimaryAbility);
        if (PlayerAbilityExtension.HasSecondarySlot())
        {
            ApplyFinaleAbilityOverride(PlayerAbilitySlotType.Secondary, originalSecondaryAbility);
        }
    }

    /// <summary>
    /// Only a Necromancy selection is replaced. The replacement may be None when no other unlocked
    /// ability qualifies.
    /// </summary>
    private static void ApplyFinaleAbilityOverride(PlayerAbilitySlotType slotType, PlayerAbilityType originalAbility)
    {
        if (originalAbility != PlayerAbilityType.Necromancy)
        {
            return;
        }

        PlayerAbilityType replacement = GetFinaleReplacementAbility(slotType);
        PlayerAbilityExtension.SelectAbility(replacement, slotType);
    }

    /// <summary>
    /// Returns the first unlocked selectable ability that is not Necromancy, not None and not the
    /// one selected in the opposite slot. Because the primary slot is replaced first, the secondary
    /// search already sees the new primary, which avoids a duplicate.
    /// </summary>
    private static PlayerAbilityType GetFinaleReplacementAbility(PlayerAbilitySlotType slotType)
    {
        var unlockedAbilities = StateManager.PlayerData?.PlayerAbilities;
        if (unlockedAbilities == null)
        {
            return PlayerAbilityType.None;
        }

        PlayerAbilityType otherAbility = PlayerAbilityExtension.GetSelectedAbility(slotType == PlayerAbilitySlotType.Primary
            ? PlayerAbilitySlotType.Secondary
            : PlayerAbilitySlotType.Primary);

        for (int i = 0; i < unlockedAbilities.Count; i++)
        {
            PlayerAbilityType ability = unlockedAbilities[i];
            if (ability == PlayerAbilityType.None || ability == PlayerAbilityType.Necromancy || ability == otherAbility)
            {
                continue;
            }

            if (ability.IsSelectable())
            {
                return ability;
            }
        }

        return PlayerAbilityType.None;
    }

    /// <summary>
    /// The primary slot is checked first. The secondary slot counts only when it is unlocked.
    /// </summary>
    private static bool HasFinaleUsableAbility()
    {
        PlayerAbilityType primary = PlayerAbilityExtension.GetSelectedAbility(PlayerAbilitySlotType.Primary);
        if (primary.IsSelectable())
        {
            return true;
        }

        return PlayerAbilityExtension.HasSecondarySlot() &&
            PlayerAbilityExtension.GetSelectedAbility(PlayerAbilitySlotType.Secondary).IsSelectable();
    }

    private void RestoreFinaleAbilityOverride()
    {
        if (!hasFinaleAbilityOverride || StateManager.PlayerData == null)
        {
            return;
        }

        PlayerAbilityExtension.SelectAbility(originalPrimaryAbility, PlayerAbilitySlotType.Primary);
        if (PlayerAbilityExtension.HasSecondarySlot())
        {
            PlayerAbilityExtension.SelectAbility(originalSecondaryAbility, PlayerAbilitySlotType.Secondary);
        }
        // Resetting the flag lets a later finale save fresh originals.
        originalPrimaryAbility = PlayerAbilityType.None;
        originalSecondaryAbility = PlayerAbilityType.None;
        hasFinaleAbilityOverride = false;
    }

    private void SetCooldownViewsVisible(bool visible)
    {
        if (cooldownViews == null)
        {
            cooldownViews = GetComponentsInChildren<HoverCooldownView>(true);
        }

        for (int i = 0; i < cooldownViews.Length; i++)
        {
            if (cooldownViews[i] != null)
            {
                cooldownViews[i].SetVisible(visible);
            }
        }
    }

    /// <summary>
    /// Checks only the topmost raycast hit, and counts it only if it or a parent is a Selectable.
    /// Plain images and text therefore do not hide the hover object.
    /// </summary>
    private static bool IsPointerOverUI()
    {
        UnityEngine.EventSystems.EventSystem eventSystem = UnityEngine.EventSystems.EventSystem.current;
        if (eventSystem == null)
        {
            return false;
        }

        // The cached PointerEventData is rebuilt whenever EventSystem.current changes.
        if (cachedEventSystem != eventSystem || pointerEventData == null)
        {
            cachedEventSystem = eventSystem;
            pointerEventData = new UnityEngine.EventSystems.PointerEventData(eventSystem);
        }

        pointerEventData.Reset();
        pointerEventData.position = Input.mousePosition;
        PointerRaycastResults.Clear();
        eventSystem.RaycastAll(pointerEventData, PointerRaycastResults);

        if (PointerRaycastResults.Count > 0)
        {
            return PointerRaycastResults[0].gameObject.GetComponentInParent<UnityEngine.UI.Selectable>() != null;
        }

        return false;
    }
}
