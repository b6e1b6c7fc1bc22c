// Plain stand-in for the Unity engine, written from this project's callers.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Camera : Behaviour
    {
        public float fieldOfView { get; set; } = 60f;
        public int pixelWidth => Screen.width;
        public int pixelHeight => Screen.height;
        public float aspect => Screen.height > 0 ? (float)Screen.width / Screen.height : 1f;

        /// <summary>
        /// With no active camera tagged MainCamera, this stub returns the first active camera,
        /// unlike Unity, which returns null.
        /// </summary>
        public static Camera main
        {
            get
            {
                Camera first = null;
                foreach (var c in Scene.AllComponents())
                    if (c is Camera cam && cam.isActiveAndEnabled) { if (cam.CompareTag("MainCamera")) return cam; first ??= cam; }
                return first;
            }
        }

        public Vector3 WorldToViewportPoint(Vector3 position)
        {
            Vector3 l = Quaternion.Inverse(transform.rotation) * (position - transform.position);
            float h = MathF.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad), z = MathF.Abs(l.z) < 1e-6f ? 1e-6f : l.z;
            return new Vector3(0.5f + l.x / (2f * h * aspect * z), 0.5f + l.y / (2f * h * z), l.z);
        }
        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            Vector3 v = WorldToViewportPoint(position);
            return new Vector3(v.x * pixelWidth, v.y * pixelHeight, v.z);
        }
    }

    public static class Resources
    {
        static readonly Dictionary<(Type, string), Object> s_builtin = new Dictionary<(Type, string), Object>();
        /// <summary>
        /// Nothing is loaded here: a cached empty instance named after the path stands in for
        /// Unity's built-in asset.
        /// </summary>
        public static T GetBuiltinResource<T>(string path) where T : Object
        {
            if (!s_builtin.TryGetValue((typeof(T), path), out var o))
            {
                try { o = (Object)Activator.CreateInstance(typeof(T), true); }
                catch (MissingMethodException) { o = (Object)System.Runtime.CompilerServices.RuntimeHelpers.GetUninitializedObject(typeof(T)); }
                o.u_name = System.IO.Path.GetFileNameWithoutExtension(path);
                s_builtin[(typeof(T), path)] = o;
            }
            return (T)o;
        }
    }
}
