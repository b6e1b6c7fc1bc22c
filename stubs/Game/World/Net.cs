// Plain stand-in for the game, written from this project's callers: one process is the server and the local client,
// or the client of a peer; the other peers are machines the host connects, reads and speaks for.
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

public interface ISocket
{
    string GetHostName();
}

public class ZNetPeer
{
    public long m_uid;
    public ZDOID m_characterID;
    public ISocket m_socket;
    public string m_playerName = "";
    public Vector3 m_refPos;
    // The routed calls sent to this peer, in order: its machine is the host's to read.
    public readonly List<(string Method, object[] Parameters)> m_received = new();
    public bool IsReady() => m_uid != 0 && m_socket != null;
}

class PeerSocket : ISocket
{
    readonly string m_hostName;
    public PeerSocket(string hostName) => m_hostName = hostName;
    public string GetHostName() => m_hostName;
}

public class World
{
    public class BiomeData
    {
        public bool IsReady { get; internal set; }
    }

    public string m_name = "World";
    public long m_uid;
    public BiomeData m_biomeData = new BiomeData();
}

public class ZNet : MonoBehaviour
{
    public struct PlayerInfo
    {
        public string m_name;
        public ZDOID m_characterID;
        public Vector3 m_position;
    }

    public static ZNet instance;
    static long s_uid;
    public static bool m_openServer;
    public List<string> m_adminList = new();
    readonly List<ZNetPeer> m_peers = new();
    World m_world;
    double m_netTime = 2040.0;
    bool m_client;

    void Awake()
    {
        instance = this;
        if (s_uid == 0) s_uid = new System.Random().NextInt64(1, long.MaxValue);
        ZDOMan.instance ??= new ZDOMan();
        ZRoutedRpc.instance ??= new ZRoutedRpc();
    }

    void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    void Update() => m_netTime += Time.deltaTime;

    internal void SetWorld(World world) => m_world = world;
    internal void SetTimeSeconds(double time) => m_netTime = time;
    public static long GetUID() => s_uid;
    public static bool IsOpenServer() => m_openServer;
    public bool IsServer() => !m_client;
    /// <summary>
    /// Always false in this stub, so no process counts as a dedicated server, whereas the game
    /// returns true when it runs as one.
    /// </summary>
    public bool IsDedicated() => false;
    public World GetWorld() => m_world;
    public long GetWorldUID() => m_world?.m_uid ?? 0L;
    public double GetTimeSeconds() => m_netTime;
    public DateTime GetTime() => new DateTime((long)(m_netTime * TimeSpan.TicksPerSecond));
    public List<ZNetPeer> GetPeers() => m_peers;
    public ZNetPeer GetPeer(long uid) => m_peers.Find(p => p.m_uid == uid);
    public ZNetPeer GetServerPeer() => IsServer() ? null : m_peers.Find(p => p.m_uid != 0);
    public bool IsAdmin(string hostName) => m_adminList.Contains(hostName);

    // Another machine joins: its uid, player name, character and whether the admin list holds it.
    public ZNetPeer Connect(long uid, string playerName, ZDOID character, bool admin)
    {
        var peer = new ZNetPeer { m_uid = uid, m_playerName = playerName, m_characterID = character, m_socket = new PeerSocket(uid.ToString()) };
        if (admin) m_adminList.Add(peer.m_socket.GetHostName());
        m_peers.Add(peer);
        return peer;
    }

    // The world starts again as the client of the given peer, or as its own server when it is null:
    // the other peers are dropped and the scene starts anew, as on joining.
    public void Join(ZNetPeer server)
    {
        foreach (ZNetPeer peer in m_peers) m_adminList.Remove(peer.m_socket.GetHostName());
        m_peers.Clear();
        m_client = server != null;
        if (m_client) m_peers.Add(server);
        ZNetScene.instance.Awake();
    }

    public List<PlayerInfo> GetPlayerList()
    {
        var list = new List<PlayerInfo>();
        if (Player.m_localPlayer)
            list.Add(new PlayerInfo { m_name = Player.m_localPlayer.GetHoverName(), m_characterID = Player.m_localPlayer.GetZDOID(), m_position = Player.m_localPlayer.transform.position });
        foreach (ZNetPeer peer in m_peers)
            list.Add(new PlayerInfo { m_name = peer.m_playerName, m_characterID = peer.m_characterID, m_position = peer.m_refPos });
        return list;
    }
}

