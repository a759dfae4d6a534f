// Stand-in for Valheim's Piece: something a player built, remembering its builder in its ZDO.
using UnityEngine;

public class Piece : MonoBehaviour
{
    static readonly int s_creator = "creator".GetStableHashCode();
    ZNetView m_nview;

    void Awake() => m_nview = GetComponent<ZNetView>();

    public long GetCreator() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetLong(s_creator, 0L) : 0L;

    public void SetCreator(long uid)
    {
        if (m_nview != null && m_nview.IsValid()) m_nview.GetZDO().Set(s_creator, uid);
    }
}
