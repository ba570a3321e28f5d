/*
 * Spawns pooled coins while looting is active, animates them every frame, and credits their value
 * through GameplayEvents.CollectCoin. DropCoin sends a coin from a world point toward the
 * on-screen spot of the matching session resource UI: it holds for one second, then moves in a
 * straight line, and on landing its value, possibly doubled, is added to a pending total for its
 * type. DropCoinVisual plays a cosmetic rise-and-shrink under a given parent and credits nothing.
 * Update advances both animation lists before flushing the totals, so coins that land together
 * raise one event per coin type. Durations shrink as more dungeon rooms are unlocked.
 */
using System.Collections;
using System.Collections.Generic;
using static GameEvents;
using UnityEngine;
using Utils.Coins;

public class CoinDropManager : MonoBehaviour
{
    /// <summary>
    /// Assigned in Awake to the most recently awakened instance and never cleared here.
    /// </summary>
    public static CoinDropManager Instance;

    /// <summary>
    /// Flight time in seconds when the room multiplier is 1; GetProgressionDuration scales it down
    /// and floors it at 0.05.
    /// </summary>
    [Header("Animation Timing")]
    [SerializeField, Min(0.01f)]
    private float baseCoinFlyDuration = 0.75f;

    /// <summary>
    /// Length of the cosmetic animation at a room multiplier of 1, scaled the same way as the
    /// flight time.
    /// </summary>
    [SerializeField, Min(0.01f)]
    private float baseCoinVisualDuration = 0.85f;

    /// <summary>
    /// The multiplier reached when every counted dungeon room is unlocked;
    /// GetUnlockedRoomDurationMultiplier moves from 1 down to this value.
    /// </summary>
    [SerializeField, Range(0.1f, 1f)]
    private float minUnlockedRoomDurationMultiplier = 0.35f;

    /// <summary>
    /// Lookups return the first entry whose type matches, so a duplicate type after that entry is
    /// never used.
    /// </summary>
    public List<CoinDropPool> coinPools;
    /// <summary>
    /// Built once and shared, so CreatePools can yield between pools without allocating.
    /// </summary>
    private static readonly WaitForSeconds PoolCreationDelay = new WaitForSeconds(0.1f);

    /// <summary>
    /// The animation entries are structs, so the update loops must write a changed copy back into
    /// the list or the change is lost.
    /// </summary>
    private readonly List<CoinFlightAnimation> activeCoinFlights = new List<CoinFlightAnimation>(128);
    private readonly List<CoinVisualAnimation> activeVisualCoins = new List<CoinVisualAnimation>(32);
    /// <summary>
    /// Pending credit per coin type, indexed by the enum's integer value; QueueCollectedCoin
    /// ignores types outside the 8 slots.
    /// </summary>
    private readonly int[] pendingCollectedCoinValues = new int[8];
    /// <summary>
    /// Lets FlushCollectedCoins skip scanning the array on frames where nothing landed.
    /// </summary>
    private bool hasPendingCollectedCoins;
    /// <summary>
    /// Holds the running CreatePools coroutine and is null otherwise; CreateCoinPool checks it so
    /// two runs never overlap.
    /// </summary>
    public Coroutine PoolCR;
    public List<SessionResourceUI> sessionResources;
    /// <summary>
    /// LootingDone sets it and Reset clears it; while it is set, DropCoin refuses new coins and
    /// UpdateCoinFlights credits held coins at once.
    /// </summary>
    private bool lootingDone;

    private void Awake()
    {
        Instance = this;
    }

    private void Update()
    {
        // Flights and visual coins advance before the flush, so a coin that lands this frame is
        // credited in the same frame.
        float deltaTime = Time.deltaTime;
        CoinSpriteAnimator.ManagedUpdateAll(deltaTime);
        UpdateCoinFlights(deltaTime);
        UpdateVisualCoins(deltaTime);
        FlushCollectedCoins();
    }

    private void Start()
    {
        // The handlers are subscribed in Start and removed in OnDestroy, so events raised before
        // Start does not reach this object.
        GameplayEvents.LootingDone += LootingDone;
        GameplayEvents.SessionStarted += Reset;
        PoolEvents.CreateCoinPool += CreateCoinPool;
    }

