// Stand-in for BepInEx's chainloader: finds the plugins in BepInEx/plugins and starts each on its own GameObject.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        static readonly ManualLogSource Log = new ManualLogSource("BepInEx");

        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();

        public static void Initialize(string gameRoot)
        {
            Paths.SetRoot(gameRoot);
            Directory.CreateDirectory(Paths.PluginPath);
            Directory.CreateDirectory(Paths.ConfigPath);
            Logger.LogFilePath = Path.Combine(Paths.BepInExRootPath, "LogOutput.log");
            File.WriteAllText(Logger.LogFilePath, "");
        }

        public static void Start()
        {
            // Sorted so the load order does not depend on the file system.
            string[] dlls = Directory.GetFiles(Paths.PluginPath, "*.dll", SearchOption.AllDirectories);
            Array.Sort(dlls, StringComparer.Ordinal);
            foreach (string dll in dlls)
            {
                Type[] types;
                try { types = LoadTypes(dll); }
                catch (Exception e) { Log.LogWarning($"Skipping {Path.GetFileName(dll)}: {e.Message}"); continue; }
                foreach (Type type in types)
                {
                    if (type.IsAbstract || !typeof(BaseUnityPlugin).IsAssignableFrom(type)) { continue; }
                    var meta = (BepInPlugin)Attribute.GetCustomAttribute(type, typeof(BepInPlugin));
                    if (meta != null) { StartPlugin(type, meta); }
                }
            }
            Log.LogMessage($"Chainloader startup complete, {PluginInfos.Count} plugin(s) loaded.");
        }

        static Type[] LoadTypes(string dll)
        {
            // A test process already holds the plugin: loading the file again would give a second copy of its types.
            string name = AssemblyName.GetAssemblyName(dll).Name;
            Assembly asm = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == name)
                ?? Assembly.LoadFrom(dll);
            return asm.GetTypes();
        }

        static void StartPlugin(Type type, BepInPlugin meta)
        {
            Log.LogInfo($"Loading [{meta.Name} {meta.Version}]");
            var go = new GameObject("BepInEx_Manager");
            try
            {
                go.AddComponent(type);
                PluginInfos[meta.GUID] = new PluginInfo();
            }
            catch (Exception e)
            {
                // Reflection wraps what Awake threw; the plugin's own error is the useful one.
                Exception cause = e is TargetInvocationException && e.InnerException != null ? e.InnerException : e;
                Log.LogError($"Error loading [{meta.Name}]: {cause}");
                UnityEngine.Object.Destroy(go);
            }
        }
    }
}
