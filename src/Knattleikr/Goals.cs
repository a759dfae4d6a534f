using System.Collections.Generic;
using UnityEngine;
using PeldeBex.Core;

namespace PeldeBex.Knattleikr
{
    // Goals are signs whose text starts with the goal tag. Signs are tracked
    // as they are touched, and a sign's text is parsed again only when its
    // revision changes. Nothing is scanned per frame.
    internal static class Goals
    {
        /// <summary>
        /// Keyed by Unity instance ID. An entry is dropped only by LoadedGoals, once its sign is
        /// destroyed or its view is no longer valid.
        /// </summary>
        private static readonly Dictionary<int, Entry> Signs = new Dictionary<int, Entry>();
        /// <summary>
        /// Each ball's last scoring time, used for the cooldown. Keyed by the ball's ZDO id.
        /// </summary>
        private static readonly Dictionary<ZDOID, float> ScoredAt = new Dictionary<ZDOID, float>();
        /// <summary>
        /// Each ball's ZDO id, mapped to the ZDO id of the goal it last scored on. That ball cannot
        /// score there again until it re-arms.
        /// </summary>
        private static readonly Dictionary<ZDOID, ZDOID> SpentOn = new Dictionary<ZDOID, ZDOID>();

        private sealed class Entry
        {
            public Sign Sign;
            /// <summary>
            /// Starts at uint.MaxValue so the first LoadedGoals pass sees a changed revision and
            /// parses the text.
            /// </summary>
            public uint Revision = uint.MaxValue;
            public bool IsGoal;
            public GoalSign Goal;
        }

        public static void Reset()
        {
            Signs.Clear();
            ScoredAt.Clear();
            SpentOn.Clear();
        }

        public static void Track(Sign sign)
        {
            // A sign with no valid view is not tracked. Tracking a sign twice keeps the existing
            // entry and its cached parse.
            if (sign == null || sign.m_nview == null || !sign.m_nview.IsValid()) return;
            int key = sign.GetInstanceID();
            if (!Signs.ContainsKey(key))
                Signs[key] = new Entry { Sign = sign };
        }

        public static int TrackedCount { get { return Signs.Count; } }

        /// <summary>
        /// Reused on every call to avoid allocating. The list LoadedGoals returns is overwritten by
        /// the next call, so callers must not keep it.
        /// </summary>
        private static readonly List<Entry> Live = new List<Entry>(16);
        private static readonly List<int> Gone = new List<int>(8);

        // The goal signs that are still standing. A sign's text is parsed
        // again only when its revision moves, and destroyed signs are pruned.
        private static List<Entry> LoadedGoals()
        {
            Live.Clear(); Gone.Clear();
            foreach (KeyValuePair<int, Entry> pair in Signs)
            {
                Entry entry = pair.Value;
                Sign sign = entry.Sign;
                if (sign == null || sign.m_nview == null || !sign.m_nview.IsValid())
                {
                    Gone.Add(pair.Key);
                    continue;
                }
                ZDO zdo = sign.m_nview.GetZDO();
                if (zdo.DataRevision != entry.Revision)
                {
                    entry.Revision = zdo.DataRevision;
                    entry.IsGoal = GoalText.TryParse(zdo.GetString(ZDOVars.s_text, ""), out entry.Goal);
                }
                if (entry.IsGoal) Live.Add(entry);
            }
            // Removal waits until after the loop, because a Dictionary cannot change while it is
            // being enumerated.
            for (int i = 0; i < Gone.Count; i++) Signs.Remove(Gone[i]);
            return Live;
        }

        public static float FlatDistance(Vector3 a, Vector3 b)
        {
            float dx = a.x - b.x, dz = a.z - b.z;
            return Mathf.Sqrt(dx * dx + dz * dz);
        }