    private void OnDestroy()
    {
        GameplayEvents.LootingDone -= LootingDone;
        GameplayEvents.SessionStarted -= Reset;
        PoolEvents.CreateCoinPool -= CreateCoinPool;
        ClearActiveAnimations();
    }


    /// <summary>
    /// Runs on SessionStarted; totals still pending are cleared without being sent, and looting can
    /// begin again.
    /// </summary>
    public void Reset()
    {
        ClearActiveAnimations();
        lootingDone = false;
    }
    /// <summary>
    /// Credits every coin still in the air right away, then flushes so the totals go out now and
    /// not on the next Update.
    /// </summary>
    public void LootingDone()
    {
        lootingDone = true;
        CompleteActiveCoinFlights();
        FlushCollectedCoins();
    }
    public void CreateCoinPool()
    {
        if (PoolCR != null)
            return;

        PoolCR = StartCoroutine(CreatePools());
    }

    /// <summary>
    /// Resizes one pool, then waits 0.1 seconds before the next, spreading the work over several
    /// frames. A type with no CoinDropRate passes null, which CalculateCoinPoolCount turns into a
    /// size of 0.
    /// </summary>
    public IEnumerator CreatePools()
    {
        for (int i = 0; i < coinPools.Count; i++)
        {
            var pool = coinPools[i];
            pool.pool.UpdateCoinPool(FindCoinDropRate(pool.type));
            yield return PoolCreationDelay;
        }
        PoolCR = null;
    }

    /// <summary>
    /// Fills the existing list in place, growing its capacity only when the new list is larger.
    /// </summary>
    public void Init(List<SessionResourceUI> resources)
    {
        if (sessionResources == null)
            sessionResources = new List<SessionResourceUI>(resources.Count);

        sessionResources.Clear();
        if (sessionResources.Capacity < resources.Count)
            sessionResources.Capacity = resources.Count;

        for (int i = 0; i < resources.Count; i++)
            sessionResources.Add(resources[i]);
    }

    public void DropCoin(Vector3 worldPos, bool canDoubleDrop = false)
    {
        // Skips the drop after looting has ended, while looting is not active, or while the finale
        // suppresses rewards.
        if (!SessionManager.IsLootingActive || EndingFinaleRuntime.SuppressProgressionRewards || lootingDone)
            return;

        // The chosen type selects the pool, but the UI target is found by the coinType of the coin
        // the pool returns.
        CoinType coinType = CoinExtension.CoinTypeToDrop();
        CoinDropPool pool = FindCoinPool(coinType);
        if (pool?.pool == null)
            return;
        Coin coin = pool.pool.GetObjFromPool<Coin>();
        if (coin == null)
            return;
        SessionResourceUI resource = FindSessionResource(coin.coinType);
        if (resource == null)
            return;

        // Falls back to worldPos when the target or a camera is missing, and the coin then stays
        // where it was dropped.
        Vector3 targetWorldPos = GetResourceTargetWorldPosition(resource.target, worldPos);
        StartCoinFlight(coin, worldPos, targetWorldPos, GetProgressionDuration(baseCoinFlyDuration), canDoubleDrop);
    }
    public void DropCoinVisual(CoinType coinType, Transform parent, Vector3 localPosition, Vector3 localOffset)
    {
        if (coinType == CoinType.None)
            return;

        CoinDropPool pool = FindCoinPool(coinType);
        if (pool?.pool == null)
            return;

        // Raises the pool count to 1 when it is zero or less, before an object is taken from the
        // pool.
        if (pool.pool.poolCount <= 0)
            pool.pool.poolCount = 1;

        Coin coin = pool.pool.GetObjFromPool<Coin>();
        if (coin == null)
            return;

        StartVisualCoinAnimation(coin, parent, localPosition, localOffset, GetProgressionDuration(baseCoinVisualDuration));
    }

