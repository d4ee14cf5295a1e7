// Stand-in for the game: ZNetScene (the networked prefabs by name, and the live objects by their ZDO, made each frame
// for the ZDOs about the players), ZNetView (the link between a GameObject and its ZDO) and Utils.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using UnityEngine;

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;

    public List<GameObject> m_prefabs = new List<GameObject>();

    public Dictionary<ZDO, ZNetView> m_instances = new Dictionary<ZDO, ZNetView>();

    private readonly Dictionary<int, GameObject> m_namedPrefabs = new Dictionary<int, GameObject>();
    private int m_indexedPrefabs;

    /// <summary>How many zones about a player (each way) have their objects made.</summary>
    private const int c_activeArea = 2;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        instance = this;
        VanillaPrefabs.AddTo(this);
        foreach (GameObject prefab in m_prefabs)
        {
            if (prefab != null) m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
        }
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    /// <summary>
    /// A frame: an object whose ZDO is gone is removed, and each ZDO in the zones about a player that has no
    /// object yet gets one made from its prefab (its values kept, as the server wrote them).
    /// </summary>
    private void Update()
    {
        foreach (KeyValuePair<ZDO, ZNetView> made in new List<KeyValuePair<ZDO, ZNetView>>(m_instances))
            if (!made.Key.IsValid() && made.Value != null) UnityEngine.Object.Destroy(made.Value.gameObject);
        if (ZDOMan.instance == null) return;
        if (m_indexedPrefabs != m_prefabs.Count)
        {
            foreach (GameObject p in m_prefabs) if (p != null) m_namedPrefabs[p.name.GetStableHashCode()] = p;
            m_indexedPrefabs = m_prefabs.Count;
        }
        var zdos = new List<ZDO>();
        var visited = new HashSet<ZoneSystem.SectorIndex>();
        foreach (Player player in Player.GetAllPlayers())
        {
            Vector2s zone = ZoneSystem.GetZone(player.transform.position);
            for (int y = -c_activeArea; y <= c_activeArea; y++)
                for (int x = -c_activeArea; x <= c_activeArea; x++)
                    ZDOMan.instance.FindObjects(new Vector2s(zone.x + x, zone.y + y), zdos, visited);
        }
        foreach (ZDO zdo in zdos)
        {
            if (!zdo.IsValid() || m_instances.ContainsKey(zdo) || !m_namedPrefabs.TryGetValue(zdo.GetPrefab(), out GameObject prefab) || prefab == null) continue;
            ZNetView.s_initZDO = zdo;
            try { UnityEngine.Object.Instantiate(prefab, zdo.GetPosition(), zdo.GetRotation()); }
            finally { ZNetView.s_initZDO = null; }
        }
    }

    public GameObject GetPrefab(string name)
    {
        return GetPrefab(name.GetStableHashCode());
    }

    public GameObject GetPrefab(int hash)
    {
        if (m_namedPrefabs.TryGetValue(hash, out GameObject prefab) && prefab != null) return prefab;
        // Prefabs added to the list after Awake are found too.
        foreach (GameObject p in m_prefabs)
        {
            if (p != null && p.name.GetStableHashCode() == hash)
            {
                m_namedPrefabs[hash] = p;
                return p;
            }
        }
        return null;
    }

    public GameObject FindInstance(ZDOID id)
    {
        ZDO zdo = ZDOMan.instance != null ? ZDOMan.instance.GetZDO(id) : null;
        if (zdo == null) return null;
        ZNetView view = FindInstance(zdo);
        return view != null ? view.gameObject : null;
    }

    public ZNetView FindInstance(ZDO zdo)
    {
        return m_instances.TryGetValue(zdo, out ZNetView view) ? view : null;
    }

    /// <summary>Every zone is loaded in this stand-in.</summary>
    public bool IsAreaReady(Vector3 point)
    {
        return true;
    }

    /// <summary>Destroys the object and, where this peer owns it, its ZDO.</summary>
    public void Destroy(GameObject go)
    {
        ZNetView view = go.GetComponent<ZNetView>();
        if (view != null && view.GetZDO() != null)
        {
            ZDO zdo = view.GetZDO();
            view.ResetZDO();
            m_instances.Remove(zdo);
            if (zdo.IsOwner()) ZDOMan.instance.DestroyZDO(zdo);
        }
        UnityEngine.Object.Destroy(go);
    }
}

