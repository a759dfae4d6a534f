using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Game;
using HarmonyLib;
using PeldeBex.Core;
using PeldeBex.Knattleikr;
using UnityEngine;
using Xunit;

namespace Knattleikr.Tests
{
    // PeldeBex.Core's jobs on a world's host, then the rules they rest on.
    public class CoreTests
    {
        static string WorldFile(string world) =>
            Path.Combine(TestGame.Dir, "BepInEx", "config", Plugin.Guid + ".worlds", world + ".cfg");

        // Reached as another mod does: by the published key and entry names only.
        static Dictionary<string, Delegate> Table() =>
            AppDomain.CurrentDomain.GetData("PeldeBex.ConfigApi/peldebex.knattleikr") as Dictionary<string, Delegate>;

        static bool Request(string key, string value, string scope) =>
            ((Func<string, string, string, bool>)Table()[nameof(Request)])(key, value, scope);

        // Every answer's message from now on, in order.
        static List<string> Answers()
        {
            var answers = new List<string>();
            ((Action<Action<string, string, string, bool, string>>)Table()["OnResult"])((k, s, v, ok, m) => answers.Add(m));
            return answers;
        }

        // A world started as the game does, keeping the world files the fixture's Host deletes.
        static void Start(string world, float seconds = 0.1f)
        {
            Session.Start(new Options { GameDir = TestGame.Dir, World = world, Port = 0 });
            Frames.Run(seconds);
        }

        [Fact]
        public void HostChangesSettingsThroughTheTable()
        {
            TestGame.Host("Pitch");
            List<string> answers = Answers();
            ModConfig c = Plugin.Cfg;
            Assert.True(Request("Ball.InPlaySeconds", "120", "World"));
            // The world's value is in force; the config file keeps its own.
            Assert.Equal((120, 60), (c.InPlaySecondsValue, c.InPlaySeconds.Entry.Value));
            Assert.Contains("Ball.InPlaySeconds = 120", File.ReadAllText(WorldFile("Pitch")));
            Assert.True(Request("Ball.Power", "1.2", "Server"));
            Assert.Contains("Power = 1.2", File.ReadAllText(TestGame.ConfigPath));
            Assert.True(Request("Ball.InPlaySeconds", "", "ClearWorld"));
            Assert.Equal(60, c.InPlaySecondsValue);
            Assert.DoesNotContain("InPlaySeconds", File.ReadAllText(WorldFile("Pitch")));
            Assert.False(Request("Ball.Nope", "1", "World"));
            Assert.False(Request("Ball.Power", "1", "Everywhere"));
            Assert.False(Request("Ball.InPlaySeconds", "9999", "World"));
            Assert.False(Request("Ball.InPlaySeconds", "12\n0", "World"));
            // A new session before its first frame has bound no world yet.
            Session.Stop();
            Frames.Run(0.1f);
            Start("Pitch", 0f);
            Assert.False(Request("Ball.Power", "1.2", "World"));
            Assert.Equal(new[]
            {
                "Saved for this world", "Saved as the server default", "Cleared for this world; the server default applies",
                SetRequestRules.UnknownKey("Ball.Nope"), SetRequestRules.BadScope,
                "'9999' is outside what this setting allows (Acceptable value range: From 10 to 600).",
                SetRequestRules.BadValueText, SetRequestRules.NoWorld
            }, answers);
        }

        [Fact]
        public void WorldOverridesFollowTheWorldAndItsFile()
        {
            TestGame.Host("Other");
            Directory.CreateDirectory(Path.GetDirectoryName(WorldFile("Pitch")));
            File.WriteAllText(WorldFile("Pitch"), "# by hand\nBall.InPlaySeconds = 90\nBall.Power = lots\n");
            Start("Pitch");
            ModConfig c = Plugin.Cfg;
            Assert.Equal((90, 1f), (c.InPlaySecondsValue, c.PowerValue));
            Assert.Contains("skipped 'Ball.Power = lots'", File.ReadAllText(TestGame.LogPath));
            // Edited a moment later, so the file's time moves past the coarse clock's step.
            Thread.Sleep(50);
            File.WriteAllText(WorldFile("Pitch"), "Ball.InPlaySeconds = 200\n");
            Frames.Run(2f);
            Assert.Equal(200, c.InPlaySecondsValue);
            // Another world straight after does not see them, nor does the game once the world ends.
            Start("Other");
            Assert.Equal(60, c.InPlaySecondsValue);
            Start("Pitch");
            Session.Stop();
            Frames.Run(0.1f);
            Assert.Equal(60, c.InPlaySecondsValue);
        }

        // A group whose second class targets a method the game lacks, as after a game update.
        [HarmonyPatch(typeof(ZoneSystem), "GetGroundHeight")]
        static class GroundPatch
        {
            static void Postfix() { }
        }

