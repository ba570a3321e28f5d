/*
 * Abstract base for expedition actors that can be initialized, turned, set idle or dying, and
 * aimed at; the aim point defaults to the object's own position.
 */
using UnityEngine;

public abstract class ExpeditionActor : MonoBehaviour
{
    public abstract void Init(EnemyType enemyType);
    public abstract void SetLookDirection(Vector2 direction);
    public abstract void SetEnemyStateToIdle();
    public abstract void SetEnemyStateToDie();
    public abstract float GetDieDuration();

    public virtual Vector3 GetProjectileTargetPosition()
    {
        return transform.position;
    }
}
