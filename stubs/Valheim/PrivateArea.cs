// Stand-in for Valheim's PrivateArea: a ward, guarding a circle for its builder and the players it permits.
using System.Collections.Generic;
using UnityEngine;

public class PrivateArea : MonoBehaviour
{
    public static List<PrivateArea> m_allAreas = new List<PrivateArea>();
    static readonly int s_enabled = "enabled".GetStableHashCode();
    static readonly int s_permitted = "permitted".GetStableHashCode();
    public Piece m_piece;
    public float m_radius = 32f;
    ZNetView m_nview;

    void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_piece = GetComponent<Piece>();
        m_allAreas.Add(this);
    }

    void OnDestroy() => m_allAreas.Remove(this);

    public bool IsEnabled() => m_nview != null && m_nview.IsValid() && m_nview.GetZDO().GetBool(s_enabled);

    public void SetEnabled(bool enabled)
    {
        if (m_nview != null && m_nview.IsValid()) m_nview.GetZDO().Set(s_enabled, enabled);
    }

    // The circle is flat: height does not matter.
    public bool IsInside(Vector3 point, float radius)
    {
        float dx = point.x - transform.position.x, dz = point.z - transform.position.z;
        return Mathf.Sqrt(dx * dx + dz * dz) < m_radius + radius;
    }

    // The permitted players are a count and one id per slot in the ZDO.
    public bool IsPermitted(long playerID)
    {
        if (m_nview == null || !m_nview.IsValid()) return false;
        ZDO zdo = m_nview.GetZDO();
        int count = zdo.GetInt(s_permitted);
        for (int i = 0; i < count; i++)
            if (zdo.GetLong(("pu_id" + i).GetStableHashCode()) == playerID) return true;
        return false;
    }

    // Letting a player in takes the ward over, so its longer list wins on every peer.
    public void AddPermitted(long playerID)
    {
        ZDO zdo = m_nview.GetZDO();
        zdo.SetOwner(ZNet.instance.GetUID());
        int count = zdo.GetInt(s_permitted);
        zdo.Set(("pu_id" + count).GetStableHashCode(), playerID);
        zdo.Set(s_permitted, count + 1);
    }
}
