// Stand-in for the game's network layer (ZNet, ZDO, ZDOMan, ZNetView, ZNetScene) on one peer that
// is its own server: a plain game, not the real one.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using System.Runtime.CompilerServices;

public partial class ZNet : MonoBehaviour
{
    public static ZNet instance;
    public float m_periodicSendTimer;
    private double m_netTime = 2040.0;
    private long m_uid;
    private Vector3 m_referencePosition;

    private void Awake()
    {
        instance = this;
        m_uid = 1 + (long)(DateTime.UtcNow.Ticks & 0xFFFFFFF);
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    private void Update() => m_netTime += Time.deltaTime;

    public long GetUID() => m_uid;
    public DateTime GetTime() => new DateTime(2000, 1, 1).AddSeconds(m_netTime);
    public double GetTimeSeconds() => m_netTime;
    public void SetNetTime(double time) => m_netTime = time;
    public void SetReferencePosition(Vector3 pos) => m_referencePosition = pos;
    public Vector3 GetReferencePosition() => m_referencePosition;
}

public struct ZDOID : IEquatable<ZDOID>
{
    public static ZDOID None => default;
    public long UserID;
    public uint ID;

    public ZDOID(long userID, uint id) { UserID = userID; ID = id; }

    public bool IsNone() => UserID == 0 && ID == 0;
    public bool Equals(ZDOID other) => UserID == other.UserID && ID == other.ID;
    public override bool Equals(object obj) => obj is ZDOID other && Equals(other);
    public override int GetHashCode() => HashCode.Combine(UserID, ID);
    public static bool operator ==(ZDOID a, ZDOID b) => a.Equals(b);
    public static bool operator !=(ZDOID a, ZDOID b) => !a.Equals(b);
    public override string ToString() => UserID + ":" + ID;
}

public class ZDOExtraData
{
    public enum ConnectionType { None, Portal, SyncTransform, Spawned }
}

public static class ZDOVars
{
    public static readonly int s_startTime = "StartTime".GetStableHashCode();
    public static readonly int s_tag = "tag".GetStableHashCode();
    public static readonly int s_tagauthor = "tagauthor".GetStableHashCode();
    public static readonly int s_stack = "stack".GetStableHashCode();
    public static readonly int s_quality = "quality".GetStableHashCode();
}

public class ZDO
{
    public ZDOID m_uid;
    private readonly Dictionary<int, object> m_values = new();
    private readonly Dictionary<ZDOExtraData.ConnectionType, ZDOID> m_connections = new();
    private int m_prefab;
    private Vector3 m_position;
    private long m_owner;
    internal bool m_valid = true;

    public ZDO(ZDOID uid, int prefab, Vector3 position)
    {
        m_uid = uid;
        m_prefab = prefab;
        m_position = position;
    }

    private T Get<T>(int hash, T defaultValue) => m_values.TryGetValue(hash, out object v) && v is T t ? t : defaultValue;

    public float GetFloat(int hash, float defaultValue = 0f) => Get(hash, defaultValue);
    public int GetInt(int hash, int defaultValue = 0) => Get(hash, defaultValue);
    public long GetLong(int hash, long defaultValue = 0L) => Get(hash, defaultValue);
    public string GetString(int hash, string defaultValue = "") => Get(hash, defaultValue);
    public float GetFloat(string name, float defaultValue = 0f) => GetFloat(name.GetStableHashCode(), defaultValue);
    public int GetInt(string name, int defaultValue = 0) => GetInt(name.GetStableHashCode(), defaultValue);
    public string GetString(string name, string defaultValue = "") => GetString(name.GetStableHashCode(), defaultValue);

    /// <summary>
    /// All value types share one dictionary keyed by hash, so setting a float and then an int under
    /// the same hash keeps only the int, and GetFloat then returns its default; the game keeps each
    /// value type in its own table.
    /// </summary>
    public void Set(int hash, float value) => m_values[hash] = value;
    public void Set(int hash, int value) => m_values[hash] = value;
    public void Set(int hash, long value) => m_values[hash] = value;
    public void Set(int hash, string value) => m_values[hash] = value;
    public void Set(string name, float value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, int value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, string value) => Set(name.GetStableHashCode(), value);

    public int GetPrefab() => m_prefab;
    public Vector3 GetPosition() => m_position;
    public void SetPosition(Vector3 pos) => m_position = pos;
    public long GetOwner() => m_owner;
    public void SetOwner(long uid) => m_owner = uid;
    public bool IsOwner() => m_owner == ZDOMan.GetSessionID();
    public bool IsValid() => m_valid;

    public ZDOID GetConnectionZDOID(ZDOExtraData.ConnectionType type) =>
        m_connections.TryGetValue(type, out ZDOID id) ? id : ZDOID.None;

    public void UpdateConnection(ZDOExtraData.ConnectionType type, ZDOID target)
    {
        if (target.IsNone()) m_connections.Remove(type);
        else m_connections[type] = target;
    }
}

public class ZDOMan
{
    public static ZDOMan instance;
    private readonly long m_sessionID;
    private uint m_nextUid = 1;
    private readonly Dictionary<ZDOID, ZDO> m_objectsByID = new();

    public ZDOMan(long sessionID) { m_sessionID = sessionID; }

    public static long GetSessionID() => instance != null ? instance.m_sessionID : 0L;

    public ZDO CreateNewZDO(Vector3 position, int prefabHash)
    {
        var zdo = new ZDO(new ZDOID(m_sessionID, m_nextUid++), prefabHash, position);
        zdo.SetOwner(m_sessionID);
        m_objectsByID[zdo.m_uid] = zdo;
        return zdo;
    }

