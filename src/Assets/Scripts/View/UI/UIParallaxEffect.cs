/*
 * Shifts a UI element's anchored position away from a rest point, using the mouse's offset from
 * screen center plus an optional sine/cosine drift. Each frame it moves part of the way there by
 * Lerp. Awake records the rest point. While the effect is inactive, the rest point follows the
 * element's current position, so other code can move the element and the parallax resumes around
 * the new spot.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Forge.View.UI
{
    public class UIParallaxEffect : MonoBehaviour
    {
        [Header("Config")]
        [Tooltip("Quão forte é o movimento. Valores positivos movem na direção do mouse, negativos na direção oposta.")]
        public float MovementAmount = 15f;

        /// <summary>
        /// Multiplied by Time.deltaTime to form the Lerp fraction. At 60 fps with a value of 5,
        /// each frame closes about 8% of the remaining gap. A fraction above 1 is clamped, and the
        /// element snaps to the target.
        /// </summary>
        [Tooltip("Velocidade da suavização (lerp) para a posição alvo.")]
        public float SmoothSpeed = 5f;

        [Tooltip("Se true, adiciona um leve movimento constante mesmo se o mouse estiver parado (breathing).")]
        public bool AutoDrift = true;
        public float DriftSpeed = 0.5f;
        public float DriftAmount = 5f;

        private RectTransform _rectTransform;
        private Vector2 _initialPosition;
        private Vector2 _targetPosition;
        private float _timeCounter;

        public bool IsActive = true;

        private void Awake()
        {
            _rectTransform = GetComponent<RectTransform>();
            if (_rectTransform != null)
            {
                _initialPosition = _rectTransform.anchoredPosition;
                _targetPosition = _initialPosition;
            }
        }

        private void Update()
        {
            if (_rectTransform == null) return;

            if (!IsActive)
            {
                // Updating the rest point here prevents a jump back to the old anchor when
                // IsActive turns true again.
                _initialPosition = _rectTransform.anchoredPosition;
                return;
            }

            // 1. Calcular offset do mouse a partir do centro da tela
            Vector2 mousePosition = Input.mousePosition;
            
            // Normalizar posição do mouse (-1 a 1) onde 0 é o centro
            float xPercent = (mousePosition.x / Screen.width) * 2 - 1;
            // With a 1920-wide screen, a mouse x of 960 gives 0 and a mouse x of 1920 gives 1,
            // which is a 15-unit offset at the default MovementAmount.
            float yPercent = (mousePosition.y / Screen.height) * 2 - 1;

            // Clamp para evitar extremos malucos fora da tela
            xPercent = Mathf.Clamp(xPercent, -1f, 1f);
            // Clamping matters when the mouse is outside the window, where the raw percent can
            // exceed ±1.
            yPercent = Mathf.Clamp(yPercent, -1f, 1f);

            // 2. Calcular movimento alvo
            Vector2 mouseOffset = new Vector2(xPercent * MovementAmount, yPercent * MovementAmount);

            // 3. Auto Drift (Respiração sutil)
            Vector2 drift = Vector2.zero;
            if (AutoDrift)
            {
                // The counter only advances while drift is on. X uses sin and y uses cos at 0.8
                // times the rate, so the element traces a looping path with an amplitude of
                // DriftAmount on each axis.
                _timeCounter += Time.deltaTime * DriftSpeed;
                drift = new Vector2(
                    Mathf.Sin(_timeCounter) * DriftAmount,
                    Mathf.Cos(_timeCounter * 0.8f) * DriftAmount
                );
            }

            // 4. Aplicar posição alvo relativo a posição inicial
            _targetPosition = _initialPosition + mouseOffset + drift;

            // 5. Lerp suave
            _rectTransform.anchoredPosition = Vector2.Lerp(_rectTransform.anchoredPosition, _targetPosition, Time.deltaTime * SmoothSpeed);
        }
    }
}
