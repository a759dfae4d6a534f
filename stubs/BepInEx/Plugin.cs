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

    /// <summary>
    /// Empty here; BepInEx's PluginInfo carries the plugin's metadata, its instance and its file
    /// location.
    /// </summary>
    public class PluginInfo
    {
    }

    public static class Paths
    {
        public static string BepInExRootPath { get; private set; }
        public static string PluginPath { get; private set; }
        public static string ConfigPath { get; private set; }

        internal static void SetRoot(string gameRoot)
        {
            BepInExRootPath = Path.Combine(Path.GetFullPath(gameRoot), "BepInEx");
            PluginPath = Path.Combine(BepInExRootPath, "plugins");
            ConfigPath = Path.Combine(BepInExRootPath, "config");
        }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var meta = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            Logger = new ManualLogSource(meta.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, meta.GUID + ".cfg"), meta);
        }

        public ConfigFile Config { get; }
        public ManualLogSource Logger { get; }
    }
}