public class ZRoutedRpc
{
    public const long Everybody = 0L;
    public static ZRoutedRpc instance;
    readonly Dictionary<int, Action<long, object[]>> m_functions = new();

    internal static T Arg<T>(object value)
    {
        if (value is ZPackage pkg) return (T)(object)new ZPackage(pkg.GetArray());
        if (value is T same || value == null) return (T)value;
        return (T)Convert.ChangeType(value, typeof(T));
    }

    void Add(string name, Action<long, object[]> f) => m_functions[name.GetStableHashCode()] = f;
    public void Register(string name, Action<long> f) => Add(name, (s, a) => f(s));
    public void Register<T>(string name, Action<long, T> f) => Add(name, (s, a) => f(s, Arg<T>(a[0])));
    public void Register<T, U>(string name, Action<long, T, U> f) => Add(name, (s, a) => f(s, Arg<T>(a[0]), Arg<U>(a[1])));
    public void Register<T, U, V>(string name, Action<long, T, U, V> f) => Add(name, (s, a) => f(s, Arg<T>(a[0]), Arg<U>(a[1]), Arg<V>(a[2])));
    public void Register<T, U, V, W>(string name, Action<long, T, U, V, W> f) => Add(name, (s, a) => f(s, Arg<T>(a[0]), Arg<U>(a[1]), Arg<V>(a[2]), Arg<W>(a[3])));

    // A call without a target goes to the server: this process when it hosts, else its server peer.
    public void InvokeRoutedRPC(string methodName, params object[] parameters) => InvokeRoutedRPC(ZNet.instance && ZNet.instance.GetServerPeer() is ZNetPeer server ? server.m_uid : ZNet.GetUID(), methodName, parameters);
    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters) => InvokeRoutedRPC(targetPeerID, ZDOID.None, methodName, parameters);

    public void InvokeRoutedRPC(long targetPeerID, ZDOID targetZDO, string methodName, params object[] parameters)
    {
        // A call reaches each other peer it is for, and runs here when it is for this peer or everybody.
        if (ZNet.instance)
            foreach (ZNetPeer peer in ZNet.instance.GetPeers())
                if (targetPeerID == Everybody || targetPeerID == peer.m_uid) peer.m_received.Add((methodName, parameters));
        if (targetPeerID != Everybody && targetPeerID != ZNet.GetUID()) return;
        if (!targetZDO.IsNone())
        {
            ZDO zdo = ZDOMan.instance.GetZDO(targetZDO);
            ZNetView view = zdo == null || !ZNetScene.instance ? null : ZNetScene.instance.FindInstance(zdo);
            if (view) view.HandleRPC(ZNet.GetUID(), methodName, parameters);
        }
        else Receive(ZNet.GetUID(), methodName, parameters);
    }

    // A call that the sender's machine routed here runs the handler registered under its name.
    public void Receive(long sender, string methodName, params object[] parameters)
    {
        if (m_functions.TryGetValue(methodName.GetStableHashCode(), out var f)) f(sender, parameters);
    }
}

public class ZNetView : MonoBehaviour
{
    public const long Everybody = 0L;
    internal static ZDO s_initZDO;
    public bool m_persistent;
    public bool m_distant;
    public ZDO.ObjectType m_type;
    ZDO m_zdo;
    readonly Dictionary<int, Action<long, object[]>> m_functions = new();

    void Awake()
    {
        ZNetScene scene = ZNetScene.instance;
        if (!scene || ZDOMan.instance == null || scene.IsPrefab(gameObject)) return;
        if (s_initZDO != null) { m_zdo = s_initZDO; s_initZDO = null; }
        else
        {
            m_zdo = ZDOMan.instance.CreateNewZDO(transform.position, Utils.GetPrefabName(gameObject).GetStableHashCode());
            m_zdo.Persistent = m_persistent;
            m_zdo.Distant = m_distant;
            m_zdo.SetType(m_type);
            m_zdo.SetRotation(transform.rotation);
        }
        transform.SetPositionAndRotation(m_zdo.GetPosition(), m_zdo.GetRotation());
        scene.AddInstance(m_zdo, this);
    }

    void OnDestroy()
    {
        if (m_zdo != null && ZNetScene.instance) ZNetScene.instance.RemoveInstance(m_zdo, this);
    }

