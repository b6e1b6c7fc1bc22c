// Plain stand-in for the Unity engine, written from this project's callers.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.UI;

namespace UnityEngine.EventSystems
{
    public interface IPointerEnterHandler { void OnPointerEnter(PointerEventData eventData); }
    public interface IPointerExitHandler { void OnPointerExit(PointerEventData eventData); }
    public interface IPointerClickHandler { void OnPointerClick(PointerEventData eventData); }
    public interface IBeginDragHandler { void OnBeginDrag(PointerEventData eventData); }
    public interface IDragHandler { void OnDrag(PointerEventData eventData); }
    public interface IEndDragHandler { void OnEndDrag(PointerEventData eventData); }
    public interface IDropHandler { void OnDrop(PointerEventData eventData); }
    // Press of a button over a control (sliders jump, input fields take focus).
    internal interface IPointerPress { void OnPress(PointerEventData eventData); }

    public class PointerEventData
    {
        public enum InputButton { Left = 0, Right = 1 }
        public Vector2 position { get; set; }
        public Vector2 delta { get; set; }
        public Vector2 pressPosition { get; set; }
        public InputButton button { get; set; }
        public GameObject pointerPress { get; set; }
        public GameObject pointerDrag { get; set; }
        public bool dragging { get; set; }
        internal bool eligibleForClick;
        internal PointerEventData() { }
    }

    // The pointer over uGUI, driven by Input once a frame (from the OnGUI pass): enter/exit, press, click on release over
    // the pressed object, begin drag/drag/end drag past a 10 px move, drop on the object under the release, wheel scroll.
    internal static class UIInput
    {
        internal static GameObject s_selected;
        static readonly PointerEventData s_data = new PointerEventData();
        static List<GameObject> s_hover = new List<GameObject>();
        static int s_pressed = -1;
        const float DragThreshold = 10f;

        internal static void Process()
        {
            var d = s_data;
            Vector2 pos = Input.mousePosition;
            d.delta = pos - d.position;
            d.position = pos;
            var top = Raycast(pos).FirstOrDefault();
            var chain = new List<GameObject>();
            for (var t = top ? top.transform : null; t != null; t = t.parent) chain.Add(t.gameObject);
            foreach (var g in s_hover) if (g && !chain.Contains(g)) Execute<IPointerExitHandler>(g, h => h.OnPointerExit(d));
            foreach (var g in chain) if (!s_hover.Contains(g)) Execute<IPointerEnterHandler>(g, h => h.OnPointerEnter(d));
            s_hover = chain;

            // Only one button is followed at a time, so presses of other buttons are ignored while
            // one is held. Unity's input module tracks the left, right and middle buttons
            // separately.
            for (int b = 0; b < 3 && s_pressed < 0; b++)
            {
                if (!Input.GetMouseButtonDown(b)) continue;
                s_pressed = b;
                d.button = (PointerEventData.InputButton)b;
                d.pressPosition = pos;
                d.pointerPress = Handler<IPointerClickHandler>(top);
                d.pointerDrag = Handler<IDragHandler>(top);
                d.dragging = false;
                d.eligibleForClick = true;
                InputField.Blur(top);
                var press = Handler<IPointerPress>(top);
                if (press) Execute<IPointerPress>(press, h => h.OnPress(d));
            }
            if (s_pressed >= 0)
            {
                if (d.pointerDrag && !d.dragging && (pos - d.pressPosition).magnitude >= DragThreshold)
                {
                    d.dragging = true;
                    Execute<IBeginDragHandler>(d.pointerDrag, h => h.OnBeginDrag(d));
                    if (d.pointerPress != d.pointerDrag) { d.eligibleForClick = false; d.pointerPress = null; }
                }
                if (d.dragging && d.delta != Vector2.zero && d.pointerDrag) Execute<IDragHandler>(d.pointerDrag, h => h.OnDrag(d));
                if (Input.GetMouseButtonUp(s_pressed) || !Input.GetMouseButton(s_pressed))
                {
                    if (d.pointerPress && d.eligibleForClick && Handler<IPointerClickHandler>(top) == d.pointerPress)
                        Execute<IPointerClickHandler>(d.pointerPress, h => h.OnPointerClick(d));
                    if (d.dragging)
                    {
                        var drop = Handler<IDropHandler>(top);
                        if (drop) Execute<IDropHandler>(drop, h => h.OnDrop(d));
                        if (d.pointerDrag) Execute<IEndDragHandler>(d.pointerDrag, h => h.OnEndDrag(d));
                    }
                    d.pointerPress = d.pointerDrag = null;
                    d.dragging = false;
                    s_pressed = -1;
                }
            }
            var wheel = Input.mouseScrollDelta;
            // The wheel only reaches a ScrollRect above the hovered object. Unity sends scroll
            // events to any IScrollHandler.
            if (wheel != Vector2.zero && top) top.GetComponentInParent<ScrollRect>()?.Scroll(wheel);
        }

