// Stand-in for DOTween's tween manager and its [DOTween] component (DG.Tweening): keeps the live tweens and advances them
// once per frame on the stand-in's simulated time, from the Update of a hidden DontDestroyOnLoad object made on the first tween.
using System.Collections.Generic;
using UnityEngine;

namespace DG.Tweening
{
    internal static class TweenManager
    {
        static readonly List<Tween> Tweens = new List<Tween>();
        static DOTweenComponent _driver;
        /// <summary>Time.frameCount when the driver was made or last ran: a larger value than now means the engine was reset since.</summary>
        static int _driverFrame;
        /// <summary>Randomness of shakes: kept apart from UnityEngine.Random so that visual effects do not shift the game's own draws.</summary>
        internal static System.Random Rng = new System.Random(0);

        internal static void Add(Tween t)
        {
            EnsureDriver();
            t.createdFrame = Time.frameCount;
            Tweens.Add(t);
        }

        static void EnsureDriver()
        {
            if (_driver != null && Time.frameCount >= _driverFrame) return;
            if (_driver != null) Clear(); // made while the engine was being reset: it is no longer part of the world
            var go = new GameObject("[DOTween]");
            go.hideFlags = HideFlags.HideAndDontSave;
            Object.DontDestroyOnLoad(go);
            _driverFrame = Time.frameCount;
            _driver = go.AddComponent<DOTweenComponent>();
        }

        /// <summary>Advances every root tween by the frame's delta time (unscaled for SetUpdate(true)). A tween made during this
        /// frame starts on the next one, as DOTween's do.</summary>
        internal static void Update(DOTweenComponent caller)
        {
            if (!ReferenceEquals(caller, _driver)) return;
            int frame = Time.frameCount;
            _driverFrame = frame;
            foreach (var t in Tweens.ToArray())
            {
                if (!t.active || t.isSequenced || t.createdFrame >= frame) continue;
                if (t.hasLink && t.link == null) { t.Despawn(); continue; }
                if (!(t.safeTarget is null) && t.safeTarget == null) { t.Despawn(); continue; }
                if (!t.isPlaying) continue;
                float dt = (t.isIndependentUpdate ? Time.unscaledDeltaTime : Time.deltaTime) * t.timeScale;
                if (dt < 1e-6f && dt > -1e-6f) continue; // no time passed (e.g. Time.timeScale 0): nothing moves, nothing starts
                if (t.Advance(dt) && t.active) t.Despawn();
            }
            Tweens.RemoveAll(t => !t.active || t.isSequenced);
        }

        internal static void OnDriverDestroyed(DOTweenComponent caller)
        {
            if (!ReferenceEquals(caller, _driver)) return;
            Clear();
        }

        /// <summary>Drops every tween without callbacks (the world they animate is gone).</summary>
        static void Clear()
        {
            foreach (var t in Tweens) { t.active = false; t.isPlaying = false; }
            Tweens.Clear();
            _driver = null;
            Rng = new System.Random(0);
        }

        static bool Matches(Tween t, object targetOrId)
        {
            if (ReferenceEquals(t.target, targetOrId) || ReferenceEquals(t.id, targetOrId)) return true;
            return t.id != null && !(t.id is Object) && t.id.Equals(targetOrId);
        }

        static List<Tween> Filter(object targetOrId)
        {
            var list = new List<Tween>();
            if (targetOrId == null) return list;
            foreach (var t in Tweens)
                if (t.active && !t.isSequenced && Matches(t, targetOrId)) list.Add(t);
            return list;
        }

        internal static int Kill(object targetOrId, bool complete)
        {
            var list = Filter(targetOrId);
            foreach (var t in list)
            {
                if (complete) t.DoComplete(UpdateMode.Goto);
                if (t.active) t.Despawn();
            }
            return list.Count;
        }

        internal static bool IsTweening(object targetOrId, bool alsoCheckIfIsPlaying)
        {
            foreach (var t in Filter(targetOrId))
                if ((!t.isComplete || !t.autoKill) && (!alsoCheckIfIsPlaying || t.isPlaying)) return true;
            return false;
        }

        internal static int Pause(object targetOrId)
        {
            int n = 0;
            foreach (var t in Filter(targetOrId)) if (t.isPlaying) { t.DoPause(); n++; }
            return n;
        }

        internal static int Play(object targetOrId)
        {
            int n = 0;
            foreach (var t in Filter(targetOrId)) if (!t.isPlaying && !t.isComplete) { t.DoPlay(); n++; }
            return n;
        }
    }

    /// <summary>The hidden [DOTween] object's component: advances the tweens in its Update.</summary>
    internal sealed class DOTweenComponent : MonoBehaviour
    {
        void Update() => TweenManager.Update(this);
        void OnDestroy() => TweenManager.OnDriverDestroyed(this);
    }
}
