// Stand-in for the game: ZDO (a networked object's saved values), ZDOID, ZDOMan (creates, finds
// and destroys ZDOs, indexed by sector), ZDOVars, the stable string hash and the small vector
// types the game uses for sectors and grid positions.
using System;
using System.Collections.Generic;
using UnityEngine;

public static class StringExtensionMethods
{
    /// <summary>A hash of the string that is the same in every run and process (FNV-1a).</summary>
    public static int GetStableHashCode(this string str)
    {
        // This is not the game's own string hash, so a hash made here differs from the one the
        // game makes for the same name, and from any value it saved under that name.
        unchecked
        {
            uint hash = 2166136261;
            if (str != null)
            {
                foreach (char c in str)
                {
                    hash ^= c;
                    hash *= 16777619;
                }
            }
            return (int)hash;
        }
    }
}

public struct Vector2i : IEquatable<Vector2i>
{
    public int x;
    public int y;

    public Vector2i(int x, int y) { this.x = x; this.y = y; }

    public bool Equals(Vector2i other) { return x == other.x && y == other.y; }
    public override bool Equals(object obj) { return obj is Vector2i o && Equals(o); }
    public override int GetHashCode() { return x * 397 ^ y; }
    public static bool operator ==(Vector2i a, Vector2i b) { return a.Equals(b); }
    public static bool operator !=(Vector2i a, Vector2i b) { return !a.Equals(b); }
    public override string ToString() { return "(" + x + ", " + y + ")"; }
}

public struct Vector2s : IEquatable<Vector2s>
{
    public short x;
    public short y;

    public Vector2s(int x, int y) { this.x = (short)x; this.y = (short)y; }

    public bool Equals(Vector2s other) { return x == other.x && y == other.y; }
    public override bool Equals(object obj) { return obj is Vector2s o && Equals(o); }
    public override int GetHashCode() { return x * 397 ^ y; }
    public static bool operator ==(Vector2s a, Vector2s b) { return a.Equals(b); }
    public static bool operator !=(Vector2s a, Vector2s b) { return !a.Equals(b); }
    public override string ToString() { return "(" + x + ", " + y + ")"; }
}

public struct ZDOID : IEquatable<ZDOID>
{
    public static readonly ZDOID None = new ZDOID(0L, 0u);

    public ZDOID(long userID, uint id)
    {
        UserID = userID;
        ID = id;
    }

    public long UserID { get; }

    public uint ID { get; }

    public bool IsNone() { return UserID == 0L && ID == 0u; }

    public bool Equals(ZDOID other) { return UserID == other.UserID && ID == other.ID; }
    public override bool Equals(object obj) { return obj is ZDOID o && Equals(o); }
    public override int GetHashCode() { return UserID.GetHashCode() ^ (int)ID * 397; }
    public static bool operator ==(ZDOID a, ZDOID b) { return a.Equals(b); }
    public static bool operator !=(ZDOID a, ZDOID b) { return !a.Equals(b); }
    public override string ToString() { return UserID + ":" + ID; }
}

public static class ZDOVars
{
    public static readonly int s_creator = "creator".GetStableHashCode();
    public static readonly int s_dead = "dead".GetStableHashCode();
    public static readonly int s_health = "health".GetStableHashCode();
    public static readonly int s_maxHealth = "max_health".GetStableHashCode();
    public static readonly int s_helmetItem = "HelmetItem".GetStableHashCode();
    public static readonly int s_shoulderItem = "ShoulderItem".GetStableHashCode();
    public static readonly int s_leftItem = "LeftItem".GetStableHashCode();
    public static readonly int s_rightItem = "RightItem".GetStableHashCode();
    public static readonly int s_inUse = "InUse".GetStableHashCode();
    public static readonly int s_items = "items".GetStableHashCode();
    public static readonly int s_level = "level".GetStableHashCode();
    public static readonly int s_location = "location".GetStableHashCode();
    public static readonly int s_owner = "owner".GetStableHashCode();
    public static readonly int s_ownerName = "ownerName".GetStableHashCode();
    public static readonly int s_item = "item".GetStableHashCode();
    public static readonly int s_patrol = "patrol".GetStableHashCode();
    public static readonly int s_patrolPoint = "patrolPoint".GetStableHashCode();
    public static readonly int s_playerID = "playerID".GetStableHashCode();
    public static readonly int s_playerName = "playerName".GetStableHashCode();
    public static readonly int s_scaleHash = "scale".GetStableHashCode();
    public static readonly int s_scaleScalarHash = "scaleScalar".GetStableHashCode();
    public static readonly int s_stack = "stack".GetStableHashCode();
    public static readonly int s_state = "state".GetStableHashCode();
    public static readonly int s_tamed = "tamed".GetStableHashCode();
    public static readonly int s_text = "text".GetStableHashCode();
}

