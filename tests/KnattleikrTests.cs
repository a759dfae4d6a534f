using System;
using PeldeBex.Knattleikr;
using UnityEngine;
using Xunit;

namespace Knattleikr.Tests
{
    public class KnattleikrTests
    {
        static ItemDrop Ball(string prefab = "TrophyDeer") => TestGame.Item(prefab);

        static Sign Goal(int i) => UnityEngine.Object.FindObjectsOfType<Sign>()[i];

        // A ball 1 m ahead of the player, hit by the lines; its speed right after, then it is gone.
        static Vector3 Hit(string prefab, params string[] lines)
        {
            TestGame.Run("spawn " + prefab + " 0 1");
            ItemDrop ball = Ball(prefab);
            TestGame.Run(lines);
            Vector3 v = ball.m_body.linearVelocity;
            ball.m_nview.Destroy();
            return v;
        }

        static float Reach(Vector3 v) => KickMath.FlightDistance(new Push(v.x, v.y, v.z));

        // Puts a ball in play somewhere and lets a goal check see it there.
        static void Move(ItemDrop ball, float x, float z)
        {
            Balls.PlaceAt(ball, new Vector3(x, 0.25f, z));
            Frames.Run(0.3f);
        }

        [Fact]
        public void KickSendsTheBallByKindWeightRunAndPower()
        {
            TestGame.Host();
            Plugin.Cfg.InPlaySeconds.Entry.Value = 30;
            TestGame.Run("spawn TrophyDeer 0 1", "attack secondary");
            ItemDrop ball = Ball();
            Assert.Equal("Player", Balls.LastKicker(ball));
            Assert.Equal(30 * TimeSpan.TicksPerSecond, Balls.InPlayUntil(ball) - Balls.NowTicks());
            // First landing on flat ground: about 7.6 m, a little less for the damping and the steps.
            do Frames.Step(0.02f); while (ball.transform.position.y > 0.2501f);
            Assert.InRange(ball.transform.position.z - 1f, 7f, 7.7f);
            ball.m_nview.Destroy();

            Assert.InRange(Reach(Hit("TrophyDeer", "attack")), 0.3f, 0.5f);
            float light = Reach(Hit("TrophyDeer", "equip Stick 0.5", "attack"));
            float heavy = Reach(Hit("TrophyDeer", "equip Club 4", "attack", "unequip"));
            Assert.True(light < heavy && heavy < 7.6f);
            // Running at 5 m/s into the kick carries 0.8 of it.
            Assert.Equal(13.5f, Hit("TrophyDeer", "run 5 0.01", "attack secondary").z, 3);
            TestGame.Run("wait 0.1");

            // A server's value arrives unclamped; the mod clamps it where it reads it.
            Plugin.Cfg.Power.SetServerValue("0.1");
            Assert.Equal(4.75f, Hit("TrophyDeer", "attack secondary").z, 3);
            Plugin.Cfg.Power.Unlock();
            Plugin.Cfg.Power.Entry.Value = 1.5f;
            Assert.Equal(16f, Hit("TrophyDeer", "attack secondary").magnitude, 3);

            Assert.Equal(Vector3.zero, Hit("Wood", "attack secondary"));
            Plugin.Cfg.KickAnyItem.Entry.Value = true;
            Assert.NotEqual(Vector3.zero, Hit("Wood", "attack secondary"));

            // The ward command builds the player's own ward; another builder's blocks the kick until
            // it permits the player.
            TestGame.Run("ward 0 0");
            Assert.NotEqual(Vector3.zero, Hit("TrophyDeer", "attack secondary"));
            PrivateArea.m_allAreas[0].m_piece.SetCreator(42);
            Assert.Equal(Vector3.zero, Hit("TrophyDeer", "attack secondary"));
            TestGame.Run("permit 0 0");
            Assert.NotEqual(Vector3.zero, Hit("TrophyDeer", "attack secondary"));
        }

