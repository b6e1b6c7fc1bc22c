/*
 * Makes one spawn entry, the one whose prefab is Prefabs.Actor, appear only inside unclaimed
 * generated buildings, by replacing three SpawnSystem steps through Harmony prefixes. Find picks a
 * home near a player and Interior with Vacant re-checks the spot. The spawn itself is then handed
 * to CompanionSpawner.Natural on the owning peer. Interior does the geometry with physics rays: a
 * ceiling above, level floor below, headroom and free space, and walls on at least two sides.
 * ClearAround and RemoteSite reject spots near players, player bases, hostile monsters or other
 * unclaimed companions. Pieces and Nearby are shared scratch lists that each user clears before
 * filling.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace Ellavex.SagaCompanions;

internal static class AbandonedHomes
{
    /// <summary>
    /// Filled only by ClearAround; Find keeps a local list because it reaches ClearAround through
    /// Qualify while it is still iterating.
    /// </summary>
    private static readonly List<Piece> Pieces = new();
    /// <summary>
    /// Shared by WildNearby and RemoteSite; contents are valid only until the next call to either.
    /// </summary>
    private static readonly List<ZDO> Nearby = new();
    /// <summary>
    /// Static field, so Find reads it with a null target.
    /// </summary>
    private static readonly FieldInfo Locations = AccessTools.Field(typeof(Location), "s_allLocations");
    /// <summary>
    /// Resolves a zone location from the hash stored on a location proxy ZDO; RemoteSite reads its
    /// exterior radius from the result.
    /// </summary>
    private static readonly Func<ZoneSystem, int, ZoneSystem.ZoneLocation> LocationByHash = AccessTools.MethodDelegate<Func<ZoneSystem, int, ZoneSystem.ZoneLocation>>(AccessTools.Method(typeof(ZoneSystem), "GetLocation", new[] { typeof(int) }));
    /// <summary>
    /// The four horizontal directions Interior probes for walls.
    /// </summary>
    private static readonly Vector3[] Walls = { Vector3.forward, Vector3.right, Vector3.back, Vector3.left };
    private static readonly string[] RoofNames = { "roof", "thatch", "shingle", "ceiling" };
    private static readonly string[] WallNames = { "wall", "beam", "post", "log", "stone", "marble", "grausten", "arch", "gate", "pillar", "stake", "door" };
    private static readonly string[] BuildingNames = { "house", "hut", "cabin", "hall", "tower", "fort", "ruin", "castle", "lodge", "village", "camp", "settlement", "outpost", "barrack", "stronghold" };
    /// <summary>
    /// Object names in this list count as both wall and ceiling, because the whole model encloses
    /// its interior.
    /// </summary>
    private static readonly string[] EnclosedModels = { "house", "hut", "cabin", "tower", "lodge", "barrack" };
    private static readonly string[] DetachedWalls = { "wall", "beam", "post", "arch", "gate", "pillar", "stake", "door" };
    /// <summary>
    /// Masonry counts as ceiling only when hit on its underside; see BuildingSurface.
    /// </summary>
    private static readonly string[] MasonryBlocks = { "stone_wall", "blackmarble_1x", "blackmarble_2x", "grausten_wall", "grausten_pillar" };

    /// <summary>
    /// Characters are not in this mask, so rays and the capsule check ignore creatures.
    /// </summary>
    private static readonly int Solids = LayerMask.GetMask(
        "Default", "static_solid", "Default_small", "piece", "terrain");

    /// <summary>
    /// Replaces the spawn-centre search for the companion entry with a search for a building
    /// interior.
    /// </summary>
    [HarmonyPatch(typeof(SpawnSystem), "FindBaseSpawnPoint")]
    private static class ChooseHome
    {
        private static bool Prefix(SpawnSystem.SpawnData spawn, List<Player> allPlayers,
                                   ref Vector3 spawnCenter, ref Player targetPlayer, ref bool __result)
        {
            // Every other spawn entry runs the original method.
            if (spawn.m_prefab != Prefabs.Actor)
                return true;

            // Outputs are reset first, so a search that fails for every player returns false with
            // no target.
            targetPlayer = null;
            spawnCenter = default;
            __result = false;

            // Players are tried in list order, and the first one with a qualifying home wins.
            foreach (Player player in allPlayers)
            {
                if (player && Find(player, spawn.m_spawnRadiusMin,
                                   spawn.m_spawnRadiusMax, out spawnCenter))
                {
                    targetPlayer = player;
                    __result = true;
                    break;
                }
            }

            // Never fall through to ordinary spawn-center rejection sampling.
            return false;
        }
    }

    /// <summary>
    /// Re-checks the chosen point when the spawn system validates it.
    /// </summary>
    [HarmonyPatch(typeof(SpawnSystem), "IsSpawnPointGood")]
    private static class CheckHome
    {
        private static bool Prefix(SpawnSystem.SpawnData spawn,
                                   ref Vector3 spawnPoint, ref bool __result)
        {
            if (spawn.m_prefab != Prefabs.Actor)
                return true;

            // The probe is lifted 1.15 above the point so that Interior's upward ray starts under
            // the ceiling and its downward ray finds the floor.
            __result = Interior(spawnPoint + Vector3.up * 1.15f,
                                out Vector3 floor) && Vacant(floor);
            // The original spawn then uses the validated floor point, not the raw candidate.
            if (__result)
                spawnPoint = floor;

            return false;
        }
    }

    /// <summary>
    /// Replaces spawning for the companion entry. Only the owner of the spawner's network view
    /// creates the companion, and the original Spawn is skipped on every peer.
    /// </summary>
    [HarmonyPatch(typeof(SpawnSystem), "Spawn")]
    private static class Settle
    {
        private static bool Prefix(SpawnSystem __instance,
                                   SpawnSystem.SpawnData critter, Vector3 spawnPoint)
        {
            if (critter.m_prefab != Prefabs.Actor)
                return true;
            ZNetView spawner = __instance.GetComponent<ZNetView>();
            if (spawner && spawner.IsOwner())
                CompanionSpawner.Natural(spawner.GetZDO().m_uid, spawnPoint);
            return false;
        }
    }

    /// <summary>
    /// Case-insensitive substring match, so "Thatch_Roof" matches "roof". An empty word list yields
    /// false.
    /// </summary>
    private static bool Contains(string name, string[] words)
    {
        foreach (string word in words)
            if (name.IndexOf(word, StringComparison.OrdinalIgnoreCase) >= 0)
                return true;
        return false;
    }

    // A new wild companion must not overlap an existing unclaimed one.
    internal static bool WildNearby(Vector3 point, bool natural = false)
    {
        Nearby.Clear();
        float minimum = WorldRules.Spacing;
        // If Spacing were 1.5 zones, CeilToInt gives 2 and the search spans 3 zones around the
        // point, so every object within Spacing falls in the scanned sectors.
        int sectors = Mathf.CeilToInt(minimum / ZoneSystem.c_ZoneSize) + 1;
        ZDOMan.instance.FindSectorObjects(ZoneSystem.GetZone(point),
            new SimulationDistance(sectors), Nearby);
        SettlementHome? first = null;
        int independent = 0;
        foreach (ZDO obj in Nearby)
        {
            // Only living, non-spirit companions with no owner count. A missing health value
            // defaults to 1, which counts as alive.
            if (obj.GetPrefab() == "Ellavex_SagaCompanion".GetStableHashCode() &&
                !obj.GetBool("zsf_spirit") &&
                obj.GetFloat(ZDOVars.s_health, 1f) > 0f &&
                obj.GetLong("zsf_owner", 0L) == 0L)
            {
                float distance = Utils.DistanceXZ(point, obj.GetPosition());
                // For ordinary callers, any such companion within Spacing blocks the point.
                if (distance < minimum && !natural)
                    return true;
                // For natural spawns, a close neighbour blocks only if it is nearer than the
                // separation both homes allow, or if it is the second tolerated one.
                if (distance < minimum)
                {
                    // The home at the point is computed once, on the first close neighbour, and
                    // reused.
                    first ??= SettlementHome.At(point, Recruitment.At(point));
                    SettlementHome other = SettlementHome.At(
                        obj.GetPosition(), Recruitment.At(obj.GetPosition()));
                    // independent is incremented only when the separation test fails. The first
                    // tolerated neighbour sets it to 1, and the second reaches 2 and blocks.
                    if (distance < first.Value.Separation(other, minimum) ||
                        ++independent >= 2)
                        return true;
                }
            }
        }
        return false;
    }

    /// <summary>
    /// The area must be clear. In the Plains, a point inside a FulingVillage also needs that
    /// village to report Clear.
    /// </summary>
    internal static bool Vacant(Vector3 point)
    {
        if (!ClearAround(point) || (Recruitment.At(point) == Heightmap.Biome.Plains &&
                                    FulingVillage.At(point, out FulingVillage self) &&
                                    !self.Clear()))
            return false;
        return true;
    }

    /// <summary>
    /// Uses 24 m for players, crafting stations and monsters, and 18 m for player-built pieces.
    /// </summary>
    private static bool ClearAround(Vector3 point)
    {
        if (Player.IsPlayerInRange(point, 24f) ||
            WildNearby(point, true))
            return false;

        // A crafting station within 24 m on the XZ plane marks a player base.
        foreach (IMonoUpdater updater in CraftingStation.Instances)
            if (updater is CraftingStation station && station &&
                Utils.DistanceXZ(station.transform.position, point) < 24f)
                return false;

        // Blocks on living, untamed MonsterAI characters other than companions, measured in 3D by
        // squared distance.
        foreach (Character other in Character.GetAllCharacters())
            if (other && other is not Companion && other.GetBaseAI() is MonsterAI &&
                !other.IsDead() && !other.IsTamed() &&
                (other.transform.position - point).sqrMagnitude < 24f * 24f)
                return false;

        Pieces.Clear();
        Piece.GetAllPiecesInRadius(point, 18f, Pieces);
        foreach (Piece piece in Pieces)
            if (piece && piece.IsPlacedByPlayer())
                return false;
        return true;
    }

    /// <summary>
    /// Server-side version of the clearance test. It works from ZDOs, so it also covers zones that
    /// are not loaded locally.
    /// </summary>
    internal static bool RemoteSite(Vector3 point)
    {
        ZoneSystem zones = ZoneSystem.instance;
        foreach (ZNetPeer peer in ZNet.instance.GetPeers())
        {
            // Each peer's character ZDO stands in for a player position.
            ZDO player = ZDOMan.instance.GetZDO(peer.m_characterID);
            if (player != null &&
                (player.GetPosition() - point).sqrMagnitude < 24f * 24f)
                return false;
        }

        // Scans a two-sector neighbourhood and reuses the shared list.
        Nearby.Clear();
        ZDOMan.instance.FindSectorObjects(ZoneSystem.GetZone(point),
                                          new SimulationDistance(2), Nearby);
        bool village = false;
        Heightmap.Biome biome = Recruitment.At(point);
        FulingVillage? enclosingVillage = null;
        // Location proxies store their location's hash under s_location.
        int proxyPrefabHash = zones.m_locationProxyPrefab.name.GetStableHashCode();
        foreach (ZDO obj in Nearby)
        {
            Vector3 delta = obj.GetPosition() - point;
            if (obj.GetPrefab() == proxyPrefabHash)
            {
                ZoneSystem.ZoneLocation site =
                    LocationByHash(zones, obj.GetInt(ZDOVars.s_location));
                // An unknown location gives radius 0 and is ignored.
                float radius = site?.m_exteriorRadius ?? 0f;
                // Containment is tested on XZ only, so height differences do not matter.
                if (radius > 0f && delta.x * delta.x + delta.z * delta.z <=
                                   radius * radius)
                {
                    village = true;
                    if (biome == Heightmap.Biome.Plains &&
                        FulingVillage.At(site.m_prefabName, obj.GetPosition(),
                                         radius, point, out FulingVillage found))
                        enclosingVillage = found;
                }
            }

            // The blocking checks below apply only to objects within 24 m in 3D.
            if (delta.sqrMagnitude > 24f * 24f)
                continue;
            GameObject prefab = ZNetScene.instance.GetPrefab(obj.GetPrefab());
            if (!prefab)
                continue;
            // Blocks on a crafting station, a piece with a non-zero creator, or a living untamed
            // monster other than a companion.
            if (prefab.GetComponent<CraftingStation>() ||
                (prefab.GetComponent<Piece>() &&
                 obj.GetLong(ZDOVars.s_creator, 0L) != 0L) ||
                (obj.GetPrefab() != "Ellavex_SagaCompanion".GetStableHashCode() &&
                 prefab.GetComponent<MonsterAI>() &&
                 !obj.GetBool(ZDOVars.s_tamed) &&
                 obj.GetFloat(ZDOVars.s_health, 1f) > 0f))
                return false;
        }
        // The point must lie within some location's exterior, and an enclosing village must be
        // clear.
        if (!village || (enclosingVillage.HasValue && !enclosingVillage.Value.Clear()))
            return false;
        // An enclosing village is accepted outright when CampRules.Villages is set; otherwise
        // Recruitment.IsSettlement decides.
        return (enclosingVillage.HasValue && CampRules.Villages) ||
               Recruitment.IsSettlement(point, biome);
    }

    /// <summary>
    /// Decides whether a ray hit belongs to an unclaimed generated building; ceiling selects the
    /// roof rules instead of the wall rules.
    /// </summary>
    private static bool BuildingSurface(RaycastHit hit, Location site,
                                        bool ceiling)
    {
        Collider collider = hit.collider;
        Piece piece = collider.GetComponentInParent<Piece>();

        if (piece)
        {
            if (piece.IsPlacedByPlayer())
                return false;
            // Walls are judged by piece name alone.
            if (!ceiling)
                return Contains(piece.name, WallNames);

            // Hardwood floors, loft arches and masonry fill are still
            // load-bearing upper storey.  A sloped masonry hit may be the roof
            // peak over the opposite wall, so stone fill needs a downward
            // (underside) normal.
            return Contains(piece.name, RoofNames) ||
                   (site && Contains(site.name, BuildingNames) &&
                    (piece.name.Contains("floor") || piece.name.Contains("arch") ||
                     hit.normal.y < -0.65f && Contains(piece.name, MasonryBlocks)));
        }

        // Colliders of generated structures carry no Piece component.  Accept
        // them inside a building location while refusing terrain.
        if (!site || !Contains(site.name, BuildingNames) ||
            collider.GetComponentInParent<Heightmap>())
            return false;

        // A collider belonging to the very location being tested is accepted directly.
        Location hitSite = collider.GetComponentInParent<Location>();
        if (hitSite == site)
            return true;

        ZNetView networkedObject =
            collider.GetComponentInParent<ZNetView>();
        // Other structure colliders must sit under a valid network object with no creator.
        if (!networkedObject || !networkedObject.IsValid() ||
            networkedObject.GetZDO().GetLong(ZDOVars.s_creator, 0L) != 0)
            return false;
        string model = networkedObject.name;
        if (Contains(model, EnclosedModels))
            return true;
        // Otherwise the object name must match the roof list or the detached-wall list, depending
        // on the role.
        return Contains(model, ceiling ? RoofNames : DetachedWalls);
    }

    // Hut and tent canopies are recognised by the name of the collider or
    // one of its parents.
    private static bool HutRoof(Collider roof)
    {
        if (!roof)
            return false;
        Piece piece = roof.GetComponentInParent<Piece>();
        // Player-placed pieces never count as canopies.
        if (piece is not null && piece.IsPlacedByPlayer())
            return false;
        // Walks from the collider up to the root, so a matching name on any ancestor counts.
        for (Transform t = roof.transform; t; t = t.parent)
        {
            string n = t.name;
            if (Contains(n, RoofNames) ||
                n.IndexOf("goblinhut", StringComparison.OrdinalIgnoreCase) >= 0 ||
                n.IndexOf("goblin_hut", StringComparison.OrdinalIgnoreCase) >= 0 ||
                n.IndexOf("tent", StringComparison.OrdinalIgnoreCase) >= 0)
                return true;
        }
        return false;
    }

    /// <summary>
    /// Succeeds only inside a location, outside dungeon interiors, and in a biome with residents.
    /// It sets floor to the spot just above the hit floor.
    /// </summary>
    internal static bool Interior(Vector3 probe, out Vector3 floor)
    {
        floor = default;
        Location site = Location.GetLocation(probe, true);
        if (!site || Character.InInterior(probe))
            return false;

        Heightmap.Biome biome = Recruitment.At(probe);
        if (!Recruitment.HasResidents(biome))
            return false;
        // Village mode allows a hut canopy found from above and skips the wall count.
        bool village = biome == Heightmap.Biome.Plains &&
                       CampRules.Villages &&
                       FulingVillage.IsVillage(site.name);

        int mask = Solids;
        // The ceiling ray goes 7 m up. In villages it falls back to a ray cast down from 7 m
        // above, and roof then holds whichever hit succeeded.
        if (!Physics.Raycast(probe, Vector3.up, out RaycastHit roof,
                7f, mask, QueryTriggerInteraction.Ignore) ||
            !BuildingSurface(roof, site, true))
        {
            if (!village || !Physics.Raycast(probe + Vector3.up * 7f, Vector3.down,
                 out roof, 7f, mask, QueryTriggerInteraction.Ignore) ||
                !HutRoof(roof.collider))
                return false;
        }
        // The floor normal.y must be at least 0.72 and headroom at least 2.05, and the floor must
        // be above water. For example, a roof at 10.0 and a floor at 7.5 give 2.5 and pass.
        if (!Physics.Raycast(probe, Vector3.down, out RaycastHit beneath, 7f,
                mask, QueryTriggerInteraction.Ignore) ||
            beneath.normal.y < 0.72f ||
            roof.point.y - beneath.point.y < 2.05f ||
            beneath.point.y < ZoneSystem.instance.m_waterLevel)
            return false;
        // Raised 0.08 so the clearance capsule does not touch the floor.
        floor = beneath.point + Vector3.up * 0.08f;

        // Characters are not in the mask, so other recruits or bodies do not
        // block the spot.
        if (Physics.CheckCapsule(floor + Vector3.up * 0.38f,
                floor + Vector3.up * 1.55f, 0.32f,
                mask, QueryTriggerInteraction.Ignore))
            return false;
        // A hut canopy alone is enough in a village; walls are not required.
        if (village && HutRoof(roof.collider))
            return true;

        // Wall hits must be near-vertical, with abs(normal.y) below 0.64, and accepted by
        // BuildingSurface. At least two of the four directions must hit.
        Vector3 eye = floor + Vector3.up * 1.15f;
        int walls = 0;
        foreach (Vector3 dir in Walls)
        {
            if (Physics.Raycast(eye, dir, out RaycastHit wall, 7f,
                    mask, QueryTriggerInteraction.Ignore) &&
                Mathf.Abs(wall.normal.y) < 0.64f &&
                BuildingSurface(wall, site, false))
                walls++;
        }
        return walls >= 2 &&
               (village || Recruitment.IsSettlement(floor,
                   Recruitment.At(floor)));
    }

    /// <summary>
    /// First probes non-player pieces within max+6 of the player, then a grid over building
    /// locations. The first spot that passes Qualify is returned.
    /// </summary>
    internal static bool Find(Player player, float min, float max,
                              out Vector3 point)
    {
        point = default;
        List<Piece> pieces = new();
        Piece.GetAllPiecesInRadius(player.transform.position,
                                   max + 6f, pieces);
        // The random start, wrapped by the modulo, visits each piece once per call but from a
        // different place. Math.Max keeps the upper bound at 1 when no pieces were found.
        int start = UnityEngine.Random.Range(0, Math.Max(1, pieces.Count));
        // These let Qualify reuse one village's Clear result while consecutive candidates share
        // the same site.
        Location lastVillage = null;
        bool villageClear = false;

        for (int step = 0; step < pieces.Count; step++)
        {
            Piece piece = pieces[(start + step) % pieces.Count];
            if (!piece || piece.IsPlacedByPlayer())
                continue;

            // Floor pieces are probed 1.2 above, and roof pieces 0.85 below.
            if (piece.name.IndexOf("floor", StringComparison.OrdinalIgnoreCase) >= 0 &&
                Qualify(piece.transform.position + Vector3.up * 1.2f, player, min, max,
                        out point, ref lastVillage, ref villageClear))
                return true;

            if (Contains(piece.name, RoofNames) &&
                Qualify(piece.transform.position - Vector3.up * 0.85f, player, min, max,
                        out point, ref lastVillage, ref villageClear))
                return true;
        }

        foreach (Location location in (List<Location>)Locations.GetValue(null))
        {
            // Skips locations whose exterior circle cannot come within max of the player.
            if (!location || !Contains(location.name, BuildingNames) ||
                Utils.DistanceXZ(location.transform.position,
                                 player.transform.position) >
                    max + location.m_exteriorRadius)
                continue;

            // The bounds intersect the location's square with the player's max square in local
            // offsets. With radius 20, the player 30 east and max 15, x runs from 15 to 20, giving
            // 15 and 18.
            float radius = location.m_exteriorRadius;
            Vector3 centre = player.transform.position - location.transform.position;
            float minX = Mathf.Max(-radius, centre.x - max);
            float maxX = Mathf.Min(radius, centre.x + max);
            float minZ = Mathf.Max(-radius, centre.z - max);
            float maxZ = Mathf.Min(radius, centre.z + max);

            for (float x = minX; x <= maxX; x += 3f)
            for (float z = minZ; z <= maxZ; z += 3f)
            {
                Vector3 candidate = location.transform.position + new Vector3(x, 0, z);
                float distance = Utils.DistanceXZ(candidate, player.transform.position);
                // Drops grid points outside the exterior circle or the min–max ring, and points
                // with no ground height.
                if (x * x + z * z > radius * radius || distance < min ||
                    distance > max ||
                    !ZoneSystem.instance.GetGroundHeight(candidate, out float ground))
                    continue;

                // Tries 1.5 above ground for a ground floor, then 2.8 higher for an upper storey.
                candidate.y = ground + 1.5f;
                if (Qualify(candidate, player, min, max, out point, ref lastVillage,
                            ref villageClear) ||
                    Qualify(candidate + Vector3.up * 2.8f, player, min, max, out point,
                            ref lastVillage, ref villageClear))
                    return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Checks the min–max ring on XZ and Interior. On the server it also requires the zone to have
    /// been visited. Then come the village and surrounding clearance checks.
    /// </summary>
    private static bool Qualify(Vector3 probe, Player player, float min, float max,
        out Vector3 found, ref Location lastVillage, ref bool villageClear)
    {
        found = default;
        float planar = Utils.DistanceXZ(probe, player.transform.position);
        if (planar < min ||
            planar > max ||
            !Interior(probe, out found) ||
            (ZNet.instance.IsServer() && !VisitedZones.Has(found,
                Recruitment.At(found))))
            return false;

        Location site = Location.GetLocation(found, true);
        if (site && FulingVillage.IsVillage(site.name) &&
            Recruitment.At(found) == Heightmap.Biome.Plains)
        {
            // A village proxy has one centre Location.  Do not repeat the
            // village check for every house in such a large settlement.
            if (!ReferenceEquals(lastVillage, site))
            {
                lastVillage = site;
                villageClear = FulingVillage.At(site.name,
                    site.transform.position, site.m_exteriorRadius,
                    found, out FulingVillage village) && village.Clear();
            }
            if (!villageClear)
                return false;
        }

        // The village test was done above with caching, so only ClearAround remains rather than
        // Vacant.
        return ClearAround(found);
    }
}
