using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using BepInEx.Configuration;
using UnityEngine;

namespace PeldeBex.Core
{
    /// <summary>
    /// Server-authoritative configuration, in the spirit of ServerSync, without the library.
    ///
    /// The values in the server's BepInEx config are the shared defaults. A loaded world may keep
    /// its own overrides beside it, which win over the shared default for that world only.
    ///
    /// Ownership rules:
    ///  • A receiving client takes the server's values from its package and uses them while
    ///    locked; they are dropped again by UnlockAll.
    ///  • A machine hosting the session owns its file: when the file changes on disk it is
    ///    reloaded and the values are pushed to every validated client.
    ///  • A client may ask the server to change a value (for this world, for the server default,
    ///    or to clear this world's value); the server decides and answers with the reason.
    /// </summary>
    internal sealed class SyncedConfig
    {
        /// <summary>
        /// Identifies this mod's RPC names and appears in log text; an RPC name here always comes
        /// from Mod.RpcName.
        /// </summary>
        public ModInfo Mod { get; }
        /// <summary>
        /// Fires on every applied change (server value, local edit, or file reload). Used by the
        /// in-game settings UI to refresh while it is open.
        /// </summary>
        public event Action Changed;

        /// <summary>
        /// The wire version of the information, request and answer packages.
        /// </summary>
        private const int ProtocolVersion = 1;

        /// <summary>A client set request with no answer inside this long is reported as refused.</summary>
        private const float RequestTimeout = 10f;

        /// <summary>
        /// Binding order is the order Write and WriteInfo put entries on the wire.
        /// </summary>
        private readonly List<ISyncedEntry> _entries = new List<ISyncedEntry>();
        /// <summary>
        /// Ordinal lookup by "Section.Key", so keys differing only in case are different settings.
        /// </summary>
        private readonly Dictionary<string, ISyncedEntry> _byKey = new Dictionary<string, ISyncedEntry>(StringComparer.Ordinal);
        private readonly ConfigFile _file;
        // Per-client budget for request packages: the host must never flush a write for every packet a
        // modified client chooses. Eight, refilling at two a second, is far above what a human pressing
        // Set any number of times reaches, and below what a flood can do.
        private readonly RateLimiter _limiter = new RateLimiter(8.0, 2.0);
        // Per-entry "effective value" attributes from the last info package.
        // Cleared when the connection drops; see UnlockAll.
        private readonly Dictionary<string, InfoItem> _info = new Dictionary<string, InfoItem>(StringComparer.Ordinal);
        /// <summary>
        /// One entry's row from the last info package. A missing row makes ValuesFor fall back to
        /// the effective value.
        /// </summary>
        private sealed class InfoItem
        {
            public string    ServerDefault;  // canonical text of the server's shared default
            public bool      HasOverride;    // this world has its own value
            public string    Override;       // canonical text, or null
        }
        /// <summary>
        /// A request this client sent and has had no answer for. SentAt is the Tick time it left,
        /// so the timeout is measured in Tick time.
        /// </summary>
        private sealed class Pending
        {
            public string Key;
            public string Scope;
            public string Value;
            public float  SentAt;
        }
        private readonly OverrideStore _store;
        /// <summary>
        /// Keyed by request id. Every id leaves exactly once, through an answer, a timeout, or
        /// FailPending.
        /// </summary>
        private readonly Dictionary<long, Pending> _pending = new Dictionary<long, Pending>();
        private readonly List<Action> _changedCallbacks = new List<Action>();
        private readonly List<Action<string, string, string, bool, string>> _resultCallbacks = new List<Action<string, string, string, bool, string>>();
        private string[] _lastResult;
        private int _resultCounter;
        private int _changeCounter;
        /// <summary>
        /// Pre-incremented, so the first id is 1. An id of 0 can never match a pending request.
        /// </summary>
        private long _nextRequestId = 0;
        private bool _infoAdmin;
        /// <summary>
        /// The time from the most recent Tick. It stamps requests and feeds the rate limiter; it
        /// stays 0 until the first Tick.
        /// </summary>
        private float _now;

        private FileSystemWatcher _watcher;
        /// <summary>
        /// Set from the watcher's own thread and read on the game thread in Tick, hence volatile.
        /// </summary>
        private volatile bool _fileDirty;
        private bool _valuesDirty;      // a value moved without a watcher event (world, override, local)
        private float _reloadAt;        // 0 = no pending file reload
        private bool _watchTried;       // the watcher is only attached on a machine that may write the file

