// Plain stand-in for the Unity engine, written from this project's callers.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Clear = 12, Return = 13, Pause = 19, Escape = 27, Space = 32,
        Quote = 39, Comma = 44, Minus = 45, Period = 46, Slash = 47,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        Semicolon = 59, Equals = 61, LeftBracket = 91, Backslash = 92, RightBracket = 93, BackQuote = 96,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Delete = 127,
        Keypad0 = 256, Keypad1, Keypad2, Keypad3, Keypad4, Keypad5, Keypad6, Keypad7, Keypad8, Keypad9,
        KeypadPeriod, KeypadDivide, KeypadMultiply, KeypadMinus, KeypadPlus, KeypadEnter, KeypadEquals,
        UpArrow = 273, DownArrow, RightArrow, LeftArrow, Insert, Home, End, PageUp, PageDown,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12, F13, F14, F15,
        Numlock = 300, CapsLock, ScrollLock, RightShift, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt,
        RightCommand = 309, LeftCommand = 310,
        Mouse0 = 323, Mouse1, Mouse2, Mouse3, Mouse4, Mouse5, Mouse6,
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
        public static bool anyKey => s_held.Count > 0;
        public static bool anyKeyDown => s_down.Count > 0;
        public static bool GetKey(KeyCode key) => s_held.Contains(key);
        public static bool GetKeyDown(KeyCode key) => s_down.Contains(key);
        public static bool GetKeyUp(KeyCode key) => s_up.Contains(key);
        public static bool GetMouseButton(int button) => GetKey(KeyCode.Mouse0 + button);
        public static bool GetMouseButtonDown(int button) => GetKeyDown(KeyCode.Mouse0 + button);
        public static bool GetMouseButtonUp(int button) => GetKeyUp(KeyCode.Mouse0 + button);
        public static float GetAxisRaw(string axisName)
        {
            if (s_axes.TryGetValue(axisName, out float v)) return v;
            return axisName switch
            {
                "Horizontal" => (GetKey(KeyCode.D) || GetKey(KeyCode.RightArrow) ? 1f : 0f) - (GetKey(KeyCode.A) || GetKey(KeyCode.LeftArrow) ? 1f : 0f),
                "Vertical" => (GetKey(KeyCode.W) || GetKey(KeyCode.UpArrow) ? 1f : 0f) - (GetKey(KeyCode.S) || GetKey(KeyCode.DownArrow) ? 1f : 0f),
                _ => 0f,
            };
        }
        public static float GetAxis(string axisName) => GetAxisRaw(axisName);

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
        public static void ReleaseAll() { foreach (var k in new List<KeyCode>(s_held)) Release(k); s_axes.Clear(); }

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
