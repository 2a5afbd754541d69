// Stand-in for the game's ZNetScene (networked prefabs by name and hash, and the objects of the world's ZDOs).
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public partial class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    /// <summary>Zones are 64 m squares; objects load within this many zones of a viewer.</summary>
    private const float ZoneSize = 64f;
    private const int ActiveArea = 2;

    public List<GameObject> m_prefabs = new List<GameObject>();
    public List<GameObject> m_nonNetViewPrefabs = new List<GameObject>();
    private readonly Dictionary<int, GameObject> m_namedPrefabs = new Dictionary<int, GameObject>();
    private readonly Dictionary<ZDO, ZNetView> m_instances = new Dictionary<ZDO, ZNetView>();

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private void Awake()
    {
        instance = this;
        m_namedPrefabs.Clear();
        foreach (GameObject prefab in m_prefabs.Concat(m_nonNetViewPrefabs))
            if (prefab != null) m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public GameObject GetPrefab(string name) => GetPrefab(name.GetStableHashCode());

    /// <summary>Prefabs added to m_prefabs after Awake are found too.</summary>
    public GameObject GetPrefab(int hash)
    {
        if (m_namedPrefabs.TryGetValue(hash, out GameObject prefab) && prefab != null) return prefab;
        prefab = m_prefabs.Concat(m_nonNetViewPrefabs).FirstOrDefault(p => p != null && p.name.GetStableHashCode() == hash);
        if (prefab != null) m_namedPrefabs[hash] = prefab;
        return prefab;
    }

    internal void AddInstance(ZDO zdo, ZNetView view) => m_instances[zdo] = view;
    internal void RemoveInstance(ZDO zdo) => m_instances.Remove(zdo);

    public GameObject FindInstance(ZDO zdo)
    {
        if (zdo == null || !m_instances.TryGetValue(zdo, out ZNetView view) || view == null) return null;
        return view.gameObject;
    }

    public GameObject FindInstance(ZDOID id) => ZDOMan.instance != null ? FindInstance(ZDOMan.instance.GetZDO(id)) : null;

    /// <summary>Destroys a networked object and its ZDO.</summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void Destroy(GameObject go)
    {
        if (go == null) return;
        ZNetView view = go.GetComponent<ZNetView>();
        ZDO zdo = view != null ? view.GetZDO() : null;
        if (zdo != null)
        {
            m_instances.Remove(zdo);
            ZDOMan.instance?.DestroyZDO(zdo);
        }
        UnityEngine.Object.Destroy(go);
    }

    private static Vector2Int GetZone(Vector3 point)
        => new Vector2Int(Mathf.FloorToInt((point.x + ZoneSize / 2f) / ZoneSize), Mathf.FloorToInt((point.z + ZoneSize / 2f) / ZoneSize));

    public static bool InActiveArea(Vector3 point, Vector3 refPoint)
    {
        Vector2Int zone = GetZone(point), center = GetZone(refPoint);
        return Mathf.Abs(zone.x - center.x) <= ActiveArea && Mathf.Abs(zone.y - center.y) <= ActiveArea;
    }

    /// <summary>Instantiates the objects of ZDOs that have none yet (made by CreateNewZDO or loaded
    /// from the world save) once they are in the active area around the local player.</summary>
    private void Update()
    {
        if (ZDOMan.instance == null || ZNet.instance == null) return;
        Vector3 refPos = ZNet.instance.GetReferencePosition();
        foreach (ZDO zdo in ZDOMan.instance.GetAllZDOs())
        {
            if (!zdo.m_needsInstance || !InActiveArea(zdo.GetPosition(), refPos)) continue;
            GameObject prefab = GetPrefab(zdo.GetPrefab());
            if (prefab == null || prefab.GetComponent<ZNetView>() == null) continue;
            zdo.m_needsInstance = false;
            ZNetView.s_initZDO = zdo;
            Instantiate(prefab, zdo.GetPosition(), zdo.GetRotation());
            ZNetView.s_initZDO = null;
        }
    }
}
