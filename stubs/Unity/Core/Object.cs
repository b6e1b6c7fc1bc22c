// Plain stand-in for the Unity engine, written from this project's callers.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Object
    {
        static int s_nextId;
        [NonSerialized] internal int u_id = ++s_nextId;
        [NonSerialized] internal bool u_destroyed;
        [NonSerialized] internal string u_name = "";
        [NonSerialized] internal HideFlags u_hideFlags;

        public string name
        {
            get => this is Component c && c.u_go != null ? c.u_go.u_name : u_name;
            set { if (this is Component c && c.u_go != null) c.u_go.u_name = value; else u_name = value; }
        }
        public HideFlags hideFlags { get => u_hideFlags; set => u_hideFlags = value; }
        public int GetInstanceID() => u_id;
        public override string ToString() => $"{name} ({GetType().Name})";

        public static implicit operator bool(Object o) => o is not null && !o.u_destroyed;
        public static bool operator ==(Object a, Object b)
        {
            bool an = a is null || a.u_destroyed, bn = b is null || b.u_destroyed;
            return an || bn ? an && bn : ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => other is Object o ? this == o : other is null && u_destroyed;
        public override int GetHashCode() => u_id;

        public static T Instantiate<T>(T original) where T : Object => (T)Cloner.Clone(original, null, false, null);
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object => (T)Cloner.Clone(original, parent, worldPositionStays, null);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => (T)Cloner.Clone(original, null, false, (position, rotation));

        public static void Destroy(Object obj) => Destroy(obj, 0f);
        public static void Destroy(Object obj, float t) { if (obj) Scene.s_pendingDestroy.Add((obj, Time.time + t)); }
        public static void DestroyImmediate(Object obj) => Scene.DestroyNow(obj);
        /// <summary>
        /// Does nothing in this stub, unlike Unity, where the target is kept alive across scene
        /// loads instead of being destroyed with the old scene.
        /// </summary>
        public static void DontDestroyOnLoad(Object target) { }

        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object
        {
            var list = new List<T>();
            foreach (var c in Scene.AllComponents()) if (c is T t && c.u_go.activeInHierarchy) list.Add(t);
            if (typeof(T).IsAssignableFrom(typeof(GameObject)))
                foreach (var g in Scene.AllObjects()) if (g.activeInHierarchy) list.Add((T)(Object)g);
            if (sortMode == FindObjectsSortMode.InstanceID) list.Sort((a, b) => a.u_id.CompareTo(b.u_id));
            return list.ToArray();
        }
    }

    public class Component : Object
    {
        [NonSerialized] internal GameObject u_go;
        public GameObject gameObject => u_go;
        public Transform transform => u_go?.transform;
        public bool CompareTag(string tag) => u_go.CompareTag(tag);
        public T GetComponent<T>() => u_go.GetComponent<T>();
        public bool TryGetComponent<T>(out T component) => u_go.TryGetComponent(out component);
        public T[] GetComponents<T>() => u_go.GetComponents<T>();
        public T GetComponentInChildren<T>() => u_go.GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) => u_go.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>() => u_go.GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => u_go.GetComponentsInChildren<T>(includeInactive);
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> result) => u_go.GetComponentsInChildren(includeInactive, result);
        public T GetComponentInParent<T>() => u_go.GetComponentInParent<T>(false);
        public T GetComponentInParent<T>(bool includeInactive) => u_go.GetComponentInParent<T>(includeInactive);
    }

    public class Behaviour : Component
    {
        internal bool u_enabled = true;
        [NonSerialized] internal bool u_awoken, u_live, u_started;
        public bool enabled { get => u_enabled; set { if (u_enabled == value) return; u_enabled = value; if (u_go != null) Scene.SyncOne(this); } }
        public bool isActiveAndEnabled => u_enabled && u_go != null && u_go.activeInHierarchy;
    }
}
