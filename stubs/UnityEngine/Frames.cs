// Stand-in for Unity's player loop: Time, Application, fixed physics steps, Start/Update and coroutines.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public static class Time
    {
        public static float time { get; internal set; }
        public static float unscaledTime { get; internal set; }
        public static float deltaTime { get; internal set; }
        public static int frameCount { get; internal set; }
    }

    public static class Application
    {
        public static bool isBatchMode { get; set; }
    }

    public class YieldInstruction
    {
    }

    public sealed class Coroutine : YieldInstruction
    {
        internal MonoBehaviour owner;
        internal IEnumerator routine;
        internal float until;
        internal int frame;
        internal bool done => routine == null;
    }

    public sealed class WaitForSecondsRealtime : YieldInstruction
    {
        internal readonly float seconds;
        public WaitForSecondsRealtime(float seconds) => this.seconds = seconds;
    }

    // Drives the scene in place of the engine; nothing is paced, a frame lasts as long as its work.
    public static class Frames
    {
        private const float FixedStep = 0.02f;
        private static double _clock, _fixedClock;
        private static readonly List<Coroutine> Running = new List<Coroutine>();

        public static void Step(float deltaTime)
        {
            _clock += deltaTime;
            Time.time = Time.unscaledTime = (float)_clock;
            Time.deltaTime = deltaTime;
            Time.frameCount++;
            // The tolerance keeps float steps from losing one to rounding.
            while (_fixedClock + FixedStep <= _clock + 1e-6)
            {
                _fixedClock += FixedStep;
                Physics.Step(FixedStep);
            }
            MonoBehaviour[] behaviours = Scene.Components.OfType<MonoBehaviour>().ToArray();
            foreach (MonoBehaviour b in behaviours)
                if (!b.started && Live(b))
                {
                    b.started = true;
                    Scene.Send(b, "Start", false);
                }
            foreach (MonoBehaviour b in behaviours)
                if (b.started && Live(b)) Scene.Send(b, "Update", false);
            // Coroutines run after Update as in Unity, but no LateUpdate follows them here, where
            // Unity sends it to every live behaviour.
            foreach (Coroutine co in Running.ToArray())
            {
                if (co.owner == null) co.routine = null;
                else if (!co.done && co.frame != Time.frameCount && Time.unscaledTime >= co.until) Advance(co);
            }
            Running.RemoveAll(co => co.done);
        }

        public static void Run(float seconds, float deltaTime = 0.02f)
        {
            double end = _clock + seconds;
            while (_clock < end - 1e-6) Step(deltaTime);
        }

        private static bool Live(MonoBehaviour b) => b != null && b.gameObject.activeInHierarchy;

        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            var co = new Coroutine { owner = owner, routine = routine };
            Advance(co);
            if (!co.done) Running.Add(co);
            return co;
        }

        // Runs the coroutine to its next wait: a WaitForSecondsRealtime, or anything else for one frame.
        private static void Advance(Coroutine co)
        {
            co.frame = Time.frameCount;
            try
            {
                if (!co.routine.MoveNext())
                {
                    co.routine = null;
                    return;
                }
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine($"Coroutine of {co.owner.GetType().Name} failed: {ex}");
                co.routine = null;
                return;
            }
            // Any other yielded value, a Coroutine included, resumes one frame later here; Unity
            // waits for a yielded Coroutine to finish.
            co.until = co.routine.Current is WaitForSecondsRealtime r ? Time.unscaledTime + r.seconds : 0f;
        }
    }
}
