/*
 * Defines biome-ordered gear tiers, each unlocked by a world global key, and builds a companion's
 * issued kit from them. Unlocked walks the tiers in order until a key is missing; WorldTier
 * applies it to the world's global keys, and InBiome maps a biome to its tier index. Outfit
 * empties the companion's bound kit, fills each slot from the chosen tier or a lower one, and tags
 * each piece with the companion's SoulId. It then hands the kit back to the companion to store and
 * re-equip. Small predicates sort items into food, potions, wearables and bound pieces.
 */
using System;
using System.Linq;
using HarmonyLib;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using UnityEngine;
using TMPro;
using Splatform;

namespace Ellavex.SagaCompanions
{
    // Viking biome gear.

    internal static class Gear
    {
        /// <summary>
        /// Custom-data key that Outfit sets on each issued piece, with the companion's SoulId as
        /// its value; Bound treats its presence as binding.
        /// </summary>
        internal const string Issued = "Ellavex.SagaCompanions.Issued";
        /// <summary>
        /// A second custom-data key that Bound also counts as binding; nothing in this class sets
        /// it.
        /// </summary>
        internal const string Provision = "Ellavex.VikingCompanions.Provision";

        /// <summary>
        /// Items are positional: index 0 is a weapon, 1 a shield, 2 chest, 3 legs, 4 helmet and 5 a
        /// cape. This lets Outfit fall back slot by slot across tiers.
        /// </summary>
        internal sealed class Tier
        {
            internal readonly Heightmap.Biome Biome;
            internal readonly string Key;
            internal readonly string[] Items;

            internal Tier(Heightmap.Biome biome, string key, params string[] items)
            {
                Biome = biome;
                Key = key;
                Items = items;
            }
        }

        /// <summary>
        /// Array index is the tier number, so the order must follow the boss progression. The
        /// Meadows key is never checked because Unlocked starts at index 1.
        /// </summary>
        internal static readonly Tier[] Tiers =
        {
            new Tier(Heightmap.Biome.Meadows, "", "Club", "ShieldWood", "ArmorRagsChest", "ArmorRagsLegs"),
            new Tier(Heightmap.Biome.BlackForest, "defeated_eikthyr", "AxeBronze", "ShieldBronzeBuckler", "ArmorBronzeChest", "ArmorBronzeLegs", "HelmetBronze"),
            new Tier(Heightmap.Biome.Swamp, "defeated_gdking", "MaceIron", "ShieldBanded", "ArmorIronChest", "ArmorIronLegs", "HelmetIron"),
            new Tier(Heightmap.Biome.Mountain, "defeated_bonemass", "SpearWolfFang", "ShieldSilver", "ArmorWolfChest", "ArmorWolfLegs", "HelmetDrake", "CapeWolf"),
            new Tier(Heightmap.Biome.Plains, "defeated_dragon", "SwordBlackmetal", "ShieldBlackmetal", "ArmorPaddedCuirass", "ArmorPaddedGreaves", "HelmetPadded"),
            new Tier(Heightmap.Biome.Mistlands, "defeated_goblinking", "SpearCarapace", "ShieldCarapace", "ArmorCarapaceChest", "ArmorCarapaceLegs", "HelmetCarapace"),
            new Tier(Heightmap.Biome.AshLands, "defeated_queen", "SwordNiedhogg", "ShieldFlametal", "ArmorFlametalChest", "ArmorFlametalLegs", "HelmetFlametal"),
            new Tier(Heightmap.Biome.DeepNorth, "defeated_fader", "AxeGold", "ShieldFlametal", "ArmorDeepNorthHeavyChest", "ArmorDeepNorthHeavylegs", "HelmetFlametal"),
        };
        /// <summary>
        /// Stops at the first missing key, so later keys count only if all earlier ones are
        /// present. Example: with the eikthyr and bonemass keys but not gdking, the loop stops
        /// after index 1 and returns BlackForest.
        /// </summary>
        internal static int Unlocked(Func<string, bool> hasKey)
        {
            int best = 0;
            while (best + 1 < Tiers.Length && hasKey(Tiers[best + 1].Key)) best++;
            return best;
        }

        internal static int WorldTier() => Unlocked(k => ZoneSystem.instance.GetGlobalKey(k));
        /// <summary>
        /// FindIndex gives -1 for a biome absent from the table, such as Ocean, and Math.Max turns
        /// that into tier 0 (Meadows).
        /// </summary>
        internal static int InBiome(Heightmap.Biome biome) => Math.Max(0,
            Array.FindIndex(Tiers, t => t.Biome == biome));
        internal static bool Bound(ItemDrop.ItemData item)
        {
            return item.m_customData.ContainsKey(Issued) ||
                   item.m_customData.ContainsKey(Provision);
        }

