// Stand-in for Valheim's networking layer (ZNet, ZDO, ZNetView, ZNetScene...), single peer, not the game's code.
using System.Collections.Generic;
using UnityEngine;

public class ZNet : MonoBehaviour
{
    internal const long LocalUid = 1;
    public static ZNet instance;
    public double m_netTime = 2700.0; // day 1, fraction 0.5 at 1800 s per day

    private void Awake() { instance = this; }
    private void OnDestroy() { if (instance == this) instance = null; }
    private void Update() { m_netTime += Time.deltaTime; }

    public System.DateTime GetTime() => new System.DateTime((long)(m_netTime * 1e7));
    public double GetTimeSeconds() => m_netTime;
    public void SetNetTime(double t) { m_netTime = t; }
}

public struct ZDOID : System.IEquatable<ZDOID>
{
    public static readonly ZDOID None = default;
    public long UserID { get; }
    public uint ID { get; }

    public ZDOID(long userID, uint id) { UserID = userID; ID = id; }
    public bool IsNone() => UserID == 0 && ID == 0;
    public bool Equals(ZDOID o) => UserID == o.UserID && ID == o.ID;
    public override bool Equals(object o) => o is ZDOID z && Equals(z);
    public override int GetHashCode() => ((int)UserID ^ (int)(UserID >> 32)) * 486187739 + (int)ID;
    public static bool operator ==(ZDOID a, ZDOID b) => a.Equals(b);
    public static bool operator !=(ZDOID a, ZDOID b) => !a.Equals(b);
    public override string ToString() => UserID + ":" + ID;
}

public class ZDO
{
    public enum ObjectType { Default, Prioritized, Solid, Terrain }

    public ZDOID m_uid;
    public bool Persistent;
    public ObjectType Type;
    private long m_owner;
    private int m_prefab;
    private Vector3 m_position;
    private Quaternion m_rotation = Quaternion.identity;
    private readonly Dictionary<int, object> m_values = new Dictionary<int, object>();

    public void SetOwner(long uid) { m_owner = uid; }
    public bool IsOwner() => m_owner == ZNet.LocalUid;
    public Vector3 GetPosition() => m_position;
    public void SetPosition(Vector3 p) { m_position = p; }
    public Quaternion GetRotation() => m_rotation;
    public void SetRotation(Quaternion r) { m_rotation = r; }
    public int GetPrefab() => m_prefab;
    public void SetPrefab(int hash) { m_prefab = hash; }

    // One store; a value is found only under the type it was written with.
    private T Get<T>(int key, T def) => m_values.TryGetValue(key, out object o) && o is T v ? v : def;
    private static int H(string name) => name.GetStableHashCode();

    public string GetString(int hash, string defaultValue = "") => Get(hash, defaultValue);
    public long GetLong(int hash, long defaultValue = 0) => Get(hash, defaultValue);
    public bool GetBool(int hash, bool defaultValue = false) => Get(hash, defaultValue);
    public int GetInt(int hash, int defaultValue = 0) => Get(hash, defaultValue);
    public float GetFloat(int hash, float defaultValue = 0f) => Get(hash, defaultValue);
    public Vector3 GetVec3(int hash, Vector3 defaultValue) => Get(hash, defaultValue);
    public bool GetVec3(int hash, out Vector3 value)
    {
        bool found = m_values.TryGetValue(hash, out object o) && o is Vector3;
        value = found ? (Vector3)o : Vector3.zero;
        return found;
    }
    public ZDOID GetZDOID(int hash) => Get(hash, ZDOID.None);

    public bool GetBool(string name, bool defaultValue = false) => GetBool(H(name), defaultValue);
    public ZDOID GetZDOID(string name) => GetZDOID(H(name));

    public void Set(int hash, string value) { m_values[hash] = value; }
    public void Set(int hash, long value) { m_values[hash] = value; }
    public void Set(int hash, bool value) { m_values[hash] = value; }
    public void Set(int hash, int value, bool okForNotOwner = false) { m_values[hash] = value; }
    public void Set(int hash, float value) { m_values[hash] = value; }
    public void Set(int hash, Vector3 value) { m_values[hash] = value; }
    public void Set(int hash, ZDOID value) { m_values[hash] = value; }

