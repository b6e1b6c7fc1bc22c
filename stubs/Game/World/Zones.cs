// Plain stand-in for the game, written from this project's callers: zones, terrain, biomes, day and night, spawning.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

namespace SoftReferenceableAssets
{
    public struct SoftReference<T> where T : UnityEngine.Object
    {
        public T Asset;
        public SoftReference(T asset) => Asset = asset;
        public bool IsValid => Asset != null && Asset;
    }
}

public enum LiquidType { Water, Tar }

public class WorldGenerator
{
    public struct BiomeSector
    {
        public Heightmap.Biome Biome;
    }

    public static WorldGenerator instance;

    /// <summary>
    /// Biomes here come from fixed rings and eighth-circle sectors around the origin, unlike the
    /// game, whose biomes follow noise maps; for example, a point 2000 m out is BlackForest in an
    /// even sector and Swamp in an odd one.
    /// </summary>
    public Heightmap.Biome GetBiome(Vector3 p)
    {
        float r = Mathf.Sqrt(p.x * p.x + p.z * p.z);
        if (r > 10000f) return Heightmap.Biome.Ocean;
        if (p.z > 7000f) return Heightmap.Biome.DeepNorth;
        if (p.z < -7000f) return Heightmap.Biome.AshLands;
        if (r < 1000f) return Heightmap.Biome.Meadows;
        bool even = (int)((Mathf.Atan2(p.z, p.x) + Mathf.PI) / (Mathf.PI / 4f)) % 2 == 0;
        if (r < 2500f) return even ? Heightmap.Biome.BlackForest : Heightmap.Biome.Swamp;
        if (r < 4500f) return even ? Heightmap.Biome.Mountain : Heightmap.Biome.Plains;
        return even ? Heightmap.Biome.Mistlands : Heightmap.Biome.Plains;
    }

    // A lake fills one meadow zone north-east of the start: its shores slope down to a floor 4 m below the water.
    static readonly Vector2i s_lake = new Vector2i(7, 12);

    /// <summary>
    /// Heights are flat per biome except for the one lake zone, unlike the game's noise terrain; a
    /// point 8 m inside the lake's edge gets max(26, 32 − 8 × 0.5) = 28.
    /// </summary>
    public float GetHeight(Vector3 p)
    {
        Vector3 local = p - ZoneSystem.GetZonePos(s_lake);
        float shore = ZoneSystem.c_ZoneSize / 2f - Mathf.Max(Mathf.Abs(local.x), Mathf.Abs(local.z));
        return shore > 0f ? Mathf.Max(26f, 32f - shore * 0.5f) : LandHeight(p);
    }

    float LandHeight(Vector3 p) => GetBiome(p) switch
    {
        Heightmap.Biome.Ocean => 10f,
        Heightmap.Biome.Mountain => 90f,
        Heightmap.Biome.Swamp => 30.5f,
        _ => 32f,
    };

    /// <summary>
    /// useCache is ignored in this stub.
    /// </summary>
    public BiomeSector GetBiomeSector(Vector3 p, bool useCache) => new BiomeSector { Biome = GetBiome(ZoneSystem.GetZonePos(ZoneSystem.GetZone(p))) };
}

public class Heightmap : MonoBehaviour
{
    [Flags]
    public enum Biome { None = 0, Meadows = 1, Swamp = 2, Mountain = 4, BlackForest = 8, Plains = 16, AshLands = 32, DeepNorth = 64, Ocean = 256, Mistlands = 512 }

    static readonly List<Heightmap> s_heightmaps = new();
    public Biome m_biome;
    internal Vector2i m_zone;

    void Awake() => s_heightmaps.Add(this);
    void OnDestroy() => s_heightmaps.Remove(this);

    public static Heightmap FindHeightmap(Vector3 point) => s_heightmaps.Find(h => h && h.m_zone == ZoneSystem.GetZone(point));
    public Biome GetBiome(Vector3 point) => WorldGenerator.instance.GetBiome(point);
    /// <summary>
    /// In this stub, lava is only an AshLands point within 16 m of the heightmap's position, unlike
    /// the game, where lava follows the terrain's own painting.
    /// </summary>
    public bool IsLava(Vector3 point) => GetBiome(point) == Biome.AshLands && Utils.DistanceXZ(point, transform.position) < 16f;
}