        /// <summary>
        /// Returns null for an unknown prefab id. Otherwise it clones the prefab's item data and
        /// gives it the drop prefab, stack size, current world level and full durability.
        /// </summary>
        internal static ItemDrop.ItemData NewItem(string id, int count)
        {
            GameObject prefab = ObjectDB.instance.GetItemPrefab(id);
            if (!prefab) return null;
            ItemDrop.ItemData it = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
            it.m_dropPrefab = prefab;
            it.m_stack = count;
            it.m_worldLevel = (byte)Game.m_worldLevel;
            it.m_durability = it.GetMaxDurability();
            return it;
        }

        /// <summary>
        /// The clone has its equipped flag cleared so the grave copy does not count as worn.
        /// </summary>
        internal static ItemDrop.ItemData CopyForGrave(ItemDrop.ItemData original)
        {
            ItemDrop.ItemData spare = original.Clone();
            spare.m_equipped = false;
            return spare;
        }

        /// <summary>
        /// Counts a consumable as food when it restores any of health, stamina or eitr.
        /// </summary>
        internal static bool Food(ItemDrop.ItemData item)
        {
            return item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Consumable
                && (item.m_shared.m_food > 0f ||
                    item.m_shared.m_foodStamina > 0f ||
                    item.m_shared.m_foodEitr > 0f);
        }

        // Food that can really be eaten: a live stack with a burn time.
        internal static bool ReadyFood(ItemDrop.ItemData item) => item is not null
            && item.m_dropPrefab
            && item.m_stack > 0
            && Food(item) && item.m_shared.m_foodBurnTime > 0f;
        /// <summary>
        /// A non-food consumable qualifies only if it applies a status effect on use.
        /// </summary>
        internal static bool Potion(ItemDrop.ItemData item)
        {
            return !Food(item) &&
                   item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Consumable
                   && item.m_shared.m_consumeStatusEffect;
        }

        // Armour, weapons and shields are all worth wearing in a fight.
        internal static bool Wearable(ItemDrop.ItemData i)
        {
            return i.IsWeapon() ||
                   i.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Helmet ||
                   i.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Chest ||
                   i.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Legs ||
                   i.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shoulder ||
                   i.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Utility ||
                   i.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shield ||
                   i.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Ammo ||
                   i.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Trinket;
        }

        /// <summary>
        /// The tier must be a valid index into Tiers. With no recruiter, the known-recipe check
        /// below is skipped and the best piece is issued.
        /// </summary>
        internal static void Outfit(Companion npc, int tier, Player recruiter = null)
        {
            Inventory kit = npc.BoundKit;
            // Unequips everything first so the companion is not left wearing items that RemoveAll
            // takes out of the kit.
            foreach (ItemDrop.ItemData equipped in kit.GetAllItems())
            {
                npc.UnequipItem(equipped, false);
            }
            kit.RemoveAll();
            // Slot count comes from the chosen tier: tier 0 has four slots and so no helmet, while
            // Mountain (tier 3) also issues a cape.
            for (int slot = 0; slot < Tiers[tier].Items.Length; slot++)
            {
                // Take the best tier available for this slot, falling back to lower ones.
                for (int i = tier; i >= 0; i--)
                {
                    // Lower tiers may have fewer slots. At tier 2, a missing helmet falls back to
                    // HelmetBronze and never reaches Meadows, which has no slot 4.
                    if (slot >= Tiers[i].Items.Length) continue;
                    ItemDrop.ItemData item = NewItem(Tiers[i].Items[slot], 1);
                    // An item id with no prefab makes this tier unusable for the slot, so the loop
                    // tries the next lower tier.
                    if (item is null) continue;
                    // Pieces above the base tier must already be known to the
                    // recruiter as a recipe or a material.
                    if (i > 0 && recruiter
                        && !recruiter.IsRecipeKnown(item.m_shared.m_name)
                        && !recruiter.IsMaterialKnown(item.m_shared.m_name))
                    {
                        // Example: a recruiter who knows neither ArmorIronChest nor
                        // ArmorBronzeChest gets ArmorRagsChest, because tier 0 passes without the
                        // check.
                        continue;
                    }
                    item.m_customData[Issued] = npc.SoulId;
                    Companion.PrepareWeapon(item);
                    kit.AddItem(item);
                    // One piece per slot. If every tier is skipped, the slot stays empty.
                    break;
                }
            }
            // The kit is complete at this point, so the companion can add its cape, store the kit
            // and re-equip from it.
            npc.EnsureWolfCape();
            npc.StoreKit();
            npc.RestoreBaseEquipment();
        }
    }
}
