/*
 * Keeps the fixed RPC, ZDO key and Harmony group names, and All passes each one through the
 * ModInfo helpers to get its mod-specific form.
 */
using System.Collections.Generic;
using PeldeBex.Core;

namespace PeldeBex.Knattleikr
{
    internal static class Names
    {
        public const string KickRpc = "KickBall";
        public const string ScoreRpc = "AddPoint";
        public const string GoalRpc = "GoalLine";
        public const string InPlayKey = "InPlayUntil";
        public const string LastKickerKey = "LastKicker";
        public const string NetworkGroup = "goals and other players' kicks";
        public const string KickGroup = "kicking";
        public const string PickupGroup = "the ball game";
        public const int Protocol = 1;

        /// <summary>
        /// Yields eight names lazily, in this order: three RPC names, two ZDO keys and three
        /// Harmony ids. Protocol is not among them.
        /// </summary>
        public static IEnumerable<string> All(ModInfo mod)
        {
            yield return mod.RpcName(KickRpc);
            yield return mod.RpcName(ScoreRpc);
            yield return mod.RpcName(GoalRpc);
            yield return mod.ZdoKey(InPlayKey);
            yield return mod.ZdoKey(LastKickerKey);
            yield return mod.HarmonyId(NetworkGroup);
            yield return mod.HarmonyId(KickGroup);
            yield return mod.HarmonyId(PickupGroup);
        }
    }
}
