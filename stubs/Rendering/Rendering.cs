// Stand-in for UnityEngine's renderers, materials, shaders, TextMesh and Animator: they keep the values set on them; nothing is drawn.
using System.Collections.Generic;

namespace UnityEngine
{
    public class Shader : Object
    {
        static readonly Dictionary<string, int> ids = new Dictionary<string, int>();

        public static int PropertyToID(string name)
        {
            lock (ids)
            {
                if (!ids.TryGetValue(name, out int id)) ids[name] = id = ids.Count + 1;
                return id;
            }
        }
    }

    // Shared store of material-style properties keyed by Shader.PropertyToID.
    public abstract class ShaderPropertyStore
    {
        internal Dictionary<int, object> values = new Dictionary<int, object>();

        T Get<T>(int id, T fallback) => values.TryGetValue(id, out var v) && v is T t ? t : fallback;
        public void SetFloat(int id, float value) => values[id] = value;
        public float GetFloat(int id) => Get(id, 0f);
        public void SetColor(int id, Color value) => values[id] = value;
        public virtual Color GetColor(int id) => Get(id, default(Color));
    }

    public class Material : Object
    {
        readonly Store store = new Store();

        sealed class Store : ShaderPropertyStore
        {
            public override Color GetColor(int id) => values.TryGetValue(id, out var v) && v is Color c ? c : Color.white;
        }

        public Shader shader { get; set; }

        public Material(Shader shader) { this.shader = shader; name = shader != null ? shader.name : ""; }
        public void SetColor(int id, Color value) => store.SetColor(id, value);
        public Color GetColor(int id) => store.GetColor(id);
    }

    public sealed class MaterialPropertyBlock : ShaderPropertyStore
    {
        public void Clear() => values.Clear();
        internal void CopyFrom(MaterialPropertyBlock other) => values = new Dictionary<int, object>(other.values);
    }

    public class Renderer : Component
    {
        MaterialPropertyBlock block = new MaterialPropertyBlock();

        public bool enabled { get; set; } = true;
        public bool forceRenderingOff { get; set; }
        public int sortingOrder { get; set; }
        public string sortingLayerName { get; set; }
        public Material material { get; set; }

        /// <summary>
        /// Base renderers report a zero-size box at the transform's position, unlike Unity, which
        /// bounds the drawn geometry.
        /// </summary>
        public virtual Bounds bounds => new Bounds(transform.position, Vector3.zero);

        public void SetPropertyBlock(MaterialPropertyBlock properties)
        {
            if (properties == null) block.Clear(); else block.CopyFrom(properties);
        }

        public void GetPropertyBlock(MaterialPropertyBlock dest) => dest.CopyFrom(block);
    }

    public class SpriteRenderer : Renderer
    {
        public Sprite sprite { get; set; }
        public Color color { get; set; } = Color.white;
        public bool flipX { get; set; }

        public override Bounds bounds
        {
            get
            {
                if (sprite == null) return new Bounds(transform.position, Vector3.zero);
                Bounds local = sprite.bounds;
                Vector3 s = transform.lossyScale, sz = local.size;
                // The size is scaled by lossyScale while rotation is ignored, so a rotated sprite
                // gets an unrotated box, unlike Unity, whose bounds enclose the rotated sprite.
                return new Bounds(transform.TransformPoint(local.center), new Vector3(Mathf.Abs(sz.x * s.x), Mathf.Abs(sz.y * s.y), Mathf.Abs(sz.z * s.z)));
            }
        }
    }

    public class Animator : Behaviour
    {
    }

    public class TextMesh : Component
    {
        public string text { get; set; } = "";
        public Color color { get; set; } = Color.white;
    }
}