    internal void ResetZDO() => m_zdo = null;
    public ZDO GetZDO() => m_zdo;
    public bool IsValid() => m_zdo != null && m_zdo.IsValid();
    public bool IsOwner() => IsValid() && m_zdo.IsOwner();
    public bool HasOwner() => IsValid() && m_zdo.HasOwner();
    public void ClaimOwnership() { if (IsValid()) m_zdo.SetOwner(ZDOMan.GetSessionID()); }

    void Add(string name, Action<long, object[]> f) => m_functions[name.GetStableHashCode()] = f;
    public void Register(string name, Action<long> f) => Add(name, (s, a) => f(s));
    public void Register<T>(string name, Action<long, T> f) => Add(name, (s, a) => f(s, ZRoutedRpc.Arg<T>(a[0])));
    public void Register<T, U>(string name, Action<long, T, U> f) => Add(name, (s, a) => f(s, ZRoutedRpc.Arg<T>(a[0]), ZRoutedRpc.Arg<U>(a[1])));
    public void Register<T, U, V>(string name, Action<long, T, U, V> f) => Add(name, (s, a) => f(s, ZRoutedRpc.Arg<T>(a[0]), ZRoutedRpc.Arg<U>(a[1]), ZRoutedRpc.Arg<V>(a[2])));
    public void Register<T, U, V, W>(string name, Action<long, T, U, V, W> f) => Add(name, (s, a) => f(s, ZRoutedRpc.Arg<T>(a[0]), ZRoutedRpc.Arg<U>(a[1]), ZRoutedRpc.Arg<V>(a[2]), ZRoutedRpc.Arg<W>(a[3])));

    public void InvokeRPC(string method, params object[] parameters) => InvokeRPC(m_zdo?.GetOwner() ?? 0L, method, parameters);

    public void InvokeRPC(long targetID, string method, params object[] parameters)
    {
        if (!IsValid()) return;
        ZRoutedRpc.instance.InvokeRoutedRPC(targetID == 0L && !m_zdo.HasOwner() ? ZNet.GetUID() : targetID, m_zdo.m_uid, method, parameters);
    }

    internal void HandleRPC(long sender, string method, object[] parameters)
    {
        if (m_functions.TryGetValue(method.GetStableHashCode(), out var f)) f(sender, parameters);
    }
}

public class ZDOMan
{
    public static ZDOMan instance;
    readonly Dictionary<ZDOID, ZDO> m_objectsByID = new();
    uint m_nextUid;
    List<byte[]> m_saveData;

    public ZDOMan() => instance = this;

    public static long GetSessionID() => ZNet.GetUID();
    public IReadOnlyCollection<ZDO> AllZDOs => m_objectsByID.Values;

    public ZDO CreateNewZDO(Vector3 position, int prefabHash)
    {
        var zdo = new ZDO(new ZDOID(GetSessionID(), ++m_nextUid), position);
        zdo.SetOwner(GetSessionID());
        zdo.SetPrefab(prefabHash);
        m_objectsByID[zdo.m_uid] = zdo;
        return zdo;
    }

    public ZDO GetZDO(ZDOID id) => !id.IsNone() && m_objectsByID.TryGetValue(id, out ZDO zdo) ? zdo : null;

    public void DestroyZDO(ZDO zdo)
    {
        zdo.m_valid = false;
        m_objectsByID.Remove(zdo.m_uid);
    }

    internal void Clear(Predicate<ZDO> keep)
    {
        foreach (ZDO zdo in new List<ZDO>(m_objectsByID.Values))
            if (!keep(zdo)) DestroyZDO(zdo);
    }

    public void FindSectorObjects(Vector2i sector, SimulationDistance distance, List<ZDO> sectorObjects, List<ZDO> distantSectorObjects = null)
    {
        int far = distance.m_area + distance.m_distantArea;
        foreach (ZDO zdo in m_objectsByID.Values)
        {
            Vector2i at = zdo.GetSector();
            int d = Math.Max(Math.Abs(at.x - sector.x), Math.Abs(at.y - sector.y));
            if (d <= distance.m_area && (!zdo.Distant || distance.m_includeDistant || distantSectorObjects == null)) sectorObjects.Add(zdo);
            else if (d <= far && zdo.Distant && distantSectorObjects != null) distantSectorObjects.Add(zdo);
        }
    }

