/*
 * Builds and caches the textures drawn by the revival effects: one white 64×64 alpha mask per
 * RevivalTexture, each wrapped in a material on a vertex-colour shader, plus small solid colour
 * swatches per RevivalHue. Get creates a mask lazily by sampling Opacity over a square mapped to
 * [-1, 1], then caches the mask and its material by enum value. Paint puts such a material on a
 * renderer and tints it. Swatch fills a tiny texture with a RevivalColours tint. The cached
 * objects stay in static arrays until Dispose destroys them.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Ellavex.SagaCompanions
{
    /// <summary>Generated soft-mask materials and colour swatches shared by all aura effects.</summary>
    internal static class RevivalArt
    {
        /// <summary>
        /// Indexed by the int value of RevivalTexture; masks runs parallel to it so Dispose can
        /// destroy the textures the materials point at.
        /// </summary>
        private static readonly Material[] materials = new Material[5];
        private static readonly Texture2D[] masks = new Texture2D[materials.Length];
        /// <summary>
        /// Indexed by the int value of RevivalHue; Swatch sends indices outside this range to
        /// Frost.
        /// </summary>
        private static readonly Texture2D[] swatches = new Texture2D[8];
        /// <summary>
        /// One block is reused for every call; it is reset with the new tint each time before it is
        /// handed to a renderer.
        /// </summary>
        private static MaterialPropertyBlock tintBlock;
        /// <summary>
        /// Keeps the missing-shader warning to a single log line, however often Get fails.
        /// </summary>
        private static bool warned;

        /// <summary>
        /// The renderer is switched off when no material could be built, so nothing draws with a
        /// stale material. The tint goes through a property block, which leaves the shared material
        /// untouched for the other renderers.
        /// </summary>
        internal static void Paint(Renderer renderer, RevivalTexture texture, Color tint)
        {
            Material material = Get(texture);
            renderer.sharedMaterial = material;
            renderer.enabled = material;
            if (!material) return;
            tintBlock ??= new MaterialPropertyBlock();
            tintBlock.SetColor("_Color", tint);
            renderer.SetPropertyBlock(tintBlock);
        }

        /// <summary>
        /// A cache slot counts as empty when it is null or its Unity object has been destroyed, so
        /// entries destroyed by Dispose are rebuilt on the next request. A failed shader lookup
        /// returns null without caching anything, so later calls try again.
        /// </summary>
        internal static Material Get(RevivalTexture kind)
        {
            int index = (int)kind;
            if (materials[index]) return materials[index];

            Shader shader = Shader.Find("Sprites/Default");
            if (!shader || !shader.isSupported)
                shader = Graphic.defaultGraphicMaterial?.shader;
            if (!shader || !shader.isSupported)
            {
                if (!warned)
                {
                    Plugin.Warn("No supported vertex-colour shader for revival effects.");
                    warned = true;
                }
                return null;
            }

            // Pixel centres map to [-1, 1]: x = 0 gives 0.5 × 2 / 64 − 1 ≈ −0.984 and x = 63 gives
            // ≈ 0.984, so the mask is symmetric about its centre.
            const int size = 64;
            Texture2D mask = new Texture2D(size, size, TextureFormat.RGBA32, true)
            {
                name = "Revival " + kind,
                wrapMode = TextureWrapMode.Clamp,
                filterMode = FilterMode.Trilinear,
                hideFlags = HideFlags.HideAndDontSave
            };
            Color32[] pixels = new Color32[size * size];
            for (int y = 0; y < size; ++y)
            {
                for (int x = 0; x < size; ++x)
                {
                    float fx = (x + 0.5f) * 2f / size - 1f;
                    float fy = (y + 0.5f) * 2f / size - 1f;
                    float alpha = Opacity(kind, fx, fy);
                    pixels[y * size + x] = new Color32(255, 255, 255,
                        (byte)Mathf.RoundToInt(255f * Mathf.Clamp01(alpha)));
                }
            }
            mask.SetPixels32(pixels);
            // Rebuilds the mipmaps and drops the CPU-side copy, leaving the texture non-readable.
            mask.Apply(true, true);
            masks[index] = mask;
            materials[index] = new Material(shader)
            {
                name = "VikingCompanions revival " + kind,
                mainTexture = mask,
                hideFlags = HideFlags.HideAndDontSave
            };
            return materials[index];
        }

        /// <summary>
        /// Returns the alpha for one mask sample at x, y in [-1, 1]. Trail and Veil fill the whole
        /// square. Every other kind is cut to zero outside the unit circle. Any kind not tested by
        /// name falls through to the six-armed star at the end.
        /// </summary>
        private static float Opacity(RevivalTexture kind, float x, float y)
        {
            // Solid along the horizontal centre line and fading toward the top and bottom edges: y
            // = 0 gives 1, and y = ±0.5 gives 0.5^1.25 ≈ 0.42.
            if (kind == RevivalTexture.Trail) return Mathf.Pow(1f - Mathf.Abs(y), 1.25f);
            if (kind == RevivalTexture.Veil)
            {
                // Altitude runs from 0 at the bottom row to 1 at the top. Curtain is a thin band
                // near altitude 0.24 that wavers with x. Mist is densest low down and shrinks with
                // the square of the height. Edge ramps from 0 to 1 over the lowest 14 % so the
                // bottom border fades out.
                float altitude = 0.5f * (y + 1f);
                float phase = 0.24f + 0.055f * Mathf.Sin(8f * x);
                float curtain = Mathf.Exp(-145f * (altitude - phase) * (altitude - phase));
                float drift = 0.5f + 0.25f * Mathf.Cos(25f * x + 2f * altitude) +
                              0.25f * Mathf.Cos(57f * x + 3f * altitude);
                float mist = (0.24f + 0.57f * drift) * (1f - altitude) * (1f - altitude);
                float edge = Mathf.SmoothStep(0f, 1f, altitude / 0.14f);
                return Mathf.Max(curtain * 0.88f, mist) * edge;
            }
            float radialDistance = Mathf.Sqrt(x * x + y * y);
            if (radialDistance >= 1f) return 0f;
            if (kind == RevivalTexture.Halo)
            {
                float edge = (1f - radialDistance) * (1f - radialDistance);
                // A soft fill plus a bright ring at radius 0.65: at r = 0.65 the sum is 0.34 ×
                // 0.1225 + 0.68 ≈ 0.72, while the centre gets about 0.34.
                float ring = Mathf.Exp(-145f * (radialDistance - 0.65f) * (radialDistance - 0.65f));
                return 0.34f * edge + 0.68f * ring;
            }
            // Peaks at 1 in the centre; r = 0.5 gives 0.75^3.5 ≈ 0.37.
            if (kind == RevivalTexture.Spark) return Mathf.Pow(1f - radialDistance * radialDistance, 3.5f);

            // Folds the angle into one 60° sector centred on the +x axis, and the absolute sine
            // then mirrors it into a 30° wedge. Three segments drawn once therefore repeat as six
            // identical arms.
            float fold = Mathf.Repeat(Mathf.Atan2(y, x) + 30f * Mathf.Deg2Rad, 60f * Mathf.Deg2Rad) -
                         30f * Mathf.Deg2Rad;
            Vector2 p = new Vector2(radialDistance * Mathf.Cos(fold),
                radialDistance * Mathf.Abs(Mathf.Sin(fold)));
            float distance = Mathf.Min(Segment(p, Vector2.zero, new Vector2(0.88f, 0f)),
                Segment(p, new Vector2(0.28f, 0f), new Vector2(0.47f, 0.18f)));
            distance = Mathf.Min(distance, Segment(p, new Vector2(0.52f, 0f), new Vector2(0.70f, 0.17f)));
            // Fully opaque within 0.025 of a stroke, clear beyond 0.058, with a smooth ramp in
            // between.
            float stroke = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.025f, 0.058f, distance));
            return 1f - stroke;
        }

        /// <summary>
        /// Gives the distance from p to the segment between from and to. Clamping the projection to
        /// [0, 1] keeps the nearest point on the segment, so points past either end measure to that
        /// end point.
        /// </summary>
        private static float Segment(Vector2 p, Vector2 from, Vector2 to)
        {
            Vector2 span = to - from;
            float amount = Mathf.Clamp01(Vector2.Dot(p - from, span) / span.sqrMagnitude);
            return (p - from - span * amount).magnitude;
        }

        internal static Texture2D Swatch(RevivalHue hue)
        {
            int index = (int)hue;
            if (index < 0 || index >= swatches.Length) index = (int)RevivalHue.Frost;
            if (swatches[index]) return swatches[index];

            // Point filtering without mipmaps keeps the small swatch a single flat colour when it
            // is scaled.
            Texture2D swatch = new Texture2D(12, 12, TextureFormat.RGBA32, false)
            {
                hideFlags = HideFlags.HideAndDontSave,
                filterMode = FilterMode.Point
            };
            Color32[] pixels = new Color32[12 * 12];
            for (int i = 0; i < pixels.Length; ++i)
                pixels[i] = RevivalColours.Tint((RevivalHue)index);
            swatch.SetPixels32(pixels);
            swatch.Apply(false, true);
            return swatches[index] = swatch;
        }

        /// <summary>
        /// The arrays keep their references here; Get and Swatch test cached entries by Unity
        /// object validity, so once destroyed they are built again on demand.
        /// </summary>
        internal static void Dispose()
        {
            foreach (Material material in materials) if (material) Object.Destroy(material);
            foreach (Texture2D mask in masks) if (mask) Object.Destroy(mask);
            foreach (Texture2D swatch in swatches) if (swatch) Object.Destroy(swatch);
        }
    }
}