        static GameObject Handler<T>(GameObject go)
        {
            for (var t = go ? go.transform : null; t != null; t = t.parent)
                if (t.gameObject.GetComponents<T>().Any(c => c is not Behaviour b || b.isActiveAndEnabled)) return t.gameObject;
            return null;
        }

        static void Execute<T>(GameObject go, Action<T> call)
        {
            foreach (var c in go.GetComponents<T>())
            {
                if (c is Behaviour b && !b.isActiveAndEnabled) continue;
                try { call(c); }
                catch (Exception e) { Scene.Report(e, go); }
            }
        }

        // Graphics that take the pointer at a screen point (y up), topmost first: higher canvas sorting order, then later in the hierarchy.
        internal static List<GameObject> Raycast(Vector2 point)
        {
            var hits = new List<(GameObject go, int order, int index)>();
            int index = 0;
            // Every active root canvas is hit-tested as a screen overlay with a null camera, and
            // no EventSystem or GraphicRaycaster component is needed. In Unity, a canvas without a
            // GraphicRaycaster gets no pointer events, and camera canvases are tested through
            // their camera.
            foreach (var canvas in Object.FindObjectsByType<Canvas>(FindObjectsSortMode.InstanceID))
            {
                if (!canvas.isActiveAndEnabled || canvas.rootCanvas != canvas) continue;
                (canvas.transform as RectTransform)?.FitScreen();
                Walk(canvas.transform, canvas.sortingOrder, point, hits, ref index);
            }
            return hits.OrderByDescending(h => h.order).ThenByDescending(h => h.index).Select(h => h.go).ToList();
        }

        static void Walk(Transform t, int order, Vector2 point, List<(GameObject, int, int)> hits, ref int index)
        {
            if (!t.gameObject.activeInHierarchy) return;
            if (t.GetComponent<RectMask2D>() is RectMask2D mask && mask.isActiveAndEnabled && t is RectTransform mr &&
                !RectTransformUtility.RectangleContainsScreenPoint(mr, point, null)) return;
            foreach (var g in t.GetComponents<Graphic>())
                if (g.isActiveAndEnabled && g.raycastTarget && g.rectTransform && RectTransformUtility.RectangleContainsScreenPoint(g.rectTransform, point, null))
                    hits.Add((t.gameObject, order, index));
            index++;
            foreach (Transform c in t) Walk(c, order, point, hits, ref index);
        }
    }

    // Host side: the pointer over uGUI through Input. Points are screen pixels, y up from the bottom (as Input's mouse).
    public static class UIPointer
    {
        public static Vector2 Center(RectTransform target)
        {
            var corners = new Vector3[4];
            target.GetWorldCorners(corners);
            return (Vector2)(corners[0] + corners[2]) * 0.5f;
        }
        public static Rect ScreenRect(RectTransform target)
        {
            var corners = new Vector3[4];
            target.GetWorldCorners(corners);
            return Rect.MinMaxRect(corners.Min(c => c.x), corners.Min(c => c.y), corners.Max(c => c.x), corners.Max(c => c.y));
        }
        // Moves the pointer to the target's centre and clicks: press in the next frame, release and click in the one after.
        public static void Click(RectTransform target, int button = 0) { Input.MoveMouse(Center(target)); Input.ClickMouse(button); }
        // Presses at one point, moves 12 px toward the other (the drag begins), then to it, and releases there: four frames.
        public static void Drag(Vector2 from, Vector2 to, int button = 0)
        {
            var key = KeyCode.Mouse0 + button;
            Input.MoveMouse(from);
            Input.Press(key);
            Engine.Frame();
            Input.MoveMouse(from + (to - from).normalized * Mathf.Min(12f, (to - from).magnitude));
            Engine.Frame();
            Input.MoveMouse(to);
            Engine.Frame();
            Input.Release(key);
            Engine.Frame();
        }
        public static void Drag(RectTransform from, RectTransform to, int button = 0) => Drag(Center(from), Center(to), button);
    }
}