public class ZNetView : MonoBehaviour
{
    /// <summary>While set, a waking ZNetView makes no ZDO (used when building prefabs).</summary>
    public static bool m_forceDisableInit;

    /// <summary>The ZDO the next waking ZNetView takes instead of making one (ZNetScene making its object).</summary>
    internal static ZDO s_initZDO;

    public bool m_persistent;
    public bool m_distant;
    public ZDO.ObjectType m_type;
    public bool m_syncInitialScale;

    private ZDO m_zdo;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        if (m_forceDisableInit || ZDOMan.instance == null) return;
        if (s_initZDO != null)
        {
            m_zdo = s_initZDO;
            s_initZDO = null;
            ZNetScene.instance.m_instances[m_zdo] = this;
            return;
        }
        m_zdo = ZDOMan.instance.CreateNewZDO(transform.position, Utils.GetPrefabName(gameObject).GetStableHashCode());
        m_zdo.Persistent = m_persistent;
        m_zdo.Distant = m_distant;
        m_zdo.Type = m_type;
        m_zdo.SetRotation(transform.rotation);
        if (ZNetScene.instance != null) ZNetScene.instance.m_instances[m_zdo] = this;
    }

    private void OnDestroy()
    {
        if (m_zdo != null && ZNetScene.instance != null) ZNetScene.instance.m_instances.Remove(m_zdo);
        m_zdo = null;
    }

    internal void ResetZDO() { m_zdo = null; }

    public ZDO GetZDO() { return m_zdo; }

    public string GetPrefabName() { return Utils.GetPrefabName(gameObject); }

    public bool IsValid() { return m_zdo != null && m_zdo.IsValid(); }

    public bool IsOwner() { return IsValid() && m_zdo.IsOwner(); }

    public void ClaimOwnership()
    {
        if (IsValid()) m_zdo.SetOwner(ZDOMan.GetSessionID());
    }

    public void Destroy()
    {
        ZNetScene.instance.Destroy(gameObject);
    }
}

public static class Utils
{
    private static string s_saveDataPath = "";

    /// <summary>Where the game keeps its saves (set by the host before a world is made).</summary>
    public static void SetSaveDataPath(string path) { s_saveDataPath = path; }

    public static string GetSaveDataPath(FileHelpers.FileSource fileSource) { return s_saveDataPath; }

    /// <summary>An object's name without the " (Clone)" an instance carries, i.e. its prefab's.</summary>
    public static string GetPrefabName(GameObject gameObject)
    {
        return GetPrefabName(gameObject.name);
    }

    public static string GetPrefabName(string name)
    {
        int clone = name.IndexOf("(Clone)", StringComparison.Ordinal);
        if (clone >= 0) name = name.Substring(0, clone);
        return name.TrimEnd();
    }

    public enum IterativeSearchType
    {
        DepthFirst,
        BreadthFirst
    }

    /// <summary>The first child (at any depth) with the name.</summary>
    public static Transform FindChild(Transform aParent, string aName, IterativeSearchType searchType = IterativeSearchType.DepthFirst)
    {
        if (searchType == IterativeSearchType.BreadthFirst)
        {
            Queue<Transform> queue = new Queue<Transform>();
            queue.Enqueue(aParent);
            while (queue.Count > 0)
            {
                Transform t = queue.Dequeue();
                for (int i = 0; i < t.childCount; i++)
                {
                    Transform child = t.GetChild(i);
                    if (child.name == aName) return child;
                    queue.Enqueue(child);
                }
            }
            return null;
        }
        for (int i = 0; i < aParent.childCount; i++)
        {
            Transform child = aParent.GetChild(i);
            if (child.name == aName) return child;
            Transform found = FindChild(child, aName, searchType);
            if (found != null) return found;
        }
        return null;
    }

    public static Camera GetMainCamera()
    {
        return GameCamera.instance != null ? GameCamera.instance.m_camera : null;
    }

    public static float DistanceXZ(Vector3 v0, Vector3 v1)
    {
        float dx = v1.x - v0.x;
        float dz = v1.z - v0.z;
        return Mathf.Sqrt(dx * dx + dz * dz);
    }
}
