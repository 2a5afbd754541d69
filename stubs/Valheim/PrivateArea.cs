// Stand-in for Valheim's PrivateArea (a ward: while enabled, only its builder and permitted players may act inside its radius).
using System.Collections.Generic;
using UnityEngine;

public partial class PrivateArea : MonoBehaviour
{
    private static List<PrivateArea> m_allAreas = new List<PrivateArea>();

    public string m_name = "$piece_guardstone";
    public float m_radius = 32f;

    private ZNetView m_nview;
    private Piece m_piece;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_piece = GetComponent<Piece>();
        m_allAreas.Add(this);
    }

    private void OnDestroy() => m_allAreas.Remove(this);

    private ZDO Zdo => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO() : null;

    private bool IsEnabled() => Zdo != null && Zdo.GetBool("enabled", false);

    public void SetEnabled(bool enabled) => Zdo?.Set("enabled", enabled);

    private bool IsInside(Vector3 point, float radius)
    {
        Vector3 d = transform.position - point;
        return Mathf.Sqrt(d.x * d.x + d.z * d.z) < m_radius + radius;
    }

    private bool IsPermitted(long playerID)
    {
        ZDO zdo = Zdo;
        if (zdo == null) return false;
        int count = zdo.GetInt("permitted", 0);
        for (int i = 0; i < count; i++)
            if (zdo.GetLong("pu_id" + i, 0L) == playerID) return true;
        return false;
    }

    private bool HaveLocalAccess()
    {
        long id = Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerID() : 0L;
        return (m_piece != null && m_piece.GetCreator() == id) || IsPermitted(id);
    }

    /// <summary>
    /// Whether the local player may act at the point: yes unless an enabled area covering it
    /// grants no access; one covering area that grants access is enough.
    /// </summary>
    public static bool CheckAccess(Vector3 point, float radius = 0f, bool flash = true, bool wardCheck = false)
    {
        bool denied = false;
        foreach (PrivateArea area in m_allAreas)
        {
            if (area == null || !area.IsEnabled() || !area.IsInside(point, radius)) continue;
            if (area.HaveLocalAccess()) return true;
            denied = true;
        }
        return !denied;
    }
}
