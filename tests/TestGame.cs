using System;
using System.IO;
using BepInEx.Configuration;
using Game;
using PeldeBex.Knattleikr;
using UnityEngine;
using Xunit;

// Harmony patches and the chainloader are process-wide, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Knattleikr.Tests
{
    // The stand-in game in this process: the mod loaded once through the chainloader, and a fresh
    // world hosted for each test, with every setting back at its default.
    internal static class TestGame
    {
        public static readonly string Dir = Path.Combine(Path.GetTempPath(), "knattleikr-tests-" + Environment.ProcessId);

        public static string ConfigPath => Path.Combine(Dir, "BepInEx", "config", Plugin.Guid + ".cfg");

        public static string LogPath => Path.Combine(Dir, "BepInEx", "LogOutput.log");

        // Hosts a world with the local player at the origin facing +z; no port is opened.
        public static void Host(string world = "Pitch")
        {
            Session.Stop();
            // A frame between sessions, as in the game, so the mod sees the world end.
            Frames.Run(0.02f);
            Defaults();
            Session.Start(new Options { GameDir = Dir, World = world, Port = 0 });
            Frames.Run(0.1f);
        }

        public static void Defaults()
        {
            if (Plugin.Cfg == null) return;
            ModConfig c = Plugin.Cfg;
            Reset(c.DebugLogging);
            Reset(c.BallEnabled.Entry);
            Reset(c.KickAnyItem.Entry);
            Reset(c.InPlaySeconds.Entry);
            Reset(c.Power.Entry);
            Reset(c.GoalRadius.Entry);
            Reset(c.PitchRange.Entry);
            string worlds = Path.Combine(Dir, "BepInEx", "config", Plugin.Guid + ".worlds");
            if (Directory.Exists(worlds)) Directory.Delete(worlds, true);
        }

        static void Reset<T>(ConfigEntry<T> entry) => entry.Value = entry.DefaultValue;

        // Runs console lines as a player types them and returns what the game printed.
        public static string Run(params string[] lines)
        {
            TextWriter before = Console.Out;
            StringWriter output = new StringWriter();
            Console.SetOut(output);
            try
            {
                foreach (string line in lines) Commands.Run(line);
            }
            finally
            {
                Console.SetOut(before);
            }
            return output.ToString();
        }

        public static ItemDrop Item(string prefab)
        {
            foreach (ItemDrop drop in ItemDrop.s_instances)
                if (drop != null && drop.m_nview.GetPrefabName() == prefab) return drop;
            return null;
        }
    }
}
