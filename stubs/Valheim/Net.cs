// Stand-in for Valheim's networking (the game is not available here): ZDOs as a typed key/value store held by ZDOMan,
// ZNet with one hosting peer, ZRoutedRpc delivering at once in this process (calls for other peers are kept, calls from them
// arrive through Receive), ZNetView joining an instance to its ZDO.
using System;
using System.Collections.Generic;
using UnityEngine;
using Object = UnityEngine.Object;

public static partial class StringExtensionMethods
{
    public static int GetStableHashCode(this string str)
    {
        unchecked
        {
            int a = 5381, b = a;
            for (int i = 0; i < str.Length; i += 2)
            {
                a = ((a << 5) + a) ^ str[i];
                if (i == str.Length - 1) break;
                b = ((b << 5) + b) ^ str[i + 1];
            }
            return a + b * 1566083941;
        }
    }
}

public partial struct ZDOID : IEquatable<ZDOID>, IComparable<ZDOID>
{
    public static readonly ZDOID None = new ZDOID(0L, 0u);
    public ZDOID(long userID, uint id) { UserID = userID; ID = id; }
    public long UserID { get; }
    public uint ID { get; }
    public bool IsNone() => UserID == 0L && ID == 0u;
    public static bool operator ==(ZDOID a, ZDOID b) => a.UserID == b.UserID && a.ID == b.ID;
    public static bool operator !=(ZDOID a, ZDOID b) => !(a == b);
    public bool Equals(ZDOID other) => this == other;
    public override bool Equals(object obj) => obj is ZDOID other && this == other;
    public override int GetHashCode() => UserID.GetHashCode() ^ (int)ID * 397;
    public int CompareTo(ZDOID other) => UserID != other.UserID ? UserID.CompareTo(other.UserID) : ID.CompareTo(other.ID);
    public override string ToString() => UserID + ":" + ID;
}

public static partial class ZDOVars
{
    public static readonly int s_creator = "creator".GetStableHashCode();
    public static readonly int s_enabled = "enabled".GetStableHashCode();
    public static readonly int s_playerID = "playerID".GetStableHashCode();
    public static readonly int s_playerName = "playerName".GetStableHashCode();
    public static readonly int s_spawnPoint = "spawnpoint".GetStableHashCode();
    public static readonly int s_tag = "tag".GetStableHashCode();
}

public static partial class ZDOExtraData
{
    public enum ConnectionType { None = 0, Portal = 1, SyncTransform = 2, Spawned = 3 }

    public static readonly Dictionary<(ZDOID, ConnectionType), ZDOID> s_connections = new Dictionary<(ZDOID, ConnectionType), ZDOID>();
    public static void SetConnection(ZDOID zid, ConnectionType type, ZDOID target) { if (target.IsNone()) s_connections.Remove((zid, type)); else s_connections[(zid, type)] = target; }
    public static ZDOID GetConnectionZDOID(ZDOID zid, ConnectionType type) => s_connections.TryGetValue((zid, type), out var target) ? target : ZDOID.None;
    public static void Release(ZDOID zid) { foreach (ConnectionType type in Enum.GetValues(typeof(ConnectionType))) s_connections.Remove((zid, type)); }
    public static void Reset() => s_connections.Clear();
}

public partial class ZDO : IEquatable<ZDO>
{
    public enum ObjectType : byte { Default = 0, Prioritized = 1, Solid = 2, Terrain = 3 }

    public ZDOID m_uid;
    public int m_prefab;
    public Vector3 m_position;
    public Quaternion m_rotation = Quaternion.identity;
    public Vector2s m_sector;
    public long m_owner;
    public bool m_valid = true;
    public uint DataRevision;
    public ushort OwnerRevision;
    public bool Persistent { get; set; }
    public bool Distant { get; set; }
    public ObjectType Type { get; set; }