        public SyncedConfig(ModInfo mod, ConfigFile file)
        {
            Mod = mod;
            _file = file;
            // Any set of a config entry, regardless of who triggered it, queues a push on the next Tick.
            _file.SettingChanged += (_, __) => _valuesDirty = true;

            string directory = Path.GetDirectoryName(file.ConfigFilePath);
            _store = new OverrideStore(mod.Guid, directory,
                // The store asks "is this a known synced entry, and would it parse?" when a world
                // file is read, keeping that rule with the entries rather than in the UI.
                (key, value) =>
                {
                    // The store treats null as "accepted" and any text as the reason to skip that
                    // line, matching Validate's convention.
                    if (!_byKey.TryGetValue(key, out ISyncedEntry e)) { return "this mod has no synced setting with that name."; }
                    return e.Validate(value, out string _);
                },
                // Keep startup and reload diagnostics inside the mod's own log.
                (message) => Log.Warning(message));
            // A failed registration is logged only. Syncing and requests keep working without it.
            try { ConfigApiHost.Register(this); }
            catch (Exception e) { Log.Warning("Could not publish the settings contract: " + e.Message); }
        }

        /// <summary>
        /// The suffix is added to the file comment only. Description keeps the caller's plain text.
        /// </summary>
        public SyncedEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            ConfigEntry<T> entry = _file.Bind(section, key, defaultValue,
                new ConfigDescription(description + " [Synced: the server's value wins.]"));
            SyncedEntry<T> synced = new SyncedEntry<T>(entry, description);
            _entries.Add(synced);
            _byKey[synced.Key] = synced;
            return synced;
        }

        /// <summary>
        /// Same as the overload above, plus the acceptable values that Validate, Describe and
        /// Options later read back.
        /// </summary>
        public SyncedEntry<T> Bind<T>(string section, string key, T defaultValue, string description, AcceptableValueBase acceptable)
        {
            ConfigEntry<T> entry = _file.Bind(section, key, defaultValue,
                new ConfigDescription(description + " [Synced: the server's value wins.]", acceptable));
            SyncedEntry<T> synced = new SyncedEntry<T>(entry, description);
            _entries.Add(synced);
            _byKey[synced.Key] = synced;
            return synced;
        }

        /// <summary>
        /// This mod's entries, in binding order. Used to publish the public settings contract.
        /// </summary>
        internal IList<ISyncedEntry> Entries => _entries;
        /// <summary>The entry with this "Section.Key", or null. Used by the settings screen.</summary>
        internal ISyncedEntry Find(string key) => key != null && _byKey.TryGetValue(key, out ISyncedEntry found) ? found : null;

        /// <summary>
        /// Advances whenever a value, a scope detail, or an answer has changed.
        /// </summary>
        internal int ChangeCounter => _changeCounter;

        /// <summary>
        /// The most recent answer as { "seq", "key", "scope", "result", "message" }, or null
        /// before the first one. A snapshot copy, so the caller may keep it.
        /// </summary>
        internal string[] LastResult => _lastResult == null ? null : (string[]) _lastResult.Clone();

        /// <summary>
        /// Calls back on the game thread whenever a value, a scope detail, or an answer changed.
        /// </summary>
        internal void AddChangedCallback(Action callback) { if (callback != null) { _changedCallbacks.Add(callback); } }

        /// <summary>
        /// Called once per answer to any setting request this side sent: a local decision, a
        /// server's reply, or a request that failed or timed out.
        /// </summary>
        internal void AddResultCallback(Action<string, string, string, bool, string> callback)
        { if (callback != null) { _resultCallbacks.Add(callback); } }

        /// <summary>
        /// True while this machine hosts the session (a dedicated server or a local world).
        /// </summary>
        internal bool IsServerSide => ZNet.instance != null && ZNet.instance.IsServer();

        /// <summary>
        /// Whether this machine may change the server's values: always as the host; as a client,
        /// only when connected to a validated server and either told by it that this account is an
        /// admin, or known locally as admin or host.
        /// </summary>
        internal bool CanChangeServer
        {
            // The order matters: the host check comes before the handshake check, so a host is
            // never refused for lacking a handshake with itself.
            get
            {
                ZNet net = ZNet.instance;
                if (net == null) { return false; }
                if (net.IsServer()) { return true; }   // a server is its own steering hand
                if (!VersionHandshake.ConnectedToValidatedServer) { return false; }
                if (_infoAdmin) { return true; }       // the server says this account may change its files
                // Any failure in the game's own admin check counts as "not admin" rather than
                // breaking the settings screen.
                try { return net.LocalPlayerIsAdminOrHost(); }
                catch (Exception) { return false; }
            }
        }

