using HarmonyLib;

namespace PeldeBex.Knattleikr
{
    // The game methods knattleikr hooks, one class per method, applied in groups by Plugin.Awake.
    // Methods are named as strings because several are private in the game.

    // Group "goals and other players' kicks": each session's routed RPCs exist once ZNet.Awake ran.
    [HarmonyPatch(typeof(ZNet), "Awake")]
    internal static class RegisterRpcs
    {
        private static void Postfix() { Net.Register(); }
    }

    // Group "kicking".
    [HarmonyPatch(typeof(Humanoid), "StartAttack")]
    internal static class StartAttackHook
    {
        private static void Prefix(Humanoid __instance) { Balls.BeforeAttack(__instance); }
    }

    [HarmonyPatch(typeof(Attack), "DoMeleeAttack")]
    internal static class MeleeAttackHook
    {
        private static void Postfix(Attack __instance) { Balls.AfterMeleeAttack(__instance); }
    }

    // Group "the ball game".
    [HarmonyPatch(typeof(Player), "AutoPickup")]
    internal static class AutoPickupHook
    {
        private static void Prefix(Player __instance) { Balls.BeforeAutoPickup(__instance); }
        private static void Postfix() { Balls.AfterAutoPickup(); }
    }

    [HarmonyPatch(typeof(Sign), "Awake")]
    internal static class SignAwakeHook
    {
        private static void Postfix(Sign __instance) { Goals.Track(__instance); }
    }

    [HarmonyPatch(typeof(ZNet), "Awake")]
    internal static class SessionStartHook
    {
        private static void Postfix()
        {
            Balls.Reset();
            Goals.Reset();
        }
    }

    // Before the session's objects go, so every ball gets its own physics back.
    [HarmonyPatch(typeof(ZNet), "OnDestroy")]
    internal static class SessionEndHook
    {
        private static void Prefix() { Balls.ReleaseAll(); }
    }
}
