// Stand-in for DOTween's easing (DG.Tweening): the standard easing equations (Penner's), with DOTween's overshoot for Back,
// amplitude and period for Elastic, flash count and power for Flash, and AnimationCurve eases.
using System;
using UnityEngine;

namespace DG.Tweening
{
    internal static class EaseManager
    {
        const float HalfPi = (float)(Math.PI * 0.5);
        const float TwoPi = (float)(Math.PI * 2.0);

        /// <summary>The eased progress (0 at the start, 1 at the end, may overshoot) at <paramref name="time"/> of <paramref name="duration"/>.
        /// As in DOTween, an Elastic period is in the same unit as the duration (0 means 30% of it).</summary>
        internal static float Evaluate(Ease ease, AnimationCurve curve, float time, float duration, float overshootOrAmplitude, float period)
        {
            if (duration <= 0f) return 1f;
            float t = time / duration;
            if (t < 0f) t = 0f; else if (t > 1f) t = 1f;
            float s = overshootOrAmplitude;
            switch (ease)
            {
                case Ease.Linear: return t;
                case Ease.InSine: return 1f - (float)Math.Cos(t * HalfPi);
                case Ease.OutSine: return (float)Math.Sin(t * HalfPi);
                case Ease.InOutSine: return -0.5f * ((float)Math.Cos(Math.PI * t) - 1f);
                case Ease.InQuad: return t * t;
                case Ease.Unset:
                case Ease.OutQuad: return t * (2f - t);
                case Ease.InOutQuad: return t < 0.5f ? 2f * t * t : 1f - 2f * (1f - t) * (1f - t);
                case Ease.InCubic: return t * t * t;
                case Ease.OutCubic: { float u = t - 1f; return u * u * u + 1f; }
                case Ease.InOutCubic: return t < 0.5f ? 4f * t * t * t : 1f + 4f * (t - 1f) * (t - 1f) * (t - 1f);
                case Ease.InQuart: return t * t * t * t;
                case Ease.OutQuart: { float u = t - 1f; return 1f - u * u * u * u; }
                case Ease.InOutQuart: { if (t < 0.5f) return 8f * t * t * t * t; float u = t - 1f; return 1f - 8f * u * u * u * u; }
                case Ease.InQuint: return t * t * t * t * t;
                case Ease.OutQuint: { float u = t - 1f; return u * u * u * u * u + 1f; }
                case Ease.InOutQuint: { if (t < 0.5f) return 16f * t * t * t * t * t; float u = t - 1f; return 1f + 16f * u * u * u * u * u; }
                case Ease.InExpo: return t <= 0f ? 0f : (float)Math.Pow(2, 10 * (t - 1f));
                case Ease.OutExpo: return t >= 1f ? 1f : 1f - (float)Math.Pow(2, -10 * t);
                case Ease.InOutExpo:
                    if (t <= 0f) return 0f;
                    if (t >= 1f) return 1f;
                    return t < 0.5f ? 0.5f * (float)Math.Pow(2, 20 * t - 10) : 1f - 0.5f * (float)Math.Pow(2, -20 * t + 10);
                case Ease.InCirc: return 1f - (float)Math.Sqrt(1f - t * t);
                case Ease.OutCirc: { float u = t - 1f; return (float)Math.Sqrt(1f - u * u); }
                case Ease.InOutCirc:
                    if (t < 0.5f) return 0.5f * (1f - (float)Math.Sqrt(1f - 4f * t * t));
                    { float u = 2f * t - 2f; return 0.5f * ((float)Math.Sqrt(1f - u * u) + 1f); }
                case Ease.InElastic: return InElastic(t, duration, s, period);
                case Ease.OutElastic: return OutElastic(t, duration, s, period);
                case Ease.InOutElastic: return InOutElastic(t, duration, s, period);
                case Ease.InBack: return t * t * ((s + 1f) * t - s);
                case Ease.OutBack: { float u = t - 1f; return u * u * ((s + 1f) * u + s) + 1f; }
                case Ease.InOutBack:
                    {
                        float s2 = s * 1.525f, x = 2f * t;
                        if (x < 1f) return 0.5f * (x * x * ((s2 + 1f) * x - s2));
                        x -= 2f;
                        return 0.5f * (x * x * ((s2 + 1f) * x + s2) + 2f);
                    }
                case Ease.InBounce: return 1f - OutBounce(1f - t);
                case Ease.OutBounce: return OutBounce(t);
                case Ease.InOutBounce: return t < 0.5f ? (1f - OutBounce(1f - 2f * t)) * 0.5f : OutBounce(2f * t - 1f) * 0.5f + 0.5f;
                case Ease.Flash: return Flash(t, s, period, 0);
                case Ease.InFlash: return Flash(t, s, period, 1);
                case Ease.OutFlash: return Flash(t, s, period, 2);
                case Ease.InOutFlash: return Flash(t, s, period, 3);
                case Ease.INTERNAL_Zero: return 1f;
                // A custom ease here is an AnimationCurve, sampled from 0 to the time of its last
                // key, where DOTween's EaseManager.Evaluate takes an EaseFunction delegate for
                // custom eases.
                case Ease.INTERNAL_Custom: return EvaluateCurve(curve, t);
                default: return t * (2f - t);
            }
        }

