using DG.Tweening;
using UnityEngine;

namespace Forge.Core.Interaction.Handlers
{
    /// <summary>
    /// Handler para efeitos visuais do drag & drop.
    /// Encapsula tilt, scale, cores, shake e feedbacks visuais.
    /// </summary>
    public class DragVisualsHandler
    {
        // Referências
        private readonly Transform _transform;
        private readonly SpriteRenderer _spriteRenderer;
        
        // Configuração
        private readonly float _scaleOnPickup;
        private readonly float _mergeHoverScale;
        private readonly float _dragTiltStrength;
        private readonly float _colorFadeSpeed;
        private readonly Color _canMergeColor;
        private readonly Color _cannotMergeColor;
        
        // Estado interno
        private readonly Vector3 _originalScale;
        private readonly Color _originalColor;
        
        public DragVisualsHandler(
            Transform transform,
            SpriteRenderer spriteRenderer,
            Vector3 originalScale,
            float scaleOnPickup,
            float mergeHoverScale,
            float dragTiltStrength,
            float colorFadeSpeed,
            Color canMergeColor,
            Color cannotMergeColor)
        {
            _transform = transform;
            _spriteRenderer = spriteRenderer;
            _originalScale = originalScale;
            // Captured once, so every reset and flash returns to the color the renderer had at
            // construction. Without a renderer, white is kept only as a placeholder and is never
            // applied.
            _originalColor = spriteRenderer != null ? spriteRenderer.color : Color.white;
            
            _scaleOnPickup = scaleOnPickup;
            _mergeHoverScale = mergeHoverScale;
            _dragTiltStrength = dragTiltStrength;
            _colorFadeSpeed = colorFadeSpeed;
            _canMergeColor = canMergeColor;
            _cannotMergeColor = cannotMergeColor;
        }
        
        /// <summary>
        /// Visual ao iniciar hover (mouse sobre a unidade).
        /// </summary>
        public void OnHoverEnter()
        {
            // Hover grows the sprite by 5% over 0.15 s.
            _transform.DOScale(_originalScale * 1.05f, 0.15f);
        }
        
        /// <summary>
        /// Visual ao sair do hover.
        /// </summary>
        public void OnHoverExit()
        {
            _transform.DOScale(_originalScale, 0.15f);
        }
        
        /// <summary>
        /// Visual ao iniciar drag (pickup).
        /// </summary>
        public void OnDragStart(float pickupDuration)
        {
            _transform.DOScale(_originalScale * _scaleOnPickup, pickupDuration).SetEase(Ease.OutBack);
        }
        
        /// <summary>
        /// Aplica tilt baseado na velocidade do drag.
        /// </summary>
        public void UpdateDragTilt(Vector3 velocity)
        {
            // Velocity in z tilts around X and velocity in x tilts around Z, each clamped to ±20°.
            // For example, x = 2 with strength 5 gives tiltZ = -10°, and x = 10 gives -50, clamped
            // to -20°.
            float tiltX = Mathf.Clamp(velocity.z * _dragTiltStrength, -20f, 20f);
            float tiltZ = Mathf.Clamp(-velocity.x * _dragTiltStrength, -20f, 20f);
            Quaternion tiltRot = Quaternion.Euler(tiltX, 0f, tiltZ);
            // At 60 fps, t ≈ 0.25 per frame. Quaternion.Lerp clamps t to 1, so frames longer than
            // 1/15 s jump straight to the target tilt.
            _transform.rotation = Quaternion.Lerp(_transform.rotation, tiltRot, Time.deltaTime * 15f);
        }
        
        /// <summary>
        /// Retorna rotação ao estado neutro (quando unidade está idle).
        /// </summary>
        public void UpdateIdleRotation()
        {
            _transform.rotation = Quaternion.Lerp(_transform.rotation, Quaternion.identity, Time.deltaTime * 10f);
        }
        
