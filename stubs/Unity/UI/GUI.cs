// Plain stand-in for the Unity engine, written from this project's callers.
using System.Globalization;

namespace UnityEngine
{
    /// <summary>
    /// Imitates Unity's immediate-mode GUI without drawing anything: labels, boxes and controls
    /// report their rect, text and state to IMGUI, read mouse, key and wheel input from
    /// Event.current, and keep hot and keyboard focus in GUIUtility.
    /// </summary>
    public enum FontStyle { Normal = 0, Bold = 1, Italic = 2 }
    public enum TextAnchor { UpperLeft = 0, UpperRight = 2, MiddleLeft = 3, MiddleCenter = 4, MiddleRight = 5, LowerRight = 8 }

    public sealed class Font : Object
    {
        /// <summary>
        /// Ignores the size and loads nothing, keeping only the first name as the font's name,
        /// whereas Unity builds a dynamic font from the listed OS fonts.
        /// </summary>
        public static Font CreateDynamicFontFromOSFont(string[] fontnames, int size) =>
            new Font { name = fontnames != null && fontnames.Length > 0 ? fontnames[0] : "" };
    }

    public sealed class RectOffset
    {
        public int left { get; set; }
        public int right { get; set; }
        public int top { get; set; }
        public int bottom { get; set; }
        internal int horizontal => left + right;
        internal int vertical => top + bottom;
        public RectOffset() { }
        public RectOffset(int left, int right, int top, int bottom) { this.left = left; this.right = right; this.top = top; this.bottom = bottom; }
        internal RectOffset Copy() => new RectOffset(left, right, top, bottom);
    }

    public sealed class GUIContent
    {
        static readonly GUIContent s_none = new GUIContent("");
        public string text { get; set; } = "";
        public Texture image { get; set; }
        internal string tooltip = "";
        public GUIContent(string text) { this.text = text; }
        public GUIContent(string text, string tooltip) { this.text = text; this.tooltip = tooltip; }
        public GUIContent(string text, Texture image) { this.text = text; this.image = image; }
        public static GUIContent none => s_none;
    }

    public sealed class GUIStyleState
    {
        public Texture2D background { get; set; }
        public Color textColor { get; set; } = Color.black;
        internal GUIStyleState Copy() => new GUIStyleState { background = background, textColor = textColor };
    }

    public sealed class GUIStyle
    {
        static readonly GUIStyle s_none = new GUIStyle();
        public GUIStyleState normal { get; set; } = new GUIStyleState();
        public GUIStyleState hover { get; set; } = new GUIStyleState();
        public GUIStyleState active { get; set; } = new GUIStyleState();
        public GUIStyleState focused { get; set; } = new GUIStyleState();
        public GUIStyleState onNormal { get; set; } = new GUIStyleState();
        public GUIStyleState onHover { get; set; } = new GUIStyleState();
        public GUIStyleState onActive { get; set; } = new GUIStyleState();
        public GUIStyleState onFocused { get; set; } = new GUIStyleState();
        public RectOffset border { get; set; } = new RectOffset();
        public RectOffset margin { get; set; } = new RectOffset();
        public RectOffset padding { get; set; } = new RectOffset();
        public TextAnchor alignment { get; set; }
        public Font font { get; set; }
        public int fontSize { get; set; }
        public FontStyle fontStyle { get; set; }
        public bool richText { get; set; } = true;
        public bool wordWrap { get; set; }
        public float fixedWidth { get; set; }
        internal float fixedHeight;

        public GUIStyle() { }
        public GUIStyle(GUIStyle other)
        {
            if (other == null) return;
            normal = other.normal.Copy(); hover = other.hover.Copy(); active = other.active.Copy(); focused = other.focused.Copy();
            onNormal = other.onNormal.Copy(); onHover = other.onHover.Copy(); onActive = other.onActive.Copy(); onFocused = other.onFocused.Copy();
            border = other.border.Copy(); margin = other.margin.Copy(); padding = other.padding.Copy();
            alignment = other.alignment; font = other.font; fontSize = other.fontSize; fontStyle = other.fontStyle;
            richText = other.richText; wordWrap = other.wordWrap; fixedWidth = other.fixedWidth; fixedHeight = other.fixedHeight;
        }
        public static GUIStyle none => s_none;

