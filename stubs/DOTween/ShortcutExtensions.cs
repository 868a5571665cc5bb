// Stand-in for DOTween's ShortcutExtensions (DG.Tweening): the DO... shortcuts for Transform, Camera and Material that the
// game calls, and DOKill/DOPause/DOPlay by target. Each shortcut is a tween of the property with the component as its target.
using System;
using DG.Tweening.Core;
using DG.Tweening.Plugins.Options;
using UnityEngine;

namespace DG.Tweening
{
    public static class ShortcutExtensions
    {
        // ── Helpers shared with the modules ──
        internal static TweenerCore<T1, T2, TOpt> Bind<T1, T2, TOpt>(TweenerCore<T1, T2, TOpt> t, UnityEngine.Object target) where TOpt : struct
        {
            t.target = target;
            t.safeTarget = target;
            return t;
        }

        internal static TweenerCore<Vector3, Vector3, VectorOptions> Vector3Tween(DOGetter<Vector3> getter, DOSetter<Vector3> setter, Vector3 endValue, float duration, UnityEngine.Object target, bool snapping, AxisConstraint axis = AxisConstraint.None)
        {
            var t = Bind(DOTween.ApplyTo(getter, setter, endValue, duration, Vector3Plugin.Instance), target);
            t.plugOptions.snapping = snapping;
            t.plugOptions.axisConstraint = axis;
            return t;
        }

        internal static TweenerCore<Vector2, Vector2, VectorOptions> Vector2Tween(DOGetter<Vector2> getter, DOSetter<Vector2> setter, Vector2 endValue, float duration, UnityEngine.Object target, bool snapping, AxisConstraint axis = AxisConstraint.None)
        {
            var t = Bind(DOTween.ApplyTo(getter, setter, endValue, duration, Vector2Plugin.Instance), target);
            t.plugOptions.snapping = snapping;
            t.plugOptions.axisConstraint = axis;
            return t;
        }

        internal static TweenerCore<float, float, FloatOptions> FloatTween(DOGetter<float> getter, DOSetter<float> setter, float endValue, float duration, UnityEngine.Object target) =>
            Bind(DOTween.ApplyTo(getter, setter, endValue, duration, FloatPlugin.Instance), target);

        internal static TweenerCore<Color, Color, ColorOptions> ColorTween(DOGetter<Color> getter, DOSetter<Color> setter, Color endValue, float duration, UnityEngine.Object target) =>
            Bind(DOTween.ApplyTo(getter, setter, endValue, duration, ColorPlugin.Instance), target);

        internal static TweenerCore<Color, Color, ColorOptions> AlphaTween(DOGetter<Color> getter, DOSetter<Color> setter, float endValue, float duration, UnityEngine.Object target)
        {
            var t = Bind(DOTween.ApplyTo(getter, setter, new Color(0f, 0f, 0f, endValue), duration, ColorPlugin.Instance), target);
            t.plugOptions.alphaOnly = true;
            return t;
        }

        internal static TweenerCore<Vector3, Vector3[], Vector3ArrayOptions> PathTween(DOGetter<Vector3> getter, DOSetter<Vector3> setter, Vector3[] offsets, float[] durations, float duration, UnityEngine.Object target, bool snapping)
        {
            var t = Bind(DOTween.ApplyTo(getter, setter, offsets, duration, Vector3ArrayPlugin.Instance), target);
            t.plugOptions.durations = durations;
            t.plugOptions.snapping = snapping;
            return t;
        }

        // ── Transform: position ──
        public static TweenerCore<Vector3, Vector3, VectorOptions> DOMove(this Transform target, Vector3 endValue, float duration, bool snapping = false) =>
            Vector3Tween(() => target.position, x => target.position = x, endValue, duration, target, snapping);

        public static TweenerCore<Vector3, Vector3, VectorOptions> DOMoveX(this Transform target, float endValue, float duration, bool snapping = false) =>
            Vector3Tween(() => target.position, x => target.position = x, new Vector3(endValue, 0f, 0f), duration, target, snapping, AxisConstraint.X);

        public static TweenerCore<Vector3, Vector3, VectorOptions> DOMoveY(this Transform target, float endValue, float duration, bool snapping = false) =>
            Vector3Tween(() => target.position, x => target.position = x, new Vector3(0f, endValue, 0f), duration, target, snapping, AxisConstraint.Y);

        public static TweenerCore<Vector3, Vector3, VectorOptions> DOLocalMove(this Transform target, Vector3 endValue, float duration, bool snapping = false) =>
            Vector3Tween(() => target.localPosition, x => target.localPosition = x, endValue, duration, target, snapping);

        public static TweenerCore<Vector3, Vector3, VectorOptions> DOLocalMoveY(this Transform target, float endValue, float duration, bool snapping = false) =>
            Vector3Tween(() => target.localPosition, x => target.localPosition = x, new Vector3(0f, endValue, 0f), duration, target, snapping, AxisConstraint.Y);

