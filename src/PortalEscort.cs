/*
 * Moves following companions through a portal with the local player, through an exchange between
 * the entering client, the peers that own companions, and the server. The Teleport prefix builds a
 * Passage and may ask other owners to check packs. Once every owner has answered, the client books
 * the crossing on the server, which checks the party and replies with a Permission. If the
 * crossing is permitted, the client runs the real teleport. After arrival, the UpdateTeleport
 * postfix lands companions one at a time, and the server applies and acknowledges each landing.
 * Number ties every reply to the current attempt, so replies from an older attempt are ignored.
 */
using HarmonyLib;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Ellavex.SagaCompanions;

internal static class PortalEscort
{
    /// <summary>
    /// Inspect is not registered here; it is sent through a companion's own ZNetView rather than
    /// through ZRoutedRpc.
    /// </summary>
    private const string Book = "ZVC_PortalBook49", Permit = "ZVC_PortalPermit49", Land = "ZVC_PortalLand49", Ack = "ZVC_PortalAck49", BagAnswer = "ZVC_PortalBagAnswer49";
    internal const string Inspect = "ZVC_PortalBag49";
    /// <summary>
    /// This enum travels as its int value, so its member order is what both ends decode. Only
    /// Standard and AllCargo lead to a server booking.
    /// </summary>
    private enum Permission { Standard, AllCargo, PlayerOnly, BlockedCargo, NotReady }
    /// <summary>
    /// One crossing attempt. The client holds it in journey, and the server holds a separate copy
    /// per sender in bookings; each side fills only the fields it uses.
    /// </summary>
    private sealed class Passage
    {
        internal ZDOID Player, Entrance, Exit;
        internal Vector3 Landing;
        internal int Number;
        /// <summary>
        /// Until is an unscaledTime deadline: 15 s while booking, then 300 s. Next limits landing
        /// attempts to one every 0.4 s.
        /// </summary>
        internal float Until, Next;
        internal bool InTransit, Arrived;
        /// <summary>
        /// Companions still to land. On the client an id leaves only when the server acknowledges
        /// it; on the server it leaves when the companion is placed.
        /// </summary>
        internal readonly List<ZDOID> Party = new();
        /// <summary>
        /// Points already used on this trip, so later companions land at least 1 m apart.
        /// </summary>
        internal readonly List<Vector3> Placed = new();
        /// <summary>
        /// Maps each companion whose pack another peer must inspect to that owning peer; entries
        /// are removed as the answers arrive.
        /// </summary>
        internal readonly Dictionary<ZDOID, long> BagOwners = new();
    }
    /// <summary>
    /// Server side: one booking per sending peer. A newer booking from the same peer replaces the
    /// older one.
    /// </summary>
    private static readonly Dictionary<long, Passage> bookings = new();
    /// <summary>
    /// Client side: the single journey in progress. While it is set, further portal entries are
    /// swallowed.
    /// </summary>
    private static Passage? journey;
    /// <summary>
    /// Set only around the teleport call in ReceivePermit, so the Enter prefix lets that call
    /// through.
    /// </summary>
    private static bool usingPortal;
    private static int sequence;
    /// <summary>
    /// Added to the wall mask in TryLanding so a companion is not placed inside another character.
    /// </summary>
    private static readonly int Occupied = LayerMask.GetMask("character", "character_net", "character_ghost");
    /// <summary>
    /// This peer's own uid on the server; otherwise the server peer's uid, or 0 when there is no
    /// server peer.
    /// </summary>
    private static long Host => ZNet.instance.IsServer() ? ZNet.GetUID() : ZNet.instance.GetServerPeer()?.m_uid ?? 0;

    /// <summary>
    /// Clears both client and server state before registering, so state left from an earlier
    /// session cannot match new replies.
    /// </summary>
    internal static void Register()
    {
        bookings.Clear();
        journey = null;
        usingPortal = false;
        ZRoutedRpc rpc = ZRoutedRpc.instance;
        rpc.Register<ZDOID, ZDOID, int, ZPackage>(Book, BookPassage);
        rpc.Register<int, int, string>(Permit, ReceivePermit);
        rpc.Register<int, ZDOID, Vector3>(Land, LandFollower);
        rpc.Register<int, ZDOID, Vector3>(Ack, ReceiveLanding);
        rpc.Register<int, ZDOID, bool>(BagAnswer, CheckedBag);
    }

