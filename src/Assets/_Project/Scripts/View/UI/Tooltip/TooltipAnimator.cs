/*
 * Animates a tooltip's show and hide transitions, plus extra effects: a looping glow, progress-bar
 * fills, number count-ups and scale punches. The show and hide sequences share one sequence field
 * and one counter. Each kill and each new sequence bumps the counter. Completion and kill
 * callbacks act only if the counter still holds the value they captured, so a sequence that was
 * replaced or cleaned up cannot clear the newer reference or fire its callback. After Cleanup,
 * every public method except StopGlowPulse does nothing. The exceptions are that PlayHideAnimation
 * still runs its callback and AnimateNumber still writes the final text.
 */
using System;
using UnityEngine;
using DG.Tweening;
using UnityEngine.UI;
using TMPro;

namespace Forge.View.UI.Tooltip
{
    /// <summary>
    /// Handles all tooltip animations with juice effects.
    /// Uses sequence ID pattern to prevent animation interference.
    /// </summary>
    public class TooltipAnimator
    {
        /// <summary>
        /// The container receives scale and anchored-position tweens and the canvas group receives
        /// alpha tweens; the config supplies every duration, ease, start scale and offset used
        /// here.
        /// </summary>
        private readonly RectTransform _container;
        private readonly CanvasGroup _canvasGroup;
        private readonly TooltipConfigSO _config;
        
        /// <summary>
        /// Holds only the current show or hide sequence; it is set to null on completion, on kill
        /// of the current sequence, and in KillActiveSafely and Cleanup.
        /// </summary>
        private Sequence _activeSequence;
        private Tween _glowTween;
        private bool _isDisposed;
        /// <summary>
        /// Callbacks compare their captured id with this value; any later increment turns older
        /// callbacks into no-ops.
        /// </summary>
        private int _currentSequenceId; // Track sequence to prevent interference

        /// <summary>
        /// True only while a show or hide sequence is referenced, still alive in DOTween and not
        /// paused; the glow and the per-element tweens do not count.
        /// </summary>
        public bool IsAnimating => _activeSequence != null && _activeSequence.IsActive() && _activeSequence.IsPlaying();

        public TooltipAnimator(
            RectTransform container, 
            CanvasGroup canvasGroup, 
            TooltipConfigSO config)
        {
            _container = container;
            _canvasGroup = canvasGroup;
            _config = config;
            _isDisposed = false;
        }

        // ══════════════════════════════════════════════════════════════
        // PUBLIC API
        // ══════════════════════════════════════════════════════════════

        public void PlayShowAnimation(Action onComplete = null)
        {
            // Safety guards
            if (_isDisposed || _container == null || _canvasGroup == null) return;

            // SAFETY: Increment sequence ID to invalidate any old animations
            KillActiveSafely();
            // KillActiveSafely already incremented the counter, so each call advances it by two;
            // only this second value is captured by the new sequence's callbacks.
            int sequenceId = ++_currentSequenceId;
            
            // The tooltip restarts from transparent and shrunk to StartScale, whatever state an
            // interrupted animation left it in.
            _canvasGroup.alpha = 0f;
            _container.localScale = Vector3.one * _config.StartScale;
            
            // The tween's target position is whatever anchoredPosition holds at call time; the
            // tooltip is then shifted by StartOffsetY (default -12, so 12 units lower) and slides
            // back up to it.
            Vector2 originalPos = _container.anchoredPosition;
            _container.anchoredPosition = originalPos + new Vector2(0, _config.StartOffsetY);

            // SetUpdate(true) drives the sequence with unscaled time, so it still plays when
            // Time.timeScale is 0; fade, scale and slide run in parallel over ShowDuration.
            _activeSequence = DOTween.Sequence()
                .SetId($"TooltipShow_{_container.GetInstanceID()}_{sequenceId}") // Unique ID per sequence
                .SetUpdate(true)
                .SetAutoKill(true)
                .SetRecyclable(true)
                .Append(_canvasGroup.DOFade(1f, _config.ShowDuration).SetEase(Ease.OutQuad))
                .Join(_container.DOScale(1f, _config.ShowDuration).SetEase(_config.ShowEase))
                .Join(_container.DOAnchorPos(originalPos, _config.ShowDuration).SetEase(_config.ShowEase))
                .OnComplete(() =>
                {
                    // Only invoke if this is still the current active sequence
                    if (!_isDisposed && sequenceId == _currentSequenceId)
                    {
                        // The reference is cleared before the callback so that a callback starting
                        // another animation sees no active sequence.
                        _activeSequence = null;
                        onComplete?.Invoke();
                    }
                })
                .OnKill(() =>
                {
                    // Clear reference if still current
                    if (sequenceId == _currentSequenceId)
                    {
                        // DOTween also raises OnKill when an auto-killed sequence finishes, and
                        // when the linked GameObject is destroyed; a stale sequence skips this
                        // because the counter has moved on.
                        _activeSequence = null;
                    }
                });
                
            if (_container != null && _container.gameObject != null)
            {
                // Linking makes DOTween kill the sequence if the container's GameObject is
                // destroyed mid-animation.
                _activeSequence.SetLink(_container.gameObject);
            }
        }