        // ── Transform: rotation ──
        public static TweenerCore<Quaternion, Vector3, QuaternionOptions> DORotate(this Transform target, Vector3 endValue, float duration, RotateMode mode = RotateMode.Fast)
        {
            var t = Bind(DOTween.ApplyTo(() => target.rotation, x => target.rotation = x, endValue, duration, QuaternionPlugin.Instance), target);
            t.plugOptions.rotateMode = mode;
            return t;
        }

        public static TweenerCore<Quaternion, Quaternion, NoOptions> DORotateQuaternion(this Transform target, Quaternion endValue, float duration) =>
            Bind(DOTween.ApplyTo(() => target.rotation, x => target.rotation = x, endValue, duration, PureQuaternionPlugin.Instance), target);

        public static TweenerCore<Quaternion, Vector3, QuaternionOptions> DOLocalRotate(this Transform target, Vector3 endValue, float duration, RotateMode mode = RotateMode.Fast)
        {
            var t = Bind(DOTween.ApplyTo(() => target.localRotation, x => target.localRotation = x, endValue, duration, QuaternionPlugin.Instance), target);
            t.plugOptions.rotateMode = mode;
            return t;
        }

        // ── Transform: scale ──
        public static TweenerCore<Vector3, Vector3, VectorOptions> DOScale(this Transform target, Vector3 endValue, float duration) =>
            Vector3Tween(() => target.localScale, x => target.localScale = x, endValue, duration, target, false);

        public static TweenerCore<Vector3, Vector3, VectorOptions> DOScale(this Transform target, float endValue, float duration) =>
            Vector3Tween(() => target.localScale, x => target.localScale = x, new Vector3(endValue, endValue, endValue), duration, target, false);

        public static TweenerCore<Vector3, Vector3, VectorOptions> DOScaleX(this Transform target, float endValue, float duration) =>
            Vector3Tween(() => target.localScale, x => target.localScale = x, new Vector3(endValue, 0f, 0f), duration, target, false, AxisConstraint.X);

        public static TweenerCore<Vector3, Vector3, VectorOptions> DOScaleY(this Transform target, float endValue, float duration) =>
            Vector3Tween(() => target.localScale, x => target.localScale = x, new Vector3(0f, endValue, 0f), duration, target, false, AxisConstraint.Y);

        // ── Transform: punches (back and forth around the start value, ending on it) ──
        public static Tweener DOPunchPosition(this Transform target, Vector3 punch, float duration, int vibrato = 10, float elasticity = 1f, bool snapping = false)
        {
            var offsets = Paths.Punch(punch, duration, vibrato, elasticity, out var durations);
            return PathTween(() => target.localPosition, x => target.localPosition = x, offsets, durations, duration, target, snapping);
        }

        public static Tweener DOPunchScale(this Transform target, Vector3 punch, float duration, int vibrato = 10, float elasticity = 1f)
        {
            var offsets = Paths.Punch(punch, duration, vibrato, elasticity, out var durations);
            return PathTween(() => target.localScale, x => target.localScale = x, offsets, durations, duration, target, false);
        }

        public static Tweener DOPunchRotation(this Transform target, Vector3 punch, float duration, int vibrato = 10, float elasticity = 1f)
        {
            var offsets = Paths.Punch(punch, duration, vibrato, elasticity, out var durations);
            return PathTween(() => target.localEulerAngles, x => target.localRotation = Quaternion.Euler(x), offsets, durations, duration, target, false);
        }

        // ── Transform: shakes (random offsets that fade, ending on the start value) ──
        public static Tweener DOShakePosition(this Transform target, float duration, float strength = 1f, int vibrato = 10, float randomness = 90f, bool snapping = false, bool fadeOut = true, ShakeRandomnessMode randomnessMode = ShakeRandomnessMode.Full)
        {
            var offsets = Paths.Shake(duration, new Vector3(strength, strength, strength), vibrato, randomness, false, false, fadeOut, randomnessMode, out var durations);
            return PathTween(() => target.localPosition, x => target.localPosition = x, offsets, durations, duration, target, snapping);
        }

        public static Tweener DOShakePosition(this Transform target, float duration, Vector3 strength, int vibrato = 10, float randomness = 90f, bool snapping = false, bool fadeOut = true, ShakeRandomnessMode randomnessMode = ShakeRandomnessMode.Full)
        {
            var offsets = Paths.Shake(duration, strength, vibrato, randomness, false, true, fadeOut, randomnessMode, out var durations);
            return PathTween(() => target.localPosition, x => target.localPosition = x, offsets, durations, duration, target, snapping);
        }

        public static Tweener DOShakeRotation(this Transform target, float duration, Vector3 strength, int vibrato = 10, float randomness = 90f, bool fadeOut = true, ShakeRandomnessMode randomnessMode = ShakeRandomnessMode.Full)
        {
            var offsets = Paths.Shake(duration, strength, vibrato, randomness, false, true, fadeOut, randomnessMode, out var durations);
            return PathTween(() => target.localEulerAngles, x => target.localRotation = Quaternion.Euler(x), offsets, durations, duration, target, false);
        }

