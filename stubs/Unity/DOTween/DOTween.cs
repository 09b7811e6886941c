// Stand-in for DOTween's DG.Tweening.DOTween (library not included): creates sequences and generic tweens, kills
// tweens by target, and advances every running tween once a frame from the engine loop's Frame event.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace DG.Tweening
{
    public static class DOTween
    {
        private static readonly List<Tween> Running = new List<Tween>();
        private static bool hooked;

        public static Sequence Sequence() => new Sequence();

        public static Tweener To(DOGetter<Vector2> getter, DOSetter<Vector2> setter, Vector2 endValue, float duration)
        {
            Vector2 start = default;
            return new Tweener(null, duration, () => start = getter(),
                t => setter(Vector2.LerpUnclamped(start, endValue, t)));
        }

        /// <summary>Kills the running tweens (and sequences holding tweens) on the given target; returns how many.</summary>
        public static int Kill(object targetOrId, bool complete = false)
        {
            if (targetOrId == null) return 0;
            int killed = 0;
            foreach (var tween in Running.ToArray())
            {
                if (!tween.active || tween.isSequenced || !tween.Targets(targetOrId)) continue;
                tween.Kill(complete);
                killed++;
            }
            return killed;
        }

        internal static void Add(Tween tween)
        {
            if (!hooked)
            {
                hooked = true;
                EngineLoop.Frame += Tick;
            }
            Running.Add(tween);
        }

        private static void Tick()
        {
            float dt = Time.deltaTime;
            foreach (var tween in Running.ToArray())
            {
                if (!tween.active || tween.isSequenced) continue;
                try { tween.Advance(dt); }
                catch (Exception e)
                {
                    // Like DOTween's safe mode: a tween whose update throws is dropped, the loop goes on.
                    tween.active = false;
                    Debug.LogWarning("DOTween: tween killed after an error in its update: " + e.Message);
                }
            }
            Running.RemoveAll(t => !t.active || t.isSequenced);
        }
    }
}