    public readonly Dictionary<int, int> m_ints = new Dictionary<int, int>();
    public readonly Dictionary<int, long> m_longs = new Dictionary<int, long>();
    public readonly Dictionary<int, float> m_floats = new Dictionary<int, float>();
    public readonly Dictionary<int, string> m_strings = new Dictionary<int, string>();
    public readonly Dictionary<int, Vector3> m_vec3 = new Dictionary<int, Vector3>();
    public readonly Dictionary<int, Quaternion> m_quats = new Dictionary<int, Quaternion>();
    public readonly Dictionary<int, byte[]> m_byteArrays = new Dictionary<int, byte[]>();

    public ZDO(ZDOID uid, Vector3 position) { m_uid = uid; SetPosition(position); }

    public bool IsValid() => m_valid;
    public bool Equals(ZDO other) => ReferenceEquals(this, other);
    public override string ToString() => "ZDO " + m_uid;

    public int GetPrefab() => m_prefab;
    public Vector3 GetPosition() => m_position;
    public void SetPosition(Vector3 pos)
    {
        var old = m_sector;
        m_position = pos;
        m_sector = ZoneSystem.GetZone(pos);
        if (old != m_sector) ZDOMan.instance?.SectorChanged(this, old);
        Changed();
    }
    public Quaternion GetRotation() => m_rotation;
    public void SetRotation(Quaternion rot) { m_rotation = rot; Changed(); }
    public Vector2s GetSector() => m_sector;
    /// <summary>
    /// This is always true here. In the game, a ZDO counts as owned only when its owner equals this
    /// session's ID.
    /// </summary>
    public bool IsOwner() => true;
    public bool HasOwner() => m_owner != 0L;
    public void SetOwner(long uid) { if (m_owner != uid) { m_owner = uid; OwnerRevision++; } }
    void Changed() => DataRevision++;

    static int H(string name) => name.GetStableHashCode();
    static T Get<T>(Dictionary<int, T> map, int hash, T defaultValue) => map.TryGetValue(hash, out var value) ? value : defaultValue;
    void Put<T>(Dictionary<int, T> map, int hash, T value) { map[hash] = value; Changed(); }

    public void Set(string name, int value, bool okForNotOwner = false) => Put(m_ints, H(name), value);
    public void Set(int hash, int value, bool okForNotOwner = false) => Put(m_ints, hash, value);
    public void Set(string name, long value) => Put(m_longs, H(name), value);
    public void Set(int hash, long value) => Put(m_longs, hash, value);
    public void Set(string name, float value) => Put(m_floats, H(name), value);
    public void Set(int hash, float value) => Put(m_floats, hash, value);
    public void Set(string name, bool value) => Put(m_ints, H(name), value ? 1 : 0);
    public void Set(int hash, bool value) => Put(m_ints, hash, value ? 1 : 0);
    public void Set(string name, string value) => Put(m_strings, H(name), value);
    public void Set(int hash, string value) => Put(m_strings, hash, value);
    public void Set(string name, Vector3 value) => Put(m_vec3, H(name), value);
    public void Set(int hash, Vector3 value) => Put(m_vec3, hash, value);
    public void Set(string name, Quaternion value) => Put(m_quats, H(name), value);
    public void Set(int hash, Quaternion value) => Put(m_quats, hash, value);
    public void Set(string name, byte[] value) => Put(m_byteArrays, H(name), value);
    public void Set(int hash, byte[] value) => Put(m_byteArrays, hash, value);
    public void Set(string name, ZDOID id) { Set(name + "_u", id.UserID); Set(name + "_i", (long)id.ID); }

