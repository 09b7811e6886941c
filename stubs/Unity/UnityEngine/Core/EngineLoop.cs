// Stand-in for the Unity engine's player loop and Time (engine not rebuilt): a start program or a test
// drives it frame by frame (Step) or for a span of time (Run, RunUntil); everything the game's scripts
// see of time comes from this loop.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;

namespace UnityEngine
{
    public static class Time
    {
        public static float deltaTime { get; internal set; }
        public static float unscaledDeltaTime { get; internal set; }
        public static float time { get; internal set; }
        public static float unscaledTime { get; internal set; }
        public static float realtimeSinceStartup => unscaledTime;
        public static double realtimeSinceStartupAsDouble => unscaledTime;
        public static float timeSinceLevelLoad => time - EngineLoop.LevelLoadTime;
        public static float timeScale { get; set; } = 1f;
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static int frameCount { get; internal set; }
    }

    public static class EngineLoop
    {
        public const float DefaultFrame = 1f / 60f;
        private static readonly ConcurrentQueue<Action> Posted = new ConcurrentQueue<Action>();
        private static readonly List<(Object target, float at)> Doomed = new List<(Object, float)>();
        private static readonly LoopContext Context = new LoopContext();
        internal static float LevelLoadTime;
        internal static int RequestsInFlight;
        private static Thread loopThread;

        /// <summary>Raised once a frame after Update and the coroutines, before LateUpdate (tweens run here).</summary>
        public static event Action Frame;

        /// <summary>True once Application.Quit was called.</summary>
        public static bool QuitRequested { get; private set; }

        /// <summary>Queues work for the loop thread; safe from any thread.</summary>
        public static void Post(Action action) => Posted.Enqueue(action);

        public static void Step(float deltaTime = DefaultFrame)
        {
            loopThread = Thread.CurrentThread;
            if (SynchronizationContext.Current != Context) SynchronizationContext.SetSynchronizationContext(Context);
            Time.frameCount++;
            Time.unscaledDeltaTime = deltaTime;
            Time.unscaledTime += deltaTime;
            Time.deltaTime = deltaTime * Time.timeScale;
            Time.time += Time.deltaTime;

            SceneManagement.SceneManager.LoadPending();
            for (int n = Posted.Count; n > 0 && Posted.TryDequeue(out var action); n--)
            {
                try { action(); } catch (Exception e) { Debug.LogException(e); }
            }
            Lifecycle.StartPending();
            Lifecycle.Broadcast("Update");
            Coroutines.Tick(false);
            Invokes.Tick();
            try { Frame?.Invoke(); } catch (Exception e) { Debug.LogException(e); }
            Lifecycle.Broadcast("LateUpdate");
            Coroutines.Tick(true);
            foreach (var d in Doomed.ToArray())
            {
                if (d.at > Time.time) continue;
                Doomed.Remove(d);
                Object.DestroyNow(d.target);
            }
        }

        public static void Run(float seconds, float deltaTime = DefaultFrame)
        {
            for (float t = 0f; t < seconds && !QuitRequested; t += deltaTime) Step(deltaTime);
        }

        /// <summary>Steps frames until the condition holds or the span (loop seconds) runs out; waits on real
        /// time too, so that network answers arriving on other threads are seen.</summary>
        public static bool RunUntil(Func<bool> condition, float maxSeconds, float deltaTime = DefaultFrame)
        {
            var started = DateTime.UtcNow;
            for (float t = 0f; t < maxSeconds; t += deltaTime)
            {
                if (condition()) return true;
                Step(deltaTime);
                // While a web request is out, the clock keeps pace with real time, so that an answer is not
                // outrun by the game's own timers; otherwise frames run as fast as they can.
                if (Volatile.Read(ref RequestsInFlight) > 0) Thread.Sleep(Math.Max(1, (int)(deltaTime * 1000f)));
                else if (Posted.IsEmpty && (DateTime.UtcNow - started).TotalSeconds < maxSeconds) Thread.Sleep(1);
            }
            return condition();
        }

        // A device suspends an app soon after it leaves the screen, and the system then drops its connections:
        // an app away for longer than this comes back with its sockets closed.
        private const float SuspendedAfterSeconds = 5;
        private static float? pausedAt;

        /// <summary>Tells every running script that the application was paused or resumed, as the engine does.</summary>
        public static void SetPaused(bool paused)
        {
            if (!paused && Time.unscaledTime - pausedAt > SuspendedAfterSeconds) NativeWebSocket.WebSocket.DropAll();
            pausedAt = paused ? pausedAt ?? Time.unscaledTime : null;
            Lifecycle.Broadcast("OnApplicationFocus", !paused);
            Lifecycle.Broadcast("OnApplicationPause", paused);
        }

        internal static void Quit()
        {
            if (QuitRequested) return;
            QuitRequested = true;
            Lifecycle.Broadcast("OnApplicationQuit");
        }

        internal static void ScheduleDestroy(Object target, float delay)
        {
            Doomed.Add((target, Time.time + delay));
        }

        private sealed class LoopContext : SynchronizationContext
        {
            public override void Post(SendOrPostCallback d, object state) => Posted.Enqueue(() => d(state));

            public override void Send(SendOrPostCallback d, object state)
            {
                if (Thread.CurrentThread == loopThread) { d(state); return; }
                using (var done = new ManualResetEventSlim())
                {
                    Posted.Enqueue(() => { try { d(state); } finally { done.Set(); } });
                    done.Wait();
                }
            }

            public override SynchronizationContext CreateCopy() => this;
        }
    }
}
