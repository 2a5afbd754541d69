// Stand-in for the game's ZDOMan (the world's ZDO list; the world save keeps persistent ZDOs).
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public partial class ZDOMan
{
    public static ZDOMan instance;
    private static long s_sessionID;
    private readonly Dictionary<ZDOID, ZDO> m_objectsByID = new Dictionary<ZDOID, ZDO>();
    private readonly HashSet<ZDO> m_dirtySectors = new HashSet<ZDO>();
    private uint m_nextUid = 1;

    public ZDOMan(long sessionID)
    {
        instance = this;
        s_sessionID = sessionID;
    }

    public static long GetSessionID() => s_sessionID;

    public ZDO CreateNewZDO(Vector3 position, int prefabHash)
    {
        ZDOID id;
        do id = new ZDOID(s_sessionID, m_nextUid++); while (m_objectsByID.ContainsKey(id));
        var zdo = new ZDO(id, position);
        zdo.SetPrefab(prefabHash);
        zdo.SetOwner(s_sessionID);
        zdo.m_needsInstance = true;
        m_objectsByID.Add(id, zdo);
        return zdo;
    }

    public ZDO GetZDO(ZDOID id)
    {
        if (id.IsNone()) return null;
        return m_objectsByID.TryGetValue(id, out ZDO zdo) ? zdo : null;
    }

    public IEnumerable<ZDO> GetAllZDOs() => m_objectsByID.Values.ToList();

    public void DestroyZDO(ZDO zdo)
    {
        if (zdo == null || !m_objectsByID.Remove(zdo.m_uid)) return;
        zdo.m_destroyed = true;
        m_dirtySectors.Remove(zdo);
        // The object of a destroyed ZDO goes with it, as on every peer that had it loaded.
        GameObject go = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(zdo) : null;
        if (go != null) UnityEngine.Object.Destroy(go);
    }

    /// <summary>Marks the ZDO's sector for sending again; here the ZDO is just remembered.</summary>
    public void SetDirtySector(ZDO zdo)
    {
        if (zdo != null) m_dirtySectors.Add(zdo);
    }

    /// <summary>Writes every persistent ZDO.</summary>
    public void SaveWorld(ZPackage pkg)
    {
        List<ZDO> kept = m_objectsByID.Values.Where(zdo => zdo.Persistent).ToList();
        pkg.Write(m_nextUid);
        pkg.Write(kept.Count);
        foreach (ZDO zdo in kept) zdo.Save(pkg);
    }

    /// <summary>Reads the ZDOs of a saved world; ZNetScene then instantiates their objects.</summary>
    public void LoadWorld(ZPackage pkg)
    {
        m_nextUid = System.Math.Max(m_nextUid, pkg.ReadUInt());
        for (int i = pkg.ReadInt(); i > 0; i--)
        {
            ZDO zdo = ZDO.Load(pkg);
            zdo.m_needsInstance = true;
            // Objects owned by the session that saved them belong to this session now.
            zdo.SetOwner(s_sessionID);
            m_objectsByID[zdo.m_uid] = zdo;
        }
    }
}
