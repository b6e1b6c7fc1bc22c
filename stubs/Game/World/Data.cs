// Plain stand-in for the game, written from this project's callers: networked data (ZDO, ids, packages).
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

public static class StringExtensionMethods
{
    /// <summary>
    /// The result is not the game's GetStableHashCode for the same text. Keys made here, such as
    /// all the ZDOVars values, will not match hashes that the real game computes or stores.
    /// </summary>
    public static int GetStableHashCode(this string str)
    {
        uint hash = 2166136261;
        foreach (char c in str) { hash ^= c; hash *= 16777619; }
        return (int)hash;
    }
}

public struct Vector2i : IEquatable<Vector2i>
{
    public int x, y;
    public Vector2i(int x, int y) { this.x = x; this.y = y; }
    public static bool operator ==(Vector2i a, Vector2i b) => a.x == b.x && a.y == b.y;
    public static bool operator !=(Vector2i a, Vector2i b) => !(a == b);
    public static implicit operator Vector2s(Vector2i v) => new Vector2s(v.x, v.y);
    public bool Equals(Vector2i o) => this == o;
    public override bool Equals(object o) => o is Vector2i v && this == v;
    public override int GetHashCode() => x * 92821 ^ y;
    public override string ToString() => $"({x}, {y})";
}

public struct Vector2s : IEquatable<Vector2s>
{
    public short x, y;
    public Vector2s(int x, int y) { this.x = (short)x; this.y = (short)y; }
    public static bool operator ==(Vector2s a, Vector2s b) => a.x == b.x && a.y == b.y;
    public static bool operator !=(Vector2s a, Vector2s b) => !(a == b);
    public static implicit operator Vector2i(Vector2s v) => new Vector2i(v.x, v.y);
    public bool Equals(Vector2s o) => this == o;
    public override bool Equals(object o) => o is Vector2s v && this == v;
    public override int GetHashCode() => x * 92821 ^ y;
    public override string ToString() => $"({x}, {y})";
}

public struct ZDOID : IEquatable<ZDOID>
{
    public static readonly ZDOID None = default;
    public long UserID { get; }
    public uint ID { get; }
    public ZDOID(long userID, uint id) { UserID = userID; ID = id; }
    public bool IsNone() => UserID == 0 && ID == 0;
    public static bool operator ==(ZDOID a, ZDOID b) => a.UserID == b.UserID && a.ID == b.ID;
    public static bool operator !=(ZDOID a, ZDOID b) => !(a == b);
    public bool Equals(ZDOID o) => this == o;
    public override bool Equals(object o) => o is ZDOID z && this == z;
    public override int GetHashCode() => UserID.GetHashCode() ^ (int)ID * 486187739;
    public override string ToString() => UserID + ":" + ID;
}

public struct SimulationDistance
{
    public int m_area, m_distantArea;
    public bool m_includeDistant;
    public SimulationDistance(int area, int distantArea = 0, bool includeDistant = false) { m_area = area; m_distantArea = distantArea; m_includeDistant = includeDistant; }
}

public static class ZDOVars
{
    public static readonly int s_health = "health".GetStableHashCode(),
        s_aggravated = "aggravated".GetStableHashCode(), s_bodyVelHash = "body_vel".GetStableHashCode(), s_bodyAVelHash = "body_avel".GetStableHashCode(),
        s_velHash = "vel".GetStableHashCode(), s_haveTargetHash = "haveTarget".GetStableHashCode(), s_creator = "creator".GetStableHashCode(),
        s_dead = "dead".GetStableHashCode(), s_dodgeinv = "dodgeinv".GetStableHashCode(), s_emote = "emote".GetStableHashCode(),
        s_items = "items".GetStableHashCode(), s_location = "location".GetStableHashCode(), s_owner = "owner".GetStableHashCode(),
        s_ownerName = "ownerName".GetStableHashCode(), s_playerID = "playerID".GetStableHashCode(),
        s_pvp = "pvp".GetStableHashCode(), s_spawnPoint = "spawnpoint".GetStableHashCode(), s_tamed = "tamed".GetStableHashCode(),
        s_tameLastFeeding = "TameLastFeeding".GetStableHashCode(), s_tameTimeLeft = "TameTimeLeft".GetStableHashCode(),
        s_weaponLoaded = "weaponLoaded".GetStableHashCode(),
        s_chestItem = "ChestItem".GetStableHashCode(), s_helmetItem = "HelmetItem".GetStableHashCode(), s_legItem = "LegItem".GetStableHashCode(),
        s_shoulderItem = "ShoulderItem".GetStableHashCode(), s_shoulderItemQuality = "ShoulderItemQuality".GetStableHashCode(),
        s_shoulderItemVariant = "ShoulderItemVariant".GetStableHashCode(), s_utilityItem = "UtilityItem".GetStableHashCode(),
        s_trinketItem = "TrinketItem".GetStableHashCode(), s_leftItem = "LeftItem".GetStableHashCode(),
        s_leftItemQuality = "LeftItemQuality".GetStableHashCode(), s_leftItemVariant = "LeftItemVariant".GetStableHashCode(),
        s_rightItem = "RightItem".GetStableHashCode(), s_rightItemQuality = "RightItemQuality".GetStableHashCode(),
        s_leftBackItem = "LeftBackItem".GetStableHashCode(), s_leftBackItemQuality = "LeftBackItemQuality".GetStableHashCode(),
        s_leftBackItemVariant = "LeftBackItemVariant".GetStableHashCode(), s_rightBackItem = "RightBackItem".GetStableHashCode(),
        s_rightBackItemQuality = "RightBackItemQuality".GetStableHashCode(), s_hairItem = "HairItem".GetStableHashCode(),
        s_beardItem = "BeardItem".GetStableHashCode(), s_modelIndex = "ModelIndex".GetStableHashCode(),
        s_skinColor = "SkinColor".GetStableHashCode(), s_hairColor = "HairColor".GetStableHashCode(),
        s_tag = "tag".GetStableHashCode(), s_fuel = "fuel".GetStableHashCode(), s_inUse = "InUse".GetStableHashCode(),
        s_enabled = "enabled".GetStableHashCode(), s_permitted = "permitted".GetStableHashCode();
}

