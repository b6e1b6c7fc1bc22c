/*
 * Defines the goods a Viking asks for as a recruitment delivery, grouped by birth biome, and how a
 * player's bag pays for them. Regional holds one pool per entry of CampRules.Regions, in the same
 * order, and For maps a biome to its pool. Select picks an entry whose goods are all registered,
 * preferring one that contains a previously owed item and otherwise rotating from a seeded start.
 * Resolve turns a stored key back into a delivery and also accepts legacy bare item ids. TryPay
 * plans removals over every stack before removing anything.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Ellavex.SagaCompanions
{
    internal sealed class RecruitmentDelivery
    {
        internal readonly string Key;
        internal readonly CommissionGood[] Goods;
        /// <summary>
        /// Alternative goods are checked by HasItem and Available only; TryPay charges whichever
        /// array the caller passes as price.
        /// </summary>
        internal readonly CommissionGood[] Alternative;

        internal RecruitmentDelivery(string key, CommissionGood[] goods, CommissionGood[] alternative = null)
        {
            Key = key;
            Goods = goods;
            // A null alternative becomes empty, so the checks below need no null test: Any over
            // empty is false and All over empty is true.
            Alternative = alternative ?? Array.Empty<CommissionGood>();
        }

        internal bool HasItem(string id) =>
            Goods.Any(g => g.Id == id) || Alternative.Any(g => g.Id == id);

        /// <summary>
        /// Every id is tested, alternatives included, so an entry whose alternative item is
        /// unregistered is unavailable even when its main goods exist.
        /// </summary>
        internal bool Available(Func<string, bool> exists) =>
            Goods.All(g => exists(g.Id)) && Alternative.All(g => exists(g.Id));

        // Every item's full price must be in the bag, counted over unbound stacks,
        // before anything is removed. Returns false and touches nothing otherwise.
        internal static bool TryPay(
            CommissionGood[] price,
            List<ItemDrop.ItemData> bag,
            Func<ItemDrop.ItemData, string> itemId,
            Action<ItemDrop.ItemData, int> remove)
        {
            // An empty price never counts as paid.
            if (price.Length == 0) return false;
            var plan = new List<(ItemDrop.ItemData stack, int n)>();
            foreach (var want in price)
            {
                var needed = want.Count;
                // Stacks are drawn in bag order. For example, needing 30 Feathers from stacks of
                // 20 and 15 plans 20, then 10, and stops.
                foreach (var stack in bag)
                    if (stack.m_stack > 0 && !Gear.Bound(stack) && itemId(stack) == want.Id)
                    {
                        var n = Math.Min(needed, stack.m_stack);
                        plan.Add((stack, n));
                        needed -= n;
                        if (needed == 0) break;
                    }
                // Returning here leaves the bag untouched, because removal only happens after
                // every good has been planned.
                if (needed != 0) return false;
            }
            foreach (var step in plan) remove(step.stack, step.n);
            return true;
        }
    }

    internal static class RecruitmentDeliveries
    {
        private static RecruitmentDelivery Single(string item, int count) =>
            Bundle(item, new CommissionGood(item, count));

        private static RecruitmentDelivery Bundle(string key, params CommissionGood[] goods) =>
            new("delivery/" + key, goods);

        /// <summary>
        /// Each row's position must match the same biome's position in CampRules.Regions, since For
        /// indexes this array by that position; every key gets the prefix "delivery/".
        /// </summary>
        private static readonly RecruitmentDelivery[][] Regional =
        {
            // Meadows
            new[] { Single("Feathers", 30),
                    Bundle("neck-hunt", new CommissionGood("TrophyNeck", 1), new CommissionGood("NeckTail", 8)),
                    Bundle("apiary", new CommissionGood("Honey", 20), new CommissionGood("QueenBee", 2)),
                    Bundle("tanner", new CommissionGood("DeerHide", 10), new CommissionGood("LeatherScraps", 8)) },
            // Black Forest
            new[] { Single("TrophyBjorn", 1),
                    Bundle("shaman-hunt", new CommissionGood("TrophyGreydwarfShaman", 1),
                           new CommissionGood("GreydwarfEye", 20)),
                    Bundle("burial-chambers", new CommissionGood("SurtlingCore", 3), new CommissionGood("BoneFragments", 12)),
                    Single("Fish5", 5) },
            // Mountains
            new[] { Single("TrophyFenring", 1),
                    Bundle("drake-nest", new CommissionGood("DragonEgg", 1), new CommissionGood("FreezeGland", 5)),
                    new("delivery/wolf-pack",
                        new[] { new CommissionGood("WolfPelt", 10), new CommissionGood("CookedWolfMeat", 5) },
                        new[] { new CommissionGood("TrophyWolf", 1) }) },
            // Plains
            new[] { Single("GoblinTotem", 1),
                    Bundle("deathsquito-hunt", new CommissionGood("TrophyDeathsquito", 1), new CommissionGood("Needle", 8)),
                    Bundle("feast", new CommissionGood("LoxPie", 4), new CommissionGood("Bread", 6)),
                    Single("Fish7", 5) },
            // Mistlands
            new[] { Single("TrophyGjall", 1),
                    Bundle("infested-mine", new CommissionGood("BlackCore", 1), new CommissionGood("RoyalJelly", 12)),
                    Bundle("armorer", new CommissionGood("Mandible", 2), new CommissionGood("Carapace", 12)),
                    Single("Fish9", 5) },
            // Deep North
            new[] { Single("TrophyElaking", 1),
                    Bundle("winter-stores", new CommissionGood("SealSoup", 6), new CommissionGood("BakedPoteitr", 8)),
                    Bundle("convoy", new CommissionGood("MooseHide", 6), new CommissionGood("SealBlubber", 8)),
                    Single("Fish10", 5) },
        };

        internal static RecruitmentDelivery[] For(Heightmap.Biome origin)
        {
            var i = Array.IndexOf(CampRules.Regions, origin);
            // A biome missing from CampRules.Regions yields an empty pool, which makes Select and
            // Resolve return null.
            return i >= 0 ? Regional[i] : Array.Empty<RecruitmentDelivery>();
        }

        // Older saves stored a bare item id.
        internal static string LegacyItem(string key) => key switch
        {
            "delivery/TrophyGreydwarfShaman" => "TrophyGreydwarfShaman",
            "Raspberry" or "DragonEgg" or "CookedMeat" or "Cloudberry" or "NeckTail" or "WolfPelt" or
            "Carapace" or "HareMeat" or "SealSoup" or "TrophyBjorn" or "Blueberries" or "FreezeGland" or
            "Fish5" or "Fish7" or "Fish9" or "LoxPelt" or "BakedPoteitr" or "Fish10" => key,
            _ => null,
        };

        internal static RecruitmentDelivery Resolve(Heightmap.Biome origin, string key, int count)
        {
            var item = LegacyItem(key);
            // A legacy key with a positive count becomes a one-good delivery under the old key,
            // keeping the stored count. For example, key "WolfPelt" with count 4 owes 4 WolfPelt,
            // and "delivery/TrophyGreydwarfShaman" owes that trophy.
            if (item != null && count > 0) return new(key, new[] { new CommissionGood(item, count) });
            // Otherwise the key must equal a pool entry's key. No legacy key matches one, so a
            // legacy key with a count of zero or less returns null.
            foreach (var delivery in For(origin)) if (delivery.Key == key) return delivery;
            return null;
        }

        // Prefer continuity with a previously owed item.
        internal static RecruitmentDelivery Select(
            Heightmap.Biome origin, int seed, string previousItem, Func<string, bool> exists)
        {
            var pool = For(origin);
            if (pool.Length == 0) return null;
            if (previousItem != null)
            {
                // A continuing entry is used only if all of its goods, alternatives included, are
                // also registered.
                var continuity = Array.Find(pool, q => q.HasItem(previousItem) && q.Available(exists));
                if (continuity != null) return continuity;
            }
            // The seed, mixed with a fixed constant, picks the start index, and the pool is then
            // scanned circularly. For example, with 4 entries and offset 2, the order tried is 2,
            // 3, 0, 1, so the same seed, pool and registry always give the same choice.
            var offset = new Random(seed ^ 113777).Next(pool.Length);
            for (var offered = 0; offered < pool.Length; offered++)
            {
                var candidate = pool[(offset + offered) % pool.Length];
                if (candidate.Available(exists)) return candidate;
            }
            return null; // No entry has all of its goods registered.
        }
    }
}
