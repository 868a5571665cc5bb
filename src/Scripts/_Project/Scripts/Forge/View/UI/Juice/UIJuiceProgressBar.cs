/*
 * A UI progress bar that keeps a clamped target value and a separate displayed value, and draws
 * the displayed value as the fill image's fillAmount and gradient color. SetValue and its helpers
 * either snap the displayed value to the target or tween it there with DOTween, taking longer for
 * bigger changes. An animated fill that ends at full flashes, pulses the scale and plays a sound,
 * and a decrease can shake the bar. A looping glow fade starts at initialization and again on
 * enable, and disabling kills the fill, glow and pulse tweens and snaps the fill to the target.
 * _rectTransform and _originalScale come from the base class.
 */
using UnityEngine;
using UnityEngine.UI;
using DG.Tweening;
using TMPro;
using Forge.View;
using Forge.Core.Audio;

namespace Forge.View.UI.Juice
{
    /// <summary>
    /// Barra de progresso animada com efeitos de gloss, fill e feedback visual.
    /// </summary>
    [AddComponentMenu("UI/Juice/Juice Progress Bar")]
    public class UIJuiceProgressBar : UIJuiceBase
    {
        public enum FillMode { Horizontal, Vertical }
        public enum AnimationStyle { Smooth, Bounce, Elastic, Overshoot }
        
        [Header("═══ REFERENCES ═══")]
        [SerializeField] private Image _fillImage;
        [SerializeField] private Image _backgroundImage;
        [SerializeField] private Image _glowImage;
        [SerializeField] private Image _flashImage;
        
        [Header("═══ SETTINGS ═══")]
        [SerializeField] private FillMode _fillMode = FillMode.Horizontal;
        [SerializeField] private AnimationStyle _animationStyle = AnimationStyle.Smooth;
        [Range(0f, 1f)]
        [SerializeField] private float _currentValue;
        
        [Header("═══ ANIMATION ═══")]
        [SerializeField] private float _fillDuration = 0.5f;
        [SerializeField] private Ease _fillEase = Ease.OutQuad;
        [SerializeField] private bool _animateOnChange = true;
        
        [Header("═══ EFFECTS ═══")]
        [SerializeField] private bool _enableGlow = true;
        [SerializeField] private bool _enableFlash = true;
        [SerializeField] private bool _enablePulseWhenFull = true;
        [SerializeField] private bool _shakeOnDecrease = true;
        
        [Header("═══ GLOW SETTINGS ═══")]
        [SerializeField] private float _glowIntensity = 0.3f;
        [SerializeField] private float _glowSpeed = 2f;
        [SerializeField] private Color _flashColor = Color.white;
        
        [Header("═══ COLORS ═══")]
        [SerializeField] private Gradient _fillGradient;
        
        [Header("═══ AUDIO ═══")]
        [SerializeField] private AudioCueSO _fillSound;
        [SerializeField] private AudioCueSO _fullSound;
        
        /// <summary>
        /// The value actually drawn, which trails _currentValue while a fill tween runs.
        /// </summary>
        private float _displayValue;
        private Tween _fillTween;
        private Tween _shakeTween;
        private Sequence _glowSequence;
        private Sequence _pulseSequence;
        /// <summary>
        /// Makes setup run once, and makes SetValue snap instead of animate until setup has
        /// finished.
        /// </summary>
        private bool _isInitialized = false;
        
        public float Value
        {
            get => _currentValue;
            // The property setter uses the Inspector's _animateOnChange, while SetValue lets the
            // caller choose.
            set => SetValue(value, _animateOnChange);
        }
        
        public float DisplayValue => _displayValue;
        
        protected override void Awake()
        {
            base.Awake();
            InitializeProgressBar();
        }
        
        private void InitializeProgressBar()
        {
            if (_isInitialized) return;
            
            _displayValue = _currentValue;
            UpdateFillImmediate();
            
            if (_glowImage != null)
            {
                _glowImage.gameObject.SetActive(_enableGlow);
            }
            
            if (_flashImage != null)
            {
                _flashImage.color = new Color(_flashColor.r, _flashColor.g, _flashColor.b, 0f);
            }
            
            // Só inicia o efeito se já estiver ativo
            if (_enableGlow && gameObject.activeInHierarchy)
            {
                StartGlowEffect();
            }
            
            _isInitialized = true;
        }
        
        private void OnEnable()
        {
            // Reinicia efeitos quando componente é ativado
            if (_isInitialized && _enableGlow)
            {
                // Awake already started the glow on first activation, and StartGlowEffect kills
                // the old sequence first, so this restart does not stack a second loop.
                StartGlowEffect();
            }
        }
        
        protected override void OnDisable()
        {
            base.OnDisable();
            _fillTween?.Kill();
            // Snaps the fill to the target so that a fill tween killed halfway does not leave the
            // bar partly drawn when it is shown again.
            UpdateFillImmediate();
            _glowSequence?.Kill();
            _pulseSequence?.Kill();
        }
        
        public void SetValue(float value, bool animate = true)
        {
            float oldValue = _currentValue;
            _currentValue = Mathf.Clamp01(value);
            
            // Tweens need an active object and finished setup; otherwise the value is applied at
            // once.
            if (animate && gameObject.activeInHierarchy && _isInitialized)
            {
                AnimateFill(oldValue, _currentValue);
            }
            else
            {
                _displayValue = _currentValue;
                UpdateFillImmediate();
            }
        }
        
        public void AddValue(float amount, bool animate = true)
        {
            // Values past the ends are clamped by SetValue, e.g. 0.8 plus 0.5 gives 1.
            SetValue(_currentValue + amount, animate);
        }
        
