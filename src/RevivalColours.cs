/*
 * Holds the player's personal revival colour settings as BepInEx config entries and turns a
 * companion's home biome into a hue and an RGB tint. Bind must run before For, because For reads
 * the entries Bind creates. In ByBiome mode, For takes the entry whose index matches the biome's
 * position in CampRules.Regions. Otherwise, or for a biome outside that list, it uses the fixed
 * hue. Tint and Label map every hue to a colour and a display name.
 */
using System;
using BepInEx.Configuration;
using static Heightmap;

namespace Ellavex.SagaCompanions
{
    /// <summary>Player colour choices for all client-local revival effects.</summary>
    internal static class RevivalColours
    {
        internal static ConfigEntry<RevivalColourMode> Mode;
        internal static ConfigEntry<RevivalHue> Fixed;
        /// <summary>
        /// Parallel to CampRules.Regions: entry i is the hue for Regions[i].
        /// </summary>
        internal static readonly ConfigEntry<RevivalHue>[] Regional = new ConfigEntry<RevivalHue>[CampRules.Regions.Length];

        internal static void Bind(ConfigFile file)
        {
            Mode = file.Bind("Interface", "Revival colour mode", RevivalColourMode.ByBiome,
                "Personal aura colours. Fixed applies one hue everywhere. ByBiome uses the companion's saved home biome.");
            Fixed = file.Bind("Interface", "Fixed revival colour", RevivalHue.Frost,
                "Colour for all revivals in Fixed mode. Also used if a Viking's home biome is unknown.");
            for (int index = 0; index < Regional.Length; ++index)
            {
                Biome biome = CampRules.Regions[index];
                // Each key is named after the biome enum value and is created with that biome's
                // default hue.
                Regional[index] = file.Bind("Interface", "Revival colour " + biome, DefaultFor(biome),
                    "Your revival colour for a Viking originally from " + biome + ".");
            }
        }

        /// <summary>
        /// Mountain and every other biome without a case default to Frost.
        /// </summary>
        internal static RevivalHue DefaultFor(Biome origin)
        {
            switch (origin)
            {
                case Biome.Meadows: return RevivalHue.MeadowGreen;
                case Biome.BlackForest: return RevivalHue.ThistleBlue;
                case Biome.Plains: return RevivalHue.HarvestGold;
                case Biome.Mistlands: return RevivalHue.EitrViolet;
                case Biome.DeepNorth: return RevivalHue.NorthernTeal;
                default: return RevivalHue.Frost;
            }
        }

        /// <summary>
        /// For example, a biome absent from CampRules.Regions gets index −1 and returns the fixed
        /// hue even in ByBiome mode.
        /// </summary>
        internal static RevivalHue For(Biome origin)
        {
            int index = Array.IndexOf(CampRules.Regions, origin);
            if (Mode.Value != RevivalColourMode.ByBiome || index < 0) return Fixed.Value;
            return Regional[index].Value;
        }

        /// <summary>
        /// Every colour is fully opaque. Frost and any hue without a case share the default colour.
        /// </summary>
        internal static UnityEngine.Color Tint(RevivalHue hue)
        {
            switch (hue)
            {
                case RevivalHue.MeadowGreen:
                    return new UnityEngine.Color32(159, 221, 78, 255);
                case RevivalHue.ThistleBlue:
                    return new UnityEngine.Color32(82, 136, 255, 255);
                case RevivalHue.HarvestGold:
                    return new UnityEngine.Color32(255, 200, 70, 255);
                case RevivalHue.EitrViolet:
                    return new UnityEngine.Color32(189, 112, 255, 255);
                case RevivalHue.NorthernTeal:
                    return new UnityEngine.Color32(53, 245, 188, 255);
                case RevivalHue.GuardianRed:
                    return new UnityEngine.Color32(255, 78, 86, 255);
                case RevivalHue.EmberAmber:
                    return new UnityEngine.Color32(255, 139, 65, 255);
                default:
                    return new UnityEngine.Color32(198, 236, 255, 255);
            }
        }

        /// <summary>
        /// The default case names Frost and any hue without its own case.
        /// </summary>
        internal static string Label(RevivalHue hue)
        {
            switch (hue)
            {
                case RevivalHue.MeadowGreen: return Plugin.Text("Vert des prés", "Meadow green");
                case RevivalHue.ThistleBlue: return Plugin.Text("Bleu chardon", "Thistle blue");
                case RevivalHue.HarvestGold: return Plugin.Text("Or des moissons", "Harvest gold");
                case RevivalHue.EitrViolet: return Plugin.Text("Violet d’eitr", "Eitr violet");
                case RevivalHue.NorthernTeal: return Plugin.Text("Turquoise boréal", "Northern teal");
                case RevivalHue.GuardianRed: return Plugin.Text("Rouge du gardien", "Guardian red");
                case RevivalHue.EmberAmber: return Plugin.Text("Ambre des braises", "Ember amber");
                default: return Plugin.Text("Blanc de givre", "Frost white");
            }
        }
    }
}
