/*
 * Drives the look of one bench slot by tweening its transform scale and a per-instance material
 * colour between visual states, using DOTween sequences. Two fields track state: _currentState is
 * the last settled state and _pendingState is the target of the tween that is running. Every
 * public transition first kills the running tween and either snaps to that pending target or drops
 * it, then builds a new sequence whose completion callback makes the target the settled state.
 * Methods that bail out on a hidden slot check both fields, so a slot that is still animating
 * towards Hidden counts as hidden.
 */
using UnityEngine;
using DG.Tweening;

namespace Forge.Core.Systems.Bench
{
    /// <summary>
    /// Handles visual animations and state transitions for a single bench slot.
    /// </summary>
    public class BenchSlotAnimator : MonoBehaviour
    {
        #region Inspector Fields

        /// <summary>
        /// When left empty, Initialize falls back to BenchSlotConfig.Default, and SetConfig does
        /// the same for a null argument.
        /// </summary>
        [Header("Config")]
        [SerializeField] private BenchSlotConfig _config;

        /// <summary>
        /// If unassigned, Initialize searches this object and then its children for a MeshRenderer;
        /// without one, only scale animates.
        /// </summary>
        [Header("References")]
        [SerializeField] private MeshRenderer _renderer;

        [Header("Debug")]
        [SerializeField] private bool _showDebugLogs = false;

        #endregion

        #region State

        /// <summary>
        /// Last state a transition settled in; it can lag behind _pendingState while a tween plays.
        /// </summary>
        private SlotVisualState _currentState;
        /// <summary>
        /// Target of the running tween; KillAndApplyPending snaps to it when the tween is
        /// interrupted.
        /// </summary>
        private SlotVisualState _pendingState;
        private bool _isOccupied;
        /// <summary>
        /// Full-size scale used for Idle and as the base for the hover multipliers, captured from
        /// the transform before Initialize shrinks it to zero.
        /// </summary>
        private Vector3 _baseScale;
        /// <summary>
        /// Per-instance copy of the renderer's shared material, so colour changes stay on this
        /// slot; CleanupCompletely destroys it.
        /// </summary>
        private Material _material;
        private Tween _currentTween;
        private bool _isInitialized;

        #endregion

        #region Properties

        public SlotVisualState CurrentState => _currentState;
        /// <summary>
        /// False when no tween has been stored, or when the stored one is no longer active or is
        /// paused.
        /// </summary>
        public bool IsAnimating => _currentTween != null && _currentTween.IsActive() && _currentTween.IsPlaying();
        public bool IsVisible => _currentState != SlotVisualState.Hidden;

        #endregion

        #region Unity Lifecycle

        private void Awake()
        {
            Initialize();
        }

        private void OnDestroy()
        {
            CleanupCompletely();
        }

        private void OnDisable()
        {
            // Snaps to the target of any running tween so a disabled slot is not left frozen at an
            // in-between scale or colour.
            ForceApplyPendingState();
        }

        #endregion

        #region Initialization

        /// <summary>
        /// Guarded by _isInitialized, so the public methods can call this lazily when they run
        /// before Awake without redoing the setup.
        /// </summary>
        private void Initialize()
        {
            if (_isInitialized) return;

            if (_config == null)
                _config = BenchSlotConfig.Default;

            if (_renderer == null)
                _renderer = GetComponent<MeshRenderer>();

            if (_renderer == null)
                _renderer = GetComponentInChildren<MeshRenderer>();

            // Scales under 0.1 in length are treated as unusable; e.g. (0.05, 0.05, 0.05) has a
            // sqrMagnitude of 0.0075, so the base becomes Vector3.one.
            _baseScale = transform.localScale;
            if (_baseScale.sqrMagnitude < 0.01f)
                _baseScale = Vector3.one;

            if (_renderer != null && _renderer.sharedMaterial != null)
            {
                _material = new Material(_renderer.sharedMaterial);
                _renderer.material = _material;
                _material.color = _config.Colors.Hidden;
            }

            // The slot starts hidden at zero scale, so a later Show grows it from nothing to
            // _baseScale.
            transform.localScale = Vector3.zero;
            _currentState = SlotVisualState.Hidden;
            _pendingState = SlotVisualState.Hidden;
            _isInitialized = true;

            Log($"Initialized. BaseScale: {_baseScale}");
        }

