/*
 * Rules for where wild Vikings live and whether they can be hired. The code covers the biome
 * lookup at a point, which biomes have residents, unlocking through world keys, and the message
 * shown for a locked biome. It also runs the settlement test, which for Plains walks sixteen
 * headings outward in search of dry Meadows or Black Forest ground.
 */
using System;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace Ellavex.SagaCompanions
{
    internal static class Recruitment
    {
        internal const string OriginKey = "zvc_birthBiome";

        // The six regions with residents.
        internal const Heightmap.Biome Regions = Heightmap.Biome.BlackForest
            | Heightmap.Biome.Meadows | Heightmap.Biome.Mountain
            | Heightmap.Biome.Plains | Heightmap.Biome.Mistlands | Heightmap.Biome.DeepNorth;

        private static readonly Vector3[] Bearings = CreateBearings();

        // Sixteen horizontal headings, unit length.
        private static Vector3[] CreateBearings()
        {
            var result = new Vector3[16];
            for (var i = 0; i < result.Length; i++)
            {
                // Steps of 2π/16, or 22.5°, starting along +X.
                var angle = i * 2d * Math.PI / result.Length;
                result[i] = new Vector3((float)Math.Cos(angle), 0f, (float)Math.Sin(angle));
            }
            return result;
        }

        // The cached biome data first; without it, the raw classification.
        internal static Heightmap.Biome At(Vector3 point)
        {
            // When the world has no biome data, or it is not ready, the raw generator
            // classification is used.
            var cached = ZNet.instance.GetWorld()?.m_biomeData?.IsReady ?? false;
            return cached ? WorldGenerator.instance.GetBiomeSector(point, false).Biome
                : WorldGenerator.instance.GetBiome(point);
        }

        internal static bool HasResidents(Heightmap.Biome b) => b == Heightmap.Biome.BlackForest
            || b == Heightmap.Biome.Meadows || b == Heightmap.Biome.Mountain
            || b == Heightmap.Biome.Plains || b == Heightmap.Biome.Mistlands || b == Heightmap.Biome.DeepNorth;

        /// <summary>
        /// Meadows needs no key; other resident biomes need the global key of their Gear tier, and
        /// non-resident biomes are always locked.
        /// </summary>
        internal static bool Unlocked(Heightmap.Biome b, Func<string, bool> hasKey) =>
            b == Heightmap.Biome.Meadows ||
                HasResidents(b) && hasKey(Gear.Tiers[Gear.InBiome(b)].Key);

        internal static bool CanHire(Heightmap.Biome b) => Unlocked(b, key =>
            ZoneSystem.instance.GetGlobalKey(key));

        internal static string LockedText(Heightmap.Biome b)
        {
            // Any biome not listed here, including Meadows, gets the second message about wild
            // Vikings not settling.
            var boss = b switch
            {
                Heightmap.Biome.BlackForest => "$enemy_eikthyr",
                Heightmap.Biome.Mountain => "$enemy_bonemass",
                Heightmap.Biome.Plains => "$enemy_dragon",
                Heightmap.Biome.Mistlands => "$enemy_goblinking",
                Heightmap.Biome.DeepNorth => "$enemy_fader",
                _ => null
            };
            return boss != null
                ? string.Format(Plugin.Text("Vaincs {0} dans ce monde pour recruter ce Viking.",
                    "Defeat {0} in this world to recruit this Viking."), Localization.instance.Localize(boss))
                : Plugin.Text("Ce biome n’accueille pas de Vikings libres.", "Wild Vikings do not settle in this biome.");
        }

        // Plains residents only settle near dry Meadows or Black Forest land.
        internal static bool IsSettlement(Vector3 floor, Heightmap.Biome b)
        {
            if (!HasResidents(b))
                return false;
            // Resident biomes other than Plains always qualify; Plains must pass the border walk
            // within WorldRules.PlainsBorder metres.
            return b != Heightmap.Biome.Plains || HasLandBorder(floor, WorldRules.PlainsBorder, At, AboveWater);
        }

        private static bool AboveWater(Vector3 point) =>
            WorldGenerator.instance.GetHeight(point) >= ZoneSystem.instance.m_waterLevel;

        // Walks each bearing outward in 6 m steps; water or a foreign biome ends that bearing.
        internal static bool HasLandBorder(Vector3 point, float metres, Func<Vector3, Heightmap.Biome> biomeAt, Func<Vector3, bool> dry)
        {
            // For 40 m, ceil(40 / 6) = 7 steps, and the last sample is clamped to exactly 40 m;
            // zero or negative metres give no steps and a false result.
            var steps = (int)Math.Ceiling(metres / 6f);
            foreach (var bearing in Bearings)
            {
                for (var step = 1; step <= steps; step++)
                {
                    var sample = point + bearing * Math.Min(step * 6f, metres);
                    var biome = biomeAt(sample);
                    // Plains samples keep the walk going, while any other biome or ground below
                    // water level ends that heading.
                    if (biome != Heightmap.Biome.Plains && biome != Heightmap.Biome.Meadows && biome != Heightmap.Biome.BlackForest
                        || !dry(sample))
                        break;
                    // The first dry Meadows or Black Forest sample on any heading is enough to
                    // return true.
                    if (biome != Heightmap.Biome.Plains)
                        return true;
                }
            }
            return false;
        }
    }
}
