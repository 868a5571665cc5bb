// Stand-in for DOTween's TweenSettingsExtensions (DG.Tweening): the chained settings (ease, loops, delay, update mode, link,
// target, id, callbacks), the Sequence builders (Append, Join, Insert, intervals, callbacks) and From. As in DOTween, the
// settings that shape the timeline (loops, delay, relative, auto-kill) no longer apply once the tween has started or been nested.
using DG.Tweening.Core;
using DG.Tweening.Plugins.Options;
using UnityEngine;

namespace DG.Tweening
{
    public static class TweenSettingsExtensions
    {
        static bool Settable(Tween t) => t != null && t.active;
        static bool Unlocked(Tween t) => t != null && t.active && !t.creationLocked;

        public static T SetAutoKill<T>(this T t, bool autoKillOnCompletion) where T : Tween
        {
            if (Unlocked(t)) t.autoKill = autoKillOnCompletion;
            return t;
        }

        public static T SetId<T>(this T t, object objectId) where T : Tween
        {
            if (Settable(t)) t.id = objectId;
            return t;
        }

        public static T SetTarget<T>(this T t, object target) where T : Tween
        {
            if (Settable(t)) t.target = target;
            return t;
        }

        /// <summary>Tied to a GameObject: the tween is killed when the GameObject is destroyed.</summary>
        public static T SetLink<T>(this T t, GameObject gameObject) where T : Tween
        {
            if (!Settable(t) || t.isSequenced || gameObject == null) return t;
            t.link = gameObject;
            t.hasLink = true;
            return t;
        }

        /// <summary>Number of cycles (-1 = infinite) and how each one restarts.</summary>
        public static T SetLoops<T>(this T t, int loops) where T : Tween
        {
            if (Unlocked(t)) t.loops = loops < 0 ? -1 : (loops == 0 ? 1 : loops);
            return t;
        }

        public static T SetLoops<T>(this T t, int loops, LoopType loopType) where T : Tween
        {
            if (!Unlocked(t)) return t;
            t.loops = loops < 0 ? -1 : (loops == 0 ? 1 : loops);
            t.loopType = loopType;
            return t;
        }

        public static T SetEase<T>(this T t, Ease ease) where T : Tween
        {
            if (!Settable(t)) return t;
            t.easeType = ease;
            t.easeOvershootOrAmplitude = DOTween.DefaultEaseOvershootOrAmplitude;
            t.easePeriod = 0f;
            t.customEase = null;
            return t;
        }

        /// <summary>With the overshoot of Back eases, or the number of flashes of Flash eases.</summary>
        public static T SetEase<T>(this T t, Ease ease, float overshoot) where T : Tween
        {
            if (!Settable(t)) return t;
            t.easeType = ease;
            t.easeOvershootOrAmplitude = overshoot;
            t.easePeriod = 0f;
            t.customEase = null;
            return t;
        }

        /// <summary>With the amplitude and period of Elastic eases (or flashes and power of Flash eases).</summary>
        public static T SetEase<T>(this T t, Ease ease, float amplitude, float period) where T : Tween
        {
            if (!Settable(t)) return t;
            t.easeType = ease;
            t.easeOvershootOrAmplitude = amplitude;
            t.easePeriod = period;
            t.customEase = null;
            return t;
        }

        public static T SetEase<T>(this T t, AnimationCurve animCurve) where T : Tween
        {
            if (!Settable(t)) return t;
            t.easeType = Ease.INTERNAL_Custom;
            t.customEase = animCurve;
            return t;
        }

        /// <summary>Pooling has no effect on the stand-in.</summary>
        public static T SetRecyclable<T>(this T t, bool recyclable) where T : Tween => t;

        /// <summary>True: the tween runs on unscaled time (Time.unscaledDeltaTime), ignoring Time.timeScale.</summary>
        public static T SetUpdate<T>(this T t, bool isIndependentUpdate) where T : Tween
        {
            if (Settable(t)) t.isIndependentUpdate = isIndependentUpdate;
            return t;
        }

        public static T SetDelay<T>(this T t, float delay) where T : Tween
        {
            if (Unlocked(t)) t.delay = delay < 0f ? 0f : delay;
            return t;
        }

        /// <summary>The end value is an offset from the start value.</summary>
        public static T SetRelative<T>(this T t, bool isRelative) where T : Tween
        {
            if (Unlocked(t)) t.isRelative = isRelative;
            return t;
        }

