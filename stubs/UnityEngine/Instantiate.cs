// Stand-in for UnityEngine's Object.Instantiate: copies object trees and serialized fields, remapping references into the copy.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    internal static class Instantiator
    {
        static readonly Assembly stubs = typeof(Object).Assembly;
        static readonly Dictionary<Type, FieldInfo[]> fieldCache = new Dictionary<Type, FieldInfo[]>();
        static readonly Dictionary<Type, bool> plainCache = new Dictionary<Type, bool>();
        const BindingFlags All = BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

        public static Object Clone(Object original, Transform parent, bool worldStays, Vector3? position, Quaternion rotation)
        {
            if (original == null) throw new ArgumentException("The Object you want to instantiate is null.");
            if (original is ScriptableObject so) return CloneAsset(so);
            GameObject src = original as GameObject ?? (original as Component)?.go;
            if (src is null)
            {
                var copy = original.ShallowCopy();
                copy.name = original.name + "(Clone)";
                return copy;
            }

            var map = new Dictionary<Object, Object>(ReferenceEqualityComparer.Instance);
            var pairs = new List<(Component src, Component dst)>();
            var root = CloneTree(src.transform, null, map, pairs);
            root.objName = src.objName + "(Clone)";
            foreach (var (s, d) in pairs) CopyFields(s, d, map, 0);

            var st = src.transform;
            var rt = root.transform;
            if (parent is not null)
            {
                rt.parentT = parent;
                parent.children.Add(rt);
            }
            if (position.HasValue) { rt.position = position.Value; rt.rotation = rotation; }
            else if (parent is null || worldStays)
            {
                rt.position = st.position;
                rt.rotation = st.rotation;
                rt.lscale = parent is null ? st.lossyScale : LoopMath.Div(st.lossyScale, parent.lossyScale);
            }
            root.isAsset = false;
            root.RefreshActive();
            return map[original];
        }

        static GameObject CloneTree(Transform st, Transform parent, Dictionary<Object, Object> map, List<(Component, Component)> pairs)
        {
            var sg = st.go;
            var g = new GameObject(sg.objName, true, st is RectTransform);
            g.self = sg.self; g.layer = sg.layer; g.tag = sg.tag;
            map[sg] = g;
            var t = g.transform;
            map[st] = t;
            t.lpos = st.lpos; t.lrot = st.lrot; t.lscale = st.lscale;
            if (st is RectTransform sr && t is RectTransform tr) { tr.aMin = sr.aMin; tr.aMax = sr.aMax; tr.aPos = sr.aPos; tr.size = sr.size; tr.piv = sr.piv; }
            foreach (var sc in sg.comps)
            {
                if (sc is Transform) continue;
                var dc = g.NewComponent(sc.GetType());
                if (sc is Behaviour sb) ((Behaviour)dc).enabledField = sb.enabledField;
                map[sc] = dc;
                pairs.Add((sc, dc));
            }
            if (parent is not null)
            {
                g.isAsset = false;
                t.parentT = parent;
                parent.children.Add(t);
            }
            foreach (var ch in st.children) CloneTree(ch, t, map, pairs);
            return g;
        }

        static ScriptableObject CloneAsset(ScriptableObject src)
        {
            var dst = (ScriptableObject)Create(src.GetType());
            CopyFields(src, dst, new Dictionary<Object, Object>(ReferenceEqualityComparer.Instance), 0);
            dst.name = src.name + "(Clone)";
            EngineLoop.InitScriptableObject(dst);
            return dst;
        }

        static object Create(Type t)
        {
            try { return Activator.CreateInstance(t, true); }
            catch (MissingMethodException) { return RuntimeHelpers.GetUninitializedObject(t); }
        }

        static void CopyFields(object src, object dst, Dictionary<Object, Object> map, int depth)
        {
            foreach (var f in FieldsOf(src.GetType())) f.SetValue(dst, CopyValue(f.GetValue(src), map, depth));
        }

        static FieldInfo[] FieldsOf(Type type)
        {
            if (fieldCache.TryGetValue(type, out var cached)) return cached;
            var l = new List<FieldInfo>();
            for (var k = type; k != null && k != typeof(object) && k != typeof(Object) && k != typeof(Component) && k != typeof(Behaviour)
                 && k != typeof(MonoBehaviour) && k != typeof(ScriptableObject) && k != typeof(Transform) && k != typeof(RectTransform); k = k.BaseType)
            {
                bool stub = k.Assembly == stubs;
                foreach (var f in k.GetFields(All))
                {
                    if (stub ? typeof(Delegate).IsAssignableFrom(f.FieldType) : !IsSerialized(f)) continue;
                    l.Add(f);
                }
            }
            return fieldCache[type] = l.ToArray();
        }

        static bool IsSerialized(FieldInfo f)
        {
            if (f.IsInitOnly || f.IsDefined(typeof(NonSerializedAttribute), false)) return false;
            bool byRef = false, marked = false;
            foreach (var a in f.CustomAttributes)
            {
                var n = a.AttributeType.Name;
                if (n == "SerializeReference") byRef = true;
                else if (n == "SerializeField") marked = true;
            }
            if (!f.IsPublic && !marked && !byRef) return false;
            return byRef ? !f.FieldType.IsValueType : SerializableType(f.FieldType, 0);
        }

        static bool SerializableType(Type t, int depth)
        {
            if (t.IsPrimitive || t.IsEnum || t == typeof(string) || typeof(Object).IsAssignableFrom(t)) return true;
            if (typeof(Delegate).IsAssignableFrom(t) || t.IsInterface || t.IsPointer || t == typeof(object)) return false;
            if (depth > 1) return false;
            if (t.IsArray) return t.GetArrayRank() == 1 && SerializableType(t.GetElementType(), depth + 1);
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>)) return SerializableType(t.GetGenericArguments()[0], depth + 1);
            if (t.IsValueType && t.Assembly == stubs) return true;
            if (IsSystem(t) || t.IsAbstract) return false;
            return t.IsDefined(typeof(SerializableAttribute), false);
        }

        static bool IsSystem(Type t) => t.Namespace != null && (t.Namespace == "System" || t.Namespace.StartsWith("System."));

        static bool IsPlain(Type t)
        {
            if (t.IsPrimitive || t.IsEnum || t == typeof(string)) return true;
            if (!t.IsValueType) return false;
            if (plainCache.TryGetValue(t, out var p)) return p;
            plainCache[t] = true;
            p = true;
            foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)) if (!IsPlain(f.FieldType)) { p = false; break; }
            return plainCache[t] = p;
        }

        static object CopyValue(object v, Dictionary<Object, Object> map, int depth)
        {
            // A null field stays null in the copy; Unity's serializer gives null arrays, lists and
            // plain serializable class fields a new empty instance.
            if (v == null) return null;
            if (v is Object o) return map.TryGetValue(o, out var m) ? m : o;
            var t = v.GetType();
            if (IsPlain(t) || v is Delegate || v is Type || depth > 10) return v;
            if (v is Array a)
            {
                var et = t.GetElementType();
                if (IsPlain(et) || a.Rank != 1) return a.Clone();
                var n = Array.CreateInstance(et, a.Length);
                for (int i = 0; i < a.Length; i++) n.SetValue(CopyValue(a.GetValue(i), map, depth + 1), i);
                return n;
            }
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>))
            {
                var l = (IList)v;
                var n = (IList)Activator.CreateInstance(t, l.Count);
                foreach (var x in l) n.Add(CopyValue(x, map, depth + 1));
                return n;
            }
            if (IsSystem(t))
            {
                foreach (var c in t.GetConstructors())
                {
                    var ps = c.GetParameters();
                    if (ps.Length == 1 && !ps[0].ParameterType.IsValueType && ps[0].ParameterType.IsInstanceOfType(v)) return c.Invoke(new[] { v });
                }
                return v;
            }
            if (!t.IsDefined(typeof(SerializableAttribute), false)) return v;
            // Copies the runtime type, so a derived object in a base-typed field keeps its type,
            // where Unity without SerializeReference rebuilds it as the declared type. Each field
            // gets its own copy, so an object shared between SerializeReference fields is no
            // longer shared, unlike Unity.
            var copy = t.IsValueType ? Activator.CreateInstance(t) : Create(t);
            CopyFields(v, copy, map, depth + 1);
            return copy;
        }
    }
}
