// Stand-in for BepInEx's plugin basics: [BepInPlugin], BaseUnityPlugin, PluginInfo and Paths.
using System;
using System.IO;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = Version;
        }

        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public BaseUnityPlugin Instance { get; internal set; }
        public string Location { get; internal set; }
    }

    public static class Paths
    {
        // Until the chainloader says otherwise, the working directory is the game folder.
        static Paths() { SetRoot(Directory.GetCurrentDirectory()); }

        public static string GameRootPath { get; private set; }
        public static string BepInExRootPath { get; private set; }
        public static string PluginPath { get; private set; }
        public static string ConfigPath { get; private set; }

        internal static void SetRoot(string gameRoot)
        {
            GameRootPath = Path.GetFullPath(gameRoot);
            BepInExRootPath = Path.Combine(GameRootPath, "BepInEx");
            PluginPath = Path.Combine(BepInExRootPath, "plugins");
            ConfigPath = Path.Combine(BepInExRootPath, "config");
        }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var meta = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            if (meta == null) { throw new InvalidOperationException($"{GetType().FullName} has no [BepInPlugin] attribute."); }
            Info = new PluginInfo { Metadata = meta, Instance = this, Location = GetType().Assembly.Location };
            Logger = new ManualLogSource(meta.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, meta.GUID + ".cfg"), true, meta);
        }

        public PluginInfo Info { get; }
        public ConfigFile Config { get; }
        public ManualLogSource Logger { get; }
    }
}