public static class ZDOExtraData
{
    public enum Type { Float, Vec3, Quat, Int, Long, String }
    public enum ConnectionType { None, Portal, SyncTransform }

    public static List<ZDOID> GetAllZDOIDsWithHash(Type type, int hash)
    {
        var found = new List<ZDOID>();
        if (ZDOMan.instance != null)
            foreach (ZDO zdo in ZDOMan.instance.AllZDOs)
                if (zdo.Has(type, hash)) found.Add(zdo.m_uid);
        return found;
    }
}

public class ZDO
{
    public enum ObjectType : sbyte { Default }

    public ZDOID m_uid;
    public bool Persistent { get; set; }
    public bool Distant { get; set; }
    public ObjectType Type { get; private set; }
    internal bool m_valid = true;
    long m_owner;
    int m_prefab;
    Vector3 m_position;
    Quaternion m_rotation = Quaternion.identity;
    readonly Dictionary<int, float> m_floats = new();
    readonly Dictionary<int, Vector3> m_vec3 = new();
    readonly Dictionary<int, Quaternion> m_quats = new();
    readonly Dictionary<int, int> m_ints = new();
    readonly Dictionary<int, long> m_longs = new();
    readonly Dictionary<int, string> m_strings = new();
    readonly Dictionary<int, byte[]> m_bytes = new();
    readonly Dictionary<int, ZDOID> m_ids = new();
    readonly Dictionary<ZDOExtraData.ConnectionType, ZDOID> m_connections = new();

    public ZDO(ZDOID id, Vector3 position) { m_uid = id; m_position = position; }

    public bool IsValid() => m_valid;
    public long GetOwner() => m_owner;
    public void SetOwner(long uid) => m_owner = uid;
    public bool HasOwner() => m_owner != 0;
    public bool IsOwner() => m_owner == ZDOMan.GetSessionID();
    public int GetPrefab() => m_prefab;
    public void SetPrefab(int prefab) => m_prefab = prefab;
    public void SetType(ObjectType type) => Type = type;
    public Vector3 GetPosition() => m_position;
    public void SetPosition(Vector3 pos) => m_position = pos;
    public Quaternion GetRotation() => m_rotation;
    public void SetRotation(Quaternion rot) => m_rotation = rot;
    public Vector2i GetSector() => ZoneSystem.GetZone(m_position);

    internal bool Has(ZDOExtraData.Type type, int hash) => type switch
    {
        ZDOExtraData.Type.Float => m_floats.ContainsKey(hash), ZDOExtraData.Type.Vec3 => m_vec3.ContainsKey(hash),
        ZDOExtraData.Type.Quat => m_quats.ContainsKey(hash), ZDOExtraData.Type.Int => m_ints.ContainsKey(hash),
        ZDOExtraData.Type.Long => m_longs.ContainsKey(hash), ZDOExtraData.Type.String => m_strings.ContainsKey(hash),
        _ => m_bytes.ContainsKey(hash),
    };

    static T Get<T>(Dictionary<int, T> map, int hash, T fallback) => map.TryGetValue(hash, out T v) ? v : fallback;