        public void SetConfig(BenchSlotConfig config)
        {
            _config = config ?? BenchSlotConfig.Default;
        }

        public void SetBaseScale(Vector3 scale)
        {
            // Uses the same 0.01 sqrMagnitude cut-off as Initialize; smaller values are ignored
            // and the old base scale is kept.
            if (scale.sqrMagnitude > 0.01f)
                _baseScale = scale;
        }

        /// <summary>
        /// Only recolours right away when the slot is settled in Idle; in any other case the new
        /// flag is picked up by the next Idle colour lookup or transition.
        /// </summary>
        public void SetOccupied(bool occupied)
        {
            _isOccupied = occupied;

            if (_currentState == SlotVisualState.Idle && !IsAnimating)
            {
                ApplyColorImmediate(_isOccupied ? _config.Colors.IdleOccupied : _config.Colors.IdleEmpty);
            }
        }

        #endregion

        #region Public API - Visibility

        public void Show(float delay = 0f)
        {
            if (!_isInitialized) Initialize();

            // Returns early only when the slot is settled in Idle with nothing running, so calling
            // Show again does not restart the grow animation.
            if (_currentState == SlotVisualState.Idle && !IsAnimating && _pendingState == SlotVisualState.Idle)
                return;

            Log($"Show (delay: {delay})");

            // Snaps any interrupted animation to its target first, so the new sequence starts from
            // a settled scale and colour.
            KillAndApplyPending();
            _pendingState = SlotVisualState.Idle;

            var targetColor = _isOccupied ? _config.Colors.IdleOccupied : _config.Colors.IdleEmpty;
            var duration = _config.Timing.ShowDuration;

            var sequence = DOTween.Sequence();

            // A positive delay adds an empty interval at the front, which pushes both the scale
            // and colour tweens back; e.g. delay 0.2 with a 0.3 show runs from 0.2 to 0.5 seconds.
            if (delay > 0)
                sequence.AppendInterval(delay);

            sequence.Append(transform.DOScale(_baseScale, duration).SetEase(Ease.OutBack));
            // Join starts the colour fade at the same time as the scale tween, so both last for
            // the configured duration.
            sequence.Join(CreateColorTween(targetColor, duration));

            sequence.OnComplete(() => CompleteAnimation(SlotVisualState.Idle));
            sequence.OnKill(() => OnTweenKilled());

            _currentTween = sequence;
        }

        public void Hide(float delay = 0f)
        {
            if (!_isInitialized) Initialize();

            if (_currentState == SlotVisualState.Hidden && !IsAnimating && _pendingState == SlotVisualState.Hidden)
                return;

            Log($"Hide (delay: {delay})");

            KillAndApplyPending();
            _pendingState = SlotVisualState.Hidden;

            var duration = _config.Timing.HideDuration;

            var sequence = DOTween.Sequence();

            if (delay > 0)
                sequence.AppendInterval(delay);

            // InBack pulls back slightly before it collapses to zero, which mirrors the OutBack
            // overshoot used in Show.
            sequence.Append(transform.DOScale(Vector3.zero, duration).SetEase(Ease.InBack));
            sequence.Join(CreateColorTween(_config.Colors.Hidden, duration));

            sequence.OnComplete(() => CompleteAnimation(SlotVisualState.Hidden));
            sequence.OnKill(() => OnTweenKilled());

            _currentTween = sequence;
        }

        #endregion

        #region Public API - Direct Control

        /// <summary>
        /// Jumps to any state with no animation; the running tween is dropped instead of being
        /// snapped to its target, because the new state overrides it.
        /// </summary>
        public void SetStateImmediate(SlotVisualState state)
        {
            if (!_isInitialized) Initialize();

            Log($"SetStateImmediate: {state}");

            KillTweenOnly();
            _currentState = state;
            _pendingState = state;
            ApplyStateVisuals(state);
        }