        float Size => fontSize > 0 ? fontSize : 13f;
        bool Bold => fontStyle == FontStyle.Bold;
        /// <summary>
        /// Unlike Unity, which measures with the font's glyphs, sizes here come from TextMetrics
        /// estimates. An image adds at most 16 to the width and raises the height to at least 16,
        /// whatever the texture's own size.
        /// </summary>
        public Vector2 CalcSize(GUIContent content)
        {
            string text = TextMetrics.Plain(content?.text, richText);
            float w = text.Length > 0 ? TextMetrics.Width(text, Size, Bold) : 0f;
            float h = TextMetrics.LineHeight(Size) * text.Split('\n').Length;
            if (content?.image) { w += Mathf.Min(h, 16f); h = Mathf.Max(h, 16f); }
            return new Vector2(fixedWidth > 0 ? fixedWidth : w + padding.horizontal, fixedHeight > 0 ? fixedHeight : h + padding.vertical);
        }
        public float CalcHeight(GUIContent content, float width)
        {
            if (fixedHeight > 0) return fixedHeight;
            if (!wordWrap) return CalcSize(content).y;
            string text = TextMetrics.Plain(content?.text, richText);
            return TextMetrics.Lines(text, width - padding.horizontal, Size, Bold) * TextMetrics.LineHeight(Size) + padding.vertical;
        }
    }

    public sealed class GUISkin : Object
    {
        public Font font { get; set; }
        public GUIStyle box { get; set; }
        public GUIStyle button { get; set; }
        public GUIStyle label { get; set; }
        public GUIStyle textField { get; set; }
        public GUIStyle toggle { get; set; }
        public GUIStyle verticalScrollbar { get; set; }
        internal GUIStyle window;

        static GUIStyle Style(int l, int r, int t, int b, TextAnchor anchor = TextAnchor.UpperLeft, bool wrap = false) =>
            new GUIStyle { padding = new RectOffset(l, r, t, b), margin = new RectOffset(4, 4, 4, 4), alignment = anchor, wordWrap = wrap, normal = { textColor = Color.white } };
        internal static GUISkin Build() => new GUISkin
        {
            name = "DefaultSkin",
            box = Style(4, 4, 4, 4),
            button = Style(6, 6, 3, 3, TextAnchor.MiddleCenter),
            label = Style(3, 3, 2, 2, wrap: true),
            textField = Style(3, 3, 3, 3),
            toggle = Style(15, 0, 3, 3),
            verticalScrollbar = new GUIStyle { fixedWidth = 15, margin = new RectOffset(2, 2, 0, 0) },
            window = Style(8, 8, 20, 8),
        };
    }

    public static class GUI
    {
        public delegate void WindowFunction(int id);
        static GUISkin s_skin;
        static readonly GUISkin s_default = GUISkin.Build();

        public static GUISkin skin { get => s_skin ? s_skin : s_default; set => s_skin = value; }
        public static Color color { get; set; } = Color.white;
        public static Color backgroundColor { get; set; } = Color.white;
        public static Color contentColor { get; set; } = Color.white;
        public static bool enabled { get; set; } = true;
        public static Matrix4x4 matrix { get; set; } = Matrix4x4.identity;

        /// <summary>
        /// Label and Box draw nothing and ignore their style, unlike Unity; they are only recorded.
        /// </summary>
        public static void Label(Rect position, string text, GUIStyle style) => IMGUI.Record("Label", position, text);
        public static void Box(Rect position, GUIContent content, GUIStyle style) => IMGUI.Record("Box", position, content?.text);
        /// <summary>
        /// Both texture calls are empty here, so no texture is drawn, unlike Unity.
        /// </summary>
        public static void DrawTexture(Rect position, Texture image) { }
        public static void DrawTextureWithTexCoords(Rect position, Texture image, Rect texCoords) { }

        public static bool Button(Rect position, string text) => Button(position, new GUIContent(text), skin.button);
        /// <summary>
        /// The style argument is ignored here, unlike Unity, which draws the button with it.
        /// </summary>
        public static bool Button(Rect position, GUIContent content, GUIStyle style)
        {
            int id = GUIUtility.GetControlID(0, FocusType.Passive);
            IMGUI.Record("Button", position, content?.text, null, content?.tooltip);
            return IMGUI.Press(position, id);
        }

        internal static bool Toggle(Rect position, bool value, GUIContent content, GUIStyle style)
        {
            int id = GUIUtility.GetControlID(0, FocusType.Passive);
            IMGUI.Record("Toggle", position, content?.text, value ? "on" : "off", content?.tooltip);
            return IMGUI.Press(position, id) ? !value : value;
        }

        internal static int SelectionGrid(Rect position, int selected, GUIContent[] contents, int xCount)
        {
            int n = contents.Length, cols = Mathf.Max(1, xCount), rows = (n + cols - 1) / cols;
            float w = (position.width - (cols - 1) * 4f) / cols, h = rows > 0 ? (position.height - (rows - 1) * 4f) / rows : 0f;
            int result = selected;
            for (int i = 0; i < n; i++)
            {
                var cell = new Rect(position.x + i % cols * (w + 4f), position.y + i / cols * (h + 4f), w, h);
                int id = GUIUtility.GetControlID(0, FocusType.Passive);
                IMGUI.Record("Grid", cell, contents[i]?.text, i == selected ? "on" : "off");
                if (IMGUI.Press(cell, id)) result = i;
            }
            return result;
        }

