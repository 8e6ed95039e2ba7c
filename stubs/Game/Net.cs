// Stand-in for the game's network objects (ZNet, ZDOMan, ZDO, ZDOID, ZDOVars, ZNetView, ZNetScene):
// the game can't be had here. This process is one peer. Every networked object has a ZDO kept by
// ZDOMan; ZNetScene creates the instance of a ZDO near the local player and removes, keeping the
// ZDO, the instance of one that lies farther away than the active area.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Object = UnityEngine.Object;

public struct ZDOID : IEquatable<ZDOID>
{
    public long UserID;
    public uint ID;
    public ZDOID(long userID, uint id) { UserID = userID; ID = id; }
    public bool Equals(ZDOID other) => UserID == other.UserID && ID == other.ID;
    public override bool Equals(object obj) => obj is ZDOID other && Equals(other);
    public override int GetHashCode() => UserID.GetHashCode() ^ (int)ID;
    public static bool operator ==(ZDOID a, ZDOID b) => a.Equals(b);
    public static bool operator !=(ZDOID a, ZDOID b) => !a.Equals(b);
    public override string ToString() => UserID + ":" + ID;
}

public static class ZDOVars
{
    public const string s_follow = "follow";
    public const string s_health = "health";
    public const string s_maxHealth = "max_health";
    public const string s_level = "level";
}

public class ZDO
{
    public ZDOID m_uid;
    private readonly string prefab;
    private readonly Dictionary<string, object> values = new Dictionary<string, object>();
    private Vector3 position;
    private Quaternion rotation = Quaternion.identity;
    private long owner;
    internal bool destroyed;

    internal ZDO(ZDOID uid, string prefab, Vector3 position)
    {
        m_uid = uid;
        this.prefab = prefab;
        this.position = position;
    }

    public bool IsValid() => !destroyed;
    public string GetPrefab() => prefab;
    public Vector3 GetPosition() => position;
    public void SetPosition(Vector3 pos) => position = pos;
    public Quaternion GetRotation() => rotation;
    public void SetRotation(Quaternion rot) => rotation = rot;
    public long GetOwner() => owner;
    public void SetOwner(long uid) => owner = uid;
    public bool IsOwner() => owner == ZDOMan.GetSessionID();

    public void Set(string name, float value) => values[name] = value;
    public void Set(string name, long value) => values[name] = value;
    public void Set(string name, int value) => values[name] = value;
    public void Set(string name, bool value) => values[name] = value;
    public void Set(string name, string value) => values[name] = value;

    public float GetFloat(string name, float defaultValue = 0f) => Get(name, defaultValue);
    public long GetLong(string name, long defaultValue = 0L) => Get(name, defaultValue);
    public int GetInt(string name, int defaultValue = 0) => Get(name, defaultValue);
    public bool GetBool(string name, bool defaultValue = false) => Get(name, defaultValue);
    public string GetString(string name, string defaultValue = "") => Get(name, defaultValue);

    private T Get<T>(string name, T defaultValue) => values.TryGetValue(name, out object value) && value is T typed ? typed : defaultValue;
}

public class ZDOMan
{
    public static ZDOMan instance;
    private static long sessionID;
    private readonly List<ZDO> objects = new List<ZDO>();
    private readonly Dictionary<ZDOID, ZDO> byId = new Dictionary<ZDOID, ZDO>();
    private uint nextId = 1;
    private const int ScanBatchSize = 64;

    public ZDOMan(long sessionID)
    {
        ZDOMan.sessionID = sessionID;
        instance = this;
    }

    public static long GetSessionID() => sessionID;
    internal IEnumerable<ZDO> All => objects;

    public ZDO CreateNewZDO(Vector3 position, string prefab)
    {
        ZDO zdo = new ZDO(new ZDOID(sessionID, nextId++), prefab, position);
        zdo.SetOwner(sessionID);
        objects.Add(zdo);
        byId[zdo.m_uid] = zdo;
        return zdo;
    }

    public ZDO GetZDO(ZDOID id) => byId.TryGetValue(id, out ZDO zdo) ? zdo : null;

    public void DestroyZDO(ZDO zdo)
    {
        zdo.destroyed = true;
        objects.Remove(zdo);
        byId.Remove(zdo.m_uid);
    }

    /// <summary>
    /// Adds the ZDOs of one prefab from the next batch of all ZDOs and moves index past it; true once
    /// every ZDO has been looked at.
    /// </summary>
    public bool GetAllZDOsWithPrefabIterative(string prefab, List<ZDO> zdos, ref int index)
    {
        int end = Math.Min(index + ScanBatchSize, objects.Count);
        for (; index < end; index++)
        {
            if (objects[index].GetPrefab() == prefab)
                zdos.Add(objects[index]);
        }
        return index >= objects.Count;
    }

    /// <summary>This process is the only peer, so every reader already sees a ZDO's values.</summary>
    public void ForceSendZDO(ZDOID id) { }
}

public class ZNet : MonoBehaviour
{
    public static ZNet instance;
    private double netTime;

    private void Awake() => instance = this;
    private void Update() => netTime += Time.deltaTime;
    private void OnDestroy() { if (instance == this) instance = null; }