public class ZoneSystem : MonoBehaviour
{
    public struct LocationInstance
    {
        public ZoneLocation m_location;
        public Vector3 m_position;
        public bool m_placed;
    }

    [Serializable]
    public class ZoneLocation
    {
        public string m_prefabName;
        public SoftReferenceableAssets.SoftReference<GameObject> m_prefab;
        public float m_exteriorRadius = 10f;
        public int Hash => m_prefabName.GetStableHashCode();
    }

    public static ZoneSystem instance;
    public const float c_ZoneSize = 64f;
    public float m_waterLevel = 30f;
    public int m_activeArea = 2;
    public GameObject m_zoneCtrlPrefab;
    public GameObject m_locationProxyPrefab;
    public List<ZoneLocation> m_locations = new();
    public Dictionary<Vector2i, LocationInstance> m_locationInstances = new();
    readonly HashSet<string> m_globalKeys = new(StringComparer.OrdinalIgnoreCase);
    readonly HashSet<Vector2i> m_generatedZones = new();
    readonly Dictionary<Vector2i, GameObject> m_zones = new();
    HashSet<string> m_tempGlobalKeysSaveClone;
    List<Vector2i> m_tempGeneratedZonesSaveClone;
    List<LocationInstance> m_tempLocationsSaveClone;
    Vector2i m_center;

    void Awake()
    {
        instance = this;
        WorldGenerator.instance = new WorldGenerator();
        if (ZNet.instance && ZNet.instance.GetWorld() is World world) world.m_biomeData.IsReady = true;
        ZRoutedRpc.instance.Register<List<string>>("GlobalKeys", RPC_GlobalKeys);
    }

    void OnDestroy()
    {
        if (instance == this) instance = null;
        foreach (GameObject zone in m_zones.Values) if (zone) Destroy(zone);
    }

    void Update()
    {
        // The zones load around the local player, or around the place it teleports to.
        Player player = Player.m_localPlayer;
        Transform reference = player ? player.transform : Camera.main ? Camera.main.transform : null;
        GenerateAround(player && player.IsTeleporting() ? player.TeleportTarget : reference ? reference.position : Vector3.zero);
    }

    public static Vector2i GetZone(Vector3 point) => new Vector2i(Mathf.FloorToInt((point.x + c_ZoneSize / 2f) / c_ZoneSize), Mathf.FloorToInt((point.z + c_ZoneSize / 2f) / c_ZoneSize));
    public static Vector3 GetZonePos(Vector2i zone) => new Vector3(zone.x * c_ZoneSize, 0f, zone.y * c_ZoneSize);

    internal void GenerateAround(Vector3 point)
    {
        m_center = GetZone(point);
        for (int x = -m_activeArea; x <= m_activeArea; x++)
            for (int y = -m_activeArea; y <= m_activeArea; y++)
            {
                var zone = new Vector2i(m_center.x + x, m_center.y + y);
                if (!m_zones.TryGetValue(zone, out GameObject ground) || !ground) m_zones[zone] = CreateGround(zone);
                if (m_generatedZones.Add(zone)) SpawnZone(zone);
            }
    }

    GameObject CreateGround(Vector2i zone)
    {
        Vector3 pos = GetZonePos(zone);
        pos.y = WorldGenerator.instance.GetHeight(pos);
        var go = new GameObject("Terrain " + zone) { layer = LayerMask.NameToLayer("terrain") };
        go.transform.position = pos;
        var map = go.AddComponent<Heightmap>();
        map.m_zone = zone;
        map.m_biome = WorldGenerator.instance.GetBiome(pos);
        var box = go.AddComponent<BoxCollider>();
        box.size = new Vector3(c_ZoneSize, 10f, c_ZoneSize);
        box.center = new Vector3(0f, -5f, 0f);
        return go;
    }

