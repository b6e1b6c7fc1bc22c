/*
 * Places a companion's fixed special slots and its general cargo on one inventory grid, and
 * decides which item types each special slot takes. Rows 0–3 hold cargo. The band starting at row
 * 4 holds the Count special slots, laid out at the bag's width, and cargo rows resume below that
 * band. Accepts applies per-slot type rules gated by utility unlocks. FreeSlots and Arrange use
 * those rules to choose or repair where items sit.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Ellavex.SagaCompanions
{
    // Fixed companion grid: equipment, then food, ammunition and misc slots.
    internal static class CompanionSlots
    {
        internal const int DefaultColumns = 8;
        internal const int DefaultRows = 4;
        internal const int MaxColumns = 12;
        internal const int MaxRows = 8;
        internal const int Equipment = 11;
        internal const int Meals = 3;
        internal const int Ammunition = 3;
        internal const int Misc = 2;
        internal const int FoodStart = Equipment;
        internal const int AmmoStart = Equipment + Meals;
        internal const int MiscStart = AmmoStart + Ammunition;
        /// <summary>
        /// Count is 19: slots 0–10 are equipment, 11–13 food, 14–16 ammunition and 17–18 misc.
        /// </summary>
        internal const int Count = MiscStart + Misc;
        internal const int EquipmentRows = 3;
        /// <summary>
        /// Four cargo rows plus enough rows to hold Count slots. At width 8 this is 4 + (19 + 7) /
        /// 8 = 7, so the band spans rows 4–6.
        /// </summary>
        internal static int Height(int width) { return 4 + (Count + width - 1) / width; }
        internal static Vector2i Position(Inventory pack, int index)
        { return new Vector2i(index % pack.GetWidth(), 4 + index / pack.GetWidth()); }
        /// <summary>
        /// Cells above the band give a negative index and cells below it give one of Count or more,
        /// and Special rejects both.
        /// </summary>
        internal static int Index(Inventory pack, Vector2i p) { return (p.y - 4) * pack.GetWidth() + p.x; }
        internal static bool Special(int index) { return index >= 0 && index < Count; }
        internal static int Capacity { get { return WorldRules.PackColumns * WorldRules.PackRows; } }
        /// <summary>
        /// The first four cargo rows sit at the top and later rows are pushed below the band. At
        /// width 8, index 35 is row 4 and lands at y = 7 + 4 − 4 = 7.
        /// </summary>
        internal static Vector2i CargoPosition(int width, int index)
        {
            int row = index / width;
            return new Vector2i(index % width, row < 4 ? row : Height(width) + row - 4);
        }
        internal static bool Available(Inventory bag, Vector2i p)
        {
            int width = bag.GetWidth();
            if (p.x < 0 || p.x >= width || p.y < 0) return false;
            if (p.y < 4) return p.y * width + p.x < Capacity;
            // Band cells past slot 18, such as row 6 columns 3–7 at width 8, fail Special and are
            // never available.
            if (p.y < Height(width)) return Unlocked(Index(bag, p), AccessoryProgression.Count);
            // Undoes CargoPosition's shift to recover the cargo index, then checks it against
            // Capacity.
            return (p.y - Height(width) + 4) * width + p.x < Capacity;
        }
        // Rank of a utility slot: 0 = not a utility slot, otherwise 1..5 in slot order.
        internal static int UtilityRank(int slot)
        {
            switch (slot)
            {
                case 2: return 1;
                case 5: return 2;
                case 8: return 3;
                case 9: return 4;
                case 10: return 5;
                default: return 0;
            }
        }
        // Whether a slot is available to a companion whose level grants 'limit' utility slots
        internal static bool Unlocked(int slot, int limit) { return Special(slot) && UtilityRank(slot) <= limit; }
        internal static bool UtilitySlot(int slot) { int rank = UtilityRank(slot); return rank > 0 && rank <= AccessoryProgression.Count; }
        internal static bool Accepts(int slot, ItemDrop.ItemData item)
        {
            // Any slot outside 0–18 is rejected, including the -1 that FreeSlots passes when no
            // slot is preferred.
            if (item == null || item.m_shared == null || !Unlocked(slot, AccessoryProgression.Count)) return false;
            ItemDrop.ItemData.SharedData shared = item.m_shared;
            ItemDrop.ItemData.ItemType type = shared.m_itemType;
            // The starts are checked from highest to lowest, so each slot falls into exactly one
            // category.
            if (slot >= MiscStart) return shared.m_questItem
                || type == ItemDrop.ItemData.ItemType.Trophy || type == ItemDrop.ItemData.ItemType.Fish
                || type == ItemDrop.ItemData.ItemType.Misc || shared.m_name == "$item_coins" || shared.m_name == "$item_cryptkey" || shared.m_name == "$item_dvergrkey"
                || (item.m_dropPrefab && (item.m_dropPrefab.name == "AncientSeed" || item.m_dropPrefab.name == "WitheredBone" || item.m_dropPrefab.name == "BellFragment" || item.m_dropPrefab.name == "DvergrKeyFragment"));
            if (slot >= AmmoStart) return type == ItemDrop.ItemData.ItemType.Ammo || type == ItemDrop.ItemData.ItemType.AmmoNonEquipable;
            if (slot >= FoodStart) return Gear.Food(item);
            switch (slot)
            {
                case 0: return type == ItemDrop.ItemData.ItemType.Helmet;
                case 1: return type == ItemDrop.ItemData.ItemType.Shoulder;
                case 3: return type == ItemDrop.ItemData.ItemType.Chest;
                case 4: return type == ItemDrop.ItemData.ItemType.Shield;
                case 6: return type == ItemDrop.ItemData.ItemType.Legs;
                case 7: return type == ItemDrop.ItemData.ItemType.Trinket;
                default: return type == ItemDrop.ItemData.ItemType.Utility;
            }
        }
        /// <summary>
        /// Lazily yields empty cells in priority order: the preferred special slot, then other
        /// accepting special slots by index, then every empty cargo cell whatever the item type.
        /// Emptiness is checked as the sequence is walked.
        /// </summary>
        internal static IEnumerable<Vector2i> FreeSlots(Inventory bag, ItemDrop.ItemData item, int preferred = -1)
        {
            if (Accepts(preferred, item))
            {
                var p = Position(bag, preferred);
                if (bag.GetItemAt(p.x, p.y) == null) yield return p;
            }
            for (int i = 0; i < Count; i++)
            {
                if (i == preferred || !Accepts(i, item)) continue;
                var p = Position(bag, i);
                if (bag.GetItemAt(p.x, p.y) == null) yield return p;
            }
            for (int i = 0; i < Capacity; i++)
            {
                var p = CargoPosition(bag.GetWidth(), i);
                if (bag.GetItemAt(p.x, p.y) == null) yield return p;
            }
        }
        /// <summary>
        /// Moves each item that is not in a special slot accepting it into the first empty special
        /// slot that does, which also pulls fitting items out of cargo. Items with no free match
        /// keep their position, and each move is seen by later GetItemAt checks.
        /// </summary>
        internal static void Arrange(Inventory bag)
        {
            foreach (ItemDrop.ItemData item in bag.GetAllItems())
            {
                int index = Index(bag, item.m_gridPos);
                if (index >= 0 && Accepts(index, item)) continue;
                for (int i = 0; i < Count; i++)
                {
                    if (!Accepts(i, item)) continue;
                    var p = Position(bag, i);
                    if (bag.GetItemAt(p.x, p.y) != null) continue;
                    item.m_gridPos = p;
                    break;
                }
            }
        }
    }
}
