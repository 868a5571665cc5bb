// Stand-in for DOTween's TweenerCore and its value plugins (DG.Tweening.Core, DG.Tweening.Plugins.Options): a tween of one
// value read through a getter and written through a setter, interpolated with its ease (float, int, vectors, colours,
// rotations, and the waypoint paths of punches and shakes).
using System;
using DG.Tweening.Plugins.Options;
using UnityEngine;

namespace DG.Tweening.Plugins.Options
{
    public struct NoOptions { }
    /// <summary>
    /// The option structs keep their fields internal here, so only code in this assembly can read
    /// or set them. DOTween's option structs expose these fields as public.
    /// </summary>
    public struct FloatOptions { internal bool snapping; }
    public struct VectorOptions { internal AxisConstraint axisConstraint; internal bool snapping; }
    public struct ColorOptions { internal bool alphaOnly; }
    public struct QuaternionOptions { internal RotateMode rotateMode; }
    public struct Vector3ArrayOptions { internal float[] durations; internal bool snapping; }
}

namespace DG.Tweening.Core
{
    public class TweenerCore<T1, T2, TPlugOptions> : Tweener where TPlugOptions : struct
    {
        /// <summary>
        /// The getter, setter, start, end and change values and the plug options are internal here.
        /// DOTween's TweenerCore exposes them as public fields, so code outside this assembly
        /// cannot read or change them on this stub.
        /// </summary>
        internal DOGetter<T1> getter;
        internal DOSetter<T1> setter;
        internal T2 startValue, endValue, changeValue;
        internal TPlugOptions plugOptions;
        internal TweenPlugin<T1, T2, TPlugOptions> plugin;
        /// <summary>Start values already set (by From): the startup reads nothing.</summary>
        internal bool startValuesSet;

        internal TweenerCore() { }

        internal override bool Startup()
        {
            if (startValuesSet) return true;
            try
            {
                startValue = plugin.ConvertToStartValue(this, getter());
                plugin.SetChangeValue(this);
                return true;
            }
            catch (Exception e) { WarnMissingTarget(this, e); return false; }
        }

        internal override bool ApplyTween(float prevPosition, int prevCompletedLoops, int newCompletedSteps, float updatePosition, UpdateMode mode)
        {
            T2 start = startValue;
            if (loopType == LoopType.Incremental)
            {
                int done = isComplete ? completedLoops - 1 : completedLoops;
                if (done > 0) start = plugin.AddScaled(start, changeValue, done);
            }
            try
            {
                plugin.Apply(this, start, changeValue, updatePosition);
                return true;
            }
            catch (Exception e) { WarnMissingTarget(this, e); return false; }
        }

        /// <summary>Eased progress at a position inside the loop (for a zero-duration tween: 1 once complete).</summary>
        internal float EaseAt(float elapsed, float length)
        {
            if (length <= 0f) return isComplete ? 1f : 0f;
            return EasedProgress(elapsed, length);
        }

        internal override void SetFrom(bool relative)
        {
            try
            {
                T2 current = plugin.ConvertToStartValue(this, getter());
                T2 from = relative ? plugin.AddScaled(current, endValue, 1) : endValue;
                endValue = current;
                startValue = from;
                isRelative = false;
                plugin.SetChangeValue(this);
                startValuesSet = true;
                plugin.Apply(this, startValue, changeValue, 0f);
            }
            catch (Exception e) { WarnMissingTarget(this, e); }
        }
    }

    /// <summary>How a tween reads, interpolates and writes one kind of value.</summary>
    internal abstract class TweenPlugin<T1, T2, TOpt> where TOpt : struct
    {
        internal abstract T2 ConvertToStartValue(TweenerCore<T1, T2, TOpt> t, T1 value);
        /// <summary>Sets changeValue (and the final endValue) from startValue, endValue and isRelative.</summary>
        internal abstract void SetChangeValue(TweenerCore<T1, T2, TOpt> t);
        /// <summary>a + b * k (incremental loops, relative FROM).</summary>
        internal abstract T2 AddScaled(T2 a, T2 b, int k);
        internal abstract void Apply(TweenerCore<T1, T2, TOpt> t, T2 start, T2 change, float elapsed);
    }

    internal sealed class FloatPlugin : TweenPlugin<float, float, FloatOptions>
    {
        internal static readonly FloatPlugin Instance = new FloatPlugin();
        internal override float ConvertToStartValue(TweenerCore<float, float, FloatOptions> t, float value) => value;
        internal override void SetChangeValue(TweenerCore<float, float, FloatOptions> t)
        {
            if (t.isRelative) { t.changeValue = t.endValue; t.endValue = t.startValue + t.endValue; }
            else t.changeValue = t.endValue - t.startValue;
        }
        internal override float AddScaled(float a, float b, int k) => a + b * k;
        internal override void Apply(TweenerCore<float, float, FloatOptions> t, float start, float change, float elapsed)
        {
            float v = start + change * t.EaseAt(elapsed, t.duration);
            t.setter(t.plugOptions.snapping ? (float)Math.Round(v) : v);
        }
    }

