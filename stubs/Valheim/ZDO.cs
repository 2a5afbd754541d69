// Stand-in for the game's networked object data: ZDO (a key/value store), ZDOID, ZDOVars and ZDOExtraData.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public partial struct ZDOID : IEquatable<ZDOID>
{
    public static readonly ZDOID None = default;

    public ZDOID(long userID, uint id)
    {
        UserID = userID;
        ID = id;
    }

    public long UserID { get; }
    public uint ID { get; }

    public bool IsNone() => UserID == 0L && ID == 0U;
    public bool Equals(ZDOID other) => UserID == other.UserID && ID == other.ID;
    public override bool Equals(object obj) => obj is ZDOID other && Equals(other);
    public override int GetHashCode() => UserID.GetHashCode() ^ (int)ID;
    public override string ToString() => UserID + ":" + ID;
    public static bool operator ==(ZDOID a, ZDOID b) => a.Equals(b);
    public static bool operator !=(ZDOID a, ZDOID b) => !a.Equals(b);
}

public partial class ZDO
{
    public enum ObjectType { Default, Prioritized, Solid, Terrain }

    public ZDOID m_uid;
    private Vector3 m_position;
    private Quaternion m_rotation = Quaternion.identity;
    private int m_prefab;
    private long m_owner;
    /// <summary>Set when the ZDO was made without an object, so ZNetScene instantiates one for it.</summary>
    internal bool m_needsInstance;
    internal bool m_destroyed;
    internal readonly Dictionary<int, float> m_floats = new Dictionary<int, float>();
    internal readonly Dictionary<int, Vector3> m_vec3 = new Dictionary<int, Vector3>();
    internal readonly Dictionary<int, Quaternion> m_quats = new Dictionary<int, Quaternion>();
    internal readonly Dictionary<int, int> m_ints = new Dictionary<int, int>();
    internal readonly Dictionary<int, long> m_longs = new Dictionary<int, long>();
    internal readonly Dictionary<int, string> m_strings = new Dictionary<int, string>();
    internal readonly Dictionary<int, byte[]> m_byteArrays = new Dictionary<int, byte[]>();
    internal readonly Dictionary<ZDOExtraData.ConnectionType, ZDOID> m_connections = new Dictionary<ZDOExtraData.ConnectionType, ZDOID>();

    public bool Persistent { get; set; }
    public bool Distant { get; set; }
    public ObjectType Type { get; set; }

    public ZDO(ZDOID id, Vector3 position)
    {
        m_uid = id;
        m_position = position;
    }

    public bool IsValid() => !m_destroyed;
    public Vector3 GetPosition() => m_position;
    public void SetPosition(Vector3 pos) => m_position = pos;
    public Quaternion GetRotation() => m_rotation;
    public void SetRotation(Quaternion rot) => m_rotation = rot;
    public int GetPrefab() => m_prefab;
    public void SetPrefab(int prefab) => m_prefab = prefab;
    public long GetOwner() => m_owner;
    public void SetOwner(long uid) => m_owner = uid;
    public bool IsOwner() => m_owner == ZDOMan.GetSessionID();

    /// <summary>A ZDOID is stored as two long values under a pair of hashed keys.</summary>
    public static KeyValuePair<int, int> GetHashZDOID(string name)
        => new KeyValuePair<int, int>((name + "_u").GetStableHashCode(), (name + "_i").GetStableHashCode());

    public void Set(string name, float value) => Set(name.GetStableHashCode(), value);
    /// <summary>
    /// Each setter only writes this ZDO's dictionary, unlike the game, which also raises the data
    /// revision so that the change is sent to other peers.
    /// </summary>
    public void Set(int hash, float value) => m_floats[hash] = value;
    public void Set(string name, int value) => Set(name.GetStableHashCode(), value);
    public void Set(int hash, int value, bool okForNotOwner = false) => m_ints[hash] = value;
    public void Set(string name, bool value) => Set(name.GetStableHashCode(), value);
    public void Set(int hash, bool value) => Set(hash, value ? 1 : 0);
    public void Set(string name, long value) => Set(name.GetStableHashCode(), value);
    public void Set(int hash, long value) => m_longs[hash] = value;
    public void Set(string name, string value) => Set(name.GetStableHashCode(), value);
    public void Set(int hash, string value) => m_strings[hash] = value ?? "";
    public void Set(string name, Vector3 value) => Set(name.GetStableHashCode(), value);
    public void Set(int hash, Vector3 value) => m_vec3[hash] = value;
    public void Set(string name, Quaternion value) => Set(name.GetStableHashCode(), value);
    public void Set(int hash, Quaternion value) => m_quats[hash] = value;
    public void Set(string name, byte[] value) => Set(name.GetStableHashCode(), value);
    public void Set(int hash, byte[] value) => m_byteArrays[hash] = value;
    public void Set(string name, ZDOID id) => Set(GetHashZDOID(name), id);
    public void Set(KeyValuePair<int, int> hashes, ZDOID id)
    {
        Set(hashes.Key, id.UserID);
        Set(hashes.Value, (long)id.ID);
    }