        // Returns how close the segment from one point to another comes to a
        // point in the horizontal plane. Also returns the height of the
        // segment at that closest spot.
        public static float PathDistance(Vector3 from, Vector3 to, Vector3 point, out float heightThere)
        {
            float sx = to.x - from.x, sz = to.z - from.z;
            float len2 = sx * sx + sz * sz;
            float t = 0f;
            // When the move has no horizontal length, t stays 0 and the distance is measured from
            // the start point. Example: from (0,0) to (4,0) against point (2,3) gives t 0.5,
            // closest (2,0) and distance 3.
            if (len2 > 1e-6f)
                t = Mathf.Clamp01(((point.x - from.x) * sx + (point.z - from.z) * sz) / len2);
            float cx = from.x + sx * t, cz = from.z + sz * t;
            // The height is interpolated along the full 3D segment at the same t, so it is the
            // ball's height where it came closest.
            heightThere = from.y + (to.y - from.y) * t;
            float dx = point.x - cx, dz = point.z - cz;
            return Mathf.Sqrt(dx * dx + dz * dz);
        }

        // Decides whether the ball's last move scored. If it did, this picks
        // which side gets the point, and whether the goal is part of a pair
        // or stands alone.
        public static bool CheckBall(ItemDrop ball, Vector3 before, float now)
        {
            List<Entry> goals = LoadedGoals();
            if (goals.Count == 0) return false;

            ZDOID ballId = ball.m_nview.GetZDO().m_uid;
            float radius = Plugin.Cfg.GoalRadiusValue;
            Vector3 point = ball.transform.position;

            // A ball that scored on a goal cannot score on it again until it
            // has moved clear of it. A goal that vanished re-arms the ball.
            ZDOID spent;
            bool isSpent = SpentOn.TryGetValue(ballId, out spent);
            if (isSpent)
            {
                bool rearmed = true;
                for (int i = 0; i < goals.Count; i++)
                {
                    // The spent goal is matched by ZDO id, because entries come and go with
                    // instance IDs.
                    if (goals[i].Sign.m_nview.GetZDO().m_uid != spent) continue;
                    // Re-arms beyond twice the radius on the flat. With radius 2.5 that is more
                    // than 5 m.
                    rearmed = Pitch.ReArms(FlatDistance(point, goals[i].Sign.transform.position), radius);
                    break;
                }
                if (rearmed) { SpentOn.Remove(ballId); isSpent = false; }
            }

            float lastGoal;
            // The re-arm check runs before the cooldown, so a ball can clear its spent goal even
            // during the 3 seconds it cannot score.
            if (ScoredAt.TryGetValue(ballId, out lastGoal) && now - lastGoal < Pitch.GoalCooldownSeconds)
                return false;

            Entry scored = null;
            for (int i = 0; i < goals.Count; i++)
            {
                Vector3 goalPoint = goals[i].Sign.transform.position;
                // Only the spent goal is blocked. Every other goal can still take this ball.
                bool spentHere = isSpent && goals[i].Sign.m_nview.GetZDO().m_uid == spent;
                float heightThere;
                float distance = PathDistance(before, point, goalPoint, out heightThere);

                // The closest stretch of the path must also be near the
                // sign's height.
                if (!Pitch.Scores(FlatDistance(before, goalPoint), distance, radius, spentHere)) continue;
                // With radius 2.5, the path must pass within 4.5 m of the sign's height.
                if (Mathf.Abs(heightThere - goalPoint.y) > radius + 2f) continue;

                // The first matching goal in dictionary order wins. A single move never scores
                // twice.
                scored = goals[i];
                break;
            }
            if (scored == null) return false;

            // A goal has a partner when exactly one other goal sign lies
            // within range. Only then do the two make a pitch.
            float range = Plugin.Cfg.PitchRangeValue;
            Entry partner = null;
            int others = 0;
            for (int i = 0; i < goals.Count; i++)
            {
                if (ReferenceEquals(goals[i], scored)) continue;
                // This range is measured in 3D, unlike the flat goal radius. partner ends as the
                // last goal in range, and it is used only when exactly one was found.
                if (Vector3.Distance(goals[i].Sign.transform.position, scored.Sign.transform.position) > range) continue;
                others++;
                partner = goals[i];
            }

            // Past 64 balls the whole map is dropped. That also forgets other balls' cooldowns.
            if (ScoredAt.Count > 64) ScoredAt.Clear();
            ScoredAt[ballId] = now;

            // The ball stays spent on this goal until it moves clear of it.
            if (SpentOn.Count > 64) SpentOn.Clear();
            // Set even for a paired goal, so the ball cannot score here again until it re-arms.
            SpentOn[ballId] = scored.Sign.m_nview.GetZDO().m_uid;

            bool pair = Pitch.IsPair(others);
            // On a pitch the point goes to the other sign's side. A lone goal scores for itself.
            Entry awarded = pair ? partner : scored;
            string kicker = Balls.LastKicker(ball);
            if (string.IsNullOrEmpty(kicker)) kicker = "Someone";

            // The point goes to the awarded sign. The announcement goes out
            // from the scored one.
            Net.SendScore(awarded.Sign.m_nview.GetZDO(), ballId);
            Net.SendGoal(scored.Sign.transform.position, kicker, awarded.Goal.Side, ball.m_itemData.m_shared.m_name);
            Log.Info("Goal: " + kicker + " scores for " + awarded.Goal.Side + " with " + ball.name + (pair ? " (pitch)" : " (lone goal)") + ".");

            if (pair)
            {
                Vector3 centre = (scored.Sign.transform.position + partner.Sign.transform.position) * 0.5f;
                ZoneSystem zones = ZoneSystem.instance;
                // The ball is set 0.5 m above the ground at the midpoint. Without a ZoneSystem it
                // keeps the midpoint's height between the two signs.
                if (zones != null) centre.y = zones.GetGroundHeight(centre) + 0.5f;
                Balls.PlaceAt(ball, centre);
            }
            // Renewed whether or not the ball was moved to the centre.
            Balls.Renew(ball);
            return true;
        }