        /// <summary>
        /// The three-scope picker's attributes for this entry. Index 0 is this side's file value,
        /// index 1 is the server's shared default where known and otherwise the same value as
        /// index 0, index 2 is the world override text or null, index 3 is the effective value,
        /// and index 4 names which source is in force.
        /// </summary>
        internal string[] ValuesFor(ISyncedEntry entry)
        {
            // Example for a client of a validated server with a file value of 5, a server default
            // of 10 and a world override of 8: { "5", "10", "8", "8", <override source name> }.
            string[] values = new string[5];
            string mine = entry.Serialize();
            values[0] = mine;
            values[3] = entry.EffectiveText();
            if (VersionHandshake.ConnectedToValidatedServer)
            {
                // The per-entry package says what the server's default is, and what this world has for
                // it. Without the package the server default reads as the effective value.
                bool hasOverride = false;
                // Starts as the effective value, so before the first info package index 1 shows
                // what is actually in force.
                string server = values[3], over = null;
                if (_info.TryGetValue(entry.Key, out InfoItem it))
                {
                    server = it.ServerDefault;
                    hasOverride = it.HasOverride;
                    // The override text is trusted only when the flag says so; the empty string
                    // written for "none" never reaches the screen.
                    over = it.HasOverride ? it.Override : null;
                }
                values[1] = server;
                values[2] = over;
                values[4] = ValueResolver.Name(ValueResolver.ClientSource(true, hasOverride));
            }
            else
            {
                // Not connected to a validated server, so this side is its own authority.
                values[1] = mine;                       // the client's own default is ITS file
                values[2] = entry.HasOverride ? entry.OverrideText : null;
                if (IsServerSide)
                {
                    ValueSource source;
                    // On the host the world override, if present, wins over the file value.
                    ValueResolver.Effective(values[2], mine, out source);
                    values[4] = ValueResolver.Name(source);
                }
                else
                {
                    values[4] = ValueResolver.Name(ValueSource.Local);
                }
            }
            return values;
        }

        /// <summary>
        /// Layout: count, then key and effective text per entry. An entry's effective value already
        /// includes the host's world override. Example: file value 5 and world override 8 sends 8.
        /// </summary>
        public ZPackage Write()
        {
            ZPackage pkg = new ZPackage();
            pkg.Write(_entries.Count);
            foreach (ISyncedEntry entry in _entries)
            {
                pkg.Write(entry.Key);                       // keyName: "section.key", stable across versions
                pkg.Write(entry.EffectiveText());
            }
            return pkg;
        }

        /// <summary>
        /// Per-entry information for one receiver: the server's default and this world's override
        /// for each entry, plus whether the receiver is an admin.
        /// </summary>
        public ZPackage WriteInfo(bool receiverIsAdmin)
        {
            // Layout: version, receiver-is-admin, count, then per entry: key, file text,
            // has-override, override text or "". ReadInfo must read in exactly this order.
            ZPackage pkg = new ZPackage();
            pkg.Write(ProtocolVersion);
            pkg.Write(receiverIsAdmin);
            pkg.Write(_entries.Count);
            foreach (ISyncedEntry entry in _entries)
            {
                pkg.Write(entry.Key);
                pkg.Write(entry.Serialize());   // canonical text of the server's file value
                pkg.Write(entry.HasOverride);
                pkg.Write(entry.HasOverride ? entry.OverrideText : "");
            }
            return pkg;
        }

        /// <summary>
        /// This package carries no version. Unknown keys are skipped. Entries the package does not
        /// name keep whatever state they had.
        /// </summary>
        public void Read(ZPackage pkg)
        {
            int count = pkg.ReadInt();
            for (int i = 0; i < count; i++)
            {
                string key = pkg.ReadString();
                string value = pkg.ReadString();
                if (_byKey.TryGetValue(key, out ISyncedEntry entry))
                {
                    // A value that fails to parse leaves that entry as it was, and the remaining
                    // entries are still applied.
                    try { entry.SetServerValue(value); }
                    catch (Exception e) { Log.Warning($"Server sent a bad value for {key}: {e.Message}"); }
                }
            }
            // The number counts entries received, including skipped and failed ones.
            Log.Info($"Applied {count} config values from the server.");
            RaiseChanged();
        }