        public static float HorizontalSlider(Rect position, float value, float leftValue, float rightValue)
        {
            int id = GUIUtility.GetControlID(0, FocusType.Passive);
            var e = Event.current;
            float At() => Mathf.Lerp(leftValue, rightValue, Mathf.Clamp01((e.mousePosition.x - position.x) / Mathf.Max(1f, position.width)));
            switch (e.GetTypeForControl(id))
            {
                case EventType.MouseDown:
                    if (IMGUI.Hit(position)) { GUIUtility.hotControl = id; value = At(); e.Use(); }
                    break;
                case EventType.MouseDrag:
                    if (GUIUtility.hotControl == id) { value = At(); e.Use(); }
                    break;
                case EventType.MouseUp:
                    if (GUIUtility.hotControl == id) { GUIUtility.hotControl = 0; e.Use(); }
                    break;
            }
            IMGUI.Record("Slider", position, null, value.ToString("0.###", CultureInfo.InvariantCulture));
            return value;
        }

        /// <summary>
        /// Editing only appends typed characters and removes the last one on Backspace, whereas
        /// Unity's text field also has a caret, selection, arrow keys and clipboard.
        /// </summary>
        public static string TextField(Rect position, string text, int maxLength)
        {
            string name = IMGUI.s_nextName;
            int id = GUIUtility.GetControlID(0, FocusType.Keyboard);
            var e = Event.current;
            text ??= "";
            if (e.type == EventType.MouseDown && IMGUI.Hit(position)) { GUIUtility.keyboardControl = id; e.Use(); }
            else if (e.type == EventType.KeyDown && GUIUtility.keyboardControl == id && enabled)
            {
                if (e.keyCode == KeyCode.Backspace || e.character == '\b') { if (text.Length > 0) text = text.Substring(0, text.Length - 1); e.Use(); }
                else if (e.character >= ' ' && e.character != '\u007f') { if (maxLength <= 0 || text.Length < maxLength) text += e.character; e.Use(); }
            }
            IMGUI.Record("TextField", position, text, GUIUtility.keyboardControl == id ? "focused" : null, null, name);
            return text;
        }

        public static void FocusControl(string name)
        {
            if (string.IsNullOrEmpty(name)) { GUIUtility.keyboardControl = 0; return; }
            if (IMGUI.s_names.TryGetValue(name, out int id)) GUIUtility.keyboardControl = id;
            else IMGUI.s_pendingFocus = name;
        }
        public static void SetNextControlName(string name) => IMGUI.s_nextName = name;

        public static void BeginGroup(Rect position) => IMGUI.Push(position, Vector2.zero);
        public static void EndGroup() => IMGUI.Pop();

        /// <summary>
        /// No scrollbars are drawn, unlike Unity; only the mouse wheel scrolls, moving 20 units per
        /// unit of delta and clamped to how far the content overflows.
        /// </summary>
        public static Vector2 BeginScrollView(Rect position, Vector2 scrollPosition, Rect viewRect)
        {
            var e = Event.current;
            if (!IMGUI.IsLayout)
            {
                if (e.type == EventType.ScrollWheel && IMGUI.Hit(position)) { scrollPosition += e.delta * 20f; e.Use(); }
                scrollPosition.x = Mathf.Clamp(scrollPosition.x, 0f, Mathf.Max(0f, viewRect.width - position.width));
                scrollPosition.y = Mathf.Clamp(scrollPosition.y, 0f, Mathf.Max(0f, viewRect.height - position.height));
            }
            IMGUI.Push(position, -scrollPosition - viewRect.position);
            return scrollPosition;
        }
        public static void EndScrollView() => IMGUI.Pop();

        public static Rect Window(int id, Rect clientRect, WindowFunction func, GUIContent content, GUIStyle style) =>
            IMGUI.Window(id, clientRect, func, content?.text, null);

        public static void DragWindow(Rect position)
        {
            int id = GUIUtility.GetControlID(0, FocusType.Passive);
            var e = Event.current;
            switch (e.GetTypeForControl(id))
            {
                case EventType.MouseDown:
                    if (IMGUI.s_windowDepth > 0 && IMGUI.Hit(position)) { GUIUtility.hotControl = id; e.Use(); }
                    break;
                case EventType.MouseDrag:
                    if (GUIUtility.hotControl == id)
                    {
                        IMGUI.s_move += new Vector2(e.delta.x / (matrix.m00 != 0 ? matrix.m00 : 1), e.delta.y / (matrix.m11 != 0 ? matrix.m11 : 1));
                        e.Use();
                    }
                    break;
                case EventType.MouseUp:
                    if (GUIUtility.hotControl == id) { GUIUtility.hotControl = 0; e.Use(); }
                    break;
            }
        }
    }
}
