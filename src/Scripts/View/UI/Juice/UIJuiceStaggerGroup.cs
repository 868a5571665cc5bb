/*
 * Staggers the entrance and exit of a group of UI elements with DOTween, one element after
 * another. Awake gathers the items, orders them by the chosen direction and snapshots each item's
 * anchored position and scale. PlayStaggerIn moves every item to a start pose and builds one
 * Sequence that tweens each item back to its saved pose, offset by its index. PlayStaggerOut plays
 * a fixed fade-and-shrink in reverse order. The item, CanvasGroup and saved-state lists are
 * parallel and share indices, so any reordering must move all of them together.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using DG.Tweening;

namespace Forge.View.UI.Juice
{
    [AddComponentMenu("UI/Juice/Juice Stagger Group")]
    public class UIJuiceStaggerGroup : UIJuiceBase
    {
        /// <summary>
        /// Sets the order in which items play. TopToBottom has no sorting case, so it keeps the
        /// sibling or manual-list order.
        /// </summary>
        public enum StaggerDirection
        {
            TopToBottom,
            BottomToTop,
            LeftToRight,
            RightToLeft,
            CenterOut,
            Random
        }

        /// <summary>
        /// Selects the entrance tween only. PlayStaggerOut always fades and shrinks, whatever is
        /// chosen here.
        /// </summary>
        public enum StaggerAnimation
        {
            FadeScale,
            SlideFromLeft,
            SlideFromRight,
            SlideFromBottom,
            SlideFromTop,
            PopIn,
            FlipX,
            FlipY
        }

        [Header("═══ STAGGER SETTINGS ═══")]
        [SerializeField] private StaggerDirection _direction = StaggerDirection.TopToBottom;
        [SerializeField] private StaggerAnimation _animation = StaggerAnimation.FadeScale;
        [SerializeField] private float _initialDelay = 0f;

        [Header("═══ TIMING ═══")]
        [SerializeField] private float _itemDuration = 0.3f;
        [SerializeField] private float _staggerDelay = 0.05f;
        [SerializeField] private Ease _ease = Ease.OutBack;

        [Header("═══ ANIMATION VALUES ═══")]
        [SerializeField] private float _slideDistance = 50f;
        [SerializeField] private float _startScale = 0.5f;
        [SerializeField] private float _startAlpha = 0f;

        [Header("═══ OPTIONS ═══")]
        [SerializeField] private bool _playOnEnable = true;
        [SerializeField] private bool _autoCollectChildren = true;
        /// <summary>
        /// Read only when _autoCollectChildren is false. Null entries are skipped.
        /// </summary>
        [SerializeField] private List<RectTransform> _manualItems = new List<RectTransform>();

        /// <summary>
        /// Parallel lists: index i of each refers to the same item, in play order after reordering.
        /// </summary>
        private List<RectTransform> _items = new List<RectTransform>();
        private List<CanvasGroup> _itemCanvasGroups = new List<CanvasGroup>();
        private List<Vector2> _originalPositions = new List<Vector2>();
        private List<Vector3> _originalScales = new List<Vector3>();

        /// <summary>
        /// One sequence serves both entry and exit, so starting either one kills the other.
        /// </summary>
        private Sequence _staggerSequence;

        protected override void Awake()
        {
            base.Awake();
            CollectItems();
            // Must follow CollectItems, so the snapshots are stored in the reordered index order.
            SaveOriginalStates();
        }

        private void OnEnable()
        {
            if (_playOnEnable)
            {
                PlayStaggerIn();
            }
        }

        protected override void OnDisable()
        {
            base.OnDisable();
            _staggerSequence?.Kill();
            // Killing the sequence does not run its OnComplete. Restoring here keeps items from
            // being left faded, shifted or scaled when the object is re-enabled.
            RestoreOriginalStates();
        }

        /// <summary>
        /// Skips inactive children. Adds a CanvasGroup to any item that lacks one, so every item
        /// can be faded.
        /// </summary>
        private void CollectItems()
        {
            _items.Clear();
            _itemCanvasGroups.Clear();

            if (_autoCollectChildren)
            {
                foreach (Transform child in transform)
                {
                    RectTransform rt = child.GetComponent<RectTransform>();
                    if (rt != null && child.gameObject.activeSelf)
                    {
                        _items.Add(rt);
                        CanvasGroup cg = child.GetComponent<CanvasGroup>();
                        if (cg == null)
                            cg = child.gameObject.AddComponent<CanvasGroup>();
                        _itemCanvasGroups.Add(cg);
                    }
                }
            }
            else
            {
                foreach (var item in _manualItems)
                {
                    if (item != null)
                    {
                        _items.Add(item);
                        CanvasGroup cg = item.GetComponent<CanvasGroup>();
                        if (cg == null)
                            cg = item.gameObject.AddComponent<CanvasGroup>();
                        _itemCanvasGroups.Add(cg);
                    }
                }
            }

            ReorderByDirection();
        }

        private void ReorderByDirection()
        {
            switch (_direction)
            {
                case StaggerDirection.BottomToTop:
                    // Reverses the hierarchy order, not the on-screen Y position.
                    _items.Reverse();
                    _itemCanvasGroups.Reverse();
                    break;
                case StaggerDirection.RightToLeft:
                    SortByPosition(true, true);
                    break;
                case StaggerDirection.LeftToRight:
                    SortByPosition(true, false);
                    break;
                case StaggerDirection.CenterOut:
                    ReorderCenterOut();
                    break;
                case StaggerDirection.Random:
                    ShuffleItems();
                    break;
            }
        }

        /// <summary>
        /// Sorts on anchoredPosition, so items compare correctly only when they share an anchor
        /// setup. List.Sort is unstable, so items with equal values have no guaranteed relative
        /// order.
        /// </summary>
        private void SortByPosition(bool byX, bool descending)
        {
            // Tuples keep each RectTransform paired with its CanvasGroup while sorting.
            List<(RectTransform, CanvasGroup, float)> combined = new List<(RectTransform, CanvasGroup, float)>();
            
            for (int i = 0; i < _items.Count; i++)
            {
                float sortValue = byX ? _items[i].anchoredPosition.x : _items[i].anchoredPosition.y;
                combined.Add((_items[i], _itemCanvasGroups[i], sortValue));
            }

            if (descending)
                combined.Sort((a, b) => b.Item3.CompareTo(a.Item3));
            else
                combined.Sort((a, b) => a.Item3.CompareTo(b.Item3));

            _items.Clear();
            _itemCanvasGroups.Clear();
            foreach (var item in combined)
            {
                _items.Add(item.Item1);
                _itemCanvasGroups.Add(item.Item2);
            }
        }

        /// <summary>
        /// Starts from the middle index and alternates outward, left side first. With 5 items the
        /// order is 2,1,3,0,4. With 4 items the center is 2, giving 2,1,3,0.
        /// </summary>
        private void ReorderCenterOut()
        {
            int count = _items.Count;
            if (count <= 1) return;

            List<RectTransform> reordered = new List<RectTransform>();
            List<CanvasGroup> reorderedCG = new List<CanvasGroup>();

            int center = count / 2;
            int left = center - 1;
            int right = center + 1;

            // Center first
            reordered.Add(_items[center]);
            reorderedCG.Add(_itemCanvasGroups[center]);

            while (left >= 0 || right < count)
            {
                if (left >= 0)
                {
                    reordered.Add(_items[left]);
                    reorderedCG.Add(_itemCanvasGroups[left]);
                    left--;
                }
                if (right < count)
                {
                    reordered.Add(_items[right]);
                    reorderedCG.Add(_itemCanvasGroups[right]);
                    right++;
                }
            }

            // Replaces the lists with new instances. Nothing else holds references to the old
            // ones.
            _items = reordered;
            _itemCanvasGroups = reorderedCG;
        }

        private void ShuffleItems()
        {
            // Fisher–Yates shuffle. The integer Random.Range excludes its max, so i + 1 lets an
            // item stay in place. The same j swaps both lists, which keeps each pair intact.
            for (int i = _items.Count - 1; i > 0; i--)
            {
                int j = UnityEngine.Random.Range(0, i + 1);
                (_items[i], _items[j]) = (_items[j], _items[i]);
                (_itemCanvasGroups[i], _itemCanvasGroups[j]) = (_itemCanvasGroups[j], _itemCanvasGroups[i]);
            }
        }

        private void SaveOriginalStates()
        {
            _originalPositions.Clear();
            _originalScales.Clear();

            foreach (var item in _items)
            {
                _originalPositions.Add(item.anchoredPosition);
                _originalScales.Add(item.localScale);
            }
        }

        /// <summary>
        /// Sets alpha to 1, not to any alpha saved earlier. Null checks cover items destroyed since
        /// they were collected.
        /// </summary>
        private void RestoreOriginalStates()
        {
            for (int i = 0; i < _items.Count; i++)
            {
                if (_items[i] != null)
                {
                    _items[i].anchoredPosition = _originalPositions[i];
                    _items[i].localScale = _originalScales[i];
                }
                if (_itemCanvasGroups[i] != null)
                {
                    _itemCanvasGroups[i].alpha = 1f;
                }
            }
        }

        /// <summary>
        /// Calling this again restarts the animation from the start poses.
        /// </summary>
        public void PlayStaggerIn()
        {
            _staggerSequence?.Kill();

            _staggerSequence = DOTween.Sequence();

            // Insert places tweens at absolute times, so this interval only pads the start. The
            // per-item delay below already includes _initialDelay.
            if (_initialDelay > 0)
                _staggerSequence.AppendInterval(_initialDelay);

            for (int i = 0; i < _items.Count; i++)
            {
                int index = i;
                // Every item is moved to its start pose right away, so later items stay hidden
                // until their turn.
                SetupInitialState(index);

                // Mathf.Max ignores a negative _initialDelay. Example: with _initialDelay 0.2 and
                // _staggerDelay 0.05, item 3 starts at 0.2 + 3 × 0.05 = 0.35 s.
                float delay = Mathf.Max(0f, _initialDelay) + i * _staggerDelay;
                AnimateItemIn(_staggerSequence, index, delay);
            }

            // Targeting this component lets DOTween.Kill(this) stop the sequence.
            _staggerSequence.SetTarget(this);
            // _ignoreTimeScale is inherited. When it is set, SetUpdate(true) runs the sequence on
            // unscaled time, so it still plays while paused.
            if (_ignoreTimeScale)
                _staggerSequence.SetUpdate(true);
            _staggerSequence.OnComplete(() => InvokeComplete());

            InvokeStart();
        }

        /// <summary>
        /// Unlike PlayStaggerIn, this raises neither InvokeStart nor InvokeComplete. Only the
        /// optional callback is notified.
        /// </summary>
        public void PlayStaggerOut(Action onComplete = null)
        {
            _staggerSequence?.Kill();

            _staggerSequence = DOTween.Sequence();

            // Reverse the animation for exit
            for (int i = _items.Count - 1; i >= 0; i--)
            {
                int index = i;
                // The last item starts first. With 4 items and a 0.05 stagger, index 3 starts at
                // 0, and index 0 starts at 0.15.
                float delay = (_items.Count - 1 - i) * _staggerDelay;
                AnimateItemOut(_staggerSequence, index, delay);
            }

            _staggerSequence.SetTarget(this);
            if (_ignoreTimeScale)
                _staggerSequence.SetUpdate(true);
            _staggerSequence.OnComplete(() =>
            {
                // Restores full alpha and the original poses after the exit finishes, before the
                // caller's callback runs.
                RestoreOriginalStates();
                onComplete?.Invoke();
            });
        }

        private void SetupInitialState(int index)
        {
            RectTransform rt = _items[index];
            CanvasGroup cg = _itemCanvasGroups[index];

            // Alpha is set for every animation type. Only one transform property is offset per
            // case.
            cg.alpha = _startAlpha;

            switch (_animation)
            {
                case StaggerAnimation.FadeScale:
                    rt.localScale = _originalScales[index] * _startScale;
                    break;
                case StaggerAnimation.SlideFromLeft:
                    // Offsets from the saved position. With _slideDistance 50, the item starts 50
                    // units left and slides right into place.
                    rt.anchoredPosition = _originalPositions[index] + Vector2.left * _slideDistance;
                    break;
                case StaggerAnimation.SlideFromRight:
                    rt.anchoredPosition = _originalPositions[index] + Vector2.right * _slideDistance;
                    break;
                case StaggerAnimation.SlideFromBottom:
                    rt.anchoredPosition = _originalPositions[index] + Vector2.down * _slideDistance;
                    break;
                case StaggerAnimation.SlideFromTop:
                    rt.anchoredPosition = _originalPositions[index] + Vector2.up * _slideDistance;
                    break;
                case StaggerAnimation.PopIn:
                    rt.localScale = Vector3.zero;
                    break;
                case StaggerAnimation.FlipX:
                    // A zero X scale with Y and Z kept makes the item grow horizontally into view.
                    rt.localScale = new Vector3(0, _originalScales[index].y, _originalScales[index].z);
                    break;
                case StaggerAnimation.FlipY:
                    rt.localScale = new Vector3(_originalScales[index].x, 0, _originalScales[index].z);
                    break;
            }
        }

        private void AnimateItemIn(Sequence seq, int index, float delay)
        {
            RectTransform rt = _items[index];
            CanvasGroup cg = _itemCanvasGroups[index];

            // The fade takes half the item duration. At 0.3 s the item is opaque after 0.15 s,
            // while the motion continues.
            seq.Insert(delay, cg.DOFade(1f, _itemDuration * 0.5f));

            switch (_animation)
            {
                case StaggerAnimation.FadeScale:
                    seq.Insert(delay, rt.DOScale(_originalScales[index], _itemDuration).SetEase(_ease));
                    break;
                case StaggerAnimation.SlideFromLeft:
                case StaggerAnimation.SlideFromRight:
                case StaggerAnimation.SlideFromBottom:
                case StaggerAnimation.SlideFromTop:
                    seq.Insert(delay, rt.DOAnchorPos(_originalPositions[index], _itemDuration).SetEase(_ease));
                    break;
                case StaggerAnimation.PopIn:
                    // PopIn ignores _ease and always uses OutElastic for an overshooting bounce.
                    seq.Insert(delay, rt.DOScale(_originalScales[index], _itemDuration).SetEase(Ease.OutElastic));
                    break;
                case StaggerAnimation.FlipX:
                    seq.Insert(delay, rt.DOScaleX(_originalScales[index].x, _itemDuration).SetEase(_ease));
                    break;
                case StaggerAnimation.FlipY:
                    seq.Insert(delay, rt.DOScaleY(_originalScales[index].y, _itemDuration).SetEase(_ease));
                    break;
            }
        }

        private void AnimateItemOut(Sequence seq, int index, float delay)
        {
            RectTransform rt = _items[index];
            CanvasGroup cg = _itemCanvasGroups[index];

            // The fade ends at 80% of the item duration, so the item is invisible before the
            // InBack shrink to _startScale finishes.
            seq.Insert(delay, cg.DOFade(0f, _itemDuration * 0.8f));
            seq.Insert(delay, rt.DOScale(_originalScales[index] * _startScale, _itemDuration).SetEase(Ease.InBack));
        }

        /// <summary>
        /// Rebuilds the item set after children change.
        /// </summary>
        public void Refresh()
        {
            _staggerSequence?.Kill();
            // Restores before re-collecting, so the new snapshots hold the true poses, not
            // mid-tween values.
            RestoreOriginalStates();
            CollectItems();
            SaveOriginalStates();
            PlayStaggerIn();
        }
    }
}
