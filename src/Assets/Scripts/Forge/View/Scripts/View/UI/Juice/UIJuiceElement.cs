/*
 * Drives looping DOTween effects on a UI element (pulse scale, float position, continuous
 * rotation, wobble and CanvasGroup alpha glow), plus one-shot shake and punch. When the component
 * is enabled, StartAllEffects can start every enabled effect once, either at once or after a
 * delay, and records that in _isPlaying. Disabling kills the loops and then resets the element.
 * Each loop kills its previous tween before building a new one, runs forever, is tagged with this
 * component, and uses unscaled time when the inherited _ignoreTimeScale is set. Loops return to
 * the inherited rest values _originalScale, _originalPosition and _originalAlpha.
 */
using UnityEngine;
using UnityEngine.UI;
using DG.Tweening;
using TMPro;

namespace Forge.View.UI.Juice
{
    [AddComponentMenu("UI/Juice/Juice Element")]
    public class UIJuiceElement : UIJuiceBase
    {
        #region Serialized Fields

        [Header("═══════════════════════════════════════")]
        [Header("         PULSE (BREATHING)")]
        [Header("═══════════════════════════════════════")]

        [SerializeField] private bool _enablePulse = false;
        /// <summary>
        /// Peak scale as a multiple of the original scale, so 1.08 makes the element 8% larger at
        /// the top of each pulse.
        /// </summary>
        [SerializeField] private float _pulseScale = 1.08f;
        /// <summary>
        /// Length of one full cycle, up and back, in seconds.
        /// </summary>
        [SerializeField] private float _pulseDuration = 1.5f;
        [SerializeField] private Ease _pulseEase = Ease.InOutSine;

        [Header("═══════════════════════════════════════")]
        [Header("           FLOAT (HOVER)")]
        [Header("═══════════════════════════════════════")]

        [SerializeField] private bool _enableFloat = false;
        /// <summary>
        /// Offset in anchored-position units along the single axis chosen by _floatHorizontal.
        /// </summary>
        [SerializeField] private float _floatAmount = 10f;
        [SerializeField] private float _floatDuration = 2f;
        [SerializeField] private bool _floatHorizontal = false;

        [Header("═══════════════════════════════════════")]
        [Header("            ROTATION")]
        [Header("═══════════════════════════════════════")]

        [SerializeField] private bool _enableRotation = false;
        /// <summary>
        /// Degrees per second; 90 gives one full turn every 4 s.
        /// </summary>
        [SerializeField] private float _rotationSpeed = 90f;
        [SerializeField] private bool _rotateClockwise = true;

        [Header("═══════════════════════════════════════")]
        [Header("          WOBBLE/WIGGLE")]
        [Header("═══════════════════════════════════════")]

        [SerializeField] private bool _enableWobble = false;
        /// <summary>
        /// Peak angle in degrees on each side of zero.
        /// </summary>
        [SerializeField] private float _wobbleAngle = 5f;
        [SerializeField] private float _wobbleDuration = 0.3f;

        [Header("═══════════════════════════════════════")]
        [Header("         GLOW (ALPHA CYCLE)")]
        [Header("════��══════════════════════════════════")]

        [SerializeField] private bool _enableGlow = false;
        /// <summary>
        /// Alpha at the dimmest point of the glow cycle.
        /// </summary>
        [SerializeField] private float _glowMinAlpha = 0.5f;
        [SerializeField] private float _glowDuration = 1.2f;

        [Header("═══════════════════════════════════════")]
        [Header("         SHAKE ON ENABLE")]
        [Header("═══════════════════════════════════════")]

        [SerializeField] private bool _shakeOnEnable = false;
        [SerializeField] private float _shakeDuration = 0.5f;
        [SerializeField] private float _shakeStrength = 10f;

        [Header("═══════════════════════════════════════")]
        [Header("         PUNCH ON ENABLE")]
        [Header("═══════════════════════════════════════")]

        [SerializeField] private bool _punchOnEnable = false;
        /// <summary>
        /// Passed to PunchScale with a fixed 0.3 s duration.
        /// </summary>
        [SerializeField] private float _punchIntensity = 0.3f;

        [Header("═══════════════════════════════════════")]
        [Header("            OPTIONS")]
        [Header("═══════════════════════════════════════")]

        [SerializeField] private bool _startOnEnable = true;
        /// <summary>
        /// Delay in seconds before effects start on enable; applied through Invoke.
        /// </summary>
        [SerializeField] private float _startDelay = 0f;

