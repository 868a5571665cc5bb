// Stand-in for DOTween's static entry points (DG.Tweening): DOTween (Sequence, To, ToAlpha, Kill, IsTweening) and DOVirtual.
using DG.Tweening.Core;
using DG.Tweening.Plugins.Options;
using UnityEngine;

namespace DG.Tweening
{
    public static class DOTween
    {
        /// <summary>
        /// These defaults are fixed constants in this stub, whereas DOTween exposes them as
        /// settable public static fields (defaultAutoKill, defaultEaseType,
        /// defaultEaseOvershootOrAmplitude) with these same starting values, so game code cannot
        /// change them here.
        /// </summary>
        internal const bool DefaultAutoKill = true;
        internal const Ease DefaultEaseType = Ease.OutQuad;
        internal const float DefaultEaseOvershootOrAmplitude = 1.70158f;

        public static Sequence Sequence()
        {
            var s = new Sequence();
            TweenManager.Add(s);
            return s;
        }

        public static TweenerCore<float, float, FloatOptions> To(DOGetter<float> getter, DOSetter<float> setter, float endValue, float duration) =>
            ApplyTo(getter, setter, endValue, duration, FloatPlugin.Instance);
        public static TweenerCore<int, int, NoOptions> To(DOGetter<int> getter, DOSetter<int> setter, int endValue, float duration) =>
            ApplyTo(getter, setter, endValue, duration, IntPlugin.Instance);
        public static TweenerCore<Vector2, Vector2, VectorOptions> To(DOGetter<Vector2> getter, DOSetter<Vector2> setter, Vector2 endValue, float duration) =>
            ApplyTo(getter, setter, endValue, duration, Vector2Plugin.Instance);
        public static TweenerCore<Vector3, Vector3, VectorOptions> To(DOGetter<Vector3> getter, DOSetter<Vector3> setter, Vector3 endValue, float duration) =>
            ApplyTo(getter, setter, endValue, duration, Vector3Plugin.Instance);
        public static TweenerCore<Color, Color, ColorOptions> To(DOGetter<Color> getter, DOSetter<Color> setter, Color endValue, float duration) =>
            ApplyTo(getter, setter, endValue, duration, ColorPlugin.Instance);

        /// <summary>Tweens only the alpha of a colour; the other channels keep their live value.</summary>
        public static TweenerCore<Color, Color, ColorOptions> ToAlpha(DOGetter<Color> getter, DOSetter<Color> setter, float endValue, float duration)
        {
            var t = ApplyTo(getter, setter, new Color(0f, 0f, 0f, endValue), duration, ColorPlugin.Instance);
            t.plugOptions.alphaOnly = true;
            return t;
        }

        /// <summary>Kills the tweens whose target or id is <paramref name="targetOrId"/> (completing them first if asked); returns how many.</summary>
        public static int Kill(object targetOrId, bool complete = false) => TweenManager.Kill(targetOrId, complete);

        public static bool IsTweening(object targetOrId, bool alsoCheckIfIsPlaying = false) => TweenManager.IsTweening(targetOrId, alsoCheckIfIsPlaying);

        internal static TweenerCore<T1, T2, TOpt> ApplyTo<T1, T2, TOpt>(DOGetter<T1> getter, DOSetter<T1> setter, T2 endValue, float duration, TweenPlugin<T1, T2, TOpt> plugin)
            where TOpt : struct
        {
            var t = new TweenerCore<T1, T2, TOpt>
            {
                getter = getter,
                setter = setter,
                endValue = endValue,
                duration = duration < 0f ? 0f : duration,
                plugin = plugin,
            };
            TweenManager.Add(t);
            return t;
        }
    }

    public static class DOVirtual
    {
        /// <summary>Tweens a virtual float and passes each new value to <paramref name="onVirtualUpdate"/>.</summary>
        public static Tweener Float(float from, float to, float duration, TweenCallback<float> onVirtualUpdate)
        {
            float value = from;
            return DOTween.To(() => value, x => value = x, to, duration).OnUpdate(() => onVirtualUpdate(value));
        }

        /// <summary>Calls <paramref name="callback"/> after <paramref name="delay"/> seconds (unscaled unless told otherwise, as DOTween's).</summary>
        public static Tween DelayedCall(float delay, TweenCallback callback, bool ignoreTimeScale = true)
        {
            var s = DOTween.Sequence();
            s.DoAppendInterval(delay);
            s.onStepComplete = callback;
            s.isIndependentUpdate = ignoreTimeScale;
            return s;
        }
    }
}