        static float EvaluateCurve(AnimationCurve curve, float t)
        {
            if (curve == null || curve.length == 0) return t;
            float last = curve.keys[curve.length - 1].time;
            return curve.Evaluate(t * last);
        }

        // Elastic: amplitude below 1 is raised to 1; the phase makes the curve start at 0 and end at 1.
        static void ElasticParams(float duration, float defaultPeriod, ref float amplitude, float period, out float p, out float phase)
        {
            p = period > 0f ? period / duration : defaultPeriod;
            if (amplitude < 1f) { amplitude = 1f; phase = p / 4f; }
            else phase = p / TwoPi * (float)Math.Asin(1f / amplitude);
        }

        static float InElastic(float t, float duration, float a, float period)
        {
            if (t <= 0f) return 0f;
            if (t >= 1f) return 1f;
            ElasticParams(duration, 0.3f, ref a, period, out float p, out float phase);
            float u = t - 1f;
            return -(a * (float)Math.Pow(2, 10 * u) * (float)Math.Sin((u - phase) * TwoPi / p));
        }

        static float OutElastic(float t, float duration, float a, float period)
        {
            if (t <= 0f) return 0f;
            if (t >= 1f) return 1f;
            ElasticParams(duration, 0.3f, ref a, period, out float p, out float phase);
            return a * (float)Math.Pow(2, -10 * t) * (float)Math.Sin((t - phase) * TwoPi / p) + 1f;
        }

        static float InOutElastic(float t, float duration, float a, float period)
        {
            if (t <= 0f) return 0f;
            if (t >= 1f) return 1f;
            ElasticParams(duration, 0.45f, ref a, period, out float p, out float phase);
            float u = 2f * t - 1f;
            if (u < 0f) return -0.5f * (a * (float)Math.Pow(2, 10 * u) * (float)Math.Sin((u - phase) * TwoPi / p));
            return a * (float)Math.Pow(2, -10 * u) * (float)Math.Sin((u - phase) * TwoPi / p) * 0.5f + 1f;
        }

        static float OutBounce(float t)
        {
            const float n = 7.5625f, d = 2.75f;
            if (t < 1f / d) return n * t * t;
            if (t < 2f / d) { t -= 1.5f / d; return n * t * t + 0.75f; }
            if (t < 2.5f / d) { t -= 2.25f / d; return n * t * t + 0.9375f; }
            t -= 2.625f / d;
            return n * t * t + 0.984375f;
        }

        /// <summary>Flash eases: the value goes to the end and back <paramref name="flashes"/> times (an even count ends on the start,
        /// an odd one on the end); <paramref name="power"/> in [-1, 1] makes the flashes fade out (positive) or grow (negative).</summary>
        static float Flash(float t, float flashes, float power, int shape)
        {
            int count = Math.Max(1, (int)Math.Round(flashes));
            if (t >= 1f) return count % 2 == 0 ? 0f : 1f;
            float scaled = t * count;
            int step = Math.Min(count - 1, (int)scaled);
            float local = scaled - step;
            float f;
            switch (shape)
            {
                case 1: f = local * local; break;
                case 2: f = local * (2f - local); break;
                case 3: f = local < 0.5f ? 2f * local * local : 1f - 2f * (1f - local) * (1f - local); break;
                default: f = local; break;
            }
            float v = step % 2 == 0 ? f : 1f - f;
            if (power > 0f) v *= 1f - Math.Min(1f, power) * step / count;
            else if (power < 0f) v *= 1f - Math.Min(1f, -power) * (count - 1 - step) / count;
            return v;
        }
    }
}
