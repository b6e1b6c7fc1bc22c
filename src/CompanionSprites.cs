/*
 * Reads a PNG embedded in the assembly as "VikingCompanions.<group>.<name>.png" into a clamped,
 * trilinear, mipmapped texture. It wraps the texture in a sprite pivoted at its centre, at 100
 * pixels per unit.
 */
using System.IO;
using UnityEngine;

namespace Ellavex.SagaCompanions
{
    internal static class CompanionSprites
    {
        internal static Sprite Load(string group, string name)
        {
            const string prefix = "VikingCompanions.";
            using (var stream = typeof(CompanionSprites).Assembly.GetManifestResourceStream(prefix + group + "." + name + ".png"))
            using (var memory = new MemoryStream())
            {
                stream.CopyTo(memory);
                var texture = new Texture2D(2, 2, TextureFormat.RGBA32, true)
                {
                    name = prefix + name, wrapMode = TextureWrapMode.Clamp,
                    filterMode = FilterMode.Trilinear
                };
                // LoadImage replaces the 2×2 placeholder with the decoded size, and true marks the
                // texture non-readable after upload.
                ImageConversion.LoadImage(texture, memory.ToArray(), true);
                var created = Sprite.Create(texture, new Rect(0, 0, texture.width, texture.height),
                    new Vector2(0.5f, 0.5f), 100f);
                created.name = texture.name;
                return created;
            }
        }
    }
}