    void SpawnZone(Vector2i zone)
    {
        // A new zone gets its control object (the spawner) and the locations placed in it.
        Vector3 pos = GetZonePos(zone);
        pos.y = WorldGenerator.instance.GetHeight(pos);
        if (m_zoneCtrlPrefab) ZDOMan.instance.CreateNewZDO(pos, m_zoneCtrlPrefab.name.GetStableHashCode()).Persistent = true;
        if (!m_locationInstances.TryGetValue(zone, out LocationInstance site) || site.m_placed || !m_locationProxyPrefab) return;
        ZDO proxy = ZDOMan.instance.CreateNewZDO(site.m_position, m_locationProxyPrefab.name.GetStableHashCode());
        proxy.Persistent = true;
        proxy.Set(ZDOVars.s_location, site.m_location.Hash);
        GameObject prefab = site.m_location.m_prefab.Asset;
        foreach (CreatureSpawner spawner in prefab.GetComponentsInChildren<CreatureSpawner>(true))
            ZDOMan.instance.CreateNewZDO(site.m_position + spawner.transform.position - prefab.transform.position, spawner.m_creaturePrefab.name.GetStableHashCode()).Persistent = true;
        site.m_placed = true;
        m_locationInstances[zone] = site;
    }

    internal void PlaceStartLocations()
    {
        // The start temple sits at the world centre; an abandoned house stands in the next meadow zone;
        // a troll cave in the Black Forest and a mountain cave further out, both west of the start.
        RegisterLocation("StartTemple", Vector3.zero);
        RegisterLocation("WoodHouse1", new Vector3(64f, 0f, 20f));
        RegisterLocation("TrollCave", new Vector3(-1400f, 0f, -250f));
        RegisterLocation("MountainCave", new Vector3(-2800f, 0f, -500f));
    }

    void RegisterLocation(string name, Vector3 pos)
    {
        ZoneLocation location = GetLocation(name);
        if (location == null) return;
        pos.y = WorldGenerator.instance.GetHeight(pos);
        m_locationInstances[GetZone(pos)] = new LocationInstance { m_location = location, m_position = pos };
    }

    public ZoneLocation GetLocation(int hash) => m_locations.Find(l => l.Hash == hash);
    public ZoneLocation GetLocation(string name) => m_locations.Find(l => l.m_prefabName == name);

    public bool GetLocationIcon(string name, out Vector3 pos)
    {
        foreach (LocationInstance site in m_locationInstances.Values)
            if (site.m_location?.m_prefabName == name) { pos = site.m_position; return true; }
        pos = Vector3.zero;
        return false;
    }

    public bool IsZoneLoaded(Vector3 point) => IsZoneLoaded(GetZone(point));
    public bool IsZoneLoaded(Vector2i zone) => Math.Abs(zone.x - m_center.x) <= m_activeArea && Math.Abs(zone.y - m_center.y) <= m_activeArea && m_zones.ContainsKey(zone);

    public float GetGroundHeight(Vector3 p) => WorldGenerator.instance.GetHeight(p);

    public bool GetGroundHeight(Vector3 p, out float height)
    {
        height = GetGroundHeight(p);
        return IsZoneLoaded(p);
    }

    public bool GetSolidHeight(Vector3 p, out float height, int heightMargin = 1000)
    {
        int mask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain");
        if (Physics.Raycast(p + Vector3.up * heightMargin, Vector3.down, out RaycastHit hit, heightMargin + 1000f, mask, QueryTriggerInteraction.Ignore))
        {
            height = hit.point.y;
            return true;
        }
        return GetGroundHeight(p, out height);
    }

    public bool IsLava(Vector3 p, bool defaultIfNoHeightmap = false)
    {
        Heightmap map = Heightmap.FindHeightmap(p);
        return map ? map.IsLava(p) : defaultIfNoHeightmap;
    }

    public bool GetGlobalKey(GlobalKeys key) => GetGlobalKey(key.ToString());
    public bool GetGlobalKey(string name) => m_globalKeys.Contains(name);
    public bool GetGlobalKeyExact(string name) => m_globalKeys.TryGetValue(name, out string stored) && stored == name;
    public List<string> GetGlobalKeys() => m_globalKeys.ToList();

    public void SetGlobalKey(string name)
    {
        GlobalKeyAdd(name);
        SendGlobalKeys();
    }

    public void RemoveGlobalKey(string name)
    {
        m_globalKeys.Remove(name);
        SendGlobalKeys();
    }

    /// <summary>
    /// canSaveToServerOptionKeys is ignored in this stub.
    /// </summary>
    public void GlobalKeyAdd(string keyStr, bool canSaveToServerOptionKeys = true)
    {
        m_globalKeys.Remove(keyStr);
        m_globalKeys.Add(keyStr);
    }

