// Plain stand-in for the Unity engine, written from this project's callers.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum RenderMode { ScreenSpaceOverlay = 0, WorldSpace = 2 }

    // A rectangle placed in its parent's rectangle. The local position stays the source of truth (as the engine's
    // Transform keeps it); anchoredPosition is read and written through it. A root Canvas covers the screen, so world
    // units under it are screen pixels (y up).
    public sealed class RectTransform : Transform
    {
        public enum Axis { Horizontal = 0 }

        Vector2 m_anchorMin = new Vector2(0.5f, 0.5f), m_anchorMax = new Vector2(0.5f, 0.5f), m_pivot = new Vector2(0.5f, 0.5f), m_sizeDelta = new Vector2(100f, 100f);

        bool IsScreenRoot => u_parent is not RectTransform && u_go != null && u_go.GetComponent<Canvas>() is Canvas c && c.renderMode != RenderMode.WorldSpace;
        Rect ParentRect => u_parent is RectTransform p ? p.rect : default;
        Vector2 AnchorRef()
        {
            var pr = ParentRect;
            return new Vector2(pr.x + pr.width * (m_anchorMin.x + (m_anchorMax.x - m_anchorMin.x) * m_pivot.x),
                               pr.y + pr.height * (m_anchorMin.y + (m_anchorMax.y - m_anchorMin.y) * m_pivot.y));
        }

        internal void FitScreen()
        {
            if (!IsScreenRoot) return;
            m_pivot = new Vector2(0.5f, 0.5f);
            u_localPosition = new Vector3(Screen.width * 0.5f, Screen.height * 0.5f, 0f);
            u_localRotation = Quaternion.identity;
            u_localScale = Vector3.one;
        }

        public Rect rect
        {
            get
            {
                Vector2 s;
                if (IsScreenRoot) { FitScreen(); s = new Vector2(Screen.width, Screen.height); }
                else { var pr = ParentRect; s = new Vector2(pr.width * (m_anchorMax.x - m_anchorMin.x), pr.height * (m_anchorMax.y - m_anchorMin.y)) + m_sizeDelta; }
                return new Rect(-m_pivot.x * s.x, -m_pivot.y * s.y, s.x, s.y);
            }
        }

        public Vector2 anchoredPosition
        {
            get => (Vector2)u_localPosition - AnchorRef();
            set { var p = AnchorRef() + value; u_localPosition = new Vector3(p.x, p.y, u_localPosition.z); }
        }
        public Vector2 anchorMin { get => m_anchorMin; set { if (m_anchorMin != value) Change(() => m_anchorMin = value); } }
        public Vector2 anchorMax { get => m_anchorMax; set { if (m_anchorMax != value) Change(() => m_anchorMax = value); } }
        public Vector2 pivot { get => m_pivot; set { if (m_pivot != value) Change(() => m_pivot = value); } }
        public Vector2 sizeDelta { get => m_sizeDelta; set { if (m_sizeDelta != value) Change(() => m_sizeDelta = value); } }
        public Vector2 offsetMin
        {
            get => anchoredPosition - Vector2.Scale(m_sizeDelta, m_pivot);
            set { var c = value - offsetMin; var a = anchoredPosition; sizeDelta -= c; anchoredPosition = a + Vector2.Scale(c, Vector2.one - m_pivot); }
        }
        public Vector2 offsetMax
        {
            get => anchoredPosition + Vector2.Scale(m_sizeDelta, Vector2.one - m_pivot);
            set { var c = value - offsetMax; var a = anchoredPosition; sizeDelta += c; anchoredPosition = a + Vector2.Scale(c, m_pivot); }
        }

        public void SetSizeWithCurrentAnchors(Axis axis, float size)
        {
            var pr = ParentRect;
            var d = m_sizeDelta;
            if (axis == Axis.Horizontal) d.x = size - pr.width * (m_anchorMax.x - m_anchorMin.x);
            else d.y = size - pr.height * (m_anchorMax.y - m_anchorMin.y);
            sizeDelta = d;
        }

        public void GetWorldCorners(Vector3[] fourCornersArray)
        {
            var r = rect;
            fourCornersArray[0] = TransformPoint(new Vector3(r.xMin, r.yMin));
            fourCornersArray[1] = TransformPoint(new Vector3(r.xMin, r.yMax));
            fourCornersArray[2] = TransformPoint(new Vector3(r.xMax, r.yMax));
            fourCornersArray[3] = TransformPoint(new Vector3(r.xMax, r.yMin));
        }

        // A change of anchors, pivot or size keeps this rect's anchored position and those of the rects below it.
        void Change(Action set)
        {
            var kept = new List<(RectTransform, Vector2)>();
            Collect(this, kept);
            var a = anchoredPosition;
            set();
            anchoredPosition = a;
            foreach (var (rt, p) in kept) rt.anchoredPosition = p;
        }
        static void Collect(Transform t, List<(RectTransform, Vector2)> list)
        {
            foreach (var c in t.u_children)
                if (c is RectTransform rt) { list.Add((rt, rt.anchoredPosition)); Collect(rt, list); }
        }
    }

    // Every canvas here is laid out in screen pixels (a screen-space canvas's world units are pixels), so the camera
    // a caller passes for a screen-space-camera canvas changes nothing.
    public static class RectTransformUtility
    {
        /// <summary>
        /// With a camera given, Unity projects the point through that camera. Here the x and y of
        /// the world point pass through unchanged, whatever camera is passed.
        /// </summary>
        public static Vector2 WorldToScreenPoint(Camera cam, Vector3 worldPoint) => worldPoint;

        /// <summary>
        /// This succeeds for any non-null rect. Unity returns false when the screen point's ray
        /// misses the rectangle's plane.
        /// </summary>
        public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector2 localPoint)
        {
            localPoint = rect == null ? Vector2.zero : (Vector2)rect.InverseTransformPoint(new Vector3(screenPoint.x, screenPoint.y, rect.position.z));
            return rect != null;
        }

        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint, Camera cam)
        {
            if (!ScreenPointToLocalPointInRectangle(rect, screenPoint, cam, out var local)) return false;
            var r = rect.rect;
            return local.x >= r.xMin && local.x <= r.xMax && local.y >= r.yMin && local.y <= r.yMax;
        }
    }

    [RequireComponent(typeof(RectTransform))]
    public sealed class Canvas : Behaviour
    {
        RenderMode m_renderMode;
        public RenderMode renderMode { get => m_renderMode; set { m_renderMode = value; (transform as RectTransform)?.FitScreen(); } }
        public int sortingOrder { get; set; }
        public Camera worldCamera { get; set; }
        public Canvas rootCanvas
        {
            get
            {
                Canvas root = this;
                for (var t = transform?.parent; t != null; t = t.parent) { var c = t.GetComponent<Canvas>(); if (c) root = c; }
                return root;
            }
        }
        void Awake() => (transform as RectTransform)?.FitScreen();
    }
}