    public int GetInt(string name, int defaultValue = 0) => Get(m_ints, H(name), defaultValue);
    public int GetInt(int hash, int defaultValue = 0) => Get(m_ints, hash, defaultValue);
    public long GetLong(string name, long defaultValue = 0L) => Get(m_longs, H(name), defaultValue);
    public long GetLong(int hash, long defaultValue = 0L) => Get(m_longs, hash, defaultValue);
    public float GetFloat(string name, float defaultValue = 0f) => Get(m_floats, H(name), defaultValue);
    public float GetFloat(int hash, float defaultValue = 0f) => Get(m_floats, hash, defaultValue);
    public bool GetBool(string name, bool defaultValue = false) => Get(m_ints, H(name), defaultValue ? 1 : 0) != 0;
    public bool GetBool(int hash, bool defaultValue = false) => Get(m_ints, hash, defaultValue ? 1 : 0) != 0;
    public string GetString(string name, string defaultValue = "") => Get(m_strings, H(name), defaultValue);
    public string GetString(int hash, string defaultValue = "") => Get(m_strings, hash, defaultValue);
    public Vector3 GetVec3(string name, Vector3 defaultValue) => Get(m_vec3, H(name), defaultValue);
    public Vector3 GetVec3(int hash, Vector3 defaultValue) => Get(m_vec3, hash, defaultValue);
    public Quaternion GetQuaternion(string name, Quaternion defaultValue) => Get(m_quats, H(name), defaultValue);
    public Quaternion GetQuaternion(int hash, Quaternion defaultValue) => Get(m_quats, hash, defaultValue);
    public byte[] GetByteArray(string name, byte[] defaultValue = null) => Get(m_byteArrays, H(name), defaultValue);
    public byte[] GetByteArray(int hash, byte[] defaultValue = null) => Get(m_byteArrays, hash, defaultValue);

    public void SetConnection(ZDOExtraData.ConnectionType connectionType, ZDOID zid) { ZDOExtraData.SetConnection(m_uid, connectionType, zid); Changed(); }
    public void UpdateConnection(ZDOExtraData.ConnectionType connectionType, ZDOID zid) { if (GetConnectionZDOID(connectionType) != zid) SetConnection(connectionType, zid); }
    public ZDOID GetConnectionZDOID(ZDOExtraData.ConnectionType type) => ZDOExtraData.GetConnectionZDOID(m_uid, type);
}

public partial class ZDOMan
{
    public static ZDOMan instance;
    public static long s_sessionID;
    public readonly Dictionary<ZDOID, ZDO> m_objectsByID = new Dictionary<ZDOID, ZDO>();
    public readonly List<ZDO> m_objectsInOrder = new List<ZDO>();
    public readonly Dictionary<Vector2s, List<ZDO>> m_objectsBySector = new Dictionary<Vector2s, List<ZDO>>();
    public uint m_nextUid = 1;
    public int m_scanPageSize = 256;

    public ZDOMan(long sessionID) { s_sessionID = sessionID; instance = this; }

    public static long GetSessionID() => s_sessionID;
    public long GetMyID() => s_sessionID;

    public ZDO CreateNewZDO(Vector3 position, int prefabHash)
    {
        var zdo = new ZDO(new ZDOID(s_sessionID, m_nextUid++), position) { m_prefab = prefabHash, m_owner = s_sessionID };
        m_objectsByID[zdo.m_uid] = zdo;
        m_objectsInOrder.Add(zdo);
        AddToSector(zdo, zdo.GetSector());
        return zdo;
    }

    void AddToSector(ZDO zdo, Vector2s sector)
    {
        if (!m_objectsBySector.TryGetValue(sector, out var list)) m_objectsBySector[sector] = list = new List<ZDO>();
        list.Add(zdo);
    }

    void RemoveFromSector(ZDO zdo, Vector2s sector)
    {
        if (m_objectsBySector.TryGetValue(sector, out var list) && list.Remove(zdo) && list.Count == 0) m_objectsBySector.Remove(sector);
    }

    public void SectorChanged(ZDO zdo, Vector2s oldSector)
    {
        if (!m_objectsByID.TryGetValue(zdo.m_uid, out var known) || known != zdo) return;
        RemoveFromSector(zdo, oldSector);
        AddToSector(zdo, zdo.GetSector());
    }

