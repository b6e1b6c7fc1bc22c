/*
 * Holds recall costs per region. Bind creates one config entry per region, and ReadHost copies
 * those values into the live prices on the host and turns regional mode on. Write and Read carry
 * the prices to clients, where Read clamps each one. For returns the single WorldRules.Recall cost
 * while regional mode is off; otherwise it returns the price at the biome's index in
 * CampRules.Regions.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;

namespace Ellavex.SagaCompanions
{
    internal static class RecallPrices
    {
        /// <summary>
        /// One default per region, in CampRules.Regions order; FieldAt and Bind index by the same
        /// position.
        /// </summary>
        private static readonly int[] defaults = { 100, 250, 400, 600, 800, 1000 };
        private static readonly ConfigEntry<int>[] entries = new ConfigEntry<int>[defaults.Length];
        /// <summary>
        /// The live prices start as the defaults until ReadHost or a valid Read replaces them.
        /// </summary>
        private static readonly int[] prices = (int[])defaults.Clone();

        internal static bool Regional { get; private set; }

        internal static int For(Heightmap.Biome origin)
        {
            if (!Regional)
                return WorldRules.Recall;
            // A biome that is not listed gives IndexOf −1, which Max turns into 0, so it is
            // charged the first region's price.
            return prices[Math.Max(0, Array.IndexOf(CampRules.Regions, origin))];
        }

        /// <summary>
        /// Assumes the Field members for recall follow RecallMeadows consecutively in region order.
        /// </summary>
        internal static Field FieldAt(int i) => Field.RecallMeadows + i;

        internal static void Bind(ConfigFile cfg, int previous)
        {
            var description = new ConfigDescription(
                "Coins to revive a fallen Viking from this biome. An assigned bed always brings the Viking back for free.",
                new AcceptableValueRange<int>(0, RecruitmentPrices.RecallMax));
            for (var i = 0; i < entries.Length; i++)
                entries[i] = cfg.Bind("Economy", "Recall coins " + CampRules.Regions[i], previous == 1000 ? defaults[i] : previous, description);
        }

        internal static void RegisterFields(Dictionary<Field, ConfigEntryBase> settings)
        {
            for (var i = 0; i < entries.Length; i++)
                settings.Add(FieldAt(i), entries[i]);
        }

        internal static void ReadHost()
        {
            for (var i = 0; i < prices.Length; i++)
                prices[i] = entries[i].Value;
            Regional = true;
        }

        internal static void Write(ZPackage packet)
        {
            foreach (var price in prices)
                packet.Write(price);
        }

        internal static void Read(ZPackage packet)
        {
            // Six ints need 24 bytes; a shorter or null package turns regional mode off and leaves
            // the prices unchanged.
            Regional = packet != null && packet.Size() - packet.GetPos() >= 4 * prices.Length;
            if (!Regional)
                return;
            for (var i = 0; i < prices.Length; i++)
                prices[i] = Math.Min(RecruitmentPrices.RecallMax, Math.Max(0, packet.ReadInt()));
        }
    }
}
