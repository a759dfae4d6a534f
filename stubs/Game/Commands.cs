// Stand-in for the game's controls: the console commands that stand for what a player does.
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace Game
{
    public static class Commands
    {
        const string Help = "commands: spawn PREFAB X Z, sign X Z TEXT, ward X Z, permit X Z, goto X Z, face X Z, run SPEED SECONDS, "
            + "attack [secondary], equip NAME WEIGHT, unequip, use, wait SECONDS, look, settings [KEY [VALUE SCOPE]], quit";

        // How `wait` lets game time pass: unpaced frames (tests); the console sets a paced wait.
        public static Action<float> Wait = seconds => Frames.Run(seconds);
        public static bool Quit { get; private set; }

        // Runs one console line on the game thread.
        public static void Run(string line)
        {
            string[] a = line.Split(' ', 4, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            if (a.Length == 0) return;
            Player player = Player.m_localPlayer;
            try
            {
                // At the menu, after a session ended, there is nothing to build on.
                if (!Session.Running && (a[0] == "spawn" || a[0] == "sign" || a[0] == "ward"))
                {
                    Console.WriteLine("There is no world.");
                    return;
                }
                switch (a[0])
                {
                    case "spawn": Spawn(a[1], At(a, 2), player); break;
                    case "sign": Build("sign", At(a, 1), player).GetComponent<Sign>().SetText(a[3]); break;
                    case "ward": Build("guard_stone", At(a, 1), player).GetComponent<PrivateArea>().SetEnabled(true); break;
                    case "wait": Wait(F(a[1])); break;
                    case "look": Look(); break;
                    case "settings": Settings.Run(a); break;
                    case "quit": Quit = true; Session.Stop(); break;
                    default:
                        if (player == null) Console.WriteLine(Session.Running ? "There is no player here." : "There is no world.");
                        else Act(a, player);
                        break;
                }
            }
            catch (Exception e) when (e is IndexOutOfRangeException || e is FormatException)
            {
                Console.WriteLine("Missing or bad arguments; " + Help);
            }
        }

        static void Act(string[] a, Player player)
        {
            switch (a[0])
            {
                case "goto": player.transform.position = At(a, 1); break;
                case "face":
                    Vector3 to = At(a, 1) - player.transform.position;
                    to.y = 0f;
                    if (to.sqrMagnitude > 0f) player.transform.rotation = Quaternion.LookRotation(to);
                    break;
                case "run": player.Run(F(a[1]), F(a[2])); break;
                case "attack": player.StartAttack(null, a.Length > 1 && a[1] == "secondary"); break;
                case "equip":
                    player.m_rightItem = new ItemDrop.ItemData
                    {
                        m_shared = new ItemDrop.ItemData.SharedData { m_name = a[1], m_itemType = ItemDrop.ItemData.ItemType.OneHandedWeapon, m_weight = F(a[2]) }
                    };
                    break;
                case "unequip": player.m_rightItem = null; break;
                case "use": Use(player); break;
                case "permit": Permit(At(a, 1), player); break;
                default: Console.WriteLine("Unknown command; " + Help); break;
            }
        }

        static float F(string s) => float.Parse(s, CultureInfo.InvariantCulture);

        // A point on the ground from "X Z" at a[i], a[i + 1].
        static Vector3 At(string[] a, int i)
        {
            Vector3 p = new Vector3(F(a[i]), 0f, F(a[i + 1]));
            p.y = ZoneSystem.instance != null ? ZoneSystem.instance.GetGroundHeight(p) : 0f;
            return p;
        }

        // Dropped by the player: an item rests on the ground and is not auto-picked up straight back.
        static void Spawn(string prefab, Vector3 at, Player player)
        {
            GameObject original = ZNetScene.instance.GetPrefab(prefab);
            if (original == null)
            {
                Console.WriteLine("No prefab " + prefab + ".");
                return;
            }
            SphereCollider ball = original.GetComponent<SphereCollider>();
            if (ball != null) at.y += ball.radius;
            ItemDrop drop = ZNetScene.instance.Spawn(prefab, at, Quaternion.identity).GetComponent<ItemDrop>();
            if (drop != null && player != null) player.m_dropped.Add(drop);
        }

        static GameObject Build(string prefab, Vector3 at, Player player)
        {
            GameObject go = ZNetScene.instance.Spawn(prefab, at, Quaternion.identity);
            go.GetComponent<Piece>().SetCreator(player != null ? player.GetPlayerID() : 0L);
            return go;
        }

        // The ward built at the point lets the player in.
        static void Permit(Vector3 at, Player player)
        {
            foreach (PrivateArea ward in PrivateArea.m_allAreas)
            {
                if (Vector3.Distance(ward.transform.position, at) > 0.5f) continue;
                ward.AddPermitted(player.GetPlayerID());
                return;
            }
            Console.WriteLine("No ward there.");
        }

        // Picks up the nearest item within 3 m, whatever its auto-pickup.
        static void Use(Player player)
        {
            ItemDrop nearest = null;
            float best = 3f;
            foreach (ItemDrop drop in ItemDrop.s_instances)
            {
                if (drop == null || !drop.CanPickup()) continue;
                float distance = Vector3.Distance(drop.transform.position, player.transform.position);
                if (distance <= best)
                {
                    nearest = drop;
                    best = distance;
                }
            }
            if (nearest != null) nearest.Pickup(player);
            else Console.WriteLine("Nothing to pick up.");
        }

        static void Look()
        {
            Player p = Player.m_localPlayer;
            if (p != null)
                Console.WriteLine($"Player {p.GetPlayerName()} (id {p.GetPlayerID()}) at {p.transform.position} facing {p.transform.forward} moving {p.GetVelocity()}");
            foreach (ItemDrop drop in ItemDrop.s_instances)
            {
                ZDO zdo = drop.m_nview.GetZDO();
                Console.WriteLine($"Item {drop.m_nview.GetPrefabName()} at {drop.transform.position} moving {drop.m_body.linearVelocity}"
                    + (zdo == null ? "" : $" owner {zdo.GetOwner()}{Data(zdo)}"));
            }
            foreach (Sign sign in UnityEngine.Object.FindObjectsOfType<Sign>())
                Console.WriteLine($"Sign \"{sign.GetText()}\" at {sign.transform.position} by {sign.GetComponent<Piece>().GetCreator()}");
            foreach (PrivateArea ward in PrivateArea.m_allAreas)
                Console.WriteLine($"Ward at {ward.transform.position} radius {ward.m_radius} by {ward.m_piece.GetCreator()}" + (ward.IsEnabled() ? "" : " (off)"));
        }

        // The ZDO's strings and longs by key, named where this game hashed the name; a long that is a
        // network time shows how far it is from now.
        static string Data(ZDO zdo)
        {
            List<string> parts = new List<string>();
            long now = ZNet.instance != null ? ZNet.instance.GetTime().Ticks : 0L;
            foreach (KeyValuePair<int, object> entry in zdo.m_data)
            {
                string key;
                lock (StringExtensionMethods.s_names) key = StringExtensionMethods.s_names.TryGetValue(entry.Key, out string name) ? name : entry.Key.ToString();
                if (entry.Value is string s) parts.Add($"{key}=\"{s}\"");
                else if (entry.Value is long l && Math.Abs(l - now) < TimeSpan.TicksPerDay)
                    parts.Add(string.Format(CultureInfo.InvariantCulture, l > now ? "{0}=in {1:F1} s" : "{0}={1:F1} s ago", key, Math.Abs(l - now) / 1e7));
                else if (entry.Value is long other) parts.Add($"{key}={other}");
            }
            return parts.Count == 0 ? "" : " data " + string.Join(", ", parts);
        }
    }
}