        /// <summary>
        /// Applies a per-entry information package. Packages written by a different protocol
        /// version are ignored rather than misread, and a truncated one is caught without taking
        /// the session down.
        /// </summary>
        public void ReadInfo(ZPackage pkg)
        {
            try
            {
                int version = pkg.ReadInt();
                // The version is checked before anything else is read, so a newer layout is never
                // misread. The previous details stay in force.
                if (version != ProtocolVersion) { return; }
                bool isAdmin = pkg.ReadBool();
                int count = pkg.ReadInt();
                // Everything is read into a new map first. A truncated package throws before _info
                // or _infoAdmin change, so the old details survive intact.
                Dictionary<string, InfoItem> next = new Dictionary<string, InfoItem>(StringComparer.Ordinal);
                for (int i = 0; i < count; i++)
                {
                    string key = pkg.ReadString();
                    InfoItem item = new InfoItem
                    {
                        ServerDefault = pkg.ReadString(),
                        HasOverride = pkg.ReadBool()
                    };
                    string over = pkg.ReadString();
                    item.Override = item.HasOverride ? over : null;
                    next[key] = item;
                }
                // Committed only after the whole package read cleanly.
                _infoAdmin = isAdmin;
                _info.Clear();
                foreach (KeyValuePair<string, InfoItem> kv in next) { _info[kv.Key] = kv.Value; }
                RaiseInfoChanged();
            }
            catch (Exception e) { Log.Warning("Could not read the server's setting details: " + e.Message); }
        }

        /// <summary>
        /// Unlock first so values fall back to local ones, then drop server details, then settle
        /// every open request. A single change event follows at the end.
        /// </summary>
        public void UnlockAll()
        {
            foreach (ISyncedEntry entry in _entries) { entry.Unlock(); }
            _info.Clear();
            _infoAdmin = false;
            FailPending("Disconnected before the server answered.");
            RaiseChanged();
        }

        public void SendTo(ZRpc rpc)
        {
            // Values go before details. A client may briefly hold new values with the old details
            // until the second package lands.
            rpc.Invoke(Mod.RpcName(ModInfo.ConfigRpc), new object[] { Write() });
            bool isAdmin = false;
            // Decided per receiver, so each peer gets its own info package; any failure sends
            // false.
            try { isAdmin = ZNet.instance != null && ZNet.instance.IsAdmin(rpc.GetSocket().GetHostName()); }
            catch (Exception) { }
            rpc.Invoke(Mod.RpcName(ModInfo.ConfigInfoRpc), new object[] { WriteInfo(isAdmin) });
        }

        /// <summary>Called when a world loads: read THIS world's overrides, then push.</summary>
        public void WorldStarted(string worldName)
        {
            try
            {
                // The store is loaded before overrides are applied; ApplyOverridesFromStore reads
                // from it.
                _store.Load(worldName);
                ApplyOverridesFromStore();
                _valuesDirty = true;
                Log.Debug($"World '{worldName}' started with {_store.Count} override(s) for {Mod.Name}.");
            }
            catch (Exception e)
            {
                Log.Warning($"Could not load the world settings for '{worldName}'; the server config stays in force. {e.Message}");
                // A failed load must not leave part of the previous or new world's overrides
                // active.
                ClearOverrides();
            }
        }

        /// <summary>Called when the world closes: no override applies to the next world.</summary>
        public void WorldEnded()
        {
            try
            {
                bool hadWorld = _store.IsLoaded;
                _store.Unload();
                ClearOverrides();
                // Rate budgets belong to the session; the next world starts every peer with a full
                // budget.
                _limiter.Clear();
                FailPending("The world ended before the server answered.");
                // A push is needed only when a world was actually bound and its overrides were
                // just removed.
                if (hadWorld) { _valuesDirty = true; }
            }
            catch (Exception e) { Log.Warning($"Could not clear the world settings: {e.Message}"); }
        }

        private void ClearOverrides()
        {
            foreach (ISyncedEntry entry in _entries)
            {
                // Each entry is cleared on its own, so one throwing entry cannot leave the rest
                // with a stale override.
                try { entry.SetOverride(null); }
                catch (Exception) { }
            }
        }