        public void ForceHideImmediate()
        {
            if (!_isInitialized) Initialize();

            Log("ForceHideImmediate");

            KillTweenOnly();
            _currentState = SlotVisualState.Hidden;
            _pendingState = SlotVisualState.Hidden;
            transform.localScale = Vector3.zero;
            ApplyColorImmediate(_config.Colors.Hidden);
        }

        public void ForceShowImmediate()
        {
            if (!_isInitialized) Initialize();

            Log("ForceShowImmediate");

            KillTweenOnly();
            _currentState = SlotVisualState.Idle;
            _pendingState = SlotVisualState.Idle;
            transform.localScale = _baseScale;
            ApplyColorImmediate(_isOccupied ? _config.Colors.IdleOccupied : _config.Colors.IdleEmpty);
        }

        #endregion

        #region Public API - Hover States

        public void SetHoverState(SlotVisualState state)
        {
            if (!_isInitialized) Initialize();

            // Hover changes are refused while the slot is hidden or heading towards Hidden, so
            // hovering cannot bring back a slot that is being hidden.
            if (_currentState == SlotVisualState.Hidden || _pendingState == SlotVisualState.Hidden)
            {
                Log("SetHoverState ignored - slot is hidden");
                return;
            }

            Log($"SetHoverState: {state}");

            KillAndApplyPending();
            _pendingState = state;

            var targetColor = GetColorForState(state);
            // Hover states scale _baseScale by the configured multiplier; e.g. a base of (2, 2, 2)
            // with a multiplier of 1.1 gives (2.2, 2.2, 2.2).
            var targetScale = GetScaleForState(state);
            var duration = _config.Timing.QuickTransitionDuration;

            var sequence = DOTween.Sequence();
            
            sequence.Append(transform.DOScale(targetScale, duration).SetEase(Ease.OutQuad));
            sequence.Join(CreateColorTween(targetColor, duration));

            sequence.OnComplete(() => CompleteAnimation(state));
            sequence.OnKill(() => OnTweenKilled());

            _currentTween = sequence;
        }

        /// <summary>
        /// Same quick transition as a hover change, but it aims at Idle with the colour chosen by
        /// the occupancy flag.
        /// </summary>
        public void ResetToIdle()
        {
            if (!_isInitialized) Initialize();

            if (_currentState == SlotVisualState.Hidden || _pendingState == SlotVisualState.Hidden)
                return;

            Log("ResetToIdle");

            KillAndApplyPending();
            _pendingState = SlotVisualState.Idle;

            var targetColor = _isOccupied ? _config.Colors.IdleOccupied : _config.Colors.IdleEmpty;
            var duration = _config.Timing.QuickTransitionDuration;

            var sequence = DOTween.Sequence();
            sequence.Append(transform.DOScale(_baseScale, duration).SetEase(Ease.OutQuad));
            sequence.Join(CreateColorTween(targetColor, duration));

            sequence.OnComplete(() => CompleteAnimation(SlotVisualState.Idle));
            sequence.OnKill(() => OnTweenKilled());

            _currentTween = sequence;
        }

        #endregion

        #region Public API - Effects

        /// <summary>
        /// Unlike most other public methods, this one does not call Initialize first.
        /// </summary>
        public void PlayUnlockEffect()
        {
            if (_currentState == SlotVisualState.Hidden || _pendingState == SlotVisualState.Hidden)
                return;

            Log("PlayUnlockEffect");

            KillAndApplyPending();
            _pendingState = SlotVisualState.Idle;

            var successColor = _config.Colors.DropSuccess;
            var finalColor = _isOccupied ? _config.Colors.IdleOccupied : _config.Colors.IdleEmpty;

            var sequence = DOTween.Sequence();
            // Flashes to the success colour in 0.05 s, then fades to the Idle colour over 0.2 s
            // while a punch scale runs alongside, for 0.25 s in all.
            sequence.Append(CreateColorTween(successColor, 0.05f));
            sequence.Append(CreateColorTween(finalColor, 0.2f));
            // Punches by 0.1 on each axis for 0.2 s, with vibrato 5 and elasticity 0.5, then
            // returns to the starting scale.
            sequence.Join(transform.DOPunchScale(Vector3.one * 0.1f, 0.2f, 5, 0.5f));

            // Completion sets the state fields and restores _baseScale directly; the colour is
            // left as the fade set it rather than reapplied.
            sequence.OnComplete(() =>
            {
                _currentState = SlotVisualState.Idle;
                _pendingState = SlotVisualState.Idle;
                transform.localScale = _baseScale;
                _currentTween = null;
            });
            sequence.OnKill(() => OnTweenKilled());

            _currentTween = sequence;
        }

