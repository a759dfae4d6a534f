// Stand-in for Valheim's characters: Character (movement, velocity), Humanoid (weapons, attacks) and Player
// (the local player, auto-pickup, messages).
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Character : MonoBehaviour
{
    public Rigidbody m_body;
    float m_runSpeed, m_runLeft;

    void Awake() => m_body = GetComponent<Rigidbody>();

    public Vector3 GetVelocity() => m_body != null ? m_body.linearVelocity : Vector3.zero;

    // Runs along its facing for a while: the only way a character moves here.
    public void Run(float speed, float seconds)
    {
        m_runSpeed = speed;
        m_runLeft = seconds;
        if (m_body != null && seconds > 0f) m_body.linearVelocity = transform.forward * speed;
    }

    // The body is kinematic: the character moves itself and keeps its velocity for others to read.
    protected virtual void Update()
    {
        float step = Mathf.Min(Time.deltaTime, m_runLeft);
        m_runLeft -= step;
        Vector3 velocity = transform.forward * m_runSpeed;
        transform.position += velocity * step;
        if (m_body != null) m_body.linearVelocity = m_runLeft > 0f ? velocity : Vector3.zero;
    }
}

public class Humanoid : Character
{
    public ItemDrop m_unarmedWeapon;
    // The weapon in hand; null is bare hands.
    public ItemDrop.ItemData m_rightItem;
    public bool m_currentAttackIsSecondary;

    public ItemDrop.ItemData GetCurrentWeapon() =>
        m_rightItem ?? (m_unarmedWeapon != null ? m_unarmedWeapon.m_itemData : null);

    // The swing lands at once: the stand-in has no animation to wait for.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool StartAttack(Character target, bool secondaryAttack)
    {
        ItemDrop.ItemData weapon = GetCurrentWeapon();
        if (weapon == null) return false;
        m_currentAttackIsSecondary = secondaryAttack;
        Attack attack = new Attack
        {
            m_character = this, m_weapon = weapon,
            m_attackRange = weapon.m_shared.m_attackRange, m_attackAngle = weapon.m_shared.m_attackAngle
        };
        attack.DoMeleeAttack();
        return true;
    }
}

public class Player : Humanoid
{
    public static Player m_localPlayer;
    public float m_autoPickupRange = 2f;
    public long m_playerID;
    public string m_playerName = "";
    // Items this player dropped: auto-pickup leaves each until it has been out of range once, so a
    // dropped item does not come straight back.
    public readonly List<ItemDrop> m_dropped = new List<ItemDrop>();

    void OnDestroy()
    {
        if (m_localPlayer == this) m_localPlayer = null;
    }

    public long GetPlayerID() => m_playerID;
    public string GetPlayerName() => m_playerName;

    protected override void Update()
    {
        base.Update();
        if (this == m_localPlayer) AutoPickup(Time.deltaTime);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    void AutoPickup(float dt)
    {
        Vector3 centre = transform.position + Vector3.up;
        m_dropped.RemoveAll(d => d == null || Vector3.Distance(d.transform.position, centre) > m_autoPickupRange);
        foreach (ItemDrop drop in ItemDrop.s_instances.ToArray())
        {
            if (drop == null || !drop.m_autoPickup || m_dropped.Contains(drop) || !drop.CanPickup()) continue;
            if (Vector3.Distance(drop.transform.position, centre) <= m_autoPickupRange) drop.Pickup(this);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnSpawned(bool spawnValid)
    {
        Message(MessageHud.MessageType.TopLeft, "Welcome to " + (ZNet.World != null ? ZNet.World.m_name : "the world"));
    }

    // Only the local player's messages reach this screen.
    public void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null)
    {
        if (this == m_localPlayer && MessageHud.instance != null) MessageHud.instance.ShowMessage(type, msg, amount, icon);
    }
}