    void SendGlobalKeys() => ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, "GlobalKeys", m_globalKeys.ToList());

    public void RPC_GlobalKeys(long sender, List<string> keys)
    {
        m_globalKeys.Clear();
        foreach (string key in keys) GlobalKeyAdd(key);
    }

    public void PrepareSave()
    {
        m_tempGlobalKeysSaveClone = new HashSet<string>(m_globalKeys);
        m_tempGeneratedZonesSaveClone = m_generatedZones.ToList();
        m_tempLocationsSaveClone = m_locationInstances.Values.ToList();
    }

    public void SaveASync(BinaryWriter writer)
    {
        writer.Write(m_tempGeneratedZonesSaveClone.Count);
        foreach (Vector2i zone in m_tempGeneratedZonesSaveClone) { writer.Write(zone.x); writer.Write(zone.y); }
        writer.Write(m_tempGlobalKeysSaveClone.Count);
        foreach (string key in m_tempGlobalKeysSaveClone) writer.Write(key);
        writer.Write(m_tempLocationsSaveClone.Count);
        foreach (LocationInstance site in m_tempLocationsSaveClone)
        {
            writer.Write(site.m_location.m_prefabName);
            writer.Write(site.m_position.x); writer.Write(site.m_position.y); writer.Write(site.m_position.z);
            writer.Write(site.m_placed);
        }
        m_tempGlobalKeysSaveClone = null;
        m_tempGeneratedZonesSaveClone = null;
        m_tempLocationsSaveClone = null;
    }

    /// <summary>
    /// version is ignored in this stub, which reads only the layout SaveASync writes.
    /// </summary>
    public void Load(BinaryReader reader, int version)
    {
        m_generatedZones.Clear();
        for (int n = reader.ReadInt32(); n > 0; n--) m_generatedZones.Add(new Vector2i(reader.ReadInt32(), reader.ReadInt32()));
        m_globalKeys.Clear();
        for (int n = reader.ReadInt32(); n > 0; n--) GlobalKeyAdd(reader.ReadString());
        m_locationInstances.Clear();
        for (int n = reader.ReadInt32(); n > 0; n--)
        {
            ZoneLocation location = GetLocation(reader.ReadString());
            var pos = new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
            bool placed = reader.ReadBoolean();
            if (location != null) m_locationInstances[GetZone(pos)] = new LocationInstance { m_location = location, m_position = pos, m_placed = placed };
        }
    }
}

internal class LocationProxy : MonoBehaviour
{
    void Start()
    {
        // Builds the location this proxy stands for, as a child, from the hash stored in its ZDO.
        var view = GetComponent<ZNetView>();
        if (!view || !view.IsValid() || !ZoneSystem.instance) return;
        var location = ZoneSystem.instance.GetLocation(view.GetZDO().GetInt(ZDOVars.s_location));
        if (location == null || !location.m_prefab.IsValid) return;
        GameObject site = Instantiate(location.m_prefab.Asset, transform.position, transform.rotation);
        site.name = location.m_prefabName;
        site.transform.SetParent(transform, true);
    }
}

public class Location : MonoBehaviour
{
    static readonly List<Location> s_allLocations = new();
    public float m_exteriorRadius = 20f;

    void Awake() => s_allLocations.Add(this);
    void OnDestroy() => s_allLocations.Remove(this);

    public static Location GetLocation(Vector3 point, bool limitArea = true)
    {
        // With limitArea only a location whose exterior radius holds the point counts; without, the nearest one.
        Location best = null;
        float bestDistance = float.MaxValue;
        foreach (Location location in s_allLocations)
        {
            if (!location) continue;
            float d = Utils.DistanceXZ(location.transform.position, point);
            if ((!limitArea || d < location.m_exteriorRadius) && d < bestDistance) { best = location; bestDistance = d; }
        }
        return best;
    }
}

public class EnvMan : MonoBehaviour
{
    public static EnvMan instance;
    public long m_dayLengthSec = 1200L;
    bool m_skipTime;

    void Awake() => instance = this;

    void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    void Update() => m_skipTime = false;

    public float GetDayFraction() => ZNet.instance ? (float)(ZNet.instance.GetTimeSeconds() % m_dayLengthSec / m_dayLengthSec) : 0.5f;
    public static bool IsNight() => instance && (instance.GetDayFraction() < 0.25f || instance.GetDayFraction() > 0.75f);
    public bool IsTimeSkipping() => m_skipTime;
    public bool CanSleep() => IsNight();

