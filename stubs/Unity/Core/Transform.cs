// Plain stand-in for the Unity engine, written from this project's callers.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Transform : Component, IEnumerable
    {
        [NonSerialized] internal Vector3 u_localPosition, u_localScale = Vector3.one;
        [NonSerialized] internal Quaternion u_localRotation = Quaternion.identity;
        [NonSerialized] internal Transform u_parent;
        [NonSerialized] internal readonly List<Transform> u_children = new List<Transform>();

        internal void CopyPlacementFrom(Transform old)
        {
            u_localPosition = old.u_localPosition; u_localRotation = old.u_localRotation; u_localScale = old.u_localScale;
            u_parent = old.u_parent;
            if (u_parent != null) u_parent.u_children[u_parent.u_children.IndexOf(old)] = this;
            foreach (var c in old.u_children) { c.u_parent = this; u_children.Add(c); }
            old.u_children.Clear();
        }

        public Vector3 localPosition { get => u_localPosition; set => u_localPosition = value; }
        public Quaternion localRotation { get => u_localRotation; set => u_localRotation = Quaternion.Normalize(value); }
        public Vector3 localScale { get => u_localScale; set => u_localScale = value; }
        public Vector3 localEulerAngles { get => u_localRotation.eulerAngles; set => u_localRotation = Quaternion.Euler(value); }
        public Vector3 position
        {
            get => u_parent == null ? u_localPosition : u_parent.TransformPoint(u_localPosition);
            set => u_localPosition = u_parent == null ? value : u_parent.InverseTransformPoint(value);
        }
        public Quaternion rotation
        {
            get => u_parent == null ? u_localRotation : u_parent.rotation * u_localRotation;
            set => u_localRotation = Quaternion.Normalize(u_parent == null ? value : Quaternion.Inverse(u_parent.rotation) * value);
        }
        /// <summary>
        /// Scales are multiplied axis by axis here, ignoring rotations between levels, while Unity
        /// derives lossyScale from the full world matrix. The two therefore differ where a rotated
        /// child sits under a parent with non-uniform scale.
        /// </summary>
        public Vector3 lossyScale => u_parent == null ? u_localScale : Vector3.Scale(u_parent.lossyScale, u_localScale);
        public Vector3 forward { get => rotation * Vector3.forward; set => rotation = Quaternion.LookRotation(value); }
        public Vector3 up { get => rotation * Vector3.up; set => rotation = Quaternion.FromToRotation(Vector3.up, value); }
        public Vector3 right { get => rotation * Vector3.right; set => rotation = Quaternion.FromToRotation(Vector3.right, value); }
        public void SetPositionAndRotation(Vector3 position, Quaternion rotation) { this.position = position; this.rotation = rotation; }

        public Vector3 TransformPoint(Vector3 p)
        {
            Vector3 r = u_localPosition + u_localRotation * Vector3.Scale(u_localScale, p);
            return u_parent == null ? r : u_parent.TransformPoint(r);
        }
        public Vector3 InverseTransformPoint(Vector3 p)
        {
            if (u_parent != null) p = u_parent.InverseTransformPoint(p);
            return Vector3.Scale(Inv(u_localScale), Quaternion.Inverse(u_localRotation) * (p - u_localPosition));
        }
        public Vector3 TransformDirection(Vector3 d) => rotation * d;
        public Vector3 InverseTransformDirection(Vector3 d) => Quaternion.Inverse(rotation) * d;
        public Vector3 TransformVector(Vector3 v)
        {
            Vector3 r = u_localRotation * Vector3.Scale(u_localScale, v);
            return u_parent == null ? r : u_parent.TransformVector(r);
        }
        static Vector3 Inv(Vector3 s) => new Vector3(s.x != 0 ? 1 / s.x : 0, s.y != 0 ? 1 / s.y : 0, s.z != 0 ? 1 / s.z : 0);


        public Transform parent { get => u_parent; set => SetParent(value, true); }
        public int childCount => u_children.Count;
        public bool IsChildOf(Transform parent) { for (var t = this; t != null; t = t.u_parent) if (t == parent) return true; return false; }
        public void SetParent(Transform p, bool worldPositionStays)
        {
            if (p == u_parent) return;
            if (p != null && p.IsChildOf(this)) return;
            Vector3 pos = position, scale = lossyScale; Quaternion rot = rotation;
            // A rect keeps its anchored position in the new parent's rect.
            Vector2? anchored = !worldPositionStays && this is RectTransform r ? r.anchoredPosition : null;
            u_parent?.u_children.Remove(this);
            u_parent = p;
            p?.u_children.Add(this);
            if (anchored.HasValue) ((RectTransform)this).anchoredPosition = anchored.Value;
            if (worldPositionStays)
            {
                position = pos; rotation = rot;
                Vector3 ps = p == null ? Vector3.one : p.lossyScale;
                u_localScale = Vector3.Scale(scale, Inv(ps));
            }
            if (u_go != null) Scene.Sync(u_go);
        }
        public Transform Find(string n)
        {
            Transform t = this;
            foreach (var part in n.Split('/'))
            {
                Transform found = null;
                foreach (var c in t.u_children) if (c.u_go.u_name == part) { found = c; break; }
                if (found == null) return null;
                t = found;
            }
            return t;
        }
        public IEnumerator GetEnumerator() => u_children.ToArray().GetEnumerator();
    }

}
