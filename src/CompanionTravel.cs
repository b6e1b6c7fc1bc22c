using System.Collections.Generic;
using System;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace Ellavex.SagaCompanions
{
    // Client-visible travel state lives in companion ZDOs so remote players
    // agree about who is boarded. Seat reservations live in the anchor owner's
    // process because only that host may move child seats.
    internal static class CompanionTravel
    {
        /// <summary>
        /// A short-lived hold on one seat of an anchor. Its position is kept in the anchor's local
        /// space so it stays valid when a ship moves.
        /// </summary>
        private sealed class Reservation
        {
            internal ZDOID Npc;
            internal ZDOID Anchor;
            internal Vector3 Local;
            internal int Slot;
            internal float Until;
        }

        private static readonly List<Reservation> reservations = new List<Reservation>();
        /// <summary>
        /// UTC ticks taken when the local player lay down in a bed. Zero means no night is in
        /// progress.
        /// </summary>
        private static long night;
        private static readonly List<ZDOID> sleepers = new List<ZDOID>();
        internal const string AnchorKey = "zvc_furniture";
        internal const string ShipKey = "zvc_leaderShip";
        private const string SittingKey = "zvc_leaderChair";
        private static float nextPublish;

        internal static void Register()
        {
            reservations.Clear();
            sleepers.Clear();
            night = 0L;
            nextPublish = 0f;
            PortalEscort.Register();
            ZRoutedRpc.instance.Register<ZDOID, ZDOID, int>("ZVC_TakeSeat", Reserve);
        }

        // Prefer attachment from the server's zsync, falling back to the boat
        // that is actively controlling the player if the transform is unavailable.
        internal static Ship Vessel(Player player)
        {
            if (!player) return null;
            if (player != Player.m_localPlayer)
            {
                // Remote players are read from what their owner published through Publish.
                ZDO data = CompanionBeds.Data(player);
                GameObject found = data == null ? null : ZNetScene.instance.FindInstance(data.GetZDOID(ShipKey));
                return found ? found.GetComponent<Ship>() : null;
            }
            var attach = player.GetAttachPoint();
            var seated = attach ? attach.GetComponentInParent<Ship>() : null;
            if (seated) return seated;
            return player.GetControlledShip() ?? player.GetStandingOnShip();
        }

        internal static bool Sitting(Player p)
        {
            if (!p || p.IsDead() || p.IsTeleporting()) return false;
            // Remote players use the flag their owner publishes.
            if (p != Player.m_localPlayer) return CompanionBeds.Data(p)?.GetBool(SittingKey, false) == true;
            var attach = p.GetAttachPoint();
            // A ship seat or a bed does not count as sitting on a chair.
            return attach && !p.InBed() && !attach.GetComponentInParent<Ship>() &&
                attach.GetComponentInParent<Chair>();
        }

        internal static void Publish()
        {
            Player p = Player.m_localPlayer;
            if (!p || !ZNetScene.instance || Time.unscaledTime < nextPublish) return;
            // Publishing is limited to four times a second, and only the owner of the player ZDO
            // writes.
            nextPublish = Time.unscaledTime + 0.25f;
            ZDO data = CompanionBeds.Data(p);
            if (data == null || !data.IsOwner()) return;
            bool sitting = Sitting(p);
            // Comparing first avoids rewriting the ZDO every quarter second.
            if (data.GetBool(SittingKey, false) != sitting) data.Set(SittingKey, sitting);
            // None when the player is on no ship.
            ZDOID vessel = CompanionBeds.Data(Vessel(p))?.m_uid ?? ZDOID.None;
            if (data.GetZDOID(ShipKey) != vessel) data.Set(ShipKey, vessel);
        }

        internal static void Request(Companion npc, ZNetView anchor, RestPose pose)
        {
            // An anchor with no owner has no one to route the booking to.
            if (!anchor || !anchor.IsValid() || !anchor.GetZDO().HasOwner()) return;
            long owner = anchor.GetZDO().GetOwner();
            if (anchor.IsOwner()) Reserve(ZNet.GetUID(), npc.GetZDOID(), anchor.GetZDO().m_uid, (int)pose);
            else ZRoutedRpc.instance.InvokeRoutedRPC(owner, "ZVC_TakeSeat", npc.GetZDOID(), anchor.GetZDO().m_uid, (int)pose);
        }

        private static void Reserve(long sender, ZDOID npcId, ZDOID anchorId, int raw)
        {
            ZNetScene scene = ZNetScene.instance;
            GameObject npcObject = scene.FindInstance(npcId), anchorObject = scene.FindInstance(anchorId);
            Companion npc;
            // Both the companion and the anchor must be instantiated in this process.
            if (!npcObject || !anchorObject || !npcObject.TryGetComponent(out npc)) return;
            ZNetView anchor = CompanionBeds.View(anchorObject.transform);
            ZDO data = npc.Data; RestPose pose = (RestPose)raw;
            bool camp = Companion.IsCampPose(pose);
            // Only a follower may book a travel seat, and only a recruit that is
            // not following may book a camp seat.
            if (data == null || data.GetOwner() != sender || !anchor ||
                !anchor.IsOwner() || (camp ? npc.Following : !npc.Following) || npc.Spirit || npc.PendingDeath || npc.Pose != RestPose.None) return;
            Player leader = npc.ActiveLeader();
            if (!camp && !leader) return;
            if (camp)
            {
                if (!npc.CampSeatAllowed(anchor, pose)) return;
            }
            else if (pose == RestPose.Ship)
            {
                Ship destination = anchor.GetComponent<Ship>();
                // The leader must be aboard, either by the boat's own check or by the ship they
                // published.
                if (!WorldRules.Boarding || !destination || (!destination.IsPlayerInBoat(leader) && Vessel(leader) != destination)) return;
            }
            else if (pose == RestPose.SocialChair)
            {
                if (!Sitting(leader) || Vector3.Distance(leader.transform.position, anchor.transform.position) > 10f) return;
            }
            else if (pose != RestPose.Chair && pose != RestPose.Bed ||
                !npc.RestingTonight || Vector3.Distance(leader.transform.position, anchor.transform.position) > 14f) return;
            // Residential travel may expand to a modestly larger morning/evening
            // commute than ordinary following. A remote group still never travels far.
            float residentialLeash = Mathf.Max(14f, WorldRules.Follow + 6f);
            if (!camp && Vector3.Distance(leader.transform.position, npc.transform.position) > residentialLeash) return;
            // Expired holds are pruned, and this companion's earlier hold is dropped, so each
            // companion holds at most one.
            reservations.RemoveAll(r => r.Until <= Time.unscaledTime || r.Npc == npcId);
            string key = anchor.GetZDO().GetString(AnchorKey, "");
            // The first booking gives the anchor a persistent 32-hex-digit key. SeatedAt matches
            // on it, so it must not change afterwards.
            if (key.Length == 0)
            {
                key = Guid.NewGuid().ToString("N");
                anchor.GetZDO().Set(AnchorKey, key);
            }
            var seats = PassengerSeats.On(anchor, pose, npc).AsEnumerable();
            // Camp and social seats go nearest first. Travel seats keep the order PassengerSeats
            // gives.
            if (camp || pose == RestPose.SocialChair) seats = seats.OrderBy(s => (s.Position - npc.transform.position).sqrMagnitude);
            foreach (PassengerSeat seat in seats)
            {
                // Camp and social seats must lie within the companion's seat reach.
                if ((camp || pose == RestPose.SocialChair) && !npc.WithinSeatReach(seat.Position)) continue;
                // A camp may spill into a neighbour's free column, but only where
                // this recruit may both stand and sleep. It never leaves its guard.
                if (camp && (!npc.OnRestLevel(seat.Position) || !npc.InGuardArea(seat.Position))) continue;
                Vector3 local = anchor.transform.InverseTransformPoint(seat.Position);
                // A seat is taken if its slot is held, if a hold lies within 0.9 m of it (0.81 is
                // 0.9 squared), or if a player stands within 0.8 m.
                if (reservations.Any(r => r.Anchor == anchorId &&
                    (r.Slot == seat.Slot || (r.Local - local).sqrMagnitude < 0.81f)) ||
                    Player.GetClosestPlayer(seat.Position, 0.8f)) continue;
                if (Companion.All.Any(c => c && c != npc && c.SeatedAt(key, local))) continue;
                // The hold lasts 4 s, long enough for the companion to accept.
                reservations.Add(new Reservation { Npc = npcId, Anchor = anchorId, Local = local, Slot = seat.Slot, Until = Time.unscaledTime + 4f });
                // AcceptSeat and ZVC_SeatGranted must read these fields in this same order.
                var package = new ZPackage();
                package.Write(anchorId); package.Write(key); package.Write(raw);
                package.Write(local); package.Write(Quaternion.Inverse(anchor.transform.rotation) * seat.Rotation);
                package.Write(seat.Animation);
                // Rewinding lets the local AcceptSeat read the package from the start, as it would
                // after a real RPC.
                if (npc.Mine) { package.SetPos(0); npc.AcceptSeat(sender, package); }
                else npc.GetComponent<ZNetView>().InvokeRPC(sender, "ZVC_SeatGranted", package);
                // At most one seat is granted per request.
                break;
            }
        }

        // A chair can serve several Vikings, but a travel booking is a firmer
        // claim on that same object than an ordinary rest anchor and must count
        // as seat demand on every machine.
        internal static bool FreeChair(Chair chair, ZNetView view)
        {
            // The chair must belong to this exact view and not already be in use.
            if (!chair || !chair.m_attachPoint || CompanionBeds.View(chair) != view || chair.IsInUse()) return false;
            Vector3 world = chair.m_attachPoint.position;
            if (Player.GetClosestPlayer(world, 0.8f)) return false;
            ZDOID id = view.GetZDO().m_uid;
            foreach (Reservation r in reservations)
                if (r.Anchor == id && r.Until > Time.unscaledTime &&
                    (view.transform.TransformPoint(r.Local) - world).sqrMagnitude < 0.81f) return false;
            return true;
        }

        // Bed furniture normally needs the player nearby before its ZDO is
        // visible. A companion returning to a Viking's home may use that
        // ownerless stationary bed, while still rejecting other settlers' beds.
        internal static ZNetView Furnishing(Companion npc, Player leader, bool findBed)
        {
            Vector3 ignored;
            return Furnishing(npc, leader, findBed, false, out ignored);
        }

        // A social target must be physically reachable for its sitting animation,
        // not merely nearby in three-dimensional space after a navigation jump.
        internal static ZNetView Furnishing(Companion npc, Player leader, bool findBed, bool social, out Vector3 seatPoint)
        {
            seatPoint = default(Vector3);
            Vector3 home = leader.transform.position;
            // A true bed remains the most powerful goal: overnight travel needs
            // its exact furniture. Benches are only an evening fallback.
            if (findBed && WorldRules.Beds)
                foreach (Bed b in UnityEngine.Object.FindObjectsByType<Bed>(
                             FindObjectsSortMode.None))
                {
                    ZDO bed = CompanionBeds.Data(b);
                    if (!CompanionBeds.CanSleepIn(npc, bed)) continue;
                    // 144 is 12 m squared. The first qualifying bed found wins, not the nearest
                    // one.
                    if ((b.GetSpawnPoint() - home).sqrMagnitude <= 144f) return CompanionBeds.View(b);
                }
            // The nearest free chair near the leader and out of boats wins; a
            // social seat must also be reachable.
            float bestDistance = social ? 81f : 144f;
            ZNetView selected = null;
            foreach (Chair c in UnityEngine.Object.FindObjectsByType<Chair>(
                         FindObjectsSortMode.None))
            {
                if (!c.m_attachPoint || c.gameObject.GetComponentInParent<Ship>()) continue;
                Vector3 p = c.m_attachPoint.position;
                float distance = (p - home).sqrMagnitude;
                // Chairs more than 3 m above or below the leader are skipped.
                if (distance >= bestDistance || Mathf.Abs(p.y - home.y) > 3f) continue;
                ZNetView view = CompanionBeds.View(c);
                if (!view || !view.IsValid() || !FreeChair(c, view)) continue;
                if (social && !npc.Brain.CanApproachSeat(p)) continue;
                selected = view;
                bestDistance = distance;
                seatPoint = p;
            }
            return selected;
        }

        // Capture nearby following Vikings only on an actual in-bed transition.
        [HarmonyPatch(typeof(Player), "SetSleeping")]
        private static class Sleep
        {
            private static void Prefix(Player __instance, out bool __state)
            {
                // The sleep state before the call, so Postfix can tell whether it actually
                // changed.
                __state = __instance.IsSleeping();
            }

            private static void Postfix(Player __instance, bool sleep, bool __state)
            {
                // Only the local player's real sleep transitions are handled.
                if (__instance != Player.m_localPlayer || __state == sleep) return;
                if (sleep)
                {
                    // State is reset before the bed check, so sleeping outside a bed leaves night
                    // at zero and notifies no one.
                    night = 0L;
                    sleepers.Clear();
                    if (!__instance.InBed()) return;
                    night = DateTime.UtcNow.Ticks;
                    foreach (Companion c in Companion.All)
                        if (c && c.Following && c.LeaderId == __instance.GetPlayerID() &&
                            !c.Spirit && !c.PendingDeath &&
                            (c.transform.position - __instance.transform.position).sqrMagnitude <=
                                Mathf.Pow(Mathf.Max(12f, WorldRules.Follow + 4f), 2f)) sleepers.Add(c.GetZDOID());
                }
                if (night == 0L) return;
                // Waking notifies the same companions captured at bedtime, even if they have since
                // moved.
                foreach (ZDOID id in sleepers)
                {
                    GameObject instance = ZNetScene.instance.FindInstance(id);
                    Companion c;
                    if (instance && instance.TryGetComponent(out c)) c.NotifySleep(__instance, night, sleep);
                }
                // Cleared only after the wake notice has gone out.
                if (!sleep) { night = 0L; sleepers.Clear(); }
            }
        }
    }
}