        /// <summary>
        /// Atualiza feedback visual de merge (cor e scale).
        /// </summary>
        public void UpdateMergeVisuals(bool isOverValidMerge, bool isOverInvalidMerge, bool isDragging)
        {
            // Nothing is tweened when idle and not over any merge target, so the last color and
            // scale stay until ResetMergeVisuals or ResetAll.
            if (!isDragging && !isOverValidMerge && !isOverInvalidMerge) return;
            
            Color targetColor = _originalColor;
            // While dragging over nothing, this keeps the pickup scale and the original color.
            Vector3 targetScale = _originalScale * _scaleOnPickup;
            
            if (isOverValidMerge)
            {
                targetColor = _canMergeColor;
                targetScale = _originalScale * _mergeHoverScale;
            }
            else if (isOverInvalidMerge)
            {
                targetColor = _cannotMergeColor;
                // An invalid target shrinks back to the original scale so it reads differently
                // from a valid hover.
                targetScale = _originalScale;
            }
            
            TweenColorTo(targetColor);
            TweenScaleTo(targetScale);
        }
        
        /// <summary>
        /// Reseta a cor removendo feedback de hover/merge.
        /// </summary>
        public void ResetMergeVisuals()
        {
            if (_spriteRenderer != null)
            {
                // Targeting the renderer lets KillTweens and the IsTweening checks find this
                // tween.
                DOTween.To(() => _spriteRenderer.color, x => _spriteRenderer.color = x, _originalColor, 0.2f).SetTarget(_spriteRenderer);
            }
        }
        
        /// <summary>
        /// Tween suave da cor.
        /// </summary>
        private void TweenColorTo(Color targetColor)
        {
            if (_spriteRenderer == null) return;
            // Any running tween on the renderer, including a flash or reset, blocks this. The new
            // color is dropped, not queued, and only a later call after that tween ends applies
            // it.
            if (DOTween.IsTweening(_spriteRenderer)) return;
            
            DOTween.To(() => _spriteRenderer.color, x => _spriteRenderer.color = x, targetColor, _colorFadeSpeed).SetTarget(_spriteRenderer);
        }
        
        /// <summary>
        /// Tween suave do scale.
        /// </summary>
        private void TweenScaleTo(Vector3 targetScale)
        {
            // Any running tween on the transform, such as a hover, pickup or shake, blocks the
            // scale change. The new target is dropped for this call.
            if (DOTween.IsTweening(_transform)) return;
            _transform.DOScale(targetScale, 0.2f).SetEase(Ease.OutQuad);
        }
        
        /// <summary>
        /// Feedback visual de drop inválido (shake + flash vermelho).
        /// </summary>
        public void PlayInvalidDropFeedback()
        {
            _transform.DOShakePosition(0.3f, 0.15f, 15, 90, false, true, ShakeRandomnessMode.Full);
            PlayColorFlash(Color.red);
        }
        
        /// <summary>
        /// Shake para merge inválido.
        /// </summary>
        public void PlayInvalidMergeShake(float duration, float intensity)
        {
            _transform.DOShakePosition(duration, intensity, 20, 90, false, true, ShakeRandomnessMode.Full);
            PlayColorFlash(Color.red);
        }
        
        /// <summary>
        /// Flash temporário de cor.
        /// </summary>
        private void PlayColorFlash(Color flashColor)
        {
            if (_spriteRenderer == null) return;
            
            // The flash always ends on the original color, not on the color shown before it. The
            // sequence is targeted at the renderer so KillTweens stops it.
            DOTween.Sequence()
                .Append(DOTween.To(() => _spriteRenderer.color, x => _spriteRenderer.color = x, flashColor, 0.1f))
                .Append(DOTween.To(() => _spriteRenderer.color, x => _spriteRenderer.color = x, _originalColor, 0.15f))
                .SetTarget(_spriteRenderer);
        }
        
        /// <summary>
        /// Reseta rotação, scale e cor para estado neutro.
        /// </summary>
        public void ResetAll()
        {
            // Values are set instantly, but running tweens are not killed, so they keep writing
            // afterwards.
            _transform.rotation = Quaternion.identity;
            _transform.localScale = _originalScale;
            if (_spriteRenderer != null)
                _spriteRenderer.color = _originalColor;
        }
        
        /// <summary>
        /// Mata os tweens do sprite renderer.
        /// </summary>
        public void KillTweens()
        {
            // Only renderer tweens are killed. Scale, shake and hover tweens on the transform keep
            // running.
            if (_spriteRenderer != null)
                DOTween.Kill(_spriteRenderer);
        }
    }
}
