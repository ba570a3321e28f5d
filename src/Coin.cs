/*
 * Holds a coin's type and forwards Move to its sprite animator.
 */
using UnityEngine;

public class Coin : MonoBehaviour
{
    public CoinType coinType;
    public CoinSpriteAnimator animator;

    public void Move()
    {
        animator.Move();
    }
}
