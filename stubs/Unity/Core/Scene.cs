// Plain stand-in for the Unity engine, written from this project's callers.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    // The live objects of the one scene, their messages and delayed destruction.
    internal static class Scene
    {
        internal sealed class Invocation { public string method; public float due, repeat; }

        static List<GameObject> s_objects = new List<GameObject>();
        static List<Component> s_components = new List<Component>();
        static List<Collider> s_colliders = new List<Collider>();
        internal static List<(Object obj, float due)> s_pendingDestroy = new List<(Object, float)>();
        static readonly Dictionary<(Type, string), MethodInfo> s_methods = new Dictionary<(Type, string), MethodInfo>();
        static readonly Dictionary<Type, int> s_order = new Dictionary<Type, int>();

        internal static void Reset()
        {
            foreach (var g in s_objects.ToArray()) if (!g.u_destroyed && g.transform.u_parent == null) DestroyNow(g);
            s_objects = new List<GameObject>();
            s_components = new List<Component>();
            s_colliders = new List<Collider>();
            s_pendingDestroy = new List<(Object, float)>();
        }

        internal static void Register(GameObject g) => s_objects.Add(g);
        internal static void Register(Component c) { s_components.Add(c); if (c is Collider col) s_colliders.Add(col); }
        internal static List<Collider> AllColliders() { if (s_colliders.Exists(c => c.u_destroyed)) s_colliders.RemoveAll(c => c.u_destroyed); return s_colliders; }
        internal static List<GameObject> AllObjects() { s_objects.RemoveAll(g => g.u_destroyed); return new List<GameObject>(s_objects); }
        internal static List<Component> AllComponents() { s_components.RemoveAll(c => c.u_destroyed); return new List<Component>(s_components); }

        internal static MethodInfo Find(Type type, string name)
        {
            if (s_methods.TryGetValue((type, name), out var m)) return m;
            for (var t = type; m == null && t != null && t != typeof(Behaviour); t = t.BaseType)
                m = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
            return s_methods[(type, name)] = m;
        }

        internal static int Order(Type type)
        {
            if (s_order.TryGetValue(type, out int o)) return o;
            var a = (DefaultExecutionOrderAttribute)Attribute.GetCustomAttribute(type, typeof(DefaultExecutionOrderAttribute), true);
            return s_order[type] = a?.order ?? 0;
        }

        internal static void Call(Behaviour b, string message)
        {
            var m = Find(b.GetType(), message);
            if (m == null) return;
            try { if (m.Invoke(b, null) is System.Collections.IEnumerator routine && b is MonoBehaviour mb) mb.StartCoroutine(routine); }
            catch (TargetInvocationException e) { Report(e.InnerException, b); }
        }

        // A message with a collider to the live behaviours of an object that take one (OnTriggerEnter).
        internal static void Send(GameObject g, string message, Collider other)
        {
            // Only live behaviours get the message here, while Unity also delivers trigger
            // messages to disabled scripts.
            foreach (var c in g.u_components.ToArray())
                if (c is Behaviour b && b.u_live && !b.u_destroyed && b.GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, new[] { typeof(Collider) }, null) is MethodInfo m)
                    try { m.Invoke(b, new object[] { other }); } catch (TargetInvocationException e) { Report(e.InnerException, b); }
        }

        /// <summary>
        /// An exception thrown by a message goes to standard error here, where Unity logs it to its
        /// console with the object as context.
        /// </summary>
        internal static void Report(Exception e, Object context) => Console.Error.WriteLine($"[Engine] {e.GetType().Name} in {context}: {e}");

        // Brings each behaviour of the object and its children to the state its activity asks for.
        internal static void Sync(GameObject g)
        {
            foreach (var c in g.u_components.ToArray()) if (c is Behaviour b) SyncOne(b);
            foreach (var ch in g.transform.u_children.ToArray()) Sync(ch.u_go);
        }

        internal static void SyncOne(Behaviour b)
        {
            if (b.u_destroyed || b.u_go == null) return;
            bool active = b.u_go.activeInHierarchy;
            if (active && !b.u_awoken) { b.u_awoken = true; Call(b, "Awake"); }
            bool live = active && b.u_enabled && !b.u_destroyed;
            if (live == b.u_live) return;
            b.u_live = live;
            if (!live && b is MonoBehaviour mb && !b.u_go.activeInHierarchy) mb.StopAllCoroutines();
            Call(b, live ? "OnEnable" : "OnDisable");
        }

        internal static void DestroyNow(Object o)
        {
            if (!o) return;
            switch (o)
            {
                case GameObject g:
                    g.u_suspended = true;
                    Sync(g);
                    Kill(g);
                    g.transform.u_parent?.u_children.Remove(g.transform);
                    break;
                case Transform t:
                    DestroyNow(t.u_go);
                    break;
                case Component c:
                    if (c is Behaviour b)
                    {
                        if (b.u_live) { b.u_live = false; Call(b, "OnDisable"); }
                        if (b.u_awoken) Call(b, "OnDestroy");
                    }
                    c.u_go.u_components.Remove(c);
                    c.u_destroyed = true;
                    break;
                default:
                    o.u_destroyed = true;
                    break;
            }
        }

        static void Kill(GameObject g)
        {
            foreach (var c in g.u_components.ToArray())
                if (c is Behaviour b && b.u_awoken && !b.u_destroyed) Call(b, "OnDestroy");
            foreach (var ch in g.transform.u_children.ToArray()) Kill(ch.u_go);
            foreach (var c in g.u_components) c.u_destroyed = true;
            g.u_destroyed = true;
        }

        internal static void ProcessDestroys()
        {
            var due = s_pendingDestroy.FindAll(p => p.due <= Time.time);
            s_pendingDestroy.RemoveAll(p => p.due <= Time.time);
            foreach (var p in due) DestroyNow(p.obj);
        }

        internal static List<Behaviour> LiveBehaviours()
        {
            var list = new List<Behaviour>();
            foreach (var c in AllComponents()) if (c is Behaviour b && b.u_live) list.Add(b);
            var keyed = new List<(int order, int index, Behaviour b)>(list.Count);
            for (int i = 0; i < list.Count; i++) keyed.Add((Order(list[i].GetType()), i, list[i]));
            // Behaviours with equal execution order keep the order they were registered in, which
            // Unity does not promise.
            keyed.Sort((x, y) => x.order != y.order ? x.order.CompareTo(y.order) : x.index.CompareTo(y.index));
            for (int i = 0; i < list.Count; i++) list[i] = keyed[i].b;
            return list;
        }

        internal static void Message(List<Behaviour> list, string message)
        {
            foreach (var b in list) if (b.u_live && b.u_started && !b.u_destroyed) Call(b, message);
        }

        internal static void RunInvokesAndCoroutines(List<Behaviour> list)
        {
            foreach (var b in list)
            {
                if (b is not MonoBehaviour mb || mb.u_destroyed || !mb.u_go.activeInHierarchy) continue;
                if (mb.u_invokes != null && mb.u_invokes.Count > 0)
                    foreach (var inv in mb.u_invokes.ToArray())
                    {
                        if (inv.due > Time.time || !mb.u_invokes.Contains(inv)) continue;
                        if (inv.repeat > 0f) inv.due += inv.repeat; else mb.u_invokes.Remove(inv);
                        Call(mb, inv.method);
                    }
                if (mb.u_coroutines != null && mb.u_coroutines.Count > 0)
                    foreach (var c in mb.u_coroutines.ToArray()) c.Step(mb);
            }
        }
    }
}