    /// <summary>
    /// These setters only store the value in a dictionary. The game's ZDO also raises its data
    /// revision so that the change is sent to other peers, and this stub has no such tracking.
    /// </summary>
    public void Set(int hash, float value) => m_floats[hash] = value;
    public void Set(int hash, Vector3 value) => m_vec3[hash] = value;
    public void Set(int hash, Quaternion value) => m_quats[hash] = value;
    public void Set(int hash, int value, bool okForNotOwner = false) => m_ints[hash] = value;
    public void Set(int hash, long value) => m_longs[hash] = value;
    public void Set(int hash, string value) => m_strings[hash] = value;
    public void Set(int hash, byte[] value) => m_bytes[hash] = value;
    public void Set(int hash, bool value) => m_ints[hash] = value ? 1 : 0;
    public void Set(int hash, ZDOID value) => m_ids[hash] = value;
    public void Set(string name, float value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, Vector3 value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, Quaternion value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, int value, bool okForNotOwner = false) => Set(name.GetStableHashCode(), value, okForNotOwner);
    public void Set(string name, long value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, string value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, byte[] value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, bool value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, ZDOID value) => Set(name.GetStableHashCode(), value);

    public float GetFloat(int hash, float defaultValue = 0f) => Get(m_floats, hash, defaultValue);
    public Vector3 GetVec3(int hash, Vector3 defaultValue) => Get(m_vec3, hash, defaultValue);
    public Quaternion GetQuaternion(int hash, Quaternion defaultValue) => Get(m_quats, hash, defaultValue);
    public int GetInt(int hash, int defaultValue = 0) => Get(m_ints, hash, defaultValue);
    public bool GetInt(int hash, out int value) => m_ints.TryGetValue(hash, out value);
    public long GetLong(int hash, long defaultValue = 0L) => Get(m_longs, hash, defaultValue);
    public string GetString(int hash, string defaultValue = "") => Get(m_strings, hash, defaultValue);
    public byte[] GetByteArray(int hash, byte[] defaultValue = null) => Get(m_bytes, hash, defaultValue);
    public bool GetBool(int hash, bool defaultValue = false) => m_ints.TryGetValue(hash, out int v) ? v != 0 : defaultValue;
    public ZDOID GetZDOID(int hash) => Get(m_ids, hash, ZDOID.None);
    public float GetFloat(string name, float defaultValue = 0f) => GetFloat(name.GetStableHashCode(), defaultValue);
    public Vector3 GetVec3(string name, Vector3 defaultValue) => GetVec3(name.GetStableHashCode(), defaultValue);
    public Quaternion GetQuaternion(string name, Quaternion defaultValue) => GetQuaternion(name.GetStableHashCode(), defaultValue);
    public int GetInt(string name, int defaultValue = 0) => GetInt(name.GetStableHashCode(), defaultValue);
    public bool GetInt(string name, out int value) => GetInt(name.GetStableHashCode(), out value);
    public long GetLong(string name, long defaultValue = 0L) => GetLong(name.GetStableHashCode(), defaultValue);
    public string GetString(string name, string defaultValue = "") => GetString(name.GetStableHashCode(), defaultValue);
    public byte[] GetByteArray(string name, byte[] defaultValue = null) => GetByteArray(name.GetStableHashCode(), defaultValue);
    public bool GetBool(string name, bool defaultValue = false) => GetBool(name.GetStableHashCode(), defaultValue);
    public ZDOID GetZDOID(string name) => GetZDOID(name.GetStableHashCode());

    public ZDOID GetConnectionZDOID(ZDOExtraData.ConnectionType type) => m_connections.TryGetValue(type, out ZDOID id) ? id : ZDOID.None;
    public void UpdateConnection(ZDOExtraData.ConnectionType type, ZDOID target)
    {
        if (target.IsNone()) m_connections.Remove(type); else m_connections[type] = target;
    }

    static void WriteMap<T>(ZPackage pkg, Dictionary<int, T> map, Action<T> write)
    {
        pkg.Write(map.Count);
        foreach (var kv in map) { pkg.Write(kv.Key); write(kv.Value); }
    }

    static void ReadMap<T>(ZPackage pkg, Dictionary<int, T> map, Func<T> read)
    {
        map.Clear();
        for (int n = pkg.ReadInt(); n > 0; n--) { int key = pkg.ReadInt(); map[key] = read(); }
    }

