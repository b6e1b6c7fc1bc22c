// Plain stand-in for the Unity engine, written from this project's callers.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum KeyCode
    {
        None = 0, Backspace, Tab, Return = 13, Escape = 27, Space,
        A = 97, D = 100, E, M = 109, Q = 113, R, S, W = 119, X,
        KeypadEnter = 271,
        UpArrow = 273, DownArrow, RightArrow, LeftArrow,
        F5 = 286, F8 = 289,
        RightShift = 303, LeftShift, LeftControl = 306, RightAlt, LeftAlt,
        Mouse0 = 323, Mouse1, Mouse2,
    }

    public static class Input
    {
        static readonly HashSet<KeyCode> s_held = new HashSet<KeyCode>(), s_down = new HashSet<KeyCode>(), s_up = new HashSet<KeyCode>();
        static readonly List<KeyCode> s_releaseNext = new List<KeyCode>();
        static readonly Dictionary<string, float> s_axes = new Dictionary<string, float>();
        static string s_typed = "", s_typedNow = "";

        public static Vector3 mousePosition { get; private set; }
        public static Vector2 mouseScrollDelta => new Vector2(0f, GetAxisRaw("Mouse ScrollWheel"));
        public static string inputString => s_typedNow;
        public static bool GetKey(KeyCode key) => s_held.Contains(key);
        public static bool GetKeyDown(KeyCode key) => s_down.Contains(key);
        public static bool GetKeyUp(KeyCode key) => s_up.Contains(key);
        public static bool GetMouseButton(int button) => GetKey(KeyCode.Mouse0 + button);
        public static bool GetMouseButtonDown(int button) => GetKeyDown(KeyCode.Mouse0 + button);
        public static bool GetMouseButtonUp(int button) => GetKeyUp(KeyCode.Mouse0 + button);
        public static float GetAxisRaw(string axisName)
        {
            if (s_axes.TryGetValue(axisName, out float v)) return v;
            // An unknown axis name gives 0 here, while Unity throws an ArgumentException for an
            // axis that is not set up in the Input Manager.
            return axisName switch
            {
                "Horizontal" => (GetKey(KeyCode.D) || GetKey(KeyCode.RightArrow) ? 1f : 0f) - (GetKey(KeyCode.A) || GetKey(KeyCode.LeftArrow) ? 1f : 0f),
                "Vertical" => (GetKey(KeyCode.W) || GetKey(KeyCode.UpArrow) ? 1f : 0f) - (GetKey(KeyCode.S) || GetKey(KeyCode.DownArrow) ? 1f : 0f),
                _ => 0f,
            };
        }

        // Host side: what the player does. Keys and clicks pressed between frames count in the next frame.
        internal static IEnumerable<KeyCode> KeysDownThisFrame => s_down;
        internal static IEnumerable<KeyCode> KeysUpThisFrame => s_up;
        public static void Press(KeyCode key) { if (s_held.Add(key)) s_down.Add(key); s_releaseNext.Remove(key); }
        public static void Release(KeyCode key) { if (s_held.Remove(key)) s_up.Add(key); }
        public static void Tap(KeyCode key) { Press(key); s_releaseNext.Add(key); }
        public static void Type(string text) => s_typed += text;
        public static void MoveMouse(Vector2 screenPos) => mousePosition = new Vector3(screenPos.x, screenPos.y, 0f);
        public static void ClickMouse(int button) => Tap(KeyCode.Mouse0 + button);
        public static void SetAxis(string axisName, float value) => s_axes[axisName] = value;

        internal static void BeginFrame() { s_typedNow = s_typed; s_typed = ""; }
        internal static void EndFrame()
        {
            s_down.Clear(); s_up.Clear(); s_typedNow = "";
            s_axes.Remove("Mouse ScrollWheel");
            foreach (var k in s_releaseNext.ToArray()) Release(k);
            s_releaseNext.Clear();
        }
        internal static void Reset() { s_held.Clear(); s_down.Clear(); s_up.Clear(); s_releaseNext.Clear(); s_axes.Clear(); s_typed = s_typedNow = ""; mousePosition = Vector3.zero; }
    }
}
