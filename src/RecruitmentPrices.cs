/*
 * Holds recruitment coin prices for the six birth regions, index-aligned with CampRules.Regions
 * and the fields array. Bind creates one config entry per region and migrates an old common price
 * into them. The host copies the entries into prices with ReadHost and writes indices 1 to 5 with
 * WriteAdditional. A client reads those with ReadAdditional, which expects prices[0] to already
 * hold the price received before it.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;

namespace Ellavex.SagaCompanions
{
    // Recruitment coins by birth biome. The host's prices are sent to clients;
    // a host that sends only one common price applies it to every biome.
    internal static class RecruitmentPrices
    {
        internal const int Max = 10000;
        internal const int RecallMax = 30000;
        private const int OldDefault = 150;
        private static readonly int[] defaults = { 50, 125, 200, 300, 400, 500 };
        private static readonly Field[] fields =
            { Field.Hire, Field.HireForest, Field.HireMountain, Field.HirePlains, Field.HireMist, Field.HireNorth };
        private static readonly ConfigEntry<int>[] entries = new ConfigEntry<int>[defaults.Length];
        private static readonly int[] prices = (int[])defaults.Clone();

        internal static bool Regional { get; private set; }
        internal static int Meadows => prices[0];
        internal static int For(Heightmap.Biome origin)
        {
            var i = Array.IndexOf(CampRules.Regions, origin);
            // A biome that is not a listed region pays the Meadows price.
            return i < 0 ? Meadows : prices[i];
        }
        internal static Field FieldAt(int i) => fields[i];

        internal static void Bind(ConfigFile config)
        {
            // Saving is suspended while the entries are bound and the old key removed, then the
            // file is saved once if saving had been enabled.
            var deferSave = config.SaveOnConfigSet; config.SaveOnConfigSet = false;
            try
            {
                var old = config.Bind("Economy", "Recruitment coins", OldDefault, "Previous common recruitment price.");
                var range = new ConfigDescription("Coins to recruit a Viking born in this biome. " +
                    "Zero makes a coin contract free.", new AcceptableValueRange<int>(0, Max));
                for (var i = 0; i < entries.Length; i++)
                {
                    // A changed common price becomes each biome's default.
                    var fallback = old.Value == OldDefault ? defaults[i] : Math.Min(Max, Math.Max(1, old.Value));
                    entries[i] = config.Bind("Economy", "Recruitment coins " + CampRules.Regions[i], fallback, range);
                }
                // Retire the common key after carrying its value forward.
                config.Remove(old.Definition);
            }
            finally { config.SaveOnConfigSet = deferSave; }
            if (deferSave) config.Save();
        }
        internal static void RegisterFields(Dictionary<Field, ConfigEntryBase> settings)
        {
            for (var i = 0; i < entries.Length; i++) settings.Add(fields[i], entries[i]);
        }
        internal static void ReadHost()
        {
            for (var i = 0; i < entries.Length; i++) prices[i] = entries[i].Value;
            Regional = true;
        }
        internal static void UseUniform(int price)
        {
            for (var i = 0; i < prices.Length; i++) prices[i] = price;
            Regional = false;
        }
        internal static void WriteAdditional(ZPackage packet)
        {
            // Index 0 is not written here; only the five regional prices after Meadows go out, as
            // ints.
            for (var i = 1; i < prices.Length; i++) packet.Write(prices[i]);
        }
        internal static void ReadAdditional(ZPackage packet)
        {
            UseUniform(Meadows); // Older hosts send one common price.
            // Fewer than five remaining ints (20 bytes) means an older host, so the uniform
            // Meadows price set above stays.
            if (packet.Size() - packet.GetPos() < (prices.Length - 1) * 4) return;
            // Each received price is clamped to 0..Max before use.
            for (var i = 1; i < prices.Length; i++) prices[i] = Math.Min(Max, Math.Max(0, packet.ReadInt()));
            Regional = true;
        }
    }
}
