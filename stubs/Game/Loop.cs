// Stand-in for Unity's player loop (not Unity): EngineLoop ticks one frame at a fixed step of game time (unscaled time is the real clock, as in Unity); Time, coroutines and yield instructions.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public static class Time
    {
        public const float Step = 1f / 30f;
        public static float time { get; internal set; }
        static readonly System.Diagnostics.Stopwatch clock = System.Diagnostics.Stopwatch.StartNew();
        internal static float lastFrame;
        public static float realtimeSinceStartup => (float)clock.Elapsed.TotalSeconds;
        public static int frameCount { get; internal set; }
        public static float deltaTime => Step;
        public static float smoothDeltaTime => Step;
        public static float unscaledDeltaTime { get; internal set; } = Step;
    }

    /// <summary>The host's frame loop; the example and the tests call it, the mod never does.</summary>
    public static class EngineLoop
    {
        /// <summary>One frame: Start for new behaviours, Update, coroutines, LateUpdate, triggers, destroys due, then time moves on by Time.Step.</summary>
        public static void Tick()
        {
            var behaviours = Object.Live<MonoBehaviour>().ToList();
            foreach (MonoBehaviour b in behaviours)
                if (b && !b.started && b.awoken && b.isActiveAndEnabled) { b.started = true; Component.Send(b, "Start"); }
            foreach (MonoBehaviour b in behaviours)
                if (b && b.started && b.isActiveAndEnabled) Component.Send(b, "Update");
            // As in Unity, a coroutine ends with its behaviour or when its object is deactivated.
            Coroutine.running.RemoveAll(co => co.done || !co.owner || !co.owner.gameObject.activeInHierarchy);
            foreach (Coroutine co in Coroutine.running.ToList())
                if (!co.done && co.frame != Time.frameCount && co.Ready()) co.Step();
            Coroutine.running.RemoveAll(co => co.done);
            foreach (MonoBehaviour b in behaviours)
                if (b && b.started && b.isActiveAndEnabled) Component.Send(b, "LateUpdate");
            Physics.DispatchTriggers();
            Input.down.Clear();
            var due = Object.pendingDestroy.Where(p => p.at <= Time.time).ToList();
            Object.pendingDestroy.RemoveAll(p => p.at <= Time.time);
            foreach (var p in due) p.obj.DestroyNow();
            Object.all.RemoveAll(o => o.destroyed);
            Object.assets.RemoveAll(w => !w.TryGetTarget(out Object o) || o.destroyed);
            Time.frameCount++;
            Time.time += Time.Step;
            Time.unscaledDeltaTime = Time.realtimeSinceStartup - Time.lastFrame;
            Time.lastFrame = Time.realtimeSinceStartup;
        }

        /// <summary>Ticks frames for the given seconds of game time.</summary>
        public static void Run(float seconds)
        {
            for (float t = 0f; t < seconds; t += Time.Step) Tick();
        }
    }

    public class YieldInstruction { }
    public class Coroutine : YieldInstruction
    {
        internal static List<Coroutine> running = new List<Coroutine>();
        internal readonly MonoBehaviour owner;
        readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        object waitFor;
        float until;
        internal bool done;
        internal int frame; // the frame of its last step: a routine started in this frame's Update goes on in the next

        internal Coroutine(MonoBehaviour owner, IEnumerator routine) { this.owner = owner; stack.Push(routine); }

        internal bool Ready()
        {
            switch (waitFor)
            {
                case WaitForSeconds w: return Time.time >= until;
                case WaitForSecondsRealtime w: return Time.realtimeSinceStartup >= until;
                case AsyncOperation op: return op.isDone;
                case Coroutine c: return c.done;
                default: return true;
            }
        }

        // Runs to the next yield; false once the routine has ended or thrown.
        internal bool Step()
        {
            frame = Time.frameCount;
            while (stack.Count > 0)
            {
                IEnumerator top = stack.Peek();
                bool moved;
                try { moved = top.MoveNext(); }
                catch (Exception e) { Console.Error.WriteLine(e); done = true; return false; }
                if (!moved) { stack.Pop(); continue; }
                waitFor = top.Current;
                if (waitFor is IEnumerator nested) { stack.Push(nested); continue; }
                if (waitFor is WaitForSeconds ws) until = Time.time + ws.seconds;
                if (waitFor is WaitForSecondsRealtime wr) until = Time.realtimeSinceStartup + wr.seconds;
                return true;
            }
            done = true;
            return false;
        }
    }

    public class WaitForSeconds : YieldInstruction
    {
        internal float seconds;
        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }

    public class WaitForSecondsRealtime : YieldInstruction
    {
        internal float seconds;
        public WaitForSecondsRealtime(float seconds) { this.seconds = seconds; }
    }

    /// <summary>Scene unloads and asset unloads here finish at once, so the operation is done when it is returned.</summary>
    public class AsyncOperation : YieldInstruction
    {
        public bool isDone => true;
    }
}