    public void SkipToMorning()
    {
        double now = ZNet.instance.GetTimeSeconds();
        double day = Math.Floor(now / m_dayLengthSec) * m_dayLengthSec;
        double morning = day + m_dayLengthSec * 0.25;
        if (morning <= now) morning += m_dayLengthSec;
        ZNet.instance.SetTimeSeconds(morning);
        m_skipTime = true;
    }
}

public class SpawnSystemList : MonoBehaviour
{
    public List<SpawnSystem.SpawnData> m_spawners = new();
}

public class SpawnSystem : MonoBehaviour
{
    [Serializable]
    public class SpawnData
    {
        public string m_name = "";
        public bool m_enabled = true;
        public GameObject m_prefab;
        public Heightmap.Biome m_biome;
        public int m_maxSpawned = 1;
        public float m_spawnInterval = 4f;
        public float m_spawnChance = 100f;
        public float m_spawnDistance = 10f;
        public float m_spawnRadiusMin, m_spawnRadiusMax;
        public float m_groupRadius = 3f;
        public float m_groundOffset = 0.5f;
        public float m_minAltitude = -1000f, m_maxAltitude = 1000f;
        public float m_maxTilt = 35f;
    }

    public const float m_spawnDistanceMin = 40f, m_spawnDistanceMax = 80f;
    public List<SpawnSystemList> m_spawnLists = new();
    ZNetView m_nview;
    float m_timer;

    void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        foreach (SpawnSystemList list in GetComponents<SpawnSystemList>())
            if (!m_spawnLists.Contains(list)) m_spawnLists.Add(list);
    }

    void Update()
    {
        m_timer += Time.deltaTime;
        if (m_timer < 4f) return;
        m_timer = 0f;
        UpdateSpawning();
    }

    void UpdateSpawning()
    {
        if (!m_nview || !m_nview.IsValid() || !m_nview.IsOwner() || !ZNet.instance) return;
        DateTime now = ZNet.instance.GetTime();
        foreach (SpawnSystemList list in m_spawnLists)
            if (list) UpdateSpawnList(list.m_spawners, now, false);
    }

    void UpdateSpawnList(List<SpawnData> spawners, DateTime currentTime, bool eventSpawners)
    {
        ZDO zdo = m_nview.GetZDO();
        var allPlayers = Player.GetAllPlayers().FindAll(p => p && Utils.DistanceXZ(p.transform.position, transform.position) < ZoneSystem.c_ZoneSize * 2f);
        if (allPlayers.Count == 0) return;
        foreach (SpawnData critter in spawners)
        {
            if (!critter.m_enabled || !critter.m_prefab) continue;
            string stamp = "b_" + critter.m_prefab.name + critter.m_name;
            DateTime last = new DateTime(zdo.GetLong(stamp, 0L));
            if ((currentTime - last).TotalSeconds < critter.m_spawnInterval) continue;
            zdo.Set(stamp, currentTime.Ticks);
            if (UnityEngine.Random.Range(0f, 100f) > critter.m_spawnChance) continue;
            if (CountNearby(critter.m_prefab) >= critter.m_maxSpawned) continue;
            if (!FindBaseSpawnPoint(critter, allPlayers, out Vector3 spawnCenter, out Player targetPlayer)) continue;
            for (int attempt = 0; attempt < 5; attempt++)
            {
                Vector2 offset = attempt == 0 ? Vector2.zero : UnityEngine.Random.insideUnitCircle * critter.m_groupRadius;
                Vector3 spawnPoint = spawnCenter + new Vector3(offset.x, 0f, offset.y);
                if (!IsSpawnPointGood(critter, ref spawnPoint)) continue;
                Spawn(critter, spawnPoint, eventSpawners);
                break;
            }
        }
    }

    int CountNearby(GameObject prefab)
    {
        var nearby = new List<ZDO>();
        ZDOMan.instance.FindSectorObjects(ZoneSystem.GetZone(transform.position), new SimulationDistance(1), nearby);
        int hash = prefab.name.GetStableHashCode();
        return nearby.Count(z => z.GetPrefab() == hash);
    }

    bool FindBaseSpawnPoint(SpawnData spawn, List<Player> allPlayers, out Vector3 spawnCenter, out Player targetPlayer)
    {
        float min = spawn.m_spawnRadiusMin > 0f ? spawn.m_spawnRadiusMin : m_spawnDistanceMin;
        float max = spawn.m_spawnRadiusMax > 0f ? spawn.m_spawnRadiusMax : m_spawnDistanceMax;
        for (int attempt = 0; attempt < 20; attempt++)
        {
            Player player = allPlayers[UnityEngine.Random.Range(0, allPlayers.Count)];
            Vector2 dir = UnityEngine.Random.insideUnitCircle.normalized;
            Vector3 point = player.transform.position + new Vector3(dir.x, 0f, dir.y) * UnityEngine.Random.Range(min, max);
            if (!ZoneSystem.instance.IsZoneLoaded(point) || (WorldGenerator.instance.GetBiome(point) & spawn.m_biome) == 0) continue;
            point.y = ZoneSystem.instance.GetGroundHeight(point);
            spawnCenter = point;
            targetPlayer = player;
            return true;
        }
        spawnCenter = Vector3.zero;
        targetPlayer = null;
        return false;
    }

    bool IsSpawnPointGood(SpawnData spawn, ref Vector3 spawnPoint)
    {
        if (!ZoneSystem.instance.GetSolidHeight(spawnPoint, out float height)) return false;
        spawnPoint.y = height;
        float altitude = height - ZoneSystem.instance.m_waterLevel;
        if (altitude < spawn.m_minAltitude || altitude > spawn.m_maxAltitude) return false;
        if ((WorldGenerator.instance.GetBiome(spawnPoint) & spawn.m_biome) == 0) return false;
        if (spawn.m_spawnDistance > 0f && Player.IsPlayerInRange(spawnPoint, spawn.m_spawnDistance)) return false;
        return true;
    }

    /// <summary>
    /// eventSpawner is ignored and the creature is only instantiated, unlike the game, which also
    /// sets up the spawned creature, such as its level.
    /// </summary>
    void Spawn(SpawnData critter, Vector3 spawnPoint, bool eventSpawner)
    {
        Quaternion rotation = Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f);
        Instantiate(critter.m_prefab, spawnPoint + Vector3.up * critter.m_groundOffset, rotation);
    }
}

