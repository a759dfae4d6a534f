/*
 * Publishes one mod's synced settings to other mods. Register builds a table that maps names to
 * delegates and stores it in the AppDomain under the mod's DataKey, replacing any table already
 * there. A reader looks entries up by name and invokes them. Each delegate reads the config, the
 * ModInfo or the game's network state only when it is called.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace PeldeBex.Core
{
    // Publishes one mod's settings behind the contract. Only delegates of
    // framework types cross it, so a reading mod compiled against a different
    // copy of PeldeBex.Core still gets a full answer.
    internal static class ConfigApiHost
    {
        public static void Register(SyncedConfig config)
        {
            AppDomain.CurrentDomain.SetData(
                ConfigApiContract.DataKey(config.Mod.Guid), Build(config));
        }

        /// <summary>
        /// The checks run in order, so a single-player game reports "solo" before the dedicated
        /// test runs. Any peer that is not the server is a "client", and "none" means no network
        /// session exists.
        /// </summary>
        public static string Role()
        {
            ZNet net = ZNet.instance;
            if (net == null) return "none";
            if (!net.IsServer()) return "client";
            if (ZNet.IsSinglePlayer) return "solo";
            if (net.IsDedicated() || Application.isBatchMode) return "dedicated";
            return "host";
        }

        /// <summary>
        /// An empty string stands for no world, a nameless world or a failed read, so readers never
        /// get null.
        /// </summary>
        public static string WorldName()
        {
            try { return ZNet.World == null ? "" : (ZNet.World.m_name ?? ""); }
            catch (Exception) { return ""; }
        }

        internal static Dictionary<string, Delegate> Build(SyncedConfig config)
        {
            // Captured per use: every field read happens when an adapter calls
            // in, so the values are the ones in force at that moment, never a
            // copy taken while the mod was loading.
            ModInfo mod = config.Mod;
            // With ordinal comparison, entry names are case-sensitive: a reader asking for "keys"
            // finds nothing.
            var data = new Dictionary<string, Delegate>(StringComparer.Ordinal);
            data["ApiVersion"] = new Func<int>(delegate { return ConfigApiContract.Version; });
            data["Guid"] = new Func<string>(delegate { return mod.Guid; });
            data["Name"] = new Func<string>(delegate { return mod.Name; });
            data["ModVersion"] = new Func<string>(delegate { return mod.Version; });
            data["Active"] = new Func<bool>(delegate
            {
                // True while the mod's Handshake Harmony group has any patch in place; any
                // exception reads as inactive.
                try { return HarmonyLib.Harmony.HasAnyPatches(mod.HarmonyId(ModInfo.VersionHandshakeGroup)); }
                catch (Exception) { return false; }
            });
            data["Keys"] = new Func<string[]>(delegate
            {
                List<string> keys = new List<string>();
                // Keys come back in the order config.Entries yields them.
                foreach (ISyncedEntry entry in config.Entries) keys.Add(entry.Key);
                return keys.ToArray();
            });
            // Describe, Options and Values share one shape: they return null for an unknown key
            // and for any exception, so a reader cannot tell the two apart.
            data["Describe"] = new Func<string, string[]>(delegate(string key)
            {
                try { ISyncedEntry entry = config.Find(key); return entry == null ? null : entry.Describe(); }
                catch (Exception) { return null; }
            });
            data["Options"] = new Func<string, string[]>(delegate(string key)
            {
                try { ISyncedEntry entry = config.Find(key); return entry == null ? null : entry.Options(); }
                catch (Exception) { return null; }
            });
            data["Values"] = new Func<string, string[]>(delegate(string key)
            {
                try { ISyncedEntry entry = config.Find(key); return entry == null ? null : config.ValuesFor(entry); }
                catch (Exception) { return null; }
            });
            data["Connected"] = new Func<bool>(delegate { return VersionHandshake.ConnectedToValidatedServer; });
            data["Role"] = new Func<string>(Role);
            data["World"] = new Func<string>(WorldName);
            data["CanChangeServer"] = new Func<bool>(delegate
            {
                try { return config.CanChangeServer; }
                catch (Exception) { return false; }
            });
            // Unlike the reads, Request has no try/catch, so whatever RequestSet throws reaches
            // the calling mod.
            data["Request"] = new Func<string, string, string, bool>(
                delegate(string key, string value, string scope) { return config.RequestSet(key, value, scope); });
            data["LastResult"] = new Func<string[]>(delegate { return config.LastResult; });
            // The reader's callback goes straight to the config's registration method.
            data["OnResult"] = new Action<Action<string, string, string, bool, string>>(config.AddResultCallback);
            data["OnChanged"] = new Action<Action>(config.AddChangedCallback);
            data["ChangeCounter"] = new Func<int>(delegate { return config.ChangeCounter; });
            return data;
        }
    }
}
