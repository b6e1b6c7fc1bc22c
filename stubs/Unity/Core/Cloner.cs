// Plain stand-in for the Unity engine, written from this project's callers.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    // Object.Instantiate: copies a hierarchy with its components and the field values the engine serialises.
    internal static class Cloner
    {
        static readonly Dictionary<Type, FieldInfo[]> s_fields = new Dictionary<Type, FieldInfo[]>();
        static readonly MethodInfo s_memberwise = typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic);

        internal static Object Clone(Object original, Transform parent, bool worldPositionStays, (Vector3 pos, Quaternion rot)? place)
        {
            if (!original) throw new ArgumentException("The Object you want to instantiate is null.");
            if (original is not GameObject && original is not Component)
            {
                var copy = (Object)s_memberwise.Invoke(original, null);
                copy.u_id = new Object().u_id;
                copy.u_name = original.u_name + "(Clone)";
                CopyFields(original, copy, new Dictionary<object, object>(ReferenceEqualityComparer.Instance));
                return copy;
            }
            var srcRoot = original as GameObject ?? ((Component)original).u_go;
            var map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
            var root = Build(srcRoot, map);
            root.u_suspended = true;
            root.u_name = srcRoot.u_name + "(Clone)";
            foreach (var pair in new List<KeyValuePair<object, object>>(map))
                if (pair.Key is Component sc) CopyFields(sc, pair.Value, map);
            Transform st = srcRoot.transform, t = root.transform;
            if (parent != null) t.SetParent(parent, false);
            if (place.HasValue) t.SetPositionAndRotation(place.Value.pos, place.Value.rot);
            else if (parent == null || worldPositionStays) t.SetPositionAndRotation(st.position, st.rotation);
            root.u_suspended = false;
            Scene.Sync(root);
            return (Object)map[original];
        }

        static GameObject Build(GameObject src, Dictionary<object, object> map)
        {
            var g = new GameObject(src.u_name, src.transform.GetType()) { tag = src.tag, layer = src.layer };
            g.u_activeSelf = src.u_activeSelf;
            g.u_hideFlags = src.u_hideFlags;
            g.u_suspended = true;
            map[src] = g;
            map[src.transform] = g.transform;
            var t = g.transform;
            t.u_localPosition = src.transform.u_localPosition; t.u_localRotation = src.transform.u_localRotation; t.u_localScale = src.transform.u_localScale;
            foreach (var c in src.u_components)
            {
                if (c is Transform || c.u_destroyed) continue;
                var n = (Component)Activator.CreateInstance(c.GetType(), true);
                g.Attach(n);
                map[c] = n;
            }
            foreach (var ch in src.transform.u_children)
            {
                var cg = Build(ch.u_go, map);
                cg.transform.u_parent = t;
                t.u_children.Add(cg.transform);
                cg.u_suspended = false;
            }
            g.u_suspended = false;
            return g;
        }

        static FieldInfo[] Fields(Type type)
        {
            if (s_fields.TryGetValue(type, out var f)) return f;
            var list = new List<FieldInfo>();
            // Unlike Unity, which copies only public or [SerializeField] fields and only types it
            // can serialise, this keeps private fields without that attribute and fields whose
            // struct type lacks [Serializable]. The copy therefore gets the original's values
            // where Unity would leave the clone's own initial value.
            for (var t = type; t != null && t != typeof(Object) && t != typeof(object); t = t.BaseType)
                foreach (var fi in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (!fi.IsInitOnly && !fi.IsDefined(typeof(NonSerializedAttribute), false) && !typeof(Delegate).IsAssignableFrom(fi.FieldType) && !Plain(fi.FieldType)) list.Add(fi);
            return s_fields[type] = list.ToArray();
        }

        // An object of a class the engine does not serialise: the copy keeps its own initial value.
        static bool Plain(Type t) => t.IsClass && t != typeof(string) && t != typeof(Type) && !t.IsArray && !t.IsGenericType &&
            !typeof(Object).IsAssignableFrom(t) && !t.IsDefined(typeof(SerializableAttribute), false);

        static void CopyFields(object src, object dst, Dictionary<object, object> map)
        {
            foreach (var f in Fields(src.GetType())) f.SetValue(dst, Value(f.GetValue(src), map));
        }

        static object Value(object v, Dictionary<object, object> map)
        {
            if (v == null) return null;
            if (v is Object o) return map.TryGetValue(o, out var m) ? m : o;
            Type type = v.GetType();
            if (type.IsPrimitive || type.IsEnum || v is string || v is Type || v is Delegate) return v;
            if (map.TryGetValue(v, out var done)) return done;
            if (type.IsValueType) { if (!HasReferences(type)) return v; var box = s_memberwise.Invoke(v, null); CopyFields(box, box, map); return box; }
            if (v is Array a)
            {
                var na = (Array)a.Clone();
                map[v] = na;
                if (!type.GetElementType().IsPrimitive) for (int i = 0; i < na.Length; i++) na.SetValue(Value(a.GetValue(i), map), i);
                return na;
            }
            if (type.IsGenericType && v is IList list && type.GetConstructor(Type.EmptyTypes) != null)
            {
                var nl = (IList)Activator.CreateInstance(type);
                map[v] = nl;
                foreach (var e in list) nl.Add(Value(e, map));
                return nl;
            }
            // Dictionaries are deep-copied here, while Unity does not serialise them, so an
            // instantiated Unity object keeps its own freshly initialised dictionary instead.
            if (type.IsGenericType && v is IDictionary dict && type.GetConstructor(Type.EmptyTypes) != null)
            {
                var nd = (IDictionary)Activator.CreateInstance(type);
                map[v] = nd;
                foreach (DictionaryEntry e in dict) nd[Value(e.Key, map)] = Value(e.Value, map);
                return nd;
            }
            if (type.IsDefined(typeof(SerializableAttribute), false))
            {
                var c = s_memberwise.Invoke(v, null);
                map[v] = c;
                CopyFields(v, c, map);
                return c;
            }
            return v;
        }

        static readonly Dictionary<Type, bool> s_refs = new Dictionary<Type, bool>();
        static bool HasReferences(Type t) => s_refs.TryGetValue(t, out bool r) ? r : s_refs[t] = ContainsRefs(t);
        static bool ContainsRefs(Type t)
        {
            foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                if (!f.FieldType.IsPrimitive && !f.FieldType.IsEnum && (!f.FieldType.IsValueType || ContainsRefs(f.FieldType))) return true;
            return false;
        }
    }
}
