using UnityEngine;
using PeldeBex.Core;

namespace PeldeBex.Knattleikr
{
    // The three routed messages: a kick to the ball's owner, a point to the goal sign's owner and
    // the goal to everybody. Only an object's owner may change it, so the others ask it to.
    internal static class Net
    {
        public static void Register()
        {
            ZRoutedRpc rpc = ZRoutedRpc.instance;
            if (rpc == null) return;
            rpc.Register<ZPackage>(Plugin.Mod.RpcName(Names.KickRpc), OnKick);
            rpc.Register<ZPackage>(Plugin.Mod.RpcName(Names.ScoreRpc), OnScore);
            rpc.Register<ZPackage>(Plugin.Mod.RpcName(Names.GoalRpc), OnGoal);
        }

        public static void SendKick(long owner, ZDOID ball, Push push, long playerId, string kicker, Vector3 from)
        {
            ZPackage pkg = Begin();
            pkg.Write(ball);
            pkg.Write(push.X);
            pkg.Write(push.Y);
            pkg.Write(push.Z);
            pkg.Write(playerId);
            pkg.Write(kicker);
            pkg.Write(from);
            Send(owner, Names.KickRpc, pkg);
        }

        public static void SendScore(ZDO goal, ZDOID ball)
        {
            ZPackage pkg = Begin();
            pkg.Write(goal.m_uid);
            pkg.Write(ball);
            Send(goal.GetOwner(), Names.ScoreRpc, pkg);
        }

        public static void SendGoal(Vector3 goal, string kicker, string side, string itemName)
        {
            ZPackage pkg = Begin();
            pkg.Write(goal);
            pkg.Write(kicker);
            pkg.Write(side);
            pkg.Write(itemName);
            Send(ZRoutedRpc.Everybody, Names.GoalRpc, pkg);
        }

        private static ZPackage Begin()
        {
            ZPackage pkg = new ZPackage();
            pkg.Write(Names.Protocol);
            return pkg;
        }

        private static void Send(long target, string name, ZPackage pkg)
        {
            if (ZRoutedRpc.instance != null) ZRoutedRpc.instance.InvokeRoutedRPC(target, Plugin.Mod.RpcName(name), pkg);
        }

        // Another protocol's package is dropped before any of it is used.
        private static bool Ours(long sender, ZPackage pkg, string what)
        {
            int protocol = pkg.ReadInt();
            if (protocol == Names.Protocol) return true;
            Log.Debug($"Dropped a {what} from {sender}: protocol {protocol}, this side speaks {Names.Protocol}.");
            return false;
        }

        private static void OnKick(long sender, ZPackage pkg)
        {
            if (!Ours(sender, pkg, "kick")) return;
            ZDOID id = pkg.ReadZDOID();
            Push push = new Push(pkg.ReadSingle(), pkg.ReadSingle(), pkg.ReadSingle());
            long playerId = pkg.ReadLong();
            string kicker = pkg.ReadString();
            Vector3 from = pkg.ReadVector3();

            GameObject go = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(id) : null;
            ItemDrop drop = go != null ? go.GetComponent<ItemDrop>() : null;
            // The sender's view may be stale: the ball may have changed hands, gone, or it may
            // not be a ball, and a modified client may send any push from anywhere.
            if (!Plugin.On() || !Balls.Kickable(drop) || !drop.m_nview.IsOwner() || !KickMath.Plausible(push)
                || Vector3.Distance(from, drop.transform.position) > KickMath.MaxKickDistance
                || !Balls.WardAllows(drop.transform.position, playerId))
            {
                Log.Debug($"Dropped a kick from {kicker} ({sender}) on {id}.");
                return;
            }
            Balls.Apply(drop, push, kicker);
        }

        private static void OnScore(long sender, ZPackage pkg)
        {
            if (!Ours(sender, pkg, "point")) return;
            ZDO zdo = ZDOMan.instance.GetZDO(pkg.ReadZDOID());
            ZDOID ball = pkg.ReadZDOID();
            // Only the owner writes the sign's text, so two peers never both add the point.
            if (zdo == null || !zdo.IsOwner()) return;
            string text = Goals.AddPointOnOwner(zdo);
            Log.Debug($"Point from {sender} for ball {ball}: the sign reads {text ?? "(not a goal)"}.");
        }

        private static void OnGoal(long sender, ZPackage pkg)
        {
            if (!Ours(sender, pkg, "goal")) return;
            Goals.Announce(pkg.ReadVector3(), pkg.ReadString(), pkg.ReadString(), pkg.ReadString());
        }
    }
}
