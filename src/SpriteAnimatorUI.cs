/*
 * Loops an Image through a fixed sprite array, using a frame duration copied in Start from the
 * Inspector value.
 */
using UnityEngine;
using UnityEngine.UI;

public class SpriteAnimatorUI : MonoBehaviour
{
    [Header("References")]
    [SerializeField] private Sprite[] sprites;
    [SerializeField] private float defaultFrameDuration = 0.1f;
    // seconds per frame
    [SerializeField] private Image image;

    private int currentFrameIndex = 0;
    private float timer = 0f;
    private float frameDuration;

    void Start()
    {
        frameDuration = defaultFrameDuration;
    }

    void Update()
    {
        timer += Time.deltaTime;

        if ( timer >= frameDuration )
        {
            // Resetting to zero drops any overshoot. The first sprite appears only after one full
            // duration.
            timer = 0f;

            image.sprite = sprites[ currentFrameIndex ];
            currentFrameIndex = ( currentFrameIndex + 1 ) % sprites.Length;

        }
    }
}
