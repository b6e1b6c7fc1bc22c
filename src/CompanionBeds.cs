/*
 * Lets a player assign an unclaimed bed to one of their companions, and lets a fallen spirit
 * companion ask where that bed is. Assignment starts on the client: Select opens a 60-second
 * window, and the Bed.Interact patch then sends ZVC_AssignBed. The server's Assign checks the
 * request, writes the soul, patron and name keys onto the bed ZDO, and answers through
 * ZVC_BedNotice. Query and FindForSpirit answer spirits through ZVC_ReturnBed, and Release removes
 * a mark. Server lookups share the soul-to-bed cache, which Register resets and Lookup fills on
 * first use.
 */
using System.Collections.Generic;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace Ellavex.SagaCompanions;

internal static class CompanionBeds
{
    /// <summary>
    /// These keys are written onto a bed ZDO, and a non-empty Soul value is what marks a bed as a
    /// companion's.
    /// </summary>
    internal const string Soul = "zvc_bedSoul";
    internal const string Patron = "zvc_bedPatron";
    internal const string Name = "zvc_bedName";
    /// <summary>
    /// Maps a soul id to its bed ZDO; Lookup rechecks each entry and drops it once it no longer
    /// matches.
    /// </summary>
    private static readonly Dictionary<string, ZDO> beds = new();
    private static bool indexed;
    /// <summary>
    /// The pending selection made by Select, which is valid until the unscaled time in expires.
    /// </summary>
    private static Companion? selected;
    private static float expires;
    /// <summary>
    /// Cached result of the last OffersBed scan: which companion it was for, when it may run again,
    /// and whether a free bed was found.
    /// </summary>
    private static Companion? bedSpeaker;
    private static float nextBedLook;
    private static bool freeBedNear;
    /// <summary>
    /// Reflected access to ZDOMan's private object table, which Lookup reads once to build the
    /// index.
    /// </summary>
    private static readonly AccessTools.FieldRef<ZDOMan, Dictionary<ZDOID, ZDO>> Objects = AccessTools.FieldRefAccess<ZDOMan, Dictionary<ZDOID, ZDO>>("m_objectsByID");

    /// <summary>
    /// Holds only while beds are enabled and the selected companion still exists, is not a spirit
    /// and belongs to the local player. The deadline must also not have passed: Select at
    /// unscaledTime 100 stays active until 160.
    /// </summary>
    private static bool Selecting => WorldRules.Beds && selected && selected.Data is not null && !selected.Spirit && Player.m_localPlayer && selected.Patron == Player.m_localPlayer.GetPlayerID() && Time.unscaledTime < expires;

    /// <summary>
    /// Resets every cached value so each session begins with an unbuilt index, then registers the
    /// RPC handlers. The two reply handlers only run when FromServer accepts the sender.
    /// </summary>
    internal static void Register()
    {
        beds.Clear();
        indexed = false;
        bedSpeaker = null;
        selected = null;
        nextBedLook = 0f;
        freeBedNear = false;
        var routed = ZRoutedRpc.instance;
        routed.Register<ZDOID, ZDOID, ZDOID>("ZVC_AssignBed", Assign);
        routed.Register<bool>("ZVC_BedNotice", (sender, ok) =>
        {
            if (FromServer(sender)) Notify(ok);
        });
        routed.Register<ZDOID, string>("ZVC_FindBed", FindForSpirit);
        routed.Register<ZDOID, string, bool, Vector3>("ZVC_ReturnBed", (sender, id, eventId, found, point) =>
        {
            if (FromServer(sender)) Deliver(id, eventId, found, point);
        });
        routed.Register<ZDOID, string>("ZVC_ReleaseBed", Release);
    }

    /// <summary>
    /// Accepts a reply only on a client, and only from the server peer. A host never takes this
    /// path because it calls Notify and Deliver directly.
    /// </summary>
    private static bool FromServer(long sender) => !ZNet.instance.IsServer() && sender == ZNet.instance.GetServerPeer()?.m_uid;

    internal static void Select(Companion npc)
    {
        selected = npc;
        // Uses unscaled time so the 60-second window runs on real time.
        expires = Time.unscaledTime + 60f;
        Player.m_localPlayer.Message(MessageHud.MessageType.Center, Plugin.Text("Utilise un lit libre pour l’attribuer à ton compagnon.", "Use an unclaimed bed to assign it to your companion."));
    }

