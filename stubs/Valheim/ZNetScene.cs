// Stand-in for Valheim's ZNetScene: the game's prefabs, and one object in the world for each ZDO.
using System;
using System.Collections.Generic;
using UnityEngine;

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new List<GameObject>();
    readonly Dictionary<ZDOID, ZNetView> m_instances = new Dictionary<ZDOID, ZNetView>();
    // Assets: made once per game start, they outlive every session (a mod may keep one).
    static readonly List<GameObject> s_prefabs = new List<GameObject>();
    static Transform s_prefabRoot;

    void Awake()
    {
        instance = this;
        m_prefabs = s_prefabs;
        if (s_prefabRoot != null) return;
        s_prefabs.Clear();
        // Prefabs sit under an inactive object, as assets outside the scene: they never wake, move or
        // get found; their clones do.
        GameObject root = new GameObject("_Prefabs");
        root.SetActive(false);
        s_prefabRoot = root.transform;
        Item("TrophyDeer", "$item_trophy_deer", ItemDrop.ItemData.ItemType.Trophy, 2f);
        Item("TrophyBoar", "$item_trophy_boar", ItemDrop.ItemData.ItemType.Trophy, 2f);
        Item("TrophyNeck", "$item_trophy_neck", ItemDrop.ItemData.ItemType.Trophy, 1f);
        Item("Wood", "$item_wood", ItemDrop.ItemData.ItemType.Material, 2f);
        Item("Stone", "$item_stone", ItemDrop.ItemData.ItemType.Material, 2f);
        Item("Club", "$item_club", ItemDrop.ItemData.ItemType.OneHandedWeapon, 2f);
        Item("PlayerUnarmed", "Unarmed", ItemDrop.ItemData.ItemType.OneHandedWeapon, 0f);
        Prefab("sign", "piece", typeof(ZNetView), typeof(Piece), typeof(Sign));
        Prefab("guard_stone", "piece", typeof(ZNetView), typeof(Piece), typeof(PrivateArea));
        Prefab("sfx_horn_goal", "Default", typeof(ZSFX));
    }

    GameObject Prefab(string name, string layer, params Type[] parts)
    {
        GameObject go = new GameObject(name);
        go.transform.SetParent(s_prefabRoot);
        go.layer = LayerMask.NameToLayer(layer);
        foreach (Type part in parts) go.AddComponent(part);
        m_prefabs.Add(go);
        return go;
    }

    void Item(string name, string token, ItemDrop.ItemData.ItemType type, float weight)
    {
        GameObject go = Prefab(name, "item", typeof(ZNetView), typeof(Rigidbody), typeof(SphereCollider), typeof(ItemDrop));
        go.GetComponent<Rigidbody>().linearDamping = 0.2f;
        go.GetComponent<SphereCollider>().radius = 0.25f;
        go.GetComponent<ItemDrop>().m_itemData.m_shared = new ItemDrop.ItemData.SharedData { m_name = token, m_itemType = type, m_weight = weight };
    }

    // Leaving the world unloads its objects; their ZDOs are the session's business.
    void OnDestroy()
    {
        foreach (ZNetView view in new List<ZNetView>(m_instances.Values))
            if (view != null) Destroy(view.gameObject);
        if (instance == this) instance = null;
    }

    public GameObject GetPrefab(string name) => m_prefabs.Find(p => p.name == name);
    public GameObject GetPrefab(int hash) => m_prefabs.Find(p => p.name.GetStableHashCode() == hash);

    public GameObject FindInstance(ZDOID id) =>
        m_instances.TryGetValue(id, out ZNetView view) && view != null ? view.gameObject : null;

    // The ZDO is created by the new object's ZNetView, owned by this peer.
    public GameObject Spawn(string prefab, Vector3 pos, Quaternion rot)
    {
        GameObject original = GetPrefab(prefab);
        return original == null ? null : Instantiate(original, pos, rot);
    }

    internal void AddInstance(ZDO zdo, ZNetView view) => m_instances[zdo.m_uid] = view;

    internal void RemoveInstance(ZDO zdo, ZNetView view)
    {
        if (m_instances.TryGetValue(zdo.m_uid, out ZNetView known) && ReferenceEquals(known, view)) m_instances.Remove(zdo.m_uid);
    }

    // A ZDO from another peer: its object is built from the prefab; unknown prefabs stay data only.
    public void OnZDOCreated(ZDO zdo)
    {
        GameObject prefab = GetPrefab(zdo.GetPrefab());
        if (prefab == null || prefab.GetComponent<ZNetView>() == null || FindInstance(zdo.m_uid) != null) return;
        ZNetView.s_initZDO = zdo;
        Sync(Instantiate(prefab, zdo.GetPosition(), Quaternion.identity).GetComponent<ZNetView>());
    }

    public void OnZDOUpdated(ZDO zdo)
    {
        if (m_instances.TryGetValue(zdo.m_uid, out ZNetView view) && view != null) Sync(view);
    }

    public void OnZDODestroyed(ZDO zdo)
    {
        GameObject go = FindInstance(zdo.m_uid);
        if (go != null) Destroy(go);
    }

    void Update()
    {
        foreach (ZNetView view in m_instances.Values)
            if (view != null) Sync(view);
    }

    // The owner simulates its object and writes where it is; everyone else shows the ZDO's place.
    static void Sync(ZNetView view)
    {
        ZDO zdo = view.GetZDO();
        bool owner = zdo.IsOwner();
        Rigidbody body = view.GetComponent<Rigidbody>();
        if (body != null) body.isKinematic = !owner;
        if (owner) zdo.SetPosition(view.transform.position);
        else view.transform.position = zdo.GetPosition();
    }
}

// Stand-in for the game's sound effects: what the player would hear is printed, then the sound is gone.
public class ZSFX : MonoBehaviour
{
    void Awake() => Console.WriteLine("[Sound] " + name.Replace("(Clone)", ""));

    void Update() => Destroy(gameObject);
}
