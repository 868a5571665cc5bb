// Stand-in for DOTween's Sequence (DG.Tweening): a timeline of nested tweens, intervals and callbacks. The tweens added to
// it stop updating on their own: the Sequence sends each one to its place on the timeline as the Sequence advances.
using System;
using System.Collections.Generic;

namespace DG.Tweening
{
    public sealed class Sequence : Tween
    {
        sealed class Item
        {
            internal float position;
            internal Tween tween;
            internal TweenCallback callback;
            internal int order;
        }

        readonly List<Item> _items = new List<Item>();
        int _nextOrder;
        bool _sorted = true;
        internal float lastTweenInsertTime;
        /// <summary>Timeline position last applied to the items.</summary>
        float _timeline;
        /// <summary>At the start of a forward pass: callbacks placed exactly at the current position still fire.</summary>
        bool _fresh = true;

        internal Sequence() { easeType = Ease.Linear; }

        internal override bool Startup()
        {
            Sort();
            return true;
        }

        // ── Building ──
        internal void DoInsert(Tween t, float atPosition)
        {
            atPosition += t.delay;
            lastTweenInsertTime = atPosition;
            t.isSequenced = true;
            t.creationLocked = true;
            t.sequenceParent = this;
            if (t.loops < 0) t.loops = int.MaxValue; // nested infinite loops: the Sequence never reaches their end
            t.autoKill = false;
            t.delay = 0f;
            t.elapsedDelay = 0f;
            t.delayComplete = true;
            t.isPlaying = true;
            t.sequencedPosition = atPosition;
            t.sequencedEndPosition = atPosition + t.duration * t.loops;
            if (t.sequencedEndPosition > duration) duration = t.sequencedEndPosition;
            _items.Add(new Item { position = atPosition, tween = t, order = _nextOrder++ });
            _sorted = false;
        }

        internal void DoInsertCallback(TweenCallback callback, float atPosition)
        {
            lastTweenInsertTime = atPosition;
            _items.Add(new Item { position = atPosition, callback = callback, order = _nextOrder++ });
            if (atPosition > duration) duration = atPosition;
            _sorted = false;
        }

        internal void DoAppendInterval(float interval)
        {
            lastTweenInsertTime = duration;
            duration += interval;
        }

        internal void DoPrependInterval(float interval)
        {
            lastTweenInsertTime = 0f;
            duration += interval;
            foreach (var it in _items)
            {
                it.position += interval;
                if (it.tween != null)
                {
                    it.tween.sequencedPosition += interval;
                    it.tween.sequencedEndPosition += interval;
                }
            }
        }

        void Sort()
        {
            if (_sorted) return;
            _items.Sort((a, b) => a.position != b.position ? a.position.CompareTo(b.position) : a.order.CompareTo(b.order));
            _sorted = true;
        }

        internal void DespawnChildren()
        {
            foreach (var it in _items.ToArray())
                if (it.tween != null) it.tween.Despawn();
        }

        // ── Playing ──
        float Timeline(float updatePosition)
        {
            if (easeType == Ease.Linear || duration <= 0f) return updatePosition;
            return duration * EasedProgress(updatePosition, duration);
        }

        internal override bool ApplyTween(float prevPosition, int prevCompletedLoops, int newCompletedSteps, float updatePosition, UpdateMode mode)
        {
            Sort();
            if (newCompletedSteps > 0)
            {
                // Finish each loop crossed (many crossings keep only their parity: they change nothing else).
                int steps = newCompletedSteps > 3 ? (newCompletedSteps % 2 == 0 ? 2 : 3) : newCompletedSteps;
                int cycle = prevCompletedLoops + (newCompletedSteps - steps);
                for (int i = 0; i < steps; i++, cycle++)
                {
                    bool backwards = loopType == LoopType.Yoyo && cycle % 2 != 0;
                    if (!Move(backwards ? 0f : duration, mode)) return true;
                    bool another = i < steps - 1 || !isComplete;
                    if (another && loopType != LoopType.Yoyo)
                    {
                        if (!Move(0f, UpdateMode.Goto)) return true;
                        _fresh = true;
                    }
                }
            }
            else if (newCompletedSteps < 0)
            {
                if (!Move(0f, UpdateMode.Goto)) return true;
                _fresh = true;
            }
            float target = Timeline(updatePosition);
            if (!Move(target, mode)) return true;
            if (mode != UpdateMode.Update && target <= 0f) _fresh = true;
            return true;
        }

        /// <summary>Moves the timeline to <paramref name="to"/>: forward in order, backward in reverse order. False once the Sequence is killed.</summary>
        bool Move(float to, UpdateMode mode)
        {
            float from = _timeline;
            if (to >= from)
            {
                bool fresh = _fresh;
                _fresh = false;
                for (int i = 0; i < _items.Count; i++)
                {
                    var it = _items[i];
                    if (it.position > to) break;
                    if (it.callback != null)
                    {
                        if (mode == UpdateMode.Update && (it.position > from || (fresh && it.position >= from))) Fire(it.callback, this);
                    }
                    else if (!GotoChild(it, to - it.position, mode)) i--;
                    if (!active) return false;
                }
            }
            else
            {
                for (int i = _items.Count - 1; i >= 0; i--)
                {
                    if (i >= _items.Count) continue;
                    var it = _items[i];
                    if (it.callback != null)
                    {
                        if (mode == UpdateMode.Update && it.position < from && it.position >= to) Fire(it.callback, this);
                    }
                    else GotoChild(it, to - it.position, mode);
                    if (!active) return false;
                }
            }
            _timeline = to;
            return active;
        }

        /// <summary>Sends a nested tween to its local time; false when it failed (missing target) and was removed.</summary>
        bool GotoChild(Item it, float local, UpdateMode mode)
        {
            var t = it.tween;
            if (t.active && !(t.safeTarget is null) && t.safeTarget == null) return RemoveFailed(it);
            if (!t.active) return RemoveFailed(it);
            int toLoops;
            float toPos;
            float full = t.duration * t.loops;
            if (local < 0f)
            {
                if (!t.startupDone) return true;
                toLoops = 0;
                toPos = 0f;
            }
            else if (local >= full - Epsilon * Math.Max(1f, full))
            {
                toLoops = t.loops;
                toPos = t.duration;
            }
            else
            {
                toLoops = (int)(local / t.duration);
                toPos = local - toLoops * t.duration;
            }
            bool complete = toLoops >= t.loops;
            if (t.startupDone && t.completedLoops == toLoops && t.position == toPos && t.isComplete == complete) return true;
            if (t.DoGoto(toPos, toLoops, mode)) return RemoveFailed(it);
            return true;
        }

        /// <summary>
        /// A child that failed is only marked inactive and dropped from the timeline, with no
        /// OnKill, and the Sequence is killed once no tween or callback item is left. DOTween
        /// instead despawns that child, which fires its OnKill. It kills the Sequence when that
        /// child was its only tween and no callback is set, or at once when
        /// nestedTweenFailureBehaviour is KillWholeSequence.
        /// </summary>
        bool RemoveFailed(Item it)
        {
            it.tween.active = false;
            it.tween.isPlaying = false;
            _items.Remove(it);
            if (_items.Count == 0 && active) Despawn();
            return false;
        }
    }
}