    /// <summary>
    /// Reports whether an unclaimed, unmarked bed is close to both the companion and the player.
    /// The result is cached per companion for 0.4 s unless refresh is set.
    /// </summary>
    internal static bool OffersBed(Companion npc, Player p, bool refresh = false)
    {
        if (!WorldRules.Beds || !p || !npc || npc.Patron != p.GetPlayerID() || npc.Spirit) return false;
        // Repeated calls for the same companion within 0.4 s reuse the last answer and skip the
        // physics query.
        if (!refresh && bedSpeaker == npc && Time.unscaledTime < nextBedLook) return freeBedNear;
        bedSpeaker = npc;
        nextBedLook = Time.unscaledTime + 0.4f;
        freeBedNear = false;
        // Collects colliders within 8 m of the companion and keeps any that belong to a Bed.
        foreach (var collider in Physics.OverlapSphere(npc.transform.position, 8f, LayerMask.GetMask("piece", "Default", "static_solid"), QueryTriggerInteraction.Ignore))
        {
            var bed = collider.GetComponentInParent<Bed>();
            if (!bed) continue;
            // Distances are measured from the bed's own transform rather than the hit collider: at
            // most 8 m from the companion (64 = 8²) and 10 m from the player (100 = 10²).
            if ((bed.transform.position - npc.transform.position).sqrMagnitude > 64f) continue;
            if ((bed.transform.position - p.transform.position).sqrMagnitude > 100f) continue;
            var data = Data(bed);
            // A bed counts as free when no player owns it and it carries no soul mark; the first
            // one found ends the scan.
            if (data is not null && data.GetLong(ZDOVars.s_owner) is 0L && data.GetString(Soul).Length == 0) { freeBedNear = true; break; }
        }
        return freeBedNear;
    }

    internal static ZNetView? View(Component? c) => c ? c.GetComponentInParent<ZNetView>() : null;
    /// <summary>
    /// The companion may use a bed only if no player owns it and both its patron and its soul mark
    /// match this companion.
    /// </summary>
    internal static bool CanSleepIn(Companion npc, ZDO? bed) =>
        WorldRules.Beds && bed is not null && npc.Patron is not 0L && bed.GetLong(ZDOVars.s_owner) is 0L
        && bed.GetLong(Patron) == npc.Patron && !string.IsNullOrEmpty(npc.SoulId) && bed.GetString(Soul) == npc.SoulId;
    internal static ZDO? Data(Component? c) { var view = View(c); return view && view.IsValid() ? view.GetZDO() : null; }
    /// <summary>
    /// Returns the player ZDO only if the sender owns it and it really is the sender's character:
    /// the local player for a host call, or the peer's recorded character id.
    /// </summary>
    internal static ZDO? PlayerData(long sender, ZDOID id)
    {
        var data = ZDOMan.instance.GetZDO(id);
        if (data is null || data.GetOwner() != sender || data.GetLong(ZDOVars.s_playerID) is 0L) return null;
        if (sender == ZNet.GetUID() && Player.m_localPlayer && Player.m_localPlayer.GetZDOID() == id) return data;
        if (ZNet.instance.GetPeer(sender) is { } peer && peer.m_characterID == id) return data;
        return null;
    }
    /// <summary>
    /// A ZDO counts as a bed when its prefab carries a Bed component.
    /// </summary>
    private static bool IsBed(ZDO? z) => z is not null && ZNetScene.instance.GetPrefab(z.GetPrefab()) is { } p && p.GetComponent<Bed>();
    /// <summary>
    /// True when the companion's soul still has an indexed bed whose patron matches the companion's
    /// owner.
    /// </summary>
    internal static bool WillRevive(ZDO npc) => WorldRules.Beds && Lookup(npc.GetString("zsf_soulId")) is { } bed && bed.GetLong(Patron) == npc.GetLong("zsf_owner");