    // The objects of the sectors within area of sector; with distantArea, the distant objects of the ring beyond it.
    public void FindSectorObjects(Vector2s sector, int area, int distantArea, List<ZDO> sectorObjects, List<ZDO> distantSectorObjects = null)
    {
        int outer = Math.Max(area, distantArea);
        for (int y = sector.y - outer; y <= sector.y + outer; y++)
            for (int x = sector.x - outer; x <= sector.x + outer; x++)
            {
                if (!m_objectsBySector.TryGetValue(new Vector2s(x, y), out var list)) continue;
                bool near = Math.Abs(x - sector.x) <= area && Math.Abs(y - sector.y) <= area;
                foreach (var zdo in list)
                {
                    if (near) sectorObjects.Add(zdo);
                    else if (zdo.Distant) (distantSectorObjects ?? sectorObjects).Add(zdo);
                }
            }
    }

    public ZDO GetZDO(ZDOID id) => id.IsNone() ? null : m_objectsByID.TryGetValue(id, out var zdo) ? zdo : null;

    public void DestroyZDO(ZDO zdo)
    {
        // The removal stays in this process. The game also tells the other peers that the ZDO was
        // destroyed.
        if (zdo == null || !m_objectsByID.Remove(zdo.m_uid)) return;
        m_objectsInOrder.Remove(zdo);
        RemoveFromSector(zdo, zdo.GetSector());
        ZDOExtraData.Release(zdo.m_uid);
        zdo.m_valid = false;
    }

    public bool GetAllZDOsWithPrefabIterative(string prefab, List<ZDO> zdos, ref int index)
    {
        int hash = prefab.GetStableHashCode();
        int end = Math.Min(m_objectsInOrder.Count, index + m_scanPageSize);
        for (; index < end; index++)
            if (m_objectsInOrder[index].GetPrefab() == hash) zdos.Add(m_objectsInOrder[index]);
        return index >= m_objectsInOrder.Count;
    }

    public List<ZDO> GetPortalList()
    {
        var list = new List<ZDO>();
        var portals = Game.instance != null ? Game.instance.PortalPrefabHash : null;
        if (portals == null) return list;
        foreach (var zdo in m_objectsInOrder)
            if (portals.Contains(zdo.GetPrefab())) list.Add(zdo);
        return list;
    }

    public Dictionary<ZoneSystem.SectorIndex, List<ZDO>> GetPortals()
    {
        var result = new Dictionary<ZoneSystem.SectorIndex, List<ZDO>>();
        foreach (var zdo in GetPortalList())
        {
            var key = new ZoneSystem.SectorIndex(zdo.GetSector());
            if (!result.TryGetValue(key, out var list)) result[key] = list = new List<ZDO>();
            list.Add(zdo);
        }
        return result;
    }

    /// <summary>
    /// Both do nothing here. In the game, they send a ZDO to peers or ask for it from them.
    /// </summary>
    public void ForceSendZDO(ZDOID id) { }
    public void RequestZDO(ZDOID id) { }
}

public partial interface ISocket
{
    string GetHostName();
}

public partial class StandInSocket : ISocket
{
    public string m_hostName;
    public StandInSocket(string hostName) => m_hostName = hostName;
    public string GetHostName() => m_hostName;
}

public partial class ZNetPeer
{
    public long m_uid;
    public string m_playerName = "";
    public ZDOID m_characterID = ZDOID.None;
    public Vector3 m_refPos;
    public ISocket m_socket;
    public bool m_server;
    public long m_playerID { get; set; }
}

public partial class SyncedList
{
    /// <summary>
    /// The list is held in memory only. The game's list is read from and saved to a file.
    /// </summary>
    public readonly List<string> m_list = new List<string>();
    public bool Contains(string s) => m_list.Contains(s);
    public void Add(string s) { if (!m_list.Contains(s)) m_list.Add(s); }
    public void Remove(string s) => m_list.Remove(s);
    public List<string> GetList() => new List<string>(m_list);
    public int Count() => m_list.Count;
}

