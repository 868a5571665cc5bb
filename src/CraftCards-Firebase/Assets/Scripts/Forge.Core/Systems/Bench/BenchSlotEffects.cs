/*
 * Drives a bench slot's hover and drop feedback with a glow sprite whose color is tweened through
 * DOTween, a looping scale pulse on valid hovers, and optional particle systems. Outside callers
 * report hover enter, hover exit, drop and release, and these calls update two state flags. Every
 * new glow animation first goes through a shared kill helper that cancels the running color and
 * pulse tweens and resets the sprite scale, so tweens never stack. Release simply routes to hover
 * exit.
 */
using UnityEngine;
using DG.Tweening;

namespace Forge.Core.Systems.Bench
{
    /// <summary>
    /// Additional visual effects for bench slots (optional component)
    /// Can be attached alongside BenchSlotAnimator for extra polish
    /// </summary>
    public class BenchSlotEffects : MonoBehaviour
    {
        [Header("Glow Effect")]
        [SerializeField] private SpriteRenderer _glowSprite;
        /// <summary>
        /// Zero alpha keeps the glow invisible at rest, and Awake applies this color at once.
        /// </summary>
        [SerializeField] private Color _idleGlowColor = new Color(1, 1, 1, 0);
        [SerializeField] private Color _hoverGlowColor = new Color(0.3f, 1f, 0.5f, 0.5f);
        [SerializeField] private Color _invalidGlowColor = new Color(1f, 0.3f, 0.3f, 0.3f);
        
        [Header("Particle Effect")]
        [SerializeField] private ParticleSystem _hoverParticles;
        [SerializeField] private ParticleSystem _dropParticles;
        
        [Header("Animation")]
        [SerializeField] private float _fadeInDuration = 0.2f;
        [SerializeField] private float _fadeOutDuration = 0.15f;
        [SerializeField] private float _pulseSpeed = 2f;
        
        private bool _isHovering;
        private bool _isValidHover;
        private Tween _glowTween;
        private Tween _pulseTween;

        private void Awake()
        {
            if (_glowSprite != null)
            {
                _glowSprite.color = _idleGlowColor;
            }
            
            if (_hoverParticles != null)
            {
                _hoverParticles.Stop();
            }
        }
        
        private void OnDestroy()
        {
            KillTweens();
        }

        public void OnHoverEnter(bool isValid)
        {
            // Repeated enter calls with the same validity are ignored, so the fade and pulse are
            // not restarted on every call, while a switch between valid and invalid re-animates.
            if (_isHovering && _isValidHover == isValid) return;
            
            _isHovering = true;
            _isValidHover = isValid;
            
            Color targetColor = isValid ? _hoverGlowColor : _invalidGlowColor;
            AnimateGlow(targetColor, true);
            
            if (isValid && _hoverParticles != null)
            {
                _hoverParticles.Play();
            }
        }
        
        public void OnHoverExit()
        {
            // Drop already clears the hover flag, so a release that follows a drop returns here
            // without fading again.
            if (!_isHovering) return;
            
            _isHovering = false;
            AnimateGlow(_idleGlowColor, false);
            
            if (_hoverParticles != null)
            {
                _hoverParticles.Stop();
            }
        }
        
        public void OnDrop()
        {
            _isHovering = false;
            
            if (_glowSprite != null)
            {
                // Killing first stops any pulse and resets the scale before the flash, which goes
                // to white in 0.1 s and back to idle in 0.3 s, and which later kills can cancel.
                KillTweens();
                
                // Flash effect
                _glowTween = DOTween.Sequence()
                    .Append(DOTween.To(() => _glowSprite.color, x => _glowSprite.color = x, Color.white, 0.1f))
                    .Append(DOTween.To(() => _glowSprite.color, x => _glowSprite.color = x, _idleGlowColor, 0.3f));
            }
            
            if (_dropParticles != null)
            {
                _dropParticles.Play();
                if (_hoverParticles != null)
                {
                    _hoverParticles.Stop();
                }
            }
            else if (_hoverParticles != null)
            {
                _hoverParticles.Emit(20);
                _hoverParticles.Stop();
            }
        }
        
        public void OnRelease()
        {
            OnHoverExit();
        }

        private void AnimateGlow(Color targetColor, bool startPulse)
        {
            if (_glowSprite == null) return;
            
            KillTweens();
            
            // With the defaults, a fade in takes 0.2 s and a fade out takes 0.15 s.
            float fadeDuration = startPulse ? _fadeInDuration : _fadeOutDuration;
            
            _glowTween = DOTween.To(
                () => _glowSprite.color,
                x => _glowSprite.color = x,
                targetColor,
                fadeDuration
            ).SetEase(Ease.OutQuad);
            
            // Only valid hovers pulse, and invalid hovers keep a still tint. At a pulse speed of
            // 2, each half cycle lasts 0.5 s, and the scale yoyoes toward 1.1 without end until it
            // is killed.
            if (startPulse && _isValidHover)
            {
                _pulseTween = _glowSprite.transform.DOScale(1.1f, 1f / _pulseSpeed)
                    .SetLoops(-1, LoopType.Yoyo)
                    .SetEase(Ease.InOutSine);
            }
        }
        
        private void KillTweens()
        {
            _glowTween?.Kill();
            _pulseTween?.Kill();
            _glowTween = null;
            _pulseTween = null;
            
            if (_glowSprite != null)
            {
                // Resetting to one undoes a pulse that was stopped mid-cycle, which would
                // otherwise leave the sprite enlarged.
                _glowSprite.transform.localScale = Vector3.one;
            }
        }
    }
}