        // ── Camera ──
        public static TweenerCore<float, float, FloatOptions> DOFieldOfView(this Camera target, float endValue, float duration) =>
            FloatTween(() => target.fieldOfView, x => target.fieldOfView = x, endValue, duration, target);

        public static TweenerCore<float, float, FloatOptions> DOOrthoSize(this Camera target, float endValue, float duration) =>
            FloatTween(() => target.orthographicSize, x => target.orthographicSize = x, endValue, duration, target);

        // ── Material ──
        public static TweenerCore<float, float, FloatOptions> DOFloat(this Material target, float endValue, string property, float duration) =>
            FloatTween(() => target.GetFloat(property), x => target.SetFloat(property, x), endValue, duration, target);

        public static int DOKill(this Material target, bool complete = false) => DOTween.Kill(target, complete);

        // ── By target ──
        /// <summary>Kills the tweens whose target (or id) is this component; returns how many.</summary>
        public static int DOKill(this Component target, bool complete = false) => DOTween.Kill(target, complete);
        public static int DOPause(this Component target) => TweenManager.Pause(target);
        public static int DOPlay(this Component target) => TweenManager.Play(target);
    }

    /// <summary>The offset paths of punches and shakes: segments that get longer as the motion fades, the last one back to zero.</summary>
    internal static class Paths
    {
        static float[] Durations(int count, float duration, bool growing)
        {
            var d = new float[count];
            float sum = 0f;
            for (int i = 0; i < count; i++) { d[i] = growing ? (i + 1f) / count : 1f; sum += d[i]; }
            for (int i = 0; i < count; i++) d[i] = sum > 0f ? duration * d[i] / sum : 0f;
            return d;
        }

        internal static Vector3[] Punch(Vector3 direction, float duration, int vibrato, float elasticity, out float[] durations)
        {
            elasticity = Mathf.Clamp01(elasticity);
            float strength = direction.magnitude;
            int count = Math.Max(2, (int)(vibrato * duration));
            float decay = strength / count;
            durations = Durations(count, duration, true);
            var offsets = new Vector3[count];
            for (int i = 0; i < count - 1; i++)
            {
                if (i == 0) offsets[i] = direction;
                else if (i % 2 != 0) offsets[i] = -ClampMagnitude(direction, strength * elasticity);
                else offsets[i] = ClampMagnitude(direction, strength);
                strength -= decay;
            }
            offsets[count - 1] = Vector3.zero;
            return offsets;
        }

        static Vector3 ClampMagnitude(Vector3 v, float max)
        {
            float m = v.magnitude;
            return m > max && m > 0f ? v * (max / m) : v;
        }

        /// <summary>
        /// Shake angles here come from TweenManager.Rng, a System.Random seeded with 0, while
        /// DOTween's own shakes draw them from UnityEngine.Random. So a given run repeats the same
        /// shake offsets, and a shake here does not advance UnityEngine.Random's sequence.
        /// </summary>
        static float Range(float min, float max) => min + (float)TweenManager.Rng.NextDouble() * (max - min);

        internal static Vector3[] Shake(float duration, Vector3 strength, int vibrato, float randomness, bool ignoreZAxis, bool vectorBased, bool fadeOut, ShakeRandomnessMode mode, out float[] durations)
        {
            float magnitude = vectorBased ? strength.magnitude : strength.x;
            int count = Math.Max(2, (int)(vibrato * duration));
            float decay = magnitude / count;
            durations = Durations(count, duration, fadeOut);
            var offsets = new Vector3[count];
            float angle = Range(0f, 360f);
            float current = magnitude;
            for (int i = 0; i < count - 1; i++)
            {
                if (i > 0)
                    angle = mode == ShakeRandomnessMode.Harmonic
                        ? angle - 180f + Range(-randomness, randomness) * 0.25f
                        : angle - 180f + Range(-randomness, randomness);
                float rad = angle * Mathf.Deg2Rad;
                if (vectorBased)
                {
                    // Each axis swings within its own strength; the direction flips with the angle.
                    float k = magnitude > 0f ? current / magnitude : 0f;
                    float z = ignoreZAxis ? 0f : Mathf.Cos(rad + Mathf.PI * 0.25f);
                    offsets[i] = new Vector3(Mathf.Cos(rad) * strength.x, Mathf.Sin(rad) * strength.y, z * strength.z) * k;
                }
                else
                {
                    Vector3 dir = new Vector3(Mathf.Cos(rad), Mathf.Sin(rad), 0f);
                    if (!ignoreZAxis) dir = Quaternion.AngleAxis(Range(-randomness, randomness), Vector3.up) * dir;
                    offsets[i] = dir * current;
                }
                if (fadeOut) current -= decay;
            }
            offsets[count - 1] = Vector3.zero;
            return offsets;
        }
    }
}