    /// <summary>
    /// Shows the coin at its start point at once. IsFlying starts false, so UpdateCoinFlights holds
    /// the coin before it moves, and the 0.01 floor on Duration keeps its progress division from
    /// dividing by zero.
    /// </summary>
    private void StartCoinFlight(Coin coin, Vector3 startPosition, Vector3 targetPosition, float duration, bool canDoubleDrop)
    {
        Transform coinTransform = coin.transform;
        coinTransform.position = startPosition;
        coin.gameObject.SetActive(true);

        activeCoinFlights.Add(new CoinFlightAnimation
        {
            Coin = coin,
            Transform = coinTransform,
            StartPosition = startPosition,
            TargetPosition = targetPosition,
            Elapsed = 0f,
            Duration = Mathf.Max(0.01f, duration),
            CanDoubleDrop = canDoubleDrop,
            IsFlying = false
        });
    }

    private void UpdateCoinFlights(float deltaTime)
    {
        // Runs backward because RemoveCoinFlightAt moves the last entry into slot i, and that
        // entry has already been handled this frame.
        for (int i = activeCoinFlights.Count - 1; i >= 0; i--)
        {
            CoinFlightAnimation animation = activeCoinFlights[i];
            // Entries whose coin or transform has been destroyed are dropped and credit nothing.
            if (animation.Coin == null || animation.Transform == null)
            {
                RemoveCoinFlightAt(i);
                continue;
            }

            // Hold phase: Elapsed counts up to 1 second before Move is called and the flight
            // starts.
            if (!animation.IsFlying)
            {
                // After looting ends, held coins are credited at the base value with no
                // double-drop roll and never fly.
                if (lootingDone)
                {
                    Coin lootedCoin = animation.Coin;
                    RemoveCoinFlightAt(i);
                    // Uses the session's coin value when session data exists, and
                    // CoinExtension.GetCoinDropValue otherwise.
                    int coinValue = StateManager.SessionData?.Values.CoinValue ?? CoinExtension.GetCoinDropValue();
                    QueueCollectedCoin(lootedCoin.coinType, coinValue);
                    Deactivate(lootedCoin);
                    continue;
                }

                animation.Elapsed += deltaTime;
                if (animation.Elapsed < 1f)
                {
                    activeCoinFlights[i] = animation;
                    continue;
                }

                // Elapsed restarts at zero for the flight, and the same frame's delta is added
                // again below, so the flight opens with one frame of progress.
                animation.Elapsed = 0f;
                animation.IsFlying = true;
                animation.Coin.Move();
            }

            animation.Elapsed += deltaTime;
            // Example: Duration 0.5 and Elapsed 0.2 give progress 0.4, putting the coin 40% of the
            // way to its target.
            float progress = Mathf.Clamp01(animation.Elapsed / animation.Duration);
            animation.Transform.position = Vector3.Lerp(animation.StartPosition, animation.TargetPosition, progress);

            if (progress < 1f)
            {
                activeCoinFlights[i] = animation;
                continue;
            }

            Coin collectedCoin = animation.Coin;
            bool applyDoubleDrop = animation.CanDoubleDrop;
            RemoveCoinFlightAt(i);

            int value = StateManager.SessionData?.Values.CoinValue ?? CoinExtension.GetCoinDropValue();
            // Only drops flagged with canDoubleDrop roll for double value; a value of 5 becomes
            // 10.
            if (applyDoubleDrop && RollDoubleDrop())
                value *= 2;

            QueueCollectedCoin(collectedCoin.coinType, value);
            Deactivate(collectedCoin);
        }
    }

    private void QueueCollectedCoin(CoinType coinType, int value)
    {
        int coinIndex = (int)coinType;
        // The uint cast rejects negative indices and indices past the end in one comparison; a
        // value of zero or less is ignored.
        if (value <= 0 || (uint)coinIndex >= (uint)pendingCollectedCoinValues.Length)
            return;

        pendingCollectedCoinValues[coinIndex] += value;
        hasPendingCollectedCoins = true;
    }

