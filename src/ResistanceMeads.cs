/*
 * Computes which of five elements a player resists through consumed potions, as a bit mask: Fire
 * 1, Frost 2, Poison 4, Lightning 8, Spirit 16, and All is 31. Protection reads the damage
 * modifiers of a potion's consume effect. Active builds a map from each such effect's name hash to
 * its mask, cached per ObjectDB instance, then ORs together the masks of the player's active
 * status effects.
 */
using System.Collections.Generic;

namespace Ellavex.SagaCompanions
{
    // Bit masks of the elements that consumed potions resist.
    internal static class ResistanceMeads
    {
        internal const int All = 31;

        internal static int ElementBit(HitData.DamageType element) => element switch
        {
            HitData.DamageType.Fire => 1,
            HitData.DamageType.Frost => 2,
            HitData.DamageType.Poison => 4,
            HitData.DamageType.Lightning => 8,
            HitData.DamageType.Spirit => 16,
            _ => 0, // Blunt/Slash/Pierce belong to no resistance
        };

        // The elements a potion's consume effect resists.
        internal static int Protection(ItemDrop.ItemData item)
        {
            if (!Gear.Potion(item) || item.m_shared.m_consumeStatusEffect is not SE_Stats stats) return 0;
            var protection = 0;
            foreach (var mod in stats.m_mods)
                if (mod.m_modifier is HitData.DamageModifier.Resistant or HitData.DamageModifier.VeryResistant
                    or HitData.DamageModifier.Immune or HitData.DamageModifier.SlightlyResistant)
                    protection |= ElementBit(mod.m_type);
            return protection;
        }

        // Status effect name hashes mapped to their elements, rebuilt when the
        // catalog is replaced.
        private static readonly Dictionary<int, int> effects = new();
        private static ObjectDB catalog;
        internal static int Active(Player player)
        {
            if (!ObjectDB.instance) return 0;
            // The map is rebuilt whenever ObjectDB.instance is a different object, so hashes from
            // a replaced catalog are not kept.
            if (catalog != ObjectDB.instance)
            {
                effects.Clear();
                foreach (var prefab in ObjectDB.instance.m_items)
                {
                    if (!prefab || !prefab.TryGetComponent(out ItemDrop drop)) continue;
                    var protection = Protection(drop.m_itemData);
                    // If two potions share a consume effect, the one later in the catalog sets the
                    // mask.
                    if (protection != 0) effects[drop.m_itemData.m_shared.m_consumeStatusEffect.NameHash()] = protection;
                }
                catalog = ObjectDB.instance;
            }
            var mask = 0;
            foreach (var status in player.GetSEMan().GetStatusEffects())
                if (effects.TryGetValue(status.NameHash(), out var element)) mask |= element;
            return mask;
        }
    }
}
