/*
 * Builds the game's object graph from JSON under an assets folder. Build first creates every root
 * tree inactive, adds one ViewerManager root, and only then applies component fields in a second
 * pass, so a field can name an object created anywhere. Empty engine references are filled with
 * placeholders, and the roots are activated last. The constructor points UnityJson.Resolve at this
 * scene, so names in the JSON become objects: from the current tree, the roots, prefabs loaded on
 * demand, data assets or cached blanks. Prefabs and data assets are loaded lazily and cached by
 * name.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json.Linq;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Host
{
    /// <summary>
    /// Builds the scene the engine would load: the root objects of assets/scene.json, one viewer per
    /// ViewerType, the data assets and prefabs they name, and blank placeholders for empty engine references.
    /// </summary>
    public class Scene
    {
        static readonly Assembly GameAssembly = typeof(GameManager).Assembly;
        static readonly Assembly EngineAssembly = typeof(Object).Assembly;

        readonly string assets;
        readonly Dictionary<string, ScriptableObject> dataAssets = new();
        readonly Dictionary<string, GameObject> prefabs = new();
        /// <summary>
        /// Keyed by both the requested type and the name, so one name asked for as two types gives
        /// two separate blanks.
        /// </summary>
        readonly Dictionary<(Type, string), Object> blanks = new();
        readonly List<GameObject> roots = new();

        public Scene(string assets)
        {
            this.assets = assets;
            // Resolve is a static hook, so the most recently constructed Scene handles every name
            // lookup.
            UnityJson.Resolve = Resolve;
        }

        public static string FindAssets()
        {
            // The environment variable wins over searching.
            var env = Environment.GetEnvironmentVariable("GAME_ASSETS_PATH");
            if (!string.IsNullOrEmpty(env)) return env;
            // Walks from the working directory, then the executable's folder, up through every
            // parent until a folder holds assets/scene.json.
            foreach (var start in new[] { Directory.GetCurrentDirectory(), AppContext.BaseDirectory })
                for (var dir = new DirectoryInfo(start); dir != null; dir = dir.Parent)
                    if (File.Exists(Path.Combine(dir.FullName, "assets", "scene.json")))
                        return Path.Combine(dir.FullName, "assets");
            throw new DirectoryNotFoundException("assets/scene.json not found; set GAME_ASSETS_PATH");
        }

        public void Build(bool simulate)
        {
            var scene = JObject.Parse(File.ReadAllText(Path.Combine(assets, "scene.json")));
            // A root marked "simulate": true is kept only when simulating; roots without the flag
            // are always kept.
            var definitions = ((JArray)scene["roots"]).OfType<JObject>()
                .Where(r => simulate || (bool?)r["simulate"] != true).ToList();
            // Every tree is created before any Configure, so a field in the first root can name an
            // object in the last.
            var built = definitions.Select(d => (definition: d, root: CreateTree(d, null))).ToList();
            roots.AddRange(built.Select(b => b.root));
            // CreateViewers looks up the root named "Canvas", so it must run after the roots
            // exist; First throws when there is none.
            roots.Add(CreateViewers());
            foreach (var (definition, root) in built)
                Configure(definition, root);
            // Placeholders come after Configure, so only references the JSON left empty get
            // blanks.
            foreach (var root in roots)
                FillPlaceholders(root);
            // Roots stay inactive until every field and placeholder is set.
            foreach (var root in roots)
                root.SetActive(true);
        }

        /// <summary>
        /// One Viewer per ViewerType value, each parented to the Canvas and using the prefab named
        /// after the enum value. The prefab is null when no prefab file or component type has that
        /// name.
        /// </summary>
        GameObject CreateViewers()
        {
            var canvas = roots.First(r => r.name == "Canvas").transform as RectTransform;
            var go = new GameObject("ViewerManager");
            go.SetActive(false);
            var manager = go.AddComponent<ViewerManager>();
            manager.viewerList = Enum.GetValues(typeof(ViewerType)).OfType<ViewerType>()
                .Select(type => new Viewer { type = type, transform = canvas, prefab = Prefab(type.ToString()) })
                .ToList();
            return go;
        }

        GameObject Prefab(string name)
        {
            // A cached prefab is returned as is, so every caller shares one object per name.
            if (prefabs.TryGetValue(name, out var prefab)) return prefab;
            var file = Path.Combine(assets, "prefabs", name + ".json");
            JObject definition;
            // Lookup order is prefabs/<name>.json, then a game Component type of that name, which
            // yields a prefab holding just that component; otherwise null.
            if (File.Exists(file)) definition = JObject.Parse(File.ReadAllText(file));
            else if (GameAssembly.GetType(name) is { } type && typeof(Component).IsAssignableFrom(type))
                definition = new JObject { ["components"] = new JArray(new JObject { ["type"] = name }) };
            else return null;
            prefab = CreateTree(definition, null, name, true);
            // Cached before Configure, so a field that names this same prefab resolves to it
            // instead of building it again.
            prefabs[name] = prefab;
            Configure(definition, prefab);
            FillPlaceholders(prefab);
            return prefab;
        }

        /// <summary>
        /// The name comes from the argument, then the definition's "name", then "GameObject". Roots
        /// that are not prefabs start inactive, and children are parented keeping their local
        /// values.
        /// </summary>
        GameObject CreateTree(JObject definition, Transform parent, string name = null, bool prefab = false)
        {
            name ??= (string)definition["name"] ?? "GameObject";
            var go = prefab ? EngineLoop.CreatePrefab(name) : new GameObject(name);
            if (parent != null) go.transform.SetParent(parent, false);
            else if (!prefab) go.SetActive(false);
            if (definition["layer"] != null) go.layer = LayerMask.NameToLayer((string)definition["layer"]);
            // A RectTransform is added when "rect" is true or the parent already has one, so UI
            // children inherit it without saying so.
            if ((bool?)definition["rect"] == true || parent is RectTransform) go.AddComponent<RectTransform>();
            // UI objects take "position" as anchoredPosition; others take it as localPosition with
            // z at 0.
            if (definition["position"] is JArray at)
                if (go.transform is RectTransform rect) rect.anchoredPosition = new Vector2((float)at[0], (float)at[1]);
                else go.transform.localPosition = new Vector3((float)at[0], (float)at[1], 0f);
            // "size" needs a RectTransform; on a plain transform the cast throws.
            if (definition["size"] is JArray size) ((RectTransform)go.transform).sizeDelta = new Vector2((float)size[0], (float)size[1]);
            // Components are added in listed order; with "enabled": false a Behaviour is disabled,
            // and non-Behaviours ignore the flag.
            foreach (JObject component in definition["components"] ?? new JArray())
                if (AddComponent(go, FindType((string)component["type"])) is Behaviour behaviour && (bool?)component["enabled"] == false)
                    behaviour.enabled = false;
            foreach (JObject child in definition["children"] ?? new JArray())
            {
                var childObject = CreateTree(child, go.transform);
                // "active": false hides that child only, after its own subtree is built.
                if ((bool?)child["active"] == false) childObject.SetActive(false);
            }
            return go;
        }

        /// <summary>
        /// Walks the definition alongside the built tree. Children are matched by index, which
        /// holds because CreateTree adds them in the same order and placeholders are added only
        /// after this pass.
        /// </summary>
        void Configure(JObject definition, GameObject go)
        {
            foreach (JObject component in definition["components"] ?? new JArray())
                if (component["fields"] is JObject fields)
                    WithContext(go, () => UnityJson.Populate(go.GetComponent(FindType((string)component["type"])), fields));
            var children = (definition["children"] ?? new JArray()).OfType<JObject>().ToList();
            for (int i = 0; i < children.Count; i++)
                Configure(children[i], go.transform.GetChild(i).gameObject);
        }

        /// <summary>
        /// "Transform" maps to the object's transform, and an existing component is reused, so
        /// listing a type twice configures one component.
        /// </summary>
        static Component AddComponent(GameObject go, Type type) =>
            type == typeof(Transform) ? go.transform : go.GetComponent(type) ?? go.AddComponent(type);

        /// <summary>
        /// Full name in the game assembly, then short or full name in the engine assembly; an
        /// unknown name throws rather than returning null.
        /// </summary>
        static Type FindType(string name) =>
            GameAssembly.GetType(name) ?? EngineAssembly.GetTypes().FirstOrDefault(t => t.Name == name || t.FullName == name)
            ?? throw new ArgumentException("unknown component type " + name);

        /// <summary>
        /// The object whose fields are being applied; nested calls save and restore it.
        /// </summary>
        GameObject context;

        void WithContext(GameObject go, Action action)
        {
            var saved = context;
            context = go;
            try { action(); } finally { context = saved; }
        }

        /// <summary>
        /// GameObject and Component types are searched in the context's tree, then every root, then
        /// the prefabs, and a missing component is added to the found object. ScriptableObject
        /// types try a data asset first. Anything else becomes a blank of that type and name,
        /// created once and then reused.
        /// </summary>
        Object Resolve(Type type, string name)
        {
            if (type == typeof(GameObject) || typeof(Component).IsAssignableFrom(type))
            {
                var go = FindInTree(context, name) ?? roots.Select(r => FindInTree(r, name)).FirstOrDefault(g => g != null) ?? Prefab(name);
                if (go == null) throw new ArgumentException("no object or prefab named " + name);
                // Asking for a Component the found object lacks adds one, using a concrete type
                // when the requested one is abstract.
                return type == typeof(GameObject) ? go : go.GetComponent(type) ?? AddComponent(go, Concrete(type));
            }
            if (typeof(ScriptableObject).IsAssignableFrom(type) && DataAsset(name) is { } asset)
                return asset;
            if (!blanks.TryGetValue((type, name), out var blank))
            {
                var concrete = Concrete(type);
                blank = typeof(ScriptableObject).IsAssignableFrom(concrete)
                    ? ScriptableObject.CreateInstance(concrete)
                    : (Object)Activator.CreateInstance(concrete, true);
                blank.name = name;
                blanks[(type, name)] = blank;
            }
            return blank;
        }

        /// <summary>
        /// Tries the object and then each ancestor, matching either its own name or a path below
        /// it. From "Panel/Button", a path of "Title" is tried under Button, then under Panel, then
        /// under Panel's parents.
        /// </summary>
        static GameObject FindInTree(GameObject root, string path)
        {
            if (root == null) return null;
            for (var top = root.transform; top != null; top = top.parent)
            {
                if (top.name == path) return top.gameObject;
                var found = top.Find(path);
                if (found != null) return found.gameObject;
            }
            return null;
        }

        /// <summary>
        /// Loads data/&lt;name&gt;.json; the asset type comes from its "type", else from the name
        /// itself. Returns null when the file is absent.
        /// </summary>
        public ScriptableObject DataAsset(string name)
        {
            if (dataAssets.TryGetValue(name, out var asset)) return asset;
            var file = Path.Combine(assets, "data", name + ".json");
            if (!File.Exists(file)) return null;
            var json = JObject.Parse(File.ReadAllText(file));
            asset = ScriptableObject.CreateInstance(FindType((string)json["type"] ?? name));
            asset.name = name;
            // Cached before its fields are read, so a field naming this asset resolves to the same
            // instance.
            dataAssets[name] = asset;
            if (json["fields"] is JObject fields) UnityJson.Populate(asset, fields);
            // Defaults are filled after the JSON fields and before InitScriptableObject, so
            // initialization sees no null strings or lists.
            UnityJson.FillDefaults(asset);
            EngineLoop.InitScriptableObject(asset);
            return asset;
        }

        /// <summary>
        /// Abstract engine types mapped to the concrete type used when a blank or added component
        /// is needed.
        /// </summary>
        static readonly Dictionary<Type, Type> Preferred = new()
        {
            [typeof(TMPro.TMP_Text)] = typeof(TMPro.TextMeshProUGUI),
            [typeof(UnityEngine.UI.Graphic)] = typeof(UnityEngine.UI.Image),
            [typeof(UnityEngine.UI.MaskableGraphic)] = typeof(UnityEngine.UI.Image),
            [typeof(Renderer)] = typeof(SpriteRenderer),
        };

        /// <summary>
        /// Uses the preference map first, then the type itself when not abstract, else the first
        /// concrete subclass in the same assembly with a public parameterless constructor; First
        /// throws when there is none.
        /// </summary>
        static Type Concrete(Type type)
        {
            if (Preferred.TryGetValue(type, out var preferred)) return preferred;
            if (!type.IsAbstract) return type;
            return type.Assembly.GetTypes().First(t => !t.IsAbstract && type.IsAssignableFrom(t) && t.GetConstructor(Type.EmptyTypes) != null);
        }

        /// <summary>Gives every empty engine-typed reference of a game component a blank child object holding that component.</summary>
        static void FillPlaceholders(GameObject root)
        {
            // Copied to a list because the loop adds new child objects. Only the game's own
            // components are handled.
            foreach (var component in root.GetComponentsInChildren<MonoBehaviour>(true).Where(c => c.GetType().Assembly == GameAssembly).ToList())
            {
                UnityJson.FillDefaults(component);
                foreach (var field in UnityJson.SerializedFields(component.GetType()))
                {
                    var type = field.FieldType;
                    // A field that already holds an object is left alone.
                    if (field.GetValue(component) is Object value && value != null) continue;
                    if (type == typeof(GameObject))
                        field.SetValue(component, Child(component, field.Name).gameObject);
                    else if (typeof(Component).IsAssignableFrom(type) && type.Assembly == EngineAssembly)
                    {
                        var blank = AddComponent(Child(component, field.Name).gameObject, Concrete(type));
                        // Missing art takes no clicks from what the prefab really holds.
                        if (blank is UnityEngine.UI.Graphic graphic) graphic.raycastTarget = false;
                        field.SetValue(component, blank);
                    }
                    else if (type == typeof(Material))
                        field.SetValue(component, new Material((Shader)null) { name = field.Name });
                }
            }
        }

        /// <summary>
        /// The child is named after the field and gets a RectTransform under UI owners, so it lays
        /// out like its siblings.
        /// </summary>
        static Transform Child(Component owner, string name)
        {
            var child = new GameObject(name);
            if (owner.transform is RectTransform) child.AddComponent<RectTransform>();
            child.transform.SetParent(owner.transform, false);
            return child.transform;
        }
    }
}
