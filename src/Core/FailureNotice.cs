using System;
using System.Collections;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace PeldeBex.Core
{
    // Tells the player when a feature did not start, and why. Every mod puts its
    // patches in named Harmony groups; when a group did not apply, one line is
    // shown to the player when they spawn in a world, once per session. The log
    // line alone left players blaming the whole mod for one missing feature,
    // because they never open the log.
    //
    // What a line says, and whether it shows, is decided in FailureNoticeState,
    // which can be exercised without the game.
    internal static class FailureNotice
    {
        internal const string HookGroup = "FailureNotice";
        const string QueueKey = "PeldeBex.FailureNotice.NextFree";

        // AppDomain survives scene loads and character logouts, so two mods do
        // not both write in the same second AND the same mod's two failures do
        // not — it is the queue.

        // Everything the tests touch. One instance per mod: a process-wide list
        // would carry one mod's failures into the other's notice.
        internal static readonly FailureNoticeState State = new FailureNoticeState();

        // Read by the runtime test and the log line.
        internal static string LastShown { get; private set; }
        internal static int ShownCount { get; private set; }

        static ModInfo _mod;
        static Harmony _hook;

        /// <summary>
        /// The group is kept even when hooking fails, so the list stays complete. Only the first
        /// call installs the hook, and _mod follows the latest caller.
        /// </summary>
        public static void Record(ModInfo mod, string group)
        {
            State.Record(group);
            _mod = mod;
            if (_hook != null) return;
            try
            {
                // The hook has its own Harmony id, so rolling back a failed feature group leaves
                // it in place.
                _hook = new Harmony(mod.HarmonyId(HookGroup));
                _hook.Patch(AccessTools.Method(typeof(Player), "OnSpawned"),
                            postfix: new HarmonyMethod(typeof(FailureNotice), "OnSpawnedPostfix"));
            }
            catch (Exception e)
            {
                Log.Error("Could not hook the player's spawn to say that a feature is off; "
                    + "the log line above is the only notice. " + e.Message);
            }
        }

        static void OnSpawnedPostfix(Player __instance)
        {
            try
            {
                ZNet session = ZNet.instance;
                // The postfix runs for every Player that spawns; only the local player's spawn
                // counts.
                if (__instance == null || __instance != Player.m_localPlayer || session == null) return;

                // Once per session, not once per spawn. A session is one ZNet, which
                // is created when the game connects to a world and stopped when it
                // leaves, so a respawn after death does not repeat the message.
                if (!State.Begin(session)) return;

                // Shown later in a coroutine on ZNet, so it stops when that session's ZNet is
                // destroyed.
                session.StartCoroutine(Show(session));
            }
            catch (Exception e)
            {
                Log.Error("Could not queue the notice that a feature is off: " + e.Message);
            }
        }

        static IEnumerator Show(ZNet session)
        {
            // Take the next free slot from the queue shared by every mod in the
            // process, so two notices never show at the same moment.
            float now = Time.unscaledTime;
            // Another mod may have stored the value; anything other than a float counts as no
            // queue.
            object queued = AppDomain.CurrentDomain.GetData(QueueKey);
            float nextFree = queued is float ? (float)queued : 0f;
            // Example: now 10 with an empty queue gives a slot at 13 and the next free at 17; a
            // second notice queued at 11 waits until 17.
            float due = FailureNoticeState.Slot(now, nextFree, out float newNextFree);
            AppDomain.CurrentDomain.SetData(QueueKey, newNextFree);
            // Always at least FirstDelay, since the slot is never earlier than now + 3.
            yield return new WaitForSecondsRealtime(due - now);

            // Wait for a local player: a notice whose slot falls while the player
            // is dead is shown once they have respawned.
            while (session != null && Player.m_localPlayer == null) yield return new WaitForSecondsRealtime(1f);

            Player player = Player.m_localPlayer;
            if (session == null || player == null || MessageHud.instance == null) yield break;

            string line = FailureNoticeState.Line(_mod != null ? _mod.Name : null, State.Failed);
            player.Message(MessageHud.MessageType.TopLeft, line, 0, null);
            // Marks only this session, so a coroutine outliving its session cannot mark the next
            // one.
            State.Shown(session);
            LastShown = line;
            ShownCount++;
            Log.Warning("Told the player: " + line);
        }
    }

    // The whole decision, free of the game.
    internal sealed class FailureNoticeState
    {
        // Slot discipline, applied in FailureNotice.Show: a notice shows no
        // sooner than 3 s after it is queued, with 4 s between notices.
        public const float Spacing = 4f;
        public const float FirstDelay = 3f;

        readonly List<string> _failed = new List<string>();
        object _session;
        bool _shown;

        public IList<string> Failed { get { return _failed; } }

        public void Record(string group)
        {
            // Empty names and duplicates are dropped, so a group listed twice appears once in the
            // line.
            if (string.IsNullOrEmpty(group) || _failed.Contains(group)) return;
            _failed.Add(group);
        }

        // True once per session, and only if there is something to say. Every
        // later spawn in the same session returns false.
        public bool Begin(object session)
        {
            if (_failed.Count == 0 || session == null) return false;
            // Sessions are compared by reference: a new ZNet is a new session and resets _shown.
            if (ReferenceEquals(session, _session)) return false;
            _session = session;
            _shown = false;
            return true;
        }

        public void Shown(object session)
        {
            if (ReferenceEquals(session, _session)) _shown = true;
        }

        public bool WasShown(object session)
        {
            return _shown && ReferenceEquals(session, _session);
        }

        // The slot rule, pure: FirstDelay is a floor from now, and Spacing
        // holds between two notices.
        public static float Slot(float now, float nextFree, out float newNextFree)
        {
            // Example: now 5, nextFree 20 gives 20; now 30, nextFree 20 gives 33.
            float slot = Math.Max(now + FirstDelay, nextFree);
            newNextFree = slot + Spacing;
            return slot;
        }

        public static string Line(string modName, IList<string> groups)
        {
            string who = DisplayName(modName);
            if (groups == null || groups.Count == 0) return who + " could not patch the game";
            // Example: "PeldeBex Dredge" with groups A, B, C gives "Dredge could not patch the game,
            // so A, B and C are off".
            string what = groups.Count == 1
                ? groups[0] + " is"
                : string.Join(", ", Take(groups, groups.Count - 1)) + " and " + groups[groups.Count - 1] + " are";
            return who + " could not patch the game, so " + what + " off";
        }

        // "PeldeBex Dredge" reads as a prefix when the message already says whose it is.
        public static string DisplayName(string modName)
        {
            if (string.IsNullOrEmpty(modName)) return "A PeldeBex mod";
            const string prefix = "PeldeBex ";
            // Case-sensitive, and a name that is exactly the prefix stays whole instead of
            // becoming empty.
            return modName.StartsWith(prefix, StringComparison.Ordinal) && modName.Length > prefix.Length
                ? modName.Substring(prefix.Length) : modName;
        }

        static string[] Take(IList<string> list, int count)
        {
            // Only reached with two or more groups, so count is at least one.
            var result = new string[count];
            for (int i = 0; i < count; i++) result[i] = list[i];
            return result;
        }
    }
}
