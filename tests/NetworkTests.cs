using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using PeldeBex.Knattleikr;
using Xunit;

namespace Knattleikr.Tests
{
    // The jobs between machines: a server and its clients, each a process of the stand-in game on
    // 127.0.0.1 with a game folder of its own, driven by console lines. xunit disposes the class
    // after each test, so every process is killed even when the test fails.
    public sealed class NetworkTests : IDisposable
    {
        readonly string _root = Path.Combine(Path.GetTempPath(), "knattleikr-net-" + Guid.NewGuid().ToString("N"));
        readonly List<Peer> _peers = new List<Peer>();
        readonly int _port = FreePort();

        public void Dispose()
        {
            foreach (Peer peer in _peers) peer.Kill();
            // A file still held open is left to the temp folder's own cleanup.
            try { Directory.Delete(_root, true); }
            catch (Exception) { }
        }

        static int FreePort()
        {
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        static string ConfigFile(string dir) => Path.Combine(dir, "BepInEx", "config", Plugin.Guid + ".cfg");

        // A game in a folder of its own, whose settings file, when given, is there before it starts.
        Peer Start(string name, string args, string config = null)
        {
            string dir = Path.Combine(_root, name);
            Directory.CreateDirectory(Path.Combine(dir, "BepInEx", "config"));
            if (config != null) File.WriteAllText(ConfigFile(dir), config);
            Peer peer = new Peer(dir, args);
            _peers.Add(peer);
            return peer;
        }

        Peer Host(string config = null, string args = "")
        {
            Peer host = Start("server", $"--world W --port {_port} --name Host {args}", config);
            host.Expect("Listening on 127.0.0.1:" + _port);
            return host;
        }

        // A changed copy of the plugin in a game's own folder, newer than the build, so that game loads it.
        void PutPlugin(string name, byte[] dll)
        {
            string plugins = Path.Combine(_root, name, "BepInEx", "plugins");
            Directory.CreateDirectory(plugins);
            File.WriteAllBytes(Path.Combine(plugins, "Knattleikr.dll"), dll);
        }

        Peer Join(string name, string config = null) => Start(name, $"--join 127.0.0.1:{_port} --name {name}", config);

        [Fact]
        public void JoinTakesTheServersValuesAndLeavingGivesItsOwnBack()
        {
            Peer server = Host("[Ball]\nPower = 1.5\n");
            Peer a = Join("A", "[Ball]\nPower = 0.7\n");
            a.Expect("Joined world W");
            a.Say("settings Ball.Power");
            a.Expect("values: file 0.7, server default 1.5, world (none), in force 1.5, source Server");

            server.Say("quit");
            a.Expect("Disconnected from the server");
            a.Say("settings Ball.Power");
            a.Expect("values: file 0.7, server default 0.7, world (none), in force 0.7, source Local");
            Assert.Contains("Power = 0.7", File.ReadAllText(ConfigFile(a.Dir)));
        }

        [Fact]
        public void AnotherVersionOrTheModOffIsRefusedWithTheReason()
        {
            Peer server = Host("[Ball]\nPower = 1.5\n");
            Peer off = Join("Off", "[General]\nEnabled = false\n");
            off.Expect("Connection refused: ErrorVersion");
            server.Expect($"Refused Off: it does not have {Plugin.Title}, and this server needs {Plugin.Version}.");

            // The handshake says the plugin's version string, so a copy of the plugin with that string
            // replaced in place (same length) is another version of the mod.
            const string version = "9.9.9";
            byte[] dll = File.ReadAllBytes(typeof(Plugin).Assembly.Location);
            byte[] mine = Encoding.Unicode.GetBytes(Plugin.Version);
            for (int at; (at = dll.AsSpan().IndexOf(mine)) >= 0;) Encoding.Unicode.GetBytes(version).CopyTo(dll, at);
            PutPlugin("Other", dll);

            Peer other = Join("Other");
            other.Expect($"[Center] {Plugin.Title}: the server runs version {Plugin.Version}, you have {version}.");
            other.Expect("Connection refused: ErrorVersion");
            server.Expect($"Refused Other: it runs {Plugin.Title} {version}, and this server needs {Plugin.Version}.");
            // It never took the server's values.
            other.Say("settings Ball.Power");
            other.Expect("in force 1, source Local");
        }

        // With the master switch off the mod patches nothing, so a kick is only a swing.
        [Fact]
        public void ModOffAppliesNoPatchAndKicksNothing()
        {
            Peer solo = Start("solo", "--solo --world W", "[General]\nEnabled = false\n");
            solo.Say("settings", "spawn TrophyDeer 0 1", "attack secondary", "wait 2", "look");
            solo.Expect($"{Plugin.Title} {Plugin.Version}: active False");
            solo.Expect("Item TrophyDeer at (0.00, 0.25, 1.00) moving (0.00, 0.00, 0.00)");
            string log = File.ReadAllText(Path.Combine(solo.Dir, "BepInEx", "LogOutput.log"));
            Assert.Contains($"{Plugin.Title} is off (General.Enabled): no patches, no RPCs.", log);
            Assert.DoesNotContain($"{Plugin.Version} loaded.", log);
        }

        // As after a game update, the Sign hook in a copy of the plugin names a method the game lacks:
        // "the ball game" is rolled back and told, and kicking keeps its own ZDO keys.
        [Fact]
        public void KickingKeepsItsKeysWhenTheBallGameCouldNotBePatched()
        {
            byte[] dll = File.ReadAllBytes(typeof(Plugin).Assembly.Location);
            int sign = dll.AsSpan().IndexOf("Sign, "u8);
            "Awoke"u8.CopyTo(dll.AsSpan(sign + dll.AsSpan(sign).IndexOf("Awake"u8)));
            PutPlugin("solo", dll);

            Peer solo = Start("solo", "--solo --world W");
            solo.Say("wait 6", "spawn TrophyDeer 0 1", "attack secondary", "wait 2");
            solo.Expect("[TopLeft] Knattleikr could not patch the game, so the ball game is off");
            solo.Ask("look", line => line.Contains("peldebex.knattleikr.InPlayUntil=in ")
                && line.Contains("peldebex.knattleikr.LastKicker=\"Player\""));
        }

        [Fact]
        public void ClientRequestsAreAnsweredByTheServerAndReachEveryClient()
        {
            Peer server = Host(null, "--admins A");
            Peer a = Join("A"), b = Join("B");
            a.Expect("Joined world W");
            b.Expect("Joined world W");
            b.Say("settings Ball.Power 1.2 Server");
            b.Expect("Ball.Power Server 1.2: refused: only the host or an admin can change this.");

            a.Say("settings Ball.Power 1.3 World");
            a.Expect("Ball.Power World 1.3: accepted: Saved for this world");
            b.Ask("settings Ball.Power", "world 1.3, in force 1.3, source World");
            a.Say("settings Ball.Power 1.1 Server");
            a.Expect("Ball.Power Server 1.1: accepted: Saved as the server default (this world has its own value, which still applies)");
            a.Say("settings Ball.Power - ClearWorld");
            a.Expect("Ball.Power ClearWorld -: accepted: Cleared for this world; the server default applies");
            foreach (Peer peer in new[] { a, b })
                peer.Ask("settings Ball.Power", "server default 1.1, world (none), in force 1.1, source Server");

            a.Say(Enumerable.Repeat("settings Ball.InPlaySeconds 30 World", 12).ToArray());
            a.Expect("Ball.InPlaySeconds World 30: refused: too many changes too quickly; wait a moment.");

            // A server that hangs takes the request but never answers it.
            server.Freeze();
            a.Say("settings Ball.Power 0.9 Server");
            a.Expect("Ball.Power Server 0.9: refused: the server did not answer.");
        }

        [Fact]
        public void ConfigEditedOnADedicatedServerReachesTheClients()
        {
            Peer server = Host(null, "--dedicated");
            Peer a = Join("A");
            a.Expect("Joined world W");
            string file = ConfigFile(server.Dir);
            File.WriteAllText(file, File.ReadAllText(file).Replace("Power = 1", "Power = 1.4"));
            a.Ask("settings Ball.Power", "server default 1.4, world (none), in force 1.4, source Server");
        }

        [Fact]
        public void KickOnABallAnotherPeerOwnsIsAppliedByTheOwner()
        {
            Peer server = Host();
            Peer a = Join("A");
            a.Expect("Joined world W");
            // Within the host's reach of A's ball, but out of its pickup range.
            server.Say("goto 0 -1.5", "look");
            server.Expect("Player Host (id");
            a.Say("spawn TrophyDeer 0 1");
            string owner = Regex.Match(server.Ask("look", "Item TrophyDeer at (0.00, 0.25, 1.00)"), @"owner \d+").Value;
            server.Say("attack secondary");
            // The owner moved it and wrote the kicker; the ball stayed A's.
            a.Ask("look", line => line.StartsWith("Item TrophyDeer") && !line.Contains("(0.00, 0.25, 1.00)")
                && line.Contains(owner + " ") && line.Contains("\"Host\""));
        }

        [Fact]
        public void BallInPlayIsNotAutoPickedUpOnAnotherClient()
        {
            Peer server = Host();
            Peer a = Join("A");
            a.Expect("Joined world W");
            // A stands off while the host drops and kicks its ball, then walks onto where it rests.
            a.Say("goto 20 0", "look");
            a.Expect("Player A (id");
            server.Say("spawn TrophyDeer 0 1", "attack secondary");
            string rest = server.Ask("look", line => line.Contains("InPlayUntil=in") && line.Contains("moving (0.00, 0.00, 0.00)"));
            Match at = Regex.Match(rest, @"at \(([-\d.]+), [-\d.]+, ([-\d.]+)\)");
            a.Say($"goto {at.Groups[1]} {at.Groups[2]}", "wait 1", "look");
            a.Expect("Player A (id");
            a.Expect("Item TrophyDeer " + at.Value);
        }

        [Fact]
        public void GoalAcrossMachinesIsAddedByTheSignsOwnerAndSeenInRange()
        {
            Peer server = Host();
            Peer a = Join("A"), b = Join("B");
            a.Expect("Joined world W");
            b.Expect("Joined world W");
            // The host's player is out of range; B builds the goal clear of the ball A kicks at it.
            server.Say("goto 0 100", "look");
            server.Expect("Player Host (id");
            b.Say("goto 5 0", "sign 0 10 [goal] Red", "look");
            b.Expect("Player B (id");
            a.Ask("look", "Sign \"[goal] Red\"");
            a.Say("spawn TrophyDeer 0 1", "attack secondary");

            foreach (Peer peer in new[] { a, b })
            {
                peer.Expect("[Center] GOAL! A scores for Red with a Deer trophy");
                peer.Ask("look", "Sign \"[goal 1] Red\"");
            }
            server.Ask("look", "Sign \"[goal 1] Red\"");
            server.Say("wait 1", "look");
            server.Expect("Player Host (id");
            Assert.DoesNotContain("GOAL!", server.Output);
        }

        // One game process: lines go to its console, and its printed lines are read in order, each
        // wait bounded.
        sealed class Peer
        {
            static readonly TimeSpan Patience = TimeSpan.FromSeconds(30);
            readonly Process _process;
            readonly BlockingCollection<string> _lines = new BlockingCollection<string>();
            readonly StringBuilder _output = new StringBuilder();
            public readonly string Dir;

            public Peer(string dir, string args)
            {
                Dir = dir;
                string game = Path.Combine(AppContext.BaseDirectory, "Game.dll");
                _process = Process.Start(new ProcessStartInfo("dotnet", $"\"{game}\" --game \"{dir}\" {args}")
                {
                    RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true
                });
                DataReceivedEventHandler take = (_, e) => { if (e.Data != null) _lines.Add(e.Data); };
                _process.OutputDataReceived += take;
                _process.ErrorDataReceived += take;
                _process.BeginOutputReadLine();
                _process.BeginErrorReadLine();
            }

            // Every line read so far.
            public string Output => _output.ToString();

            public void Say(params string[] lines)
            {
                foreach (string line in lines) _process.StandardInput.WriteLine(line);
                _process.StandardInput.Flush();
            }

            public string Expect(string text) => Read(line => line.Contains(text), Patience) ?? Fail(text);

            // Says the line again each second until an answer matches: values and objects reach a peer
            // some frames after the event that sent them.
            public string Ask(string line, string text) => Ask(line, l => l.Contains(text), text);

            public string Ask(string line, Func<string, bool> match, string what = "the expected line")
            {
                for (Stopwatch clock = Stopwatch.StartNew(); clock.Elapsed < Patience;)
                {
                    Say(line);
                    string found = Read(match, TimeSpan.FromSeconds(1));
                    if (found != null) return found;
                }
                return Fail(what);
            }

            string Read(Func<string, bool> match, TimeSpan wait)
            {
                Stopwatch clock = Stopwatch.StartNew();
                while (_lines.TryTake(out string line, (int)Math.Max(0, (wait - clock.Elapsed).TotalMilliseconds)))
                {
                    _output.AppendLine(line);
                    if (match(line)) return line;
                }
                return null;
            }

            string Fail(string what)
            {
                Assert.Fail($"No \"{what}\" within {Patience.TotalSeconds} s from {Dir}; it printed:\n{Output}");
                return null;
            }

            // A hung game: stopped, it reads nothing and answers nothing.
            public void Freeze() => Process.Start("kill", "-STOP " + _process.Id).WaitForExit();

            public void Kill()
            {
                _process.Kill(true);
                _process.WaitForExit(5000);
                _process.Dispose();
            }
        }
    }
}