    internal sealed class IntPlugin : TweenPlugin<int, int, NoOptions>
    {
        internal static readonly IntPlugin Instance = new IntPlugin();
        internal override int ConvertToStartValue(TweenerCore<int, int, NoOptions> t, int value) => value;
        internal override void SetChangeValue(TweenerCore<int, int, NoOptions> t)
        {
            if (t.isRelative) { t.changeValue = t.endValue; t.endValue = t.startValue + t.endValue; }
            else t.changeValue = t.endValue - t.startValue;
        }
        internal override int AddScaled(int a, int b, int k) => a + b * k;
        internal override void Apply(TweenerCore<int, int, NoOptions> t, int start, int change, float elapsed) =>
            t.setter((int)Math.Round(start + change * (double)t.EaseAt(elapsed, t.duration)));
    }

    internal sealed class Vector2Plugin : TweenPlugin<Vector2, Vector2, VectorOptions>
    {
        internal static readonly Vector2Plugin Instance = new Vector2Plugin();
        internal override Vector2 ConvertToStartValue(TweenerCore<Vector2, Vector2, VectorOptions> t, Vector2 value) => value;
        internal override void SetChangeValue(TweenerCore<Vector2, Vector2, VectorOptions> t)
        {
            if (t.isRelative) { t.changeValue = t.endValue; t.endValue = t.startValue + t.endValue; }
            else t.changeValue = t.endValue - t.startValue;
        }
        internal override Vector2 AddScaled(Vector2 a, Vector2 b, int k) => a + b * k;
        internal override void Apply(TweenerCore<Vector2, Vector2, VectorOptions> t, Vector2 start, Vector2 change, float elapsed)
        {
            float e = t.EaseAt(elapsed, t.duration);
            Vector2 v = start + change * e;
            var o = t.plugOptions;
            if (o.axisConstraint != AxisConstraint.None)
            {
                Vector2 cur = t.getter();
                if (o.axisConstraint == AxisConstraint.X) cur.x = v.x; else if (o.axisConstraint == AxisConstraint.Y) cur.y = v.y;
                v = cur;
            }
            if (o.snapping) { v.x = (float)Math.Round(v.x); v.y = (float)Math.Round(v.y); }
            t.setter(v);
        }
    }

    internal sealed class Vector3Plugin : TweenPlugin<Vector3, Vector3, VectorOptions>
    {
        internal static readonly Vector3Plugin Instance = new Vector3Plugin();
        internal override Vector3 ConvertToStartValue(TweenerCore<Vector3, Vector3, VectorOptions> t, Vector3 value) => value;
        internal override void SetChangeValue(TweenerCore<Vector3, Vector3, VectorOptions> t)
        {
            if (t.isRelative) { t.changeValue = t.endValue; t.endValue = t.startValue + t.endValue; }
            else t.changeValue = t.endValue - t.startValue;
        }
        internal override Vector3 AddScaled(Vector3 a, Vector3 b, int k) => a + b * k;
        internal override void Apply(TweenerCore<Vector3, Vector3, VectorOptions> t, Vector3 start, Vector3 change, float elapsed)
        {
            float e = t.EaseAt(elapsed, t.duration);
            Vector3 v = start + change * e;
            var o = t.plugOptions;
            if (o.axisConstraint != AxisConstraint.None)
            {
                Vector3 cur = t.getter();
                switch (o.axisConstraint)
                {
                    case AxisConstraint.X: cur.x = v.x; break;
                    case AxisConstraint.Y: cur.y = v.y; break;
                    case AxisConstraint.Z: cur.z = v.z; break;
                }
                v = cur;
            }
            if (o.snapping) { v.x = (float)Math.Round(v.x); v.y = (float)Math.Round(v.y); v.z = (float)Math.Round(v.z); }
            t.setter(v);
        }
    }

    internal sealed class ColorPlugin : TweenPlugin<Color, Color, ColorOptions>
    {
        internal static readonly ColorPlugin Instance = new ColorPlugin();
        internal override Color ConvertToStartValue(TweenerCore<Color, Color, ColorOptions> t, Color value) => value;
        internal override void SetChangeValue(TweenerCore<Color, Color, ColorOptions> t)
        {
            if (t.isRelative) { t.changeValue = t.endValue; t.endValue = t.startValue + t.endValue; }
            else t.changeValue = t.endValue - t.startValue;
        }
        internal override Color AddScaled(Color a, Color b, int k) => a + b * k;
        internal override void Apply(TweenerCore<Color, Color, ColorOptions> t, Color start, Color change, float elapsed)
        {
            float e = t.EaseAt(elapsed, t.duration);
            if (t.plugOptions.alphaOnly)
            {
                Color c = t.getter();
                c.a = start.a + change.a * e;
                t.setter(c);
            }
            else t.setter(start + change * e);
        }
    }

