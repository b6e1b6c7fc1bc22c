using BepInEx.Bootstrap;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Ellavex.SagaCompanions
{
    // The diet pillar: companions mirror food eaten by their patron. Each player
    // reports its own count to the host, which keeps one entry per reporting peer
    // and sends the whole table to those peers whenever it changes. A player's
    // report is repeated at most every eight seconds while it stays the same.
    internal static class PlayerMeals
    {
        private static long sentFor; // which character the count in "sent" describes
        private static float nextCheck, heartbeat;

        /// <summary>
        /// Static state outlives a session, so it is reset before the handlers are registered and a
        /// previous game's table is not reused.
        /// </summary>
        internal static void Register()
        {
            counts.Clear();
            patronsByPeer.Clear();
            sent = -1;
            sentFor = 0;
            nextCheck = heartbeat = 0;
            var rpc = ZRoutedRpc.instance;
            rpc.Register<ZDOID, int>("ZVC17_FoodCount", Receive);
            // Only the host's table is accepted: otherwise any client could forge the
            // count every other machine uses to scale its companions.
            rpc.Register<ZPackage>("ZVC17_FoodTable", (sender, table) =>
            {
                if (ZNet.instance.IsServer() ||
                    sender != ZNet.instance.GetServerPeer()?.m_uid) return;
                int entries = table.ReadInt();
                // Each entry is a long and an int, 12 bytes. A count larger than the remaining
                // bytes divided by 12 is rejected before the old table is cleared: 40 remaining
                // bytes allow at most 3 entries.
                if (entries < 0 || entries > (table.Size() - table.GetPos()) / 12) return;
                counts.Clear();
                for (int i = 0; i < entries; i++)
                    counts[table.ReadLong()] = Mathf.Clamp(table.ReadInt(), 0, 3);
                // Trailing entries carry the protection bits of known patrons.
                while (table.Size() - table.GetPos() >= 12)
                {
                    long id = table.ReadLong();
                    // Five protection bits shifted above the two food bits keep the packed value
                    // within 0–127, the range Receive accepts.
                    int protection = table.ReadInt() & ResistanceMeads.All;
                    // Protection is applied only to ids already listed in the food section; others
                    // are ignored.
                    if (counts.TryGetValue(id, out int food))
                        counts[id] = food | (protection << 2);
                }
            });
        }

        /// <summary>
        /// Counts active food slots and stops at three, so the result fits the two food bits.
        /// </summary>
        private static int Eaten(Player p)
        {
            int n = 0;
            foreach (Player.Food food in p.GetFoods())
                if (food.m_item != null && food.m_time > 0 && ++n == 3) break;
            return n;
        }

        // The local player's own live count is authority.
        internal static int For(long patron)
        {
            Player local = Player.m_localPlayer;
            if (local && patron != 0 && local.GetPlayerID() == patron)
                return local.IsDead() ? 0 : Eaten(local);
            // Stored values are masked to the food bits; an unknown patron counts as 0.
            return counts.TryGetValue(patron, out int count) ? count & 3 : 0;
        }

        // Protection lives in the same packed value above the food bits.
        internal static int ProtectionFor(long patron) =>
            counts.TryGetValue(patron, out int count) ? count >> 2 : 0;

        internal static void Publish()
        {
            // Checked at most twice a second, in unscaled time.
            if (!WorldRules.Ready || !ZNet.instance || Time.unscaledTime < nextCheck) return;
            nextCheck = Time.unscaledTime + 0.5f;
            bool changed = false;
            if (ZNet.instance.IsServer())
            {
                // Departed peers are collected first because the dictionary cannot be changed
                // while it is enumerated.
                gone.Clear();
                foreach (var m in patronsByPeer)
                    if (m.Key != ZNet.GetUID() && ZNet.instance.GetPeer(m.Key) == null)
                        gone.Add(m.Key);
                foreach (long id in gone)
                {
                    counts.Remove(patronsByPeer[id]);
                    patronsByPeer.Remove(id);
                    changed = true;
                }
                if (changed) Broadcast();
            }
            Player p = Player.m_localPlayer;
            if (!p || p.GetPlayerID() == 0) return;
            // | binds tighter than ?:, so a dead player reports 0 with no protection bits.
            // Otherwise food sits in bits 0–1 and protection above: 2 meals with Active returning
            // 5 give 2 | 20 = 22.
            int n = p.IsDead() ? 0 : Eaten(p) |
                    (WorldRules.DietProtocol ? ResistanceMeads.Active(p) << 2 : 0);
            long playerId = p.GetPlayerID();
            // An unchanged value for the same character is resent only when the 8-second heartbeat
            // lapses.
            if (sent == n && sentFor == playerId && Time.unscaledTime < heartbeat) return;
            sent = n;
            sentFor = playerId;
            heartbeat = Time.unscaledTime + 8f;
            // The host records its own character directly.
            if (ZNet.instance.IsServer()) Receive(ZNet.GetUID(), p.GetZDOID(), n);
            else ZRoutedRpc.instance.InvokeRoutedRPC("ZVC17_FoodCount",
                p.GetZDOID(), n);
        }

        private static readonly Dictionary<long, int> counts = new();
        private static readonly Dictionary<long, long> patronsByPeer = new();

        private static void Receive(long sender, ZDOID id, int n)
        {
            if (!ZNet.instance.IsServer() || n < 0 || n > 127) return;
            ZDO c = ZDOMan.instance.GetZDO(id);
            ZNetPeer peer = ZNet.instance.GetPeer(sender);
            // For the host's own report, authority comes from the local player's ZDOID rather than
            // a peer record.
            bool localAuthority = sender == ZNet.GetUID() && Player.m_localPlayer &&
                Player.m_localPlayer.GetZDOID() == id;
            // Ownership alone is not sufficient: players own trophies, beds, and other
            // non-character ZDOs. The host's own character is the exception.
            if (c == null || c.GetOwner() != sender ||
                (!localAuthority && (peer == null || peer.m_characterID != id)))
                return;
            // The patron id is read from the character's ZDO and is never taken from the message.
            long patron = c.GetLong(ZDOVars.s_playerID, 0);
            if (patron == 0) return;
            bool known = patronsByPeer.TryGetValue(sender, out long old);
            // Repeats of an unchanged value, such as heartbeats, do not trigger a broadcast.
            if (known && old == patron && counts.TryGetValue(patron, out int current) &&
                current == n) return;
            // A peer that switched characters loses its old entry, keeping one entry per peer.
            if (known && old != patron) counts.Remove(old);
            patronsByPeer[sender] = patron;
            counts[patron] = n;
            Broadcast();
        }

        // Sent only to peers that have reported a character.
        private static void Broadcast()
        {
            // Layout: the entry count, then that many (id, food bits) pairs, then (id, protection)
            // pairs only for values above 3. The reader takes trailing pairs while 12 bytes
            // remain.
            var package = new ZPackage();
            package.Write(counts.Count);
            foreach (var m in counts)
            {
                package.Write(m.Key);
                // Food counts come first; protection entries are appended below.
                package.Write(m.Value & 3);
            }
            foreach (var m in counts)
                if (m.Value > 3) { package.Write(m.Key); package.Write(m.Value >> 2); }
            foreach (ZNetPeer peer in ZNet.instance.GetPeers())
                if (patronsByPeer.ContainsKey(peer.m_uid))
                    ZRoutedRpc.instance.InvokeRoutedRPC(peer.m_uid, "ZVC17_FoodTable", package);
        }

        private static readonly List<long> gone = new();
        private static int sent = -1; // -1: never; never suppress the first publication.
    }
}
