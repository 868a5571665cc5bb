using UnityEngine;
using DG.Tweening;

namespace Forge.View.Animation
{
    
    public static class DOTweenJuice
    {
        #region Bounce / Impact Animations

        /// <summary>
        /// Squash e Stretch para impacto (usado ao trazer cartas da mão pra mesa, ou efeitos fortes)
        /// </summary>
        public static Sequence DOSquashStretch(this Transform target, float strength = 0.25f, float duration = 0.25f)
        {
            Vector3 originalScale = target.localScale;
            Sequence seq = DOTween.Sequence();

            // Esticada rápida no eixo X
            seq.Append(target.DOScale(new Vector3(
                originalScale.x * (1f + strength),
                originalScale.y * (1f - strength),
                originalScale.z), duration * 0.25f).SetEase(Ease.OutQuad));

            // Volta minimamente
            seq.Append(target.DOScale(new Vector3(
                originalScale.x * (1f - strength * 0.5f),
                originalScale.y * (1f + strength * 0.5f),
                originalScale.z), duration * 0.35f).SetEase(Ease.OutQuad));

            // Normaliza com efeito elástico
            seq.Append(target.DOScale(originalScale, duration * 0.4f).SetEase(Ease.OutElastic, 0.5f, 0.2f));

            return seq;
        }

        /// <summary>
        /// Quique interativo ao pousar na mesa (Bounces vertically and squashes horizontally)
        /// </summary>
        public static Sequence DOLandingBounce(this Transform target, float bounceHeight = 0.1f, float duration = 0.35f)
        {
            Vector3 originalPos = target.localPosition;
            Vector3 originalScale = target.localScale;

            Sequence seq = DOTween.Sequence();

            // Squash ao tocar a mesa
            seq.Append(target.DOScale(new Vector3(originalScale.x * 1.25f, originalScale.y * 0.75f, originalScale.z), duration * 0.15f).SetEase(Ease.OutQuad));

            // Pula para cima esticando no ar
            seq.Append(target.DOLocalMoveY(originalPos.y + bounceHeight, duration * 0.25f).SetEase(Ease.OutQuad));
            seq.Join(target.DOScale(new Vector3(originalScale.x * 0.9f, originalScale.y * 1.1f, originalScale.z), duration * 0.25f));

            // Desce de volta aplicando squash e estabilizando elasticamente
            seq.Append(target.DOLocalMoveY(originalPos.y, duration * 0.2f).SetEase(Ease.InQuad));
            seq.Join(target.DOScale(new Vector3(originalScale.x * 1.08f, originalScale.y * 0.92f, originalScale.z), duration * 0.2f));

            seq.Append(target.DOScale(originalScale, duration * 0.35f).SetEase(Ease.OutElastic, 0.4f, 0.15f));

            return seq;
        }

        /// <summary>
        /// Pop In para o surgimento de objetos na cena (ex: cartas saindo do baralho)
        /// </summary>
        public static Sequence DOPopIn(this Transform target, float duration = 0.3f)
        {
            Vector3 targetScale = target.localScale;
            target.localScale = Vector3.zero;

            Sequence seq = DOTween.Sequence();
            seq.Append(target.DOScale(targetScale * 1.15f, duration * 0.6f).SetEase(Ease.OutBack, 1.8f));
            seq.Append(target.DOScale(targetScale, duration * 0.4f).SetEase(Ease.OutQuad));

            return seq;
        }

        /// <summary>
        /// Pop Out para o desaparecimento de objetos (ex: aniquilado)
        /// </summary>
        public static Sequence DOPopOut(this Transform target, float duration = 0.2f)
        {
            return DOTween.Sequence()
                .Append(target.DOScale(target.localScale * 1.08f, duration * 0.25f).SetEase(Ease.OutQuad))
                .Append(target.DOScale(Vector3.zero, duration * 0.75f).SetEase(Ease.InBack, 1.8f));
        }

        /// <summary>
        /// Shake de recuo ao receber impacto com componente direcional e ricochete
        /// </summary>
        public static Sequence DOImpactShake(this Transform target, Vector3 impactDir, float strength = 0.25f, float duration = 0.18f)
        {
            Vector3 originalPos = target.localPosition;

            return DOTween.Sequence()
                .Append(target.DOLocalMove(originalPos + impactDir.normalized * strength, duration * 0.2f).SetEase(Ease.OutQuad))
                .Append(target.DOShakePosition(duration * 0.8f, strength * 0.4f, 12, 90f, false, true))
                .Join(target.DOLocalMove(originalPos, duration * 0.8f).SetEase(Ease.OutQuad));
        }

        #endregion

        #region Color / Flash Animations

        /// <summary>
        /// Flash de cor momentâneo (ex: ficar branco no hit, ou vermelho ao tomar dano)
        /// </summary>
        public static Sequence DOFlashColor(this SpriteRenderer renderer, Color flashColor, float duration = 0.1f, int count = 1)
        {
            Color originalColor = renderer.color;
            Sequence seq = DOTween.Sequence();

            for (int i = 0; i < count; i++)
            {
                seq.Append(DOTween.To(() => renderer.color, x => renderer.color = x, flashColor, duration * 0.3f))
                   .Append(DOTween.To(() => renderer.color, x => renderer.color = x, originalColor, duration * 0.7f));
            }

            return seq;
        }

        /// <summary>
        /// Pulse de cor pulsante (ex: slot da mesa disponível ou carta jogável em destaque)
        /// </summary>
        public static Sequence DOPulseColor(this SpriteRenderer renderer, Color pulseColor, float duration = 0.5f, int loops = -1)
        {
            Color originalColor = renderer.color;
            return DOTween.Sequence()
                .SetLoops(loops, LoopType.Yoyo)
                .Append(DOTween.To(() => renderer.color, x => renderer.color = x, pulseColor, duration * 0.5f).SetEase(Ease.InOutSine))
                .Append(DOTween.To(() => renderer.color, x => renderer.color = x, originalColor, duration * 0.5f).SetEase(Ease.InOutSine));
        }

        #endregion
    }
}