        private void ApplyOverridesFromStore()
        {
            foreach (ISyncedEntry entry in _entries)
            {
                try
                {
                    if (_store.TryGet(entry.Key, out string text))
                    {
                        entry.SetOverride(text);
                    }
                    else
                    {
                        // No line for this key in this world's file: clear any previous in-memory
                        // override so this world does not inherit another one's value.
                        entry.SetOverride(null);
                    }
                }
                catch (Exception e)
                {
                    Log.Warning($"Ignoring the world setting for {entry.Key}: {e.Message}");
                    // The failing entry ends with no override rather than a half-applied one.
                    try { entry.SetOverride(null); } catch (Exception) { }
                }
            }
        }

        /// <summary>
        /// Detects a world change the game may not announce: every Tick compares the world this
        /// server is running right now against the world bound, starts the new one on a mismatch,
        /// and closes the binding when no world is running. A stopping ZNet counts as no world.
        /// </summary>
        private void EnsureWorld()
        {
            ZNet net = ZNet.instance;
            string name = null;
            // Only a host binds a world. Clients never load a world file, so they always take the
            // no-world path.
            if (net != null && net.IsServer() && !net.HaveStopped && ZNet.World != null)
            {
                // A world with no name still counts as running: "" is distinct from null, which
                // means no world.
                name = ZNet.World.m_name ?? "";
            }
            if (name == null)    // not in a world: close the binding if one is open
            {
                if (_store.IsLoaded) { WorldEnded(); }
                return;
            }
            // Also fires on the first tick inside a world, when nothing is bound yet.
            if (_store.WorldName != name) { WorldStarted(name); }
        }

        /// <summary>
        /// Asks the server to change one entry from THIS side. With no session at all it says so;
        /// on the machine hosting the session it applies right away; and as a client of a
        /// validated server it sends a request and waits for the server's own answer.
        /// <para>Returns whether the request left this side at all. A refusal is a normal answer
        /// and arrives later through AddResultCallback like any other one.</para>
        /// </summary>
        public bool RequestSet(string key, string valueText, string scopeText)
        {
            try
            {
                ZNet net = ZNet.instance;
                if (net == null)
                {
                    // There is no server to ask, so this is answered locally and synchronously.
                    Record(key, scopeText, valueText, false, "load a world first; there is no game session.");
                    return false;
                }
                if (net.IsServer())
                {
                    // The host asks itself: validated and admin by definition, never rate limited.
                    // The decision and its effect happen before this returns.
                    SetDecision decision = Evaluate(true, true, false, key, scopeText, valueText, out SetScope _);
                    Record(key, scopeText, valueText, decision.Accepted, decision.Reason);
                    return decision.Accepted;
                }
                ZRpc rpc = net.GetServerRPC();
                if (!VersionHandshake.ConnectedToValidatedServer || rpc == null)
                {
                    // Covers both a server without the mod at this version and a lost server
                    // connection.
                    Record(key, scopeText, valueText, false, "the server does not have this mod at the same version.");
                    return false;
                }
                // A ClearWorld request carries no meaningful value, so its value text is not
                // checked.
                if (!SetRequestRules.IsSafeKey(key) || !SetScopeText.TryParse(scopeText, out SetScope scope)
                    || (scope != SetScope.ClearWorld && !SetRequestRules.IsSafeValueText(valueText)))
                {
                    // Cheap local refusals only the client can make before sending - an unknown key is
                    // deliberately left to the server's own answer, so a stale client list cannot
                    // strand a valid request.
                    Record(key, scopeText, valueText, false, "that request is not valid.");
                    return false;
                }
                // Ids are per client; the server only echoes them back.
                long id = ++_nextRequestId;
                ZPackage request = new ZPackage();
                request.Write(ProtocolVersion);
                request.Write(id);
                request.Write(key);
                // A null value travels as "", because the wire format has no null string.
                request.Write(valueText ?? "");
                request.Write(SetScopeText.Name(scope));
                // Recorded before sending, so an answer can always find its request.
                _pending[id] = new Pending { Key = key, Scope = SetScopeText.Name(scope), Value = valueText ?? "", SentAt = _now };
                rpc.Invoke(Mod.RpcName(ModInfo.SetConfigRpc), new object[] { request });
                return true;
            }
            catch (Exception e)
            {
                Log.Warning("Setting request failed: " + e.Message);
                try { Record(key, scopeText, valueText, false, "something went wrong sending the request."); }
                catch (Exception) { }
                return false;
            }
        }

