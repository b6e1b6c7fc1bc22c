// Plain stand-in for the Unity engine, written from this project's callers.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace UnityEngine
{
    public enum EventType { MouseDown = 0, MouseUp = 1, MouseDrag = 3, KeyDown = 4, KeyUp = 5, ScrollWheel = 6, Repaint = 7, Layout = 8, Ignore = 11, Used = 12 }
    public enum FocusType { Keyboard = 1, Passive = 2 }

    public sealed class Event
    {
        public static Event current { get; internal set; }
        public EventType type { get; set; }
        public int button { get; set; }
        public Vector2 delta { get; set; }
        public KeyCode keyCode { get; set; }
        public char character { get; set; }
        internal Vector2 u_mouse;
        public Vector2 mousePosition => IMGUI.ToLocal(u_mouse);
        /// <summary>
        /// Use on a Repaint or Layout event leaves its type unchanged and gives no message in this
        /// stub, whereas Unity logs an error when Use is called for those two event types.
        /// </summary>
        public void Use() { if (type != EventType.Repaint && type != EventType.Layout) type = EventType.Used; }
        public EventType GetTypeForControl(int controlID)
        {
            bool mouse = type == EventType.MouseDown || type == EventType.MouseUp || type == EventType.MouseDrag;
            return mouse && GUIUtility.hotControl != 0 && GUIUtility.hotControl != controlID ? EventType.Ignore : type;
        }
    }

    public static class GUIUtility
    {
        public static int hotControl { get; set; }
        internal static int keyboardControl;
        /// <summary>
        /// The hint and focus arguments are ignored here, and ids are just a counter reset at the
        /// start of each round. Unity takes the hint into account when it hands out ids.
        /// </summary>
        public static int GetControlID(int hint, FocusType focus)
        {
            int id = ++IMGUI.s_id;
            if (IMGUI.s_nextName != null)
            {
                IMGUI.s_names[IMGUI.s_nextName] = id;
                if (IMGUI.s_pendingFocus == IMGUI.s_nextName) { keyboardControl = id; IMGUI.s_pendingFocus = null; }
                IMGUI.s_nextName = null;
            }
            return id;
        }
    }

    // One control drawn by OnGUI in the last frame: Rect is in screen pixels, y down from the top (clipped to its groups).
    public sealed class Drawn
    {
        public string Kind, Text, Value, Tooltip, Name;
        public Rect Rect;
        public bool Enabled;
        public override string ToString() =>
            $"{Kind} \"{Text}\"" + (Value != null ? $" = {Value}" : "") + (string.IsNullOrEmpty(Tooltip) ? "" : $" [{Tooltip}]") +
            (Name != null ? $" #{Name}" : "") + (Enabled ? "" : " (disabled)") + $" at ({Rect.x:0},{Rect.y:0} {Rect.width:0}x{Rect.height:0})";
    }

    // Host side: what OnGUI drew in the last frame, and clicks on it through Input.
    public static class DrawnControls
    {
        internal static readonly List<Drawn> s_frame = new List<Drawn>();
        public static Drawn Find(string text, string kind = null)
        {
            var list = s_frame.Where(d => kind == null || d.Kind == kind).ToList();
            return list.LastOrDefault(d => d.Text == text || d.Tooltip == text || d.Name == text)
                ?? list.LastOrDefault(d => d.Text != null && d.Text.Contains(text, StringComparison.OrdinalIgnoreCase));
        }
        public static IEnumerable<Drawn> FindAll(string kind) => s_frame.Where(d => d.Kind == kind);
        // Moves the mouse to a point of the control (fractions of its rect) and clicks: down in the next frame, up in the one after.
        public static void ClickAt(Drawn control, float fx, float fy = 0.5f, int button = 0)
        {
            Input.MoveMouse(ScreenPoint(control, fx, fy));
            Input.ClickMouse(button);
        }
        public static void Click(Drawn control, int button = 0) => ClickAt(control, 0.5f, 0.5f, button);
        public static bool Click(string text, int button = 0)
        {
            var d = Find(text);
            if (d != null) Click(d, button);
            return d != null;
        }
        // The point of the control in Input's coordinates (y up from the bottom).
        public static Vector2 ScreenPoint(Drawn control, float fx = 0.5f, float fy = 0.5f) =>
            new Vector2(control.Rect.x + control.Rect.width * fx, Screen.height - (control.Rect.y + control.Rect.height * fy));
        public static string Print(bool withLabels = true)
        {
            var sb = new StringBuilder();
            foreach (var d in s_frame) if (withLabels || d.Kind != "Label") sb.AppendLine(d.ToString());
            return sb.ToString();
        }
    }

    internal static class TextMetrics
    {
        internal static float CharWidth(float size, bool bold) => size * (bold ? 0.6f : 0.55f);
        internal static float LineHeight(float size) => Mathf.Ceil(size * 1.25f);
        internal static string Plain(string s, bool rich) => rich ? Regex.Replace(s ?? "", "<[^>]*>", "") : s ?? "";
        internal static float Width(string s, float size, bool bold) => (s ?? "").Split('\n').Max(l => l.Length) * CharWidth(size, bold);
        internal static int Lines(string s, float width, float size, bool bold)
        {
            int per = Math.Max(1, (int)(width / CharWidth(size, bold))), n = 0;
            foreach (var line in (s ?? "").Split('\n'))
            {
                int col = 0, lines = 1;
                foreach (var word in line.Split(' '))
                {
                    if (col > 0 && col + 1 + word.Length > per) { lines++; col = 0; }
                    col += (col > 0 ? 1 : 0) + word.Length;
                    while (col > per) { lines++; col -= per; }
                }
                n += lines;
            }
            return n;
        }
    }

    // The OnGUI pass: one call per frame from the frame loop, one OnGUI round per event.
    internal static class IMGUI
    {
        internal static int s_id;
        internal static string s_nextName, s_pendingFocus;
        internal static readonly Dictionary<string, int> s_names = new Dictionary<string, int>();
        internal static Vector2 s_offset, s_move;
        internal static Rect s_clip;
        internal static int s_windowDepth;
        static readonly Stack<(Vector2, Rect)> s_groups = new Stack<(Vector2, Rect)>();
        static Vector2 s_lastMouse;

        internal static bool IsLayout => Event.current != null && Event.current.type == EventType.Layout;

        internal static void Run(Action callAllOnGUI)
        {
            UnityEngine.EventSystems.UIInput.Process();
            DrawnControls.s_frame.Clear();
            var mouse = new Vector2(Input.mousePosition.x, Screen.height - Input.mousePosition.y);
            var events = new List<Event> { Make(EventType.Layout, mouse) };
            for (int b = 0; b < 3; b++) if (Input.GetMouseButtonDown(b)) events.Add(Make(EventType.MouseDown, mouse, b));
            for (int b = 0; b < 3; b++)
                if (Input.GetMouseButton(b) && !Input.GetMouseButtonDown(b) && mouse != s_lastMouse)
                { events.Add(Make(EventType.MouseDrag, mouse, b, mouse - s_lastMouse)); break; }
            if (Input.mouseScrollDelta.y != 0) events.Add(Make(EventType.ScrollWheel, mouse, 0, new Vector2(0, -Input.mouseScrollDelta.y * 3f)));
            foreach (var k in Input.KeysDownThisFrame.ToArray()) if (k < KeyCode.Mouse0) { var e = Make(EventType.KeyDown, mouse); e.keyCode = k; events.Add(e); }
            foreach (char c in Input.inputString) { var e = Make(EventType.KeyDown, mouse); e.character = c; events.Add(e); }
            for (int b = 0; b < 3; b++) if (Input.GetMouseButtonUp(b)) events.Add(Make(EventType.MouseUp, mouse, b));
            foreach (var k in Input.KeysUpThisFrame.ToArray()) if (k < KeyCode.Mouse0) { var e = Make(EventType.KeyUp, mouse); e.keyCode = k; events.Add(e); }
            events.Add(Make(EventType.Repaint, mouse));
            foreach (var e in events)
            {
                var type = e.type;
                Event.current = e;
                Begin();
                try { callAllOnGUI(); }
                finally { GUILayoutUtility.CloseImplicit(); }
                if (type == EventType.MouseUp) GUIUtility.hotControl = 0;
            }
            s_lastMouse = mouse;
            Event.current = null;
        }

        static Event Make(EventType type, Vector2 mouse, int button = 0, Vector2 delta = default) =>
            new Event { type = type, u_mouse = mouse, button = button, delta = delta };

        static void Begin()
        {
            s_id = 0; s_offset = Vector2.zero; s_move = Vector2.zero; s_windowDepth = 0;
            s_clip = new Rect(0, 0, Screen.width, Screen.height);
            s_groups.Clear(); s_names.Clear(); s_nextName = null;
            GUI.matrix = Matrix4x4.identity; GUI.enabled = true; GUI.skin = null;
            GUI.color = GUI.backgroundColor = GUI.contentColor = Color.white;
            GUILayoutUtility.BeginPass();
        }

        internal static Rect ToScreen(Rect r)
        {
            var m = GUI.matrix;
            Vector2 p = r.position + s_offset;
            return new Rect(p.x * m.m00 + m.m03, p.y * m.m11 + m.m13, r.width * m.m00, r.height * m.m11);
        }
        internal static Vector2 ToLocal(Vector2 screen)
        {
            var m = GUI.matrix;
            return new Vector2((screen.x - m.m03) / (m.m00 != 0 ? m.m00 : 1), (screen.y - m.m13) / (m.m11 != 0 ? m.m11 : 1)) - s_offset;
        }
        static Rect Clip(Rect a, Rect b) => Rect.MinMaxRect(Mathf.Max(a.xMin, b.xMin), Mathf.Max(a.yMin, b.yMin),
            Mathf.Max(Mathf.Max(a.xMin, b.xMin), Mathf.Min(a.xMax, b.xMax)), Mathf.Max(Mathf.Max(a.yMin, b.yMin), Mathf.Min(a.yMax, b.yMax)));

        internal static bool Hit(Rect local)
        {
            var mouse = Event.current.u_mouse;
            return GUI.enabled && ToScreen(local).Contains(mouse) && s_clip.Contains(mouse);
        }

        internal static void Push(Rect local, Vector2 inner)
        {
            s_groups.Push((s_offset, s_clip));
            s_clip = Clip(s_clip, ToScreen(local));
            s_offset += local.position + inner;
        }
        internal static void Pop() { if (s_groups.Count > 0) (s_offset, s_clip) = s_groups.Pop(); }

        internal static void Record(string kind, Rect local, string text, string value = null, string tooltip = null, string name = null)
        {
            if (Event.current?.type != EventType.Repaint) return;
            var r = Clip(ToScreen(local), s_clip);
            if (r.width <= 0 || r.height <= 0) return;
            DrawnControls.s_frame.Add(new Drawn { Kind = kind, Rect = r, Text = text ?? "", Value = value, Tooltip = tooltip, Name = name, Enabled = GUI.enabled });
        }

        // Button behaviour: pressed over the rect, true when released over it.
        internal static bool Press(Rect r, int id)
        {
            var e = Event.current;
            switch (e.GetTypeForControl(id))
            {
                case EventType.MouseDown:
                    if (Hit(r)) { GUIUtility.hotControl = id; e.Use(); }
                    break;
                case EventType.MouseUp:
                    if (GUIUtility.hotControl == id) { GUIUtility.hotControl = 0; e.Use(); return Hit(r); }
                    break;
            }
            return false;
        }

        /// <summary>
        /// The window function runs inline, at the point of this call, and the window is recorded
        /// in plain call order. Unity defers window functions and draws windows above all other
        /// controls.
        /// </summary>
        internal static Rect Window(int id, Rect rect, GUI.WindowFunction func, string title, GUILayoutOption[] options)
        {
            var saveMove = s_move;
            s_move = Vector2.zero;
            s_windowDepth++;
            var scope = GUILayoutUtility.Detach();
            LEntry root = null;
            if (options != null)
            {
                root = GUILayoutUtility.BeginRoot(new Rect(0, 0, rect.width, rect.height), options, GUI.skin.window?.padding ?? new RectOffset(8, 8, 20, 8), true);
                if (!IsLayout) rect.size = root.rect.size;
            }
            Record("Window", rect, title);
            Push(rect, Vector2.zero);
            try { func(id); }
            finally
            {
                if (root != null) GUILayoutUtility.EndRoot(root);
                GUILayoutUtility.Attach(scope);
                Pop();
                s_windowDepth--;
            }
            rect.position += s_move;
            s_move = saveMove;
            return rect;
        }
    }
}
