/*
 * Shows lost-pack sites as pins on the local player's minimap. Mark serialises a companion's site,
 * name and expiry into a base64 ZPackage and stores it in the player's custom data under a key
 * built from the world UID and the companion's soul id; Clear deletes that entry. Both reset the
 * throttle so the next Update runs at once. Update runs at most every 3 s of unscaled time. It
 * rebuilds the pin set when the minimap or player object changes, drops pins whose entry is gone
 * or when quests are disabled, purges expired or unreadable entries, and adds a pin for each new
 * key.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Splatform;
using UnityEngine;

namespace Ellavex.SagaCompanions
{
    // The player's own minimap is where a lost pack shows. The site is kept in the
    // player's custom data, one entry per companion and world, until it expires.
    internal static class QuestMap
    {
        private const string Prefix = "zvc_site43_";
        /// <summary>
        /// Pins keyed by their custom data key; they belong to the map field, which is why that map
        /// is used to remove them.
        /// </summary>
        private static readonly Dictionary<string, Minimap.PinData> pins = new Dictionary<string, Minimap.PinData>();
        private static Minimap map;
        private static Player traveller;
        /// <summary>
        /// Unscaled time before which Update does nothing; setting it to 0 forces the next call to
        /// run.
        /// </summary>
        private static float next;

        /// <summary>
        /// Including the world UID means entries saved in other worlds never match Update's prefix
        /// filter.
        /// </summary>
        private static string PrefixForWorld =>
            Prefix + ZNet.instance.GetWorldUID().ToString(CultureInfo.InvariantCulture) + "_";

        internal static void Mark(Companion npc)
        {
            var player = Player.m_localPlayer;
            if (!player || !npc.QuestAccepted(player) || !npc.GuardianCommission)
                return;
            // Record layout is a Vector3 site (the companion's current position when unset), the
            // saved name, and expiry ticks; an unset expiry of 0 is already past, so Update
            // removes it on its next pass.
            var package = new ZPackage();
            package.Write(npc.Data.GetVec3("zvc_questSite43", npc.transform.position));
            package.Write(npc.SavedName);
            package.Write(npc.Data.GetLong("zvc_questUntil43", 0L));
            player.m_customData[PrefixForWorld + npc.SoulId] = Convert.ToBase64String(package.GetArray());
            next = 0f;
        }

        internal static void Clear(Companion npc)
        {
            // ZNet is required because the key contains the world UID.
            if (Player.m_localPlayer && ZNet.instance)
                Player.m_localPlayer.m_customData.Remove(PrefixForWorld + npc.SoulId);
            next = 0f;
        }

        internal static void Update()
        {
            var player = Player.m_localPlayer;
            var minimap = Minimap.instance;
            if (!player || !minimap || !ZNet.instance || Time.unscaledTime < next)
                return;
            next = Time.unscaledTime + 3f;

            // A new minimap or player object invalidates every pin, so the old ones are removed
            // from the old map before the dictionary is reset.
            if (map != minimap || player != traveller)
            {
                if (map)
                {
                    foreach (var pin in pins.Values)
                        map.RemovePin(pin);
                }
                pins.Clear();
                map = minimap;
                traveller = player;
            }

            // ToArray takes a snapshot so pins can be removed from the dictionary while iterating.
            foreach (var key in pins.Keys.Where(k => !player.m_customData.ContainsKey(k) || !CampRules.Quests).ToArray())
            {
                map.RemovePin(pins[key]);
                pins.Remove(key);
            }
            if (!CampRules.Quests)
                return;

            var prefix = PrefixForWorld;
            // A snapshot again, because expired or corrupt entries are removed from custom data
            // inside the loop.
            foreach (var key in player.m_customData.Keys.Where(k => k.StartsWith(prefix, StringComparison.Ordinal)).ToArray())
            {
                try
                {
                    var package = new ZPackage(Convert.FromBase64String(player.m_customData[key]));
                    var site = package.ReadVector3();
                    var name = package.ReadString();
                    var until = package.ReadLong();
                    // After an entry is removed here, its existing pin is only dropped on the next
                    // Update, through the missing-key check above.
                    if (until <= ZNet.instance.GetTime().Ticks)
                    {
                        player.m_customData.Remove(key);
                        continue;
                    }
                    // A pin is created once per key; a later Mark for the same key keeps the pin's
                    // first position and label until the pins are rebuilt.
                    if (!pins.ContainsKey(key))
                        pins[key] = map.AddPin(site, Minimap.PinType.Icon3,
                            name + " · " + Plugin.Text("Paquetage perdu", "Lost pack"), false, false, 0L, default(PlatformUserID));
                }
                catch (Exception e) when (e is FormatException || e is IOException)
                {
                    // Bad base64 or a package too short to read removes the entry, so it is not
                    // retried every pass.
                    player.m_customData.Remove(key);
                }
            }
        }
    }
}