        [HarmonyPatch(typeof(Player), "NoSuchMethod")]
        static class MissingPatch
        {
            static void Postfix() { }
        }

        [Fact]
        public void FailedGroupIsRolledBackAndToldOncePerSession()
        {
            TestGame.Host("Pitch");
            try
            {
                Assert.False(PatchGroup.Apply(Plugin.Mod, "the test horn", typeof(GroundPatch), typeof(MissingPatch)).Applied);
                Assert.False(Harmony.HasAnyPatches(Plugin.Mod.HarmonyId("the test horn")));
                Assert.Contains("Could not patch group 'the test horn'", File.ReadAllText(TestGame.LogPath));
                TestGame.Host("Notice");
                Assert.Contains("[TopLeft] Knattleikr could not patch the game, so the test horn is off", TestGame.Run("wait 4"));
                // A respawn in the same session is not told again.
                UnityEngine.Object.Destroy(Player.m_localPlayer.gameObject);
                string later = TestGame.Run("wait 5");
                Assert.Contains("[TopLeft] Welcome", later);
                Assert.DoesNotContain("could not patch", later);
            }
            finally
            {
                // Other tests' sessions should not carry this notice.
                FailureNotice.State.Failed.Clear();
            }
        }

        // The reason refused, "" when accepted.
        static string Why(SetRequestFacts f) => SetRequestRules.Decide(f).Reason;

        // What the refusals of the jobs do not show: the peer is checked before its rights, the rate
        // before the rights, ClearWorld takes no value but needs a world, and Server needs none.
        [Fact]
        public void SetRequestRulesCheckThePeerFirstAndAWorldOnlyWhereNeeded()
        {
            var f = new SetRequestFacts { RateLimited = true };
            Assert.Equal(SetRequestRules.NotValidated, Why(f));
            f.HandshakeValidated = true;
            Assert.Equal(SetRequestRules.RateLimited, Why(f));
            f = new SetRequestFacts { HandshakeValidated = true, IsHostOrAdmin = true, ScopeKnown = true, KeyKnown = true, Scope = SetScope.ClearWorld };
            Assert.Equal(SetRequestRules.NoWorld, Why(f));
            f.WorldLoaded = true;
            Assert.Equal("", Why(f));
            f.Scope = SetScope.Server;
            f.WorldLoaded = false;
            f.ValueTextSafe = f.ValueAccepted = true;
            Assert.Equal("", Why(f));
        }

        [Fact]
        public void RateLimiterRefillsPerPeerUpToCapacity()
        {
            var limiter = new RateLimiter(3, 0.5);
            Assert.True(limiter.TryTake(1, 0) && limiter.TryTake(1, 0) && limiter.TryTake(1, 0));
            Assert.False(limiter.TryTake(1, 0));
            Assert.True(limiter.TryTake(2, 0));
            Assert.False(limiter.TryTake(1, 1));      // half a token is not one
            Assert.True(limiter.TryTake(1, 2));
            Assert.False(limiter.TryTake(1, 1.5));    // a clock going back refills nothing
            // A long pause refills to the capacity, no further.
            Assert.True(limiter.TryTake(2, 100) && limiter.TryTake(2, 100) && limiter.TryTake(2, 100));
            Assert.False(limiter.TryTake(2, 100));
            limiter.Forget(2);
            Assert.True(limiter.TryTake(2, 100));
        }

        // The world file is looked at once a second, and a change is told once.
        [Fact]
        public void OverrideStorePollsOnceASecondAndTellsOnce()
        {
            string dir = Path.Combine(TestGame.Dir, "store-" + Guid.NewGuid().ToString("N"));
            var store = new OverrideStore("my.mod", dir, (k, v) => null, _ => { });
            string file = Path.Combine(dir, "my.mod.worlds", "w.cfg");
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            File.WriteAllText(file, "A.N = 5\n");
            store.Load("w");
            Assert.False(store.Poll(0f));
            File.WriteAllText(file, "A.N = 9\n");
            File.SetLastWriteTimeUtc(file, DateTime.UtcNow.AddSeconds(5));
            Assert.False(store.Poll(0.5f));
            Assert.True(store.Poll(1f) && store.TryGet("A.N", out string text) && text == "9");
            Assert.False(store.Poll(2f));
        }

        // Beyond the job's one group: several are named in one line, a group recorded twice is
        // told once, and a notice waits for the next free slot.
        [Fact]
        public void FailureNoticeJoinsGroupsAndWaitsForItsSlot()
        {
            Assert.Equal("Dredge could not patch the game, so A, B and C are off",
                FailureNoticeState.Line("PeldeBex Dredge", new[] { "A", "B", "C" }));
            Assert.Equal((20f, 24f), (FailureNoticeState.Slot(5f, 20f, out float next), next));
            var state = new FailureNoticeState();
            state.Record("A");
            state.Record("A");
            Assert.Equal(new[] { "A" }, state.Failed);
        }
    }
}
