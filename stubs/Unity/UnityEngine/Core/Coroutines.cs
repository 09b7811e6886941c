// Stand-in for Unity's coroutines, yield instructions and Invoke (engine not rebuilt): each coroutine
// resumes on the player loop when what it yielded (a frame, seconds, a condition, another coroutine,
// an AsyncOperation) is done.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class YieldInstruction { }

    public sealed class Coroutine : YieldInstruction
    {
        internal MonoBehaviour owner;
        internal readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        internal object waitingOn;
        internal int resumeFrame;
        internal float resumeTime;
        internal bool done;
    }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;
        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }

    public sealed class WaitForEndOfFrame : YieldInstruction { }
    public sealed class WaitForFixedUpdate : YieldInstruction { }

    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object Current => null;
        public bool MoveNext() => keepWaiting;
        public virtual void Reset() { }
    }

    public class WaitForSecondsRealtime : CustomYieldInstruction
    {
        private readonly float until;
        /// <summary>
        /// The deadline is fixed when the object is built, and setting waitTime later does not move
        /// it. Unity starts counting when a coroutine first waits on it, so an instance made early
        /// waits its full time in Unity but may end at once here.
        /// </summary>
        public WaitForSecondsRealtime(float time) { waitTime = time; until = Time.realtimeSinceStartup + time; }
        public float waitTime { get; set; }
        public override bool keepWaiting => Time.realtimeSinceStartup < until;
    }

    public sealed class WaitUntil : CustomYieldInstruction
    {
        private readonly Func<bool> predicate;
        public WaitUntil(Func<bool> predicate) { this.predicate = predicate; }
        public override bool keepWaiting => !predicate();
    }

    public sealed class WaitWhile : CustomYieldInstruction
    {
        private readonly Func<bool> predicate;
        public WaitWhile(Func<bool> predicate) { this.predicate = predicate; }
        public override bool keepWaiting => predicate();
    }

    public class AsyncOperation : YieldInstruction
    {
        private Action<AsyncOperation> completedHandlers;
        public bool isDone { get; private set; }
        /// <summary>
        /// Progress is only 0 or 1 here, while Unity reports values in between, and a scene load
        /// held back by allowSceneActivation stops at 0.9.
        /// </summary>
        public float progress => isDone ? 1f : 0f;
        public bool allowSceneActivation { get; set; } = true;
        public int priority { get; set; }

        public event Action<AsyncOperation> completed
        {
            add { if (isDone) value(this); else completedHandlers += value; }
            remove => completedHandlers -= value;
        }

        internal void Complete()
        {
            if (isDone) return;
            isDone = true;
            completedHandlers?.Invoke(this);
        }
    }

    internal static class Coroutines
    {
        private static readonly List<Coroutine> Running = new List<Coroutine>();

        internal static Coroutine Start(MonoBehaviour owner, IEnumerator routine)
        {
            var co = new Coroutine { owner = owner };
            co.stack.Push(routine);
            Running.Add(co);
            Advance(co);
            return co;
        }

        private static void Advance(Coroutine co)
        {
            while (!co.done)
            {
                var top = co.stack.Peek();
                bool moved;
                try { moved = top.MoveNext(); }
                catch (Exception e) { Debug.LogException(e); Finish(co); return; }
                if (co.done) return; // the coroutine stopped itself (StopCoroutine / StopAllCoroutines from its own body)
                if (!moved)
                {
                    co.stack.Pop();
                    if (co.stack.Count == 0) Finish(co);
                    continue;
                }
                object yielded = top.Current;
                if (yielded is IEnumerator nested && !(yielded is CustomYieldInstruction))
                {
                    co.stack.Push(nested);
                    continue;
                }
                co.waitingOn = yielded;
                co.resumeFrame = Time.frameCount + 1;
                if (yielded is WaitForSeconds w) co.resumeTime = Time.time + w.seconds;
                return;
            }
        }

        private static bool Ready(Coroutine co, bool endOfFrame)
        {
            switch (co.waitingOn)
            {
                case WaitForEndOfFrame _: return endOfFrame;
                case WaitForSeconds _: return !endOfFrame && Time.time >= co.resumeTime;
                case CustomYieldInstruction c: return !endOfFrame && !c.keepWaiting;
                case Coroutine other: return !endOfFrame && other.done;
                case AsyncOperation op: return !endOfFrame && op.isDone;
                default: return !endOfFrame && Time.frameCount >= co.resumeFrame;
            }
        }

        internal static void Tick(bool endOfFrame)
        {
            foreach (var co in Running.ToArray())
            {
                if (co.done) continue;
                if (co.owner.destroyed || !co.owner.gameObject.activeInHierarchy) { Finish(co); continue; }
                if (Ready(co, endOfFrame)) Advance(co);
            }
        }

        private static void Finish(Coroutine co)
        {
            co.done = true;
            co.stack.Clear();
            Running.Remove(co);
        }

        internal static void Stop(MonoBehaviour owner, Coroutine co)
        {
            if (co != null && co.owner == owner) Finish(co);
        }

        internal static void Stop(MonoBehaviour owner, IEnumerator routine)
        {
            foreach (var co in Running.ToArray())
                if (co.owner == owner && co.stack.Count > 0 && co.stack.ToArray()[co.stack.Count - 1] == routine) Finish(co);
        }

        internal static void StopAll(MonoBehaviour owner)
        {
            foreach (var co in Running.ToArray())
                if (co.owner == owner) Finish(co);
        }

        internal static void Clear() => Running.Clear();
    }

    internal static class Invokes
    {
        private sealed class Entry { public MonoBehaviour Owner; public string Method; public float At; public float Repeat; }
        private static readonly List<Entry> Pending = new List<Entry>();

        internal static void Add(MonoBehaviour owner, string method, float delay, float repeat) =>
            Pending.Add(new Entry { Owner = owner, Method = method, At = Time.time + delay, Repeat = repeat });

        internal static void Cancel(MonoBehaviour owner, string method) =>
            Pending.RemoveAll(e => e.Owner == owner && (method == null || e.Method == method));

        internal static bool IsInvoking(MonoBehaviour owner, string method) =>
            Pending.Exists(e => e.Owner == owner && (method == null || e.Method == method));

        internal static void Tick()
        {
            foreach (var e in Pending.ToArray())
            {
                if (e.Owner.destroyed) { Pending.Remove(e); continue; }
                if (Time.time < e.At || !Pending.Contains(e)) continue;
                if (e.Repeat > 0f) e.At += e.Repeat; else Pending.Remove(e);
                Lifecycle.Call(e.Owner, e.Method);
            }
        }

        internal static void Clear() => Pending.Clear();
    }
}