        [Fact]
        public void RunningIntoABallInPlayNudgesItAndLeavesItUntilPlayEnds()
        {
            TestGame.Host();
            Plugin.Cfg.InPlaySeconds.Entry.Value = 10;
            TestGame.Run("spawn TrophyDeer 0 1", "attack secondary", "wait 4");
            ItemDrop ball = Ball();
            float z = ball.transform.position.z;
            // Running into it nudges it ahead; auto-pickup leaves it, `use` still takes it.
            TestGame.Run("goto 0 " + (z - 1.5f), "run 4 0.5", "wait 0.5");
            Assert.True(ball != null && ball.transform.position.z > z + 0.5f);
            Assert.Contains("You picked up", TestGame.Run("use"));
            Assert.True(ball == null);

            TestGame.Run("goto 0 0", "spawn TrophyBoar 0 1", "attack secondary", "wait 2");
            ball = Ball("TrophyBoar");
            Vector3 at = ball.transform.position;
            // Standing on a ball in play leaves it there until its play ends.
            TestGame.Run($"goto {at.x} {at.z}", "wait 1");
            Assert.True(ball != null);
            TestGame.Run("wait 8");
            Assert.True(ball == null);
        }

        [Fact]
        public void BallInPlayHasBallPhysicsStaysAboveGroundAndGetsItsOwnBack()
        {
            TestGame.Host();
            Plugin.Cfg.InPlaySeconds.Entry.Value = 10;
            TestGame.Run("spawn TrophyDeer 0 1", "attack secondary");
            ItemDrop ball = Ball();
            Collider collider = ball.GetComponent<Collider>();
            Assert.Equal(Balls.BallDamping, ball.m_body.linearDamping);
            Assert.Equal(Balls.Bounce, collider.sharedMaterial.bounciness);

            // Resting 0.2 m under the ground is let be; 0.4 m under, it is put back on top.
            TestGame.Run("wait 3");
            ball.m_body.Sleep();
            ball.transform.position = new Vector3(0f, -0.2f, 5f);
            TestGame.Run("wait 0.5");
            Assert.Equal(-0.2f, ball.transform.position.y);
            ball.transform.position = new Vector3(0f, -0.4f, 5f);
            TestGame.Run("wait 0.5");
            Assert.InRange(ball.transform.position.y, 0.2f, 0.5f);

            TestGame.Run("wait 7");
            Assert.Equal(0.2f, ball.m_body.linearDamping);
            Assert.Null(collider.sharedMaterial);
        }

        [Fact]
        public void LoneGoalScoresAnnouncesAndSoundsTheHorn()
        {
            TestGame.Host();
            Plugin.Cfg.KickAnyItem.Entry.Value = true;
            // Wood through the goal: kicked, but only trophies score.
            TestGame.Run("sign 0 6 [goal] Red", "spawn Wood 0 1", "attack secondary", "wait 2");
            Assert.Equal("[goal] Red", Goal(0).GetText());

            string seen = TestGame.Run("spawn TrophyDeer 0 1", "attack secondary", "wait 2");
            Assert.Equal("[goal 1] Red", Goal(0).GetText());
            Assert.Contains("[Center] GOAL! Player scores for Red with a Deer trophy", seen);
            Assert.Contains("[Sound] sfx_horn_goal", seen);

            // A player beyond PitchRange of the goal neither sees nor hears it; the point still counts.
            string away = TestGame.Run("goto 0 0", "spawn TrophyBoar 0 1", "attack secondary", "goto 0 -70", "wait 2");
            Assert.DoesNotContain("GOAL!", away);
            Assert.Equal("[goal 2] Red", Goal(0).GetText());

            // A kick from just outside the radius passes within it on its first stretch.
            TestGame.Run("goto 0 2.4", "spawn TrophyNeck 0 3.4", "attack secondary", "wait 2");
            Assert.Equal("[goal 3] Red", Goal(0).GetText());
        }

        [Fact]
        public void BallSwitchedOffGivesPhysicsBackAndStopsKicks()
        {
            TestGame.Host();
            TestGame.Run("spawn TrophyDeer 0 1", "attack secondary", "wait 2");
            ItemDrop ball = Ball();
            Assert.Equal(Balls.BallDamping, ball.m_body.linearDamping);
            Plugin.Cfg.BallEnabled.Entry.Value = false;
            TestGame.Run("wait 0.5");
            Assert.Equal(0.2f, ball.m_body.linearDamping);
            Assert.Equal(Vector3.zero, Hit("TrophyBoar", "attack secondary"));
            // Still in play by its ZDO, but auto-pickup is the game's own again.
            Vector3 at = ball.transform.position;
            TestGame.Run($"goto {at.x} {at.z}", "wait 0.1");
            Assert.True(ball == null);
        }