    public void Set(string name, bool value) { Set(H(name), value); }
    public void Set(string name, ZDOID value) { Set(H(name), value); }
}

// Holds every ZDO of this single peer; ids are handed out in order.
public class ZDOMan
{
    private static ZDOMan s_instance;
    public static ZDOMan instance { get => s_instance ?? (s_instance = new ZDOMan()); set => s_instance = value; }

    private readonly Dictionary<ZDOID, ZDO> m_zdos = new Dictionary<ZDOID, ZDO>();
    private uint m_nextId;

    public ZDOMan() { s_instance = this; }

    public IEnumerable<ZDO> All => m_zdos.Values;

    public ZDO CreateNewZDO(Vector3 pos)
    {
        ZDO zdo = new ZDO { m_uid = new ZDOID(ZNet.LocalUid, ++m_nextId) };
        zdo.SetOwner(ZNet.LocalUid);
        zdo.SetPosition(pos);
        m_zdos[zdo.m_uid] = zdo;
        return zdo;
    }

    public ZDO GetZDO(ZDOID id) => m_zdos.TryGetValue(id, out ZDO zdo) ? zdo : null;
    public void DestroyZDO(ZDO zdo) { if (zdo != null) m_zdos.Remove(zdo.m_uid); }
}

public class ZNetView : MonoBehaviour
{
    public static ZDO s_initZDO; // set by ZNetScene while it re-creates an object from a kept ZDO

    public bool m_persistent;
    public ZDO.ObjectType m_type;
    internal ZDO m_zdo;
    private readonly Dictionary<string, System.Delegate> m_functions = new Dictionary<string, System.Delegate>();

    private void Awake()
    {
        if (s_initZDO != null)
        {
            m_zdo = s_initZDO;
            s_initZDO = null;
        }
        else
        {
            m_zdo = ZDOMan.instance.CreateNewZDO(transform.position);
            m_zdo.SetRotation(transform.rotation);
            m_zdo.SetPrefab(Utils.GetPrefabName(gameObject).GetStableHashCode());
            m_zdo.Persistent = m_persistent;
            m_zdo.Type = m_type;
        }
        if (ZNetScene.instance) ZNetScene.instance.AddInstance(this);
    }

    private void OnDestroy()
    {
        if (ZNetScene.instance) ZNetScene.instance.RemoveInstance(this);
    }

    public ZDO GetZDO() => m_zdo;
    public bool IsValid() => m_zdo != null;
    public bool IsOwner() => m_zdo != null && m_zdo.IsOwner();
    public void ClaimOwnership() { if (m_zdo != null) m_zdo.SetOwner(ZNet.LocalUid); }

    // Removes the object from the world for good: its ZDO goes too.
    public void Destroy()
    {
        if (ZNetScene.instance) ZNetScene.instance.RemoveInstance(this);
        if (m_zdo != null) ZDOMan.instance.DestroyZDO(m_zdo);
        m_zdo = null;
        Object.Destroy(gameObject);
    }

    public void Register(string name, System.Action<long> f) { m_functions[name] = f; }
    public void Register<T>(string name, System.Action<long, T> f) { m_functions[name] = f; }
    public void Register<T, U, V>(string name, System.Action<long, T, U, V> f) { m_functions[name] = f; }

    // One peer: the call reaches this view's own handler at once, sent by the local peer.
    public void InvokeRPC(string method, params object[] parameters)
    {
        if (m_zdo != null && m_functions.TryGetValue(method, out System.Delegate f))
            ZRoutedRpc.Call(f, parameters);
    }
}

public class ZRoutedRpc
{
    public const long Everybody = 0;
    public static ZRoutedRpc instance;
    private readonly Dictionary<string, System.Delegate> m_functions = new Dictionary<string, System.Delegate>();

    public ZRoutedRpc() { instance = this; }

