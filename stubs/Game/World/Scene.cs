// Plain stand-in for the game, written from this project's callers: the prefab registry, the game object and the world boot.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

/// <summary>
/// Only one key is defined here; the game defines many more world keys.
/// </summary>
public enum GlobalKeys { NoPortals }

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new();
    readonly Dictionary<int, GameObject> m_namedPrefabs = new();
    readonly Dictionary<ZDO, ZNetView> m_instances = new();

    public void Awake()
    {
        instance = this;
        m_namedPrefabs.Clear();
        foreach (GameObject prefab in m_prefabs)
            if (prefab) m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
    }

    void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    void Update() => CreateObjects();

    internal bool IsPrefab(GameObject go) => m_prefabs.Contains(go) || go.transform.parent && IsPrefab(go.transform.parent.gameObject);
    internal void AddInstance(ZDO zdo, ZNetView view) => m_instances[zdo] = view;
    internal void RemoveInstance(ZDO zdo, ZNetView view) { if (m_instances.TryGetValue(zdo, out ZNetView v) && v == view) m_instances.Remove(zdo); }
    internal IEnumerable<ZNetView> Instances => m_instances.Values;

    public GameObject GetPrefab(string name) => GetPrefab(name.GetStableHashCode());

    public GameObject GetPrefab(int hash)
    {
        if (m_namedPrefabs.TryGetValue(hash, out GameObject prefab) && prefab) return prefab;
        prefab = m_prefabs.Find(p => p && p.name.GetStableHashCode() == hash);
        if (prefab) m_namedPrefabs[hash] = prefab;
        return prefab;
    }

    public ZNetView FindInstance(ZDO zdo) => zdo != null && m_instances.TryGetValue(zdo, out ZNetView view) && view ? view : null;

    public GameObject FindInstance(ZDOID id)
    {
        ZNetView view = FindInstance(ZDOMan.instance.GetZDO(id));
        return view ? view.gameObject : null;
    }

    public void Destroy(GameObject go)
    {
        ZNetView view = go.GetComponent<ZNetView>();
        if (view && view.GetZDO() is ZDO zdo)
        {
            view.ResetZDO();
            m_instances.Remove(zdo);
            ZDOMan.instance.DestroyZDO(zdo);
        }
        UnityEngine.Object.Destroy(go);
    }

    public bool IsAreaReady(Vector3 point) => ZoneSystem.instance && ZoneSystem.instance.IsZoneLoaded(point);

    void CreateObjects()
    {
        // Every ZDO inside a loaded zone that has no object yet gets one; objects whose ZDO is gone are removed.
        if (ZDOMan.instance == null || !ZoneSystem.instance) return;
        foreach (ZDO zdo in ZDOMan.instance.AllZDOs.ToList())
        {
            if (m_instances.ContainsKey(zdo) || !ZoneSystem.instance.IsZoneLoaded(zdo.GetSector())) continue;
            GameObject prefab = GetPrefab(zdo.GetPrefab());
            if (!prefab) continue;
            ZNetView.s_initZDO = zdo;
            try { UnityEngine.Object.Instantiate(prefab, zdo.GetPosition(), zdo.GetRotation()); }
            finally { ZNetView.s_initZDO = null; }
        }
        foreach (var kv in m_instances.ToList())
            if (!kv.Key.IsValid() || !kv.Value) { m_instances.Remove(kv.Key); if (kv.Value) UnityEngine.Object.Destroy(kv.Value.gameObject); }
    }
}

public class Game : MonoBehaviour
{
    public static Game instance;
    public static int m_worldLevel;
    public static float m_foodRate = 1f, m_carryWeightRate = 1f, m_moveStaminaRate = 1f;
    public GameObject m_playerPrefab;
    public string m_StartLocation = "StartTemple";

    void Awake() => instance = this;

    void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    void Update()
    {
        // When every player sleeps at night, time skips to the morning and the sleepers wake.
        List<Player> players = Player.GetAllPlayers();
        if (players.Count == 0 || !EnvMan.instance || !EnvMan.IsNight() || !players.TrueForAll(p => p && p.InBed() && p.IsSleeping())) return;
        EnvMan.instance.SkipToMorning();
        foreach (Player p in players) p.GetComponent<ZNetView>().InvokeRPC(ZNetView.Everybody, "SetSleeping", false);
    }

    public Player SpawnPlayer(Vector3 spawnPoint)
    {
        GameObject go = UnityEngine.Object.Instantiate(m_playerPrefab, spawnPoint, Quaternion.identity);
        Player player = go.GetComponent<Player>();
        if (Player.m_localPlayer != player) player.SetLocalPlayer();
        return player;
    }
}

public static class GameWorld
{
    public static GameObject Root { get; private set; }
    // The world goes to the platform's cloud storage where that is supported, else to the local folder.
    public static string WorldFile => Path.Combine(Utils.GetSaveDataPath(), FileHelpers.CloudStorageSupported ? "worlds_cloud" : "worlds_local", "World.db");
    const int Version = 1;