        // On a pitch the point goes to the other sign and the ball to the middle; a third goal in
        // range breaks the pitch and the scored goal stands alone.
        [Fact]
        public void PitchGivesThePointToTheOtherSideAndCentresTheBall()
        {
            TestGame.Host();
            TestGame.Run("sign 0 6 [goal] Red", "sign 0 40 [goal 2] Blue", "spawn TrophyDeer 0 1", "attack secondary", "wait 0.6");
            Assert.Equal("[goal] Red", Goal(0).GetText());
            Assert.Equal("[goal 3] Blue", Goal(1).GetText());
            Assert.Equal(23f, Ball().transform.position.z, 3);

            TestGame.Run("sign 0 -30 [goal] Green");
            Ball().m_nview.Destroy();
            TestGame.Run("goto 0 0", "spawn TrophyDeer 0 1", "attack secondary", "wait 0.6");
            Assert.Equal("[goal 1] Red", Goal(0).GetText());
            Assert.Equal("[goal 3] Blue", Goal(1).GetText());
        }

        // A ball that scored re-arms on that goal only beyond twice the radius, and no goal takes
        // it within 3 s; re-arming counts during those 3 s.
        [Fact]
        public void ScoredBallWaitsForReArmAndCooldown()
        {
            TestGame.Host();
            TestGame.Run("sign 0 6 [goal] Red", "spawn TrophyDeer 0 1", "attack secondary", "wait 1");
            ItemDrop ball = Ball();
            Assert.Equal("[goal 1] Red", Goal(0).GetText());
            Move(ball, 6f, 6f);
            Move(ball, 0f, 6f);
            Assert.Equal("[goal 1] Red", Goal(0).GetText());
            TestGame.Run("wait 2");
            Move(ball, 3f, 6f);
            Move(ball, 0f, 6f);
            Assert.Equal("[goal 2] Red", Goal(0).GetText());
            TestGame.Run("wait 3");
            Move(ball, 4.9f, 6f);
            Move(ball, 0f, 6f);
            Assert.Equal("[goal 2] Red", Goal(0).GetText());
            Move(ball, 5.1f, 6f);
            Move(ball, 0f, 6f);
            Assert.Equal("[goal 3] Red", Goal(0).GetText());
        }

        // Another player's kick reaches the ball's owner, who applies it only when it is this
        // protocol's, possible, from near the ball, allowed by any ward there, and balls are on.
        [Fact]
        public void KickFromAnotherPlayerIsCheckedByTheOwner()
        {
            TestGame.Host();
            TestGame.Run("spawn TrophyDeer 0 5", "ward 0 5");
            ItemDrop ball = Ball();
            ZDOID id = ball.m_nview.GetZDO().m_uid;
            long me = ZNet.instance.GetUID();
            Push push = new Push(0f, 1f, 3f);
            Vector3 near = new Vector3(0f, 0f, 3f);
            PrivateArea.m_allAreas[0].m_piece.SetCreator(42);
            ZPackage old = new ZPackage();
            old.Write(Names.Protocol + 1);
            old.Write(id);
            foreach (float f in new[] { 0f, 1f, 3f }) old.Write(f);
            old.Write(42L);
            old.Write("Bob");
            old.Write(near);
            ZRoutedRpc.instance.InvokeRoutedRPC(me, Plugin.Mod.RpcName(Names.KickRpc), old);
            Net.SendKick(me, id, new Push(0f, 16.1f, 0f), 42, "Bob", near);
            Net.SendKick(me, id, new Push(0f, -1f, 3f), 42, "Bob", near);
            Net.SendKick(me, id, push, 42, "Bob", new Vector3(0f, 0f, -1.1f));
            Net.SendKick(me, id, push, 7, "Bob", near);
            Plugin.Cfg.BallEnabled.Entry.Value = false;
            Net.SendKick(me, id, push, 42, "Bob", near);
            Assert.Equal(Vector3.zero, ball.m_body.linearVelocity);

            Plugin.Cfg.BallEnabled.Entry.Value = true;
            Net.SendKick(me, id, push, 42, "Bob", near);
            Assert.Equal(new Vector3(0f, 1f, 3f), ball.m_body.linearVelocity);
            Assert.Equal("Bob", Balls.LastKicker(ball));
        }