public class Floating : MonoBehaviour
{
    /// <summary>
    /// waveFactor is ignored and water is flat, and tar always gives -10000 in this stub, unlike
    /// the game, where waves and tar volumes set the level.
    /// </summary>
    public static float GetLiquidLevel(Vector3 p, float waveFactor = 1f, LiquidType type = LiquidType.Water) =>
        type == LiquidType.Tar || !ZoneSystem.instance ? -10000f : ZoneSystem.instance.m_waterLevel;
}

public class FloatingTerrain : MonoBehaviour { }

public class FloatingTerrainDummy : MonoBehaviour
{
    public FloatingTerrain m_parent;
}

public class ParticleMist : MonoBehaviour
{
    public const float c_mistSight = 15f;

    public static bool IsMistBlocked(Vector3 start, Vector3 end)
    {
        if (WorldGenerator.instance == null || Vector3.Distance(start, end) <= c_mistSight) return false;
        return WorldGenerator.instance.GetBiome(start) == Heightmap.Biome.Mistlands || WorldGenerator.instance.GetBiome(end) == Heightmap.Biome.Mistlands;
    }
}

public class Pathfinding : MonoBehaviour
{
    public enum AgentType { HumanoidNoSwim = 5, HumanoidAvoidWater }

    public static Pathfinding instance;

    void Awake() => instance = this;

    void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    /// <summary>
    /// A straight two-point path stands in for the game's navigation-mesh search, and
    /// requireFullPath, cleanup and havePath are ignored.
    /// </summary>
    public bool GetPath(Vector3 from, Vector3 to, List<Vector3> path, AgentType agentType, bool requireFullPath = false, bool cleanup = true, bool havePath = false)
    {
        // A straight path, refused when a solid blocks it at knee height or when it ends in deep water for walkers.
        path.Clear();
        int mask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece");
        if (Physics.Linecast(from + Vector3.up * 0.5f, to + Vector3.up * 0.5f, mask, QueryTriggerInteraction.Ignore)) return false;
        bool swims = agentType != AgentType.HumanoidNoSwim && agentType != AgentType.HumanoidAvoidWater;
        if (!swims && ZoneSystem.instance && ZoneSystem.instance.GetGroundHeight(to) < ZoneSystem.instance.m_waterLevel - 1f) return false;
        path.Add(from);
        path.Add(to);
        return true;
    }
}