    public static void Start(string worldFolder)
    {
        if (Utils.GetSaveDataPath() == null) Utils.SetSaveDataPath(worldFolder);
        if (Root) UnityEngine.Object.DestroyImmediate(Root);
        Root = new GameObject("_GameMain");
        Root.SetActive(false);
        var prefabRoot = new GameObject("_Prefabs");
        prefabRoot.transform.SetParent(Root.transform, false);
        prefabRoot.SetActive(false);
        List<GameObject> prefabs = ActorPrefabs.Build();
        prefabs.AddRange(WorldPrefabs.Build(prefabRoot.transform));
        foreach (GameObject prefab in prefabs)
            if (!prefab.transform.parent) prefab.transform.SetParent(prefabRoot.transform, false);
        GameObject playerPrefab = prefabs.Find(p => p.name == "Player");
        GameObject grave = prefabs.Find(p => p.name == "Player_tombstone");
        if (playerPrefab && grave && !playerPrefab.GetComponent<Player>().m_tombstone) playerPrefab.GetComponent<Player>().m_tombstone = grave;
        // The character travels with its profile, not with the world file.
        if (playerPrefab && playerPrefab.GetComponent<ZNetView>() is ZNetView playerView) playerView.m_persistent = false;

        var net = Root.AddComponent<ZNet>();
        net.SetWorld(new World { m_name = "World", m_uid = Math.Abs(worldFolder.GetStableHashCode()) + 1L });
        Root.AddComponent<ZNetScene>().m_prefabs = prefabs;
        Root.AddComponent<ObjectDB>().m_items = prefabs.Where(p => p.GetComponent<ItemDrop>()).ToList();
        var zones = Root.AddComponent<ZoneSystem>();
        zones.m_zoneCtrlPrefab = prefabs.Find(p => p.name == "_ZoneCtrl");
        zones.m_locationProxyPrefab = prefabs.Find(p => p.name == "LocationProxy");
        zones.m_locations = WorldPrefabs.Locations;
        Root.AddComponent<Game>().m_playerPrefab = playerPrefab;
        Root.AddComponent<EnvMan>();
        Root.AddComponent<AudioMan>();
        Root.AddComponent<Pathfinding>();
        Root.SetActive(true);

        var hud = new GameObject("_GameHud");
        hud.transform.SetParent(Root.transform, false);
        hud.AddComponent<Canvas>().renderMode = RenderMode.ScreenSpaceOverlay;
        hud.AddComponent<Hud>();
        hud.AddComponent<MessageHud>();
        hud.AddComponent<Chat>();
        hud.AddComponent<Minimap>();
        hud.AddComponent<Menu>();
        hud.AddComponent<Console>();
        hud.AddComponent<InventoryGui>();

        if (File.Exists(WorldFile)) ReadWorld();
        else zones.PlaceStartLocations();
        zones.GenerateAround(Vector3.zero);
        Vector3 spawn = zones.GetLocationIcon(Game.instance.m_StartLocation, out Vector3 start) ? start : Vector3.zero;
        zones.GetGroundHeight(spawn, out float ground);
        spawn.y = Mathf.Max(spawn.y, ground) + 0.5f;
        Player player = Game.instance.SpawnPlayer(spawn + new Vector3(2f, 0f, 2f));

        var cameraObject = new GameObject("Main Camera") { tag = "MainCamera" };
        cameraObject.transform.SetParent(Root.transform, false);
        cameraObject.AddComponent<Camera>();
        cameraObject.AddComponent<GameCamera>();
        cameraObject.AddComponent<AudioListener>();
        cameraObject.transform.position = player.transform.position + new Vector3(0f, 2.5f, -4f);
    }

    public static void Save()
    {
        // The game's own save path: the ZDO table and the zone system prepare their copies, then both are written.
        ZDOMan.instance.PrepareSave();
        ZoneSystem.instance.PrepareSave();
        Directory.CreateDirectory(Path.GetDirectoryName(WorldFile));
        string temp = WorldFile + ".new";
        using (var writer = new BinaryWriter(File.Create(temp)))
        {
            writer.Write(Version);
            writer.Write(ZNet.instance.GetTimeSeconds());
            ZDOMan.instance.SaveAsync(writer);
            ZoneSystem.instance.SaveASync(writer);
        }
        File.Copy(temp, WorldFile, true);
        File.Delete(temp);
    }

    public static void Load()
    {
        // Drops every networked object except the local player, then reads the saved world back.
        ZNetView keep = Player.m_localPlayer ? Player.m_localPlayer.GetComponent<ZNetView>() : null;
        ZDO kept = keep ? keep.GetZDO() : null;
        foreach (ZNetView view in ZNetScene.instance.Instances.ToList())
            if (view && view != keep) { view.ResetZDO(); UnityEngine.Object.DestroyImmediate(view.gameObject); }
        ZDOMan.instance.Clear(zdo => zdo == kept);
        ReadWorld();
    }

    static void ReadWorld()
    {
        using var reader = new BinaryReader(File.OpenRead(WorldFile));
        int version = reader.ReadInt32();
        ZNet.instance.SetTimeSeconds(reader.ReadDouble());
        ZDOMan.instance.Load(reader, version);
        ZoneSystem.instance.Load(reader, version);
        if (Minimap.instance) Minimap.instance.ClearPins();
    }
}