        /// <summary>
        /// Fades to transparent and shrinks back to StartScale over HideDuration without moving the
        /// tooltip; when guarded out, the callback still runs at once so the caller's follow-up
        /// step, such as deactivating the tooltip, is not lost.
        /// </summary>
        public void PlayHideAnimation(Action onComplete = null)
        {
            // Safety guards
            if (_isDisposed || _container == null || _canvasGroup == null)
            {
                onComplete?.Invoke();
                return;
            }

            KillActiveSafely();
            int sequenceId = ++_currentSequenceId;

            _activeSequence = DOTween.Sequence()
                .SetId($"TooltipHide_{_container.GetInstanceID()}_{sequenceId}") // Unique ID
                .SetUpdate(true)
                .SetAutoKill(true)
                .SetRecyclable(true)
                .Append(_canvasGroup.DOFade(0f, _config.HideDuration).SetEase(_config.HideEase))
                .Join(_container.DOScale(_config.StartScale, _config.HideDuration).SetEase(_config.HideEase))
                .OnComplete(() =>
                {
                    // Only invoke if this is still the current active sequence
                    if (!_isDisposed && sequenceId == _currentSequenceId)
                    {
                        _activeSequence = null;
                        onComplete?.Invoke();
                    }
                })
                .OnKill(() =>
                {
                    // Clear reference if still current
                    if (sequenceId == _currentSequenceId)
                    {
                        _activeSequence = null;
                    }
                });
                
            if (_container != null && _container.gameObject != null)
            {
                _activeSequence.SetLink(_container.gameObject);
            }
        }

        /// <summary>
        /// Snaps alpha and scale to the shown (1, 1) or hidden (0, StartScale) state with no tween
        /// and no callbacks; anchoredPosition is left as is.
        /// </summary>
        public void CompleteImmediately(bool showState)
        {
            if (_isDisposed || _canvasGroup == null || _container == null) return;

            KillActiveSafely();
            
            _canvasGroup.alpha = showState ? 1f : 0f;
            _container.localScale = showState ? Vector3.one : Vector3.one * _config.StartScale;
        }

        // ══════════════════════════════════════════════════════════════
        // JUICE EFFECTS
        // ══════════════════════════════════════════════════════════════

        public void StartGlowPulse(Image glowImage, Color baseColor)
        {
            // Only one glow tween is tracked, so starting a glow on a new image stops the glow on
            // the previous one.
            if (_isDisposed || !_config.EnableElementGlow || glowImage == null) return;

            StopGlowPulse();

            var glowColor = baseColor;
            glowColor.a = _config.GlowIntensity;

            // The pulse swings between 30% of GlowIntensity and the full value; with the default
            // 0.35 that is alpha 0.105 to 0.35, keeping the base RGB.
            var originalColor = baseColor;
            originalColor.a = _config.GlowIntensity * 0.3f;
            glowImage.color = originalColor;

            // Each half-cycle lasts 1/GlowPulseSpeed seconds (about 0.83 s at 1.2); -1 loops
            // forever in Yoyo, and auto-kill is off, so only StopGlowPulse, Cleanup or the link
            // ends it.
            _glowTween = glowImage.DOColor(glowColor, 1f / _config.GlowPulseSpeed)
                .SetLoops(-1, LoopType.Yoyo)
                .SetEase(Ease.InOutSine)
                .SetUpdate(true)
                .SetAutoKill(false)
                .SetRecyclable(true);
                
            if (glowImage.gameObject != null)
            {
                _glowTween.SetLink(glowImage.gameObject);
            }
        }