        public void PlayDropEffect()
        {
            if (_currentState == SlotVisualState.Hidden || _pendingState == SlotVisualState.Hidden)
                return;

            Log("PlayDropEffect");

            KillAndApplyPending();
            _pendingState = SlotVisualState.Idle;

            var successColor = _config.Colors.DropSuccess;
            // The drop effect always ends on the occupied Idle colour, whatever _isOccupied holds
            // at that moment.
            var finalColor = _config.Colors.IdleOccupied;

            var sequence = DOTween.Sequence();
            sequence.Append(CreateColorTween(successColor, 0.05f));
            sequence.Append(CreateColorTween(finalColor, 0.2f));
            sequence.Join(transform.DOPunchScale(Vector3.one * 0.1f, 0.2f, 5, 0.5f));

            sequence.OnComplete(() =>
            {
                _currentState = SlotVisualState.Idle;
                _pendingState = SlotVisualState.Idle;
                transform.localScale = _baseScale;
                _currentTween = null;
            });
            sequence.OnKill(() => OnTweenKilled());

            _currentTween = sequence;
        }

        public void PlayReleaseEffect()
        {
            if (_currentState == SlotVisualState.Hidden || _pendingState == SlotVisualState.Hidden)
                return;

            Log("PlayReleaseEffect");

            KillAndApplyPending();
            _pendingState = SlotVisualState.Idle;

            var emptyColor = _config.Colors.IdleEmpty;

            var sequence = DOTween.Sequence();
            // Dips to 90% of base size in 0.1 s, then springs back in 0.15 s; the 0.2 s colour
            // fade joins the spring-back, so the sequence lasts 0.3 s.
            sequence.Append(transform.DOScale(_baseScale * 0.9f, 0.1f).SetEase(Ease.OutQuad));
            sequence.Append(transform.DOScale(_baseScale, 0.15f).SetEase(Ease.OutBack));
            sequence.Join(CreateColorTween(emptyColor, 0.2f));

            sequence.OnComplete(() =>
            {
                _currentState = SlotVisualState.Idle;
                _pendingState = SlotVisualState.Idle;
                _currentTween = null;
            });
            sequence.OnKill(() => OnTweenKilled());

            _currentTween = sequence;
        }

        #endregion

        #region Public API - Recovery