public partial struct SimulationDistance
{
    public int NearSimulationDistance;
    public int FarSimulationDistance;
}

public partial class ZNet : MonoBehaviour
{
    public static ZNet instance;
    public static long s_uid;
    public static DateTime s_epoch = new DateTime(2025, 1, 1, 0, 0, 0, DateTimeKind.Utc);
    public double m_netTime = 2040.0;
    public long m_worldUID;
    public SyncedList m_adminList = new SyncedList();
    public List<ZNetPeer> m_peers = new List<ZNetPeer>();
    public ZNetPeer m_localPeer;
    public SimulationDistance m_simulationDistance = new SimulationDistance { NearSimulationDistance = 1, FarSimulationDistance = 2 };
    public bool m_isServer = true; // false: this process plays a client of a server elsewhere

    public void Awake() => instance = this;
    public void OnDestroy() { if (instance == this) instance = null; }
    public void Update() => m_netTime += Time.deltaTime;

    public bool IsServer() => m_isServer;
    public static long GetUID() => s_uid;
    public long GetWorldUID() => m_worldUID;
    public DateTime GetTime() => s_epoch.AddSeconds(m_netTime);
    public double GetTimeSeconds() => m_netTime;
    public ZNetPeer GetPeer(long uid) => m_peers.Find(p => p.m_uid == uid);
    public List<string> GetAdminList() => m_adminList.GetList();
    public bool ListContainsId(SyncedList list, string id) => list != null && list.Contains(id);
    public SimulationDistance GetSyncedSimulationDistance() => m_simulationDistance;
}

public partial class ZRoutedRpc
{
    public const long Everybody = 0L;
    public static ZRoutedRpc instance;
    public readonly Dictionary<int, Action<long, object[]>> m_functions = new Dictionary<int, Action<long, object[]>>();

    public ZRoutedRpc() => instance = this;

    public void Register(string name, Action<long> f) => m_functions[name.GetStableHashCode()] = (s, a) => f(s);
    public void Register<T>(string name, Action<long, T> f) => m_functions[name.GetStableHashCode()] = (s, a) => f(s, (T)a[0]);
    public void Register<T, U>(string name, Action<long, T, U> f) => m_functions[name.GetStableHashCode()] = (s, a) => f(s, (T)a[0], (U)a[1]);
    public void Register<T, U, V>(string name, Action<long, T, U, V> f) => m_functions[name.GetStableHashCode()] = (s, a) => f(s, (T)a[0], (U)a[1], (V)a[2]);
    public void Unregister(string name) => m_functions.Remove(name.GetStableHashCode());

    public void InvokeRoutedRPC(string methodName, params object[] parameters) => InvokeRoutedRPC(Everybody, methodName, parameters);

    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters)
    {
        // A call to Everybody runs only the handlers registered in this process and is not kept.
        // The game also sends it to every other peer.
        if (targetPeerID != Everybody && targetPeerID != ZNet.GetUID()) { m_sentToPeers.Add((targetPeerID, methodName, parameters)); return; }
        Receive(ZNet.GetUID(), methodName, parameters);
    }

    // Stand-in only: the calls sent to other peers, and a call arriving from another peer.
    public readonly List<(long target, string method, object[] parameters)> m_sentToPeers = new List<(long, string, object[])>();
    public void Receive(long sender, string methodName, params object[] parameters)
    {
        if (m_functions.TryGetValue(methodName.GetStableHashCode(), out var f)) f(sender, parameters ?? Array.Empty<object>());
    }
}

public partial class ZNetView : MonoBehaviour
{
    public static ZDO m_initZDO;
    public bool m_persistent;
    public bool m_distant;
    public ZDO.ObjectType m_type;
    public ZDO m_zdo;
    public readonly Dictionary<int, Action<long, object[]>> m_functions = new Dictionary<int, Action<long, object[]>>();

