// Stand-in for Valheim's ItemDrop: an item lying in the world, with its item data.
using System;
using System.Collections.Generic;
using UnityEngine;

public class ItemDrop : MonoBehaviour
{
    public static List<ItemDrop> s_instances = new List<ItemDrop>();
    public ItemData m_itemData = new ItemData();
    public bool m_autoPickup = true;
    public ZNetView m_nview;
    public Rigidbody m_body;

    void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_body = GetComponent<Rigidbody>();
        s_instances.Add(this);
    }

    void OnDestroy() => s_instances.Remove(this);

    // An item that is part of a built piece stays where it was built.
    public bool IsPiece() => GetComponent<Piece>() != null;

    public bool CanPickup() => m_nview != null && m_nview.IsValid() && !IsPiece();

    public void Pickup(Humanoid character)
    {
        if (!CanPickup()) return;
        if (character is Player player) player.Message(MessageHud.MessageType.TopLeft, "You picked up " + m_itemData.m_shared.m_name);
        m_nview.Destroy();
    }

    [Serializable]
    public class ItemData
    {
        public SharedData m_shared = new SharedData();

        public enum ItemType { Material, OneHandedWeapon, Trophy }

        // What every item of a kind has in common; the attack fields are its melee swing.
        [Serializable]
        public class SharedData
        {
            public string m_name = "";
            public ItemType m_itemType = ItemType.Material;
            public float m_weight = 1f;
            public float m_attackRange = 2f;
            public float m_attackAngle = 90f;
        }
    }
}
