/*
 * Gives a UI element an idle, endless drift and "breathing" motion using DOTween. Awake records
 * the element's anchored position and scale as its rest pose. OnEnable waits startDelay seconds
 * before starting up to three looping tweens: horizontal, vertical and scale. StopAnimations kills
 * every tween targeting the RectTransform and snaps it back to that rest pose. It runs before each
 * start and on disable and destroy, so tweens never stack and each cycle begins from the same
 * pose.
 */
using UnityEngine;
using DG.Tweening;

namespace Forge.View.Animation
{
    [RequireComponent(typeof(RectTransform))]
    public class CloudUIAnimation : MonoBehaviour
    {
        [Header("Configurações de Movimento")]
        [Tooltip("Distância horizontal do movimento (em pixels)")]
        [SerializeField] private float moveRangeX = 30f;
        
        [Tooltip("Distância vertical do movimento (em pixels)")]
        [SerializeField] private float moveRangeY = 15f;
        
        [Tooltip("Duração do movimento horizontal (em segundos)")]
        [SerializeField] private float moveSpeedX = 8f;
        
        [Tooltip("Duração do movimento vertical (em segundos)")]
        [SerializeField] private float moveSpeedY = 5f;

        [Header("Configurações de Respiração")]
        [Tooltip("Intensidade da respiração (escala)")]
        [SerializeField] private float breathIntensity = 0.1f;
        
        [Tooltip("Duração da respiração (em segundos)")]
        [SerializeField] private float breathDuration = 3f;

        [Tooltip("Atraso inicial antes de começar as animações")]
        [SerializeField] private float startDelay = 0f;

        [Header("Configurações Gerais")]
        [Tooltip("Usar variação aleatória nos tempos de animação")]
        [SerializeField] private bool randomizeTimings = true;
        
        [Tooltip("Range de variação aleatória (0 a 1)")]
        [SerializeField] private float randomVariation = 0.3f;

        /// <summary>
        /// Rest pose read once in Awake; every loop swings away from it and StopAnimations restores
        /// it.
        /// </summary>
        private RectTransform rectTransform;
        private Vector2 originalPosition;
        private Vector3 originalScale;

        private void Awake()
        {
            rectTransform = GetComponent<RectTransform>();
            originalPosition = rectTransform.anchoredPosition;
            originalScale = rectTransform.localScale;
        }

        private void OnEnable()
        {
            // Aguarda o atraso inicial antes de começar as animações
            DOVirtual.DelayedCall(startDelay, StartAnimations);
        }

        private void OnDisable()
        {
            // Resetting here means a re-enabled object starts again from the rest pose, not from
            // wherever a tween left it.
            StopAnimations();
        }

        private void StartAnimations()
        {
            // Para animações existentes antes de começar novas
            StopAnimations();

            // Gera variações aleatórias se habilitado
            float moveSpeedXVariation = randomizeTimings ? Random.Range(1f - randomVariation, 1f + randomVariation) : 1f;
            // Each axis gets its own factor, so axes drift out of sync. With randomVariation 0.3
            // the factor lies between 0.7 and 1.3, so an 8 s horizontal swing takes 5.6 to 10.4 s.
            float moveSpeedYVariation = randomizeTimings ? Random.Range(1f - randomVariation, 1f + randomVariation) : 1f;
            float breathDurationVariation = randomizeTimings ? Random.Range(1f - randomVariation, 1f + randomVariation) : 1f;

            // Variação do delay inicial para cada animação
            float moveXDelay = randomizeTimings ? Random.Range(0f, 1f) : 0f;
            // Delays are a fraction of each tween's own duration, giving a random starting phase.
            // For example, 0.5 × 8 s × 1.0 = 4 s.
            float moveYDelay = randomizeTimings ? Random.Range(0f, 1f) : 0f;
            float breathDelay = randomizeTimings ? Random.Range(0f, 1f) : 0f;

            // Animação horizontal (ping-pong)
            if (moveRangeX > 0)
            {
                // The swing is one-sided, starting from the rest position. With x = 100 and range
                // 30, the Yoyo loop goes 100 → 130 → 100 indefinitely.
                float targetX = originalPosition.x + moveRangeX;
                rectTransform.DOAnchorPosX(targetX, moveSpeedX * moveSpeedXVariation)
                    .SetEase(Ease.InOutSine)
                    .SetLoops(-1, LoopType.Yoyo)
                    .SetDelay(moveXDelay * moveSpeedX * moveSpeedXVariation);
            }

            // Animação vertical (ping-pong)
            if (moveRangeY > 0)
            {
                float targetY = originalPosition.y + moveRangeY;
                rectTransform.DOAnchorPosY(targetY, moveSpeedY * moveSpeedYVariation)
                    .SetEase(Ease.InOutSine)
                    .SetLoops(-1, LoopType.Yoyo)
                    .SetDelay(moveYDelay * moveSpeedY * moveSpeedYVariation);
            }

            // Animação de respiração (scale ping-pong)
            if (breathIntensity > 0)
            {
                // With breathIntensity 0.1 and scale 1, the element grows to 1.1 and back.
                Vector3 breathScale = originalScale * (1f + breathIntensity);
                rectTransform.DOScale(breathScale, breathDuration * breathDurationVariation)
                    .SetEase(Ease.InOutSine)
                    .SetLoops(-1, LoopType.Yoyo)
                    .SetDelay(breathDelay * breathDuration * breathDurationVariation);
            }
        }

        private void StopAnimations()
        {
            // Kill comes first so that no live tween writes over the restored pose on its next
            // update.
            rectTransform.DOKill();
            rectTransform.anchoredPosition = originalPosition;
            rectTransform.localScale = originalScale;
        }

        private void OnDestroy()
        {
            StopAnimations();
        }

        // Método público para reiniciar as animações manualmente
        public void RestartAnimations()
        {
            // An inactive object is skipped; its OnEnable will start the loops anyway when it
            // becomes active.
            if (gameObject.activeInHierarchy)
            {
                StartAnimations();
            }
        }

        // Método para pausar as animações
        public void PauseAnimations()
        {
            // This pauses every tween whose target is this RectTransform, so all three loops
            // freeze together.
            rectTransform.DOPause();
        }

        // Método para retomar as animações
        public void ResumeAnimations()
        {
            rectTransform.DOPlay();
        }

        // Visualização no editor
        private void OnDrawGizmosSelected()
        {
            // Awake may not have run in the editor, so the component is fetched lazily here.
            if (rectTransform == null)
                rectTransform = GetComponent<RectTransform>();

            Gizmos.color = Color.cyan;
            Vector3 center = rectTransform.position;
            
            if (moveRangeX > 0)
            {
                // The gizmo treats the ranges as world units. It draws a segment twice the range
                // long, centered on the element's current world position.
                Vector3 leftPoint = center - new Vector3(moveRangeX, 0, 0);
                Vector3 rightPoint = center + new Vector3(moveRangeX, 0, 0);
                Gizmos.DrawLine(leftPoint, rightPoint);
            }

            if (moveRangeY > 0)
            {
                Vector3 topPoint = center - new Vector3(0, moveRangeY, 0);
                Vector3 bottomPoint = center + new Vector3(0, moveRangeY, 0);
                Gizmos.DrawLine(topPoint, bottomPoint);
            }
        }
    }
}
