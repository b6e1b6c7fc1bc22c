// Plain stand-in for TextMeshPro, written from this project's callers.
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
    public enum FontStyles { Bold = 1 }
    public enum TextAlignmentOptions { TopLeft = 257, Center = 514 }

    public static class ShaderUtilities
    {
        public static int ID_FaceDilate = Shader.PropertyToID("_FaceDilate");
    }

    public class TMP_FontAsset : UnityEngine.Object
    {
        public Font sourceFontFile { get; set; }
    }

    public abstract class TMP_Text : Graphic
    {
        string m_text = "";
        Material m_fontMaterial;
        public string text { get => m_text; set => m_text = value ?? ""; }
        public TMP_FontAsset font { get; set; }
        public float fontSize { get; set; } = 36f;
        public FontStyles fontStyle { get; set; }
        public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.TopLeft;
        public Color32 faceColor { get; set; } = new Color32(255, 255, 255, 255);
        public Color32 outlineColor { get; set; } = new Color32(0, 0, 0, 255);
        public float outlineWidth { get; set; }
        public Material fontMaterial
        {
            get
            {
                if (m_fontMaterial) return m_fontMaterial;
                m_fontMaterial = new Material(Shader.Find("TextMeshPro/Distance Field"));
                m_fontMaterial.SetFloat(ShaderUtilities.ID_FaceDilate, 0f);
                return m_fontMaterial;
            }
        }

        // The text's extent in the object's local space: a plain estimate of the wrapped lines, placed in the rect by the alignment.
        public Bounds bounds
        {
            get
            {
                string plain = TextMetrics.Plain(m_text, true);
                if (plain.Length == 0 || !rectTransform) return default;
                var r = rectTransform.rect;
                bool bold = fontStyle == FontStyles.Bold;
                float w = Mathf.Min(TextMetrics.Width(plain, fontSize, bold), Mathf.Max(r.width, 1f));
                float h = TextMetrics.Lines(plain, Mathf.Max(r.width, 1f), fontSize, bold) * TextMetrics.LineHeight(fontSize);
                // Only Center is placed centred, and every other alignment is placed top-left.
                // TextMeshPro places text by each of its alignment options.
                var c = alignment == TextAlignmentOptions.Center ? r.center : new Vector2(r.xMin + w / 2f, r.yMax - h / 2f);
                return new Bounds(new Vector3(c.x, c.y, 0f), new Vector3(w, h, 0f));
            }
        }
    }

    public class TextMeshProUGUI : TMP_Text { }
}