    public bool GetAllZDOsWithPrefabIterative(string prefab, List<ZDO> zdos, ref int index)
    {
        // Walks the occupied sectors in a fixed order, a few per call; index counts from 1.
        int hash = prefab.GetStableHashCode();
        var sectors = new SortedSet<(int, int)>();
        foreach (ZDO zdo in m_objectsByID.Values) { Vector2i s = zdo.GetSector(); sectors.Add((s.x, s.y)); }
        var ordered = new List<(int, int)>(sectors);
        int start = Math.Max(0, index - 1), end = Math.Min(ordered.Count, start + 8);
        var batch = new HashSet<(int, int)>(ordered.GetRange(start, end - start));
        foreach (ZDO zdo in m_objectsByID.Values)
        {
            Vector2i s = zdo.GetSector();
            if (zdo.GetPrefab() == hash && batch.Contains((s.x, s.y))) zdos.Add(zdo);
        }
        index = end + 1;
        return end >= ordered.Count;
    }

    public void ForceSendZDO(ZDOID id) => ForceSendZDO(0L, id);

    public void ForceSendZDO(long peerID, ZDOID id)
    {
        // Every peer of this process reads the same ZDO table, so a pushed copy is already current.
        ZDO zdo = GetZDO(id);
        if (zdo != null && ZNet.instance && ZNet.instance.GetPeer(peerID) is ZNetPeer peer && peer.m_characterID == id) peer.m_refPos = zdo.GetPosition();
    }

    public void PrepareSave()
    {
        m_saveData = new List<byte[]>();
        foreach (ZDO zdo in m_objectsByID.Values)
        {
            if (!zdo.Persistent) continue;
            var pkg = new ZPackage();
            zdo.Save(pkg);
            m_saveData.Add(pkg.GetArray());
        }
    }

    public void SaveAsync(BinaryWriter writer)
    {
        writer.Write(m_nextUid);
        writer.Write(m_saveData.Count);
        foreach (byte[] data in m_saveData) { writer.Write(data.Length); writer.Write(data); }
        m_saveData = null;
    }

    public void Load(BinaryReader reader, int version)
    {
        m_nextUid = Math.Max(m_nextUid, reader.ReadUInt32());
        for (int n = reader.ReadInt32(); n > 0; n--)
        {
            ZDO zdo = ZDO.Load(new ZPackage(reader.ReadBytes(reader.ReadInt32())));
            zdo.SetOwner(GetSessionID());
            if (!m_objectsByID.ContainsKey(zdo.m_uid)) m_objectsByID[zdo.m_uid] = zdo;
        }
    }
}

public class ZSyncTransform : MonoBehaviour
{
    ZNetView m_nview;

    void Awake() => m_nview = GetComponent<ZNetView>();
    void LateUpdate() => SyncNow();

    public void SyncNow()
    {
        if (!m_nview || !m_nview.IsValid()) return;
        ZDO zdo = m_nview.GetZDO();
        if (zdo.IsOwner()) { zdo.SetPosition(transform.position); zdo.SetRotation(transform.rotation); }
        else transform.SetPositionAndRotation(zdo.GetPosition(), zdo.GetRotation());
    }
}

public class ZSyncAnimation : MonoBehaviour
{
    ZNetView m_nview;
    Animator m_animator;

    void Awake() { m_nview = GetComponent<ZNetView>(); m_animator = GetComponentInChildren<Animator>(); }

    public static int GetHash(string name) => name.GetStableHashCode();

    public void SetBool(string name, bool value)
    {
        if (m_nview && m_nview.IsValid()) m_nview.GetZDO().Set("anim_" + name, value);
        if (m_animator) m_animator.SetBool(name, value);
    }

    /// <summary>
    /// Only the ZDO value is written here and the animator is left unchanged, unlike the bool and
    /// trigger setters, whereas the game also sets the float on the animator.
    /// </summary>
    public void SetFloat(string name, float value)
    {
        if (m_nview && m_nview.IsValid()) m_nview.GetZDO().Set("anim_" + name, value);
    }

    public void SetTrigger(string name)
    {
        if (m_nview && m_nview.IsValid()) m_nview.GetZDO().Set("anim_trigger", name);
        if (m_animator) m_animator.SetTrigger(name);
    }
}
