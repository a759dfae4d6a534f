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

        static T Call<T>(string name) => ((Func<T>)Table()[name])();

        static string[] Ask(string name, string key) => ((Func<string, string[]>)Table()[name])(key);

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

        [Fact]
        public void ConfigFileEditedOnDiskIsReloaded()
        {
            TestGame.Host("Pitch");
            string text = File.ReadAllText(TestGame.ConfigPath);
            Assert.Contains("InPlaySeconds = 60", text);
            File.WriteAllText(TestGame.ConfigPath, text.Replace("InPlaySeconds = 60", "InPlaySeconds = 45"));
            // The watcher's event comes on its own thread in real time; the reload waits in game time.
            Thread.Sleep(200);
            Frames.Run(0.3f);
            Assert.Equal(60, Plugin.Cfg.InPlaySecondsValue);
            for (int i = 0; i < 150 && Plugin.Cfg.InPlaySecondsValue != 45; i++)
            {
                Thread.Sleep(20);
                Frames.Run(0.1f);
            }
            Assert.Equal(45, Plugin.Cfg.InPlaySecondsValue);
            Assert.Equal("45", Ask("Values", "Ball.InPlaySeconds")[3]);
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

        [Fact]
        public void SettingsTableAnswersEachEntry()
        {
            TestGame.Host("Pitch");
            Assert.Equal(1, Call<int>("ApiVersion"));
            Assert.Equal(("peldebex.knattleikr", "PeldeBex Knattleikr", "1.0.0", "host", "Pitch"),
                (Call<string>("Guid"), Call<string>("Name"), Call<string>("ModVersion"), Call<string>("Role"), Call<string>("World")));
            Assert.Equal((true, false, true), (Call<bool>("Active"), Call<bool>("Connected"), Call<bool>("CanChangeServer")));
            Assert.Equal(new[] { "Ball.Enabled", "Ball.KickAnyItem", "Ball.InPlaySeconds", "Ball.Power", "Goal.Radius", "Goal.PitchRange" },
                Call<string[]>("Keys"));
            string[] d = Ask("Describe", "Ball.InPlaySeconds");
            Assert.Equal(new[] { "Int32", "60", "Acceptable value range: From 10 to 600", "10", "600" }, new[] { d[0], d[1], d[3], d[4], d[5] });
            Assert.Empty(Ask("Options", "Ball.Enabled"));
            Assert.Null(Ask("Options", "Ball.Nope"));
            Assert.Equal(new[] { "60", "60", null, "60", "Server" }, Ask("Values", "Ball.InPlaySeconds"));
            int changed = 0, counter = Call<int>("ChangeCounter");
            ((Action<Action>)Table()["OnChanged"])(() => changed++);
            Request("Ball.InPlaySeconds", "90", "World");
            Frames.Run(0.1f);
            Assert.Equal(new[] { "60", "60", "90", "90", "World" }, Ask("Values", "Ball.InPlaySeconds"));
            Assert.Equal(new[] { "Ball.InPlaySeconds", "World", "ok", "Saved for this world" }, Call<string[]>("LastResult")[1..]);
            Assert.True(changed > 0 && Call<int>("ChangeCounter") > counter);
        }

        // The reason refused, "" when accepted.
        static string Why(SetRequestFacts f) => SetRequestRules.Decide(f).Reason;

        [Fact]
        public void SetRequestRulesAnswerTheFirstFailingCheck()
        {
            // All checks failing: each one passed reveals the next, in order.
            var f = new SetRequestFacts { RateLimited = true, Key = "A.B" };
            Assert.Equal(SetRequestRules.NotValidated, Why(f));
            f.HandshakeValidated = true;
            Assert.Equal(SetRequestRules.RateLimited, Why(f));
            f.RateLimited = false;
            Assert.Equal(SetRequestRules.NotAdmin, Why(f));
            f.IsHostOrAdmin = true;
            Assert.Equal(SetRequestRules.BadScope, Why(f));
            f.ScopeKnown = true;
            Assert.Equal(SetRequestRules.UnknownKey("A.B"), Why(f));
            f.KeyKnown = true;
            Assert.Equal(SetRequestRules.BadValueText, Why(f));
            f.ValueTextSafe = true;
            Assert.Equal(SetRequestRules.NoWorld, Why(f));
            f.WorldLoaded = true;
            Assert.Equal("the value is not valid for this setting.", Why(f));
            f.ValueError = "too big.";
            Assert.Equal("too big.", Why(f));
            // ClearWorld has no value to check; Server needs no world.
            f.Scope = SetScope.ClearWorld;
            f.ValueTextSafe = false;
            Assert.Equal("", Why(f));
            f.WorldLoaded = false;
            Assert.Equal(SetRequestRules.NoWorld, Why(f));
            f.Scope = SetScope.Server;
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

        [Fact]
        public void HandshakeRulesDecideJoinsAndRequests()
        {
            Assert.False(HandshakeRules.Validates(null, null));
            Assert.Equal(JoinOutcome.Validated, HandshakeRules.Decide(true, true));
            Assert.Equal(JoinOutcome.JoinsWithoutMod, HandshakeRules.Decide(true, false));
            Assert.False(HandshakeRules.SendsConfig(JoinOutcome.JoinsWithoutMod));
            Assert.False(HandshakeRules.AcceptsSetRequest(true, false));
            Assert.True(HandshakeRules.AcceptsSetRequest(false, false));
            Assert.Null(HandshakeRules.ClientMismatchLine(false, "K", "1.0.0", "1.0.0"));
            Assert.EndsWith("Joining without the server's part of the mod.", HandshakeRules.ClientMismatchLine(true, "K", "2", "1"));
        }

        [Fact]
        public void OverrideStoreSkipsBadLinesAndPollsOnceASecond()
        {
            string dir = Path.Combine(TestGame.Dir, "store-" + Guid.NewGuid().ToString("N"));
            var warnings = new List<string>();
            var store = new OverrideStore("my.mod", dir, (k, v) => k == "A.N" && int.TryParse(v, out _) ? null : "bad", warnings.Add);
            string file = Path.Combine(dir, "my.mod.worlds", "w.cfg");
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            File.WriteAllText(file, "# mine\nA.N = 5\nnonsense\n");
            store.Load("w");
            Assert.True(store.TryGet("A.N", out string text) && text == "5" && store.Count == 1);
            Assert.Single(warnings);
            Assert.True(store.Set("A.N", "7", out string error));
            Assert.Equal(new[] { "A.N = 7" }, File.ReadAllLines(file));
            Assert.False(store.Poll(0f));
            File.WriteAllText(file, "A.N = 9\n");
            File.SetLastWriteTimeUtc(file, DateTime.UtcNow.AddSeconds(5));
            // Looked at once a second, and told once.
            Assert.False(store.Poll(0.5f));
            Assert.True(store.Poll(1f) && store.TryGet("A.N", out text) && text == "9");
            Assert.False(store.Poll(2f));
        }

        [Fact]
        public void FailureNoticeLinesSlotsAndSessions()
        {
            Assert.Equal("Dredge could not patch the game, so A, B and C are off",
                FailureNoticeState.Line("PeldeBex Dredge", new[] { "A", "B", "C" }));
            Assert.Equal("A PeldeBex mod could not patch the game, so A is off", FailureNoticeState.Line(null, new[] { "A" }));
            Assert.Equal((20f, 24f), (FailureNoticeState.Slot(5f, 20f, out float next), next));
            var state = new FailureNoticeState();
            object first = new object(), second = new object();
            Assert.False(state.Begin(first));
            state.Record("A");
            state.Record("A");
            Assert.Equal(new[] { "A" }, state.Failed);
            Assert.True(state.Begin(first));
            Assert.False(state.Begin(first));
            Assert.True(state.Begin(second));
        }

        [Fact]
        public void ModInfoScopesEveryNameToTheGuid()
        {
            var mod = new ModInfo("my.mod", "M", "1");
            Assert.Equal(new[] { "my.mod.Version", "my.mod.Config", "my.mod.ConfigInfo", "my.mod.SetConfig", "my.mod.SetConfigResult", "my.mod.Handshake" },
                mod.CoreNames());
            Assert.Throws<ArgumentException>(() => new ModInfo("My.Mod", "M", "1"));
            Assert.Throws<ArgumentException>(() => mod.RpcName(" "));
        }
    }
}