    /// <summary>
    /// The layout written here is this stub's own and is not the game's ZDO save format. ZDO data
    /// saved by the game cannot be read by Load below, and the reverse also fails.
    /// </summary>
    internal void Save(ZPackage pkg)
    {
        pkg.Write(m_uid); pkg.Write(m_owner); pkg.Write(m_prefab); pkg.Write(m_position); pkg.Write(m_rotation);
        pkg.Write((int)Type); pkg.Write(Persistent); pkg.Write(Distant);
        WriteMap(pkg, m_floats, pkg.Write); WriteMap(pkg, m_vec3, pkg.Write); WriteMap(pkg, m_quats, pkg.Write);
        WriteMap(pkg, m_ints, pkg.Write); WriteMap(pkg, m_longs, pkg.Write); WriteMap(pkg, m_strings, pkg.Write);
        WriteMap(pkg, m_bytes, pkg.Write); WriteMap(pkg, m_ids, pkg.Write);
        pkg.Write(m_connections.Count);
        foreach (var kv in m_connections) { pkg.Write((int)kv.Key); pkg.Write(kv.Value); }
    }

    internal static ZDO Load(ZPackage pkg)
    {
        var zdo = new ZDO(pkg.ReadZDOID(), Vector3.zero) { m_owner = pkg.ReadLong(), m_prefab = pkg.ReadInt() };
        zdo.m_position = pkg.ReadVector3(); zdo.m_rotation = pkg.ReadQuaternion();
        zdo.Type = (ObjectType)pkg.ReadInt(); zdo.Persistent = pkg.ReadBool(); zdo.Distant = pkg.ReadBool();
        ReadMap(pkg, zdo.m_floats, pkg.ReadSingle); ReadMap(pkg, zdo.m_vec3, pkg.ReadVector3); ReadMap(pkg, zdo.m_quats, pkg.ReadQuaternion);
        ReadMap(pkg, zdo.m_ints, pkg.ReadInt); ReadMap(pkg, zdo.m_longs, pkg.ReadLong); ReadMap(pkg, zdo.m_strings, pkg.ReadString);
        ReadMap(pkg, zdo.m_bytes, pkg.ReadByteArray); ReadMap(pkg, zdo.m_ids, pkg.ReadZDOID);
        for (int n = pkg.ReadInt(); n > 0; n--) zdo.m_connections[(ZDOExtraData.ConnectionType)pkg.ReadInt()] = pkg.ReadZDOID();
        return zdo;
    }
}

public class ZPackage
{
    readonly MemoryStream m_stream;
    readonly BinaryWriter m_writer;
    readonly BinaryReader m_reader;

    public ZPackage() { m_stream = new MemoryStream(); m_writer = new BinaryWriter(m_stream); m_reader = new BinaryReader(m_stream); }
    public ZPackage(byte[] data) : this() { m_writer.Write(data); m_stream.Position = 0; }
    public ZPackage(string base64) : this(Convert.FromBase64String(base64)) { }

    public void Write(bool v) => m_writer.Write(v);
    public void Write(int v) => m_writer.Write(v);
    public void Write(uint v) => m_writer.Write(v);
    public void Write(long v) => m_writer.Write(v);
    public void Write(float v) => m_writer.Write(v);
    public void Write(double v) => m_writer.Write(v);
    public void Write(string v) => m_writer.Write(v ?? "");
    public void Write(Vector3 v) { m_writer.Write(v.x); m_writer.Write(v.y); m_writer.Write(v.z); }
    public void Write(Quaternion v) { m_writer.Write(v.x); m_writer.Write(v.y); m_writer.Write(v.z); m_writer.Write(v.w); }
    public void Write(ZDOID v) { m_writer.Write(v.UserID); m_writer.Write(v.ID); }
    public void Write(byte[] v) { m_writer.Write(v.Length); m_writer.Write(v); }
    public void Write(ZPackage pkg) => Write(pkg.GetArray());

    public bool ReadBool() => m_reader.ReadBoolean();
    public int ReadInt() => m_reader.ReadInt32();
    public uint ReadUInt() => m_reader.ReadUInt32();
    public long ReadLong() => m_reader.ReadInt64();
    public float ReadSingle() => m_reader.ReadSingle();
    public double ReadDouble() => m_reader.ReadDouble();
    public string ReadString() => m_reader.ReadString();
    public Vector3 ReadVector3() => new Vector3(ReadSingle(), ReadSingle(), ReadSingle());
    public Quaternion ReadQuaternion() => new Quaternion(ReadSingle(), ReadSingle(), ReadSingle(), ReadSingle());
    public ZDOID ReadZDOID() => new ZDOID(ReadLong(), ReadUInt());
    public byte[] ReadByteArray() => m_reader.ReadBytes(ReadInt());

    public byte[] GetArray() { m_writer.Flush(); return m_stream.ToArray(); }
    public int GetPos() => (int)m_stream.Position;
    public void SetPos(int pos) => m_stream.Position = pos;
    public int Size() { m_writer.Flush(); return (int)m_stream.Length; }
}
