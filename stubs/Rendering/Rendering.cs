// Stand-in for UnityEngine's renderers, materials, shaders, TextMesh and Animator: they keep the values set on them; nothing is drawn.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum SpriteDrawMode { Simple = 0, Sliced = 1, Tiled = 2 }

    public class Shader : Object
    {
        static readonly Dictionary<string, int> ids = new Dictionary<string, int>();
        static readonly Dictionary<string, Shader> shaders = new Dictionary<string, Shader>();

        public static int PropertyToID(string name)
        {
            lock (ids)
            {
                if (!ids.TryGetValue(name, out int id)) ids[name] = id = ids.Count + 1;
                return id;
            }
        }

        public static Shader Find(string name)
        {
            if (!shaders.TryGetValue(name, out var s)) shaders[name] = s = new Shader { name = name };
            return s;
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
        readonly HashSet<string> keywords = new HashSet<string>();

        sealed class Store : ShaderPropertyStore
        {
            public override Color GetColor(int id) => values.TryGetValue(id, out var v) && v is Color c ? c : Color.white;
        }

        public Shader shader { get; set; }
        public int renderQueue { get; set; } = 2000;

        public Material(Shader shader) { this.shader = shader; name = shader != null ? shader.name : ""; }
        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            store.values = new Dictionary<int, object>(source.store.values);
            keywords = new HashSet<string>(source.keywords);
            renderQueue = source.renderQueue;
        }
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
        Material[] sharedMats = new Material[1];
        bool instanced;
        MaterialPropertyBlock block = new MaterialPropertyBlock();

        public bool enabled { get; set; } = true;
        public bool forceRenderingOff { get; set; }
        public int sortingOrder { get; set; }
        public int sortingLayerID { get; set; }
        public string sortingLayerName { get => SortingLayer.IDToName(sortingLayerID); set => sortingLayerID = SortingLayer.NameToID(value); }

        public Material sharedMaterial { get => sharedMats.Length > 0 ? sharedMats[0] : null; set { sharedMats = new[] { value }; instanced = false; } }

        public Material material
        {
            get
            {
                if (!instanced && sharedMaterial != null)
                {
                    sharedMats[0] = new Material(sharedMaterial) { name = sharedMaterial.name + " (Instance)" };
                    instanced = true;
                }
                return sharedMaterial;
            }
            set { sharedMats = new[] { value }; instanced = true; }
        }

        public virtual Bounds bounds => new Bounds(transform.position, Vector3.zero);

        public void SetPropertyBlock(MaterialPropertyBlock properties)
        {
            if (properties == null) block.Clear(); else block.CopyFrom(properties);
        }

        public void GetPropertyBlock(MaterialPropertyBlock dest) => dest.CopyFrom(block);
    }

    public struct SortingLayer
    {
        static readonly List<string> names = new List<string> { "Default" };

        public int id;
        public string name => IDToName(id);

        public static int NameToID(string name)
        {
            if (string.IsNullOrEmpty(name)) return 0;
            int i = names.IndexOf(name);
            if (i < 0) { names.Add(name); i = names.Count - 1; }
            return i;
        }

        public static string IDToName(int id) => id >= 0 && id < names.Count ? names[id] : null;
    }

    public class SpriteRenderer : Renderer
    {
        public Sprite sprite { get; set; }
        public Color color { get; set; } = Color.white;
        public bool flipX { get; set; }
        public SpriteDrawMode drawMode { get; set; }
        Vector2 explicitSize;
        public Vector2 size
        {
            get => drawMode != SpriteDrawMode.Simple || sprite == null ? explicitSize : (Vector2)sprite.bounds.size;
            set => explicitSize = value;
        }

        public override Bounds bounds
        {
            get
            {
                if (sprite == null) return new Bounds(transform.position, Vector3.zero);
                Bounds local = sprite.bounds;
                Vector3 s = transform.lossyScale, sz = drawMode == SpriteDrawMode.Simple ? local.size : (Vector3)explicitSize;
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