    public void Awake()
    {
        if (m_zdo != null || !gameObject.activeInHierarchy) return;
        if (m_initZDO != null)
        {
            m_zdo = m_initZDO;
            m_initZDO = null;
        }
        else
        {
            if (ZDOMan.instance == null) return;
            m_zdo = ZDOMan.instance.CreateNewZDO(transform.position, GetPrefabName().GetStableHashCode());
            m_zdo.Persistent = m_persistent;
            m_zdo.Type = m_type;
            m_zdo.Distant = m_distant;
            m_zdo.SetRotation(transform.rotation);
        }
        ZNetScene.instance?.AddInstance(m_zdo, this);
    }

    public void OnDestroy() => ZNetScene.instance?.RemoveInstance(this);

    public void AttachZDO(ZDO zdo)
    {
        m_zdo = zdo;
        if (m_initZDO == zdo) m_initZDO = null;
        ZNetScene.instance?.AddInstance(zdo, this);
    }

    public ZDO GetZDO() => m_zdo;
    public bool IsValid() => m_zdo != null && m_zdo.IsValid();
    public bool IsOwner() => IsValid() && m_zdo.IsOwner();
    public bool HasOwner() => IsValid() && m_zdo.HasOwner();
    public void ResetZDO() => m_zdo = null;
    public string GetPrefabName() => Utils.GetPrefabName(gameObject);
    public void Destroy() => ZNetScene.instance?.Destroy(gameObject);

    public void Register(string name, Action<long> f) => m_functions[name.GetStableHashCode()] = (s, a) => f(s);
    public void Register<T>(string name, Action<long, T> f) => m_functions[name.GetStableHashCode()] = (s, a) => f(s, (T)a[0]);
    public void Register<T, U>(string name, Action<long, T, U> f) => m_functions[name.GetStableHashCode()] = (s, a) => f(s, (T)a[0], (U)a[1]);
    public void Register<T, U, V>(string name, Action<long, T, U, V> f) => m_functions[name.GetStableHashCode()] = (s, a) => f(s, (T)a[0], (U)a[1], (V)a[2]);
    public void Unregister(string name) => m_functions.Remove(name.GetStableHashCode());

    public void InvokeRPC(string method, params object[] parameters) => InvokeRPC(ZRoutedRpc.Everybody, method, parameters);

    public void InvokeRPC(long targetID, string method, params object[] parameters)
    {
        // Calls for another peer are dropped without being kept, and Everybody runs only this
        // view's local handlers. The game routes a view's calls through ZRoutedRpc to the peers.
        if (targetID != ZRoutedRpc.Everybody && targetID != ZNet.GetUID()) return;
        if (m_functions.TryGetValue(method.GetStableHashCode(), out var f)) f(ZNet.GetUID(), parameters ?? Array.Empty<object>());
    }
}