public static class ZDOExtraData
{
    public enum ConnectionType
    {
        Portal
    }
}

public class ZDO
{
    public enum ObjectType
    {
        Default,
        Prioritized,
        Solid,
        Terrain
    }

    public ZDOID m_uid = ZDOID.None;

    private Vector3 m_position;
    private Quaternion m_rotation = Quaternion.identity;
    private int m_prefab;
    private long m_ownerID;
    internal bool m_valid = true;
    private readonly long m_creationTime = DateTime.UtcNow.Ticks;
    private readonly Dictionary<ZDOExtraData.ConnectionType, ZDOID> m_connections = new Dictionary<ZDOExtraData.ConnectionType, ZDOID>();

    private readonly Dictionary<int, float> m_floats = new Dictionary<int, float>();
    private readonly Dictionary<int, Vector3> m_vec3 = new Dictionary<int, Vector3>();
    private readonly Dictionary<int, Quaternion> m_quats = new Dictionary<int, Quaternion>();
    private readonly Dictionary<int, int> m_ints = new Dictionary<int, int>();
    private readonly Dictionary<int, long> m_longs = new Dictionary<int, long>();
    private readonly Dictionary<int, string> m_strings = new Dictionary<int, string>();
    private readonly Dictionary<int, byte[]> m_byteArrays = new Dictionary<int, byte[]>();

    public bool Persistent { get; set; } = true;

    public bool Distant { get; set; }

    public ObjectType Type { get; set; }

    public static KeyValuePair<int, int> GetHashZDOID(string name)
    {
        return new KeyValuePair<int, int>((name + "_u").GetStableHashCode(), (name + "_i").GetStableHashCode());
    }

    public bool IsValid() { return m_valid; }

    public long GetOwner() { return m_ownerID; }

    public void SetOwner(long uid) { m_ownerID = uid; }

    public bool IsOwner() { return m_ownerID == ZDOMan.GetSessionID(); }

    public int GetPrefab() { return m_prefab; }

    public void SetPrefab(int prefab) { m_prefab = prefab; }

    public Vector3 GetPosition() { return m_position; }

    public void SetPosition(Vector3 pos)
    {
        m_position = pos;
        ZDOMan.instance?.MoveToSector(this);
    }

    public Vector2s GetSector() { return ZoneSystem.GetZone(m_position); }

    /// <summary>When the object came to be (ticks).</summary>
    public long GetCreationTime() { return m_creationTime; }

    public ZDOID GetConnectionZDOID(ZDOExtraData.ConnectionType type)
    {
        return m_connections.TryGetValue(type, out ZDOID id) ? id : ZDOID.None;
    }

    public void SetConnection(ZDOExtraData.ConnectionType type, ZDOID id) { m_connections[type] = id; }

    public Quaternion GetRotation() { return m_rotation; }

    public void SetRotation(Quaternion rot) { m_rotation = rot; }

    // ----- values by hash -----
    public void Set(int hash, float value) { m_floats[hash] = value; }
    public void Set(int hash, Vector3 value) { m_vec3[hash] = value; }
    public void Set(int hash, Quaternion value) { m_quats[hash] = value; }
    /// <summary>
    /// okForNotOwner is ignored here. No setter in this stub raises a data revision, so a change is
    /// never marked for sending to other peers, as the game's setters do.
    /// </summary>
    public void Set(int hash, int value, bool okForNotOwner = false) { m_ints[hash] = value; }
    public void Set(int hash, long value) { m_longs[hash] = value; }
    public void Set(int hash, string value) { m_strings[hash] = value; }
    public void Set(int hash, byte[] value) { m_byteArrays[hash] = value; }
    public void Set(int hash, bool value) { m_ints[hash] = value ? 1 : 0; }

    public void Set(KeyValuePair<int, int> hashPair, ZDOID id)
    {
        Set(hashPair.Key, id.UserID);
        Set(hashPair.Value, (long)id.ID);
    }

