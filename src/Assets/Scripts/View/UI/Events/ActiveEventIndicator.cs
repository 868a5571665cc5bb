/*
 * Displays the active pre-wave event as a single on-screen badge, reachable through a static
 * instance. Show fills in the icon or a text glyph tinted with the event colour, fades the badge
 * in and starts looping scale and glow pulses. Hide stops the pulses and either deactivates at
 * once or fades out and clears state when the fade completes. Refresh reads the event system and
 * calls Show or Hide to match it. Hovering pauses the scale pulse, enlarges the badge and opens a
 * tooltip, and leaving shrinks it back and restarts the pulse.
 */
using DG.Tweening;
using Forge.Core.Data.Events;
using Forge.Core.Systems.Events;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Forge.View.UI.Events
{
    /// <summary>
    /// Visual indicator for currently active events.
    /// Shows event icon with pulse animation and tooltip on hover.
    /// </summary>
    public class ActiveEventIndicator : MonoBehaviour,
        IPointerEnterHandler, IPointerExitHandler
    {
        /// <summary>
        /// Set in Awake by the first copy; later copies destroy themselves, and OnDestroy clears it
        /// only when this object is the registered one.
        /// </summary>
        public static ActiveEventIndicator Instance { get; private set; }

        [Header("═══ VISUALS ═══")]
        [SerializeField] private RectTransform _indicatorRect;
        [SerializeField] private CanvasGroup _canvasGroup;
        [SerializeField] private Image _iconImage;
        [SerializeField] private Image _backgroundImage;
        [SerializeField] private Image _glowImage;
        [SerializeField] private TextMeshProUGUI _kanjiText;

        [Header("═══ TOOLTIP ═══")]
        [SerializeField] private EventTooltip _tooltip;

        [Header("═══ ANIMATION ═══")]
        [SerializeField] private float _pulseScale = 1.08f;
        [SerializeField] private float _pulseDuration = 1.2f;
        /// <summary>
        /// Show fades and scales in over this time, and Hide fades out over 70% of it: 0.25 * 0.7 =
        /// 0.175s.
        /// </summary>
        [SerializeField] private float _fadeDuration = 0.25f;

        private WuXingEventSO _currentEvent;
        private Tween _pulseTween;
        private Tween _glowTween;
        /// <summary>
        /// Kept so Show can kill a fade-out still running; otherwise that sequence's OnComplete
        /// would deactivate the badge and clear the event right after it was shown again.
        /// </summary>
        private Tween _hideTween;
        private bool _isVisible;
        private bool _isHovered;

        public bool IsVisible => _isVisible;
        public WuXingEventSO CurrentEvent => _currentEvent;

        private void Awake()
        {
            if (Instance != null && Instance != this)
            {
                Destroy(gameObject);
                return;
            }
            Instance = this;

            // Start hidden
            if (_canvasGroup != null)
                _canvasGroup.alpha = 0f;

            // Deactivates right after registering, so the badge stays hidden until Show activates
            // it.
            gameObject.SetActive(false);
        }

        private void OnDisable()
        {
            _isHovered = false;
            // Closes the tooltip without animation whenever the badge is deactivated, either by
            // Hide or by the end of the hide fade.
            _tooltip?.HideImmediate();
        }

        private void OnDestroy()
        {
            _pulseTween?.Kill();
            _glowTween?.Kill();
            if (Instance == this) Instance = null;
        }

        /// <summary>
        /// Show the indicator for an active event.
        /// </summary>
        public void Show(WuXingEventSO eventData)
        {
            // A null event is ignored and leaves the current state as it is.
            if (eventData == null) return;

            _hideTween?.Kill();
            _hideTween = null;

            _currentEvent = eventData;
            // Activated before the tweens start; _isVisible is set only once the visuals and
            // animations are in place.
            gameObject.SetActive(true);

            SetupVisuals(eventData);
            PlayShowAnimation();
            StartPulseAnimation();
            _isVisible = true;
        }

        /// <summary>
        /// Hide the indicator.
        /// </summary>
        public void Hide(bool immediate = false)
        {
            if (!gameObject.activeSelf) return;

            _isHovered = false;
            _tooltip?.HideImmediate();
            StopPulseAnimation();

            // The immediate path resets the state at once. The animated path defers this to the
            // hide sequence, so IsVisible and CurrentEvent stay set while the fade runs.
            if (immediate)
            {
                if (_canvasGroup != null)
                    _canvasGroup.alpha = 0f;
                gameObject.SetActive(false);
                _isVisible = false;
                _currentEvent = null;
            }
            else
            {
                PlayHideAnimation();
            }
        }

        /// <summary>
        /// Refresh the indicator to match current event state.
        /// </summary>
        public void Refresh()
        {
            // Without the event system nothing changes. Each call with an active event goes
            // through Show again, which replays the entrance even for the same event.
            if (PreWaveEventSystem.Instance == null) return;

            if (PreWaveEventSystem.Instance.HasActiveEvent)
            {
                Show(PreWaveEventSystem.Instance.CurrentEvent);
            }
            else
            {
                Hide();
            }
        }

        private void SetupVisuals(WuXingEventSO eventData)
        {
            Color eventColor = eventData.EventColor;

            // Icon
            if (_iconImage != null)
            {
                if (eventData.EventIcon != null)
                {
                    _iconImage.sprite = eventData.EventIcon;
                    _iconImage.gameObject.SetActive(true);
                }
                else
                {
                    _iconImage.gameObject.SetActive(false);
                }
            }

            // Kanji fallback
            if (_kanjiText != null)
            {
                _kanjiText.text = eventData.ElementKanji;
                _kanjiText.color = eventColor;
                // The glyph is shown only when the event has no icon, so it works as the fallback
                // for the hidden icon.
                _kanjiText.gameObject.SetActive(eventData.EventIcon == null);
            }

            // Background tint
            if (_backgroundImage != null)
            {
                Color bgColor = eventColor;
                // Replaces the event colour's own alpha, giving a faint 25% tint; the glow below
                // uses 40%.
                bgColor.a = 0.25f;
                _backgroundImage.color = bgColor;
            }

            // Glow color
            if (_glowImage != null)
            {
                Color glowColor = eventColor;
                glowColor.a = 0.4f;
                _glowImage.color = glowColor;
            }
        }

        private void PlayShowAnimation()
        {
            // With no canvas group the entrance animation is skipped entirely.
            if (_canvasGroup == null) return;

            _canvasGroup.alpha = 0f;
            if (_indicatorRect != null)
                _indicatorRect.localScale = Vector3.one * 0.7f;

            var seq = DOTween.Sequence();

            seq.Append(_canvasGroup.DOFade(1f, _fadeDuration).SetEase(Ease.OutQuad));

            if (_indicatorRect != null)
            {
                // Join runs the scale tween in parallel with the fade rather than after it.
                seq.Join(_indicatorRect.DOScale(Vector3.one, _fadeDuration)
                    .SetEase(Ease.OutBack));
            }

            // Ties the sequence's lifetime to this GameObject.
            seq.SetLink(gameObject);
        }

        private void PlayHideAnimation()
        {
            // With no canvas group the sequence has no fade, and its completion callback
            // deactivates the badge without a visible transition.
            var seq = DOTween.Sequence();

            if (_canvasGroup != null)
            {
                seq.Append(_canvasGroup.DOFade(0f, _fadeDuration * 0.7f)
                    .SetEase(Ease.InQuad));
            }

            seq.OnComplete(() =>
            {
                gameObject.SetActive(false);
                _isVisible = false;
                _currentEvent = null;
            });

            seq.SetLink(gameObject);
            _hideTween = seq;
        }

        private void StartPulseAnimation()
        {
            // Stopping first keeps repeated Show calls from stacking pulse tweens.
            StopPulseAnimation();

            if (_indicatorRect == null) return;

            // Scale pulse
            _pulseTween = _indicatorRect.DOScale(Vector3.one * _pulseScale, _pulseDuration * 0.5f)
                .SetEase(Ease.InOutSine)
                .SetLoops(-1, LoopType.Yoyo)
                .SetLink(gameObject);

            // Glow pulse
            if (_glowImage != null)
            {
                // On the Show path SetupVisuals has just set the alpha to 0.4, so the yoyo swings
                // the glow between 0.4 and 0.6 without end.
                var baseAlpha = _glowImage.color.a;
                _glowTween = DOTween.To(
                    () => _glowImage.color.a,
                    x =>
                    {
                        var c = _glowImage.color;
                        c.a = x;
                        _glowImage.color = c;
                    },
                    baseAlpha * 1.5f,
                    _pulseDuration * 0.5f
                ).SetEase(Ease.InOutSine)
                .SetLoops(-1, LoopType.Yoyo)
                .SetLink(gameObject);
            }
        }

        private void StopPulseAnimation()
        {
            _pulseTween?.Kill();
            _glowTween?.Kill();
            _pulseTween = null;
            _glowTween = null;

            // Restores normal scale so a killed pulse does not leave the badge stuck mid-pulse.
            if (_indicatorRect != null)
                _indicatorRect.localScale = Vector3.one;
        }

        public void OnPointerEnter(PointerEventData eventData)
        {
            _isHovered = true;

            if (_tooltip != null && _currentEvent != null)
            {
                _tooltip.Show(_currentEvent, eventData.position);
            }

            // Only the scale pulse is killed here; the glow pulse keeps running while hovered.
            _pulseTween?.Kill();

            if (_indicatorRect != null)
            {
                _indicatorRect.DOScale(Vector3.one * 1.15f, 0.15f)
                    .SetEase(Ease.OutBack)
                    .SetLink(gameObject);
            }
        }

        public void OnPointerExit(PointerEventData eventData)
        {
            _isHovered = false;

            _tooltip?.Hide();

            if (_indicatorRect != null)
            {
                _indicatorRect.DOScale(Vector3.one, 0.1f)
                    .SetEase(Ease.OutQuad)
                    .OnComplete(StartPulseAnimation)
                    .SetLink(gameObject);
            }
        }
    }
}
