/*
 * Shows and hides the wave information panel as the game loop changes phase, keeping it visible
 * during Setup and Combat and hidden otherwise. Start subscribes to the GameLoopManager singleton
 * and hides the panel, and OnStateChanged calls Show or Hide only when visibility must change.
 * Both share one sequence field and kill the running sequence before building their own. Show also
 * starts a looping glow pulse, which Hide stops.
 */
using UnityEngine;
using TMPro;
using UnityEngine.UI;
using DG.Tweening;
using Forge.Core.Systems;
using Forge.Core.Enums;

namespace Forge.View.UI
{
    /// <summary>
    /// UI que mostra informações da wave atual durante o Setup e o Combat.
    /// </summary>
    public class WaveInfoUI : MonoBehaviour
    {
        [Header("═══ COMPONENTS ═══")]
        [SerializeField] private CanvasGroup _canvasGroup;
        [SerializeField] private RectTransform _container;

        [Header("Text Elements")]
        [SerializeField] private TextMeshProUGUI _waveTitleText;
        [SerializeField] private TextMeshProUGUI _waveNumberText;
        [SerializeField] private TextMeshProUGUI _waveDescriptionText; // "Wave 5 - Elite Battle!"

        [Header("Visual Elements")]
        [SerializeField] private Image _waveTypeIcon;
        [SerializeField] private Image _backgroundGlow;
        [SerializeField] private RectTransform _borderEffect; // Para Boss waves
        [SerializeField] private GameObject _bossBorderEffect;
        [SerializeField] private ParticleSystem _transitionParticles;

        [Header("═══ COLORS ═══")]
        [SerializeField] private Color _normalColor = Color.white;
        [SerializeField] private Color _eliteColor = new Color(0.7f, 0.3f, 0.9f); // Purple
        [SerializeField] private Color _bossColor = new Color(1f, 0.2f, 0.2f); // Red
        [SerializeField] private Color _bonusColor = new Color(1f, 0.85f, 0.2f); // Gold

        [Header("═══ ICONS ═══")]
        [SerializeField] private Sprite _normalIcon;
        [SerializeField] private Sprite _eliteIcon;
        [SerializeField] private Sprite _bossIcon;
        [SerializeField] private Sprite _bonusIcon;

        [Header("═══ ANIMATION SETTINGS ═══")]
        [SerializeField] private float _showDuration = 0.5f;
        [SerializeField] private float _hideDuration = 0.3f;
        [SerializeField] private Ease _showEase = Ease.OutBack;
        [SerializeField] private Ease _hideEase = Ease.InBack;

        private bool _isVisible = false;
        private Sequence _currentSequence;
        private Tween _glowPulseTween;

        private void Start()
        {
            // Subscribe to phase changes
            if (GameLoopManager.Instance != null)
            {
                // If the singleton does not exist yet at Start, no subscription is made and the
                // panel stays hidden.
                GameLoopManager.Instance.OnPhaseChanged += OnStateChanged;
            }

            // Start hidden
            _canvasGroup.alpha = 0f;
            // Start uses both _canvasGroup and _container without a null check, so both must be
            // assigned.
            _container.localScale = Vector3.zero;
        }

        private void OnDestroy()
        {
            _currentSequence?.Kill();
            _glowPulseTween?.Kill();

            if (GameLoopManager.Instance != null)
            {
                GameLoopManager.Instance.OnPhaseChanged -= OnStateChanged;
            }
        }

        private void OnStateChanged(GamePhase newState)
        {
            // Moving from Setup to Combat keeps the panel shown without replaying the entrance
            // animation.
            bool shouldShow = newState == GamePhase.Setup || newState == GamePhase.Combat;

            if (shouldShow && !_isVisible)
            {
                Show();
            }
            else if (!shouldShow && _isVisible)
            {
                Hide();
            }
        }

        private void Show()
        {
            if (_isVisible) return;
            _isVisible = true;

            // Killing the running sequence lets a Show interrupt a Hide midway; the pose reset
            // below then restarts the entrance from a fixed state.
            _currentSequence?.Kill();
            _currentSequence = DOTween.Sequence();

            // Reset state
            _canvasGroup.alpha = 0f;
            // The panel starts at 30% size, tilted -10 degrees on Z and transparent. Alpha fades
            // in over half of _showDuration (0.25 s by default), while scale and rotation run
            // together over the full 0.5 s.
            _container.localScale = Vector3.one * 0.3f;
            _container.localRotation = Quaternion.Euler(0, 0, -10f);

            // Animate in: Fade + Scale + Rotate
            _currentSequence
                .Append(DOTween.To(() => _canvasGroup.alpha, x => _canvasGroup.alpha = x, 1f, _showDuration * 0.5f))
                .Join(_container.DOScale(1f, _showDuration).SetEase(_showEase))
                .Join(_container.DORotate(Vector3.zero, _showDuration, RotateMode.Fast).SetEase(Ease.OutBack));

            // Start glow pulse
            StartGlowPulse();
        }

        private void Hide()
        {
            if (!_isVisible) return;
            _isVisible = false;

            _glowPulseTween?.Kill();
            _currentSequence?.Kill();
            // Hide does not reset the pose, so interrupting a Show shrinks and fades from wherever
            // it had reached: by default it scales to 30% in 0.3 s and reaches zero alpha in 0.24
            // s.
            _currentSequence = DOTween.Sequence();

            // Animate out
            _currentSequence
                .Append(_container.DOScale(0.3f, _hideDuration).SetEase(_hideEase))
                .Join(DOTween.To(() => _canvasGroup.alpha, x => _canvasGroup.alpha = x, 0f, _hideDuration * 0.8f));
        }

        private void StartGlowPulse()
        {
            if (_backgroundGlow == null) return;

            _glowPulseTween?.Kill();
            // Alpha runs from 0.4 to 0.8 over 0.8 s and back in a yoyo loop, a full cycle of 1.6
            // s; the previous pulse is killed first so loops never stack.
            _glowPulseTween = DOTween.ToAlpha(
                    () => _backgroundGlow.color,
                    x => _backgroundGlow.color = x,
                    0.8f,
                    0.8f
                ).From(0.4f)
                .SetLoops(-1, LoopType.Yoyo)
                .SetEase(Ease.InOutSine);
        }
    }
}