    private void FlushCollectedCoins()
    {
        if (!hasPendingCollectedCoins)
            return;

        // Cleared first, so the flag stays false unless something queues a coin after this flush.
        hasPendingCollectedCoins = false;

        // Coin collection is session progression, so it can safely run in bulk
        // when coins land. UI/save consumers still receive one event per coin
        // type instead of one subscriber pass per dropped coin.
        for (int i = 1; i < pendingCollectedCoinValues.Length; i++)
        {
            // The loop begins at index 1, so a value queued at index 0 is not sent here.
            int value = pendingCollectedCoinValues[i];
            if (value <= 0)
                continue;

            // The slot is zeroed before the event is raised, so a total is never sent twice.
            pendingCollectedCoinValues[i] = 0;
            GameplayEvents.CollectCoin?.Invoke((CoinType)i, value);
        }
    }

    /// <summary>
    /// Reads the first DoubleDropChance shared value as a percentage. With 25, a roll in [0, 100)
    /// succeeds when it is below 25, about one time in four; any value of 100 or more always
    /// succeeds, and no entry or zero means no doubling.
    /// </summary>
    private static bool RollDoubleDrop()
    {
        float chance = 0f;
        List<SharedValue> sharedValues = StateManager.PlayerData?.SharedValues;
        if (sharedValues != null)
        {
            for (int i = 0; i < sharedValues.Count; i++)
            {
                SharedValue value = sharedValues[i];
                if (value != null && value.type == SharedValueType.DoubleDropChance)
                {
                    chance = value.value;
                    break;
                }
            }
        }

        if (chance <= 0f)
            return false;

        return UnityEngine.Random.Range(0f, 100f) < Mathf.Clamp(chance, 0f, 100f);
    }

    /// <summary>
    /// Reparents with worldPositionStays false so localPosition is measured from the new parent.
    /// The old parent is stored so the coin can go back to it.
    /// </summary>
    private void StartVisualCoinAnimation(Coin coin, Transform parent, Vector3 localPosition, Vector3 localOffset, float duration)
    {
        if (coin == null)
            return;

        Transform coinTransform = coin.transform;
        Transform originalParent = coinTransform.parent;
        coinTransform.SetParent(parent, false);
        coinTransform.localPosition = localPosition;
        coinTransform.localScale = Vector3.one;
        coin.gameObject.SetActive(true);
        coin.Move();

        activeVisualCoins.Add(new CoinVisualAnimation
        {
            Coin = coin,
            Transform = coinTransform,
            OriginalParent = originalParent,
            StartPosition = localPosition,
            Offset = localOffset,
            Elapsed = 0f,
            Duration = Mathf.Max(0.01f, duration)
        });
    }

    private void UpdateVisualCoins(float deltaTime)
    {
        for (int i = activeVisualCoins.Count - 1; i >= 0; i--)
        {
            CoinVisualAnimation animation = activeVisualCoins[i];
            if (animation.Coin == null || animation.Transform == null)
            {
                RemoveVisualCoinAt(i);
                continue;
            }

            animation.Elapsed += deltaTime;
            float progress = Mathf.Clamp01(animation.Elapsed / animation.Duration);
            // Quadratic ease-out: at progress 0.5 the coin has covered 0.75 of its offset.
            float eased = 1f - (1f - progress) * (1f - progress);
            // Shrinking starts at 55% of the duration. At progress 0.775 the scale is halfway to
            // zero, and at 1 it is zero.
            float shrink = Mathf.Clamp01((progress - 0.55f) / 0.45f);

            animation.Transform.localPosition = Vector3.Lerp(animation.StartPosition, animation.StartPosition + animation.Offset, eased);
            animation.Transform.localScale = Vector3.Lerp(Vector3.one, Vector3.zero, shrink);

            if (progress < 1f)
            {
                activeVisualCoins[i] = animation;
                continue;
            }

            Coin finishedCoin = animation.Coin;
            Transform finishedTransform = animation.Transform;
            Transform finishedOriginalParent = animation.OriginalParent;
            RemoveVisualCoinAt(i);

            // The final pose is applied, the coin is sent back to its old parent (or to this
            // manager if that parent is gone), and its scale returns to one so the next use starts
            // at full size.
            finishedTransform.localPosition = animation.StartPosition + animation.Offset;
            finishedTransform.localScale = Vector3.zero;
            finishedTransform.SetParent(finishedOriginalParent != null ? finishedOriginalParent : transform, false);
            finishedTransform.localScale = Vector3.one;
            Deactivate(finishedCoin);
        }
    }