        public void SubtractValue(float amount, bool animate = true)
        {
            SetValue(_currentValue - amount, animate);
        }
        
        public void ResetValue(bool animate = true)
        {
            SetValue(0f, animate);
        }
        
        public void FillComplete(bool animate = true)
        {
            SetValue(1f, animate);
        }
        
        public void Flash()
        {
            if (_flashImage == null) return;
            
            // Cancels a running fade so that repeated flashes restart from full color instead of
            // overlapping.
            _flashImage.DOKill();
            _flashImage.color = _flashColor;
            _flashImage.DOFade(0f, 0.3f).SetTarget(this);
        }
        
        public void DoShake(float strength = 5f, float duration = 0.3f)
        {
            // Kills tweens on the rect transform, then Kill(true) completes any earlier shake,
            // which puts the position at its end value, before a new 10-vibration harmonic shake
            // starts.
            _rectTransform.DOKill();
            _shakeTween?.Kill(true);
            _shakeTween = _rectTransform.DOShakeAnchorPos(duration, strength, 10, 90f, false, true, ShakeRandomnessMode.Harmonic)
                          .SetTarget(this);
        }
        
        public void ForceUpdate()
        {
            _displayValue = _currentValue;
            UpdateFillImmediate();
        }
        
        private void AnimateFill(float from, float to)
        {
            _fillTween?.Kill();
            
            // The duration scales with the size of the change and is raised to at least 0.1 s
            // below, e.g. 0.5 × |0.8 − 0.2| = 0.3 s, while a change of 0.1 gives 0.05 s, which
            // becomes 0.1 s.
            float duration = _fillDuration * Mathf.Abs(to - from);
            
            if (to < from && _shakeOnDecrease)
            {
                DoShake(3f, 0.2f);
            }
            
            // The configured ease applies only to the Smooth style, and the other styles replace
            // it.
            Ease ease = _fillEase;
            switch (_animationStyle)
            {
                case AnimationStyle.Bounce:
                    ease = Ease.OutBounce;
                    break;
                case AnimationStyle.Elastic:
                    ease = Ease.OutElastic;
                    break;
                case AnimationStyle.Overshoot:
                    ease = Ease.OutBack;
                    break;
            }
            
            // The tween starts from the current _displayValue, not from the old target, so a
            // change that interrupts a running fill carries on from what is drawn. SetLink ties
            // the tween to the GameObject's lifetime.
            _fillTween = DOTween.To(
                () => _displayValue,
                x => {
                    _displayValue = x;
                    UpdateFillVisual();
                },
                to,
                Mathf.Max(duration, 0.1f)
            ).SetEase(ease)
             .SetTarget(this)
             .SetLink(gameObject)
             .OnComplete(() => {
                 // Completion effects run only when the fill reaches full, and a tween killed by a
                 // later SetValue or OnDisable never completes, so nothing fires.
                 if (to >= 1f)
                 {
                     OnFillComplete();
                 }
             });
            
            // Played on every animated change, decreases included.
            PlaySound(_fillSound);
        }
        
        private void UpdateFillImmediate()
        {
            _displayValue = _currentValue;
            UpdateFillVisual();
        }
        
        private void UpdateFillVisual()
        {
            if (_fillImage == null) return;
            
            _fillImage.fillAmount = _displayValue;
            
            // The color is set only when the gradient has color keys; otherwise the image keeps
            // its current color.
            if (_fillGradient != null && _fillGradient.colorKeys.Length > 0)
            {
                _fillImage.color = _fillGradient.Evaluate(_displayValue);
            }
        }
        
        private void OnFillComplete()
        {
            if (_enableFlash)
            {
                Flash();
            }
            
            if (_enablePulseWhenFull)
            {
                StartPulseEffect();
            }
            
            PlaySound(_fullSound);
        }
        
        private void StartGlowEffect()
        {
            if (_glowImage == null) return;
            
            _glowSequence?.Kill();
            // Fades the glow up to _glowIntensity and back down, each half taking 1/_glowSpeed
            // seconds, and loops forever; with a speed of 2 a full cycle takes 1 s.
            _glowSequence = DOTween.Sequence()
                .Append(_glowImage.DOFade(_glowIntensity, 1f / _glowSpeed)
                .SetEase(Ease.InOutSine))
                .Append(_glowImage.DOFade(0f, 1f / _glowSpeed)
                .SetEase(Ease.InOutSine))
                .SetLoops(-1)
                .SetTarget(this)
                .SetLink(gameObject);
        }
        
        private void StartPulseEffect()
        {
            if (!_enablePulseWhenFull) return;
            
            _pulseSequence?.Kill();
            // Scales to 105% of the original scale and back, 0.3 s each way, three times, for 1.8
            // s in all.
            _pulseSequence = DOTween.Sequence()
                .Append(_rectTransform.DOScale(_originalScale * 1.05f, 0.3f)
                .SetEase(Ease.OutQuad))
                .Append(_rectTransform.DOScale(_originalScale, 0.3f)
                .SetEase(Ease.InOutQuad))
                .SetLoops(3)
                .SetTarget(this)
                .SetLink(gameObject);
        }
        
        public void StopAllEffects()
        {
            // The shake and flash tweens are not killed here, and the fill is left where its tween
            // stopped instead of being snapped to the target.
            _fillTween?.Kill();
            _glowSequence?.Kill();
            _pulseSequence?.Kill();
        }
        
        private void PlaySound(AudioCueSO cue)
        {
            // A null cue means this bar has no sound for that event.
            if (cue == null)
            {
                return;
            }
            AudioManager.Instance?.PlayUI(cue);
        }
    }
}
