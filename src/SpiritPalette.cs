/*
 * Turns the configured spirit colour into a concrete choice, its tint and a French and English
 * label.
 */
using UnityEngine;

namespace Ellavex.SagaCompanions;

internal static class SpiritPalette
{
    /// <summary>
    /// PerCompanion hashes the soul id, or the fallback seed when it is empty, into a value from 0
    /// to 5, and the uint cast keeps negative hashes in range. Any other value of 6 or above falls
    /// back to NorthernBlue.
    /// </summary>
    internal static SpiritColor Resolve(SpiritColor choice, string soul,
        int fallbackSeed) => choice == SpiritColor.PerCompanion
            ? (SpiritColor)((uint)(string.IsNullOrEmpty(soul)
                ? fallbackSeed : soul.GetStableHashCode()) % 6u)
            : (uint)choice < 6u ? choice : SpiritColor.NorthernBlue;

    /// <summary>
    /// Any value not listed, NorthernBlue included, gets the pale blue.
    /// </summary>
    internal static Color Tint(SpiritColor color) => color switch
    {
        SpiritColor.Turquoise => new Color32(78, 233, 226, 255),
        SpiritColor.AuroraGreen => new Color32(132, 238, 143, 255),
        SpiritColor.Amethyst => new Color32(191, 147, 255, 255),
        SpiritColor.Amber => new Color32(255, 192, 99, 255),
        SpiritColor.Rose => new Color32(255, 144, 183, 255),
        _ => new Color32(147, 204, 255, 255)
    };

    internal static string Label(SpiritColor color) => color switch
    {
        SpiritColor.Turquoise => Plugin.Text("Turquoise", "Turquoise"),
        SpiritColor.AuroraGreen => Plugin.Text("Vert d’aurore", "Aurora green"),
        SpiritColor.Amethyst => Plugin.Text("Améthyste", "Amethyst"),
        SpiritColor.Amber => Plugin.Text("Ambre", "Amber"),
        SpiritColor.Rose => Plugin.Text("Rose boréal", "Northern rose"),
        SpiritColor.PerCompanion => Plugin.Text("Une couleur par fantôme", "A colour per spirit"),
        _ => Plugin.Text("Bleu du Grand Nord", "Deep North blue")
    };
}
