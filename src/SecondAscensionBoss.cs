using UnityEngine;

public class SecondAscensionBoss : PortalBossBase
{
    [SerializeField]
    [Min(0.1f)]
    private float portalDistance = 0.6f;

    [SerializeField]
    private BossMob impPrefab;

    [SerializeField]
    private ParticleSystem healVFX;

    private readonly BossMob[] imps = new BossMob[3];

    private bool phaseUsed;
    private bool impsSpawned;
    private bool phaseReady;
    private bool dying;

    /// <summary>
    /// Tier 2 boss runtime stat index.
    /// </summary>
    public override int AscensionStage => 2;

    /// <summary>
    /// Whether the boss can currently receive healing from a dying Imp.
    /// </summary>
    public bool CanReceiveImpHealing =>
        BossFightRuntime.IsActive
        && BossFightRuntime.Boss == this
        && impsSpawned
        && !scriptedAction
        && !IsInvulnerable
        && HP > 0f
        && currentState != UnitState.Die;

    protected override void Awake()
    {
        base.Awake();
    }

    public override void CancelBossActions()
    {
        base.CancelBossActions();
    }

    /// <summary>
    /// Starts Demon King death and kills every already-spawned Imp.
    /// </summary>
    public override void Die()
    {
        // Guards against re-entry. An Imp dying here may call back into the boss, and Die can also
        // arrive twice from different sources.
        if (dying || currentState == UnitState.Die)
            return;

        dying = true;
        // HP is zeroed before the Imps die, which makes CanReceiveImpHealing false. Their death
        // heals are then ignored.
        HP = 0f;
        foreach (BossMob imp in imps)
        {
            if (imp != null && imp.currentState != UnitState.Die)
                imp.Die();
        }

        base.Die();
    }

    /// <summary>
    /// Confirms that configured Imp prefab and data are ready for the 55 percent phase.
    /// </summary>
    public override void InitializeBoss(UnitSpawnManager manager)
    {
        // Without a complete setup, the phase and its damage clamp are skipped for the whole
        // fight, and the boss takes plain damage.
        phaseReady = HasPortalSetup
            && impPrefab != null
            && impPrefab.HasPortalReference
            && impPrefab.unitType == EnemyType.Imp
            && GetImpHP() > 0f;
        if (!phaseReady)
            Debug.LogError("Demon King requires its portal, Attack animation and configured Imp prefab/data.", this);
    }

    /// <summary>
    /// Reads the configured Imp HP from the loaded enemy data.
    /// </summary>
    private float GetImpHP()
    {
        foreach (Enemy data in StateManager.EnemyData.Enemies)
        {
            if (data != null && data.type == EnemyType.Imp)
                return data.HP;
        }

        return 0f;
    }

    /// <summary>
    /// Stops the first damaging hit at the configured health threshold when the phase can begin safely.
    /// </summary>
    protected override float ConstrainIncomingDamage(float amount)
    {
        if (!phaseReady)
            return amount;

        // Before the phase, a hit can drop HP to 55% of max and no lower. Between phase start and
        // Imp spawn it can drop HP to 1 and no lower. For example, with maxHP 1000 and HP 600,
        // damage of 200 is cut to 50.
        float threshold = !phaseUsed ? maxHP * 0.55f : !impsSpawned ? 1f : 0f;
        return Mathf.Min(amount, Mathf.Max(0f, HP - threshold));
    }

    /// <summary>
    /// Starts the portal and Imp sequence after HP crosses 55 percent.
    /// </summary>
    protected override void OnHealthReduced(float previousFraction, float currentFraction)
    {
        // Runs only once, when HP first falls to 55% or below. The damage clamp makes sure this
        // lands at exactly 55% and not past it.
        if (!phaseReady || phaseUsed || (currentFraction > 0.55f && !Mathf.Approximately(currentFraction, 0.55f)))
            return;

        phaseUsed = true;
        StartCoroutine(PortalPhase());
    }

    /// <summary>
    /// Forms a boss-entry portal, releases three Imps one at a time, then emerges at a random room point.
    /// </summary>
    private System.Collections.IEnumerator PortalPhase()
    {
        // The entry portal is placed at exactly portalDistance in a random direction. A zero
        // insideUnitCircle sample normalizes to zero, and the portal then opens at the boss
        // position.
        Vector3 entryOffset = (Vector3)Random.insideUnitCircle.normalized * portalDistance;
        yield return EnterPortal(RoomPosition(transform.localPosition + entryOffset));

        float firstAngle = Random.Range(0f, Mathf.PI * 2f);
        for (int i = 0; i < imps.Length; i++)
        {
            // The Imps are spaced evenly around the room, 120 degrees apart, starting from a
            // random angle. They sit at 45% of the boundary extents.
            float angle = firstAngle + i * Mathf.PI * 2f / imps.Length;
            Vector3 position = RoomPosition(new Vector3(Mathf.Cos(angle) * boundary.x, Mathf.Sin(angle) * boundary.y) * 0.45f);
            BossMob imp = Instantiate(impPrefab, position, Quaternion.identity, transform.parent);
            imps[i] = imp;
            imp.boundary = boundary;
            imp.OverrideRuntimeHP(GetImpHP());
            imp.InitializeImp(this);
            StatisticsExtension.RegisterSpawnedEnemies(1);
            Viewers.Popups.Tier2BossHealthPopup(null).BindMiniBoss(i, imp);
            // There is no wait after the last Imp, so the emerge check begins at once.
            if (i < imps.Length - 1)
                yield return new WaitForSeconds(1f);
        }

        bool emerging;
        do
        {
            emerging = false;
            foreach (BossMob imp in imps)
            {
                if (imp != null && imp.IsEmerging)
                    emerging = true;
            }

            if (emerging)
                yield return null;
        }
        while (emerging);

        // Set only after every Imp has finished emerging. Until then the clamp keeps HP at 1 or
        // more, and the Imps cannot heal the boss.
        impsSpawned = true;
        yield return Emerge(RandomRoomPosition());
    }

    /// <summary>
    /// Restores five percent of maximum HP when a portal-spawned Imp dies, up to the boss maximum.
    /// </summary>
    public void ReceiveImpHeal()
    {
        if (!CanReceiveImpHealing || HP >= maxHP)
            return;

        // Heals 5% of max HP, clamped to max. For example, with maxHP 1000 and HP 980, the result
        // is 1000.
        HP = Mathf.Min(maxHP, HP + maxHP * 0.05f);
        if (healVFX == null)
            return;

        healVFX.Play(true);
    }
}
