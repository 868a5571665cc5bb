// Stand-in for DOTween's TweenExtensions (DG.Tweening): controlling a tween (kill, complete, play, pause, restart,
// goto), asking its state, and waiting for it in a coroutine. Like DOTween's, they ignore null or killed tweens, and
// tweens nested in a Sequence (which only their Sequence drives).
using UnityEngine;

namespace DG.Tweening
{
    public static class TweenExtensions
    {
        static bool Controllable(Tween t) => t != null && t.active && !t.isSequenced;

        public static void Kill(this Tween t, bool complete = false)
        {
            if (!Controllable(t)) return;
            if (complete) t.DoComplete(UpdateMode.Goto);
            if (t.active) t.Despawn();
        }

        /// <summary>Sends the tween to its end (OnComplete fires); nothing for infinite loops.</summary>
        public static void Complete(this Tween t) => Complete(t, false);

        /// <summary>As Complete(); with callbacks, a Sequence also fires the callbacks it passes on its way to the end.</summary>
        public static void Complete(this Tween t, bool withCallbacks)
        {
            if (!Controllable(t)) return;
            t.DoComplete(withCallbacks ? UpdateMode.Update : UpdateMode.Goto);
        }

        public static T Play<T>(this T t) where T : Tween
        {
            if (Controllable(t)) t.DoPlay();
            return t;
        }

        public static T Pause<T>(this T t) where T : Tween
        {
            if (Controllable(t)) t.DoPause();
            return t;
        }

        public static void Restart(this Tween t, bool includeDelay = true, float changeDelayTo = -1f)
        {
            if (Controllable(t)) t.DoRestart(includeDelay, changeDelayTo);
        }

        /// <summary>Sends the tween to a time (loops included) without firing OnStart or step callbacks; plays on if asked.</summary>
        public static void Goto(this Tween t, float to, bool andPlay = false)
        {
            if (Controllable(t)) t.DoGotoTime(to, andPlay);
        }

        public static bool IsActive(this Tween t) => t != null && t.active;
        public static bool IsPlaying(this Tween t) => t != null && t.active && t.isPlaying;

        public static float Duration(this Tween t, bool includeLoops = true) => t != null && t.active ? t.DurationTime(includeLoops) : 0f;
        public static float ElapsedPercentage(this Tween t, bool includeLoops = true) => t != null && t.active ? t.ElapsedRatio(includeLoops) : 0f;

        /// <summary>A yield instruction that keeps a coroutine waiting until the tween completes or is killed.</summary>
        public static YieldInstruction WaitForCompletion(this Tween t)
        {
            if (t == null || !t.active) return null;
            return new WaitForTweenCompletion(t);
        }
    }

    internal sealed class WaitForTweenCompletion : YieldInstruction
    {
        readonly Tween _tween;
        internal WaitForTweenCompletion(Tween tween) { _tween = tween; }
        protected override bool KeepWaiting => _tween.active && !_tween.isComplete;
    }
}
