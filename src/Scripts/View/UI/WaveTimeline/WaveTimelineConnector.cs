/*
 * Drives one connector between wave timeline entries: a fill image whose fillAmount can tween or
 * snap, and a canvas group whose alpha can be set or faded. Each animating method kills its own
 * previous tween first, and OnDestroy kills both.
 */
using UnityEngine;
using UnityEngine.UI;
using DG.Tweening;

namespace Forge.View.UI.WaveTimeline
{
    public class WaveTimelineConnector : MonoBehaviour
    {
        [SerializeField] private RectTransform _rectTransform;
        [SerializeField] private CanvasGroup _canvasGroup;
        [SerializeField] private Image _background;
        [SerializeField] private Image _fill;

        public RectTransform RectTransform => _rectTransform;

        private Tween _fillTween;
        private Tween _alphaTween;

        public void SetFill(float target, float duration)
        {
            _fillTween?.Kill();

            // Durations of 0.01 s or less, including zero or negative ones, set the fill at once.
            if (duration <= 0.01f)
            {
                _fill.fillAmount = target;
                return;
            }

            _fillTween = DOTween.To(() => _fill.fillAmount, x => _fill.fillAmount = x, target, duration)
                .SetEase(Ease.OutQuad);
        }

        public void SetAlpha(float alpha)
        {
            _canvasGroup.alpha = alpha;
        }

        public Tween AnimateAlpha(float target, float duration)
        {
            _alphaTween?.Kill();

            _alphaTween = DOTween.To(() => _canvasGroup.alpha, x => _canvasGroup.alpha = x, target, duration)
                .SetEase(Ease.OutQuad);

            // Returned so callers can wait on the fade or sequence it.
            return _alphaTween;
        }

        private void OnDestroy()
        {
            _fillTween?.Kill();
            _alphaTween?.Kill();
        }
    }
}
