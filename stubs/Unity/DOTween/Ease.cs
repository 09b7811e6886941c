// Stand-in for DOTween's DG.Tweening.Ease, LoopType, RotateMode and callback delegates (library not included): easing curves src uses.
using System;

namespace DG.Tweening
{
    public delegate void TweenCallback();
    public delegate T DOGetter<out T>();
    public delegate void DOSetter<in T>(T pNewValue);

    public enum Ease { Linear, InOutSine, InQuad, OutQuad, OutCubic, InBack, OutBack }

    public enum LoopType { Restart, Yoyo }

    public enum RotateMode { Fast, LocalAxisAdd }

    internal static class EaseCurve
    {
        private const float Back = 1.70158f;

        /// <summary>Maps linear progress t (0..1) to eased progress; unknown values run linear.</summary>
        internal static float Evaluate(Ease ease, float t)
        {
            switch (ease)
            {
                case Ease.InOutSine: return (float)(1.0 - Math.Cos(Math.PI * t)) / 2f;
                case Ease.InQuad: return t * t;
                case Ease.OutQuad: return t * (2f - t);
                case Ease.OutCubic: { float u = 1f - t; return 1f - u * u * u; }
                case Ease.InBack: return t * t * ((Back + 1f) * t - Back);
                case Ease.OutBack: { float u = t - 1f; return 1f + u * u * ((Back + 1f) * u + Back); }
                default: return t;
            }
        }
    }
}
