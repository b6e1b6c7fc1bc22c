/*
 * Tells whether an inventory has changed since the last capture by comparing its items, position
 * by position, with recorded entries. Matches reports false on any difference in count or in a
 * single entry. Capture then brings the record up to date, rebuilding only the entries that
 * differ. The record is ordered like GetAllItems, so a reordering counts as a change.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Ellavex.SagaCompanions;

// Valheim reports most pack changes, but not every stack movement,
// quality rewrite, or removal. Compare the bounded item graph instead.
// Item references handle ordinary moves; the record covers clones,
// grid coordinates, stacks, durability, quality, variant custom data,
// level, creator, and operational flags.
internal sealed class PackSnapshot {
    private readonly List<Entry> entries = new List<Entry>();

    internal bool Matches(Inventory inventory) {
        List<ItemDrop.ItemData> items = inventory.GetAllItems();
        // A differing count means items were added or removed, so no per-item check is needed.
        if (entries.Count != items.Count) return false;
        for (int index = 0; index < items.Count; index++)
            if (!entries[index].Matches(items[index])) return false;
        return true;
    }

    internal void Capture(Inventory inventory) {
        List<ItemDrop.ItemData> items = inventory.GetAllItems();
        // Drops trailing entries when the inventory shrank, keeping entries aligned with the item
        // list.
        if (entries.Count > items.Count)
            entries.RemoveRange(items.Count, entries.Count - items.Count);
        for (int index = 0; index < items.Count; index++) {
            // Entries that still match are kept, so an unchanged inventory allocates nothing.
            if (index >= entries.Count) entries.Add(new Entry(items[index]));
            else if (!entries[index].Matches(items[index])) entries[index] = new Entry(items[index]);
        }
    }

    private sealed class Entry {
        private readonly ItemDrop.ItemData item;
        private readonly string prefab, creator;
        private readonly long creatorId;
        private readonly int x, y, stack, wear, quality, variant, level;
        private readonly bool equipped, picked, cheated;
        private readonly Dictionary<string, string> custom;

        internal Entry(ItemDrop.ItemData i) {
            item = i;
            prefab = i.m_dropPrefab ? i.m_dropPrefab.name : null;
            creator = i.m_crafterName;
            creatorId = i.m_crafterID;
            x = i.m_gridPos.x;
            y = i.m_gridPos.y;
            stack = i.m_stack;
            // Durability is stored as a truncated hundredth: 57.349 becomes 5734, so smaller
            // changes are not noticed.
            wear = (int)(100f * i.m_durability);
            quality = i.m_quality;
            variant = i.m_variant;
            level = i.m_worldLevel;
            equipped = i.m_equipped;
            picked = i.m_pickedUp;
            cheated = i.m_cheated;
            // The copy is made only for non-empty data; null stands for none, and Matches reads it
            // as count 0.
            if (i.m_customData.Count > 0) custom = new Dictionary<string, string>(i.m_customData);
        }
        internal bool Matches(ItemDrop.ItemData i) {
            // The reference check makes a clone with identical fields still count as a change.
            if (item != i || stack != i.m_stack
                || x != i.m_gridPos.x || y != i.m_gridPos.y
                || equipped != i.m_equipped
                || wear != (int)(100f * i.m_durability)
                || quality != i.m_quality || variant != i.m_variant
                || level != i.m_worldLevel
                || creatorId != i.m_crafterID || creator != i.m_crafterName
                || picked != i.m_pickedUp || cheated != i.m_cheated
                || (custom?.Count ?? 0) != i.m_customData.Count
                || prefab != (i.m_dropPrefab ? i.m_dropPrefab.name : null)) return false;
            // Counts are already equal here, so finding every recorded key with the same value
            // proves the dictionaries match.
            if (custom != null) foreach (KeyValuePair<string, string> pair in custom)
                if (!i.m_customData.TryGetValue(pair.Key, out string value)
                    || pair.Value != value) return false;
            return true;
        }
    }
}
