// Stand-in for a settings screen, another mod: it reads each PeldeBex mod's settings table through AppDomain data only.
using System;
using System.Collections.Generic;
using BepInEx.Bootstrap;

namespace Game
{
    public static class Settings
    {
        // What this reader was written against: the key prefix and ConfigApiContract.Version.
        const string Prefix = "PeldeBex.ConfigApi/";
        const int ApiVersion = 1;

        // By reference: a mod that registers again publishes a new table, which needs its own subscription.
        static readonly HashSet<object> Subscribed = new HashSet<object>(ReferenceEqualityComparer.Instance);

        // settings | settings KEY | settings KEY VALUE SCOPE
        public static void Run(string[] a)
        {
            List<IDictionary<string, Delegate>> tables = Tables();
            if (tables.Count == 0) Console.WriteLine("No mod publishes a settings table.");
            if (a.Length == 1)
            {
                foreach (IDictionary<string, Delegate> t in tables) List(t);
                return;
            }
            // A key no table has is still asked of every table, so the mod itself says why it refuses.
            List<IDictionary<string, Delegate>> owners = tables.FindAll(t => Array.IndexOf(Call<Func<string[]>>(t, "Keys")(), a[1]) >= 0);
            if (a.Length == 2)
            {
                if (owners.Count == 0) Console.WriteLine("No mod has a setting " + a[1] + ".");
                foreach (IDictionary<string, Delegate> t in owners) Show(t, a[1]);
                return;
            }
            foreach (IDictionary<string, Delegate> t in owners.Count > 0 ? owners : tables)
                Call<Func<string, string, string, bool>>(t, "Request")(a[1], a[2], a[3]);
        }

        // Every loaded plugin's table of the version this reader knows, subscribed to once.
        static List<IDictionary<string, Delegate>> Tables()
        {
            List<IDictionary<string, Delegate>> tables = new List<IDictionary<string, Delegate>>();
            foreach (string guid in Chainloader.PluginInfos.Keys)
            {
                if (!(AppDomain.CurrentDomain.GetData(Prefix + guid) is IDictionary<string, Delegate> t)) continue;
                // The version is the only entry read before it matches: other entries may differ in another version.
                int version = t.TryGetValue("ApiVersion", out Delegate v) && v is Func<int> f ? f() : -1;
                if (version != ApiVersion)
                {
                    Console.WriteLine($"{guid}: settings table version {version}, this reader knows {ApiVersion}; skipped.");
                    continue;
                }
                tables.Add(t);
                if (!Subscribed.Add(t)) continue;
                string name = Call<Func<string>>(t, "Name")();
                Call<Action<Action<string, string, string, bool, string>>>(t, "OnResult")((key, scope, value, accepted, message) =>
                    Console.WriteLine($"{name}: {key} {scope} {value}: {(accepted ? "accepted" : "refused")}: {message}"));
                Call<Action<Action>>(t, "OnChanged")(() =>
                    Console.WriteLine($"{name}: settings changed (change {Call<Func<int>>(t, "ChangeCounter")()})."));
            }
            return tables;
        }

        static T Call<T>(IDictionary<string, Delegate> t, string entry) where T : Delegate => (T)t[entry];

        static void List(IDictionary<string, Delegate> t)
        {
            Console.WriteLine($"{Call<Func<string>>(t, "Name")()} {Call<Func<string>>(t, "ModVersion")()}: "
                + $"active {Call<Func<bool>>(t, "Active")()}, role {Call<Func<string>>(t, "Role")()}, "
                + $"world \"{Call<Func<string>>(t, "World")()}\", connected {Call<Func<bool>>(t, "Connected")()}, "
                + $"can change server {Call<Func<bool>>(t, "CanChangeServer")()}");
            foreach (string key in Call<Func<string[]>>(t, "Keys")())
                Console.WriteLine($"  {key}: {Values(t, key)}");
        }

        static void Show(IDictionary<string, Delegate> t, string key)
        {
            string[] d = Call<Func<string, string[]>>(t, "Describe")(key);
            string[] options = Call<Func<string, string[]>>(t, "Options")(key);
            Console.WriteLine($"{key} ({Call<Func<string>>(t, "Name")()})");
            if (d != null)
            {
                Console.WriteLine($"  type {d[0]}, default {d[1]}\n  description: {d[2]}");
                if (d[3] != "") Console.WriteLine($"  acceptable: {d[3]}, min {d[4]}, max {d[5]}");
            }
            if (options != null && options.Length > 0) Console.WriteLine("  options: " + string.Join(", ", options));
            Console.WriteLine("  values: " + Values(t, key));
        }

        // Values: file, server default, world override (null when none), in force, and the source in force.
        static string Values(IDictionary<string, Delegate> t, string key)
        {
            string[] v = Call<Func<string, string[]>>(t, "Values")(key);
            return v == null ? "(none)" : $"file {v[0]}, server default {v[1]}, world {v[2] ?? "(none)"}, in force {v[3]}, source {v[4]}";
        }
    }
}
