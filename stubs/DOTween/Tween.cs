// Stand-in for DOTween's Tween and Tweener (DG.Tweening): the timeline of one tween (delay, loops, position, completion)
// and its callbacks, advanced by TweenManager once per frame or by the Sequence that holds it.
using System;
using UnityEngine;

namespace DG.Tweening
{
    /// <summary>How a move along a tween's timeline treats callbacks (as DOTween's UpdateMode).</summary>
    internal enum UpdateMode { Update, Goto, IgnoreOnUpdate, IgnoreOnComplete }

    public abstract class Tween
    {
        /// <summary>Speed of this tween (1 = normal); multiplies the frame's delta time.</summary>
        public float timeScale = 1f;

        // ── Settings ──
        internal object id;
        internal object target;
        /// <summary>The engine object the tween's getter/setter touch (set by the shortcuts): once destroyed the tween is killed,
        /// as DOTween's safe mode does when the target is missing.</summary>
        internal UnityEngine.Object safeTarget;
        internal GameObject link;
        internal bool hasLink;
        internal bool isIndependentUpdate;
        internal int loops = 1;
        internal LoopType loopType = LoopType.Restart;
        internal float delay;
        internal bool autoKill = DOTween.DefaultAutoKill;
        internal bool isRelative;
        internal Ease easeType = DOTween.DefaultEaseType;
        internal float easeOvershootOrAmplitude = DOTween.DefaultEaseOvershootOrAmplitude;
        internal float easePeriod;
        internal AnimationCurve customEase;
        internal TweenCallback onStart, onPlay, onRewind, onUpdate, onStepComplete, onComplete, onKill;

        // ── State ──
        internal bool active = true;
        internal bool isPlaying = true;
        internal bool isSequenced;
        internal bool creationLocked;
        internal Sequence sequenceParent;
        internal bool startupDone, playedOnce, delayComplete, isComplete;
        internal float duration;
        internal float position;
        internal float elapsedDelay;
        internal int completedLoops;
        internal int createdFrame;
        /// <summary>Start and end of this tween on its parent Sequence's timeline.</summary>
        internal float sequencedPosition, sequencedEndPosition;

        internal Tween() { }

        /// <summary>Reads the start values; false when the target is missing (the tween is then killed).</summary>
        internal abstract bool Startup();

        /// <summary>Applies the tween at the position already set; <paramref name="updatePosition"/> is the position inside the
        /// current loop in the loop's direction (a Yoyo loop going back reads it from the end). False when the target is missing.</summary>
        internal abstract bool ApplyTween(float prevPosition, int prevCompletedLoops, int newCompletedSteps, float updatePosition, UpdateMode mode);

        internal const float Epsilon = 1e-5f;

        internal float FullDuration => loops < 0 ? float.PositiveInfinity : duration * loops;

        internal float EasedProgress(float time, float length) =>
            EaseManager.Evaluate(easeType, customEase, time, length, easeOvershootOrAmplitude, easePeriod);

        // ── Callbacks (DOTween's safe mode: an error inside a callback is logged as a warning and the tween goes on) ──
        internal static void Fire(TweenCallback callback, Tween t)
        {
            if (callback == null) return;
            // This stub always catches the exception. DOTween catches it only while safe mode is
            // on; otherwise it lets the exception through.
            try { callback(); }
            catch (Exception e)
            {
                Debug.LogWarning($"DOTween: an error inside a tween callback was taken care of ({e.GetType().Name}: {e.Message})\n{e.StackTrace}");
            }
        }

        internal static void WarnMissingTarget(Tween t, Exception e)
        {
            Debug.LogWarning($"DOTween: target or field is missing/null ({e.GetType().Name}: {e.Message}); the tween was killed.");
        }

        // ── Timeline ──
        /// <summary>Advances a root (not nested) tween by <paramref name="dt"/> seconds; true when it must now be killed.</summary>
        internal bool Advance(float dt)
        {
            if (!delayComplete)
            {
                elapsedDelay += dt;
                if (elapsedDelay < delay - Epsilon) return false;
                dt = Math.Max(0f, elapsedDelay - delay);
                elapsedDelay = delay;
                delayComplete = true;
            }
            int toLoops = completedLoops;
            float toPos;
            if (duration <= 0f)
            {
                toLoops = loops < 0 ? completedLoops + 1 : loops;
                toPos = 0f;
            }
            else
            {
                toPos = position + dt;
                if (toPos >= duration - Epsilon * Math.Max(1f, duration))
                {
                    int steps = Math.Max(1, (int)((toPos + Epsilon * Math.Max(1f, duration)) / duration));
                    toLoops += steps;
                    toPos = Math.Max(0f, toPos - steps * duration);
                    if (loops >= 0 && toLoops >= loops) { toLoops = loops; toPos = duration; }
                }
            }
            return DoGoto(toPos, toLoops, UpdateMode.Update);
        }

