/*
 * Base for UI "juice" components that play DOTween scale, shake and fade feedback on a
 * RectTransform and can restore it afterwards. On initialization it caches the element's scale,
 * anchored position, rotation and CanvasGroup alpha, and records whether the direct parent has a
 * LayoutGroup; animations and resets start from these cached values. Tunable values come from the
 * component's own preset, else from the global config's default preset, else from hard-coded
 * defaults. Tweens created through RegisterTween or CreateSequence are tagged with this component,
 * so KillAllTweens can stop them when the object is disabled, destroyed or reset.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using DG.Tweening;

namespace Forge.View.UI.Juice
{
    /// <summary>
    /// UI 저스트 컴포넌트의 기본 클래스
    /// </summary>
    [RequireComponent(typeof(RectTransform))]
    public abstract class UIJuiceBase : MonoBehaviour
    {
        // ════════════════════════════════════════════════════════════════
        // SERIALIZED FIELDS
        // ════════════════════════════════════════════════════════════════

        [Header("═══ BASE ═══")]
        [SerializeField] protected UIJuicePreset _preset;
        /// <summary>
        /// When true, a missing local preset falls back to the global config's default preset, and
        /// the global enabled switch can turn every animation off.
        /// </summary>
        [SerializeField] protected bool _useGlobalConfig = true;
        /// <summary>
        /// When true, tweens run on unscaled time, so they keep playing while Time.timeScale is 0.
        /// </summary>
        [SerializeField] protected bool _ignoreTimeScale = false;

        [Header("═══ EVENTS ═══")]
        public UnityEvent OnAnimationStart;
        public UnityEvent OnAnimationComplete;

        // ════════════════════════════════════════════════════════════════
        // PROTECTED FIELDS
        // ════════════════════════════════════════════════════════════════

        protected RectTransform _rectTransform;
        protected CanvasGroup _canvasGroup;
        /// <summary>
        /// Snapshot taken by CacheOriginalState and used as the resting state that animations and
        /// ResetToOriginal return to.
        /// </summary>
        protected Vector3 _originalScale;
        protected Vector2 _originalPosition;
        protected Vector3 _originalRotation;
        /// <summary>
        /// Starts at 1 so that an element without a CanvasGroup still has a sensible resting alpha.
        /// </summary>
        protected float _originalAlpha = 1f;
        /// <summary>
        /// Tweens passed through RegisterTween; each one removes itself from this list when it is
        /// killed.
        /// </summary>
        protected List<Tween> _activeTweens = new List<Tween>();
        protected bool _initialized;
        /// <summary>
        /// Computed once in Initialize; the position-based animations check it to avoid fighting
        /// the layout over anchoredPosition.
        /// </summary>
        protected bool _isInLayoutGroup;

        // ════════════════════════════════════════════════════════════════
        // PROPERTIES
        // ════════════════════════════════════════════════════════════════

        protected UIJuicePreset Preset
        {
            get
            {
                // A preset assigned on this component always wins, even when _useGlobalConfig is
                // false.
                if (_preset != null) return _preset;
                if (_useGlobalConfig && UIJuiceConfig.Instance?.defaultPreset != null)
                    return UIJuiceConfig.Instance.defaultPreset;
                return null;
            }
        }

        /// <summary>
        /// Animations are enabled when the global config is ignored or absent; only a present
        /// config with IsEnabled false turns them off.
        /// </summary>
        protected bool IsJuiceEnabled => !_useGlobalConfig || UIJuiceConfig.Instance == null || UIJuiceConfig.Instance.IsEnabled;
        /// <summary>
        /// Each getter reads the preset field when a preset resolves and the literal default when
        /// Preset is null, e.g. 0.12 seconds for QuickDuration.
        /// </summary>
        protected float QuickDuration => Preset?.quickDuration ?? 0.12f;
        protected float NormalDuration => Preset?.normalDuration ?? 0.3f;
        protected float SlowDuration => Preset?.slowDuration ?? 0.5f;
        protected float HoverScale => Preset?.hoverScale ?? 1.08f;
        protected float PressedScale => Preset?.pressedScale ?? 0.92f;
        protected float DisabledScale => Preset?.disabledScale ?? 0.95f;
        protected float DisabledAlpha => Preset?.disabledAlpha ?? 0.5f;
        protected Ease EnterEase => Preset?.enterEase ?? Ease.OutBack;
        protected Ease ExitEase => Preset?.exitEase ?? Ease.InQuad;
        protected Color DisabledTint => Preset?.disabledTint ?? new Color(0.6f, 0.6f, 0.6f, 1f);

        // ════════════════════════════════════════════════════════════════
        // UNITY CALLBACKS
        // ════════════════════════════════════════════════════════════════

        protected virtual void Awake()
        {
            // Initialize is guarded by _initialized, so a call through EnsureInitialized before
            // Awake makes this call a no-op.
            Initialize();
        }

        protected virtual void OnDisable()
        {
            // Stopping tweens on disable keeps them from running on an inactive object; the values
            // are left where the tweens stopped.
            KillAllTweens();
        }

        protected virtual void OnDestroy()
        {
            KillAllTweens();
        }

        // ════════════════════════════════════════════════════════════════
        // INITIALIZATION
        // ════════════════════════════════════════════════════════════════

        protected virtual void Initialize()
        {
            if (_initialized) return;

            _rectTransform = GetComponent<RectTransform>();
            // The CanvasGroup is optional and may be null, so every use of it is null-checked.
            _canvasGroup = GetComponent<CanvasGroup>();
            
            DetectLayoutGroup();
            // The order matters: the RectTransform has to be fetched before its current values can
            // be cached.
            CacheOriginalState();

            _initialized = true;
        }

        private void DetectLayoutGroup()
        {
            _isInLayoutGroup = false;
            if (transform.parent != null)
            {
                // Only the immediate parent is checked, and only at initialization, so reparenting
                // later does not update the flag.
                _isInLayoutGroup = transform.parent.GetComponent<LayoutGroup>() != null;
            }
        }

        /// <summary>
        /// 외부에서 초기화 상태를 보장하기 위해 호출합니다.
        /// </summary>
        public void EnsureInitialized()
        {
            Initialize();
        }

        protected virtual void CacheOriginalState()
        {
            // RequireComponent normally guarantees the RectTransform, but the null check keeps
            // caching from throwing if it is missing.
            if (_rectTransform != null)
            {
                _originalScale = _rectTransform.localScale;
                _originalPosition = _rectTransform.anchoredPosition;
                _originalRotation = _rectTransform.localEulerAngles;
            }

            if (_canvasGroup != null)
            {
                _originalAlpha = _canvasGroup.alpha;
            }
        }

        /// <summary>
        /// 원본 상태를 다시 캐싱합니다. 다른 스크립트에서 레이아웃을 변경한 후 호출하세요.
        /// </summary>
        public void RefreshOriginalState()
        {
            // Only the cached values are refreshed; the layout-group flag stays as it was detected
            // during initialization.
            CacheOriginalState();
        }

        // ════════════════════════════════════════════════════════════════
        // TWEEN MANAGEMENT
        // ════════════════════════════════════════════════════════════════

        protected Tween RegisterTween(Tween tween)
        {
            if (tween == null) return null;

            if (_ignoreTimeScale)
            {
                // SetUpdate(true) makes the tween use unscaled time, so it ignores Time.timeScale.
                tween.SetUpdate(true);
            }

            // 트윈에 객체 정보 설정 (DOTween 중앙 관리)
            tween.SetTarget(this);
            // SetTarget lets DOTween.Kill(this) find the tween, and SetLink makes DOTween kill it
            // when the GameObject is destroyed.
            tween.SetLink(this.gameObject);

            _activeTweens.Add(tween);
            // The removal runs when the tween is killed, either by KillAllTweens or by DOTween
            // itself, which keeps the list from holding dead tweens.
            tween.OnKill(() => _activeTweens.Remove(tween));
            return tween;
        }

        protected Sequence CreateSequence()
        {
            // Sequences are not added to _activeTweens; the DOTween.Kill(this) call in
            // KillAllTweens is what stops them.
            var seq = DOTween.Sequence();
            if (_ignoreTimeScale)
            {
                seq.SetUpdate(true);
            }
            // 시퀀스에도 객체 정보 설정
            seq.SetTarget(this);
            seq.SetLink(this.gameObject);
            // The sequence is returned empty and unstarted, so the caller must append tweens to
            // it.
            return seq;
        }

        protected void KillAllTweens()
        {
            // 명시적으로 추적 중인 트윈들 제어
            foreach (var tween in _activeTweens.ToArray())
            {
                // The loop runs over a copy because Kill triggers the OnKill callback, which
                // removes the tween from _activeTweens while the loop is running.
                if (tween != null)
                    tween.Kill(false);
            }
            // Kill(false) stops a tween without jumping it to its end values.
            _activeTweens.Clear();

            // 추가적으로 이 객체에 바인딩된 모든 트윈을 DOTween 시스템에서 안전하게 제거
            DOTween.Kill(this, false);
        }

        // ════════════════════════════════════════════════════════════════
        // RESET
        // ════════════════════════════════════════════════════════════════

        public virtual void ResetToOriginal()
        {
            // Tweens are killed first so that a running tween cannot overwrite the restored values
            // on its next update.
            KillAllTweens();

            if (_rectTransform != null)
            {
                _rectTransform.localScale = _originalScale;
                _rectTransform.localEulerAngles = _originalRotation;
                
                // Layout Group 위치 보호
                if (!_isInLayoutGroup)
                {
                    // Under a LayoutGroup the layout controls the position, so only scale,
                    // rotation and alpha are restored.
                    _rectTransform.anchoredPosition = _originalPosition;
                }
            }

            if (_canvasGroup != null)
            {
                _canvasGroup.alpha = _originalAlpha;
            }
        }

        /// <summary>
        /// Layout Group 상태를 고려한 안전한 위치 복원
        /// </summary>
        protected Vector2 GetLayoutSafePosition()
        {
            // Layout Group 아래에 있으면 현재 위치 유지
            if (_isInLayoutGroup)
            {
                // This reads _rectTransform directly, so it needs Initialize to have run first.
                return _rectTransform.anchoredPosition;
            }
            return _originalPosition;
        }

        // ════════════════════════════════════════════════════════════════
        // COMMON ANIMATIONS
        // ════════════════════════════════════════════════════════════════

        public virtual void PunchScale(float intensity = -1f, float duration = 0.3f)
        {
            if (!IsJuiceEnabled) return;

            // A non-positive intensity selects the preset value, falling back to 0.15; e.g. 0.15
            // punches the scale by (0.15, 0.15, 0.15) with 6 vibrations and elasticity 0.7.
            float punchInt = intensity > 0 ? intensity : (Preset?.punchIntensity ?? 0.15f);
            _rectTransform.DOKill(false);
            // Snapping back to the cached scale keeps repeated punches from building on top of a
            // scale left partway through an earlier punch.
            _rectTransform.localScale = _originalScale;

            RegisterTween(_rectTransform.DOPunchScale(Vector3.one * punchInt, duration, 6, 0.7f));
        }

        public virtual void ShakeHorizontal(float strength = -1f, float duration = 0.4f)
        {
            if (!IsJuiceEnabled) return;

            // Layout Group 아래에 있는지 체크
            if (_isInLayoutGroup)
            {
                // Layout Group 안에서는 anchoredPosition을 변경하지 않고 localEulerAngles만 사용
                float shakeAmount = strength > 0 ? strength * 0.4f : (Preset?.shakeIntensity ?? 8f) * 0.4f;
                // Inside a layout the shake becomes a rotation around z at 40% of the strength;
                // e.g. the default 8 gives 3.2 degrees.
                int shakeVibrato = Preset?.shakeVibrato ?? 10;

                _rectTransform.DOKill(false);
                _rectTransform.localEulerAngles = _originalRotation;

                // Starting from the cached rotation keeps successive shakes from drifting the
                // angle.
                RegisterTween(_rectTransform.DOShakeRotation(duration, new Vector3(0f, 0f, shakeAmount), shakeVibrato, 90f, true, ShakeRandomnessMode.Harmonic));
                return;
            }

            // Layout Group 바깥에서는 기존 방식대로 Position 사용
            float shake = strength > 0 ? strength : (Preset?.shakeIntensity ?? 8f);
            int vibrato = Preset?.shakeVibrato ?? 10;

            _rectTransform.DOKill(false);
            // The position is reset to the cached anchoredPosition first, so the shake always
            // starts from the resting spot.
            _rectTransform.anchoredPosition = _originalPosition;

            // The Vector2 strength (shake, 0) limits the motion to the x axis.
            RegisterTween(_rectTransform.DOShakeAnchorPos(duration, new Vector2(shake, 0f), vibrato, 90f));
        }

        public virtual void Shake(float strength = -1f, float duration = 0.4f)
        {
            if (!IsJuiceEnabled) return;

            // Layout Group 아래에 있는지 체크
            if (_isInLayoutGroup)
            {
                // Layout Group 안에서는 anchoredPosition을 변경하지 않고 localEulerAngles만 사용
                float shakeAmount = strength > 0 ? strength * 0.4f : (Preset?.shakeIntensity ?? 8f) * 0.4f;
                int shakeVibrato = Preset?.shakeVibrato ?? 10;

                _rectTransform.DOKill(false);
                _rectTransform.localEulerAngles = _originalRotation;

                RegisterTween(_rectTransform.DOShakeRotation(duration, new Vector3(0f, 0f, shakeAmount), shakeVibrato, 90f, true, ShakeRandomnessMode.Harmonic));
                return;
            }

            // Layout Group 바깥에서는 기존 방식대로 Position 사용
            float shake = strength > 0 ? strength : (Preset?.shakeIntensity ?? 8f);
            int vibrato = Preset?.shakeVibrato ?? 10;

            _rectTransform.DOKill(false);
            _rectTransform.anchoredPosition = _originalPosition;

            // Passing a single float strength lets DOTween shake along both x and y, which is the
            // difference from ShakeHorizontal.
            RegisterTween(_rectTransform.DOShakeAnchorPos(duration, shake, vibrato, 90f));
        }

        // ════════════════════════════════════════════════════════════════
        // EVENT INVOCATION
        // ════════════════════════════════════════════════════════════════

        protected void InvokeStart() => OnAnimationStart?.Invoke();
        /// <summary>
        /// With the null-conditional call, firing an event that has no UnityEvent instance assigned
        /// does nothing.
        /// </summary>
        protected void InvokeComplete() => OnAnimationComplete?.Invoke();
    }
}
