// Stand-in for the game's start-up: the game folder, the plugins, and a world session with its local player.
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx.Bootstrap;
using UnityEngine;

namespace Game
{
    // The command line, as settings a test can also fill in.
    public sealed class Options
    {
        public string GameDir = "game";
        public string World = "Meadows";
        public bool Solo, Dedicated;
        public string Join;
        public string Name = "Player";
        public int Port = 2456;
        public List<string> Admins = new List<string>();

        public static Options Parse(string[] args)
        {
            Options o = new Options();
            for (int i = 0; i < args.Length; i++)
            {
                // Flags take no value, so they may come last.
                string next = i + 1 < args.Length ? args[i + 1]
                    : args[i] is "--solo" or "--dedicated" ? null : throw new ArgumentException("missing value after " + args[i]);
                switch (args[i])
                {
                    case "--solo": o.Solo = true; continue;
                    case "--dedicated": o.Dedicated = true; continue;
                    case "--game": o.GameDir = next; break;
                    case "--world": o.World = next; break;
                    case "--join": o.Join = next; break;
                    case "--name": o.Name = next; break;
                    case "--port": o.Port = int.Parse(next); break;
                    case "--admins": o.Admins.AddRange(next.Split(',', StringSplitOptions.RemoveEmptyEntries)); break;
                    default: throw new ArgumentException("unknown option " + args[i]);
                }
                i++;
            }
            return o;
        }
    }

    // One world session on the _ZNet object; it spawns the local player once the world is there and
    // ends the session when a client's connection fails.
    public sealed class Session : MonoBehaviour
    {
        static bool s_loaded;
        public static Session instance;
        Options m_options;

        public static bool Running => instance != null;

        // The first session's game folder holds the plugins and their config for the whole process,
        // as BepInEx loads once per game start.
        public static void LoadPlugins(string gameDir)
        {
            if (s_loaded) return;
            s_loaded = true;
            Chainloader.Initialize(Path.GetFullPath(gameDir));
            string plugins = BepInEx.Paths.PluginPath;
            // Another game folder (e.g. a client's own) gets the plugins the build put in the repo's one,
            // unless its own copy is newer.
            string built = FindBuiltPlugins();
            if (built != null && Path.GetFullPath(built) != Path.GetFullPath(plugins))
                foreach (string dll in Directory.GetFiles(built, "*.dll"))
                {
                    string to = Path.Combine(plugins, Path.GetFileName(dll));
                    if (File.GetLastWriteTimeUtc(dll) > File.GetLastWriteTimeUtc(to)) File.Copy(dll, to, true);
                }
            Chainloader.Start();
        }

        static string FindBuiltPlugins()
        {
            for (DirectoryInfo dir = new DirectoryInfo(AppContext.BaseDirectory); dir != null; dir = dir.Parent)
            {
                string candidate = Path.Combine(dir.FullName, "game", "BepInEx", "plugins");
                if (Directory.Exists(candidate)) return candidate;
            }
            return null;
        }

        public static void Start(Options o)
        {
            Stop();
            Application.isBatchMode = o.Dedicated;
            LoadPlugins(o.GameDir);
            ZNet.m_adminList = new List<string>(o.Admins);
            if (o.Join != null)
            {
                int colon = o.Join.LastIndexOf(':');
                ZNet.SetServerHost(o.Join.Substring(0, colon), int.Parse(o.Join.Substring(colon + 1)), o.Name);
            }
            else ZNet.SetServer(true, !o.Solo, o.Dedicated, o.Solo, o.World, o.Port);
            GameObject go = new GameObject("_ZNet");
            go.AddComponent<ZNetScene>();
            go.AddComponent<ZNet>();
            go.AddComponent<ZoneSystem>();
            if (!o.Dedicated) go.AddComponent<MessageHud>();
            instance = go.AddComponent<Session>();
            instance.m_options = o;
            instance.Update();
        }

        // The player, then the network, so the plugins see the session end while the world's objects are there.
        public static void Stop()
        {
            if (instance == null) return;
            if (Player.m_localPlayer != null) Destroy(Player.m_localPlayer.gameObject);
            if (ZNet.instance != null) Destroy(ZNet.instance);
            Destroy(instance.gameObject);
            instance = null;
        }

        void Update()
        {
            ZNet.ConnectionStatus status = ZNet.instance != null ? ZNet.instance.GetConnectionStatus() : ZNet.ConnectionStatus.ErrorDisconnected;
            if (status > ZNet.ConnectionStatus.Connected) Stop();
            else if (status == ZNet.ConnectionStatus.Connected && !m_options.Dedicated && Player.m_localPlayer == null) SpawnPlayer();
        }

        // At the origin facing +z, bare-handed.
        void SpawnPlayer()
        {
            GameObject go = new GameObject("Player") { layer = LayerMask.NameToLayer("character") };
            go.transform.position = new Vector3(0f, ZoneSystem.instance.GetGroundHeight(Vector3.zero), 0f);
            go.AddComponent<Rigidbody>().isKinematic = true;
            Player player = go.AddComponent<Player>();
            player.m_playerName = m_options.Name;
            player.m_playerID = System.Random.Shared.NextInt64(1, long.MaxValue);
            player.m_unarmedWeapon = ZNetScene.instance.GetPrefab("PlayerUnarmed").GetComponent<ItemDrop>();
            Player.m_localPlayer = player;
            player.OnSpawned(true);
        }
    }
}
