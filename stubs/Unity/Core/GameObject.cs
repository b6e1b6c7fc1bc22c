// Plain stand-in for the Unity engine, written from this project's callers.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public sealed class GameObject : Object
    {
        [NonSerialized] internal readonly List<Component> u_components = new List<Component>();
        [NonSerialized] internal bool u_activeSelf = true, u_suspended;
        [NonSerialized] Transform u_transform;
        /// <summary>
        /// Any string or int is accepted here, while Unity throws for a tag not defined in the
        /// project and reports an error for a layer outside 0 to 31.
        /// </summary>
        public string tag { get; set; } = "Untagged";
        public int layer { get; set; }

        public GameObject(string name) : this(name, Array.Empty<Type>()) { }
        public GameObject(string name, params Type[] components)
        {
            u_name = name;
            Type tt = components.FirstOrDefault(t => typeof(Transform).IsAssignableFrom(t)) ?? typeof(Transform);
            u_transform = (Transform)Activator.CreateInstance(tt, true);
            Attach(u_transform);
            Scene.Register(this);
            foreach (var t in components) if (!typeof(Transform).IsAssignableFrom(t)) AddComponent(t);
        }

        public Transform transform => u_transform;
        public bool activeSelf => u_activeSelf;
        public bool activeInHierarchy => !u_destroyed && u_activeSelf && !u_suspended && (u_transform.u_parent == null || u_transform.u_parent.u_go.activeInHierarchy);
        public bool CompareTag(string tag) => this.tag == tag;

        public void SetActive(bool value)
        {
            if (u_activeSelf == value) return;
            u_activeSelf = value;
            Scene.Sync(this);
        }

        internal void Attach(Component c)
        {
            c.u_go = this;
            if (c is Transform t && u_components.Count > 0 && u_components[0] is Transform old)
            {
                t.CopyPlacementFrom(old);
                u_components[0] = t;
                u_transform = t;
                old.u_destroyed = true;
            }
            else u_components.Add(c);
            Scene.Register(c);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type componentType)
        {
            foreach (RequireComponent r in componentType.GetCustomAttributes(typeof(RequireComponent), true))
                if (GetComponent(r.m_Type0) == null) AddComponent(r.m_Type0);
            var c = (Component)Activator.CreateInstance(componentType, true);
            Attach(c);
            if (c is Behaviour b) Scene.SyncOne(b);
            return c;
        }

        public T GetComponent<T>() { foreach (var c in u_components) if (c is T t && !c.u_destroyed) return t; return default; }
        public Component GetComponent(Type type) { foreach (var c in u_components) if (type.IsInstanceOfType(c) && !c.u_destroyed) return c; return null; }
        public bool TryGetComponent<T>(out T component) { component = GetComponent<T>(); return component != null; }
        public T[] GetComponents<T>() { var l = new List<T>(); GetComponents(l); return l.ToArray(); }
        public void GetComponents<T>(List<T> results) { results.Clear(); foreach (var c in u_components) if (c is T t && !c.u_destroyed) results.Add(t); }
        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy) return default;
            var own = GetComponent<T>();
            if (own != null) return own;
            foreach (var ch in u_transform.u_children) { var r = ch.u_go.GetComponentInChildren<T>(includeInactive); if (r != null) return r; }
            return default;
        }
        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) { var l = new List<T>(); GetComponentsInChildren(includeInactive, l); return l.ToArray(); }
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> result) { result.Clear(); Collect(includeInactive, result); }
        void Collect<T>(bool includeInactive, List<T> result)
        {
            if (!includeInactive && !activeInHierarchy) return;
            foreach (var c in u_components) if (c is T t && !c.u_destroyed) result.Add(t);
            foreach (var ch in u_transform.u_children.ToArray()) ch.u_go.Collect(includeInactive, result);
        }
        public T GetComponentInParent<T>() => GetComponentInParent<T>(false);
        public T GetComponentInParent<T>(bool includeInactive)
        {
            for (var t = u_transform; t != null; t = t.u_parent)
                if (includeInactive || t.u_go.activeInHierarchy) { var r = t.u_go.GetComponent<T>(); if (r != null) return r; }
            return default;
        }
    }

    public class MonoBehaviour : Behaviour
    {
        [NonSerialized] internal List<Scene.Invocation> u_invokes;
        [NonSerialized] internal List<Coroutine> u_coroutines;

        public void InvokeRepeating(string methodName, float time, float repeatRate) => AddInvoke(methodName, time, repeatRate);
        void AddInvoke(string methodName, float time, float repeat) => (u_invokes ??= new List<Scene.Invocation>()).Add(new Scene.Invocation { method = methodName, due = Time.time + time, repeat = repeat });
        public void CancelInvoke(string methodName) => u_invokes?.RemoveAll(i => i.method == methodName);

        public Coroutine StartCoroutine(System.Collections.IEnumerator routine)
        {
            var c = new Coroutine(routine);
            (u_coroutines ??= new List<Coroutine>()).Add(c);
            c.Step(this);
            return c;
        }
        public void StopAllCoroutines() { if (u_coroutines == null) return; foreach (var c in u_coroutines) c.done = true; u_coroutines.Clear(); }
    }

    public sealed class Coroutine
    {
        readonly Stack<System.Collections.IEnumerator> m_stack = new Stack<System.Collections.IEnumerator>();
        object m_wait;
        int m_frame = -1;
        internal bool done;
        internal Coroutine(System.Collections.IEnumerator routine) { m_stack.Push(routine); }

        internal void Step(MonoBehaviour owner)
        {
            if (done || m_frame == Time.frameCount) return;
            m_frame = Time.frameCount;
            if (m_wait is Coroutine c && !c.done) return;
            // Step ignores what was yielded unless it is an unfinished Coroutine, so a wait object
            // such as WaitForSeconds resumes at the next Step in this stub, while Unity holds it
            // for its duration.
            m_wait = null;
            while (m_stack.Count > 0)
            {
                var top = m_stack.Peek();
                bool more;
                try { more = top.MoveNext(); }
                catch (Exception e) { Scene.Report(e, owner); done = true; break; }
                if (!more) { m_stack.Pop(); continue; }
                var cur = top.Current;
                if (cur is System.Collections.IEnumerator nested) { m_stack.Push(nested); continue; }
                m_wait = cur;
                return;
            }
            done = true;
            owner.u_coroutines?.Remove(this);
        }
    }
}
