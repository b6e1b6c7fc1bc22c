/*
 * Builds a themed copy of a given GUISkin and reuses it while the same source skin is passed in.
 * Its buttons and text field draw their backgrounds from four 1×1 textures. The textures and text
 * colors are repainted only when the theme's Slot color or the opacity changes. Skin is meant to
 * be called on every draw, and Dispose destroys the copy and textures when they are no longer
 * needed.
 */
using UnityEngine;

namespace Ellavex.SagaCompanions;

// Build a skin once from the game's GUI skin and repaint its flat
// one-pixel textures only when the theme color or opacity changes.
internal sealed class MenuControls {
    private UnityEngine.GUISkin source, skin;
    private Texture2D row, hover, selected, field;
    /// <summary>
    /// −1 is the reset value, so the first call after a rebuild fails the approximate compare and
    /// paints.
    /// </summary>
    private float lastAlpha = -1f;
    private Color lastSlot;

    /// <summary>
    /// HideAndDontSave keeps these textures out of the scene hierarchy and saved data; they are
    /// destroyed only by Dispose.
    /// </summary>
    private static Texture2D Pixel() {
        return new Texture2D(1, 1, TextureFormat.RGBA32, false) {
            hideFlags = HideFlags.HideAndDontSave,
            wrapMode = TextureWrapMode.Clamp
        };
    }

    private static void Paint(Texture2D texture, Color color, float alpha) {
        color.a = alpha;
        texture.SetPixel(0, 0, color);
        // SetPixel alone changes only the CPU copy; Apply uploads it so the new color shows.
        texture.Apply(false, false);
    }

    internal UnityEngine.GUISkin Skin(UnityEngine.GUISkin original, CompanionTheme colors, float alpha) {
        // A rebuild happens on first use, after Dispose, or when a different source skin is passed
        // in; the old copy and textures are destroyed first.
        if (!skin || source != original) {
            Dispose();
            source = original;
            skin = Object.Instantiate(original);
            skin.hideFlags = HideFlags.HideAndDontSave;
            row = Pixel();
            hover = Pixel();
            selected = Pixel();
            field = Pixel();
            lastAlpha = -1f;
            skin.label = new GUIStyle(original.label) { fontSize = 15, wordWrap = true };
            skin.toggle = new GUIStyle(original.toggle) { fontSize = 14, wordWrap = true };
            skin.textField = new GUIStyle(original.textField) { fontSize = 14 };
            skin.button = new GUIStyle(original.button) {
                fontSize = 14, wordWrap = true,
                border = new RectOffset(), padding = new RectOffset(8, 8, 3, 3),
                alignment = TextAnchor.MiddleCenter
            };
            skin.button.normal.background = row;
            skin.button.hover.background = hover;
            skin.button.focused.background = hover;
            skin.button.active.background = selected;
            skin.button.onNormal.background = selected;
            skin.button.onHover.background = selected;
            skin.button.onActive.background = selected;
            skin.button.onFocused.background = selected;
            skin.textField.normal.background = field;
            skin.textField.focused.background = row;
        }
        // Copied on every call, so a font change in the source reaches the copy without a rebuild.
        skin.font = original.font;
        if (lastSlot != colors.Slot || !Mathf.Approximately(lastAlpha, alpha)) {
            lastSlot = colors.Slot;
            lastAlpha = alpha;
            Paint(row, colors.Slot, alpha);
            Paint(hover, Color.Lerp(colors.Slot, colors.Accent, 0.22f), alpha);
            // Floors keep states readable at low opacity: at alpha 0.5, selected paints at 0.74
            // and field at 0.5.
            Paint(selected, colors.Accent, Mathf.Max(alpha, 0.74f));
            Paint(field, Color.Lerp(colors.Panel, Color.black, 0.35f), Mathf.Max(alpha, 0.34f));
            Color valheim = new Color(0.97f, 0.95f, 0.9f);
            foreach (GUIStyle style in new[] { skin.label, skin.textField, skin.toggle, skin.button }) {
                style.normal.textColor = style.hover.textColor
                    = style.focused.textColor = style.active.textColor = valheim;
                style.onNormal.textColor = style.onHover.textColor
                    = style.onFocused.textColor = style.onActive.textColor = valheim;
            }
            // Pressed and toggled-on buttons use the Panel color for text over the Accent
            // background.
            skin.button.active.textColor = skin.button.onNormal.textColor
                = skin.button.onHover.textColor = skin.button.onActive.textColor
                = skin.button.onFocused.textColor = colors.Panel;
        }
        return skin;
    }

    internal void Dispose() {
        if (skin) Object.Destroy(skin);
        foreach (Texture2D texture in new[] { row, hover, selected, field })
            if (texture) Object.Destroy(texture);
        skin = null;
        source = null;
    }
}