        /// <summary>
        /// A client's request landed on the server. The decision is made by SetRequestRules, and the
        /// WHY is then sent back to the asker rather than kept in this machine's log only.
        /// </summary>
        public void HandleSetRequest(ZRpc rpc, ZPackage pkg)
        {
            // Stays 0 when the package cannot be read up to the id. That reply then matches no
            // pending request, and the asker's request runs out at the timeout instead.
            long id = 0;
            try
            {
                // A non-host ignores the request without replying.
                if (ZNet.instance == null || !ZNet.instance.IsServer()) { return; }
                int version = pkg.ReadInt();
                id = pkg.ReadLong();
                string key = pkg.ReadString();
                string valueText = pkg.ReadString();
                string scopeText = pkg.ReadString();
                if (version != ProtocolVersion)
                {
                    Reply(rpc, id, new SetDecision(false, "the server speaks a different version of this request."));
                    return;
                }
                bool validated = VersionHandshake.IsValidated(rpc);
                bool admin = IsAdmin(rpc);
                // Every request spends a token before the rules run, refused ones included. The
                // budget is keyed by the RPC object's identity, not the account.
                bool limited = !_limiter.TryTake(RuntimeHelpers.GetHashCode(rpc), _now);
                SetDecision decision = Evaluate(validated, admin, limited, key, scopeText, valueText, out SetScope scope);
                if (decision.Accepted) { Log.Info($"Setting {key} changed by a client ({SetScopeText.Name(scope)})."); }
                else { Log.Debug($"Refused a setting request for {key}: {decision.Reason}"); }
                // The admin flag rides along so the asker's CanChangeServer follows the server's
                // current view.
                Reply(rpc, id, decision, admin);
            }
            catch (Exception e)
            {
                Log.Warning("A setting request could not be handled: " + e.Message);
                try { Reply(rpc, id, new SetDecision(false, "the server could not read that request.")); }
                catch (Exception) { }
            }
        }

        private static bool IsAdmin(ZRpc rpc)
        {
            try { return ZNet.instance != null && ZNet.instance.IsAdmin(rpc.GetSocket().GetHostName()); }
            catch (Exception) { return false; }
        }

        /// <summary>
        /// Layout: version, id, accepted, reason, is-admin. Replies from error paths send is-admin
        /// false.
        /// </summary>
        private void Reply(ZRpc rpc, long requestId, SetDecision decision, bool isAdmin = false)
        {
            ZPackage pkg = new ZPackage();
            pkg.Write(ProtocolVersion);
            pkg.Write(requestId);
            pkg.Write(decision.Accepted);
            pkg.Write(decision.Reason);
            pkg.Write(isAdmin);
            rpc.Invoke(Mod.RpcName(ModInfo.SetConfigResultRpc), new object[] { pkg });
        }

        /// <summary>A client receives the authoritative answer (accepted, or refused with the reason).</summary>
        public void HandleSetResult(ZPackage pkg)
        {
            try
            {
                int version = pkg.ReadInt();
                if (version != ProtocolVersion) { return; }
                long id = pkg.ReadLong();
                bool accepted = pkg.ReadBool();
                string reason = pkg.ReadString();
                bool isAdmin = pkg.ReadBool();
                // Taken from every well-formed answer, even one whose request already timed out.
                // An error reply therefore clears the asker's admin flag until the next info
                // package or answer.
                _infoAdmin = isAdmin;
                // A request that already timed out was reported as refused and removed, so its
                // late answer is dropped here.
                if (!_pending.TryGetValue(id, out Pending pending)) { return; }   // an answer we never asked for
                _pending.Remove(id);
                Record(pending.Key, pending.Scope, pending.Value, accepted, reason);
            }
            catch (Exception e) { Log.Warning("Could not read the server's answer to a setting request: " + e.Message); }
        }

