// Plain stand-in for the Unity engine, written from this project's callers.
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public enum HorizontalWrapMode { Wrap = 0 }
    public enum VerticalWrapMode { Truncate = 0 }

    [RequireComponent(typeof(RectTransform))]
    public abstract class Graphic : MonoBehaviour
    {
        static Material s_default;
        public static Material defaultGraphicMaterial => s_default ? s_default : (s_default = new Material(Shader.Find("UI/Default")));
        public Color color { get; set; } = Color.white;
        public bool raycastTarget { get; set; } = true;
        public RectTransform rectTransform => transform as RectTransform;
        public Canvas canvas => GetComponentInParent<Canvas>(true);
    }

    public class Image : Graphic
    {
        public enum Type { Sliced = 1 }
        public Sprite sprite { get; set; }
        public Type type { get; set; }
        public bool preserveAspect { get; set; }
    }

    public class Text : Graphic
    {
        string m_text = "";
        public string text { get => m_text; set => m_text = value ?? ""; }
        public Font font { get; set; }
        public int fontSize { get; set; } = 14;
        public FontStyle fontStyle { get; set; }
        public TextAnchor alignment { get; set; }
        public HorizontalWrapMode horizontalOverflow { get; set; }
        public VerticalWrapMode verticalOverflow { get; set; }
        public bool resizeTextForBestFit { get; set; }
        public int resizeTextMinSize { get; set; } = 10;
        public int resizeTextMaxSize { get; set; } = 40;
        public bool supportRichText { get; set; } = true;

        string Plain => TextMetrics.Plain(m_text, supportRichText);
        bool Bold => fontStyle == FontStyle.Bold;
        /// <summary>
        /// Sizes come from a fixed per-character estimate that ignores the font, and best fit is
        /// never applied. Unity's Text measures the font's glyphs.
        /// </summary>
        public float preferredWidth => Plain.Length == 0 ? 0f : TextMetrics.Width(Plain, fontSize, Bold);
        public float preferredHeight
        {
            get
            {
                if (Plain.Length == 0) return 0f;
                int lines = horizontalOverflow == HorizontalWrapMode.Wrap ? TextMetrics.Lines(Plain, rectTransform.rect.width, fontSize, Bold) : Plain.Split('\n').Length;
                return lines * TextMetrics.LineHeight(fontSize);
            }
        }
    }

    /// <summary>
    /// This stub only stores its settings and adds nothing to any mesh. In Unity, Shadow adds
    /// offset copies of the graphic's vertices.
    /// </summary>
    public class Shadow : MonoBehaviour
    {
        public Color effectColor { get; set; } = new Color(0f, 0f, 0f, 0.5f);
        public Vector2 effectDistance { get; set; } = new Vector2(1f, -1f);
    }

    /// <summary>
    /// This stub clips nothing. In Unity, RectMask2D clips child graphics to its rect.
    /// </summary>
    public class RectMask2D : MonoBehaviour { }
    [RequireComponent(typeof(Canvas))]
    public class GraphicRaycaster : MonoBehaviour { }

    public class Selectable : MonoBehaviour
    {
        public bool interactable { get; set; } = true;
        public Graphic targetGraphic { get; set; }
        public virtual void Select() => UIInput.s_selected = gameObject;
        internal bool Usable => interactable && isActiveAndEnabled;
    }

    public class Button : Selectable, IPointerClickHandler
    {
        public class ButtonClickedEvent : UnityEvent { }
        public ButtonClickedEvent onClick { get; set; } = new ButtonClickedEvent();
        void IPointerClickHandler.OnPointerClick(PointerEventData eventData)
        {
            if (eventData.button == PointerEventData.InputButton.Left && Usable) onClick.Invoke();
        }
    }

    public class Toggle : Selectable, IPointerClickHandler
    {
        public class ToggleEvent : UnityEvent<bool> { }
        bool m_isOn;
        public Graphic graphic { get; set; }
        public ToggleEvent onValueChanged { get; set; } = new ToggleEvent();
        public bool isOn { get => m_isOn; set => Set(value, true); }
        public void SetIsOnWithoutNotify(bool value) => Set(value, false);
        void Set(bool value, bool notify)
        {
            if (m_isOn == value) return;
            m_isOn = value;
            if (notify) onValueChanged.Invoke(value);
        }
        void IPointerClickHandler.OnPointerClick(PointerEventData eventData)
        {
            if (eventData.button == PointerEventData.InputButton.Left && Usable) isOn = !isOn;
        }
    }

    public class Slider : Selectable, IDragHandler, IPointerPress
    {
        public class SliderEvent : UnityEvent<float> { }
        float m_min, m_max = 1f, m_value;
        bool m_whole;
        RectTransform m_handle;
        public RectTransform handleRect { get => m_handle; set { m_handle = value; UpdateVisuals(); } }
        public float minValue { get => m_min; set { m_min = value; Set(m_value, true); } }
        public float maxValue { get => m_max; set { m_max = value; Set(m_value, true); } }
        public bool wholeNumbers { get => m_whole; set { m_whole = value; Set(m_value, true); } }
        public float value { get => m_value; set => Set(value, true); }
        public SliderEvent onValueChanged { get; set; } = new SliderEvent();
        public void SetValueWithoutNotify(float input) => Set(input, false);

        void Set(float v, bool notify)
        {
            v = Mathf.Clamp(v, m_min, m_max);
            if (m_whole) v = Mathf.Round(v);
            bool changed = v != m_value;
            m_value = v;
            UpdateVisuals();
            if (changed && notify) onValueChanged.Invoke(v);
        }
        void UpdateVisuals()
        {
            if (!m_handle) return;
            float n = m_max != m_min ? Mathf.Clamp01((m_value - m_min) / (m_max - m_min)) : 0f;
            m_handle.anchorMin = new Vector2(n, 0f);
            m_handle.anchorMax = new Vector2(n, 1f);
        }
        /// <summary>
        /// Only left-to-right is handled, so the value comes from x alone. Unity's Slider also
        /// supports right-to-left and both vertical directions.
        /// </summary>
        void FromPointer(PointerEventData e)
        {
            var area = m_handle && m_handle.parent is RectTransform p ? p : transform as RectTransform;
            if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(area, e.position, null, out var local)) return;
            var r = area.rect;
            value = Mathf.Lerp(m_min, m_max, Mathf.Clamp01((local.x - r.xMin) / Mathf.Max(1e-5f, r.width)));
        }
        void IPointerPress.OnPress(PointerEventData e) { if (e.button == PointerEventData.InputButton.Left && Usable) { Select(); FromPointer(e); } }
        void IDragHandler.OnDrag(PointerEventData e) { if (e.button == PointerEventData.InputButton.Left && Usable) FromPointer(e); }
    }

    public class InputField : Selectable, IPointerPress
    {
        static InputField s_focused;
        string m_text = "";
        public int characterLimit { get; set; }
        public Text textComponent { get; set; }
        public bool isFocused => s_focused == this && isActiveAndEnabled;
        public string text
        {
            get => m_text;
            set
            {
                value ??= "";
                if (characterLimit > 0 && value.Length > characterLimit) value = value.Substring(0, characterLimit);
                m_text = value;
                if (textComponent) textComponent.text = value;
            }
        }
        public void ActivateInputField() { if (Usable) s_focused = this; }
        internal static void Blur(GameObject pressed)
        {
            if (s_focused && (pressed == null || pressed.GetComponentInParent<InputField>() != s_focused)) s_focused = null;
        }
        void IPointerPress.OnPress(PointerEventData e) { if (Usable) { Select(); ActivateInputField(); } }
        void OnDisable() { if (s_focused == this) s_focused = null; }
        // Typing goes in after the frame's updates, so an Update that checks isFocused still sees the Return that ends editing.
        void LateUpdate()
        {
            if (!isFocused) return;
            string t = m_text;
            if (Input.GetKeyDown(KeyCode.Backspace) && t.Length > 0) t = t.Substring(0, t.Length - 1);
            foreach (char c in Input.inputString)
                if (c == '\b') { if (t.Length > 0) t = t.Substring(0, t.Length - 1); }
                else if (!char.IsControl(c) && (characterLimit <= 0 || t.Length < characterLimit)) t += c;
            text = t;
            // Escape ends editing here but keeps the typed text. Unity's InputField by default
            // restores the text from before editing began.
            if (Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.KeypadEnter) || Input.GetKeyDown(KeyCode.Escape)) s_focused = null;
        }
    }

    public class ScrollRect : MonoBehaviour, IBeginDragHandler, IDragHandler, IEndDragHandler
    {
        public enum MovementType { Unrestricted = 0, Elastic = 1, Clamped = 2 }
        public RectTransform content { get; set; }
        public RectTransform viewport { get; set; }
        public bool horizontal { get; set; } = true;
        public bool vertical { get; set; } = true;
        public MovementType movementType { get; set; } = MovementType.Elastic;
        public float scrollSensitivity { get; set; } = 1f;
        Vector2 m_startContent, m_startPointer;
        bool m_dragging;

        RectTransform View => viewport ? viewport : transform as RectTransform;

        // The view's rect and the content's bounds in the view's space, the content grown to at least the view's size.
        void Bounds(out Rect view, out Rect c)
        {
            var v = View;
            view = v.rect;
            var corners = new Vector3[4];
            content.GetWorldCorners(corners);
            Vector2 min = v.InverseTransformPoint(corners[0]), max = min;
            foreach (var w in corners) { Vector2 p = v.InverseTransformPoint(w); min = Vector2.Min(min, p); max = Vector2.Max(max, p); }
            c = Rect.MinMaxRect(min.x, min.y, max.x, max.y);
            if (c.width < view.width) { c.x -= (view.width - c.width) * content.pivot.x; c.width = view.width; }
            if (c.height < view.height) { c.y -= (view.height - c.height) * content.pivot.y; c.height = view.height; }
        }

        public float verticalNormalizedPosition
        {
            get
            {
                if (!content) return 0f;
                Bounds(out var view, out var c);
                if (c.height <= view.height) return view.yMin > c.yMin ? 1f : 0f;
                return (view.yMin - c.yMin) / (c.height - view.height);
            }
            set
            {
                if (!content) return;
                Bounds(out var view, out var c);
                float d = view.yMin - value * (c.height - view.height) - c.yMin;
                if (Mathf.Abs(d) > 0.001f) content.anchoredPosition += new Vector2(0f, d);
            }
        }

        void Clamp()
        {
            // Elastic content is snapped back at once, just like Clamped. Unity lets elastic
            // content go past the edges while dragging and eases it back afterwards.
            if (movementType == MovementType.Unrestricted) return;
            Bounds(out var view, out var c);
            var o = Vector2.zero;
            if (c.xMin > view.xMin) o.x = view.xMin - c.xMin; else if (c.xMax < view.xMax) o.x = view.xMax - c.xMax;
            if (c.yMax < view.yMax) o.y = view.yMax - c.yMax; else if (c.yMin > view.yMin) o.y = view.yMin - c.yMin;
            if (o != Vector2.zero) content.anchoredPosition += o;
        }

        public virtual void OnBeginDrag(PointerEventData eventData)
        {
            if (eventData.button != PointerEventData.InputButton.Left || !isActiveAndEnabled || !content) return;
            m_dragging = RectTransformUtility.ScreenPointToLocalPointInRectangle(View, eventData.position, null, out m_startPointer);
            m_startContent = content.anchoredPosition;
        }
        public virtual void OnDrag(PointerEventData eventData)
        {
            if (!m_dragging || eventData.button != PointerEventData.InputButton.Left || !content) return;
            if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(View, eventData.position, null, out var p)) return;
            var pos = m_startContent + (p - m_startPointer);
            if (!horizontal) pos.x = content.anchoredPosition.x;
            if (!vertical) pos.y = content.anchoredPosition.y;
            content.anchoredPosition = pos;
            Clamp();
        }
        /// <summary>
        /// On release the content stops at once. Unity's ScrollRect keeps it moving with inertia,
        /// which is on by default.
        /// </summary>
        public virtual void OnEndDrag(PointerEventData eventData) { if (eventData.button == PointerEventData.InputButton.Left) m_dragging = false; }

        internal void Scroll(Vector2 wheel)
        {
            if (!content || !isActiveAndEnabled) return;
            var d = new Vector2(wheel.x, -wheel.y);
            if (vertical && !horizontal) { if (Mathf.Abs(d.x) > Mathf.Abs(d.y)) d.y = d.x; d.x = 0f; }
            if (horizontal && !vertical) { if (Mathf.Abs(d.y) > Mathf.Abs(d.x)) d.x = d.y; d.y = 0f; }
            content.anchoredPosition += d * scrollSensitivity;
            Clamp();
        }
    }
}
