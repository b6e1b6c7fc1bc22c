/*
 * Builds the companion inventory's slot and padlock sprites in code from signed-distance shapes on
 * a 96×96 texture. Each sprite is created on first use and cached.
 */
using UnityEngine;

namespace Ellavex.SagaCompanions;

/// <summary>Slot and padlock sprites for the companion inventory, drawn at runtime.</summary>
internal static class CompanionInventoryArt
{
    private static Sprite? cell;
    private static Sprite? padlock;

    /// <summary>
    /// Unity's null check means a destroyed sprite is drawn again on next access.
    /// </summary>
    internal static Sprite Cell => cell ? cell! : cell = Draw(false);
    internal static Sprite Padlock => padlock ? padlock! : padlock = Draw(true);

    /// <summary>
    /// Signed distance to a rounded rectangle centred at the origin: negative inside and positive
    /// outside.
    /// </summary>
    private static float RoundedBox(Vector2 point, float halfWidth, float halfHeight, float radius)
    {
        var corner = new Vector2(Mathf.Abs(point.x) - halfWidth + radius, Mathf.Abs(point.y) - halfHeight + radius);
        // For corner pixel (0,0) the point is (−47.5,−47.5) and the slot radius is 13. That gives
        // corner (13.5,13.5), so the distance is 19.09 − 13 = 6.09, and the pixel is fully
        // transparent.
        return Vector2.Max(corner, Vector2.zero).magnitude + Mathf.Min(Mathf.Max(corner.x, corner.y), 0f) - radius;
    }

    private static Sprite Draw(bool lockIcon)
    {
        var texture = new Texture2D(96, 96, TextureFormat.RGBA32, true)
        {
            name = lockIcon ? "Companion padlock" : "Companion slot",
            filterMode = FilterMode.Trilinear,
            wrapMode = TextureWrapMode.Clamp,
            hideFlags = HideFlags.HideAndDontSave,
        };
        var pixels = new Color32[96 * 96];
        var gold = new Color(1f, 0.84f, 0.45f);
        var dark = new Color(0.16f, 0.105f, 0.055f);
        for (var y = 0; y < 96; y++)
        {
            for (var x = 0; x < 96; x++)
            {
                var point = new Vector2(x + 0.5f - 48f, y + 0.5f - 48f);
                var edge = RoundedBox(point, 47f, 47f, lockIcon ? 16f : 13f);
                var color = Color.white;
                if (lockIcon)
                {
                    var arc = new Vector2(point.x, Mathf.Max(0f, point.y - 12f));
                    // The shackle is a ring of radius 18 and half-thickness 4, clipped below y =
                    // 6.
                    var shackle = Mathf.Max(Mathf.Abs(arc.magnitude - 18f) - 4f, 6f - point.y);
                    var body = RoundedBox(point - new Vector2(0f, -10f), 28f, 18f, 5f);
                    var keyhole = Mathf.Min((point - new Vector2(0f, -6f)).magnitude - 5f, RoundedBox(point - new Vector2(0f, -12f), 2.7f, 5f, 1f));
                    // Gold fills the shackle and body, while the keyhole (a circle plus a slot)
                    // and the background stay dark.
                    color = Color.Lerp(dark, gold, Mathf.Clamp01(0.5f - Mathf.Min(shackle, body)) * Mathf.Clamp01(keyhole + 0.5f));
                }
                // Alpha fades over about one pixel across the outline, which smooths the edge.
                color.a = Mathf.Clamp01(0.5f - edge);
                pixels[y * 96 + x] = color;
            }
        }
        texture.SetPixels32(pixels);
        texture.Apply(true, true);
        // A 16-pixel border lets the slot sprite stretch as nine-slice; the padlock has no border.
        var border = lockIcon ? Vector4.zero : new Vector4(16f, 16f, 16f, 16f);
        var sprite = Sprite.Create(texture, new Rect(0f, 0f, 96f, 96f), new Vector2(0.5f, 0.5f), 400f, 0u, SpriteMeshType.FullRect, border);
        sprite.name = texture.name;
        sprite.hideFlags = HideFlags.HideAndDontSave;
        return sprite;
    }
}