        /// <summary>
        /// Safe to call when no glow runs; it has no disposed check, so it still works after
        /// Cleanup.
        /// </summary>
        public void StopGlowPulse()
        {
            if (_glowTween != null && _glowTween.IsActive())
            {
                _glowTween.Kill();
            }
            _glowTween = null;
        }

        /// <summary>
        /// Animates progress bar fill.
        /// </summary>
        public void AnimateProgressFill(Image fillImage, float targetValue, float duration = 0.3f)
        {
            // Killing with complete=true jumps any running fill tween on this image to its end
            // value, so the new tween starts from that value instead of a midpoint.
            if (_isDisposed || fillImage == null) return;
            
            // Complete and kill existing tweens on this specific image
            DOTween.Kill(fillImage, true);
            
            fillImage.DOFillAmount(targetValue, duration)
                .SetEase(Ease.OutQuad)
                .SetUpdate(true)
                .SetRecyclable(true)
                .SetLink(fillImage.gameObject); // Link to GameObject
        }

        /// <summary>
        /// Animates a number value with count-up effect.
        /// </summary>
        public void AnimateNumber(TextMeshProUGUI textField, int targetValue, string format = "{0}")
        {
            // Even when disposed, the final text is still written so the field never shows a stale
            // number.
            if (_isDisposed || textField == null)
            {
                if (textField != null) textField.text = string.Format(format, targetValue);
                return;
            }

            if (!_config.EnableNumberAnimation)
            {
                textField.text = string.Format(format, targetValue);
                return;
            }
            
            // Complete and kill existing tweens on this specific text
            DOTween.Kill(textField, true);
            
            // Counting always starts at 0, not at the number already shown; a target of 120 climbs
            // 0→120 over NumberAnimDuration with OutQuad easing.
            int currentValue = 0;
            DOTween.To(
                () => currentValue,
                x => 
                {
                    currentValue = x;
                    if (textField != null) textField.text = string.Format(format, currentValue);
                },
                targetValue,
                _config.NumberAnimDuration
            )
            .SetEase(Ease.OutQuad)
            .SetUpdate(true)
            .SetRecyclable(true)
            .SetLink(textField.gameObject); // Link to GameObject
        }

        /// <summary>
        /// Punch scale effect for emphasis.
        /// </summary>
        public void PunchElement(RectTransform element, float intensity = 0.1f)
        {
            // Completing prior tweens and resetting the scale to one stops repeated punches from
            // stacking into a drifting base scale.
            if (_isDisposed || element == null) return;

            // Complete and kill existing tweens on this element
            DOTween.Kill(element, true);
            element.localScale = Vector3.one; // Reset first
            
            // A punch of intensity × scale over 0.3 s with vibrato 5 and elasticity 0.5, returning
            // to scale one.
            element.DOPunchScale(Vector3.one * intensity, 0.3f, 5, 0.5f)
                .SetUpdate(true)
                .SetRecyclable(true)
                .SetLink(element.gameObject); // Link to GameObject
        }

        // ══════════════════════════════════════════════════════════════
        // CLEANUP
        // ══════════════════════════════════════════════════════════════

        /// <summary>
        /// Kills active sequences but increments ID to safely ignore late callbacks.
        /// </summary>
        private void KillActiveSafely()
        {
            // Bumping the counter first means the killed sequence's OnKill sees a mismatched id
            // and leaves the field alone.
            _currentSequenceId++; // Invalidate old callbacks
            
            if (_activeSequence != null && _activeSequence.IsActive())
            {
                // Kill(false) stops without jumping to the end state, so OnComplete and the
                // caller's callback are not invoked.
                _activeSequence.Kill(false);
            }
            _activeSequence = null;
        }

        /// <summary>
        /// Ends all animation ownership for good; after this, the guards turn most calls into
        /// no-ops.
        /// </summary>
        public void Cleanup()
        {
            _isDisposed = true;
            _currentSequenceId++; // Invalidate everything

            // Kill sequences without calling callbacks
            if (_activeSequence != null && _activeSequence.IsActive())
            {
                _activeSequence.Kill(false);
            }
            _activeSequence = null;

            // Kill glow
            if (_glowTween != null && _glowTween.IsActive())
            {
                _glowTween.Kill(false);
            }
            _glowTween = null;

            // Extra safety: Kill all tweens targeting these
            if (_container != null) DOTween.Kill(_container);
            if (_canvasGroup != null) DOTween.Kill(_canvasGroup);
        }
    }
}
