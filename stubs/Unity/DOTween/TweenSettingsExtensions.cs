// Stand-in for DOTween's DG.Tweening.TweenSettingsExtensions (library not included): the chainable settings
// and sequence building calls src uses.
using UnityEngine;

namespace DG.Tweening
{
    public static class TweenSettingsExtensions
    {
        public static T SetEase<T>(this T t, Ease ease) where T : Tween
        {
            if (t != null) t.ease = ease;
            return t;
        }

        /// <summary>-1 loops forever; Restart replays from the start, Yoyo plays back and forth.</summary>
        public static T SetLoops<T>(this T t, int loops, LoopType loopType = LoopType.Restart) where T : Tween
        {
            if (t == null || t.started) return t;
            t.loops = loops;
            t.loopType = loopType;
            return t;
        }

        /// <summary>Kills the tween silently once the given object is destroyed.</summary>
        public static T SetLink<T>(this T t, GameObject gameObject) where T : Tween
        {
            if (t == null) return t;
            t.link = gameObject;
            t.hasLink = true;
            return t;
        }

        /// <summary>Sets the object that DOTween.Kill finds the tween by.</summary>
        public static T SetTarget<T>(this T t, object target) where T : Tween
        {
            if (t != null) t.target = target;
            return t;
        }

        public static T OnComplete<T>(this T t, TweenCallback action) where T : Tween
        {
            if (t != null) t.onComplete = action;
            return t;
        }

        public static Sequence Append(this Sequence s, Tween t)
        {
            if (s != null && !s.started) s.PlaceAfter(t);
            return s;
        }

        public static Sequence Join(this Sequence s, Tween t)
        {
            if (s != null && !s.started) s.PlaceWith(t);
            return s;
        }
    }
}
