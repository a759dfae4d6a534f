// Stand-in for Valheim's Attack: one melee swing of a weapon, which the mod hooks.
using System.Runtime.CompilerServices;

public class Attack
{
    public Humanoid m_character;
    public ItemDrop.ItemData m_weapon;
    public float m_attackRange = 2f;
    public float m_attackAngle = 90f;

    // No hits to resolve: the local player is the only Character in a process.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DoMeleeAttack()
    {
    }
}
