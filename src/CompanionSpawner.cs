/*
 * Spawns wild or recruited companions from a menu request and seeds wild settlers as regions are
 * visited. On the client, Request picks ground with ChooseGround and pre-checks it with Placement.
 * It then calls Receive on the host, directly or through the ZVC_MenuSpawn RPC. Receive checks the
 * request again, creates the companion, and sends back a Reply that Result turns into a notice.
 * Natural sends a settle point to Settle on the host. Register must run first: it clears the
 * shared cooldown state and registers the three RPCs.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace Ellavex.SagaCompanions
{
    // Spawner for free Vikings and recruited companions. The client sends only a
    // requested point; the host validates ownership, biome, and the same wild
    // settlement rules that govern natural migration.
    internal static class CompanionSpawner
    {
        /// <summary>
        /// Host-side map from sender peer ID to the unscaled time of its last accepted spawn.
        /// Receive refuses another request from that sender within 0.65 s.
        /// </summary>
        private static readonly Dictionary<long, float> LastRequest = new Dictionary<long, float>();
        /// <summary>
        /// Replies cross the network as their int value, so host and client must agree on this
        /// member order.
        /// </summary>
        private enum Reply { Recruited, Wild, Occupied, Disabled, Ground, Wait, Region, Border, Boss, VillageOccupied }
        /// <summary>
        /// Client-side time until which a new Request only shows Wait. It is set 4 s ahead when a
        /// request is sent and cleared by Result when a reply arrives.
        /// </summary>
        private static float pendingUntil;
        /// <summary>
        /// Biome of the client's last requested point. It is kept so the Boss reply can describe
        /// what is still locked there.
        /// </summary>
        private static Heightmap.Biome requestedBiome;
        // A few nearby horizontal candidates tolerate placement on a step or
        // spiral stair without changing the direction the player selected.
        private static readonly int[] GroundAngles = { 0, 30, -30, 60, -60 };

        internal static void Register()
        {
            // Clearing here means a new session starts with no stale cooldowns and no pending
            // request.
            LastRequest.Clear();
            pendingUntil = 0f;
            var routes = ZRoutedRpc.instance;
            routes.Register<ZDOID, Vector3, bool>("ZVC_MenuSpawn", Receive);
            routes.Register<int>("ZVC_SpawnReply", (sender, raw) =>
            {
                // Replies from anyone other than the server peer are ignored. On the host, Receive
                // calls Result directly instead.
                if (sender == ZNet.instance.GetServerPeer()?.m_uid) Result((Reply)raw);
            });
            routes.Register<ZDOID, Vector3>("ZVC_Settle", Settle);
        }

        internal static void Request(bool recruited)
        {
            Player player = Player.m_localPlayer;
            if (!Plugin.SettingsEnabled.Value || !player || !WorldRules.Ready || !WorldRules.TravelAdmin || player.IsDead() || player.IsTeleporting()) return;
            // This shows Wait without clearing pendingUntil, so the original 4 s window still
            // runs.
            if (Time.unscaledTime < pendingUntil) { ResultText(Reply.Wait); return; }
            Vector3 point;
            if (!ChooseGround(player, out point))
            {
                // When no ground is found, Placement is tried at the player's own spot. A region,
                // border or village refusal is then reported instead of the generic Ground reply.
                // Because recruited is false here, Boss is never the result.
                Result(Placement(player.transform.position, Recruitment.At(player.transform.position), false) ?? Reply.Ground);
                return;
            }
            requestedBiome = Recruitment.At(point);
            var blocked = Placement(point, requestedBiome, recruited);
            if (blocked.HasValue) { Result(blocked.Value); return; }
            // If the host drops the request without replying, this 4 s window is what eventually
            // lets the player retry.
            pendingUntil = Time.unscaledTime + 4f;
            // A host player skips the RPC and runs Receive with its own UID, which Receive treats
            // as localHost.
            if (ZNet.instance.IsServer()) Receive(ZNet.GetUID(), player.GetZDOID(), point, recruited);
            else ZRoutedRpc.instance.InvokeRoutedRPC("ZVC_MenuSpawn", player.GetZDOID(), point, recruited);
        }

        /// <summary>
        /// Tries points 3 m ahead at 0, ±30 and ±60 degrees, in that order, and returns the first
        /// one that fits. A ray cast from 2 m above each point and 5 m down finds ground between 2
        /// m above and 3 m below it. The ground is rejected if its normal.y is below 0.65 (steeper
        /// than about 49°) or it lies under water level.
        /// </summary>
        internal static bool ChooseGround(Player p, out Vector3 point)
        {
            int mask = LayerMask.GetMask("terrain", "piece", "static_solid", "Default", "Default_small");
            foreach (int degrees in GroundAngles)
            {
                point = p.transform.position + Quaternion.Euler(0f, degrees, 0f) * p.transform.forward * 3f;
                RaycastHit hit;
                if (!Physics.Raycast(point + Vector3.up * 2f, Vector3.down, out hit, 5f, mask, QueryTriggerInteraction.Ignore) ||
                    hit.normal.y < 0.65f || hit.point.y < ZoneSystem.instance.m_waterLevel) continue;
                Vector3 halfBody = hit.point + Vector3.up * 0.45f, highBody = hit.point + Vector3.up * 1.7f;
                if (!Physics.CheckCapsule(halfBody, highBody, 0.33f, mask, QueryTriggerInteraction.Ignore))
                {
                    point = hit.point + Vector3.up * 0.12f;
                    return true;
                }
            }
            point = default(Vector3);
            return false;
        }

        /// <summary>
        /// Returns null when the point is allowed. Otherwise it returns the first refusal in the
        /// order Region, VillageOccupied, Border, then Boss, and Boss is checked only for recruits.
        /// </summary>
        private static Reply? Placement(Vector3 point, Heightmap.Biome biome, bool recruited)
        {
            if (!Recruitment.HasResidents(biome) || !RegionalKit.Group(biome).Enabled) return Reply.Region;
            FulingVillage village;
            // Inside a Plains Fuling village, the village must first be cleared. The
            // settlement-border test is then skipped when CampRules.Villages is on.
            if (biome == Heightmap.Biome.Plains && FulingVillage.At(point, out village))
            {
                if (!village.Clear()) return Reply.VillageOccupied;
                if (!CampRules.Villages && !Recruitment.IsSettlement(point, biome)) return Reply.Border;
            }
            else if (!Recruitment.IsSettlement(point, biome)) return Reply.Border;
            if (recruited && !Recruitment.CanHire(biome)) return Reply.Boss;
            return null;
        }

        private static bool Finite(Vector3 point)
        {
            // Any NaN or infinite component makes sqrMagnitude NaN or infinite. So do finite
            // components large enough to overflow when squared.
            return !float.IsNaN(point.sqrMagnitude) && !float.IsInfinity(point.sqrMagnitude);
        }

        /// <summary>
        /// Runs only on the host. Requests that fail the identity checks return with no reply at
        /// all.
        /// </summary>
        private static void Receive(long sender, ZDOID playerID, Vector3 point, bool recruited)
        {
            if (!ZNet.instance.IsServer()) return;
            ZDO player = ZDOMan.instance.GetZDO(playerID);
            ZNetPeer peer = ZNet.instance.GetPeer(sender);
            // The host's own request counts as local only when it names the host's own player
            // object.
            bool localHost = sender == ZNet.GetUID() && Player.m_localPlayer && Player.m_localPlayer.GetZDOID() == playerID;
            // The sender must own the player ZDO and, unless local, be the peer whose character it
            // is. The ZDO must also carry a nonzero player ID.
            if (player == null || (!localHost && (peer == null || peer.m_characterID != playerID)) ||
                player.GetOwner() != sender || player.GetLong(ZDOVars.s_playerID, 0L) == 0L) return;
            Reply result;
            if (!Plugin.SettingsEnabled.Value || (!localHost && !WorldRules.IsTravelAdmin(sender))) result = Reply.Disabled;
            else if (!Finite(point) || (player.GetPosition() - point).sqrMagnitude > 100f) result = Reply.Ground;
            else
            {
                var refusal = Placement(point, Recruitment.At(point), recruited);
                if (refusal.HasValue) result = refusal.Value;
                else
                {
                float until;
                if (LastRequest.TryGetValue(sender, out until) && Time.unscaledTime - until < 0.65f) result = Reply.Wait;
                else if (AbandonedHomes.WildNearby(point, false)) result = Reply.Occupied;
                else
                {
                    LastRequest[sender] = Time.unscaledTime;
                    var companion = Object.Instantiate(Prefabs.Actor, point, Quaternion.identity).GetComponent<Companion>();
                    SettlementPopulation.FromMenu(companion.Data);
                    SetBirthRegion(companion, Recruitment.At(point));
                    if (recruited)
                    {
                        // The owner fields store the player ID from the player ZDO, not the
                        // network peer ID.
                        long patronId = player.GetLong(ZDOVars.s_playerID, 0L);
                        companion.Data.Set("zsf_owner", patronId);
                        companion.Data.Set("zsf_lastPatron", patronId);
                        companion.Data.Set("zsf_hiredOnce", true);
                        companion.Data.Set("zsf_follow", true);
                        // A menu-hired companion should read as belonging to
                        // its post immediately, not still wearing colours rolled
                        // in one of several settlements.
                        companion.Data.Set("zsf_menuOutfit", true);
                        companion.SetTamed(true);
                        // The local host prepares its own companion; a remote
                        // requester receives ownership and prepares it there.
                        if (localHost) companion.Prepare();
                        else
                        {
                            // Ownership and an immediate ZDO send go to the requester, whose
                            // client then prepares the companion.
                            companion.Data.SetOwner(sender);
                            ZDOMan.instance.ForceSendZDO(sender, companion.GetZDOID());
                        }
                    }
                    result = recruited ? Reply.Recruited : Reply.Wild;
                }
                }
            }
            // A Reply reaches the requester only for requests that pass the identity checks.
            if (localHost) Result(result);
            else ZRoutedRpc.instance.InvokeRoutedRPC(sender, "ZVC_SpawnReply", (int)result);
        }

        internal static void Natural(ZDOID zone, Vector3 point)
        {
            // Only the authoritative zone owner selects terrain. A client never
            // spawns actors for its own prediction field.
            if (ZNet.instance.IsServer()) Settle(ZNet.GetUID(), zone, point);
            else ZRoutedRpc.instance.InvokeRoutedRPC("ZVC_Settle", zone, point);
        }

        private static void Settle(long sender, ZDOID zone, Vector3 point)
        {
            if (!ZNet.instance.IsServer() || !WorldRules.Ready || WorldRules.Chance <= 0f || !Finite(point)) return;
            ZDO zoneControl = ZDOMan.instance.GetZDO(zone);
            // The sender must own a real zone-control ZDO. The point must be within 170 m of it
            // horizontally and have no wild Viking nearby.
            if (zoneControl == null || zoneControl.GetOwner() != sender ||
                zoneControl.GetPrefab() != ZoneSystem.instance.m_zoneCtrlPrefab.name.GetStableHashCode() ||
                Utils.DistanceXZ(point, zoneControl.GetPosition()) > 170f || AbandonedHomes.WildNearby(point, true)) return;
            // Visiting a region seeds a small camp, but only after that visit.
            // Unentered plains remain folk-free even if their terrain seed is lucky.
            Heightmap.Biome biome = Recruitment.At(point);
            // Sample runs before Has, so the visit check uses fresh data. The null-conditional
            // check also rejects a biome with no regional group.
            VisitedZones.Sample();
            if (!VisitedZones.Has(point, biome) || RegionalKit.Group(biome)?.Enabled != true) return;
            SettlementHome origin = SettlementHome.At(point, biome);
            if (!SettlementPopulation.Allows(origin)) return;
            // A wild worker needs a roof anchor and a vacant home in a loaded zone.
            if (ZoneSystem.instance.IsZoneLoaded(point))
            {
                Vector3 anchor;
                if (!AbandonedHomes.Interior(point + Vector3.up, out anchor) || !AbandonedHomes.Vacant(point)) return;
            }
            // A remote holder or fresh client may not have the settlement loaded;
            // it still supplies a reusable roof/door if one exists nearby.
            else if (!AbandonedHomes.RemoteSite(point)) return;
            // DeepNorth spawns pass an extra percentage roll. Other biomes skip it.
            if (biome == Heightmap.Biome.DeepNorth && !AdmitNorth(WorldRules.NorthFrequency, Random.value)) return;
            var actor = Object.Instantiate(Prefabs.Actor, point, Quaternion.identity).GetComponent<Companion>();
            SetBirthRegion(actor, biome);
            SettlementPopulation.Born(actor.Data, origin);
        }

        // Records where a Viking was born and the regional kit rolled for it.
        private static void SetBirthRegion(Companion actor, Heightmap.Biome origin)
        {
            CompanionNames.StageOnHost(actor.Data);
            actor.Data.Set("zvc_birthBiome", (int)origin);
            // Masking with int.MaxValue keeps the seed non-negative, so a given ZDOID always rolls
            // the same kit.
            var kit = RegionalKit.Roll(origin, actor.GetZDOID().GetHashCode() & int.MaxValue);
            if (kit != null) actor.Data.Set("zvc_regionalKit", kit.Id);
        }

        // The caller supplies the roll so the rule remains exact without
        // depending on UnityEngine at test time.
        internal static bool AdmitNorth(float percent, float roll)
        {
            // With percent 25, a roll of 0.2 gives 20 < 25 and is admitted, while a roll of 0.25
            // is refused. The >= 100 test admits even a roll of exactly 1, which the comparison
            // alone would refuse.
            return percent >= 100f || roll * 100f < percent;
        }

        private static void Result(Reply r)
        {
            // Any reply ends the pending window, so the next Request can go out at once.
            pendingUntil = 0f;
            ResultText(r);
        }

        private static void ResultText(Reply r)
        {
            string text;
            switch (r)
            {
                case Reply.Recruited: text = Plugin.Text("Le compagnon recruté te suit.", "Your recruited companion is following you."); break;
                case Reply.Wild: text = Plugin.Text("Un Viking libre est arrivé.", "A wild Viking has arrived."); break;
                case Reply.Occupied: text = Plugin.Text("Un Viking libre occupe déjà cette zone.", "A wild Viking already lives in this area."); break;
                case Reply.Disabled: text = Plugin.Text("L’hôte a désactivé les apparitions par le menu.", "The host has disabled menu spawning."); break;
                case Reply.Wait: text = Plugin.Text("Patiente un instant.", "Please wait a moment."); break;
                case Reply.Region: text = Plugin.Text("Ce biome n’accueille pas de Vikings libres.", "Wild Vikings do not settle in this biome."); break;
                case Reply.Border: text = Plugin.Text("Cherche la bordure des Plaines près des Prairies ou de la Forêt-Noire.", "Find the Plains border beside Meadows or Black Forest."); break;
                case Reply.VillageOccupied: text = Plugin.Text("Des ennemis occupent encore ce village de Fulings.", "There are still enemies in this Fuling village."); break;
                case Reply.Boss:
                    // The locked text comes from the biome this client last requested, not from
                    // the host's lookup.
                    text = Recruitment.LockedText(requestedBiome);
                    break;
                // The default also covers the Ground reply.
                default: text = Plugin.Text("Choisis un terrain dégagé devant toi.", "Find clear ground in front of you."); break;
            }
            Dialogue.SpawnNotice(text);
        }
    }
}