    /// <summary>
    /// Credits flights in either phase the same way a landing does, including the double-drop roll;
    /// entries with a destroyed coin are skipped.
    /// </summary>
    private void CompleteActiveCoinFlights()
    {
        for (int i = activeCoinFlights.Count - 1; i >= 0; i--)
        {
            CoinFlightAnimation animation = activeCoinFlights[i];
            Coin coin = animation.Coin;
            RemoveCoinFlightAt(i);

            if (coin == null)
                continue;

            int value = StateManager.SessionData?.Values.CoinValue ?? CoinExtension.GetCoinDropValue();
            if (animation.CanDoubleDrop && RollDoubleDrop())
                value *= 2;

            QueueCollectedCoin(coin.coinType, value);
            Deactivate(coin);
        }
    }

    private CoinDropPool FindCoinPool(CoinType coinType)
    {
        if (coinPools == null)
            return null;

        for (int i = 0; i < coinPools.Count; i++)
        {
            CoinDropPool pool = coinPools[i];
            if (pool != null && pool.type == coinType)
                return pool;
        }

        return null;
    }

    /// <summary>
    /// Searches CoinExtension.coinPool for the first rate of the given type and returns null when
    /// none matches.
    /// </summary>
    private static CoinDropRate FindCoinDropRate(CoinType coinType)
    {
        if (CoinExtension.coinPool == null)
            return null;

        for (int i = 0; i < CoinExtension.coinPool.Count; i++)
        {
            CoinDropRate rate = CoinExtension.coinPool[i];
            if (rate != null && rate.type == coinType)
                return rate;
        }

        return null;
    }

    private SessionResourceUI FindSessionResource(CoinType coinType)
    {
        if (sessionResources == null)
            return null;

        for (int i = 0; i < sessionResources.Count; i++)
        {
            SessionResourceUI resource = sessionResources[i];
            if (resource != null && resource.type == coinType)
                return resource;
        }

        return null;
    }

    /// <summary>
    /// Swap-remove in constant time: the last entry fills the gap, so list order is not kept; when
    /// index is the last slot, the entry is simply removed.
    /// </summary>
    private void RemoveCoinFlightAt(int index)
    {
        int lastIndex = activeCoinFlights.Count - 1;
        activeCoinFlights[index] = activeCoinFlights[lastIndex];
        activeCoinFlights.RemoveAt(lastIndex);
    }

    private void RemoveVisualCoinAt(int index)
    {
        int lastIndex = activeVisualCoins.Count - 1;
        activeVisualCoins[index] = activeVisualCoins[lastIndex];
        activeVisualCoins.RemoveAt(lastIndex);
    }

    /// <summary>
    /// Flights are hidden without credit and pending totals are cleared. Visual coins return to
    /// their old parent with full scale before they are hidden.
    /// </summary>
    private void ClearActiveAnimations()
    {
        for (int i = activeCoinFlights.Count - 1; i >= 0; i--)
            Deactivate(activeCoinFlights[i].Coin);

        activeCoinFlights.Clear();
        ClearPendingCollectedCoins();

        for (int i = activeVisualCoins.Count - 1; i >= 0; i--)
        {
            CoinVisualAnimation animation = activeVisualCoins[i];
            if (animation.Transform != null)
            {
                animation.Transform.SetParent(animation.OriginalParent != null ? animation.OriginalParent : transform, false);
                animation.Transform.localScale = Vector3.one;
            }

            Deactivate(animation.Coin);
        }

        activeVisualCoins.Clear();
    }

    private void ClearPendingCollectedCoins()
    {
        for (int i = 0; i < pendingCollectedCoinValues.Length; i++)
            pendingCollectedCoinValues[i] = 0;

        hasPendingCollectedCoins = false;
    }

    public void Deactivate(Coin coin)
    {
        if (coin == null)
            return;

        coin.gameObject.SetActive(false);
    }