    public ZDO GetZDO(ZDOID id) => id.IsNone() ? null : m_objectsByID.TryGetValue(id, out ZDO zdo) ? zdo : null;

    public void DestroyZDO(ZDO zdo)
    {
        // Only marks the ZDO invalid and removes it from this manager; the game also tells the
        // other peers to destroy it.
        zdo.m_valid = false;
        m_objectsByID.Remove(zdo.m_uid);
    }

    public IEnumerable<ZDO> AllZDOs => m_objectsByID.Values;

    /// <summary>
    /// Collects the ZDOs of one prefab a batch at a time; index says how far the scan is. Returns
    /// true once every ZDO has been looked at.
    /// </summary>
    public bool GetAllZDOsWithPrefabIterative(string prefab, List<ZDO> zdos, ref int index)
    {
        const int batch = 64;
        int hash = prefab.GetStableHashCode();
        ZDO[] all = m_objectsByID.Values.ToArray();
        int end = Math.Min(all.Length, index + batch);
        for (int i = index; i < end; i++)
            if (all[i].GetPrefab() == hash) zdos.Add(all[i]);
        index = end;
        return index >= all.Length;
    }
}

public partial class ZNetView : MonoBehaviour
{
    public const long Everybody = 0L;
    internal static ZDO s_initZDO;
    /// <summary>While set, new views make no ZDO (a placement ghost).</summary>
    public static bool m_forceDisableInit;
    private ZDO m_zdo;
    private readonly Dictionary<string, Delegate> m_functions = new();

    private void Awake()
    {
        if (ZDOMan.instance == null || m_forceDisableInit) return;
        m_zdo = s_initZDO ?? ZDOMan.instance.CreateNewZDO(transform.position, Utils.GetPrefabName(gameObject).GetStableHashCode());
        s_initZDO = null;
        ZNetScene.instance?.AddInstance(m_zdo, this);
    }

    private void OnDestroy()
    {
        if (m_zdo != null) ZNetScene.instance?.RemoveInstance(m_zdo);
    }

    public bool IsValid() => m_zdo != null && m_zdo.IsValid();
    public bool IsOwner() => IsValid() && m_zdo.IsOwner();
    public ZDO GetZDO() => m_zdo;
    public void ClaimOwnership() => m_zdo?.SetOwner(ZDOMan.GetSessionID());

    /// <summary>Removes the object and its ZDO from the world.</summary>
    public void Destroy() => ZNetScene.instance.Destroy(gameObject);

    public void Register(string name, Action<long> f) => m_functions[name] = f;
    public void Register<T>(string name, Action<long, T> f) => m_functions[name] = f;
    public void Register<T, U>(string name, Action<long, T, U> f) => m_functions[name] = f;
    public void Register<T, U, V>(string name, Action<long, T, U, V> f) => m_functions[name] = f;

    public void InvokeRPC(string method, params object[] parameters) => InvokeRPC(Everybody, method, parameters);

    /// <summary>Routes the call by name to the handler registered on this object; this peer is everybody.</summary>
    public void InvokeRPC(long targetID, string method, params object[] parameters)
    {
        // The target ID is ignored and the handler runs at once on this object, getting the local
        // session ID as sender followed by the parameters exactly as passed; the game serializes
        // the call and sends it to the target peer or peers.
        if (!m_functions.TryGetValue(method, out Delegate f)) return;
        f.DynamicInvoke(new object[] { ZDOMan.GetSessionID() }.Concat(parameters).ToArray());
    }
}

public partial class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new();
    public Dictionary<int, GameObject> m_namedPrefabs = new();
    public List<ZDO> m_tempCurrentObjects = new();
    private readonly Dictionary<ZDO, ZNetView> m_instances = new();

    private void Awake()
    {
        instance = this;
        foreach (GameObject prefab in GameData.Load().LoadAllAssets<GameObject>())
        {
            m_prefabs.Add(prefab);
            m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
        }
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    internal void AddInstance(ZDO zdo, ZNetView view) => m_instances[zdo] = view;
    internal void RemoveInstance(ZDO zdo) => m_instances.Remove(zdo);

    public GameObject GetPrefab(string name) => GetPrefab(name.GetStableHashCode());
    public GameObject GetPrefab(int hash) => m_namedPrefabs.TryGetValue(hash, out GameObject prefab) ? prefab : null;

    public GameObject FindInstance(ZDOID id)
    {
        ZDO zdo = ZDOMan.instance?.GetZDO(id);
        return zdo != null && m_instances.TryGetValue(zdo, out ZNetView view) && view ? view.gameObject : null;
    }

    public ZNetView FindInstance(ZDO zdo) => m_instances.TryGetValue(zdo, out ZNetView view) && view ? view : null;

    /// <summary>Destroys a networked object and, as its owner, its ZDO.</summary>
    public void Destroy(GameObject go)
    {
        ZNetView view = go.GetComponent<ZNetView>();
        ZDO zdo = view != null ? view.GetZDO() : null;
        UnityEngine.Object.Destroy(go);
        if (zdo != null && zdo.IsOwner()) ZDOMan.instance.DestroyZDO(zdo);
    }

    /// <summary>Creates the object of an existing ZDO, as when its zone loads.</summary>
    public GameObject CreateObject(ZDO zdo)
    {
        GameObject prefab = GetPrefab(zdo.GetPrefab());
        if (prefab == null) return null;
        ZNetView.s_initZDO = zdo;
        return UnityEngine.Object.Instantiate(prefab, zdo.GetPosition(), Quaternion.identity);
    }
}
