// Stand-in for UnityEngine's object model (Object, GameObject, Component, Behaviour, MonoBehaviour, ScriptableObject, Transform, RectTransform): written from the game's calls.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public partial class Object
    {
        static int nextId;
        int id = ++nextId;
        internal string objName = "";
        internal bool destroyed;

        /// <summary>
        /// This stub still reads and writes the name of a destroyed object, unlike Unity, which
        /// throws MissingReferenceException.
        /// </summary>
        public string name
        {
            get => this is Component c && c.go is not null ? c.go.objName : objName;
            set { if (this is Component c && c.go is not null) c.go.objName = value; else objName = value; }
        }
        public override int GetHashCode() => id;
        public override bool Equals(object other) => other is Object o ? this == o : other == null && destroyed;
        public override string ToString() => destroyed ? "null" : $"{name} ({GetType().FullName})";
        internal Object ShallowCopy() { var o = (Object)MemberwiseClone(); o.id = ++nextId; return o; }

        static bool Dead(Object o) => ReferenceEquals(o, null) || o.destroyed;
        public static bool operator ==(Object a, Object b) { bool an = Dead(a), bn = Dead(b); return an || bn ? an && bn : ReferenceEquals(a, b); }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !Dead(o);

        public static void Destroy(Object obj) => EngineLoop.QueueDestroy(obj, 0f);
        public static void DestroyImmediate(Object obj) => EngineLoop.DestroyNow(obj);
        /// <summary>
        /// The body is empty in this stub, unlike Unity, which keeps the object alive across scene
        /// loads.
        /// </summary>
        public static void DontDestroyOnLoad(Object target) { }

        public static T Instantiate<T>(T original) where T : Object => (T)Instantiator.Clone(original, null, false, null, default);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Instantiator.Clone(original, parent, false, null, default);
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object => (T)Instantiator.Clone(original, parent, worldPositionStays, null, default);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => (T)Instantiator.Clone(original, null, false, position, rotation);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object => (T)Instantiator.Clone(original, parent, false, position, rotation);

        public static T FindObjectOfType<T>() where T : Object => (T)FindObjectOfType(typeof(T), false);
        public static T FindObjectOfType<T>(bool includeInactive) where T : Object => (T)FindObjectOfType(typeof(T), includeInactive);
        public static Object FindObjectOfType(Type type, bool includeInactive) { foreach (var o in EngineLoop.FindAll(type, includeInactive)) return o; return null; }
        public static T[] FindObjectsOfType<T>() where T : Object => FindObjectsOfType<T>(false);
        public static T[] FindObjectsOfType<T>(bool includeInactive) where T : Object { var l = new List<T>(); foreach (var o in EngineLoop.FindAll(typeof(T), includeInactive)) l.Add((T)o); return l.ToArray(); }
        public static Object[] FindObjectsOfType(Type type, bool includeInactive) => new List<Object>(EngineLoop.FindAll(type, includeInactive)).ToArray();
    }

    public sealed partial class GameObject : Object
    {
        [ThreadStatic] internal static GameObject pending;
        internal readonly List<Component> comps = new List<Component>();
        internal bool isAsset, activeH, self = true;
        public Transform transform { get; private set; }
        public int layer { get; set; }
        /// <summary>
        /// This stub accepts any string as a tag, unlike Unity, which throws on a tag that is not
        /// defined.
        /// </summary>
        public string tag { get; set; } = "Untagged";
        public bool activeSelf => self;
        public bool activeInHierarchy => activeH;
        public GameObject gameObject => this;

        public GameObject() : this("New Game Object", false, false) { }
        public GameObject(string name) : this(name, false, false) { }
        public GameObject(string name, params Type[] components) : this(name, false, false) { foreach (var t in components) AddComponent(t); }
        internal GameObject(string name, bool asset, bool rect)
        {
            objName = name; isAsset = asset; activeH = !asset;
            pending = this;
            transform = rect ? new RectTransform() : new Transform();
            pending = null;
            transform.go = this; transform.awoken = true;
            comps.Add(transform);
            EngineLoop.objects.Add(this);
        }

        public void SetActive(bool value) { if (self == value) return; self = value; RefreshActive(); }

        internal void RefreshActive()
        {
            var p = transform.parentT;
            bool now = self && (p is null ? !isAsset : p.go.activeH);
            if (now == activeH) return;
            activeH = now;
            foreach (var c in comps.ToArray())
            {
                if (activeH != now) return;
                if (c.destroyed) continue;
                if (now) EngineLoop.Activate(c); else EngineLoop.Deactivate(c, true);
            }
            if (activeH != now) return;
            foreach (var ch in transform.children.ToArray()) ch.go.RefreshActive();
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            if (typeof(Transform).IsAssignableFrom(type))
            {
                if (type == typeof(RectTransform) && !(transform is RectTransform)) ReplaceTransform();
                return transform;
            }
            foreach (RequireComponent rc in type.GetCustomAttributes(typeof(RequireComponent), true))
                foreach (var r in new[] { rc.m_Type0, rc.m_Type1, rc.m_Type2 })
                    if (r != null && !r.IsAbstract && !r.IsInterface && GetComponent(r) == null) AddComponent(r);
            var c = NewComponent(type);
            if (activeH) EngineLoop.Activate(c);
            return c;
        }

        internal Component NewComponent(Type type)
        {
            pending = this;
            Component c;
            try { c = (Component)Activator.CreateInstance(type, true); }
            catch (System.Reflection.TargetInvocationException e) { throw e.InnerException ?? e; }
            finally { pending = null; }
            c.go = this;
            comps.Add(c);
            EngineLoop.Register(c);
            return c;
        }

        void ReplaceTransform()
        {
            var old = transform;
            pending = this;
            var rt = new RectTransform();
            pending = null;
            rt.go = this; rt.awoken = true;
            rt.lpos = old.lpos; rt.lrot = old.lrot; rt.lscale = old.lscale;
            rt.parentT = old.parentT;
            if (old.parentT is not null) old.parentT.children[old.parentT.children.IndexOf(old)] = rt;
            rt.children = old.children;
            foreach (var ch in rt.children) ch.parentT = rt;
            old.children = new List<Transform>(); old.parentT = null; old.destroyed = true;
            comps[0] = rt; transform = rt;
        }

        public T GetComponent<T>() { foreach (var c in comps) if (c is T t) return t; return default; }
        public Component GetComponent(Type type) { foreach (var c in comps) if (type.IsInstanceOfType(c)) return c; return null; }
        public bool TryGetComponent<T>(out T component) { component = GetComponent<T>(); return component != null; }
        public T[] GetComponents<T>() { var l = new List<T>(); foreach (var c in comps) if (c is T t) l.Add(t); return l.ToArray(); }
        public T GetComponentInChildren<T>(bool includeInactive) => InChildren<T>(transform, includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive) { var l = new List<T>(); CollectT(transform, includeInactive, l); return l.ToArray(); }
        public T GetComponentInParent<T>() => GetComponentInParent<T>(false);
        public T GetComponentInParent<T>(bool includeInactive)
        {
            for (var t = transform; t is not null; t = t.parentT)
                if (includeInactive || t.go.activeH) { var c = t.go.GetComponent<T>(); if (c != null) return c; }
            return default;
        }

        static T InChildren<T>(Transform t, bool inc)
        {
            if (inc || t.go.activeH) { var c = t.go.GetComponent<T>(); if (c != null) return c; }
            foreach (var ch in t.children) { var c = InChildren<T>(ch, inc); if (c != null) return c; }
            return default;
        }
        static void CollectT<T>(Transform t, bool inc, List<T> l)
        {
            if (inc || t.go.activeH) foreach (var c in t.go.comps) if (c is T x) l.Add(x);
            foreach (var ch in t.children) CollectT(ch, inc, l);
        }
    }

    public partial class Component : Object
    {
        internal GameObject go;
        internal bool awoken, started, running;
        internal EngineLoop.Life life;
        internal Action update, lateUpdate, fixedUpdate;

        public Component() { go = GameObject.pending; }
        internal virtual bool IsEnabled => true;
        public GameObject gameObject => go;
        public Transform transform => go?.transform;

        public T GetComponent<T>() => go.GetComponent<T>();
        public bool TryGetComponent<T>(out T component) => go.TryGetComponent(out component);
        public T[] GetComponents<T>() => go.GetComponents<T>();
        public T GetComponentInChildren<T>() => go.GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) => go.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>() => go.GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => go.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => go.GetComponentInParent<T>(false);
    }

    public partial class Behaviour : Component
    {
        internal bool enabledField = true;
        internal override bool IsEnabled => enabledField;
        public bool enabled { get => enabledField; set { if (enabledField == value) return; enabledField = value; EngineLoop.EnabledChanged(this); } }
        public bool isActiveAndEnabled => enabledField && go is not null && go.activeH;
    }

    public partial class MonoBehaviour : Behaviour
    {
        internal int routines;
        public Coroutine StartCoroutine(IEnumerator routine) => Coroutine.Start(this, routine);
        public void StopCoroutine(Coroutine routine) => Coroutine.Stop(routine);
        public void StopAllCoroutines() => Coroutine.StopAll(this);
        public void Invoke(string methodName, float time) => EngineLoop.AddInvoke(this, methodName, time, -1f);
    }

    public partial class ScriptableObject : Object
    {
        internal bool awoken;
        public ScriptableObject() { EngineLoop.assets.Add(this); }
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));
        public static ScriptableObject CreateInstance(Type type)
        {
            var so = (ScriptableObject)Activator.CreateInstance(type, true);
            EngineLoop.InitScriptableObject(so);
            return so;
        }
    }

    public partial class Transform : Component, IEnumerable
    {
        internal Transform parentT;
        internal List<Transform> children = new List<Transform>();
        internal Vector3 lpos;
        internal Quaternion lrot = Quaternion.identity;
        internal Vector3 lscale = new Vector3(1f, 1f, 1f);

        internal virtual Vector3 LocalPos { get => lpos; set => lpos = value; }
        public Vector3 localPosition { get => LocalPos; set => LocalPos = value; }
        public Quaternion localRotation { get => lrot; set => lrot = value; }
        public Vector3 localScale { get => lscale; set => lscale = value; }
        public Vector3 localEulerAngles { get => LoopMath.ToEuler(lrot); set => lrot = LoopMath.FromEuler(value); }
        public Vector3 position
        {
            get => parentT is null ? LocalPos : parentT.TransformPoint(LocalPos);
            set => LocalPos = parentT is null ? value : parentT.InverseTransformPoint(value);
        }
        public Quaternion rotation
        {
            get => parentT is null ? lrot : LoopMath.Mul(parentT.rotation, lrot);
            set => lrot = parentT is null ? value : LoopMath.Mul(LoopMath.Inverse(parentT.rotation), value);
        }
        public Vector3 lossyScale => parentT is null ? lscale : LoopMath.Mul(parentT.lossyScale, lscale);
        public Vector3 forward => LoopMath.Rotate(rotation, new Vector3(0f, 0f, 1f));

        public Vector3 TransformPoint(Vector3 p)
        {
            var q = LocalPos + LoopMath.Rotate(lrot, LoopMath.Mul(lscale, p));
            return parentT is null ? q : parentT.TransformPoint(q);
        }
        public Vector3 InverseTransformPoint(Vector3 p)
        {
            var q = parentT is null ? p : parentT.InverseTransformPoint(p);
            return LoopMath.Div(LoopMath.Rotate(LoopMath.Inverse(lrot), q - LocalPos), lscale);
        }
        public Vector3 TransformVector(Vector3 v)
        {
            var q = LoopMath.Rotate(lrot, LoopMath.Mul(lscale, v));
            return parentT is null ? q : parentT.TransformVector(q);
        }
        public Vector3 InverseTransformVector(Vector3 v)
        {
            var q = parentT is null ? v : parentT.InverseTransformVector(v);
            return LoopMath.Div(LoopMath.Rotate(LoopMath.Inverse(lrot), q), lscale);
        }

        public Transform parent { get => parentT; set => SetParent(value, true); }
        public Transform root { get { var t = this; while (t.parentT is not null) t = t.parentT; return t; } }
        public int childCount => children.Count;
        public Transform GetChild(int index) => children[index];
        public void SetParent(Transform p) => SetParent(p, true);
        public void SetParent(Transform p, bool worldPositionStays)
        {
            if (ReferenceEquals(p, parentT) || (p is object && p.IsChildOf(this))) return;
            Vector3 wp = position, ws = lossyScale; Quaternion wr = rotation;
            parentT?.children.Remove(this);
            parentT = p;
            p?.children.Add(this);
            if (worldPositionStays)
            {
                rotation = wr;
                lscale = p is null ? ws : LoopMath.Div(ws, p.lossyScale);
                position = wp;
            }
            go.RefreshActive();
        }
        public bool IsChildOf(Transform p) { for (var t = this; t is not null; t = t.parentT) if (ReferenceEquals(t, p)) return true; return false; }
        public Transform Find(string path)
        {
            var t = this;
            foreach (var part in path.Split('/'))
            {
                Transform next = null;
                foreach (var ch in t.children) if (ch.go.name == part) { next = ch; break; }
                if (next is null) return null;
                t = next;
            }
            return t;
        }
        public int GetSiblingIndex() => parentT is not null ? parentT.children.IndexOf(this) : EngineLoop.RootIndex(this);
        /// <summary>
        /// A root transform keeps its place in this stub, unlike Unity, which also reorders root
        /// objects within their scene.
        /// </summary>
        public void SetSiblingIndex(int index)
        {
            if (parentT is null) return;
            var l = parentT.children;
            l.Remove(this);
            l.Insert(Math.Clamp(index, 0, l.Count), this);
        }
        public void SetAsFirstSibling() => SetSiblingIndex(0);
        public void SetAsLastSibling() => SetSiblingIndex(int.MaxValue);
        public IEnumerator GetEnumerator() => children.ToArray().GetEnumerator();
    }

    public partial class RectTransform : Transform
    {
        public enum Axis { Horizontal, Vertical }

        internal Vector2 aMin = new Vector2(0.5f, 0.5f), aMax = new Vector2(0.5f, 0.5f), aPos, size = new Vector2(100f, 100f), piv = new Vector2(0.5f, 0.5f);

        public Vector2 anchorMin { get => aMin; set => aMin = value; }
        public Vector2 anchorMax { get => aMax; set => aMax = value; }
        public Vector2 anchoredPosition { get => aPos; set => aPos = value; }
        public Vector2 sizeDelta { get => size; set => size = value; }
        public Vector2 pivot { get => piv; set => piv = value; }

        void ParentRect(out float px, out float py, out float pw, out float ph)
        {
            if (parentT is RectTransform p) { p.Size(out pw, out ph); px = -p.piv.x * pw; py = -p.piv.y * ph; }
            else { px = py = pw = ph = 0f; }
        }
        void Size(out float w, out float h)
        {
            ParentRect(out _, out _, out float pw, out float ph);
            w = pw * (aMax.x - aMin.x) + size.x;
            h = ph * (aMax.y - aMin.y) + size.y;
        }
        void AnchorRef(out float rx, out float ry)
        {
            ParentRect(out float px, out float py, out float pw, out float ph);
            rx = px + pw * (aMin.x + (aMax.x - aMin.x) * piv.x);
            ry = py + ph * (aMin.y + (aMax.y - aMin.y) * piv.y);
        }
        internal override Vector3 LocalPos
        {
            get { AnchorRef(out float rx, out float ry); return new Vector3(rx + aPos.x, ry + aPos.y, lpos.z); }
            set { AnchorRef(out float rx, out float ry); aPos = new Vector2(value.x - rx, value.y - ry); lpos.z = value.z; }
        }
        public Rect rect { get { Size(out float w, out float h); return new Rect(-piv.x * w, -piv.y * h, w, h); } }
        public Vector2 offsetMin
        {
            get => new Vector2(aPos.x - size.x * piv.x, aPos.y - size.y * piv.y);
            set { var max = offsetMax; size = new Vector2(max.x - value.x, max.y - value.y); aPos = new Vector2(value.x + size.x * piv.x, value.y + size.y * piv.y); }
        }
        public Vector2 offsetMax
        {
            get => new Vector2(aPos.x + size.x * (1f - piv.x), aPos.y + size.y * (1f - piv.y));
            set { var min = offsetMin; size = new Vector2(value.x - min.x, value.y - min.y); aPos = new Vector2(min.x + size.x * piv.x, min.y + size.y * piv.y); }
        }
        public void SetSizeWithCurrentAnchors(Axis axis, float s)
        {
            ParentRect(out _, out _, out float pw, out float ph);
            if (axis == Axis.Horizontal) size = new Vector2(s - pw * (aMax.x - aMin.x), size.y);
            else size = new Vector2(size.x, s - ph * (aMax.y - aMin.y));
        }
        public void GetLocalCorners(Vector3[] corners)
        {
            Size(out float w, out float h);
            float x0 = -piv.x * w, y0 = -piv.y * h;
            corners[0] = new Vector3(x0, y0, 0f); corners[1] = new Vector3(x0, y0 + h, 0f);
            corners[2] = new Vector3(x0 + w, y0 + h, 0f); corners[3] = new Vector3(x0 + w, y0, 0f);
        }
        public void GetWorldCorners(Vector3[] corners)
        {
            GetLocalCorners(corners);
            for (int i = 0; i < 4; i++) corners[i] = TransformPoint(corners[i]);
        }
    }
}