    public void Register<T>(string name, System.Action<long, T> f) { m_functions[name] = f; }

    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters)
    {
        // Any target other than everybody or the local peer is dropped without a word, while the
        // game would send the call on to that peer.
        if ((targetPeerID == Everybody || targetPeerID == ZNet.LocalUid) && m_functions.TryGetValue(methodName, out System.Delegate f))
            Call(f, parameters);
    }

    // Calls a handler with the local peer as sender; a handler's exception surfaces as itself.
    internal static void Call(System.Delegate f, object[] parameters)
    {
        object[] args = new object[(parameters?.Length ?? 0) + 1];
        args[0] = ZNet.LocalUid;
        parameters?.CopyTo(args, 1);
        try { f.DynamicInvoke(args); }
        catch (System.Reflection.TargetInvocationException e) when (e.InnerException != null)
        {
            System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(e.InnerException).Throw();
        }
    }
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new List<GameObject>();
    public float m_activeRange = 128f;
    private readonly Dictionary<ZDO, ZNetView> m_instances = new Dictionary<ZDO, ZNetView>();

    public IEnumerable<ZNetView> Instances => m_instances.Values;

    private void Awake()
    {
        instance = this;
        foreach (ZNetView v in FindObjectsOfType<ZNetView>()) AddInstance(v);
    }

    private void OnDestroy() { if (instance == this) instance = null; }

    internal void AddInstance(ZNetView v) { if (v.m_zdo != null) m_instances[v.m_zdo] = v; }

    internal void RemoveInstance(ZNetView v)
    {
        if (v.m_zdo != null && m_instances.TryGetValue(v.m_zdo, out ZNetView cur) && ReferenceEquals(cur, v))
            m_instances.Remove(v.m_zdo);
    }

    public void AddPrefab(GameObject prefab)
    {
        m_prefabs.RemoveAll(p => ReferenceEquals(p, prefab));
        m_prefabs.Add(prefab);
    }

    // The last prefab added under a name wins.
    public GameObject GetPrefab(string name)
    {
        for (int i = m_prefabs.Count - 1; i >= 0; i--)
            if (m_prefabs[i] && m_prefabs[i].name == name) return m_prefabs[i];
        return null;
    }

    public GameObject GetPrefab(int hash)
    {
        for (int i = m_prefabs.Count - 1; i >= 0; i--)
            if (m_prefabs[i] && m_prefabs[i].name.GetStableHashCode() == hash) return m_prefabs[i];
        return null;
    }

    public GameObject FindInstance(ZDOID id) => FindInstance(ZDOMan.instance.GetZDO(id));

    public GameObject FindInstance(ZDO zdo) =>
        zdo != null && m_instances.TryGetValue(zdo, out ZNetView v) && v ? v.gameObject : null;

    // Streaming around the local player: far network objects are unloaded (their ZDO kept only when
    // persistent), kept ZDOs back in range are instantiated again and bound to their ZNetView.
    private void Update()
    {
        Player player = Player.m_localPlayer;
        var live = new List<KeyValuePair<ZDO, ZNetView>>(m_instances);
        foreach (var kv in live)
        {
            ZNetView v = kv.Value;
            if (!v) { m_instances.Remove(kv.Key); continue; }
            if (kv.Key.IsOwner())
            {
                kv.Key.SetPosition(v.transform.position);
                kv.Key.SetRotation(v.transform.rotation);
            }
            if (!player || v.gameObject == player.gameObject
                || Utils.DistanceXZ(v.transform.position, player.transform.position) <= m_activeRange)
                continue;
            m_instances.Remove(kv.Key);
            if (!kv.Key.Persistent) ZDOMan.instance.DestroyZDO(kv.Key);
            Object.Destroy(v.gameObject);
        }
        if (!player) return;

        Vector3 centre = player.transform.position;
        foreach (ZDO zdo in new List<ZDO>(ZDOMan.instance.All))
        {
            if (m_instances.ContainsKey(zdo) || Utils.DistanceXZ(zdo.GetPosition(), centre) > m_activeRange) continue;
            GameObject prefab = GetPrefab(zdo.GetPrefab());
            if (!prefab || !prefab.GetComponent<ZNetView>()) continue;
            ZNetView.s_initZDO = zdo;
            Object.Instantiate(prefab, zdo.GetPosition(), zdo.GetRotation());
            ZNetView.s_initZDO = null;
        }
    }
}