    public float GetFloat(int hash, float defaultValue = 0f) { return m_floats.TryGetValue(hash, out float v) ? v : defaultValue; }
    public bool GetFloat(int hash, out float value) { return m_floats.TryGetValue(hash, out value); }
    public Vector3 GetVec3(int hash, Vector3 defaultValue) { return m_vec3.TryGetValue(hash, out Vector3 v) ? v : defaultValue; }
    public int GetInt(int hash, int defaultValue = 0) { return m_ints.TryGetValue(hash, out int v) ? v : defaultValue; }
    public long GetLong(int hash, long defaultValue = 0L) { return m_longs.TryGetValue(hash, out long v) ? v : defaultValue; }
    public string GetString(int hash, string defaultValue = "") { return m_strings.TryGetValue(hash, out string v) ? v : defaultValue; }
    public byte[] GetByteArray(int hash, byte[] defaultValue = null) { return m_byteArrays.TryGetValue(hash, out byte[] v) ? v : defaultValue; }
    public bool GetBool(int hash, bool defaultValue = false) { return m_ints.TryGetValue(hash, out int v) ? v != 0 : defaultValue; }

    public ZDOID GetZDOID(KeyValuePair<int, int> hashPair)
    {
        long user = GetLong(hashPair.Key, 0L);
        uint id = (uint)GetLong(hashPair.Value, 0L);
        if (user == 0L || id == 0u) return ZDOID.None;
        return new ZDOID(user, id);
    }

    // ----- values by name -----
    public void Set(string name, float value) { Set(name.GetStableHashCode(), value); }
    public void Set(string name, Vector3 value) { Set(name.GetStableHashCode(), value); }
    public void Set(string name, Quaternion value) { Set(name.GetStableHashCode(), value); }
    public void Set(string name, int value) { Set(name.GetStableHashCode(), value); }
    public void Set(string name, long value) { Set(name.GetStableHashCode(), value); }
    public void Set(string name, string value) { Set(name.GetStableHashCode(), value); }
    public void Set(string name, byte[] value) { Set(name.GetStableHashCode(), value); }
    public void Set(string name, bool value) { Set(name.GetStableHashCode(), value); }
    public void Set(string name, ZDOID id) { Set(GetHashZDOID(name), id); }

    public float GetFloat(string name, float defaultValue = 0f) { return GetFloat(name.GetStableHashCode(), defaultValue); }
    public Vector3 GetVec3(string name, Vector3 defaultValue) { return GetVec3(name.GetStableHashCode(), defaultValue); }
    public int GetInt(string name, int defaultValue = 0) { return GetInt(name.GetStableHashCode(), defaultValue); }
    public long GetLong(string name, long defaultValue = 0L) { return GetLong(name.GetStableHashCode(), defaultValue); }
    public string GetString(string name, string defaultValue = "") { return GetString(name.GetStableHashCode(), defaultValue); }
    public byte[] GetByteArray(string name, byte[] defaultValue = null) { return GetByteArray(name.GetStableHashCode(), defaultValue); }
    public bool GetBool(string name, bool defaultValue = false) { return GetBool(name.GetStableHashCode(), defaultValue); }
    public ZDOID GetZDOID(string name) { return GetZDOID(GetHashZDOID(name)); }

    public override string ToString() { return "ZDO " + m_uid; }
}

public class ZDOMan
{
    /// <summary>Sectors kept in the table: this many a side, centred on the world's middle.</summary>
    public const int c_sectorWidth = 512;

    public static ZDOMan instance;

    private static long s_sessionID;

    public Dictionary<ZDOID, ZDO> m_objectsByID = new Dictionary<ZDOID, ZDO>();

    /// <summary>The objects of each sector by sector index; index 0 holds those outside the table.</summary>
    public List<ZDO>[] m_objectsBySector = new List<ZDO>[c_sectorWidth * c_sectorWidth + 1];

    /// <summary>Objects kept apart from the sector table (none here: every object is in a sector).</summary>
    public Dictionary<ZDOID, List<ZDO>> m_portalObjects = new Dictionary<ZDOID, List<ZDO>>();

    public Action<ZDO> m_onZDODestroyed;

    private readonly Dictionary<ZDO, int> m_sectorOf = new Dictionary<ZDO, int>();
    private uint m_nextUid = 1u;

    public ZDOMan(long sessionID)
    {
        s_sessionID = sessionID;
        instance = this;
    }