        /// <summary>Sends the tween to a position of a loop, applying it and firing the callbacks the mode allows.
        /// Returns true when the tween must be killed (completed with autoKill, or its target is missing).</summary>
        internal bool DoGoto(float toPosition, int toCompletedLoops, UpdateMode mode)
        {
            if (!startupDone)
            {
                if (!Startup()) return true;
                startupDone = true;
                creationLocked = true;
            }
            if (!playedOnce && mode == UpdateMode.Update)
            {
                playedOnce = true;
                Fire(onStart, this);
                if (!active) return true;
                Fire(onPlay, this);
                if (!active) return true;
            }
            int prevCompletedLoops = completedLoops;
            float prevPosition = position;
            bool wasComplete = isComplete;
            bool wasRewound = position <= 0f && completedLoops <= 0 && !isComplete;

            completedLoops = Math.Max(0, toCompletedLoops);
            position = toPosition < 0f ? 0f : (toPosition > duration ? duration : toPosition);
            isComplete = loops >= 0 && completedLoops >= loops;
            if (isComplete) { completedLoops = loops; position = duration; if (!isSequenced) isPlaying = false; }
            int newCompletedSteps = completedLoops - prevCompletedLoops;

            bool inverse = loopType == LoopType.Yoyo && (position < duration ? completedLoops % 2 != 0 : completedLoops % 2 == 0);
            float updatePosition = inverse ? duration - position : position;
            if (!ApplyTween(prevPosition, prevCompletedLoops, newCompletedSteps, updatePosition, mode)) return true;
            if (!active) return true;

            if (mode != UpdateMode.IgnoreOnUpdate) { Fire(onUpdate, this); if (!active) return true; }
            if (position <= 0f && completedLoops <= 0 && !wasRewound && onRewind != null) { Fire(onRewind, this); if (!active) return true; }
            if (newCompletedSteps > 0 && mode == UpdateMode.Update && onStepComplete != null)
                for (int i = 0; i < newCompletedSteps && active; i++) Fire(onStepComplete, this);
            if (!active) return true;
            if (isComplete && !wasComplete && mode != UpdateMode.IgnoreOnComplete) { Fire(onComplete, this); if (!active) return true; }
            return autoKill && isComplete && !isSequenced;
        }

        // ── Operations used by the extensions and DOTween's static methods ──
        /// <summary>Kills the tween: OnKill, then the tweens nested in it.</summary>
        internal void Despawn()
        {
            if (!active) return;
            active = false;
            isPlaying = false;
            Fire(onKill, this);
            if (this is Sequence s) s.DespawnChildren();
        }

        internal bool DoComplete(UpdateMode mode)
        {
            if (!active || loops < 0 || isComplete) return false;
            delayComplete = true;
            elapsedDelay = delay;
            bool kill = DoGoto(duration, loops, mode);
            isPlaying = false;
            if ((kill || autoKill) && active && !isSequenced) Despawn();
            return true;
        }

        internal bool DoRewind(bool includeDelay)
        {
            bool rewound = false;
            isPlaying = false;
            if (delay > 0f)
            {
                if (includeDelay) { rewound = elapsedDelay > 0f; elapsedDelay = 0f; delayComplete = false; }
                else { rewound = elapsedDelay < delay; elapsedDelay = delay; delayComplete = true; }
            }
            if (position > 0f || completedLoops > 0 || isComplete || !startupDone)
            {
                rewound = true;
                if (DoGoto(0f, 0, UpdateMode.Goto) && active && !isSequenced) Despawn();
            }
            return rewound;
        }

        internal void DoRestart(bool includeDelay, float changeDelayTo)
        {
            bool wasPaused = !isPlaying;
            if (changeDelayTo >= 0f) delay = changeDelayTo;
            DoRewind(includeDelay);
            if (!active) return;
            isPlaying = true;
            if (wasPaused && playedOnce && delayComplete) Fire(onPlay, this);
        }

        internal void DoPlay()
        {
            if (isPlaying || isComplete) return;
            isPlaying = true;
            if (playedOnce && delayComplete) Fire(onPlay, this);
        }

        internal void DoPause() => isPlaying = false;

        internal void DoGotoTime(float to, bool andPlay)
        {
            if (to < 0f) to = 0f;
            int toLoops;
            float toPos;
            if (duration <= 0f) { toLoops = to > 0f && loops >= 0 ? loops : 0; toPos = 0f; }
            else
            {
                toLoops = (int)(to / duration);
                toPos = to - toLoops * duration;
                if (loops >= 0 && toLoops >= loops) { toLoops = loops; toPos = duration; }
            }
            isPlaying = andPlay;
            delayComplete = true;
            elapsedDelay = delay;
            if (DoGoto(toPos, toLoops, UpdateMode.Goto) && active && !isSequenced) Despawn();
        }

        internal float ElapsedTime(bool includeLoops)
        {
            if (!includeLoops) return position;
            int counted = position >= duration && completedLoops > 0 ? completedLoops - 1 : completedLoops;
            return counted * duration + position;
        }

        internal float DurationTime(bool includeLoops) => includeLoops ? FullDuration : duration;

        internal float ElapsedRatio(bool includeLoops)
        {
            if (includeLoops)
            {
                if (loops < 0) return duration <= 0f ? 0f : position / duration;
                float full = FullDuration;
                return full <= 0f ? (isComplete ? 1f : 0f) : ElapsedTime(true) / full;
            }
            return duration <= 0f ? (isComplete ? 1f : 0f) : position / duration;
        }
    }

    /// <summary>A tween that changes one value from a start to an end (DOTween.To and the shortcuts).</summary>
    public abstract class Tweener : Tween
    {
        internal Tweener() { }

        /// <summary>Turns the tween into a FROM tween now: the current value becomes the end, and the tween starts from its end value.</summary>
        internal abstract void SetFrom(bool isRelative);
    }
}
