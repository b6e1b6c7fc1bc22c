/*
 * Runs the offering flow that revives fallen companion spirits, either from the list at the stones
 * or directly from a spirit in conversation. Open or OpenGhost starts the flow, and Tick then
 * polls each frame. Near the stones, Tick asks the server for the list every 2 s and ReadList
 * fills Entries. Away from them, a non-patron Check tells the client whether a guest may pay.
 * Select and OfferHere go through BeginOffer and Request to the server's ApplyOrder, which checks
 * the order, books the spirit and moves or hands it over. When Reply reports acceptance, Tick
 * claims control of the spirit and sends Confirm, and the Confirm reply performs the revival.
 * Every request carries ticket, so replies sent before a Close are ignored. ExpireOffers on the
 * server undoes bookings that ran out.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Ellavex.SagaCompanions
{
    internal static class SpiritShrine
    {
        internal static readonly List<Entry> Entries = new List<Entry>();
        /// <summary>
        /// Server-only record of active bookings, kept so that ExpireOffers can put a spirit back
        /// where it was.
        /// </summary>
        private static readonly List<Reservation> reservations = new List<Reservation>();
        /// <summary>
        /// Per-sender deadline that rate-limits SendList.
        /// </summary>
        private static readonly Dictionary<long, float> nextList = new Dictionary<long, float>();
        private static StartStone slab; private static Companion conversation; private static Entry pending;
        private static string notice; private static float nextRefresh, expires, nextClaim, checkReservations;
        /// <summary>
        /// Incremented by Close and echoed in every request, so ReadList and Reply can drop answers
        /// that belong to an earlier session.
        /// </summary>
        private static int ticket;
        private static bool received, guestAllowed, accepted, confirming;
        private const string Roster = "ZVC_FallenList50", ListReply = "ZVC_FallenReply50", Order = "ZVC_FallenOrder50", Answer = "ZVC_FallenAnswer50";
        internal static string Title { get { return Plugin.Text("Les compagnons défunts", "Fallen companions"); } }
        internal static string Empty { get { return Plugin.Text("Aucun compagnon ne peut recevoir ton offrande.", "No companions await your offering."); } }
        internal const float Width = 560f;
        /// <summary>
        /// Grows by one 38-high row per entry, with room for at least one row, and adds 32 when a
        /// notice shows: no entries and no notice give 162; three entries with a notice give 270.
        /// </summary>
        internal static float PanelHeight { get { return 124f + Math.Max(1, Entries.Count) * 38f + (string.IsNullOrEmpty(notice) ? 0f : 32f); } }
        /// <summary>
        /// The patron may always offer; anyone else only in the current conversation, and only
        /// after the server has answered a Check with true.
        /// </summary>
        internal static bool CanOffer(Companion c, Player p) { return (bool)c && (bool)p && (c.Patron == p.GetPlayerID() || c == conversation && guestAllowed); }
        /// <summary>
        /// On a client without a server peer this is 0, so every host check fails.
        /// </summary>
        private static long Host { get { return ZNet.instance.IsServer() ? ZNet.GetUID() : (ZNet.instance.GetServerPeer()?.m_uid ?? 0); } }
        /// <summary>
        /// Within 6.5 horizontally and under 6 vertically of the stones centre; false when no
        /// stones exist.
        /// </summary>
        internal static bool NearCentre(Vector3 pos) { Vector3 c; return Companion.Stones(out c) && Utils.DistanceXZ(c, pos) <= 6.5f && Mathf.Abs(pos.y - c.y) < 6f; }
        internal static bool InReach(Player p) { return (bool)slab && (bool)p && !p.IsDead() && !p.IsTeleporting() && NearCentre(p.transform.position); }
        /// <summary>
        /// Resets all shrine state and then binds the four RPC names to their handlers.
        /// </summary>
        internal static void Register()
        {
            Close(); reservations.Clear(); nextList.Clear(); checkReservations = 0f;
            ZRoutedRpc r = ZRoutedRpc.instance;
            r.Register<ZDOID, int>(Roster, SendList);
            r.Register<ZPackage>(ListReply, ReadList);
            r.Register<ZPackage>(Order, ApplyOrder);
            r.Register<int, int, bool>(Answer, Reply);
        }
        /// <summary>
        /// Incrementing ticket makes any list or reply still in transit stale.
        /// </summary>
        internal static void Close() { ++ticket; slab = null; conversation = null; pending = null; guestAllowed = received = accepted = confirming = false; notice = ""; Entries.Clear(); }
        internal static void OpenGhost(Companion c) { conversation = c; nextRefresh = nextClaim = 0f; Tick(Player.m_localPlayer); }
        internal static void Open(StartStone stone) { slab = stone; nextRefresh = 0f; nextClaim = 0f; Tick(Player.m_localPlayer); }

        internal static void Tick(Player p)
        {
            bool near = InReach(p);
            // Needs either being in reach of the open slab or a conversation with a spirit that
            // can still talk.
            if (!near && (!(bool)conversation || !conversation.Spirit || !conversation.CanTalk(p))) return;
            if (Time.unscaledTime >= nextRefresh)
            {
                nextRefresh = Time.unscaledTime + 2f;
                if (near)
                {
                    // The host answers itself directly instead of routing an RPC to its own id.
                    if (ZNet.instance.IsServer()) SendList(Host, p.GetZDOID(), ticket);
                    else ZRoutedRpc.instance.InvokeRoutedRPC(Host, Roster, p.GetZDOID(), ticket);
                }
                else if (pending == null && conversation.Patron != p.GetPlayerID())
                    Request(p, conversation.GetZDOID(), conversation.Data.GetString("zvc_fall"), Action.Check, 0);
            }
            // From here on Tick drives an offer in progress: time out, wait for acceptance, then
            // take ownership of the spirit and confirm.
            if (pending == null) return;
            if (Time.unscaledTime > expires) { Finish(Plugin.Text("L’esprit s’est éloigné. Essaie de nouveau.", "The spirit has drifted away. Try again.")); return; }
            if (!accepted) return;
            GameObject g = ZNetScene.instance.FindInstance(pending.Id);
            // Waits until the spirit's instance is loaded, still a spirit of the same fall, and
            // able to talk.
            if (!(bool)g || !g.TryGetComponent(out Companion c) || c.Data == null || !c.Spirit || c.Data.GetString("zvc_fall") != pending.Fall || !c.CanTalk(p)) return;
            if (!c.Mine)
            {
                // Asks for control every 0.5 until this client owns the spirit.
                if (Time.unscaledTime >= nextClaim) { nextClaim = Time.unscaledTime + .5f; c.AskControl(p); }
                return;
            }
            // confirming makes sure Confirm is sent only once per offer.
            if (confirming || !c.HoldDialogue(p) || c.AwaitingBed) return;
            // Gives up if the price shown to the player no longer matches the spirit's current
            // cost.
            if (c.RevivalCost != pending.Price) { Finish(Plugin.Text("L’offrande a changé. Consulte la dalle de nouveau.", "The offering has changed. Check the stone again.")); return; }
            confirming = true;
            Request(p, pending.Id, pending.Fall, Action.Confirm, pending.Price);
        }
        /// <summary>
        /// Holds the local player's id and the player id of each ready peer. A peer whose character
        /// ZDO cannot be found adds 0.
        /// </summary>
        internal static HashSet<long> OnlinePatrons()
        {
            var online = new HashSet<long>();
            if (Player.m_localPlayer) online.Add(Player.m_localPlayer.GetPlayerID());
            foreach (ZNetPeer peer in ZNet.instance.GetPeers())
                if (peer.IsReady()) online.Add(ZDOMan.instance.GetZDO(peer.m_characterID)?.GetLong(ZDOVars.s_playerID) ?? 0);
            return online;
        }
        /// <summary>
        /// Patron 5 paying gives true. Payer 7 with online {7} gives true. With {5,7} or {0,7} it
        /// gives false: a patron who is online, or a peer who could not be resolved, blocks others
        /// from paying.
        /// </summary>
        internal static bool MayPay(long patron, long payer, HashSet<long> online) { return patron != 0 && payer != 0 && (patron == payer || !online.Contains(patron) && !online.Contains(0)); }
        /// <summary>
        /// Server side of the list request: the sender's player must be near the stones and may ask
        /// at most once every 0.35.
        /// </summary>
        private static void SendList(long sender, ZDOID player, int serial)
        {
            if (!ZNet.instance.IsServer()) return;
            ZDO pd = CompanionBeds.PlayerData(sender, player); if (pd == null || !NearCentre(pd.GetPosition())) return;
            if (nextList.TryGetValue(sender, out float stamp) && Time.unscaledTime < stamp) return; nextList[sender] = Time.unscaledTime + .35f;
            var o = new ZPackage(); o.Write(serial);
            HashSet<long> online = OnlinePatrons(); long payer = pd.GetLong(ZDOVars.s_playerID);
            // Each matching companion adds five fields after the serial, in the order ReadList
            // reads them. Spirits already set to revive are left out.
            foreach (ZDO z in CompanionMap.Fallen()) if (MayPay(z.GetLong("zsf_owner"), payer, online) && !CompanionBeds.WillRevive(z))
            {
                o.Write(z.m_uid); o.Write(z.GetString("zvc_fall")); o.Write(Companion.StoredName(z)); o.Write(z.GetLong("zsf_namedBy")); o.Write(z.GetInt("zvc_birthBiome"));
            }
            // For the host the package is rewound and read locally.
            if (sender == Host) { o.SetPos(0); ReadList(sender, o); } else ZRoutedRpc.instance.InvokeRoutedRPC(sender, ListReply, o);
        }
        private static void ReadList(long sender, ZPackage wire)
        {
            // Drops lists from anyone but the host, lists that arrive after the slab closed, and
            // lists from an older ticket.
            if (sender != Host || !(bool)slab || wire.ReadInt() != ticket) return;
            Entries.Clear();
            while (wire.GetPos() < wire.Size())
            {
                var e = new Entry { Id = wire.ReadZDOID(), Fall = wire.ReadString() };
                string raw = wire.ReadString(); long chooser = wire.ReadLong();
                // Names given by a player are filtered as user content; a chooser of 0 keeps the
                // raw name.
                e.Name = chooser == 0 ? raw : CensorShittyWords.FilterUGC(raw, UGCType.CharacterName, chooser);
                e.Origin = (Heightmap.Biome)wire.ReadInt(); e.Price = RecallPrices.For(e.Origin);
                // A biome not found in Regions gives -1, which is clamped to 0 and so shows the
                // first region's name.
                string region = CampRules.BiomeName(Math.Max(0, Array.IndexOf(CampRules.Regions, e.Origin)));
                e.Label = string.Format(Plugin.Text("{0} · {1} · {2} piastres", "{0} · {1} · {2} coins"), e.Name, region, e.Price);
                Entries.Add(e);
            }
            Entries.Sort((a, b) => string.Compare(a.Name, b.Name, StringComparison.CurrentCulture));
            received = true;
        }
        internal static float ContentWidth(GUIStyle style)
        {
            // Starts from the empty text, or the notice when entries exist, and widens to the
            // longest label, rounded up.
            var content = new GUIContent(Entries.Count == 0 ? Empty : notice); float width = style.CalcSize(content).x;
            foreach (Entry e in Entries) { content.text = e.Label; width = Mathf.Max(width, style.CalcSize(content).x); }
            return Mathf.Ceil(width);
        }
        internal static void Draw(Player p)
        {
            if (!received) GUILayout.Label(Plugin.Text("Un instant…", "One moment…"));
            else if (Entries.Count == 0) GUILayout.Label(Empty);
            // Entry buttons are disabled while an offer is pending.
            GUI.enabled = pending == null;
            foreach (Entry e in Entries) if (GUILayout.Button(e.Label, GUILayout.MinHeight(32))) Select(p, e);
            GUI.enabled = true;
            if (!string.IsNullOrEmpty(notice)) GUILayout.Label(notice);
        }
        internal static void Select(Player p, Entry e)
        {
            // The entry must still be in the current list, since a refresh replaces the list every
            // few seconds.
            if (!InReach(p) || pending != null || !Entries.Contains(e)) return;
            if (!Companion.CanPay(p, e.Price)) { notice = Plugin.Text("Tu n'as pas assez de piastres.", "You need more coins."); return; }
            BeginOffer(p, e, Action.Offer);
        }
        internal static string OfferHere(Companion c, Player p)
        {
            if (c != conversation || !CanOffer(c, p)) return Unavailable();
            if (!Companion.CanPay(p, c.RevivalCost)) return Plugin.Text("Tu n'as pas assez de piastres.", "You need more coins.");
            // Builds a one-off entry from the spirit in conversation. While another offer is
            // pending it only reports the wait.
            if (pending == null) BeginOffer(p, new Entry { Id = c.GetZDOID(), Fall = c.Data.GetString("zvc_fall"), Price = c.RevivalCost }, Action.Direct);
            return Plugin.Text("Un instant…", "One moment…");
        }
        /// <summary>
        /// Resets the acceptance flags and sets a 20 s client deadline, shorter than the server's
        /// 23 s booking.
        /// </summary>
        private static void BeginOffer(Player p, Entry e, Action where) { pending = e; accepted = confirming = false; expires = Time.unscaledTime + 20f; nextClaim = 0f; notice = Plugin.Text("Un instant…", "One moment…"); Request(p, e.Id, e.Fall, where, e.Price); }
        internal static void ChangeHaunt(Player p, Companion c, bool grave)
        {
            if (c.Patron != p.GetPlayerID()) return;
            // A client that owns the spirit gives the ZDO back to the host and pushes it, so the
            // server can write the move.
            if (!ZNet.instance.IsServer() && c.Mine)
            {
                c.EndDialogue(); c.Data.SetOwner(Host); ZDOMan.instance.ForceSendZDO(Host, c.GetZDOID());
            }
            Request(p, c.GetZDOID(), c.Data.GetString("zvc_fall"), grave ? Action.Grave : Action.Stones, 0);
        }
        /// <summary>
        /// Write order must match ApplyOrder's reads: requester, spirit, fall, action, price,
        /// ticket.
        /// </summary>
        private static void Request(Player p, ZDOID id, string death, Action action, int price)
        {
            var wire = new ZPackage(); wire.Write(p.GetZDOID()); wire.Write(id); wire.Write(death); wire.Write((int)action); wire.Write(price); wire.Write(ticket);
            if (ZNet.instance.IsServer()) { wire.SetPos(0); ApplyOrder(Host, wire); }
            else ZRoutedRpc.instance.InvokeRoutedRPC(Host, Order, wire);
        }
        private static void Respond(long sender, int serial, Action action, bool ok)
        {
            if (sender == Host) Reply(Host, serial, (int)action, ok);
            else ZRoutedRpc.instance.InvokeRoutedRPC(sender, Answer, serial, (int)action, ok);
        }
        private static void ApplyOrder(long sender, ZPackage wire)
        {
            // Packages over 256 bytes are rejected before any read.
            if (!ZNet.instance.IsServer() || wire.Size() > 256) return;
            ZDO pd = CompanionBeds.PlayerData(sender, wire.ReadZDOID()), z = ZDOMan.instance.GetZDO(wire.ReadZDOID());
            string fall = wire.ReadString(); Action action = (Action)wire.ReadInt(); int price = wire.ReadInt(); int serial = wire.ReadInt();
            // Any failed check still answers, with the same serial and action, so the client can
            // finish.
            if (pd == null || z == null || z.GetPrefab() != "Ellavex_SagaCompanion".GetStableHashCode() || !z.GetBool("zsf_spirit") || z.GetString("zvc_fall") != fall || !Companion.Stones(out Vector3 hall) || CompanionBeds.WillRevive(z)) { Respond(sender, serial, action, false); return; }
            long payer = pd.GetLong(ZDOVars.s_playerID), owner = z.GetLong("zsf_owner"), now = ZNet.instance.GetTime().Ticks;
            // Near means within 6 units (squared distance 36).
            bool near = (pd.GetPosition() - z.GetPosition()).sqrMagnitude <= 36;
            Reservation booking = reservations.Find(b => b.Id == z.m_uid && b.Fall == fall && b.Until > now);
            bool taken = booking != null || z.GetLong("zvc_shrineOffer50") > now;
            // A free spirit, or one booked by the same payer; an in-memory booking must also come
            // from the same peer.
            bool permitted = MayPay(owner, payer, OnlinePatrons()) && (!taken || (booking != null ? booking.Payer == payer && booking.Peer == sender : z.GetLong("zvc_offeringPlayer50") == payer));
            if (action == Action.Check) { Respond(sender, serial, action, near && permitted); return; }
            // Confirm additionally needs a booking, the sender owning the ZDO, and a price equal
            // to the price computed on the server.
            if (action == Action.Confirm) { Respond(sender, serial, action, near && permitted && booking != null && z.GetOwner() == sender && price == RecallPrices.For((Heightmap.Biome)z.GetInt("zvc_birthBiome"))); return; }
            Vector3 target;
            if (action == Action.Offer || action == Action.Direct)
            {
                bool moved = action == Action.Offer;
                if (!permitted || (moved ? !NearCentre(pd.GetPosition()) : !near) || price != RecallPrices.For((Heightmap.Biome)z.GetInt("zvc_birthBiome"))) { Respond(sender, serial, action, false); return; }
                // Offer brings the spirit to a point 1.2 along world forward and 0.15 up from the
                // player; Direct keeps it in place.
                target = moved ? pd.GetPosition() + Vector3.up * .15f + Vector3.forward * 1.2f : z.GetPosition();
                // Made once per spirit and fall, remembering the old haunt and grave position for
                // rollback.
                if (booking == null) { booking = new Reservation { Id = z.m_uid, Fall = fall, Payer = payer, Peer = sender, Moved = moved, AtGrave = z.GetBool("zvc_hauntsGrave50"), Grave = z.GetVec3("zsf_fallPos", z.GetPosition()) }; reservations.Add(booking); }
                booking.Until = ZNet.instance.GetTime().AddSeconds(23).Ticks;
                // The server takes ownership before writing the offer fields.
                z.SetOwner(ZDOMan.GetSessionID()); z.Set("zvc_offeringPlayer50", payer); z.Set("zvc_offeringMoved50", moved); z.Set("zvc_shrineOffer50", booking.Until);
                z.Set("zsf_leasePeer", sender); z.Set("zsf_leaseEnd", ZNet.instance.GetTime().AddSeconds(5).Ticks);
                // Direct hands the ZDO to the requester without moving the spirit and returns
                // early.
                if (!moved) { z.SetOwner(sender); ZDOMan.instance.ForceSendZDO(z.m_uid); if (sender != Host) ZDOMan.instance.ForceSendZDO(sender, z.m_uid); Respond(sender, serial, action, true); return; }
            }
            else
            {
                // Grave and Stones are for the owner only, on a free spirit, and must change the
                // haunt: asking for Grave while already at the grave fails.
                if (owner != payer || taken || !near || (action != Action.Grave && action != Action.Stones) || (action == Action.Grave) == z.GetBool("zvc_hauntsGrave50"))
                { Respond(sender, serial, action, false); return; }
                target = hall + Vector3.forward * 5f + Vector3.up * .2f;
                if (action == Action.Grave)
                {
                    ZDO site = CompanionGrave.FindFor(z);
                    // With no grave site found, the spirit is marked graveGone and the request
                    // fails.
                    if (site == null) { z.SetOwner(ZDOMan.GetSessionID()); z.Set("zvc_graveGone50", true); ZDOMan.instance.ForceSendZDO(z.m_uid); Respond(sender, serial, action, false); return; }
                    z.SetOwner(ZDOMan.GetSessionID());
                    z.Set("zvc_lastGrave50", site.m_uid);
                    target = site.GetPosition();
                    // The fall position moves to the grave, and the spirit stands 1.3 to its side.
                    z.Set("zsf_fallPos", target); target += Vector3.right * 1.3f;
                }
                z.SetOwner(ZDOMan.GetSessionID()); z.Set("zvc_hauntsGrave50", action == Action.Grave); z.Set("zsf_atStones", action == Action.Stones); z.Set("zvc_shrineOffer50", 0L); z.Set("zsf_leaseEnd", 0L);
            }
            Companion.RelocateSpirit(z, target);
            // Only Offer passes the relocated spirit to the requester; Grave and Stones leave it
            // with the server.
            if (action == Action.Offer) z.SetOwner(sender);
            if (sender != Host) ZDOMan.instance.ForceSendZDO(sender, z.m_uid);
            Respond(sender, serial, action, true);
        }
        /// <summary>
        /// Runs once a second on the server and walks backwards, so RemoveAt keeps the indices
        /// valid.
        /// </summary>
        internal static void ExpireOffers()
        {
            if (reservations.Count == 0 || Time.unscaledTime < checkReservations || !ZNet.instance || !ZNet.instance.IsServer()) return;
            checkReservations = Time.unscaledTime + 1f;
            for (int i = reservations.Count - 1; i >= 0; --i)
            {
                Reservation booking = reservations[i];
                ZDO z = ZDOMan.instance.GetZDO(booking.Id);
                bool live = z != null && z.GetBool("zsf_spirit") && z.GetString("zvc_fall") == booking.Fall;
                if (live && booking.Until > ZNet.instance.GetTime().Ticks) continue; reservations.RemoveAt(i);
                // Clears the spirit's fields only if it still exists and no other booking holds
                // it.
                if (live && !reservations.Exists(b => b.Id == booking.Id && b.Fall == booking.Fall) && Companion.Stones(out Vector3 hall))
                {
                    z.SetOwner(ZDOMan.GetSessionID()); z.Set("zvc_shrineOffer50", 0L); z.Set("zvc_offeringPlayer50", 0L);
                    // A Direct booking only pushes the cleared ZDO; an Offer booking also restores
                    // the haunt and moves the spirit back.
                    if (!booking.Moved) ZDOMan.instance.ForceSendZDO(z.m_uid);
                    else { z.Set("zvc_hauntsGrave50", booking.AtGrave); z.Set("zsf_atStones", !booking.AtGrave);
                        Companion.RelocateSpirit(z, booking.AtGrave ? booking.Grave : hall + Vector3.forward * 5f); }
                }
            }
        }
        private static string Unavailable() { return Plugin.Text("L’esprit ne peut pas répondre à cet appel.", "The spirit cannot answer this call."); }
        /// <summary>
        /// Resetting nextRefresh makes Tick ask for a new list on the next frame.
        /// </summary>
        private static void Finish(string result)
        {
            pending = null; accepted = confirming = false; notice = result; nextRefresh = 0f;
            if ((bool)conversation) Dialogue.SpiritNotice(conversation, result);
        }
        private static void Reply(long sender, int serial, int kind, bool ok)
        {
            // Answers that are not from the host, or carry an old ticket, are ignored.
            if (sender != Host || serial != ticket) return;
            if (kind == (int)Action.Check) { guestAllowed = ok; return; }
            if (!ok) { Finish(Unavailable()); return; }
            // Accepted only while an offer is still pending; Tick takes over from here.
            if (kind == (int)Action.Offer || kind == (int)Action.Direct) { accepted = pending != null; return; }
            if (kind != (int)Action.Confirm || !confirming || pending == null) return;
            Player p = Player.m_localPlayer; GameObject g = ZNetScene.instance.FindInstance(pending.Id);
            // Checks again on the client that it owns the spirit, holds the dialogue, that fall
            // and price are unchanged, and that the player is at the stones or sees the spirit
            // speak.
            if (!(bool)g || !g.TryGetComponent(out Companion c) || !c.Mine || !c.HoldDialogue(p) || c.Data.GetString("zvc_fall") != pending.Fall || c.RevivalCost != pending.Price || (!InReach(p) && (c != conversation || !Dialogue.SpeechVisible(c)))) { Finish(Unavailable()); return; }
            string result = c.ReviveFor(p, true); c.EndDialogue(); Finish(result);
        }
        internal sealed class Entry { internal ZDOID Id; internal string Fall, Name, Label; internal Heightmap.Biome Origin; internal int Price; }
        private sealed class Reservation
        {
            internal ZDOID Id; internal string Fall; internal long Peer, Payer, Until; internal bool Moved, AtGrave; internal Vector3 Grave;
        }
        /// <summary>
        /// Sent over the wire as int, so the order of the members is part of the protocol.
        /// </summary>
        private enum Action { Offer, Grave, Stones, Check, Direct, Confirm }
    }
}
