// Plain stand-in for the Unity engine, written from this project's callers.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    /// <summary>
    /// Imitates Unity's automatic layout in two passes. During the Layout event each GUILayout call
    /// adds an LEntry to a tree under the current root, and ending a root solves widths and then
    /// heights into rects. In later events the same calls walk that tree in order through each
    /// group's cursor and take the stored rects, so the calls must come in the same order as in the
    /// Layout pass.
    /// </summary>
    public sealed class GUILayoutOption
    {
        internal enum Kind { Width, Height, MinWidth, MinHeight, ExpandWidth }
        internal readonly Kind kind;
        internal readonly float value;
        internal GUILayoutOption(Kind kind, float value) { this.kind = kind; this.value = value; }
    }

    // One laid-out item: a control, a space or a group (vertical, horizontal, or a scroll view holding one vertical group).
    internal sealed class LEntry
    {
        internal List<LEntry> items;
        internal bool vertical, scroll, fit;
        internal GUIStyle style;
        internal GUIContent content;
        internal bool wrap, baseExpW = true, baseExpH, expW, expH, fixedW, fixedH;
        internal float natW, natH, minW, maxW, minH, maxH;
        internal GUILayoutOption[] opts;
        internal RectOffset pad;
        internal Rect rect;
        internal int cursor;
        internal Vector2 contentSize;
    }

    public static class GUILayoutUtility
    {
        /// <summary>
        /// A fixed gap of 4 separates neighbouring items and style margins are not used, whereas
        /// Unity spaces items by their styles' margins.
        /// </summary>
        const float Spacing = 4f;
        static readonly List<LEntry> s_roots = new List<LEntry>();
        static List<LEntry> s_stack = new List<LEntry>();
        static LEntry s_implicit;
        static int s_rootIndex;
        static readonly Stack<LEntry> s_areas = new Stack<LEntry>();

        public static Rect GetRect(float width, float height, params GUILayoutOption[] options) =>
            Entry(null, null, options, false, new Vector2(width, height));

        internal static void BeginPass()
        {
            s_stack = new List<LEntry>(); s_implicit = null; s_rootIndex = 0; s_areas.Clear();
            if (IMGUI.IsLayout) s_roots.Clear();
        }

        internal static LEntry Top
        {
            get
            {
                if (s_stack.Count == 0)
                {
                    var m = GUI.matrix;
                    s_implicit = BeginRoot(new Rect(0, 0, Screen.width / (m.m00 != 0 ? m.m00 : 1), Screen.height / (m.m11 != 0 ? m.m11 : 1)), null, new RectOffset(), false);
                }
                return s_stack[s_stack.Count - 1];
            }
        }

        internal static LEntry Next()
        {
            var g = Top;
            return g.cursor < g.items.Count ? g.items[g.cursor++] : null;
        }

        internal static Rect Entry(GUIContent content, GUIStyle style, GUILayoutOption[] options, bool expandWidth, Vector2? size = null)
        {
            if (!IMGUI.IsLayout) { var n = Next(); return n != null && n.items == null ? n.rect : default; }
            var sz = size ?? style.CalcSize(content);
            var e = new LEntry { content = content, style = style, opts = options, baseExpW = expandWidth, natW = sz.x, natH = sz.y, wrap = size == null && style.wordWrap };
            Top.items.Add(e);
            return new Rect(0, 0, sz.x, sz.y);
        }

        internal static void Space(float pixels, bool flexible)
        {
            if (!IMGUI.IsLayout) { Next(); return; }
            var top = Top;
            Top.items.Add(new LEntry
            {
                natW = top.vertical ? 0 : pixels, natH = top.vertical ? pixels : 0,
                baseExpW = flexible && !top.vertical, baseExpH = flexible && top.vertical,
            });
        }

        internal static LEntry BeginGroup(bool vertical, bool scroll, GUILayoutOption[] options)
        {
            LEntry g;
            if (IMGUI.IsLayout)
            {
                g = new LEntry { items = new List<LEntry>(), vertical = vertical, scroll = scroll, opts = options };
                if (scroll) g.items.Add(new LEntry { items = new List<LEntry>(), vertical = true });
                Top.items.Add(g);
            }
            else
            {
                g = Next();
                if (g?.items == null || g.scroll != scroll)
                {
                    g = new LEntry { items = new List<LEntry>(), vertical = vertical, scroll = scroll };
                    if (scroll) g.items.Add(new LEntry { items = new List<LEntry>(), vertical = true });
                }
            }
            g.cursor = 0;
            if (!scroll) s_stack.Add(g);
            return g;
        }
        internal static void Push(LEntry g) { g.cursor = 0; s_stack.Add(g); }
        /// <summary>
        /// Ending more groups than were begun is silently ignored here, whereas Unity reports an
        /// error for an unbalanced End call.
        /// </summary>
        internal static void EndGroup() { if (s_stack.Count > 0 && s_stack[s_stack.Count - 1] != s_implicit) s_stack.RemoveAt(s_stack.Count - 1); }

        internal static LEntry BeginRoot(Rect rect, GUILayoutOption[] options, RectOffset pad, bool fit)
        {
            LEntry root;
            if (IMGUI.IsLayout) s_roots.Add(root = new LEntry { items = new List<LEntry>(), vertical = true, rect = rect, opts = options, pad = pad, fit = fit });
            else root = s_rootIndex < s_roots.Count ? s_roots[s_rootIndex] : new LEntry { items = new List<LEntry>(), vertical = true, rect = rect };
            s_rootIndex++;
            root.cursor = 0;
            s_stack.Add(root);
            return root;
        }
        internal static void EndRoot(LEntry root)
        {
            int i = s_stack.LastIndexOf(root);
            if (i >= 0) s_stack.RemoveRange(i, s_stack.Count - i);
            if (IMGUI.IsLayout) Solve(root);
        }
        internal static void BeginArea(Rect rect)
        {
            IMGUI.Push(rect, Vector2.zero);
            s_areas.Push(BeginRoot(new Rect(0, 0, rect.width, rect.height), null, new RectOffset(), false));
        }
        internal static void EndArea()
        {
            if (s_areas.Count > 0) EndRoot(s_areas.Pop());
            IMGUI.Pop();
        }

        internal sealed class Scope { internal List<LEntry> stack; internal LEntry implicitRoot; }
        internal static Scope Detach()
        {
            var s = new Scope { stack = s_stack, implicitRoot = s_implicit };
            s_stack = new List<LEntry>(); s_implicit = null;
            return s;
        }
        internal static void Attach(Scope s) { CloseImplicit(); s_stack = s.stack; s_implicit = s.implicitRoot; }
        internal static void CloseImplicit()
        {
            if (s_implicit == null) return;
            var r = s_implicit;
            s_implicit = null;
            EndRoot(r);
        }

        // Layout: widths first (minimum and maximum up, actual down), then heights, which depend on the widths when text wraps.
        static void Solve(LEntry root)
        {
            CalcW(root);
            float w = root.fit ? (root.fixedW ? root.minW : Mathf.Max(root.rect.width, root.minW)) : root.rect.width;
            SetW(root, root.rect.x, w);
            CalcH(root);
            float h = root.fit ? (root.fixedH ? root.minH : Mathf.Max(root.rect.height, root.minH)) : root.rect.height;
            SetH(root, root.rect.y, h);
        }

        static float Gaps(LEntry e) => Spacing * Mathf.Max(0, e.items.Count - 1);

        static void CalcW(LEntry e)
        {
            if (e.items == null) { e.minW = e.wrap ? Mathf.Min(e.natW, 32f) : e.natW; e.maxW = e.natW; e.expW = e.baseExpW; }
            else
            {
                foreach (var c in e.items) CalcW(c);
                float pad = e.pad?.horizontal ?? 0;
                bool any = e.items.Count > 0;
                if (e.vertical || e.scroll) { e.minW = (any ? e.items.Max(c => c.minW) : 0) + pad; e.maxW = (any ? e.items.Max(c => c.maxW) : 0) + pad; }
                else { e.minW = e.items.Sum(c => c.minW) + Gaps(e) + pad; e.maxW = e.items.Sum(c => c.maxW) + Gaps(e) + pad; }
                e.expW = true;
            }
            if (e.opts == null) return;
            foreach (var o in e.opts)
                switch (o.kind)
                {
                    case GUILayoutOption.Kind.Width: e.minW = e.maxW = o.value; e.expW = false; e.fixedW = true; break;
                    case GUILayoutOption.Kind.MinWidth: e.minW = o.value; e.maxW = Mathf.Max(e.maxW, o.value); break;
                    case GUILayoutOption.Kind.ExpandWidth: e.expW = o.value != 0; break;
                }
        }

        static void CalcH(LEntry e)
        {
            if (e.items == null)
            {
                e.minH = e.maxH = e.wrap ? e.style.CalcHeight(e.content, e.rect.width) : e.natH;
                e.expH = e.baseExpH;
            }
            else
            {
                foreach (var c in e.items) CalcH(c);
                float pad = e.pad?.vertical ?? 0;
                bool any = e.items.Count > 0;
                if (e.scroll) { float ch = e.items[0].minH; e.minH = Mathf.Min(ch, 40f); e.maxH = ch; e.expH = true; }
                else if (e.vertical) { e.minH = e.items.Sum(c => c.minH) + Gaps(e) + pad; e.maxH = e.items.Sum(c => c.maxH) + Gaps(e) + pad; e.expH = e.items.Any(c => c.expH); }
                else { e.minH = (any ? e.items.Max(c => c.minH) : 0) + pad; e.maxH = (any ? e.items.Max(c => c.maxH) : 0) + pad; e.expH = e.items.Any(c => c.expH); }
            }
            if (e.opts == null) return;
            foreach (var o in e.opts)
                switch (o.kind)
                {
                    case GUILayoutOption.Kind.Height: e.minH = e.maxH = o.value; e.expH = false; e.fixedH = true; break;
                    case GUILayoutOption.Kind.MinHeight: e.minH = o.value; e.maxH = Mathf.Max(e.maxH, o.value); break;
                }
        }

        // Sizes along the group's axis: minimums, then non-stretching items grow toward their maximum, then stretching ones share the rest.
        static float[] Share(LEntry e, float avail, bool widths)
        {
            var s = e.items.Select(c => widths ? c.minW : c.minH).ToArray();
            float extra = avail - s.Sum() - Gaps(e);
            for (int i = 0; i < s.Length && extra > 0; i++)
            {
                var c = e.items[i];
                if (widths ? c.expW : c.expH) continue;
                float g = Mathf.Min(extra, (widths ? c.maxW : c.maxH) - s[i]);
                if (g > 0) { s[i] += g; extra -= g; }
            }
            int n = e.items.Count(c => widths ? c.expW : c.expH);
            if (n > 0 && extra > 0) for (int i = 0; i < s.Length; i++) if (widths ? e.items[i].expW : e.items[i].expH) s[i] += extra / n;
            return s;
        }

        static void SetW(LEntry e, float x, float w)
        {
            e.rect.x = x; e.rect.width = w;
            if (e.items == null) return;
            if (e.scroll) { var c = e.items[0]; SetW(c, 0, Mathf.Max(w, c.minW)); return; }
            float inner = w - (e.pad?.horizontal ?? 0), x0 = x + (e.pad?.left ?? 0);
            if (e.vertical) { foreach (var c in e.items) SetW(c, x0, c.expW ? inner : Mathf.Clamp(inner, c.minW, Mathf.Max(c.minW, c.maxW))); return; }
            var s = Share(e, inner, true);
            for (int i = 0; i < s.Length; i++) { SetW(e.items[i], x0, s[i]); x0 += s[i] + Spacing; }
        }

        static void SetH(LEntry e, float y, float h)
        {
            e.rect.y = y; e.rect.height = h;
            if (e.items == null) return;
            if (e.scroll) { var c = e.items[0]; SetH(c, 0, Mathf.Max(h, c.minH)); e.contentSize = c.rect.size; return; }
            float inner = h - (e.pad?.vertical ?? 0), y0 = y + (e.pad?.top ?? 0);
            if (!e.vertical) { foreach (var c in e.items) SetH(c, y0, c.expH ? inner : Mathf.Clamp(inner, c.minH, Mathf.Max(c.minH, c.maxH))); return; }
            var s = Share(e, inner, false);
            for (int i = 0; i < s.Length; i++) { SetH(e.items[i], y0, s[i]); y0 += s[i] + Spacing; }
        }
    }

    public static class GUILayout
    {
        static GUILayoutOption[] None => System.Array.Empty<GUILayoutOption>();
        /// <summary>
        /// Only Width, Height, MinWidth, MinHeight and ExpandWidth exist here; Unity also offers
        /// MaxWidth, MaxHeight and ExpandHeight.
        /// </summary>
        public static GUILayoutOption Width(float width) => new GUILayoutOption(GUILayoutOption.Kind.Width, width);
        public static GUILayoutOption Height(float height) => new GUILayoutOption(GUILayoutOption.Kind.Height, height);
        public static GUILayoutOption MinWidth(float minWidth) => new GUILayoutOption(GUILayoutOption.Kind.MinWidth, minWidth);
        public static GUILayoutOption MinHeight(float minHeight) => new GUILayoutOption(GUILayoutOption.Kind.MinHeight, minHeight);
        public static GUILayoutOption ExpandWidth(bool expand) => new GUILayoutOption(GUILayoutOption.Kind.ExpandWidth, expand ? 1 : 0);

        public static void BeginArea(Rect screenRect) => GUILayoutUtility.BeginArea(screenRect);
        public static void EndArea() => GUILayoutUtility.EndArea();
        public static void BeginHorizontal(params GUILayoutOption[] options) => GUILayoutUtility.BeginGroup(false, false, options);
        public static void EndHorizontal() => GUILayoutUtility.EndGroup();

        public static Vector2 BeginScrollView(Vector2 scrollPosition, params GUILayoutOption[] options)
        {
            var g = GUILayoutUtility.BeginGroup(true, true, options);
            var pos = GUI.BeginScrollView(g.rect, scrollPosition, new Rect(Vector2.zero, g.contentSize));
            GUILayoutUtility.Push(g.items[0]);
            return IMGUI.IsLayout ? scrollPosition : pos;
        }
        public static void EndScrollView() { GUILayoutUtility.EndGroup(); GUI.EndScrollView(); }

        public static void Space(float pixels) => GUILayoutUtility.Space(pixels, false);
        public static void FlexibleSpace() => GUILayoutUtility.Space(0, true);

        public static void Label(string text, params GUILayoutOption[] options) => Label(text, GUI.skin.label, options);
        public static void Label(string text, GUIStyle style, params GUILayoutOption[] options)
        {
            var content = new GUIContent(text);
            GUI.Label(GUILayoutUtility.Entry(content, style, options, true), text, style);
        }
        public static bool Button(string text, params GUILayoutOption[] options)
        {
            var content = new GUIContent(text);
            return GUI.Button(GUILayoutUtility.Entry(content, GUI.skin.button, options, true), content, GUI.skin.button);
        }
        public static bool Toggle(bool value, string text, params GUILayoutOption[] options) => Toggle(value, text, GUI.skin.toggle, options);
        public static bool Toggle(bool value, string text, GUIStyle style, params GUILayoutOption[] options)
        {
            var content = new GUIContent(text);
            return GUI.Toggle(GUILayoutUtility.Entry(content, style, options, true), value, content, style);
        }
        public static string TextField(string text, int maxLength, params GUILayoutOption[] options)
        {
            var style = GUI.skin.textField;
            var size = style.CalcSize(new GUIContent(text));
            return GUI.TextField(GUILayoutUtility.Entry(null, style, options, true, new Vector2(Mathf.Max(size.x, 40f), size.y)), text, maxLength);
        }
        /// <summary>
        /// The slider reserves a fixed 50 by 16 size with no slider style, unlike Unity, which
        /// sizes it from the skin's slider style.
        /// </summary>
        public static float HorizontalSlider(float value, float leftValue, float rightValue, params GUILayoutOption[] options) =>
            GUI.HorizontalSlider(GUILayoutUtility.Entry(null, null, options, true, new Vector2(50f, 16f)), value, leftValue, rightValue);

        public static int SelectionGrid(int selected, string[] texts, int xCount, params GUILayoutOption[] options) =>
            SelectionGrid(selected, texts.Select(t => new GUIContent(t)).ToArray(), xCount, options);
        public static int SelectionGrid(int selected, GUIContent[] content, int xCount, params GUILayoutOption[] options)
        {
            var style = GUI.skin.button;
            int cols = Mathf.Max(1, xCount), rows = (content.Length + cols - 1) / cols;
            var cell = content.Length == 0 ? Vector2.zero : new Vector2(content.Max(c => style.CalcSize(c).x), content.Max(c => style.CalcSize(c).y));
            var size = new Vector2(cols * cell.x + (cols - 1) * 4f, rows * cell.y + Mathf.Max(0, rows - 1) * 4f);
            return GUI.SelectionGrid(GUILayoutUtility.Entry(null, style, options, true, size), selected, content, xCount);
        }

        public static Rect Window(int id, Rect screenRect, GUI.WindowFunction func, string text, params GUILayoutOption[] options) =>
            IMGUI.Window(id, screenRect, func, text, options ?? None);
    }
}