        #endregion

        #region Fields

        // Active tweens
        private Sequence _pulseSequence;
        private Sequence _floatSequence;
        private Tween _rotationTween;
        private Sequence _wobbleSequence;
        private Sequence _glowSequence;

        // State
        private bool _isPlaying = false;
        /// <summary>
        /// True from StartAllEffects until StopAllEffects; calling StartPulse on its own does not
        /// set it.
        /// </summary>
        public bool IsPlaying => _isPlaying;

        #endregion

        #region Unity Lifecycle

        /// <summary>
        /// Effects start here only if _startOnEnable is set; otherwise they wait for an explicit
        /// StartAllEffects call.
        /// </summary>
        private void OnEnable()
        {
            if (_startOnEnable)
            {
                // A positive delay defers the start through Invoke by method name. A delay of zero
                // or less starts the effects at once.
                if (_startDelay > 0)
                    Invoke(nameof(StartAllEffects), _startDelay);
                else
                    StartAllEffects();
            }
        }

        protected override void OnDisable()
        {
            base.OnDisable();
            StopAllEffects();
            ResetToOriginal();
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Starts all enabled effects.
        /// </summary>
        public void StartAllEffects()
        {
            // The _isPlaying guard makes repeat calls do nothing until StopAllEffects clears it,
            // so loops cannot stack. If IsJuiceEnabled is false, nothing starts and _isPlaying
            // stays false.
            if (_isPlaying || !IsJuiceEnabled) return;
            _isPlaying = true;

            if (_enablePulse) StartPulse();
            if (_enableFloat) StartFloat();
            if (_enableRotation) StartRotation();
            if (_enableWobble) StartWobble();
            // Glow fades a CanvasGroup, so it is skipped without error when _canvasGroup is null.
            if (_enableGlow && _canvasGroup != null) StartGlow();
            // Shake and punch are one-shots that are not stored in any field, so StopAllEffects
            // does not kill them.
            if (_shakeOnEnable) PlayShake();
            if (_punchOnEnable) PlayPunch();
        }

        /// <summary>
        /// Stops all active effects.
        /// </summary>
        public void StopAllEffects()
        {
            _isPlaying = false;

            // Killing, then nulling, lets later Start calls and null-conditional kills see that
            // nothing is running.
            _pulseSequence?.Kill();
            _floatSequence?.Kill();
            _rotationTween?.Kill();
            _wobbleSequence?.Kill();
            _glowSequence?.Kill();

            _pulseSequence = null;
            _floatSequence = null;
            _rotationTween = null;
            _wobbleSequence = null;
            _glowSequence = null;
        }

        /// <summary>
        /// Triggers a punch scale effect.
        /// </summary>
        public void PlayPunch()
        {
            // Only the intensity is configurable; the duration is fixed at 0.3 s.
            PunchScale(_punchIntensity, 0.3f);
        }

        /// <summary>
        /// Triggers a shake effect.
        /// </summary>
        public void PlayShake()
        {
            Shake(_shakeStrength, _shakeDuration);
        }

        #endregion

        #region Individual Effects

        /// <summary>
        /// Starts pulse effect.
        /// </summary>
        public void StartPulse()
        {
            // Killing first stops a second call from leaving two loops fighting over the scale.
            _pulseSequence?.Kill();

            _pulseSequence = DOTween.Sequence();

            // Scale up
            _pulseSequence.Append(
                _rectTransform.DOScale(_originalScale * _pulseScale, _pulseDuration / 2f)
                    .SetEase(_pulseEase)
            );

            // Scale back
            _pulseSequence.Append(
                _rectTransform.DOScale(_originalScale, _pulseDuration / 2f)
                    .SetEase(_pulseEase)
            );

            // A loop count of -1 repeats forever, so only Kill ends it.
            _pulseSequence.SetLoops(-1);
            // Tagging the tween with this component lets DOTween calls keyed on this target reach
            // it.
            _pulseSequence.SetTarget(this);
            
            // Passing true runs the tween on unscaled time, so it keeps animating while
            // Time.timeScale is 0.
            if (_ignoreTimeScale)
                _pulseSequence.SetUpdate(true);
        }

        /// <summary>
        /// Stops pulse effect.
        /// </summary>
        public void StopPulse()
        {
            // Killing the loop mid-cycle leaves the element part-scaled, so the scale is restored
            // directly. _isPlaying is left unchanged.
            _pulseSequence?.Kill();
            _pulseSequence = null;
            _rectTransform.localScale = _originalScale;
        }

        /// <summary>
        /// Starts float effect.
        /// </summary>
        private void StartFloat()
        {
            _floatSequence?.Kill();

            _floatSequence = DOTween.Sequence();

            // The offset moves only one axis from _originalPosition. With 10 units, vertical and a
            // 2 s duration, the element rises to y+10 over 1 s and comes back over 1 s.
            Vector2 targetPos = _floatHorizontal
                ? new Vector2(_originalPosition.x + _floatAmount, _originalPosition.y)
                : new Vector2(_originalPosition.x, _originalPosition.y + _floatAmount);

            _floatSequence.Append(
                _rectTransform.DOAnchorPos(targetPos, _floatDuration / 2f, false)
                    .SetEase(Ease.InOutSine)
            );

            _floatSequence.Append(
                _rectTransform.DOAnchorPos(_originalPosition, _floatDuration / 2f, false)
                    .SetEase(Ease.InOutSine)
            );

            _floatSequence.SetLoops(-1);
            // SetLink ties the tween's life to this GameObject, so DOTween kills it when the
            // object is destroyed.
            _floatSequence.SetTarget(this).SetLink(this.gameObject);
            
            if (_ignoreTimeScale)
                _floatSequence.SetUpdate(true);
        }

        /// <summary>
        /// Starts rotation effect.
        /// </summary>
        private void StartRotation()
        {
            _rotationTween?.Kill();

            // LocalAxisAdd adds the angle to the current z rotation on each loop, so the element
            // keeps spinning instead of snapping back. A negative 360 turns clockwise.
            float direction = _rotateClockwise ? -360f : 360f;
            // Seconds per turn are 360 divided by the speed: at 90°/s one turn takes 4 s. The
            // linear ease keeps the speed even across loop seams.
            float duration = 360f / _rotationSpeed;

            _rotationTween = _rectTransform
                .DOLocalRotate(new Vector3(0, 0, direction), duration, RotateMode.LocalAxisAdd)
                .SetEase(Ease.Linear)
                .SetLoops(-1)
                .SetTarget(this)
                .SetLink(this.gameObject);
                
            if (_ignoreTimeScale)
                _rotationTween.SetUpdate(true);
        }

        /// <summary>
        /// Starts wobble effect.
        /// </summary>
        private void StartWobble()
        {
            _wobbleSequence?.Kill();

            _wobbleSequence = DOTween.Sequence();

            // Angles are absolute. The element tilts from 0 to +angle in half the duration, swings
            // to -angle over the full duration (twice the arc at the same rate), then returns to 0
            // in half. With 0.3 s one cycle lasts 0.6 s.
            _wobbleSequence.Append(
                _rectTransform.DOLocalRotate(new Vector3(0, 0, _wobbleAngle), _wobbleDuration / 2f)
                    .SetEase(Ease.InOutSine)
            );

            _wobbleSequence.Append(
                _rectTransform.DOLocalRotate(new Vector3(0, 0, -_wobbleAngle), _wobbleDuration)
                    .SetEase(Ease.InOutSine)
            );

            _wobbleSequence.Append(
                _rectTransform.DOLocalRotate(Vector3.zero, _wobbleDuration / 2f)
                    .SetEase(Ease.InOutSine)
            );

            _wobbleSequence.SetLoops(-1);
            _wobbleSequence.SetTarget(this).SetLink(this.gameObject);
            
            if (_ignoreTimeScale)
                _wobbleSequence.SetUpdate(true);
        }

        /// <summary>
        /// Starts glow (alpha) effect.
        /// </summary>
        private void StartGlow()
        {
            _glowSequence?.Kill();

            _glowSequence = DOTween.Sequence();

            // Alpha dims to _glowMinAlpha over half the duration, then returns to _originalAlpha.
            // With 0.5 and 1.2 s, it bottoms out at 0.5 at 0.6 s and is back at 1.2 s.
            _glowSequence.Append(
                _canvasGroup.DOFade(_glowMinAlpha, _glowDuration / 2f)
                    .SetEase(Ease.InOutSine)
            );

            _glowSequence.Append(
                _canvasGroup.DOFade(_originalAlpha, _glowDuration / 2f)
                    .SetEase(Ease.InOutSine)
            );

            _glowSequence.SetLoops(-1);
            _glowSequence.SetTarget(this).SetLink(this.gameObject);
            
            if (_ignoreTimeScale)
                _glowSequence.SetUpdate(true);
        }

        #endregion
    }
}