    /// <summary>Network time: the world's clock that every peer shares.</summary>
    public DateTime GetTime() => new DateTime(TimeSpan.FromSeconds(netTime).Ticks);
}

public class ZNetView : MonoBehaviour
{
    public const long Everybody = 0L;
    internal static ZDO loadingZDO;
    private ZDO zdo;
    private readonly Dictionary<string, Action<long>> functions = new Dictionary<string, Action<long>>();

    private void Awake()
    {
        // A prefab brought to life outside a world has no ZDO, as in the game's menus.
        if (ZDOMan.instance == null || ZNetScene.instance == null)
            return;
        zdo = loadingZDO ?? ZDOMan.instance.CreateNewZDO(transform.position, GetPrefabName(gameObject));
        loadingZDO = null;
        zdo.SetRotation(transform.rotation);
        ZNetScene.instance.AddInstance(zdo, this);
    }

    private void OnDestroy()
    {
        if (zdo != null && ZNetScene.instance != null)
            ZNetScene.instance.RemoveInstance(zdo);
    }

    internal static string GetPrefabName(GameObject gameObject)
    {
        string name = gameObject.name;
        int clone = name.IndexOf("(Clone)", StringComparison.Ordinal);
        return clone >= 0 ? name.Substring(0, clone).TrimEnd() : name;
    }

    public bool IsValid() => zdo != null && zdo.IsValid();
    public bool IsOwner() => IsValid() && zdo.IsOwner();
    public ZDO GetZDO() => zdo;

    public void ClaimOwnership()
    {
        if (IsValid())
            zdo.SetOwner(ZDOMan.GetSessionID());
    }

    public void Register(string name, Action<long> function) => functions[name] = function;

    /// <summary>Delivers an RPC to this peer when it is addressed, to everybody or to this peer.</summary>
    public void InvokeRPC(long targetID, string method, params object[] parameters)
    {
        if (IsValid() && (targetID == Everybody || targetID == ZDOMan.GetSessionID()) && functions.TryGetValue(method, out Action<long> function))
            function(ZDOMan.GetSessionID());
    }
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    /// <summary>Instances farther than this from the local player are removed; their ZDOs stay.</summary>
    public const float ActiveAreaRadius = 128f;
    private readonly Dictionary<string, GameObject> namedPrefabs = new Dictionary<string, GameObject>();
    private readonly Dictionary<ZDO, ZNetView> instances = new Dictionary<ZDO, ZNetView>();

    private void Awake() => instance = this;
    private void OnDestroy() { if (instance == this) instance = null; }

    public void AddPrefab(GameObject prefab) => namedPrefabs[prefab.name] = prefab;
    public GameObject GetPrefab(string name) => namedPrefabs.TryGetValue(name, out GameObject prefab) ? prefab : null;
    internal IEnumerable<GameObject> Prefabs => namedPrefabs.Values;

    internal void AddInstance(ZDO zdo, ZNetView view) => instances[zdo] = view;
    internal void RemoveInstance(ZDO zdo) => instances.Remove(zdo);

    public GameObject FindInstance(ZDOID id)
    {
        ZDO zdo = ZDOMan.instance?.GetZDO(id);
        return zdo != null && instances.TryGetValue(zdo, out ZNetView view) && view != null ? view.gameObject : null;
    }

    /// <summary>Removes the instance and its ZDO: the object leaves the world.</summary>
    public void Destroy(GameObject go)
    {
        ZNetView view = go.GetComponent<ZNetView>();
        ZDO zdo = view != null ? view.GetZDO() : null;
        Object.Destroy(go);
        if (zdo != null)
            ZDOMan.instance.DestroyZDO(zdo);
    }

    /// <summary>
    /// After every Update of the frame: owned instances write their pose into their ZDO, others take
    /// it from theirs; then instances outside the active area go and ZDOs inside it get instances.
    /// </summary>
    private void LateUpdate()
    {
        Player player = Player.m_localPlayer;
        if (player == null || ZDOMan.instance == null)
            return;
        Vector3 center = player.transform.position;
        foreach (KeyValuePair<ZDO, ZNetView> pair in instances.ToArray())
        {
            Transform body = pair.Value.transform;
            if (pair.Key.IsOwner())
            {
                pair.Key.SetPosition(body.position);
                pair.Key.SetRotation(body.rotation);
            }
            else
            {
                body.position = pair.Key.GetPosition();
                body.rotation = pair.Key.GetRotation();
            }
            if (pair.Value.gameObject != player.gameObject && Vector3.Distance(pair.Key.GetPosition(), center) > ActiveAreaRadius)
                Object.Destroy(pair.Value.gameObject);
        }
        foreach (ZDO zdo in ZDOMan.instance.All.ToArray())
        {
            GameObject prefab = GetPrefab(zdo.GetPrefab());
            if (prefab == null || instances.ContainsKey(zdo) || Vector3.Distance(zdo.GetPosition(), center) > ActiveAreaRadius)
                continue;
            // The instance's ZNetView takes this ZDO in its Awake instead of making a new one.
            ZNetView.loadingZDO = zdo;
            Object.Instantiate(prefab, zdo.GetPosition(), zdo.GetRotation());
            ZNetView.loadingZDO = null;
        }
    }
}
