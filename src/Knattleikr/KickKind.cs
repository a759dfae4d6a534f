namespace PeldeBex.Knattleikr
{
    // What touched the ball; each kind has its own push in KickMath.
    internal enum KickKind
    {
        Kick,
        Weapon,
        Punch,
        Nudge
    }
}
