/*
 * When the local player successfully consumes a potion or mead-typed consumable, or lands a
 * primary attack with a cup, the client sends the drinker's ZDOID and the item's prefab hash to
 * the server; the host handles it directly. The server checks that the sender owns a living
 * drinker and that the prefab really is a potion, then applies a per-player cooldown. It gathers
 * nearby eligible companions of that player and broadcasts one packet with a start time and a
 * voice take for each. Each client that receives the packet from the server plays the cheers of
 * loaded companions near its audio listener, at a gain split between voices. Register creates both
 * RPCs and resets the cooldown table and take counter.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace Ellavex.SagaCompanions
{
    // Potions, mais aussi les consommables dont le type de munition est "mead".
    // L'indice ne transite que par un RPC optionnel : le serveur choisit les voix et l'instant,
    // chaque client joue les siennes à portée d'écoute.
    [HarmonyPatch(typeof(Player), "ConsumeItem")]
    internal static class PotionToast
    {
        internal const float DefaultDelay = 30f;
        /// <summary>
        /// Metres; OnDrink compares squared distances against Radius * Radius.
        /// </summary>
        internal const float Radius = 16f;
        private const string Drink = "ZVC_Potion18";
        private const string Answer = "ZVC_Skal22";
        /// <summary>
        /// Rotating start index into the Skal takes, advanced once per broadcast toast so that
        /// back-to-back toasts open on a different take.
        /// </summary>
        private static int take;

        /// <summary>
        /// Server-side map from player id to the real time of that player's last potion; entries
        /// older than 180 s are pruned only when a toast is actually sent.
        /// </summary>
        private static readonly Dictionary<long, double> lastDrink = new Dictionary<long, double>();
        /// <summary>
        /// Scratch lists reused across calls to avoid allocating; their contents are meaningful
        /// only during a single OnDrink call.
        /// </summary>
        private static readonly List<ZDO> nearby = new List<ZDO>();
        private static readonly List<ZDO> speakers = new List<ZDO>();
        private static readonly List<long> stale = new List<long>();

        internal static void Register()
        {
            // Clearing here drops cooldowns left over from a previous session before the RPCs are
            // bound again.
            lastDrink.Clear();
            take = 0;
            ZRoutedRpc.instance.Register<ZDOID, int>(Drink, OnDrink);
            ZRoutedRpc.instance.Register<ZPackage>(Answer, OnCheer);
        }

        private static bool IsPotion(ItemDrop.ItemData item) =>
            item?.m_shared != null && (Gear.Potion(item) ||
                item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Consumable && item.m_shared.m_ammoType == "mead");

        private static void Postfix(Player __instance, ItemDrop.ItemData item, bool __result)
        {
            // Only successful consumption by the local player counts, so remote players' consumes
            // seen on this machine never send a second request.
            if (__result && __instance == Player.m_localPlayer)
                Notify(__instance, item);
        }

        private static void Notify(Player player, ItemDrop.ItemData item)
        {
            // A ToastDelay of zero or less turns the feature off on both sides; the drop prefab is
            // required because its name hash is the only item identity sent to the server.
            if (!ZNet.instance || WorldRules.ToastDelay <= 0f || !IsPotion(item) || !item.m_dropPrefab)
                return;
            var prefab = item.m_dropPrefab.name.GetStableHashCode();
            // On the host the RPC is skipped, and OnDrink runs with the host's own UID, which also
            // bypasses the peer lookup below.
            if (ZNet.instance.IsServer())
            {
                OnDrink(ZNet.GetUID(), player.GetZDOID(), prefab);
                return;
            }
            ZRoutedRpc.instance.InvokeRoutedRPC(Drink, player.GetZDOID(), prefab);
        }

        private static void OnDrink(long sender, ZDOID drinker, int prefab)
        {
            if (!ZNet.instance.IsServer() || WorldRules.ToastDelay <= 0f)
                return;
            var drinkerZdo = ZDOMan.instance.GetZDO(drinker);
            // A missing health value defaults to 1, so the drinker counts as alive unless health
            // is explicitly at or below zero.
            if (drinkerZdo == null || drinkerZdo.GetOwner() != sender || drinkerZdo.GetFloat(ZDOVars.s_health, 1f) <= 0f)
                return;
            // For remote senders, the connected peer's character must be this exact ZDO, so a
            // client can only toast for its own character.
            if (sender != ZNet.GetUID())
            {
                var peer = ZNet.instance.GetPeer(sender);
                if (peer == null || peer.m_characterID != drinker)
                    return;
            }

            var playerId = drinkerZdo.GetLong(ZDOVars.s_playerID, 0L);
            var itemPrefab = ObjectDB.instance.GetItemPrefab(prefab);
            // The item is rebuilt from the prefab hash and classified again here, so the server
            // does not depend on the client's IsPotion result.
            if (playerId == 0L || !itemPrefab || !itemPrefab.TryGetComponent<ItemDrop>(out var drop) || !IsPotion(drop.m_itemData))
                return;

            var now = Time.realtimeSinceStartupAsDouble;
            // A repeat drink inside the delay refreshes the timestamp instead of keeping the old
            // one. With a 30 s delay, drinks at 0, 20 and 45 s produce a single toast at 0,
            // because 45 − 20 = 25 is still under 30.
            if (lastDrink.TryGetValue(playerId, out var last) && now - last < WorldRules.ToastDelay)
            {
                lastDrink[playerId] = now;
                return;
            }

            var origin = drinkerZdo.GetPosition();
            nearby.Clear();
            speakers.Clear();
            // Collects ZDOs from the sectors around the drinker's zone; the owner, pose and
            // distance test below narrows them down to actual speakers.
            ZDOMan.instance.FindSectorObjects(ZoneSystem.GetZone(origin), new SimulationDistance(1, 0, true), nearby, null);
            foreach (var other in nearby)
            {
                // A speaker must pass CompanionMap.Eligible, belong to this player id, not be
                // posed in a bed, and stand within Radius of the drinker.
                if (CompanionMap.Eligible(other) && other.GetLong("zsf_owner", 0L) == playerId && other.GetInt("zvc_pose", 0) != (int)RestPose.Bed
                    && (other.GetPosition() - origin).sqrMagnitude <= Radius * Radius)
                    speakers.Add(other);
            }
            // Returning before the cooldown is written means a drink with nobody nearby does not
            // start the quiet period.
            if (speakers.Count == 0)
                return;

            stale.Clear();
            foreach (var entry in lastDrink)
            {
                if (now - entry.Value > 180d)
                    stale.Add(entry.Key);
            }
            foreach (var key in stale)
                lastDrink.Remove(key);
            lastDrink[playerId] = now;

            // Both counters start from the shared take and advance separately by body model. With
            // 4 takes and take = 2, speakers male, male, female get takes 2, 3, 2, and the shared
            // take moves on to 3.
            var maleTake = take;
            var femaleTake = take;
            var takes = Voices.Takes(Line.Skal);
            take = (take + 1) % takes;

            var packet = new ZPackage();
            // The packet holds the long network-time ticks for 0.18 s from now, an int count, and
            // then a ZDOID and an int take per speaker; OnCheer expects exactly 16 bytes per
            // entry.
            packet.Write(ZNet.instance.GetTime().AddSeconds(0.18).Ticks);
            packet.Write(speakers.Count);
            foreach (var speaker in speakers)
            {
                packet.Write(speaker.m_uid);
                packet.Write((Companion.BodyModel(speaker) != 1 ? maleTake++ : femaleTake++) % takes);
            }
            // Target 0 sends the packet to every peer, and on the host it also runs locally.
            ZRoutedRpc.instance.InvokeRoutedRPC(0L, Answer, packet);
        }

        /// <summary>
        /// Splits a loudness budget of 1.6 across voices, capped at 1: one or two voices get 1 and
        /// 0.8, four get 0.4, and a count of zero is treated as one.
        /// </summary>
        internal static float PerVoiceGain(int count) => Mathf.Min(1f, 1.6f / Mathf.Max(1, count));

        private static void OnCheer(long sender, ZPackage packet)
        {
            if (!ZNet.instance || !Player.m_localPlayer || !AudioMan.instance)
                return;
            // On the host, the server is the host's own UID; a client with no server peer gets
            // null and rejects every sender.
            var server = ZNet.instance.IsServer() ? ZNet.GetUID() : ZNet.instance.GetServerPeer()?.m_uid;
            if (sender != server)
                return;
            var listener = AudioMan.instance.GetActiveAudioListener();
            if (!listener)
                return;

            // A packet that ends early throws EndOfStreamException, which is caught below so the
            // cheer is simply dropped.
            try
            {
                var at = packet.ReadLong();
                var count = packet.ReadInt();
                var remaining = packet.Size() - packet.GetPos();
                // The count must match the remaining bytes at 16 per entry; any mismatch discards
                // the whole packet before anything is played.
                if (count < 1 || remaining % 16 != 0 || count != remaining / 16)
                    return;

                var voices = new List<(Companion companion, int take)>();
                Companion nearest = null;
                var nearestDistance = float.PositiveInfinity;
                for (var n = 0; n < count; n++)
                {
                    var instance = ZNetScene.instance.FindInstance(packet.ReadZDOID());
                    var takeIndex = packet.ReadInt();
                    // An out-of-range take aborts the entire packet, including voices already
                    // collected.
                    if (takeIndex < 0 || takeIndex >= Voices.Takes(Line.Skal))
                        return;
                    // Companions that are not loaded here, are spirits, are pending death or are
                    // dead stay silent.
                    if (instance && instance.TryGetComponent<Companion>(out var singer) && !singer.Spirit && !singer.PendingDeath && !singer.IsDead())
                    {
                        var distance = (singer.GetHeadPoint() - listener.transform.position).sqrMagnitude;
                        // 1024 is 32 m squared, measured from the head point to this client's
                        // listener.
                        if (distance > 1024f)
                            continue;
                        voices.Add((singer, takeIndex));
                        // The single nearest singer is flagged to Cheer, separately from the
                        // others.
                        if (distance < nearestDistance)
                        {
                            nearestDistance = distance;
                            nearest = singer;
                        }
                    }
                }

                // Ticks are 100 ns, so dividing by 1e7 gives seconds until the scheduled time; a
                // packet more than 2 s late is dropped.
                var lead = (at - ZNet.instance.GetTime().Ticks) / 1e7;
                if (lead < -2d)
                    return;
                // The lead is clamped to between 0.05 and 0.22 s on the DSP clock. A lead of 0.18
                // stays 0.18, a negative lead becomes 0.05, and 0.5 becomes 0.22.
                var start = AudioSettings.dspTime + Math.Max(0.05, Math.Min(0.22, lead));
                var gain = PerVoiceGain(voices.Count);
                foreach (var voice in voices)
                    voice.companion.Cheer(voice.take, listener, start, gain, voice.companion == nearest, at);
            }
            catch (EndOfStreamException)
            {
            }
        }

        /// <summary>
        /// A successful primary attack while holding a cup counts as drinking, with the drink taken
        /// from what FindAmmo returns for that cup.
        /// </summary>
        [HarmonyPatch(typeof(Humanoid), "StartAttack")]
        private static class RaiseCup
        {
            /// <summary>
            /// Delegate bound to Attack.FindAmmo through AccessTools, called with the attacker and
            /// the weapon.
            /// </summary>
            private static readonly Func<Humanoid, ItemDrop.ItemData, ItemDrop.ItemData> FindDrink =
                AccessTools.MethodDelegate<Func<Humanoid, ItemDrop.ItemData, ItemDrop.ItemData>>(
                    AccessTools.Method(typeof(Attack), "FindAmmo"));

            private static void Postfix(Humanoid __instance, bool __result, bool secondaryAttack)
            {
                // Secondary attacks, failed attacks and anyone but the local player are ignored.
                if (!__result || secondaryAttack || !(__instance is Player player) || player != Player.m_localPlayer)
                    return;
                var weapon = player.GetCurrentWeapon();
                if (TankardSongs.IsCup(weapon))
                    Notify(player, FindDrink(player, weapon));
            }
        }
    }
}
