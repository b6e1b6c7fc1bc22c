/*
 * Defines the starting kits a companion can get from its birth biome. Each kit has equipment
 * (weapons first, then clothing), a meal list, optional ammunition and a raw-mushroom flag. Groups
 * gives each biome its kits with weights on a 1000-point scale. Roll, Pick, Legacy and Saved
 * choose a kit or recover one. IssueAtBirth builds every item before changing the companion, then
 * stores the kit id under SaveKey so Saved can find it later.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Ellavex.SagaCompanions
{
    internal sealed class RegionalKit
    {
        internal const string SaveKey = "zvc_regionalKit";
        internal readonly string Id;
        internal readonly string[] Equipment;
        internal readonly string[] Meals;
        internal readonly string Arrows;
        /// <summary>
        /// Only the two Mistlands staff kits set this; IssueAtBirth then adds one uncooked stuffed
        /// mushroom to personal supply.
        /// </summary>
        internal readonly bool RawMushroom;
        private static readonly string[] None = Array.Empty<string>();
        private static readonly string[] MeadowMeals = { "Raspberry", "CookedMeat", "CookedDeerMeat" };
        private static readonly string[] ForestMeals = { "Blueberries", "CarrotSoup", "DeerStew" };
        private static readonly string[] WolfMeals = { "WolfMeatSkewer", "OnionSoup", "Eyescream" };
        // Legacy/default meadow selections.
        private static readonly RegionalKit MeadowClub = new("meadow-club", None, None, MeadowMeals);
        private static readonly RegionalKit MeadowAxes = new("meadow-axes",
            new[] { "HelmetLeather", "ArmorLeatherChest", "ArmorLeatherLegs", "CapeDeerHide" },
            new[] { "AxeEarly", "Bow" }, MeadowMeals, "ArrowWood");
        private static readonly RegionalKit ForestBronze = new("forest-bronze", None, None, ForestMeals);
        private static readonly RegionalKit ForestTroll = new("forest-troll",
            new[] { "HelmetTrollLeather", "ArmorTrollLeatherChest", "ArmorTrollLeatherLegs", "CapeTrollHide" },
            new[] { "KnifeCopper", "ShieldBronzeBuckler", "BowFineWood" }, ForestMeals, "ArrowFlint");
        private static readonly RegionalKit ForestBear = new("forest-bear",
            new[] { "HelmetBerserkerHood", "ArmorBerserkerChest", "ArmorBerserkerLegs" },
            new[] { "FistBjornClaw" }, new[] { "Blueberries", "CarrotSoup", "CookedBjornMeat" });
        private static readonly RegionalKit MountainSpear = new("mountain-spear", None, None, WolfMeals);
        private static readonly RegionalKit MountainBow = new("mountain-bow",
            new[] { "HelmetDrake", "ArmorWolfChest", "ArmorWolfLegs", "CapeWolf" },
            new[] { "BowDraugrFang", "SpearWolfFang", "ShieldSilver" }, WolfMeals, "ArrowObsidian");
        private static readonly RegionalKit PlainsSword = new("plains-sword", None, None,
            new[] { "LoxPie", "FishWraps", "BloodPudding" });
        private static readonly string[] EitrWeave = { "HelmetMage", "ArmorMageChest", "ArmorMageLegs", "CapeFeather", "Demister" };
        private static readonly string[] Carapace = { "HelmetCarapace", "ArmorCarapaceChest", "ArmorCarapaceLegs", "CapeFeather", "Demister" };
        private static readonly string[] MistMageMeals = { "SeekerAspic", "MagicallyStuffedShroom", "MisthareSupreme" };
        private static readonly string[] NorthMage = { "HelmetDNMage", "ArmorDeepNorthMageChest", "ArmorDeepNorthMagelegs", "CapeDeepNorthMage" };
        private static readonly string[] NorthMageMeals = { "BakedPoteitr", "SparklingShroomshake", "SealSoup" };
        private static readonly RegionalKit MistEmbers = new("mist-embers", EitrWeave, new[] { "StaffFireball" }, MistMageMeals, null, true);
        private static readonly RegionalKit MistFrost = new("mist-frost", EitrWeave, new[] { "StaffIceShards" }, MistMageMeals, null, true);
        private static readonly RegionalKit MistSword = new("mist-sword", Carapace,
            new[] { "SwordMistwalker", "ShieldCarapaceBuckler" }, new[] { "MisthareSupreme", "MeatPlatter", "Salad" });
        private static readonly RegionalKit MistPolearm = new("mist-polearm", Carapace,
            new[] { "AtgeirHimminAfl", "BowSpineSnap", "ShieldCarapaceBuckler" },
            new[] { "FishAndBread", "MushroomOmelette", "MisthareSupreme" }, "ArrowCarapace");
        private static readonly RegionalKit NorthSword = new("north-sword",
            new[] { "HelmetDNHeavy", "ArmorDeepNorthHeavyChest", "ArmorDeepNorthHeavylegs", "CapeDeepNorth" },
            new[] { "SwordGold", "ShieldFlametal" }, new[] { "MooseKebab", "PiquantPie", "Pancakes" });
        private static readonly RegionalKit NorthBow = new("north-bow",
            new[] { "HelmetDNMediumHood", "ArmorDeepNorthMediumChest", "ArmorDeepNorthMediumlegs", "CapeDeepNorth" },
            new[] { "AxeGold", "BowGold", "ShieldGoldBuckler" },
            new[] { "SealSoup", "OatmealLingonberryJam", "Pancakes" }, "ArrowCharred");
        private static readonly RegionalKit NorthFracturing = new("north-fracturing", NorthMage,
            new[] { "StaffClusterbomb" }, NorthMageMeals);
        private static readonly RegionalKit NorthOrb = new("north-orb", NorthMage, new[] { "StaffOrbofAhri" }, NorthMageMeals);
        private static readonly RegionalKit PlainsLox = new("plains-lox",
            new[] { "HelmetLox", "ArmorLoxChest", "ArmorLoxLegs", "CapeLox" },
            new[] { "SpearWolfFang", "ShieldBlackmetal", "BowDraugrFang" }, PlainsSword.Meals, "ArrowNeedle");
        private static readonly RegionalKit MistArbalest = new("mist-arbalest", Carapace,
            new[] { "AtgeirHimminAfl", "CrossbowArbalest", "ShieldCarapaceBuckler" },
            MistPolearm.Meals, "BoltCarapace");
        private static readonly RegionalKit NorthCrossbow = new("north-crossbow",
            new[] { "HelmetDNMediumHood", "ArmorDeepNorthMediumChest", "ArmorDeepNorthMediumlegs", "CapeDeepNorth" },
            new[] { "AxeGold", "CrossbowGold", "ShieldGoldBuckler" }, NorthBow.Meals, "BoltCharred");

        private RegionalKit(string id, string[] clothing, string[] weapons, string[] meals,
            string arrows = null, bool rawMushroom = false)
        {
            Id = id;
            // Weapons are listed ahead of clothing.
            Equipment = weapons.Concat(clothing).ToArray();
            Meals = meals;
            Arrows = arrows;
            RawMushroom = rawMushroom;
        }

        /// <summary>
        /// Each group's weights sum to 1000, matching the 0..999 range used by Roll and Pick, and
        /// each group's first kit is the one Legacy returns. The array must stay below the kit
        /// fields so that they are already set.
        /// </summary>
        internal static readonly VariantGroup[] Groups =
        {
            new(Heightmap.Biome.Meadows, new[] { MeadowClub, MeadowAxes }, new[] { 800, 200 }),
            new(Heightmap.Biome.BlackForest, new[] { ForestBronze, ForestTroll, ForestBear }, new[] { 600, 300, 100 }),
            new(Heightmap.Biome.Mountain, new[] { MountainSpear, MountainBow }, new[] { 650, 350 }),
            new(Heightmap.Biome.Plains, new[] { PlainsSword, PlainsLox }, new[] { 700, 300 }),
            new(Heightmap.Biome.Mistlands, new[] { MistEmbers, MistFrost, MistSword, MistPolearm, MistArbalest }, new[] { 200, 200, 450, 75, 75 }),
            new(Heightmap.Biome.DeepNorth, new[] { NorthSword, NorthBow, NorthCrossbow, NorthFracturing, NorthOrb }, new[] { 400, 175, 175, 130, 120 }),
        };

        /// <summary>
        /// True for exactly four kits: meadow-club, forest-bronze, mountain-spear and plains-sword.
        /// </summary>
        internal bool Ordinary => Equipment.Length == 0;
        internal static VariantGroup Group(Heightmap.Biome biome) =>
            Array.Find(Groups, group => group.Biome == biome);
        internal static RegionalKit Legacy(Heightmap.Biome biome) =>
            Group(biome)?.Kits[0] ?? MeadowClub;
        internal static RegionalKit Pick(Heightmap.Biome biome, int percentile) =>
            Group(biome)?.Select(percentile * 10);

        // The same seed always rolls the same kit.
        internal static RegionalKit Roll(Heightmap.Biome biome, int seed) =>
            Group(biome)?.Select(new Random(seed).Next(1_000));

        internal static RegionalKit Saved(Companion npc)
        {
            var id = npc.Data.GetString(SaveKey);
            // Kit ids are unique across all groups, so the first match is the only one; an id
            // matching no kit returns null.
            return Groups.SelectMany(group => group.Kits).FirstOrDefault(kit => kit.Id == id);
        }

        // Birth is transactional: resolve and build every named item before
        // mutating the bound kit. A missing optional mod cannot remove the
        // Viking's existing equipment or leave it with an inconsistent set.
        internal bool IssueAtBirth(Companion npc, int ordinaryTier)
        {
            var items = new List<ItemDrop.ItemData>(Equipment.Length);
            foreach (var name in Equipment)
            {
                var item = Gear.NewItem(name, 1);
                if (item == null)
                {
                    // The kit and the missing item are logged, and false is returned before the
                    // companion has been changed.
                    Plugin.Error($"Regional kit {Id} requires the missing item {name}. Using the ordinary biome outfit.");
                    return false;
                }
                items.Add(item);
            }

            // Ordinary kits get the tier-based biome outfit here instead; their item list is
            // empty, so the loop below adds nothing for them.
            if (Ordinary) Gear.Outfit(npc, ordinaryTier, null);
            foreach (var item in items)
            {
                // Each issued item is tagged with the companion's SoulId in its custom data.
                item.m_customData["Ellavex.SagaCompanions.Issued"] = npc.SoulId;
                Companion.PrepareWeapon(item);
                npc.BoundKit.AddItem(item);
            }

            // This id remains the durable regional result.
            npc.Data.Set(SaveKey, Id);
            // The kit itself is handed on for provisions before it is stored and the base
            // equipment restored.
            npc.IssueProvisions(this);
            if (RawMushroom) npc.AddPersonalSupply("MagicallyStuffedShroomUncooked", 1);
            npc.StoreKit();
            npc.RestoreBaseEquipment();
            return true;
        }
    }
}