    public static long GetSessionID() { return s_sessionID; }

    /// <summary>A sector's slot in the table (0 for sectors outside it).</summary>
    internal static int SectorSlot(int x, int y)
    {
        int half = c_sectorWidth / 2;
        if (x < -half || x >= half || y < -half || y >= half) return 0;
        return (y + half) * c_sectorWidth + (x + half) + 1;
    }

    public ZDO CreateNewZDO(Vector3 position, int prefabHash)
    {
        ZDOID uid = new ZDOID(s_sessionID, m_nextUid++);
        while (m_objectsByID.ContainsKey(uid)) uid = new ZDOID(s_sessionID, m_nextUid++);
        return CreateNewZDO(uid, position, prefabHash);
    }

    public ZDO CreateNewZDO(ZDOID uid, Vector3 position, int prefabHash = 0)
    {
        ZDO zdo = new ZDO();
        zdo.m_uid = uid;
        zdo.SetOwner(s_sessionID);
        zdo.SetPrefab(prefabHash);
        m_objectsByID[uid] = zdo;
        zdo.SetPosition(position);
        return zdo;
    }

    public ZDO GetZDO(ZDOID id)
    {
        if (id.IsNone()) return null;
        return m_objectsByID.TryGetValue(id, out ZDO zdo) ? zdo : null;
    }

    public void DestroyZDO(ZDO zdo)
    {
        // Any known ZDO is removed at once here, whoever owns it. The game destroys only ZDOs the
        // local peer owns, and it passes the destruction on to other peers.
        if (zdo == null || !m_objectsByID.Remove(zdo.m_uid)) return;
        if (m_sectorOf.TryGetValue(zdo, out int slot))
        {
            m_objectsBySector[slot].Remove(zdo);
            m_sectorOf.Remove(zdo);
        }
        zdo.m_valid = false;
        m_onZDODestroyed?.Invoke(zdo);
    }

    internal void MoveToSector(ZDO zdo)
    {
        if (!m_objectsByID.ContainsKey(zdo.m_uid)) return;
        Vector2s sector = zdo.GetSector();
        int slot = SectorSlot(sector.x, sector.y);
        if (m_sectorOf.TryGetValue(zdo, out int old))
        {
            if (old == slot && slot != 0) return;
            m_objectsBySector[old].Remove(zdo);
        }
        if (m_objectsBySector[slot] == null) m_objectsBySector[slot] = new List<ZDO>();
        m_objectsBySector[slot].Add(zdo);
        m_sectorOf[zdo] = slot;
    }

    public void FindObjects(Vector2s sector, List<ZDO> objects)
    {
        int slot = SectorSlot(sector.x, sector.y);
        List<ZDO> list = m_objectsBySector[slot];
        if (list == null) return;
        // Slot 0 mixes every sector outside the table, so its list is filtered by each object's
        // own sector. The game keeps such objects apart, in a separate table keyed by sector.
        if (slot != 0)
        {
            objects.AddRange(list);
            return;
        }
        foreach (ZDO zdo in list)
        {
            if (zdo.GetSector() == sector) objects.Add(zdo);
        }
    }

    /// <summary>Adds the sector's objects unless the sector was already visited.</summary>
    public void FindObjects(Vector2s sector, List<ZDO> objects, HashSet<ZoneSystem.SectorIndex> visited)
    {
        if (visited != null && !visited.Add(ZoneSystem.SectorToIndex(sector))) return;
        FindObjects(sector, objects);
    }

    /// <summary>
    /// Adds the ZDOs of the prefab a sector slot at a time: index carries the place between calls,
    /// and true is returned (with index reset) once every slot has been passed.
    /// </summary>
    public bool GetAllZDOsWithPrefabIterative(string prefab, List<ZDO> zdos, ref int index)
    {
        int hash = prefab.GetStableHashCode();
        const int slotsPerCall = 4096;
        int end = Math.Min(m_objectsBySector.Length, Math.Max(0, index) + slotsPerCall);
        for (int i = Math.Max(0, index); i < end; i++)
        {
            List<ZDO> list = m_objectsBySector[i];
            if (list == null) continue;
            foreach (ZDO zdo in list)
            {
                if (zdo.GetPrefab() == hash) zdos.Add(zdo);
            }
        }
        if (end >= m_objectsBySector.Length)
        {
            index = 0;
            return true;
        }
        index = end;
        return false;
    }
}