    public float GetFloat(string name, float defaultValue = 0f) => GetFloat(name.GetStableHashCode(), defaultValue);
    public float GetFloat(int hash, float defaultValue = 0f) => m_floats.TryGetValue(hash, out float v) ? v : defaultValue;
    public int GetInt(string name, int defaultValue = 0) => GetInt(name.GetStableHashCode(), defaultValue);
    public int GetInt(int hash, int defaultValue = 0) => m_ints.TryGetValue(hash, out int v) ? v : defaultValue;
    public bool GetBool(string name, bool defaultValue = false) => GetBool(name.GetStableHashCode(), defaultValue);
    public bool GetBool(int hash, bool defaultValue = false) => m_ints.TryGetValue(hash, out int v) ? v != 0 : defaultValue;
    public long GetLong(string name, long defaultValue = 0L) => GetLong(name.GetStableHashCode(), defaultValue);
    public long GetLong(int hash, long defaultValue = 0L) => m_longs.TryGetValue(hash, out long v) ? v : defaultValue;
    public string GetString(string name, string defaultValue = "") => GetString(name.GetStableHashCode(), defaultValue);
    public string GetString(int hash, string defaultValue = "") => m_strings.TryGetValue(hash, out string v) ? v : defaultValue;
    public Vector3 GetVec3(string name, Vector3 defaultValue) => GetVec3(name.GetStableHashCode(), defaultValue);
    public Vector3 GetVec3(int hash, Vector3 defaultValue) => m_vec3.TryGetValue(hash, out Vector3 v) ? v : defaultValue;
    public bool GetVec3(string name, out Vector3 value) => GetVec3(name.GetStableHashCode(), out value);
    public bool GetVec3(int hash, out Vector3 value) => m_vec3.TryGetValue(hash, out value);
    public Quaternion GetQuaternion(string name, Quaternion defaultValue) => GetQuaternion(name.GetStableHashCode(), defaultValue);
    public Quaternion GetQuaternion(int hash, Quaternion defaultValue) => m_quats.TryGetValue(hash, out Quaternion v) ? v : defaultValue;
    public byte[] GetByteArray(string name, byte[] defaultValue = null) => GetByteArray(name.GetStableHashCode(), defaultValue);
    public byte[] GetByteArray(int hash, byte[] defaultValue = null) => m_byteArrays.TryGetValue(hash, out byte[] v) ? v : defaultValue;
    public ZDOID GetZDOID(string name) => GetZDOID(GetHashZDOID(name));
    public ZDOID GetZDOID(KeyValuePair<int, int> hashes)
    {
        long user = GetLong(hashes.Key);
        long id = GetLong(hashes.Value);
        return user == 0L && id == 0L ? ZDOID.None : new ZDOID(user, (uint)id);
    }

    public ZDOID GetConnectionZDOID(ZDOExtraData.ConnectionType type) => m_connections.TryGetValue(type, out ZDOID id) ? id : ZDOID.None;

