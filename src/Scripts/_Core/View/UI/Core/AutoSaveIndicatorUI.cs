/*
 * Shows a fading overlay whenever SaveManager raises its auto-save event, then fades it out after
 * a minimum time. Awake hides it, Start subscribes and OnDestroy unsubscribes. Each trigger
 * restarts the display coroutine, so saves in quick succession keep it visible.
 */
using UnityEngine;
using DG.Tweening;
using Forge.Core.Systems;

namespace Forge.View.UI.Core
{
    [RequireComponent(typeof(CanvasGroup))]
    public class AutoSaveIndicatorUI : MonoBehaviour
    {
        [Header("References")]
        [SerializeField] private CanvasGroup _canvasGroup;
        [SerializeField] private RectTransform _spinningIcon;
        
        [Header("Settings")]
        [SerializeField] private float _minDisplayTime = 1.5f;
        
        private Coroutine _displayRoutine;
        private Tween _spinTween;

        void Awake()
        {
            if (_canvasGroup == null) _canvasGroup = GetComponent<CanvasGroup>();
            
            // Starts invisible and lets clicks pass through to whatever is underneath.
            _canvasGroup.alpha = 0f;
            _canvasGroup.blocksRaycasts = false;
            _canvasGroup.interactable = false;

            // Force on top
            var canvas = GetComponent<Canvas>();
            // Sorting is only raised when this object has its own Canvas.
            if (canvas != null)
            {
                canvas.overrideSorting = true;
                canvas.sortingOrder = 1000;
            }
        }

        void Start()
        {
            // If no SaveManager instance exists at Start, the indicator never subscribes.
            if (SaveManager.Instance != null)
            {
                SaveManager.Instance.OnAutoSaveTriggered += ShowIndicator;
            }
        }

        void OnDestroy()
        {
            if (SaveManager.Instance != null)
            {
                SaveManager.Instance.OnAutoSaveTriggered -= ShowIndicator;
            }
            _spinTween?.Kill();
        }

        private void ShowIndicator()
        {
            // Restarting resets the wait, so a new save extends visibility by a full
            // _minDisplayTime.
            if (_displayRoutine != null) StopCoroutine(_displayRoutine);
            _displayRoutine = StartCoroutine(DisplayRoutine());
        }

        private System.Collections.IEnumerator DisplayRoutine()
        {
            // 1. Fade In
            DOTween.Kill(_canvasGroup);
            // Killing earlier canvas-group tweens first stops a running fade-out from fighting
            // this fade-in; SetUpdate(true) uses unscaled time, matching the realtime wait.
            _canvasGroup.DOFade(1f, 0.3f).SetUpdate(true).SetLink(gameObject);
            
            // 2. Wait (Uses Real Time to ignore any Time.timeScale = 0)
            yield return new WaitForSecondsRealtime(_minDisplayTime);
            
            // 3. Fade Out
            _canvasGroup.DOFade(0f, 0.4f).SetUpdate(true).SetLink(gameObject).OnComplete(() => 
            {
                _spinTween?.Kill();
            });
        }
    }
}