        // The kick's edges: no direction gives nothing, a bad power the default, carry stops at 9,
        // weight clamps, a falling ball never cuts the lift, the owner refuses impossible pushes.
        [Fact]
        public void KickMathEdges()
        {
            Push kick = KickMath.For(KickKind.Kick, 0f, 2f);
            Assert.Equal(0f, KickMath.For(KickKind.Kick, 0f, 0f, 1.5f, 5f).Length);
            Assert.Equal(0f, KickMath.For(KickKind.Kick, float.NaN, 1f).Length);
            Assert.Equal(kick.Z, KickMath.For(KickKind.Kick, 0f, 1f, float.NaN).Z);
            Assert.Equal(kick.Z, KickMath.For(KickKind.Kick, 0f, 1f, 1f, -3f).Z);
            Assert.Equal(6.4f, KickMath.For(KickKind.Punch, 0f, 1f, 1f, 50f).Z, 4);
            Assert.Equal(7f, KickMath.Forward(KickKind.Weapon, 100f));
            Assert.Equal(3.5f, KickMath.Forward(KickKind.Weapon, float.NaN));
            Push after = KickMath.Combine(new Push(4f, -8f, 0f), new Push(0f, 2f, 0f));
            Assert.Equal((1f, 2f), (after.X, after.Y));
            Assert.True(KickMath.Plausible(new Push(0f, 16f, 0f)));
            foreach (Push bad in new[] { new Push(float.NaN, 1f, 0f), new Push(float.PositiveInfinity, 1f, 0f) })
                Assert.False(KickMath.Plausible(bad));
        }

        // A goal sign's tag: case and leading blanks are allowed, the score has one to four digits,
        // only the first line names the side, and a new score changes nothing but the tag.
        [Fact]
        public void GoalTextParsesTheTagAndKeepsTheRest()
        {
            Assert.True(GoalText.TryParse(" \t[GOAL 12] Red team\r\nsecond", out GoalSign goal));
            Assert.Equal((" \t", 12, "Red team"), (goal.Lead, goal.Score, goal.Side));
            Assert.Equal(" \t[goal 13] Red team\r\nsecond", GoalText.AddPoint(" \t[GOAL 12] Red team\r\nsecond"));
            Assert.True(GoalText.TryParse("[goal]\nRed", out goal) && goal.Side == "Goal");
            Assert.Equal("[goal 9999] X", GoalText.AddPoint("[goal 9999] X"));
            foreach (string bad in new[] { null, "[goal", "[goal 12345] X", "[goal ] X", "[goal1] X", "x [goal] X" })
                Assert.Null(GoalText.AddPoint(bad));
        }

        // Where the goal and play-time rules turn: a start on the radius is already in, the path
        // counts where it passes and at the height it had there, and play ends at its instant.
        [Fact]
        public void GoalAndPlayClockEdges()
        {
            Assert.False(Pitch.Scores(2.5f, 0f, 2.5f, false));
            Assert.True(Pitch.Scores(2.6f, 2.5f, 2.5f, false));
            Assert.Equal(3f, Goals.PathDistance(new Vector3(0f, 0f, 0f), new Vector3(4f, 2f, 0f), new Vector3(2f, 0f, 3f), out float height));
            Assert.Equal(1f, height);
            Assert.Equal(5f, Goals.PathDistance(new Vector3(3f, 1f, 4f), new Vector3(3f, 9f, 4f), Vector3.zero, out height));
            Assert.Equal(1f, height);
            Assert.Equal((10, 600), (PlayClock.ClampSeconds(-5), PlayClock.ClampSeconds(int.MaxValue)));
            long until = PlayClock.Until(1000L, 600);
            Assert.True(PlayClock.InPlay(until, until - 1));
            Assert.False(PlayClock.InPlay(until, until));
        }
    }
}
