// Stand-in for Valheim's Attack: one swing of a weapon, resolved against the characters in front of the attacker.
using System.Runtime.CompilerServices;
using UnityEngine;

public class Attack
{
    public Humanoid m_character;
    public ItemDrop.ItemData m_weapon;
    public float m_attackRange = 2f;
    public float m_attackAngle = 90f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DoMeleeAttack()
    {
        Transform me = m_character.transform;
        foreach (Character other in Object.FindObjectsOfType<Character>())
        {
            Vector3 offset = other.transform.position - me.position;
            if (other == m_character || offset.magnitude > m_attackRange || Vector3.Angle(me.forward, offset) > m_attackAngle * 0.5f) continue;
            if (m_character is Player player) player.Message(MessageHud.MessageType.TopLeft, "You hit " + other.name);
        }
    }
}
