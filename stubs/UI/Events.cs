// Stand-in for UnityEngine.Events (UnityEvent, UnityAction): listener lists invoked in order.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);

    [Serializable]
    public abstract class UnityEventBase
    {
        // Listeners added at run time are not serialized: kept outside the object, so an Instantiate copy starts without them, as in Unity.
        private static readonly ConditionalWeakTable<UnityEventBase, List<Delegate>> listeners = new ConditionalWeakTable<UnityEventBase, List<Delegate>>();
        protected List<Delegate> Calls => listeners.GetValue(this, _ => new List<Delegate>());
        protected void Add(Delegate d) { if (d != null) Calls.Add(d); }
        protected void Remove(Delegate d) { int i = Calls.LastIndexOf(d); if (i >= 0) Calls.RemoveAt(i); }
        protected Delegate[] Snapshot() => Calls.ToArray();
        public void RemoveAllListeners() => Calls.Clear();

        // Listeners set in the scene or prefab: "Type.Method" on a component of the target object, run before the ones added at run time.
        [SerializeField] private List<PersistentCall> m_PersistentCalls = new List<PersistentCall>();

        protected void InvokePersistent(object[] args)
        {
            foreach (var call in m_PersistentCalls)
            {
                int dot = call.method.LastIndexOf('.');
                foreach (Component c in call.target.GetComponents<Component>())
                {
                    if (c.GetType().Name != call.method.Substring(0, dot)) continue;
                    string name = call.method.Substring(dot + 1);
                    var methods = c.GetType().GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                    // A call set with an object argument (e.g. Back(Button) given the button itself) gets that object's component of the parameter's type,
                    // one set with a value (e.g. SetZoomLevel(int) given 2) gets that value.
                    bool constant = call.argument != null || !string.IsNullOrEmpty(call.value);
                    var method = (constant ? Array.Find(methods, m => m.Name == name && m.GetParameters().Length == 1) : null)
                        ?? Array.Find(methods, m => m.Name == name && m.GetParameters().Length == args.Length)
                        ?? c.GetType().GetMethod(name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, Type.EmptyTypes, null);
                    var parameters = method.GetParameters();
                    object[] values = parameters.Length == 0 ? null : parameters.Length == args.Length ? args
                        : new object[] { call.argument == null ? Convert.ChangeType(call.value, parameters[0].ParameterType, CultureInfo.InvariantCulture)
                            : parameters[0].ParameterType == typeof(GameObject) ? call.argument : call.argument.GetComponent(parameters[0].ParameterType) };
                    try { method.Invoke(c, values); }
                    catch (TargetInvocationException e) { ExceptionDispatchInfo.Capture(e.InnerException).Throw(); }
                    break;
                }
            }
        }
    }

    [Serializable]
    public class PersistentCall
    {
        public GameObject target;
        public string method;
        public GameObject argument;
        public string value;
    }

    [Serializable]
    public class UnityEvent : UnityEventBase
    {
        public void AddListener(UnityAction call) => Add(call);
        public void RemoveListener(UnityAction call) => Remove(call);
        public void Invoke() { InvokePersistent(new object[0]); foreach (UnityAction c in Snapshot()) c(); }
    }

    [Serializable]
    public class UnityEvent<T0> : UnityEventBase
    {
        public void AddListener(UnityAction<T0> call) => Add(call);
        public void RemoveListener(UnityAction<T0> call) => Remove(call);
        public void Invoke(T0 arg0) { InvokePersistent(new object[] { arg0 }); foreach (UnityAction<T0> c in Snapshot()) c(arg0); }
    }
}