        // On the goal's owner, raises the sign's own score by one in its
        // text. Returns null when the text is not a goal.
        public static string AddPointOnOwner(ZDO zdo)
        {
            // A score already at 9999 stays at 9999, but the text is still written back.
            string text = GoalText.AddPoint(zdo.GetString(ZDOVars.s_text, ""));
            if (text == null) return null;
            zdo.Set(ZDOVars.s_text, text);
            return text;
        }

        public static string LastAnnouncement { get; set; }

        private static GameObject _horn;
        private static bool _hornLooked;

        public static string HornName
        {
            get { return _horn == null ? null : _horn.name; }
        }

        // Finds the first non-networked prefab whose name starts with "sfx"
        // and contains "horn". It is looked up once and cached.
        private static GameObject Horn()
        {
            // The flag is set before the scene check. A first call made while ZNetScene is missing
            // leaves later calls returning null.
            if (_hornLooked) return _horn;
            _hornLooked = true;
            ZNetScene scene = ZNetScene.instance;
            if (scene == null) return null;
            foreach (GameObject prefab in scene.m_prefabs)
            {
                // Networked prefabs are skipped, so the instantiated sound exists on this client
                // only.
                if (prefab == null || prefab.GetComponent<ZNetView>() != null) continue;
                string name = prefab.name.ToLowerInvariant();
                if (name.StartsWith("sfx") && name.Contains("horn")) { _horn = prefab; break; }
            }
            if (_horn == null) Log.Warning("No horn sound found among the game's sounds; goals are announced without it.");
            else Log.Info("Goals play the game's " + _horn.name + ".");
            return _horn;
        }

        // Only a local player within pitch range of the goal sees the centre
        // message naming the scorer and hears the horn at the goal.
        public static void Announce(Vector3 goal, string scorer, string side, string itemName)
        {
            Player local = Player.m_localPlayer;
            // Distance here is 3D, checked against the same pitch range used for pairing goals.
            if (local == null || Vector3.Distance(local.transform.position, goal) > Plugin.Cfg.PitchRangeValue)
                return;

            // The item name is localized when Localization exists; otherwise the raw name is used.
            // A null name becomes empty and leaves off the "with a" part.
            string item = Localization.instance == null ? (itemName ?? "") : Localization.instance.Localize(itemName ?? "");
            string message = "GOAL! " + scorer + " scores for " + side
                + (string.IsNullOrEmpty(item) ? "" : " with a " + item);
            // Recorded before the HUD check, so it is set even when no message can be shown.
            LastAnnouncement = message;

            if (MessageHud.instance != null)
                MessageHud.instance.ShowMessage(MessageHud.MessageType.Center, message, 0);

            GameObject horn = Horn();
            if (horn != null) Object.Instantiate(horn, goal, Quaternion.identity);
        }
    }
}