    /// <summary>
    /// Turns a UI element into a world target: its screen point uses the canvas camera, or null for
    /// overlay canvases, and is then unprojected at the source's depth, so the coin moves in the
    /// plane of its drop point toward where the icon appears.
    /// </summary>
    private static Vector3 GetResourceTargetWorldPosition(RectTransform target, Vector3 sourceWorldPosition)
    {
        var cam = StateManager.cameraController?.cam != null
            ? StateManager.cameraController.cam
            : Camera.main;

        if (target == null || cam == null)
            return sourceWorldPosition;

        Canvas canvas = target.GetComponentInParent<Canvas>();
        Vector2 screen = RectTransformUtility.WorldToScreenPoint(
            canvas != null && canvas.renderMode != RenderMode.ScreenSpaceOverlay ? canvas.worldCamera : null,
            target.position);
        // The source's distance along the camera's forward axis, raised to the near clip plane so
        // the point stays in front of the camera.
        float depth = Vector3.Dot(sourceWorldPosition - cam.transform.position, cam.transform.forward);
        if (depth <= cam.nearClipPlane)
            depth = cam.nearClipPlane;

        Vector3 projectedPoint = new Vector3(screen.x, screen.y, depth);
        return cam.ScreenToWorldPoint(projectedPoint);
    }

    private float GetProgressionDuration(float baseDuration)
    {
        return Mathf.Max(0.05f, baseDuration * GetUnlockedRoomDurationMultiplier());
    }

    /// <summary>
    /// Example: 5 unlocked of 9 total rooms gives progress 4/8 = 0.5, and with the default minimum
    /// 0.35 the multiplier is 0.675, so a 0.75 s flight takes about 0.506 s. One unlocked room, or
    /// one total, gives 1.
    /// </summary>
    private float GetUnlockedRoomDurationMultiplier()
    {
        int unlockedRooms = GetUnlockedRoomCount();
        int totalRooms = GetTotalRoomCount();
        if (unlockedRooms <= 1 || totalRooms <= 1)
            return 1f;

        float progress = Mathf.Clamp01((unlockedRooms - 1f) / (totalRooms - 1f));
        return Mathf.Lerp(1f, minUnlockedRoomDurationMultiplier, progress);
    }

    /// <summary>
    /// Counts rooms whose type is not None, and null entries count too; the result is at least 1,
    /// as it is when there is no room list.
    /// </summary>
    private static int GetUnlockedRoomCount()
    {
        if (StateManager.PlayerData?.Rooms == null)
            return 1;

        int unlockedCount = 0;
        for (int i = 0; i < StateManager.PlayerData.Rooms.Count; i++)
        {
            PlayerRoom room = StateManager.PlayerData.Rooms[i];
            if (room == null || room.type != DungeonRoomType.None)
                unlockedCount++;
        }

        return Mathf.Max(1, unlockedCount);
    }

    /// <summary>
    /// Counts dungeon rooms the same way, with a floor of 1.
    /// </summary>
    private static int GetTotalRoomCount()
    {
        if (StateManager.DungeonData?.Rooms == null)
            return 1;

        int roomCount = 0;
        for (int i = 0; i < StateManager.DungeonData.Rooms.Count; i++)
        {
            DungeonRoom room = StateManager.DungeonData.Rooms[i];
            if (room == null || room.type != DungeonRoomType.None)
                roomCount++;
        }

        return Mathf.Max(1, roomCount);
    }

    /// <summary>
    /// While IsFlying is false, Elapsed measures the hold; once it is true, Elapsed measures the
    /// flight.
    /// </summary>
    private struct CoinFlightAnimation
    {
        public Coin Coin;
        public Transform Transform;
        public Vector3 StartPosition;
        public Vector3 TargetPosition;
        public float Elapsed;
        public float Duration;
        public bool CanDoubleDrop;
        public bool IsFlying;
    }

    /// <summary>
    /// Offset is the local displacement the coin reaches at the end, added to StartPosition.
    /// </summary>
    private struct CoinVisualAnimation
    {
        public Coin Coin;
        public Transform Transform;
        public Transform OriginalParent;
        public Vector3 StartPosition;
        public Vector3 Offset;
        public float Elapsed;
        public float Duration;
    }
}
