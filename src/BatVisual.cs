/*
 * Moves one bat around a flight area: it starts at a random point, picks a random target in the
 * same zone, glides toward it at a fixed speed and picks a new target on arrival. The manager
 * supplies the area through Init or SetFlightArea and drives movement through ManagedUpdate, which
 * also ticks the sprite animator so both run on the manager's clock. Facing follows the sign of
 * the horizontal offset to the target.
 */
using UnityEngine;

[RequireComponent(typeof(BatSpriteAnimator))]
public class BatVisual : MonoBehaviour
{
    /// <summary>
    /// Arrival radius in world units, compared squared against sqrMagnitude so no square root is
    /// needed.
    /// </summary>
    private const float TargetReachDistance = 0.05f;

    [SerializeField] private float moveSpeed = 1.15f;
    [SerializeField] private BatSpriteAnimator spriteAnimator;

    private BatFlightArea flightArea;
    private BatFlightZone flightZone;
    private Vector3 basePosition;
    private Vector3 targetPosition;
    private float currentMoveSpeed;

    private void Awake()
    {
        if (spriteAnimator == null)
        {
            spriteAnimator = GetComponent<BatSpriteAnimator>();
        }
    }

    public void Init(BatType type, BatFlightArea area, float speedMultiplier)
    {
        flightArea = area;
        // Uses the same floor as the animator, so a multiplier of 0 still moves at 0.1 times
        // moveSpeed, about 0.115 units per second.
        currentMoveSpeed = moveSpeed * Mathf.Max(0.1f, speedMultiplier);
        spriteAnimator.Init(type, speedMultiplier);
        // The zone chosen here is kept and every later target is drawn from it, so a bat stays in
        // its starting zone until it is placed again.
        basePosition = flightArea.GetRandomPosition(out flightZone);
        transform.position = basePosition;
        PickTarget();
    }

    public void SetFlightArea(BatFlightArea area)
    {
        if (!area.IsValid)
        {
            return;
        }

        flightArea = area;
        // A bat still inside the new area keeps its position and only gets a new target; one left
        // outside jumps to a fresh random point and zone.
        if (!flightArea.Contains(basePosition))
        {
            basePosition = flightArea.GetRandomPosition(out flightZone);
            transform.position = basePosition;
        }

        PickTarget();
    }

    public void ManagedUpdate(float deltaTime)
    {
        if (!flightArea.IsValid)
        {
            return;
        }

        Vector3 previousPosition = basePosition;
        basePosition = Vector3.MoveTowards(basePosition, targetPosition, currentMoveSpeed * deltaTime);

        Vector3 movement = targetPosition - previousPosition;
        // Offsets of 0.01 or less leave facing unchanged, so a nearly vertical path does not flip
        // the sprite back and forth.
        if (Mathf.Abs(movement.x) > 0.01f)
        {
            spriteAnimator.SetDirection(movement.x >= 0f);
        }

        if ((basePosition - targetPosition).sqrMagnitude <= TargetReachDistance * TargetReachDistance)
        {
            PickTarget();
        }

        transform.position = basePosition;
        spriteAnimator.ManagedUpdate(deltaTime);
    }

    private void PickTarget()
    {
        targetPosition = flightArea.GetRandomPosition(flightZone);
        Vector3 movement = targetPosition - basePosition;
        if (Mathf.Abs(movement.x) > 0.01f)
        {
            spriteAnimator.SetDirection(movement.x >= 0f);
        }
    }
}