    /// <summary>Rotations tweened through Euler angles (DORotate, DOLocalRotate), with DOTween's rotate modes.</summary>
    internal sealed class QuaternionPlugin : TweenPlugin<Quaternion, Vector3, QuaternionOptions>
    {
        internal static readonly QuaternionPlugin Instance = new QuaternionPlugin();
        internal override Vector3 ConvertToStartValue(TweenerCore<Quaternion, Vector3, QuaternionOptions> t, Quaternion value) => value.eulerAngles;

        internal override void SetChangeValue(TweenerCore<Quaternion, Vector3, QuaternionOptions> t)
        {
            var mode = t.plugOptions.rotateMode;
            if (t.isRelative || mode == RotateMode.WorldAxisAdd || mode == RotateMode.LocalAxisAdd)
            {
                t.changeValue = t.endValue;
                t.endValue = t.startValue + t.endValue;
            }
            else if (mode == RotateMode.FastBeyond360) t.changeValue = t.endValue - t.startValue;
            else
            {
                // Fast: the shortest way, never more than 180 degrees on an axis.
                Vector3 d = t.endValue - t.startValue;
                t.changeValue = new Vector3(Shortest(d.x), Shortest(d.y), Shortest(d.z));
            }
        }

        static float Shortest(float delta)
        {
            delta %= 360f;
            if (delta > 180f) delta -= 360f; else if (delta < -180f) delta += 360f;
            return delta;
        }

        internal override Vector3 AddScaled(Vector3 a, Vector3 b, int k) => a + b * k;

        internal override void Apply(TweenerCore<Quaternion, Vector3, QuaternionOptions> t, Vector3 start, Vector3 change, float elapsed)
        {
            float e = t.EaseAt(elapsed, t.duration);
            switch (t.plugOptions.rotateMode)
            {
                case RotateMode.LocalAxisAdd:
                    t.setter(Quaternion.Euler(start) * Quaternion.Euler(change * e));
                    break;
                case RotateMode.WorldAxisAdd:
                    t.setter(Quaternion.Euler(change * e) * Quaternion.Euler(start));
                    break;
                default:
                    t.setter(Quaternion.Euler(start + change * e));
                    break;
            }
        }
    }

    /// <summary>Rotations tweened as quaternions (DORotateQuaternion).</summary>
    internal sealed class PureQuaternionPlugin : TweenPlugin<Quaternion, Quaternion, NoOptions>
    {
        internal static readonly PureQuaternionPlugin Instance = new PureQuaternionPlugin();
        internal override Quaternion ConvertToStartValue(TweenerCore<Quaternion, Quaternion, NoOptions> t, Quaternion value) => value;
        internal override void SetChangeValue(TweenerCore<Quaternion, Quaternion, NoOptions> t)
        {
            if (t.isRelative) t.endValue = t.startValue * t.endValue;
            t.changeValue = t.endValue;
        }
        internal override Quaternion AddScaled(Quaternion a, Quaternion b, int k) { for (int i = 0; i < k; i++) a = a * b; return a; }
        internal override void Apply(TweenerCore<Quaternion, Quaternion, NoOptions> t, Quaternion start, Quaternion change, float elapsed) =>
            t.setter(Quaternion.SlerpUnclamped(start, t.endValue, t.EaseAt(elapsed, t.duration)));
    }

    /// <summary>Punches and shakes: a path of offsets from the start value, each with its own duration, the ease applied on each
    /// segment; the last offset is zero, so the value ends where it started.</summary>
    internal sealed class Vector3ArrayPlugin : TweenPlugin<Vector3, Vector3[], Vector3ArrayOptions>
    {
        internal static readonly Vector3ArrayPlugin Instance = new Vector3ArrayPlugin();

        internal override Vector3[] ConvertToStartValue(TweenerCore<Vector3, Vector3[], Vector3ArrayOptions> t, Vector3 value) => new[] { value };
        internal override void SetChangeValue(TweenerCore<Vector3, Vector3[], Vector3ArrayOptions> t) => t.changeValue = t.endValue;
        internal override Vector3[] AddScaled(Vector3[] a, Vector3[] b, int k) => a;

        internal override void Apply(TweenerCore<Vector3, Vector3[], Vector3ArrayOptions> t, Vector3[] start, Vector3[] offsets, float elapsed)
        {
            Vector3 origin = start[0];
            float[] durations = t.plugOptions.durations;
            int n = offsets.Length;
            Vector3 v = origin + offsets[n - 1];
            if (!(t.isComplete && t.loopType != LoopType.Yoyo))
            {
                float sum = 0f;
                for (int i = 0; i < n; i++)
                {
                    float d = durations[i];
                    if (elapsed <= sum + d || i == n - 1)
                    {
                        Vector3 from = i == 0 ? origin : origin + offsets[i - 1];
                        Vector3 to = origin + offsets[i];
                        float e = d <= 0f ? 1f : t.EasedProgress(Math.Min(d, Math.Max(0f, elapsed - sum)), d);
                        v = from + (to - from) * e;
                        break;
                    }
                    sum += d;
                }
            }
            if (t.plugOptions.snapping) { v.x = (float)Math.Round(v.x); v.y = (float)Math.Round(v.y); v.z = (float)Math.Round(v.z); }
            t.setter(v);
        }
    }
}
