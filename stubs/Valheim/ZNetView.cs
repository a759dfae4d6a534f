// Stand-in for Valheim's ZNetView: ties a world object to its ZDO, the data that peers share about it.
using UnityEngine;

public class ZNetView : MonoBehaviour
{
    // Set by ZNetScene while it builds the object of a ZDO that came from another peer.
    internal static ZDO s_initZDO;
    ZDO m_zdo;

    void Awake()
    {
        m_zdo = s_initZDO;
        s_initZDO = null;
        // Outside a session there is no ZDOMan and the object stays local (not valid).
        if (m_zdo == null && ZDOMan.instance != null)
            m_zdo = ZDOMan.instance.CreateNewZDO(transform.position, GetPrefabName().GetStableHashCode());
        if (m_zdo != null && ZNetScene.instance != null) ZNetScene.instance.AddInstance(m_zdo, this);
    }

    // Unloading is not destroying: the ZDO lives on with the other peers.
    void OnDestroy()
    {
        if (m_zdo != null && ZNetScene.instance != null) ZNetScene.instance.RemoveInstance(m_zdo, this);
    }

    public string GetPrefabName() => name.Replace("(Clone)", "");
    public ZDO GetZDO() => m_zdo;
    public bool IsValid() => m_zdo != null;
    public bool IsOwner() => m_zdo != null && m_zdo.IsOwner();

    // Removes the object from the world on every peer.
    public void Destroy()
    {
        if (m_zdo != null && ZDOMan.instance != null) ZDOMan.instance.DestroyZDO(m_zdo);
        UnityEngine.Object.Destroy(gameObject);
    }
}
