/*
 * Maps each MenuTheme to four menu colours (panel, band, slot and accent) and gives French/English
 * label pairs for themes and inventory layouts. Any theme not listed falls back to the default
 * palette and the Fjord label. Any layout not listed shows Classic.
 */
using UnityEngine;

namespace Ellavex.SagaCompanions
{
    // Colour palette and labels for the companion menu themes and layouts.
    internal readonly struct CompanionTheme
    {
        internal readonly Color Panel;
        internal readonly Color Band;
        internal readonly Color Slot;
        internal readonly Color Accent;

        /// <summary>
        /// The Color32 arguments convert implicitly to Color, so a component of 255 is stored as 1.
        /// </summary>
        private CompanionTheme(Color32 panel, Color32 band, Color32 slot, Color32 accent)
        {
            Panel = panel;
            Band = band;
            Slot = slot;
            Accent = accent;
        }

        internal static CompanionTheme For(MenuTheme theme)
        {
            switch (theme)
            {
                case MenuTheme.BlackForest:
                    return new CompanionTheme(new Color32(37, 47, 31, 255), new Color32(65, 75, 48, 255),
                        new Color32(76, 85, 59, 255), new Color32(223, 211, 157, 255));
                case MenuTheme.Mists:
                    return new CompanionTheme(new Color32(52, 39, 66, 255), new Color32(81, 61, 97, 255),
                        new Color32(88, 72, 100, 255), new Color32(226, 199, 242, 255));
                default:
                    return new CompanionTheme(new Color32(19, 54, 56, 255), new Color32(26, 74, 74, 255),
                        new Color32(56, 89, 92, 255), new Color32(170, 222, 210, 255));
            }
        }

        /// <summary>
        /// Color is a struct passed by value, so only the returned copy carries the new alpha and
        /// the caller's colour is left unchanged.
        /// </summary>
        internal static Color Opacity(Color color, float alpha)
        {
            color.a = alpha;
            return color;
        }

        internal static string Label(MenuTheme theme)
        {
            switch (theme)
            {
                case MenuTheme.BlackForest: return Plugin.Text("Forêt-Noire", "Black Forest");
                case MenuTheme.Mists: return Plugin.Text("Brumes", "Mists");
                default: return Plugin.Text("Fjord", "Fjord");
            }
        }

        /// <summary>
        /// This overload labels inventory layouts, while the one above labels menu themes.
        /// </summary>
        internal static string Label(InventoryLayout layout)
        {
            switch (layout)
            {
                case InventoryLayout.Exchange: return Plugin.Text("Échange", "Exchange");
                case InventoryLayout.Compact: return Plugin.Text("Compacte", "Compact");
                default: return Plugin.Text("Classique", "Classic");
            }
        }
    }
}