        /// <summary>
        /// Recovery path: drops any tween and snaps to Hidden if either state field is Hidden, and
        /// to Idle otherwise, whatever hover or effect was playing.
        /// </summary>
        public void ForceReset()
        {
            if (!_isInitialized) Initialize();

            Log("ForceReset");

            KillTweenOnly();

            if (_currentState == SlotVisualState.Hidden || _pendingState == SlotVisualState.Hidden)
            {
                _currentState = SlotVisualState.Hidden;
                _pendingState = SlotVisualState.Hidden;
                transform.localScale = Vector3.zero;
                ApplyColorImmediate(_config.Colors.Hidden);
            }
            else
            {
                _currentState = SlotVisualState.Idle;
                _pendingState = SlotVisualState.Idle;
                transform.localScale = _baseScale;
                ApplyColorImmediate(_isOccupied ? _config.Colors.IdleOccupied : _config.Colors.IdleEmpty);
            }
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Does nothing when no tween is stored. Otherwise it kills the tween without completing
        /// it, so its OnComplete does not run, and then applies the pending target directly, which
        /// keeps the state fields and visuals in step.
        /// </summary>
        private void KillAndApplyPending()
        {
            if (_currentTween != null)
            {
                // The pending state is saved before the kill, because the kill triggers the OnKill
                // callback.
                var oldPending = _pendingState;
                _currentTween.Kill(false);
                _currentTween = null;
                
                ApplyStateVisuals(oldPending);
                _currentState = oldPending;
            }
        }

        private void KillTweenOnly()
        {
            if (_currentTween != null)
            {
                _currentTween.Kill(false);
                _currentTween = null;
            }
        }

        /// <summary>
        /// Called from the OnComplete of Show, Hide, hover and ResetToIdle; it reapplies the final
        /// visuals so scale and colour match the state exactly after easing.
        /// </summary>
        private void CompleteAnimation(SlotVisualState finalState)
        {
            _currentTween = null;
            _currentState = finalState;
            _pendingState = finalState;
            ApplyStateVisuals(finalState);
            Log($"Animation completed: {finalState}");
        }

        /// <summary>
        /// Registered as OnKill on every sequence so a finished or killed tween is not kept as the
        /// current one.
        /// </summary>
        private void OnTweenKilled()
        {
            _currentTween = null;
        }

        private void ForceApplyPendingState()
        {
            KillTweenOnly();
            ApplyStateVisuals(_pendingState);
            _currentState = _pendingState;
        }

        private void ApplyStateVisuals(SlotVisualState state)
        {
            // Hidden is handled on its own so that the scale becomes exactly zero together with
            // the hidden colour.
            if (state == SlotVisualState.Hidden)
            {
                transform.localScale = Vector3.zero;
                ApplyColorImmediate(_config.Colors.Hidden);
                return;
            }

            var scale = GetScaleForState(state);
            var color = GetColorForState(state);

            transform.localScale = scale;
            ApplyColorImmediate(color);
        }

        private Tween CreateColorTween(Color target, float duration)
        {
            // Without a material, an empty sequence stands in for the colour tween, so callers can
            // still Append or Join it and the timing stays the same.
            if (_material == null)
                return DOTween.Sequence();

            return DOTween.To(
                () => _material.color,
                x => _material.color = x,
                target,
                duration
            ).SetEase(Ease.OutQuad);
        }

        private void ApplyColorImmediate(Color color)
        {
            if (_material != null)
                _material.color = color;
        }

        private Color GetColorForState(SlotVisualState state)
        {
            // Idle takes its colour from the occupancy flag, and states not listed, such as
            // DropSuccess cases not matched here, fall back to the empty Idle colour.
            return state switch
            {
                SlotVisualState.Hidden => _config.Colors.Hidden,
                SlotVisualState.Idle => _isOccupied ? _config.Colors.IdleOccupied : _config.Colors.IdleEmpty,
                SlotVisualState.HoverEmpty => _config.Colors.HoverEmpty,
                SlotVisualState.HoverSwap => _config.Colors.HoverSwap,
                SlotVisualState.HoverMerge => _config.Colors.HoverMerge,
                SlotVisualState.DropSuccess => _config.Colors.DropSuccess,
                _ => _config.Colors.IdleEmpty
            };
        }

        private Vector3 GetScaleForState(SlotVisualState state)
        {
            // Idle, DropSuccess and any state not listed keep _baseScale; only Hidden and the
            // hover states change the size.
            return state switch
            {
                SlotVisualState.Hidden => Vector3.zero,
                SlotVisualState.HoverEmpty => _baseScale * _config.Scale.HoverMultiplier,
                SlotVisualState.HoverSwap => _baseScale * _config.Scale.HoverMultiplier,
                SlotVisualState.HoverMerge => _baseScale * _config.Scale.MergeHoverMultiplier,
                _ => _baseScale
            };
        }

        /// <summary>
        /// Runs from OnDestroy to stop the tween and free the material copy that Initialize made.
        /// </summary>
        private void CleanupCompletely()
        {
            KillTweenOnly();
            
            if (_material != null)
            {
                Destroy(_material);
            }
        }

        /// <summary>
        /// Prints only when _showDebugLogs is set, and prefixes each message with the object name
        /// in green rich text.
        /// </summary>
        private void Log(string msg)
        {
            if (_showDebugLogs)
            {
                Debug.Log($"<color=#88FF88>[SlotAnimator {gameObject.name}]</color> {msg}");
            }
        }

        #endregion
    }
}