    private static ZDO? Lookup(string soul)
    {
        if (string.IsNullOrEmpty(soul)) return null;
        // The whole object table is scanned only once. After that, new marks reach the cache only
        // through Assign.
        if (!indexed)
        {
            foreach (var bed in Objects(ZDOMan.instance).Values)
            {
                var marked = bed.GetString(Soul);
                if (marked is { Length: > 0 } && IsBed(bed)) beds[marked] = bed;
            }
            indexed = true;
        }
        if (!beds.TryGetValue(soul, out var z)) return null;
        // A cached entry is returned only if it is still the live ZDO for its id, still carries
        // this soul and is unowned; otherwise it is removed and null is returned.
        if (z.IsValid() && ZDOMan.instance.GetZDO(z.m_uid) == z && z.GetString(Soul) == soul && z.GetLong(ZDOVars.s_owner) is 0L) return z;
        beds.Remove(soul);
        return null;
    }
    /// <summary>
    /// Briefly takes ownership with this session's id so the writes are accepted, then gives
    /// ownership back. If another peer owned the bed, it is sent the updated ZDO.
    /// </summary>
    private static void Mark(ZDO bed, string soul, long patron, string name)
    {
        var previous = bed.GetOwner();
        var session = ZDOMan.GetSessionID();
        bed.SetOwner(session);
        try { bed.Set(Soul, soul); bed.Set(Patron, patron); bed.Set(Name, name); }
        finally
        {
            bed.SetOwner(previous);
            if (previous is not 0L && previous != session) ZDOMan.instance.ForceSendZDO(previous, bed.m_uid);
        }
    }
    private static void Assign(long sender, ZDOID playerID, ZDOID npcID, ZDOID bedID)
    {
        if (!ZNet.instance.IsServer()) return;
        var player = PlayerData(sender, playerID);
        if (player is null) return;
        var npc = ZDOMan.instance.GetZDO(npcID);
        var bed = ZDOMan.instance.GetZDO(bedID);
        var patron = player.GetLong(ZDOVars.s_playerID);
        // Requires a companion ZDO owned by this player that is not a spirit and has a soul id,
        // and an unowned bed. The player must be within 6 m of the bed (36) and the companion
        // within 20 m (400). A companion 25 m away gives 625 > 400, so the request fails.
        var ok = WorldRules.Beds && npc is not null && npc.GetPrefab() == "Ellavex_SagaCompanion".GetStableHashCode() && npc.GetLong("zsf_owner") == patron
            && !npc.GetBool("zsf_spirit") && !string.IsNullOrEmpty(npc.GetString("zsf_soulId")) && IsBed(bed) && bed.GetLong(ZDOVars.s_owner) is 0L
            && (player.GetPosition() - bed.GetPosition()).sqrMagnitude <= 36f && (npc.GetPosition() - bed.GetPosition()).sqrMagnitude <= 400f;
        if (ok)
        {
            var soul = npc.GetString("zsf_soulId");
            var existing = bed.GetString(Soul);
            // A bed already marked for this same soul may be marked again; a bed marked for
            // another soul is refused.
            ok = existing is null or { Length: 0 } || existing == soul;
            if (ok)
            {
                var old = Lookup(soul);
                var call = npc.GetString("zsf_called");
                // The stored name is the companion's called name if it has one, otherwise its base
                // name.
                Mark(bed, soul, patron, call.Length is 0 ? npc.GetString("zsf_name") : call);
                // Clears the soul's previous bed so each soul is marked on at most one bed.
                if (old is not null && old != bed) Mark(old, "", 0L, "");
                beds[soul] = bed;
            }
        }
        // A host reports the result locally; any other sender gets the result back through an RPC.
        if (sender == ZNet.GetUID()) Notify(ok);
        else ZRoutedRpc.instance.InvokeRoutedRPC(sender, "ZVC_BedNotice", ok);
    }
    private static void Notify(bool ok)
    {
        if (Player.m_localPlayer) Player.m_localPlayer.Message(MessageHud.MessageType.Center,
            ok ? Plugin.Text("Le lit est attribué.", "Bed assigned.") : Plugin.Text("Ce lit est indisponible. Rapproche ton compagnon et choisis un lit libre.", "This bed is unavailable. Bring your companion closer and choose an unclaimed bed."));
    }
    /// <summary>
    /// A host runs Release directly; a client asks the server to do it.
    /// </summary>
    internal static void ReleaseFor(Player p, string soul)
    {
        if (ZNet.instance.IsServer()) Release(ZNet.GetUID(), p.GetZDOID(), soul);
        else ZRoutedRpc.instance.InvokeRoutedRPC("ZVC_ReleaseBed", p.GetZDOID(), soul);
    }
    private static void Release(long sender, ZDOID playerID, string soul)
    {
        if (!ZNet.instance.IsServer()) return;
        var player = PlayerData(sender, playerID);
        if (player is null) return;
        var bed = Lookup(soul);
        // Only the patron recorded on the bed may release it.
        if (bed is null || bed.GetLong(Patron) != player.GetLong(ZDOVars.s_playerID)) return;
        Mark(bed, "", 0L, ""); beds.Remove(soul);
    }
    internal static void Query(Companion npc, string eventId)
    {
        if (ZNet.instance.IsServer()) FindForSpirit(ZNet.GetUID(), npc.GetZDOID(), eventId);
        else ZRoutedRpc.instance.InvokeRoutedRPC("ZVC_FindBed", npc.GetZDOID(), eventId);
    }
    private static void FindForSpirit(long sender, ZDOID npcID, string eventId)
    {
        if (!ZNet.instance.IsServer()) return;
        var npc = ZDOMan.instance.GetZDO(npcID);
        // Answers only for a spirit companion owned by the sender, and only if the event id
        // matches its current fall, so replies to earlier falls are ignored.
        if (npc is null || npc.GetPrefab() != "Ellavex_SagaCompanion".GetStableHashCode() || npc.GetOwner() != sender || !npc.GetBool("zsf_spirit") || npc.GetString("zvc_fall") != eventId) return;
        var bed = WorldRules.Beds ? Lookup(npc.GetString("zsf_soulId")) : null;
        var found = bed is not null && bed.GetLong(Patron) == npc.GetLong("zsf_owner");
        var point = default(Vector3);
        if (found)
        {
            // If the bed is loaded, its live spawn point is used. Otherwise the prefab's local
            // spawn offset is rotated by the bed's rotation and added to its stored position.
            var instance = ZNetScene.instance.FindInstance(bed!.m_uid);
            if (instance && instance!.TryGetComponent<Bed>(out var placed)) point = placed.GetSpawnPoint();
            else
            {
                var prefab = ZNetScene.instance.GetPrefab(bed!.GetPrefab()).GetComponent<Bed>();
                point = bed.GetPosition() + bed.GetRotation() * prefab.transform.InverseTransformPoint(prefab.GetSpawnPoint());
            }
        }
        if (sender == ZNet.GetUID()) Deliver(npcID, eventId, found, point);
        else ZRoutedRpc.instance.InvokeRoutedRPC(sender, "ZVC_ReturnBed", npcID, eventId, found, point);
    }
    private static void Deliver(ZDOID id, string eventId, bool found, Vector3 pos)
    {
        var instance = ZNetScene.instance.FindInstance(id);
        // The answer reaches the companion only if it is loaded on this machine; otherwise it is
        // dropped.
        if (instance && instance!.TryGetComponent<Companion>(out var npc)) npc.BedAnswer(eventId, found, pos);
    }