        /// <summary>
        /// Decides one request: builds the facts for SetRequestRules and then, once allowed, applies
        /// it (never before). Key, scope and value are all re-validated here, because only the host knows the
        /// real world.
        /// </summary>
        private SetDecision Evaluate(bool validated, bool hostOrAdmin, bool limited,
            string key, string scopeText, string valueText, out SetScope scope)
        {
            // The scope out parameter is set by TryParse inside this initializer, before Scope
            // reads it.
            SetRequestFacts facts = new SetRequestFacts
            {
                HandshakeValidated = validated,
                IsHostOrAdmin = hostOrAdmin,
                RateLimited = limited,
                Key = key,
                ScopeKnown = SetScopeText.TryParse(scopeText, out scope),
                Scope = scope,
                WorldLoaded = _store.IsLoaded
            };
            // The key shape is checked before any lookup.
            ISyncedEntry entry = SetRequestRules.IsSafeKey(key) ? Find(key) : null;
            facts.KeyKnown = entry != null;
            facts.ValueTextSafe = SetRequestRules.IsSafeValueText(valueText);
            string canonical = null;
            // The value is parsed only when the key, scope and text are all usable. Otherwise
            // ValueError and ValueAccepted keep their defaults.
            if (entry != null && facts.ScopeKnown && scope != SetScope.ClearWorld && facts.ValueTextSafe)
            {
                facts.ValueError = entry.Validate(valueText, out canonical);
                facts.ValueAccepted = facts.ValueError == null;
            }
            SetDecision decision = SetRequestRules.Decide(facts);
            // A decision that allows the request can still become a refusal if Apply cannot save.
            return decision.Accepted ? Apply(entry, scope, canonical) : decision;
        }

        private SetDecision Apply(ISyncedEntry entry, SetScope scope, string canonical)
        {
            switch (scope)
            {
                case SetScope.World:
                    // The world file is written first; memory changes only after the write
                    // succeeds, so both always agree.
                    if (!_store.Set(entry.Key, canonical, out string error))
                    { return new SetDecision(false, "the world setting could not be saved: " + error); }
                    // File is written; reflect the same value in memory immediately.
                    entry.SetOverride(canonical);
                    _valuesDirty = true;
                    return new SetDecision(true, "Saved for this world");

                case SetScope.ClearWorld:
                    if (!_store.Remove(entry.Key, out string removeError))
                    { return new SetDecision(false, "the world setting could not be cleared: " + removeError); }
                    entry.SetOverride(null);
                    _valuesDirty = true;
                    return new SetDecision(true, "Cleared for this world; the server default applies");

                // Any other parsed scope writes the shared default into the BepInEx file.
                default:
                    try
                    {
                        entry.SetFileValue(canonical);
                        // With SaveOnConfigSet on, BepInEx already saved during the set, so only
                        // the other case saves here.
                        if (!_file.SaveOnConfigSet) { _file.Save(); }
                    }
                    catch (Exception e)
                    { return new SetDecision(false, "the server default could not be saved: " + e.Message); }
                    _valuesDirty = true;
                    // A world override, if any, still wins over the saved default: say so in this answer.
                    return new SetDecision(true, entry.HasOverride
                        ? "Saved as the server default (this world has its own value, which still applies)"
                        : "Saved as the server default");
            }
        }

        private void Record(string key, string scope, string valueText, bool accepted, string message)
        {
            // The sequence number lets a screen tell two identical answers apart.
            _resultCounter++;
            _lastResult = new[]
            {
                _resultCounter.ToString(),
                key ?? "",
                scope ?? "",
                accepted ? "ok" : "refused",
                message ?? ""
            };
            // Iterates over a copy, so a callback may register another callback without breaking
            // the loop. A throwing callback does not stop the others.
            foreach (Action<string, string, string, bool, string> callback in _resultCallbacks.ToArray())
            {
                try { callback(key ?? "", scope ?? "", valueText ?? "", accepted, message ?? ""); }
                catch (Exception e) { Log.Warning("A settings result callback failed: " + e.Message); }
            }
        }

        private void FailPending(string reason)
        {
            if (_pending.Count == 0) { return; }
            // Each open request gets exactly one refused answer with the given reason.
            foreach (KeyValuePair<long, Pending> item in new List<KeyValuePair<long, Pending>>(_pending))
            { Record(item.Value.Key, item.Value.Scope, item.Value.Value, false, reason); }
            _pending.Clear();
        }

