using BepInEx;
using UnityEngine;
using PeldeBex.Core;

namespace PeldeBex.Knattleikr
{
    [BepInPlugin(Guid, Title, Version)]
    internal sealed class Plugin : BaseUnityPlugin
    {
        public const string Guid = "peldebex.knattleikr";
        public const string Title = "PeldeBex Knattleikr";
        public const string Version = "1.0.0";

        // Built from the constants, so the derived names exist before Awake.
        public static readonly ModInfo Mod = new ModInfo(Guid, Title, Version);
        public static ModConfig Cfg { get; private set; }

        private SyncedConfig _synced;
        private bool _running;

        // The ball game runs only with the mod on and balls switched on.
        public static bool On()
        {
            return Cfg.Enabled.Value && Cfg.BallEnabled.Value;
        }

        private void Awake()
        {
            // Logging first, so the config's own warnings reach the log; the switch is read per line.
            Log.Init(Logger, () => Cfg != null && Cfg.DebugLogging.Value);
            _synced = new SyncedConfig(Mod, Config);
            Cfg = new ModConfig(Config, _synced);
            if (!Cfg.Enabled.Value)
            {
                Log.Info(Title + " is off (General.Enabled): no patches, no RPCs.");
                return;
            }

            // Required: a server with the mod on refuses clients that have it off.
            VersionHandshake.Init(Mod, _synced, false);
            PatchGroup.Apply(Mod, Names.NetworkGroup, typeof(RegisterRpcs));
            PatchGroup.Apply(Mod, Names.KickGroup, typeof(StartAttackHook), typeof(MeleeAttackHook));
            PatchGroup.Apply(Mod, Names.PickupGroup, typeof(AutoPickupHook), typeof(SignAwakeHook),
                typeof(SessionStartHook), typeof(SessionEndHook));
            _running = true;
            Log.Info(Title + " " + Version + " loaded.");
        }

        private void Update()
        {
            if (!_running) return;
            _synced.Tick(Time.time);
            Balls.Tick(Time.time);
        }
    }
}
