// Stand-in for UnityEngine's asset types Sprite, Texture2D and TextAsset: plain data, nothing is drawn.
namespace UnityEngine
{
    public class Texture2D : Object
    {
    }

    public class TextAsset : Object
    {
        /// <summary>
        /// This is always empty here, where Unity's TextAsset returns the asset's contents.
        /// </summary>
        public string text { get; } = "";
        public override string ToString() => text;
    }

    public sealed class Sprite : Object
    {
        public Rect rect { get; private set; } = new Rect(0f, 0f, 100f, 100f);
        public Vector2 pivot { get; private set; } = new Vector2(50f, 50f);
        public float pixelsPerUnit { get; private set; } = 100f;

        public Bounds bounds
        {
            get
            {
                float w = rect.width / pixelsPerUnit, h = rect.height / pixelsPerUnit;
                float px = pivot.x / pixelsPerUnit, py = pivot.y / pixelsPerUnit;
                return new Bounds(new Vector3(w * 0.5f - px, h * 0.5f - py, 0f), new Vector3(w, h, 0f));
            }
        }
    }
}