        // ── Callbacks ──
        /// <summary>Called once, when the tween first plays (after its delay).</summary>
        public static T OnStart<T>(this T t, TweenCallback action) where T : Tween { if (Settable(t)) t.onStart = action; return t; }
        /// <summary>Called when the tween plays (after its delay) and each time it resumes from a pause.</summary>
        public static T OnPlay<T>(this T t, TweenCallback action) where T : Tween { if (Settable(t)) t.onPlay = action; return t; }
        public static T OnRewind<T>(this T t, TweenCallback action) where T : Tween { if (Settable(t)) t.onRewind = action; return t; }
        /// <summary>Called each time the tween updates (after the value is applied).</summary>
        public static T OnUpdate<T>(this T t, TweenCallback action) where T : Tween { if (Settable(t)) t.onUpdate = action; return t; }
        /// <summary>Called each time a loop completes.</summary>
        public static T OnStepComplete<T>(this T t, TweenCallback action) where T : Tween { if (Settable(t)) t.onStepComplete = action; return t; }
        public static T OnComplete<T>(this T t, TweenCallback action) where T : Tween { if (Settable(t)) t.onComplete = action; return t; }
        public static T OnKill<T>(this T t, TweenCallback action) where T : Tween { if (Settable(t)) t.onKill = action; return t; }

        // ── Sequences ──
        static bool CanAdd(Sequence s, Tween t) => Unlocked(s) && t != null && t.active && !t.isSequenced && !ReferenceEquals(s, t);

        /// <summary>Adds the tween at the end of the Sequence.</summary>
        public static Sequence Append(this Sequence s, Tween t)
        {
            if (CanAdd(s, t)) s.DoInsert(t, s.duration);
            return s;
        }

        /// <summary>Adds the tween at the start of the last tween or callback added.</summary>
        public static Sequence Join(this Sequence s, Tween t)
        {
            if (CanAdd(s, t)) s.DoInsert(t, s.lastTweenInsertTime);
            return s;
        }

        public static Sequence Insert(this Sequence s, float atPosition, Tween t)
        {
            if (CanAdd(s, t)) s.DoInsert(t, atPosition);
            return s;
        }

        public static Sequence AppendInterval(this Sequence s, float interval)
        {
            if (Unlocked(s)) s.DoAppendInterval(interval);
            return s;
        }

        public static Sequence PrependInterval(this Sequence s, float interval)
        {
            if (Unlocked(s)) s.DoPrependInterval(interval);
            return s;
        }

        public static Sequence AppendCallback(this Sequence s, TweenCallback callback)
        {
            if (Unlocked(s) && callback != null) s.DoInsertCallback(callback, s.duration);
            return s;
        }

        public static Sequence InsertCallback(this Sequence s, float atPosition, TweenCallback callback)
        {
            if (Unlocked(s) && callback != null) s.DoInsertCallback(callback, atPosition);
            return s;
        }

        // ── From ──
        /// <summary>Makes it a FROM tween: the target jumps to the end value now and tweens back to its current value.</summary>
        public static T From<T>(this T t, bool isRelative = false) where T : Tweener
        {
            if (Unlocked(t)) t.SetFrom(isRelative);
            return t;
        }

        /// <summary>For a colour tween: starts from the given alpha (set now) and goes to the tween's end value.</summary>
        public static TweenerCore<Color, Color, ColorOptions> From(this TweenerCore<Color, Color, ColorOptions> t, float fromAlphaValue, bool setImmediately = true, bool isRelative = false)
        {
            if (!Unlocked(t)) return t;
            try
            {
                Color current = t.getter();
                Color start = current;
                start.a = isRelative ? current.a + fromAlphaValue : fromAlphaValue;
                if (!t.plugOptions.alphaOnly && t.isRelative) t.endValue = current + t.endValue;
                t.isRelative = false;
                t.startValue = start;
                t.changeValue = t.endValue - start;
                if (t.plugOptions.alphaOnly) t.changeValue = new Color(0f, 0f, 0f, t.endValue.a - start.a);
                t.startValuesSet = true;
                if (setImmediately)
                {
                    Color c = t.plugOptions.alphaOnly ? current : start;
                    c.a = start.a;
                    t.setter(c);
                }
            }
            catch (System.Exception e) { Tween.WarnMissingTarget(t, e); }
            return t;
        }
    }
}
