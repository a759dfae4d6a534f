using System;
using HarmonyLib;

namespace PeldeBex.Core
{
    // Patches that might not land live in their own group and are applied with
    // Apply(), never through PatchAll. A failure in one group is rolled back
    // and reported without touching an unrelated feature.
    internal sealed class PatchGroup
    {
        readonly Harmony _harmony;

        public string Name { get; private set; }
        public bool Applied { get; private set; }

        PatchGroup(string name, Harmony harmony)
        {
            Name = name;
            _harmony = harmony;
        }

        // Patch each class in order; on the first failure, remove every patch
        // this group applied and return with Applied == false.
        public static PatchGroup Apply(ModInfo mod, string group, params Type[] patchClasses)
        {
            // The Harmony id is per group, so two Apply calls with the same group name share an id
            // and a rollback of either removes both.
            var result = new PatchGroup(group, new Harmony(mod.HarmonyId(group)));
            try
            {
                // With no classes the group still counts as applied.
                foreach (Type type in patchClasses) result._harmony.CreateClassProcessor(type).Patch();
                result.Applied = true;
                Log.Debug("Patched group " + group + " (" + patchClasses.Length + " classes).");
            }
            catch (Exception e)
            {
                Log.Error("Could not patch group '" + group + "'; that feature is off. "
                    + "The game may have updated. " + e);
                // UnpatchSelf removes every patch under this id, including those from classes that
                // patched before the failure.
                try { result._harmony.UnpatchSelf(); }
                catch (Exception rollback) { Log.Error("Rollback of group '" + group + "' failed: " + rollback.Message); }
                result.Applied = false;
                // Queues the in-game notice; the error line above is the only record if that hook
                // fails.
                FailureNotice.Record(mod, group);
            }
            return result;
        }
    }
}
