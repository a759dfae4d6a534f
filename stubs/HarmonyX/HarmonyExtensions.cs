// Stand-in for HarmonyX's UnpatchSelf, which Lib.Harmony lacks.
namespace HarmonyLib
{
    public static class HarmonyExtensions
    {
        // Removes only the patches made under this instance's own id.
        public static void UnpatchSelf(this Harmony h) => h.UnpatchAll(h.Id);
    }
}
