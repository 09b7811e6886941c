// Stand-in for DOTween's DO* shortcut extensions (library not included): the Transform, RectTransform, Graphic
// (Image, TMP_Text) and CanvasGroup tweens src uses, plus DOKill on any component.
using System;
using UnityEngine;
using UnityEngine.UI;

namespace DG.Tweening
{
    public static class ShortcutExtensions
    {
        private static readonly System.Random Dice = new System.Random();

        /// <summary>Builds a tween that reads its start value when it starts and sets value(start, easedProgress).</summary>
        private static Tweener Make<T>(object target, float duration, Func<T> get, Action<T> set, Func<T, float, T> value)
        {
            T start = default;
            return new Tweener(target, duration, () => start = get(), t => set(value(start, t)));
        }

        private static Tweener MakeTo(object target, float duration, Func<Vector3> get, Action<Vector3> set, Vector3 end) =>
            Make(target, duration, get, set, (s, t) => Vector3.LerpUnclamped(s, end, t));

        private static Color LerpColor(Color a, Color b, float t) =>
            new Color(a.r + (b.r - a.r) * t, a.g + (b.g - a.g) * t, a.b + (b.b - a.b) * t, a.a + (b.a - a.a) * t);

        /// <summary>Damped back-and-forth offset (0 at both ends); elasticity scales the swings past the start.
        /// Punches and shakes run on linear time so the oscillation keeps its rhythm.</summary>
        private static float Punch(float t, int vibrato, float elasticity)
        {
            if (t <= 0f || t >= 1f) return 0f;
            float wave = Mathf.Sin(t * Mathf.PI * Math.Max(1, vibrato));
            if (wave < 0f) wave *= elasticity;
            return wave * (1f - t);
        }

        public static int DOKill(this Component target, bool complete = false) => DOTween.Kill(target, complete);

        // ---- Transform ----
        public static Tweener DOScale(this Transform target, Vector3 endValue, float duration) =>
            MakeTo(target, duration, () => target.localScale, v => target.localScale = v, endValue);

        public static Tweener DOScale(this Transform target, float endValue, float duration) =>
            DOScale(target, new Vector3(endValue, endValue, endValue), duration);

        public static Tweener DOScaleX(this Transform target, float endValue, float duration) =>
            Make(target, duration, () => target.localScale.x,
                x => { var s = target.localScale; s.x = x; target.localScale = s; },
                (s, t) => Mathf.LerpUnclamped(s, endValue, t));

        public static Tweener DOLocalMove(this Transform target, Vector3 endValue, float duration) =>
            MakeTo(target, duration, () => target.localPosition, v => target.localPosition = v, endValue);

        /// <summary>Turns each world euler angle the short way to the end value.</summary>
        public static Tweener DORotate(this Transform target, Vector3 endValue, float duration) =>
            Make(target, duration, () => target.eulerAngles, e => target.eulerAngles = e,
                (s, t) => TurnTowards(s, endValue, t));

        /// <summary>Fast: short way to the end angles; LocalAxisAdd: adds the given turn to the local rotation.</summary>
        public static Tweener DOLocalRotate(this Transform target, Vector3 endValue, float duration, RotateMode mode = RotateMode.Fast)
        {
            if (mode == RotateMode.LocalAxisAdd)
                return Make(target, duration, () => target.localRotation, q => target.localRotation = q,
                    (s, t) => s * Quaternion.Euler(endValue * t));
            return Make(target, duration, () => target.localEulerAngles, e => target.localEulerAngles = e,
                (s, t) => TurnTowards(s, endValue, t));
        }

        private static Vector3 TurnTowards(Vector3 s, Vector3 e, float t) => new Vector3(
            s.x + Mathf.DeltaAngle(s.x, e.x) * t, s.y + Mathf.DeltaAngle(s.y, e.y) * t, s.z + Mathf.DeltaAngle(s.z, e.z) * t);

        /// <summary>Bounces the scale by punch and back to where it started.</summary>
        public static Tweener DOPunchScale(this Transform target, Vector3 punch, float duration, int vibrato = 10, float elasticity = 1f)
        {
            elasticity = Mathf.Clamp01(elasticity);
            return Make(target, duration, () => target.localScale, v => target.localScale = v,
                (s, t) => s + punch * Punch(t, vibrato, elasticity)).SetEase(Ease.Linear);
        }

        /// <summary>Jolts the local position in the XY plane (vibrato jolts per second) and ends where it started.</summary>
        public static Tweener DOShakePosition(this Transform target, float duration, float strength = 1f, int vibrato = 10,
            float randomness = 90f, bool snapping = false, bool fadeOut = true)
        {
            int steps = Math.Max(1, (int)Math.Round(vibrato * duration));
            var offsets = new Vector3[steps];
            double angle = Dice.NextDouble() * 360.0;
            for (int i = 0; i < steps; i++)
            {
                double rad = angle * Math.PI / 180.0;
                offsets[i] = new Vector3((float)Math.Cos(rad), (float)Math.Sin(rad), 0f) * strength;
                angle += 180.0 + (Dice.NextDouble() - 0.5) * 2.0 * randomness;
            }
            return Make(target, duration, () => target.localPosition, v => target.localPosition = v, (s, t) =>
            {
                if (t <= 0f || t >= 1f) return s;
                var v = s + offsets[Math.Min(steps - 1, (int)(t * steps))] * (fadeOut ? 1f - t : 1f);
                return snapping ? new Vector3(Mathf.Round(v.x), Mathf.Round(v.y), Mathf.Round(v.z)) : v;
            }).SetEase(Ease.Linear);
        }

        // ---- RectTransform ----
        public static Tweener DOPunchAnchorPos(this RectTransform target, Vector2 punch, float duration, int vibrato = 10, float elasticity = 1f)
        {
            elasticity = Mathf.Clamp01(elasticity);
            return Make(target, duration, () => target.anchoredPosition, v => target.anchoredPosition = v,
                (s, t) => s + punch * Punch(t, vibrato, elasticity)).SetEase(Ease.Linear);
        }

        // ---- Graphic (Image, TMP_Text, ...) ----
        public static Tweener DOColor(this Graphic target, Color endValue, float duration) =>
            Make(target, duration, () => target.color, c => target.color = c, (s, t) => LerpColor(s, endValue, t));

        /// <summary>Moves the alpha only; the colour's RGB stays whatever it is at each step.</summary>
        public static Tweener DOFade(this Graphic target, float endValue, float duration) =>
            Make(target, duration, () => target.color.a,
                a => { var c = target.color; c.a = a; target.color = c; },
                (s, t) => Mathf.LerpUnclamped(s, endValue, t));

        // ---- CanvasGroup ----
        public static Tweener DOFade(this CanvasGroup target, float endValue, float duration) =>
            Make(target, duration, () => target.alpha, a => target.alpha = a, (s, t) => Mathf.LerpUnclamped(s, endValue, t));
    }
}