public partial class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new List<GameObject>();
    public Dictionary<int, GameObject> m_namedPrefabs = new Dictionary<int, GameObject>();
    public Dictionary<ZDO, ZNetView> m_instances = new Dictionary<ZDO, ZNetView>();
    readonly List<ZDO> m_stale = new List<ZDO>();
    public readonly List<ZDO> m_tempCurrentObjects = new List<ZDO>();
    public readonly List<ZDO> m_tempCurrentDistantObjects = new List<ZDO>();

    public void Awake() => instance = this;
    public void OnDestroy() { if (instance == this) instance = null; }

    // Stand-in only: what registering a prefab with the game does (used by the world setup and the Jotunn stand-in).
    public void AddPrefab(GameObject prefab)
    {
        if (prefab == null) return;
        if (!m_prefabs.Contains(prefab)) m_prefabs.Add(prefab);
        m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
    }

    public GameObject GetPrefab(string name) => GetPrefab(name.GetStableHashCode());
    public GameObject GetPrefab(int hash) => m_namedPrefabs.TryGetValue(hash, out var prefab) ? prefab : null;

    public void AddInstance(ZDO zdo, ZNetView view) { if (zdo != null) m_instances[zdo] = view; }

    public void RemoveInstance(ZNetView view)
    {
        var zdo = view.GetZDO();
        if (zdo != null && m_instances.TryGetValue(zdo, out var known) && known == view) m_instances.Remove(zdo);
    }

    public GameObject FindInstance(ZDO zdo) => zdo != null && m_instances.TryGetValue(zdo, out var view) && view != null ? view.gameObject : null;
    public GameObject FindInstance(ZDOID id) => FindInstance(ZDOMan.instance?.GetZDO(id));
    public bool HaveInstance(ZDO zdo) => FindInstance(zdo) != null;

    public void Destroy(GameObject go)
    {
        var view = go != null ? go.GetComponent<ZNetView>() : null;
        if (view != null && view.GetZDO() != null)
        {
            var zdo = view.GetZDO();
            m_instances.Remove(zdo);
            ZDOMan.instance?.DestroyZDO(zdo);
            view.ResetZDO();
        }
        if (go != null) Object.Destroy(go);
    }


    public GameObject CreateObject(ZDO zdo)
    {
        var prefab = GetPrefab(zdo.GetPrefab());
        if (prefab == null) return null;
        ZNetView.m_initZDO = zdo;
        var go = Object.Instantiate(prefab, zdo.GetPosition(), zdo.GetRotation(), null);
        go.name = prefab.name;
        if (!go.activeSelf) go.SetActive(true);
        var view = go.GetComponent<ZNetView>();
        if (view != null && view.GetZDO() == null) view.AttachZDO(zdo);
        if (ZNetView.m_initZDO == zdo) ZNetView.m_initZDO = null;
        return go;
    }

    public void Update() => CreateDestroyObjects();

    // The objects of the active area around the player are kept instantiated; poked zones stay loaded without them.
    public void CreateDestroyObjects()
    {
        var zones = ZoneSystem.instance;
        var man = ZDOMan.instance;
        if (zones == null || man == null) return;
        zones.UpdateLoadedZones();
        m_tempCurrentObjects.Clear();
        m_tempCurrentDistantObjects.Clear();
        man.FindSectorObjects(ZoneSystem.GetZone(zones.GetReferencePosition()), zones.m_activeArea, 0, m_tempCurrentObjects, m_tempCurrentDistantObjects);
        CreateObjects(m_tempCurrentObjects, m_tempCurrentDistantObjects);
        RemoveObjects(m_tempCurrentObjects, m_tempCurrentDistantObjects);
    }

    public void CreateObjects(List<ZDO> currentNearObjects, List<ZDO> currentDistantObjects)
    {
        foreach (var zdo in currentNearObjects.ToArray())
            if (zdo != null && zdo.IsValid() && !HaveInstance(zdo)) CreateObject(zdo);
        foreach (var zdo in currentDistantObjects.ToArray())
            if (zdo != null && zdo.IsValid() && !HaveInstance(zdo)) CreateObject(zdo);
    }

    // Instances of registered prefabs whose ZDO is gone or no longer among the current objects are destroyed.
    public void RemoveObjects(List<ZDO> currentNearObjects, List<ZDO> currentDistantObjects)
    {
        var keep = new HashSet<ZDO>(currentNearObjects);
        keep.UnionWith(currentDistantObjects);
        m_stale.Clear();
        foreach (var pair in m_instances)
        {
            var zdo = pair.Key;
            if (pair.Value == null) m_stale.Add(zdo);
            else if (GetPrefab(zdo.GetPrefab()) != null && (!zdo.IsValid() || !keep.Contains(zdo))) m_stale.Add(zdo);
        }
        foreach (var zdo in m_stale)
        {
            var view = m_instances[zdo];
            m_instances.Remove(zdo);
            if (view != null) Object.Destroy(view.gameObject);
        }
    }
}
