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
        public static float fixedDeltaTime { get; internal set; } = 0.02f;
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
        internal readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        internal object wait;
        internal float until;
        internal int frame;
        internal bool done => stack.Count == 0;
    }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;
        public WaitForSeconds(float seconds) => this.seconds = seconds;
    }

    public sealed class WaitForSecondsRealtime : YieldInstruction
    {
        internal readonly float seconds;
        public WaitForSecondsRealtime(float seconds) => this.seconds = seconds;
    }

    // Drives the scene in place of the engine; nothing is paced, a frame lasts as long as its work.
    public static class Frames
    {
        public static float FixedStep = 0.02f;
        private static double _clock, _fixedClock;
        private static readonly List<Coroutine> Running = new List<Coroutine>();

        public static void Step(float deltaTime)
        {
            _clock += deltaTime;
            Time.time = Time.unscaledTime = (float)_clock;
            Time.deltaTime = deltaTime;
            Time.fixedDeltaTime = FixedStep;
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
            foreach (Coroutine co in Running.ToArray())
            {
                if (co.owner == null) co.stack.Clear();
                else if (!co.done && co.frame != Time.frameCount && Due(co)) Advance(co);
            }
            Running.RemoveAll(co => co.done);
        }

        public static void Run(float seconds, float deltaTime = 0.02f)
        {
            double end = _clock + seconds;
            while (_clock < end - 1e-6) Step(deltaTime);
        }

        public static void Clear()
        {
            foreach (GameObject go in Scene.Objects.ToArray()) Object.Destroy(go);
            Running.Clear();
        }

        private static bool Live(MonoBehaviour b) => b != null && b.enabled && b.gameObject.activeInHierarchy;

        private static bool Due(Coroutine co)
        {
            if (co.wait is Coroutine inner) return inner.done;
            return (co.wait is WaitForSecondsRealtime ? Time.unscaledTime : Time.time) >= co.until;
        }

        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            var co = new Coroutine { owner = owner };
            co.stack.Push(routine);
            Advance(co);
            if (!co.done) Running.Add(co);
            return co;
        }

        // Runs the coroutine to its next wait; a nested enumerator runs inside it until it ends.
        private static void Advance(Coroutine co)
        {
            co.frame = Time.frameCount;
            while (!co.done)
            {
                IEnumerator e = co.stack.Peek();
                bool more;
                try
                {
                    more = e.MoveNext();
                }
                catch (Exception ex)
                {
                    Console.Error.WriteLine($"Coroutine of {co.owner.GetType().Name} failed: {ex}");
                    co.stack.Clear();
                    return;
                }
                if (!more)
                {
                    co.stack.Pop();
                    continue;
                }
                if (e.Current is IEnumerator nested)
                {
                    co.stack.Push(nested);
                    continue;
                }
                co.wait = e.Current;
                co.until = co.wait is WaitForSeconds s ? Time.time + s.seconds
                    : co.wait is WaitForSecondsRealtime r ? Time.unscaledTime + r.seconds : 0f;
                return;
            }
        }
    }
}
