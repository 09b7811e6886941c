// Stand-in for DOTween's DG.Tweening.Tween, Tweener and Sequence (library not included): a tween plays on the
// engine loop's clock, reads its start value when it starts and moves its target to the end value.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace DG.Tweening
{
    public abstract class Tween
    {
        internal object target;
        internal float duration;
        internal int loops = 1;
        internal LoopType loopType = LoopType.Restart;
        internal Ease ease = Ease.OutQuad;
        internal TweenCallback onComplete;
        internal GameObject link;
        internal bool hasLink;
        internal bool active = true;
        internal bool isSequenced;
        internal bool started;
        internal bool completed;
        private float position;

        private int LoopCount => loops == 0 ? 1 : loops;

        /// <summary>Length of the tween with all its loops; an endless tween counts one loop.</summary>
        internal float FullDuration => duration * Math.Max(1, LoopCount);

        internal virtual bool Targets(object obj) => target != null && ReferenceEquals(target, obj);

        /// <summary>True when the tween's target or linked object was destroyed.</summary>
        internal bool Orphaned =>
            (target is UnityEngine.Object o && o == null) || (hasLink && link == null);

        internal abstract void Begin();
        internal abstract void Render(float progress, int loop);

        /// <summary>Advances a root tween on the loop's clock; it is killed once it completes.</summary>
        internal void Advance(float deltaTime)
        {
            if (Orphaned) { active = false; return; }
            position += deltaTime;
            Goto(position);
            if (completed) active = false;
        }

        /// <summary>Puts the tween at the given time from its start (negative: before it starts).</summary>
        internal void Goto(float time)
        {
            if (time < 0f)
            {
                if (started) Render(0f, 0);
                completed = false;
                return;
            }
            if (!started) { started = true; Begin(); }
            int count = LoopCount;
            bool finished = count > 0 && time >= duration * count;
            int loop;
            float p;
            if (finished) { loop = count - 1; p = 1f; }
            else if (duration <= 0f) { loop = 0; p = 1f; }
            else { loop = (int)(time / duration); p = time / duration - loop; }
            if (loopType == LoopType.Yoyo && loop % 2 == 1) p = 1f - p;
            Render(p, loop);
            if (!finished) { completed = false; return; }
            if (completed) return;
            completed = true;
            Run(onComplete);
        }

        internal void Kill(bool complete)
        {
            if (!active) return;
            if (complete && !completed) Goto(duration * Math.Max(1, LoopCount));
            active = false;
        }

        internal static void Run(TweenCallback callback)
        {
            if (callback == null) return;
            try { callback(); } catch (Exception e) { Debug.LogException(e); }
        }
    }

    public sealed class Tweener : Tween
    {
        private readonly Action begin;
        private readonly Action<float> apply;

        internal Tweener(object target, float duration, Action begin, Action<float> apply)
        {
            this.target = target;
            this.duration = duration;
            this.begin = begin;
            this.apply = apply;
            DOTween.Add(this);
        }

        internal override void Begin() => begin();
        internal override void Render(float progress, int loop) => apply(EaseCurve.Evaluate(ease, progress));
    }

    public sealed class Sequence : Tween
    {
        private readonly List<(Tween tween, float at)> parts = new List<(Tween, float)>();
        private float lastInsert;
        private float lastPos;
        private int lastLoop;

        internal Sequence()
        {
            ease = Ease.Linear;
            DOTween.Add(this);
        }

        internal override bool Targets(object obj)
        {
            if (base.Targets(obj)) return true;
            foreach (var part in parts) if (part.tween.Targets(obj)) return true;
            return false;
        }

        internal void Place(float at, Tween tween)
        {
            if (tween == null) return;
            tween.isSequenced = true;
            parts.Add((tween, at));
            lastInsert = at;
            duration = Math.Max(duration, at + tween.FullDuration);
        }

        internal void PlaceAfter(Tween tween) => Place(duration, tween);
        internal void PlaceWith(Tween tween) => Place(lastInsert, tween);

        internal override void Begin() { }

        internal override void Render(float progress, int loop)
        {
            float now = EaseCurve.Evaluate(ease, progress) * duration;
            if (loop != lastLoop)
            {
                // Finish the loop just left, then start the next one from its beginning (or turn back for Yoyo).
                float edge = loopType == LoopType.Yoyo && lastLoop % 2 == 1 ? 0f : duration;
                Move(lastPos, edge);
                if (loopType == LoopType.Restart) { Move(duration, 0f); edge = 0f; }
                lastPos = edge;
                lastLoop = loop;
            }
            Move(lastPos, now);
            lastPos = now;
        }

        /// <summary>Plays the parts whose span meets the stretch from..to, in time order (reverse order going back).</summary>
        private void Move(float from, float to)
        {
            if (to >= from)
            {
                for (int i = 0; i < parts.Count; i++)
                {
                    var (t, at) = parts[i];
                    if (at <= to && at + t.FullDuration >= from) Play(t, to - at);
                }
            }
            else
            {
                for (int i = parts.Count - 1; i >= 0; i--)
                {
                    var (t, at) = parts[i];
                    if (at <= from && at + t.FullDuration >= to) Play(t, to - at);
                }
            }
        }

        private static void Play(Tween part, float time)
        {
            if (!part.active || part.Orphaned) return;
            part.Goto(time);
        }
    }
}
