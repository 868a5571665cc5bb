/*
 * Gives a bench slot visual feedback while a dragged card hovers over it and when the card is
 * dropped, using a tinted glow sprite, a scale pulse and particles. Callers drive it through
 * enter, exit and drop calls, and the hover and validity flags turn repeated calls into no-ops.
 * Every glow change goes through KillTweens first, so only one color tween and one pulse exist at
 * a time. Enter and exit are also forwarded to the target slot.
 */
using UnityEngine;
using DG.Tweening;
using Forge.Core.Systems.Bench;

namespace Forge.View.UI
{
    /// <summary>
    /// Efeito visual de hover quando uma carta está sendo arrastada sobre o slot.
    /// Mostra feedback de drop válido/inválido.
    /// </summary>
    public class SlotCardHoverEffect : MonoBehaviour
    {
        [Header("References")]
        [SerializeField] private BenchSlot _targetSlot;

        [Header("Glow Effect")]
        [SerializeField] private SpriteRenderer _glowSprite;
        [SerializeField] private Color _idleGlowColor = new Color(1f, 1f, 1f, 0f);
        [SerializeField] private Color _hoverGlowColor = new Color(0.3f, 1f, 0.5f, 0.5f);
        [SerializeField] private Color _invalidGlowColor = new Color(1f, 0.3f, 0.3f, 0.3f);

        [Header("Particle Effect")]
        [SerializeField] private ParticleSystem _hoverParticles;

        [Header("Animation")]
        [SerializeField] private float _fadeInDuration = 0.2f;
        [SerializeField] private float _fadeOutDuration = 0.15f;
        [SerializeField] private float _pulseSpeed = 2f;

        private bool _isCardHovering = false;
        private bool _isValidDrop = false;
        private Tween _glowTween;
        private Tween _pulseTween;

        private void Awake()
        {
            // Falls back to a BenchSlot on the same object; if none is found, the null-conditional
            // calls skip the slot notifications.
            if (_targetSlot == null)
                _targetSlot = GetComponent<BenchSlot>();

            if (_glowSprite != null)
                _glowSprite.color = _idleGlowColor;

            if (_hoverParticles != null)
                _hoverParticles.Stop();
        }

        private void OnDestroy()
        {
            KillTweens();
        }

        /// <summary>
        /// Chamado quando uma carta entra no hover do slot.
        /// </summary>
        public void OnCardHoverEnter(bool isValidDrop)
        {
            // Repeated enter calls with the same validity do nothing, while a change from valid to
            // invalid or back re-runs the glow with the new color.
            if (_isCardHovering && _isValidDrop == isValidDrop)
                return;

            _isCardHovering = true;
            // Must be set before AnimateGlow, which reads it to decide whether the pulse starts.
            _isValidDrop = isValidDrop;

            // Glow
            Color targetColor = isValidDrop ? _hoverGlowColor : _invalidGlowColor;
            AnimateGlow(targetColor, startPulse: true);

            // Partículas (só para drop válido)
            if (isValidDrop && _hoverParticles != null)
            {
                _hoverParticles.Play();
            }

            // Notificar slot
            _targetSlot?.OnCardHoverEnter(isValidDrop);
        }

        /// <summary>
        /// Chamado quando uma carta sai do hover do slot.
        /// </summary>
        public void OnCardHoverExit()
        {
            // Also returns after OnCardDropped, which clears the hover flag, so an exit that
            // follows a drop neither fades the glow nor notifies the slot.
            if (!_isCardHovering)
                return;

            _isCardHovering = false;

            // Reset glow
            AnimateGlow(_idleGlowColor, startPulse: false);

            // Parar partículas
            if (_hoverParticles != null)
            {
                _hoverParticles.Stop();
            }

            // Notificar slot
            _targetSlot?.OnCardHoverExit();
        }

        /// <summary>
        /// Chamado quando uma carta é dropada no slot.
        /// </summary>
        public void OnCardDropped()
        {
            _isCardHovering = false;

            // Flash de confirmação
            if (_glowSprite != null)
            {
                KillTweens();

                // Flashes to white in 0.1 s, then fades back to the idle color in 0.3 s, 0.4 s in
                // all; storing the sequence in _glowTween lets KillTweens cut it short.
                _glowTween = DOTween.Sequence()
                    .Append(DOTween.To(() => _glowSprite.color, x => _glowSprite.color = x, Color.white, 0.1f))
                    .Append(DOTween.To(() => _glowSprite.color, x => _glowSprite.color = x, _idleGlowColor, 0.3f));
            }

            // Burst de partículas
            if (_hoverParticles != null)
            {
                // Emits 20 particles at once; the Stop that follows halts further emission while
                // the particles already emitted live out their lifetime.
                _hoverParticles.Emit(20);
                _hoverParticles.Stop();
            }
        }

        private void AnimateGlow(Color targetColor, bool startPulse)
        {
            if (_glowSprite == null) return;

            KillTweens();

            float duration = startPulse ? _fadeInDuration : _fadeOutDuration;

            _glowTween = DOTween.To(
                () => _glowSprite.color,
                x => _glowSprite.color = x,
                targetColor,
                duration
            ).SetEase(Ease.OutQuad);

            // Pulse loop para estado hover
            if (startPulse && _isValidDrop)
            {
                // Scales to 1.1 and back without end, only for valid hovers; at the default speed
                // of 2, each leg takes 1/2 = 0.5 s.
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

            // Killing the pulse mid-loop would leave the sprite enlarged, so the scale is put back
            // to one.
            if (_glowSprite != null)
                _glowSprite.transform.localScale = Vector3.one;
        }
    }
}