    [HarmonyPatch(typeof(Bed), nameof(Bed.GetHoverText))]
    private static class Hover
    {
        /// <summary>
        /// While a selection is pending, any bed shows the assign prompt. A marked bed shows its
        /// companion's name, preferring a loaded companion's current display name over the stored
        /// one.
        /// </summary>
        private static void Postfix(Bed __instance, ref string __result)
        {
            if (!WorldRules.Beds) return;
            var data = Data(__instance);
            if (data is null) return;
            if (Selecting) { __result = Localization.instance.Localize("[<color=yellow><b>$KEY_Use</b></color>] ") + string.Format(Plugin.Text("Attribuer ce lit à {0}", "Assign this bed to {0}"), selected!.DisplayName); return; }
            if (data.GetString(Soul).Length > 0)
            {
                var marked = data.GetString(Soul);
                var currentName = data.GetString(Name);
                foreach (var npc in Companion.All)
                    if (npc && npc.SoulId == marked) { currentName = npc.DisplayName; break; }
                __result = string.Format(Plugin.Text("Lit de {0}", "{0}’s bed"), currentName);
            }
        }
    }

    [HarmonyPatch(typeof(Bed), nameof(Bed.Interact))]
    private static class Use
    {
        /// <summary>
        /// Applies only to the local player. A first press during selection sends the assign
        /// request in place of sleeping. A marked bed skips the vanilla interaction, while an
        /// unmarked bed falls through to it.
        /// </summary>
        private static bool Prefix(Bed __instance, Humanoid human, bool repeat, ref bool __result)
        {
            if (!WorldRules.Beds || human != Player.m_localPlayer) return true;
            var data = Data(__instance);
            if (data is null) return true;
            if (Selecting && !repeat)
            {
                // The selection is cleared before sending, so one selection produces at most one
                // request.
                var npcID = selected!.GetZDOID(); selected = null;
                var playerID = Player.m_localPlayer.GetZDOID();
                if (ZNet.instance.IsServer()) Assign(ZNet.GetUID(), playerID, npcID, data.m_uid);
                else ZRoutedRpc.instance.InvokeRoutedRPC("ZVC_AssignBed", playerID, npcID, data.m_uid);
                __result = true;
                return false;
            }
            return data.GetString(Soul).Length is 0;
        }
    }

    [HarmonyPatch(typeof(Bed), "RPC_SetOwner")]
    private static class HumanClaim
    {
        /// <summary>
        /// Runs only on the owner of a marked bed. With beds enabled, a player's claim is blocked;
        /// with beds disabled, the companion mark is wiped and the claim goes ahead.
        /// </summary>
        private static bool Prefix(Bed __instance)
        {
            var data = Data(__instance);
            if (data is null || !data.IsOwner() || data.GetString(Soul).Length is 0) return true;
            if (WorldRules.Beds) return false;
            data.Set(Soul, ""); data.Set(Patron, 0L); data.Set(Name, ""); return true;
        }
    }
}