    internal void Save(ZPackage pkg)
    {
        // Save and Load use a layout of this stub's own rather than the game's saved format; Load
        // reads the fields back in exactly this order, so both must change together.
        pkg.Write(m_uid);
        pkg.Write(m_position);
        pkg.Write(m_rotation);
        pkg.Write(m_prefab);
        pkg.Write(m_owner);
        pkg.Write(Distant);
        pkg.Write((int)Type);
        pkg.Write(m_floats.Count);
        foreach (var kv in m_floats) { pkg.Write(kv.Key); pkg.Write(kv.Value); }
        pkg.Write(m_vec3.Count);
        foreach (var kv in m_vec3) { pkg.Write(kv.Key); pkg.Write(kv.Value); }
        pkg.Write(m_quats.Count);
        foreach (var kv in m_quats) { pkg.Write(kv.Key); pkg.Write(kv.Value); }
        pkg.Write(m_ints.Count);
        foreach (var kv in m_ints) { pkg.Write(kv.Key); pkg.Write(kv.Value); }
        pkg.Write(m_longs.Count);
        foreach (var kv in m_longs) { pkg.Write(kv.Key); pkg.Write(kv.Value); }
        pkg.Write(m_strings.Count);
        foreach (var kv in m_strings) { pkg.Write(kv.Key); pkg.Write(kv.Value); }
        pkg.Write(m_byteArrays.Count);
        foreach (var kv in m_byteArrays) { pkg.Write(kv.Key); pkg.Write(kv.Value); }
        pkg.Write(m_connections.Count);
        foreach (var kv in m_connections) { pkg.Write((int)kv.Key); pkg.Write(kv.Value); }
    }

    internal static ZDO Load(ZPackage pkg)
    {
        var zdo = new ZDO(pkg.ReadZDOID(), pkg.ReadVector3()) { Persistent = true };
        zdo.m_rotation = pkg.ReadQuaternion();
        zdo.m_prefab = pkg.ReadInt();
        zdo.m_owner = pkg.ReadLong();
        zdo.Distant = pkg.ReadBool();
        zdo.Type = (ObjectType)pkg.ReadInt();
        for (int i = pkg.ReadInt(); i > 0; i--) zdo.m_floats[pkg.ReadInt()] = pkg.ReadSingle();
        for (int i = pkg.ReadInt(); i > 0; i--) zdo.m_vec3[pkg.ReadInt()] = pkg.ReadVector3();
        for (int i = pkg.ReadInt(); i > 0; i--) zdo.m_quats[pkg.ReadInt()] = pkg.ReadQuaternion();
        for (int i = pkg.ReadInt(); i > 0; i--) zdo.m_ints[pkg.ReadInt()] = pkg.ReadInt();
        for (int i = pkg.ReadInt(); i > 0; i--) zdo.m_longs[pkg.ReadInt()] = pkg.ReadLong();
        for (int i = pkg.ReadInt(); i > 0; i--) zdo.m_strings[pkg.ReadInt()] = pkg.ReadString();
        for (int i = pkg.ReadInt(); i > 0; i--) zdo.m_byteArrays[pkg.ReadInt()] = pkg.ReadByteArray();
        for (int i = pkg.ReadInt(); i > 0; i--) zdo.m_connections[(ZDOExtraData.ConnectionType)pkg.ReadInt()] = pkg.ReadZDOID();
        return zdo;
    }
}

/// <summary>Hashes of the keys the game itself stores in ZDOs.</summary>
public static partial class ZDOVars
{
    public static readonly int s_health = "health".GetStableHashCode();
    public static readonly int s_dead = "dead".GetStableHashCode();
    public static readonly int s_inBed = "inBed".GetStableHashCode();
    public static readonly int s_playerID = "playerID".GetStableHashCode();
    public static readonly int s_playerName = "playerName".GetStableHashCode();
    public static readonly int s_sleeping = "sleeping".GetStableHashCode();
}

/// <summary>Queries across the data of every ZDO in the world.</summary>
public static partial class ZDOExtraData
{
    public enum Type { Float, Vec3, Quat, Int, Long, String, ByteArray }
    public enum ConnectionType { None, Portal, SyncTransform, Target, Spawned }

    /// <summary>Every ZDO that holds a value of this type under this key hash.</summary>
    public static List<ZDOID> GetAllZDOIDsWithHash(Type type, int hash)
    {
        var result = new List<ZDOID>();
        if (ZDOMan.instance == null) return result;
        foreach (ZDO zdo in ZDOMan.instance.GetAllZDOs())
        {
            bool has = type switch
            {
                Type.Float => zdo.m_floats.ContainsKey(hash),
                Type.Vec3 => zdo.m_vec3.ContainsKey(hash),
                Type.Quat => zdo.m_quats.ContainsKey(hash),
                Type.Int => zdo.m_ints.ContainsKey(hash),
                Type.Long => zdo.m_longs.ContainsKey(hash),
                Type.String => zdo.m_strings.ContainsKey(hash),
                _ => zdo.m_byteArrays.ContainsKey(hash)
            };
            if (has) result.Add(zdo.m_uid);
        }
        return result;
    }
}
