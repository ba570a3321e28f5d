// Stand-in for UnityEngine's player loop and Time: lifecycle calls, frame phases, Invoke timers and the destroy queue, driven by the host.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public static partial class Time
    {
        internal static double t, ut, ft;
        static float scale = 1f;
        public static float time => (float)t;
        public static float unscaledTime => (float)ut;
        public static float deltaTime { get; internal set; }
        public static float unscaledDeltaTime { get; internal set; }
        /// <summary>
        /// The fixed step is one frame (1/60 s) multiplied by timeScale, or one unscaled frame when
        /// timeScale is 0, and it cannot be set. In Unity, fixedDeltaTime is a settable value, 0.02
        /// s by default, and timeScale does not change it.
        /// </summary>
        public static float fixedDeltaTime => scale > 0f ? EngineLoop.FrameDuration * scale : EngineLoop.FrameDuration;
        public static float timeScale { get => scale; set => scale = Math.Max(0f, value); }
        public static int frameCount { get; internal set; }
    }

    public static partial class EngineLoop
    {
        public const float FrameDuration = 1f / 60f;
        const double Eps = 1e-6;

        internal sealed class Life
        {
            public MethodInfo Awake, OnEnable, Start, OnDisable, OnDestroy, Update, LateUpdate, FixedUpdate;
        }
        sealed class Timer { public MonoBehaviour owner; public string method; public double at; public float repeat; }

        internal static readonly List<GameObject> objects = new List<GameObject>();
        internal static readonly List<ScriptableObject> assets = new List<ScriptableObject>();
        static readonly List<Component> updaters = new List<Component>();
        static readonly List<Component> pendingStart = new List<Component>();
        static readonly List<Object> destroyQueue = new List<Object>();
        static readonly List<(Object obj, double at)> timedDestroys = new List<(Object, double)>();
        static readonly List<Timer> timers = new List<Timer>();
        static readonly Dictionary<Type, Life> lives = new Dictionary<Type, Life>();
        static readonly Dictionary<(Type, string), MethodInfo> messages = new Dictionary<(Type, string), MethodInfo>();
        static bool quit, anyDestroyed;

        public static readonly List<Exception> Exceptions = new List<Exception>();

        public static bool QuitRequested
        {
            get => quit;
            set
            {
                if (value && !quit) { quit = true; SendToAll("OnApplicationQuit"); }
                quit = value;
            }
        }

        internal static int RootIndex(Transform t)
        {
            int i = 0;
            foreach (var g in objects)
            {
                if (g.destroyed || g.isAsset || g.transform.parentT is not null) continue;
                if (ReferenceEquals(g.transform, t)) return i;
                i++;
            }
            return 0;
        }

        public static void LogException(Exception e)
        {
            if (e is TargetInvocationException && e.InnerException != null) e = e.InnerException;
            if (Exceptions.Count < 1000) Exceptions.Add(e);
            Console.Error.WriteLine("Exception: " + e);
        }

        // --- frames ---

        public static void Step()
        {
            Time.frameCount++;
            // Every frame advances unscaled time by exactly 1/60 s, however much real time passes,
            // whereas Unity measures each frame's real duration. With timeScale 0.5, for example,
            // deltaTime becomes 1/120 s.
            Time.unscaledDeltaTime = FrameDuration;
            Time.deltaTime = FrameDuration * Time.timeScale;
            Time.ut += FrameDuration;
            Time.t += Time.deltaTime;
            RunStarts();
            // FixedUpdate, the physics step and fixed-update coroutines run exactly once per frame
            // whenever timeScale is above 0, and never while it is 0. Unity instead runs as many
            // fixed steps as the elapsed fixed time calls for, which may be none or several in one
            // frame.
            if (Time.timeScale > 0f)
            {
                Time.ft += Time.deltaTime;
                RunPhase(2);
                Guard(Physics2D.EngineStep);
                Coroutine.Resume(Coroutine.Fixed);
                RunStarts();
            }
            RunPhase(0);
            Coroutine.Resume(Coroutine.Frame);
            RunTimers();
            Guard(() => DG.Tweening.DOTween.EngineStep(Time.deltaTime, Time.unscaledDeltaTime));
            RunPhase(1);
            Guard(UI.LayoutRebuilder.EngineStep);
            Coroutine.Resume(Coroutine.EndOfFrame);
            ProcessDestroys();
            if (quit)
                foreach (var g in objects.ToArray()) if (!g.destroyed && !g.isAsset && g.transform.parentT is null) DestroyNow(g);
            Guard(Input.EndFrame);
        }

        public static void Run(float seconds)
        {
            double end = Time.ut + seconds - Eps;
            while (Time.ut < end && !quit) Step();
        }

        public static void Reset()
        {
            foreach (var g in objects.ToArray()) if (!g.destroyed && g.transform.parentT is null) DestroyNow(g);
            foreach (var so in assets.ToArray()) DestroyNow(so);
            objects.Clear(); assets.Clear(); updaters.Clear(); pendingStart.Clear();
            destroyQueue.Clear(); timedDestroys.Clear(); timers.Clear();
            Coroutine.Clear();
            Exceptions.Clear();
            Time.t = Time.ut = Time.ft = 0; Time.deltaTime = Time.unscaledDeltaTime = 0f;
            Time.frameCount = 0; Time.timeScale = 1f;
            quit = false; anyDestroyed = false;
            DG.Tweening.DOTween.Clear();
            Physics2D.ResetContacts();
            Input.Reset();
            UnityEngine.Localization.Settings.LocalizationSettings.Reload();
        }

        static void Guard(Action a) { try { a(); } catch (Exception e) { LogException(e); } }

        static void RunStarts()
        {
            for (int round = 0; round < 100 && pendingStart.Count > 0; round++)
            {
                var batch = pendingStart.ToArray();
                pendingStart.Clear();
                foreach (var c in batch)
                    if (!c.destroyed && c.running && !c.started) { c.started = true; Call(c, c.life.Start); }
            }
        }

        static void RunPhase(int phase)
        {
            int n = updaters.Count;
            for (int i = 0; i < n; i++)
            {
                var c = updaters[i];
                if (!c.running || !c.started || c.destroyed) continue;
                var a = phase == 0 ? c.update : phase == 1 ? c.lateUpdate : c.fixedUpdate;
                if (a == null) continue;
                try { a(); } catch (Exception e) { LogException(e); }
            }
        }

        // --- lifecycle ---

        internal static Life LifeOf(Type type)
        {
            if (lives.TryGetValue(type, out var l)) return l;
            l = new Life
            {
                Awake = Find(type, "Awake"), OnEnable = Find(type, "OnEnable"), Start = Find(type, "Start"),
                OnDisable = Find(type, "OnDisable"), OnDestroy = Find(type, "OnDestroy"),
                Update = Find(type, "Update"), LateUpdate = Find(type, "LateUpdate"), FixedUpdate = Find(type, "FixedUpdate"),
            };
            lives[type] = l;
            return l;
        }

        static MethodInfo Find(Type type, string name)
        {
            for (var k = type; k != null && k != typeof(MonoBehaviour) && k != typeof(Behaviour) && k != typeof(Component)
                 && k != typeof(ScriptableObject) && k != typeof(Object) && k != typeof(object); k = k.BaseType)
            {
                var m = k.GetMethod(name, BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
                if (m != null) return m;
            }
            return null;
        }

        static Action Bind(Component c, MethodInfo m)
        {
            if (m == null) return null;
            if (m.ReturnType == typeof(void)) return (Action)Delegate.CreateDelegate(typeof(Action), c, m);
            return () => m.Invoke(c, null);
        }

        internal static void Register(Component c)
        {
            c.life = LifeOf(c.GetType());
            c.update = Bind(c, c.life.Update);
            c.lateUpdate = Bind(c, c.life.LateUpdate);
            c.fixedUpdate = Bind(c, c.life.FixedUpdate);
            if (c.update != null || c.lateUpdate != null || c.fixedUpdate != null) updaters.Add(c);
        }

        internal static void Call(Object target, MethodInfo m)
        {
            if (m == null) return;
            try
            {
                var r = m.Invoke(target, null);
                if (r is IEnumerator e && target is MonoBehaviour mb) mb.StartCoroutine(e);
            }
            catch (Exception e) { LogException(e); }
        }

        internal static void Activate(Component c)
        {
            if (c.life == null) return;
            if (!c.awoken) { c.awoken = true; Call(c, c.life.Awake); }
            if (c.destroyed || !c.go.activeH || c.running || !c.IsEnabled) return;
            c.running = true;
            Call(c, c.life.OnEnable);
            if (!c.started) pendingStart.Add(c);
        }

        internal static void Deactivate(Component c, bool objectGoesInactive)
        {
            if (c.running) { c.running = false; Call(c, c.life?.OnDisable); }
            if (objectGoesInactive && c is MonoBehaviour mb) Coroutine.StopAll(mb);
        }

        internal static void EnabledChanged(Behaviour b)
        {
            if (b.go is null || !b.go.activeH || !b.awoken || b.destroyed) return;
            if (b.enabledField && !b.running)
            {
                b.running = true;
                Call(b, b.life.OnEnable);
                if (!b.started) pendingStart.Add(b);
            }
            else if (!b.enabledField && b.running) { b.running = false; Call(b, b.life.OnDisable); }
        }

        public static void InitScriptableObject(ScriptableObject so)
        {
            if (so.awoken) return;
            so.awoken = true;
            var l = LifeOf(so.GetType());
            Call(so, l.Awake);
            Call(so, l.OnEnable);
        }

        // --- prefabs (assets: outside the scene, never awake) ---

        public static GameObject CreatePrefab(string name, params Type[] components)
        {
            var g = new GameObject(name, true, false);
            foreach (var t in components) g.AddComponent(t);
            return g;
        }

        public static GameObject CreatePrefabChild(Transform parent, string name, params Type[] components)
        {
            var g = new GameObject(name, true, components.Length > 0 && components[0] == typeof(RectTransform));
            g.transform.parentT = parent;
            parent.children.Add(g.transform);
            g.isAsset = false;
            g.RefreshActive();
            foreach (var t in components) g.AddComponent(t);
            return g;
        }

        // --- finding ---

        internal static IEnumerable<Object> FindAll(Type type, bool includeInactive)
        {
            if (typeof(ScriptableObject).IsAssignableFrom(type))
            {
                foreach (var so in assets.ToArray()) if (!so.destroyed && type.IsInstanceOfType(so)) yield return so;
                yield break;
            }
            bool wantGo = type == typeof(GameObject);
            for (int i = 0; i < objects.Count; i++)
            {
                var g = objects[i];
                if (g.destroyed || !(includeInactive || g.activeH) || g.transform.root.go.isAsset) continue;
                if (wantGo) { yield return g; continue; }
                foreach (var c in g.comps.ToArray()) if (type.IsInstanceOfType(c) && !c.destroyed) yield return c;
            }
        }

        // --- messages ---

        public static void SendMessage(Component target, string method, object arg)
        {
            if (target is null || target.destroyed || target.go is null || !target.go.activeH || !target.IsEnabled) return;
            var m = MessageMethod(target.GetType(), method);
            if (m == null) return;
            try { m.Invoke(target, m.GetParameters().Length == 0 ? null : new[] { arg }); }
            catch (Exception e) { LogException(e); }
        }

        public static void SendMessageToObject(GameObject target, string method, object arg)
        {
            if (target is null || target.destroyed) return;
            foreach (var c in target.comps.ToArray()) if (c is MonoBehaviour) SendMessage(c, method, arg);
        }

        static MethodInfo MessageMethod(Type type, string name)
        {
            if (messages.TryGetValue((type, name), out var m)) return m;
            for (var k = type; k != null && m == null; k = k.BaseType)
                foreach (var x in k.GetMethods(BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                    if (x.Name == name && x.GetParameters().Length <= 1) { m = x; if (x.GetParameters().Length == 1) break; }
            messages[(type, name)] = m;
            return m;
        }

        static void SendToAll(string method)
        {
            foreach (var g in objects.ToArray())
                if (!g.destroyed && g.activeH) SendMessageToObject(g, method, null);
        }

        // --- Invoke timers ---

        internal static void AddInvoke(MonoBehaviour owner, string method, float time, float repeat)
            => timers.Add(new Timer { owner = owner, method = method, at = Time.t + time, repeat = repeat });

        internal static void CancelInvoke(MonoBehaviour owner, string method)
            => timers.RemoveAll(x => ReferenceEquals(x.owner, owner) && (method == null || x.method == method));

        static void RunTimers()
        {
            foreach (var x in timers.ToArray())
            {
                if (x.owner.destroyed) { timers.Remove(x); continue; }
                if (Time.t + Eps < x.at) continue;
                if (x.repeat > 0f) x.at += x.repeat; else timers.Remove(x);
                var m = MessageMethod(x.owner.GetType(), x.method);
                if (m != null && m.GetParameters().Length == 0) Call(x.owner, m);
            }
        }

        // --- destruction ---

        internal static void QueueDestroy(Object obj, float delay)
        {
            if (obj is null || obj.destroyed) return;
            if (delay > 0f) timedDestroys.Add((obj, Time.t + delay));
            else if (!destroyQueue.Contains(obj)) destroyQueue.Add(obj);
        }

        static void ProcessDestroys()
        {
            for (int i = timedDestroys.Count - 1; i >= 0; i--)
                if (timedDestroys[i].at <= Time.t + Eps) { destroyQueue.Add(timedDestroys[i].obj); timedDestroys.RemoveAt(i); }
            for (int round = 0; round < 100 && destroyQueue.Count > 0; round++)
            {
                var batch = destroyQueue.ToArray();
                destroyQueue.Clear();
                foreach (var o in batch) DestroyNow(o);
            }
            if (anyDestroyed)
            {
                anyDestroyed = false;
                objects.RemoveAll(g => g.destroyed);
                updaters.RemoveAll(c => c.destroyed);
                assets.RemoveAll(s => s.destroyed);
            }
        }

        internal static void DestroyNow(Object obj)
        {
            if (obj is null || obj.destroyed) return;
            anyDestroyed = true;
            switch (obj)
            {
                case GameObject g: DestroyTree(g); break;
                case Transform t: Debug.LogError("Can't destroy Transform component of '" + t.name + "'."); break;
                case Component c:
                    Deactivate(c, true);
                    if (c.awoken) Call(c, c.life?.OnDestroy);
                    c.destroyed = true;
                    c.go.comps.Remove(c);
                    if (c is MonoBehaviour mb) CancelInvoke(mb, null);
                    break;
                case ScriptableObject so:
                    var l = LifeOf(so.GetType());
                    if (so.awoken) { Call(so, l.OnDisable); Call(so, l.OnDestroy); }
                    so.destroyed = true;
                    break;
                default: obj.destroyed = true; break;
            }
        }

        static void DestroyTree(GameObject root)
        {
            var all = new List<GameObject>();
            void Collect(Transform t) { all.Add(t.go); foreach (var ch in t.children) Collect(ch); }
            Collect(root.transform);
            foreach (var g in all) foreach (var c in g.comps.ToArray()) Deactivate(c, true);
            foreach (var g in all) { g.activeH = false; foreach (var c in g.comps.ToArray()) if (c.awoken && c.life != null) Call(c, c.life.OnDestroy); }
            foreach (var g in all)
            {
                foreach (var c in g.comps) { c.destroyed = true; if (c is MonoBehaviour mb) CancelInvoke(mb, null); }
                g.destroyed = true;
            }
            root.transform.parentT?.children.Remove(root.transform);
            root.transform.parentT = null;
        }
    }
}