    /// <summary>
    /// A nonzero guest-follow id takes precedence. With guest 0, the owner is compared; with guest
    /// 5, only player 5 matches.
    /// </summary>
    private static bool Follows(ZDO? z, long player)
    {
        if (!CompanionMap.Eligible(z) || !z!.GetBool("zsf_follow", false)) return false;
        long guest = z.GetLong("zsf_guestFollow", 0);
        return (guest != 0 ? guest : z.GetLong("zsf_owner", 0)) == player;
    }

    private static ZDO? LinkedExit(ZDO? portal) => portal == null ? null : ZDOMan.instance.GetZDO(portal.GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal));

    private static void Blocked(Player player, string companion) => player.Message(MessageHud.MessageType.Center, string.Format(Plugin.Text("Le portail refuse un objet dans le sac de {0}.", "The portal cannot transport an item in {0}’s pack."), companion));
    private static void NotReady(Player player) => player.Message(MessageHud.MessageType.Center, Plugin.Text("Tes compagnons n’ont pas pu traverser. Réessaie au portail.", "Your companions could not complete the crossing. Try the portal again."));

    /// <summary>
    /// Runs on the companion's owner. It answers only if this peer owns the companion, the sender
    /// owns the player ZDO, the companion follows that player, Prepare succeeds, and the player
    /// stands within 7 m of the loaded entrance. If any of these fails, no answer is sent and the
    /// journey times out after 15 s.
    /// </summary>
    internal static void InspectBag(Companion c, long sender, ZDOID playerID, ZDOID entrance, int number)
    {
        ZDO? player = ZDOMan.instance.GetZDO(playerID);
        GameObject? entranceObject = ZNetScene.instance.FindInstance(entrance);
        if (!c.Mine || player == null || player.GetOwner() != sender || !Follows(c.Data, player.GetLong(ZDOVars.s_playerID, 0)) || !entranceObject || !entranceObject.TryGetComponent(out TeleportWorld portal) || !c.Prepare() || (player.GetPosition() - entranceObject.transform.position).sqrMagnitude > 49) return;
        // Saves the pack and pushes the companion's ZDO before answering, so the booking that
        // follows reads current data.
        c.SavePack();
        ZDOMan.instance.ForceSendZDO(c.GetZDOID());
        ZRoutedRpc.instance.InvokeRoutedRPC(sender, BagAnswer, number, c.GetZDOID(), WorldRules.FreePortalCargo || c.PortalCargoAllowed(portal.m_allowAllItems));
    }

    private static void CheckedBag(long sender, int number, ZDOID id, bool allowed)
    {
        Passage? trip = journey;
        if (trip == null || trip.Number != number || !trip.BagOwners.TryGetValue(id, out long owner) || owner != sender) return;
        trip.BagOwners.Remove(id);
        // A refusal cancels the whole journey and names the companion. The booking goes out only
        // after the last owner has said yes.
        if (!allowed) { journey = null; if (Player.m_localPlayer) Blocked(Player.m_localPlayer!, Companion.StoredName(ZDOMan.instance.GetZDO(id))); }
        else if (trip.BagOwners.Count == 0) RequestBooking(trip);
    }

    private static void RequestBooking(Passage trip)
    {
        // The layout is a count followed by each ZDOID, which BookPassage validates by size.
        ZPackage package = new(); package.Write(trip.Party.Count); foreach (ZDOID id in trip.Party) package.Write(id);
        // On the server the package is rewound so BookPassage can read it from the start, as if it
        // had arrived over the network.
        if (ZNet.instance.IsServer()) { package.SetPos(0); BookPassage(Host, trip.Player, trip.Entrance, trip.Number, package); return; }
        ZRoutedRpc.instance.InvokeRoutedRPC(Host, Book, trip.Player, trip.Entrance, trip.Number, package);
    }

    private static void BookPassage(long sender, ZDOID playerID, ZDOID entrance, int number, ZPackage members)
    {
        if (!ZNet.instance.IsServer()) return;
        ZDO? player = CompanionBeds.PlayerData(sender, playerID), portal = ZDOMan.instance.GetZDO(entrance), exit = LinkedExit(portal);
        GameObject? prefab = portal == null ? null : ZNetScene.instance.GetPrefab(portal.GetPrefab());
        // The player must be within 7 m of an entrance that has a linked exit and a TeleportWorld
        // prefab.
        if (player == null || exit == null || !prefab || !prefab.TryGetComponent(out TeleportWorld portalComponent) || (player.GetPosition() - portal!.GetPosition()).sqrMagnitude > 49 || members.Size() < 4) return;
        // The size must be exactly 4 bytes plus 12 per id. For example, 3 companions give 4 + 36 =
        // 40 bytes.
        int count = members.ReadInt(); if (count <= 0 || members.Size() != 4 + count * 12L) return;
        long id = player.GetLong(ZDOVars.s_playerID, 0);
        Permission mode = !WorldRules.FollowPortals ? Permission.PlayerOnly : (WorldRules.FreePortalCargo ? Permission.AllCargo : Permission.Standard);
        // Landing lies exitDistance in front of the exit. The 300 s deadline bounds the
        // LandFollower calls.
        Passage trip = new()
        {
            Number = number,
            Player = playerID,
            Exit = exit.m_uid,
            Until = Time.unscaledTime + 300,
            Landing = exit.GetPosition() + exit.GetRotation() * Vector3.forward * portalComponent.m_exitDistance
        };
        string? blocked = null;
        // In PlayerOnly mode this loop is skipped. Otherwise, a companion that does not follow the
        // player, or appears twice, turns the answer into NotReady. In Standard mode, the first
        // pack that cannot pass gives BlockedCargo with that companion's name.
        for (int i = 0; mode != Permission.PlayerOnly && i < count; i++)
        {
            ZDOID companionID = members.ReadZDOID();
            ZDO? companion = ZDOMan.instance.GetZDO(companionID);
            if (!Follows(companion, id) || trip.Party.Contains(companionID)) { mode = Permission.NotReady; break; }
            if (mode == Permission.Standard && !Companion.CanTakePackThroughPortal(companion, portalComponent.m_allowAllItems)) { blocked = Companion.StoredName(companion); mode = Permission.BlockedCargo; break; }
            trip.Party.Add(companionID);
        }
        // Only permitted crossings are stored, so LandFollower ignores peers that were refused.
        if (mode is Permission.Standard or Permission.AllCargo) bookings[sender] = trip;
        if (sender == Host) ReceivePermit(sender, number, (int)mode, blocked ?? "");
        else ZRoutedRpc.instance.InvokeRoutedRPC(sender, Permit, number, (int)mode, blocked ?? "");
    }

    private static void ReceivePermit(long sender, int number, int raw, string name)
    {
        Passage? trip = journey; Player? player = Player.m_localPlayer;
        // The answer is accepted only from the host, for the current journey, before its teleport
        // has started.
        if (sender != Host || trip == null || trip.Number != number || trip.InTransit || !player) return;
        Permission mode = (Permission)raw;
        if (mode == Permission.BlockedCargo) { journey = null; Blocked(player!, name); return; }
        if (mode == Permission.NotReady) { journey = null; NotReady(player!); return; }
        GameObject? entrance = ZNetScene.instance.FindInstance(trip.Entrance);
        // The journey is dropped silently if the entrance is gone or the player is dead or already
        // teleporting. It is also dropped if the player is more than 6 m from the entrance or the
        // portal no longer links to the booked exit.
        if (!entrance || !entrance.TryGetComponent(out TeleportWorld portal) || player.IsDead() || player.IsTeleporting() || (entrance!.transform.position - player.transform.position).sqrMagnitude > 36 || (LinkedExit(CompanionBeds.Data(portal))?.m_uid != trip.Exit)) { journey = null; return; }
        if (mode == Permission.Standard)
        {
            // In Standard mode, packs this peer owns are checked again right before teleporting.
            Companion? blockedFollower = LastBlockedFollower(trip, player!, portal);
            if (blockedFollower != null) { journey = null; Blocked(player!, blockedFollower.GetHoverName()); return; }
        }
        usingPortal = true;
        // finally clears the flag even if Teleport throws.
        try { portal.Teleport(player); } finally { usingPortal = false; }
        // A PlayerOnly crossing, or a teleport the game did not start, ends the journey here.
        // Otherwise the Arrival postfix takes over with a fresh 300 s deadline.
        if (mode == Permission.PlayerOnly || !player.IsTeleporting()) { journey = null; return; }
        trip.InTransit = true; trip.Until = Time.unscaledTime + 300;
    }

    /// <summary>
    /// Returns the first party member, in list order, that is loaded, owned here, still following
    /// and carrying cargo this portal refuses.
    /// </summary>
    private static Companion? LastBlockedFollower(Passage trip, Player player, TeleportWorld portal)
    {
        foreach (ZDOID id in trip.Party)
        {
            GameObject? actor = ZNetScene.instance.FindInstance(id);
            if (actor && actor!.TryGetComponent(out Companion companion) && companion.Mine && Follows(companion.Data, player.GetPlayerID()) && !companion.PortalCargoAllowed(portal.m_allowAllItems)) return companion;
        }
        return null;
    }

    /// <summary>
    /// Tests up to 73 candidates on a sunflower spiral. Each step turns by the golden angle of
    /// 137.508 degrees, and the radius is 0.58·√i. So i = 0 is the centre, i = 4 is 1.16 m out and
    /// i = 72 is about 4.9 m out.
    /// </summary>
    private static bool TryLanding(Passage trip, out Vector3 point)
    {
        point = default;
        Vector3 origin = trip.Landing;
        if (!ZNetScene.instance.IsAreaReady(origin)) return false;
        int mask = CompanionAI.WallMask;
        // Snaps the origin to ground found within 3.6 m below a point 0.25 m above it.
        if (Physics.Raycast(origin + Vector3.up * .25f, Vector3.down, out RaycastHit ground, 3.6f, mask, QueryTriggerInteraction.Ignore)) origin.y = ground.point.y;
        for (int i = 0; i < 73; i++)
        {
            Vector3 offset = Quaternion.Euler(0, i * 137.508f, 0) * Vector3.forward * Mathf.Sqrt(i) * .58f;
            // A candidate needs ground within 2 m below it, a normal with y of at least 0.65, and
            // no lava.
            if (!Physics.Raycast(origin + offset + Vector3.up * .75f, Vector3.down, out RaycastHit hit, 2, mask, QueryTriggerInteraction.Ignore) || hit.normal.y < .65f || ZoneSystem.instance.IsLava(hit.point)) continue;
            Vector3 feet = hit.point + Vector3.up * .08f;
            // Rejects spots hidden from the origin at 0.85 m height. Also rejects spots where a
            // 0.35 m capsule hits a wall or character, and spots within 1 m of an earlier landing.
            if (Physics.Linecast(origin + Vector3.up * .85f, feet + Vector3.up * .85f, mask, QueryTriggerInteraction.Ignore) || Physics.CheckCapsule(feet + Vector3.up * .39f, feet + Vector3.up * 1.42f, .35f, mask | Occupied, QueryTriggerInteraction.Ignore) || trip.Placed.Exists(other => (other - feet).sqrMagnitude < 1)) continue;
            point = feet; return true;
        }
        // If every candidate fails, the placed list is cleared so the next try may reuse earlier
        // spots.
        trip.Placed.Clear();
        return false;
    }

    private static void LandFollower(long sender, int number, ZDOID id, Vector3 point)
    {
        // The request must match the sender's booking and Number, arrive before Until, and name a
        // point within 7 m of the server's landing.
        if (!ZNet.instance.IsServer() || !bookings.TryGetValue(sender, out Passage? trip) || trip.Number != number || Time.unscaledTime > trip.Until || !((point - trip.Landing).sqrMagnitude <= 49)) return;
        ZDO? avatar = CompanionBeds.PlayerData(sender, trip.Player);
        // Only the first landing requires the player's ZDO to be within 9 m horizontally of the
        // landing.
        if (avatar == null || (!trip.Arrived && Utils.DistanceXZ(avatar.GetPosition(), trip.Landing) > 9)) return;
        trip.Arrived = true;
        ZDO? companion = ZDOMan.instance.GetZDO(id);
        // Only a companion still in the booking and still following is moved, so each companion is
        // placed at most once.
        if (trip.Party.Remove(id) && Follows(companion, avatar.GetLong(ZDOVars.s_playerID, 0)))
        {
            Companion.LandAtPortal(companion!, point);
            ZDOMan.instance.ForceSendZDO(id);
            if (sender != Host) ZDOMan.instance.ForceSendZDO(sender, id);
        }
        // The acknowledgement is sent even if nothing moved, so the client drops that id instead
        // of retrying it forever.
        if (sender == Host) ReceiveLanding(sender, number, id, point);
        else ZRoutedRpc.instance.InvokeRoutedRPC(sender, Ack, number, id, point);
    }

    private static void ReceiveLanding(long sender, int number, ZDOID id, Vector3 point)
    {
        Passage? trip = journey;
        if (sender != Host || trip == null || !trip.Arrived || trip.Number != number || !trip.Party.Remove(id)) return;
        trip.Placed.Add(point); if (trip.Party.Count == 0) journey = null;
    }

    [HarmonyPatch(typeof(TeleportWorld), nameof(TeleportWorld.Teleport))]
    private static class Enter
    {
        /// <summary>
        /// Lets the game's teleport run untouched for the internal call, for other players, or when
        /// rules are not ready or following is off. It also does so when there is no exit, the
        /// player may not carry their items, or portals are disabled.
        /// </summary>
        private static bool Prefix(TeleportWorld __instance, Player player)
        {
            if (usingPortal || player != Player.m_localPlayer || !player || player.IsDead() || player.IsTeleporting() || !WorldRules.Ready || !WorldRules.FollowPortals) return true;
            ZDO portal = CompanionBeds.Data(__instance);
            ZDO? exit = LinkedExit(portal);
            if (exit == null || !player.IsTeleportable(__instance.m_allowAllItems) || ZoneSystem.instance.GetGlobalKey(GlobalKeys.NoPortals)) return true;
            if (journey != null) return false;
            // The bag checks and booking reply get 15 s before the Arrival postfix cancels the
            // journey.
            Passage trip = new() { Player = player.GetZDOID(), Entrance = portal.m_uid, Exit = exit.m_uid, Number = ++sequence, Until = Time.unscaledTime + 15 };
            long id = player.GetPlayerID();
            foreach (Companion companion in Companion.All)
            {
                if (!companion || !Follows(companion.Data, id)) continue;
                // Packs this peer owns are checked here and pushed to the host. Unless cargo is
                // free, packs owned elsewhere are queued for their owners to inspect.
                if (companion.Mine && !WorldRules.FreePortalCargo)
                {
                    if (!companion.Prepare()) { NotReady(player); return false; }
                    if (!companion.PortalCargoAllowed(__instance.m_allowAllItems)) { Blocked(player, companion.GetHoverName()); return false; }
                    companion.SavePack(); if (!ZNet.instance.IsServer()) ZDOMan.instance.ForceSendZDO(Host, companion.GetZDOID());
                }
                else if (!WorldRules.FreePortalCargo && companion.Data.HasOwner()) trip.BagOwners.Add(companion.GetZDOID(), companion.Data.GetOwner());
                trip.Party.Add(companion.GetZDOID());
            }
            // With no following companions, the game's teleport runs normally.
            if (trip.Party.Count == 0) return true;
            journey = trip;
            if (trip.BagOwners.Count == 0) RequestBooking(trip);
            else foreach (KeyValuePair<ZDOID, long> owner in trip.BagOwners) { GameObject? actor = ZNetScene.instance.FindInstance(owner.Key); if (actor) actor!.GetComponent<ZNetView>().InvokeRPC(owner.Value, Inspect, trip.Player, trip.Entrance, trip.Number); }
            return false;
        }
    }

    [HarmonyPatch(typeof(Player), "UpdateTeleport")]
    private static class Arrival
    {
        private static void Postfix(Player __instance, Vector3 ___m_teleportTargetPos)
        {
            Passage? trip = journey;
            if (trip == null || __instance != Player.m_localPlayer) return;
            if (__instance.IsDead() || __instance.GetZDOID() != trip.Player) { journey = null; return; }
            // This deadline is enforced only while the player is not teleporting.
            if (Time.unscaledTime > trip.Until && !__instance.IsTeleporting()) { journey = null; NotReady(__instance); return; }
            if (!trip.InTransit || __instance.IsTeleporting() || Time.unscaledTime < trip.Next) return;
            if (!trip.Arrived)
            {
                // The first check after arrival requires the player to be within 3 m of the
                // target. The player's actual position then becomes the landing origin, and the
                // player ZDO is pushed for the server's 9 m check.
                if (Utils.DistanceXZ(__instance.transform.position, ___m_teleportTargetPos) > 3) { journey = null; return; }
                trip.Arrived = true; trip.Landing = __instance.transform.position; ZDOMan.instance.ForceSendZDO(trip.Player);
            }
            trip.Next = Time.unscaledTime + .4f;
            if (!TryLanding(trip, out Vector3 point)) return;
            // The head of the party stays in place and is resent every 0.4 s until it is
            // acknowledged.
            ZDOID id = trip.Party[0];
            if (ZNet.instance.IsServer()) LandFollower(Host, trip.Number, id, point);
            else ZRoutedRpc.instance.InvokeRoutedRPC(Host, Land, trip.Number, id, point);
        }
    }
}