        internal void ForgetPeer(ZRpc rpc)
        {
            // Releases the disconnected peer's rate budget, so a new RPC object that happens to
            // reuse its hash starts fresh.
            if (rpc != null) { _limiter.Forget(RuntimeHelpers.GetHashCode(rpc)); }
        }
        /// <summary>
        /// Watches the config file so host can edit it outside of BepInEx config manager
        /// </summary>
        public void WatchFile()
        {
            // At most one watcher per instance, however often this is called.
            if (_watcher != null) { return; }
            try
            {
                string path = _file.ConfigFilePath;
                _watcher = new FileSystemWatcher(Path.GetDirectoryName(path), Path.GetFileName(path));
                // Watcher events arrive on a worker thread. They only raise a flag; the reload
                // itself runs in Tick.
                _watcher.Changed += (_, __) => _fileDirty = true;
                _watcher.Created += (_, __) => _fileDirty = true;
                _watcher.Renamed += (_, __) => _fileDirty = true;
                _watcher.EnableRaisingEvents = true;
            }
            catch (Exception e) { Log.Warning("Cannot watch the config file; restart the server to apply edits. " + e.Message); }
        }
        /// <summary>
        /// Per-tick work: follow the loaded world, pick up edits to the config file (debounced) and,
        /// on the server, push the change to every validated client. Cheap when nothing happened.
        /// </summary>
        public void Tick(float now)
        {
            _now = now;
            // The flag is set before trying, so a watcher that cannot be attached is not retried
            // every tick.
            if (!_watchTried && ZNet.instance != null && ZNet.instance.IsServer())
            {
                // the watcher is only ever useful on a machine whose file counts, so it is attached once a session
                // actually exists
                _watchTried = true;
                try { WatchFile(); }
                catch (Exception e) { Log.Warning("Cannot watch the config file; restart the server to apply edits. " + e.Message); }
            }
            try
            {
                // World tracking comes first, so an override file from a new world is bound before
                // it is polled.
                EnsureWorld();
                if (_store.Poll(now))    // this world's settings file was edited on disk
                {
                    ApplyOverridesFromStore();
                    _valuesDirty = true;
                    Log.Info($"World settings for {Mod.Name} were edited on disk and applied.");
                }
                // The timeout check runs only while something is waiting.
                if (_pending.Count > 0) { ExpirePending(now); }
            }
            catch (Exception e)
            {
                Log.Warning($"World settings check failed: {e.Message}");
            }
            if (_fileDirty)
            {
                _fileDirty = false;
                // Debounce: an editor writes the file in several chunks; wait for it to settle.
                _reloadAt = now + 0.5f;
            }
            // 0 means no reload is waiting.
            if (_reloadAt > 0f && now >= _reloadAt)
            {
                _reloadAt = 0f;
                // Only a successful reload marks values dirty; a failed one keeps the old values
                // and pushes nothing.
                try { _file.Reload(); _valuesDirty = true; }
                catch (Exception e) { Log.Warning("Config reload failed: " + e.Message); }
            }
            if (!_valuesDirty) { return; }
            _valuesDirty = false;
            // Every side refreshes its own screens; only the host goes on to push.
            RaiseChanged();
            if (ZNet.instance == null || !ZNet.instance.IsServer()) { return; }
            foreach (ZNetPeer peer in ZNet.instance.GetPeers())
            {
                // Only push values a client will actually apply (ServerSync's "handshaked" gating).
                if (peer?.m_rpc != null && VersionHandshake.IsValidated(peer.m_rpc))
                {
                    // Each peer gets freshly built packages, because the admin flag in the info
                    // package depends on the receiver.
                    SendTo(peer.m_rpc);
                }
            }
        }

        private void ExpirePending(float now)
        {
            List<long> expired = null;
            foreach (KeyValuePair<long, Pending> item in _pending)
            {
                // Strictly greater than the timeout. Example: a request sent at 100.0 is refused
                // at the first tick after 110.0.
                if (now - item.Value.SentAt <= RequestTimeout) { continue; }
                if (expired == null) { expired = new List<long>(); }
                expired.Add(item.Key);
            }
            if (expired == null) { return; }
            // Ids are collected first and removed afterwards, because a dictionary cannot change
            // while it is enumerated.
            foreach (long id in expired)
            {
                Pending p = _pending[id];
                _pending.Remove(id);
                Record(p.Key, p.Scope, p.Value, false, "the server did not answer.");
            }
        }
        private void RaiseChanged() { _changeCounter++; Changed?.Invoke(); RunChangedCallbacks(); }
        /// <summary>
        /// A change in the server's details alone bumps the counter and runs callbacks, but does
        /// not raise Changed.
        /// </summary>
        private void RaiseInfoChanged() { _changeCounter++; RunChangedCallbacks(); }
        private void RunChangedCallbacks()
        {
            foreach (Action callback in _changedCallbacks.ToArray())
            {
                try { callback(); }
                catch (Exception e) { Log.Warning("A settings change callback failed: " + e.Message); }
            }
        }
    }
}
