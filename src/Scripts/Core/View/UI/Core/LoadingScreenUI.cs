using UnityEngine;
using UnityEngine.UI;
using TMPro;
using System;
using DG.Tweening;
using Forge.Core.Localization; // <--- Necessário para .Loc()

namespace Forge.View.UI.Core
{
    [RequireComponent(typeof(CanvasGroup))]
    public class LoadingScreenUI : MonoBehaviour
    {
        [Header("References")]
        [SerializeField] private CanvasGroup _canvasGroup;
        [SerializeField] private Slider _progressBar;
        [SerializeField] private TextMeshProUGUI _loadingText;
        [SerializeField] private TextMeshProUGUI _tipText;

        [Header("Settings")]
        [SerializeField] private float _fadeDuration = 0.5f;

        public static LoadingScreenUI Instance { get; private set; }

        private void Awake()
        {
            // Singleton
            if (Instance != null && Instance != this)
            {
                Destroy(gameObject);
                return;
            }
            Instance = this;

            // Garante que pegamos o componente se não tiver no inspector
            if (_canvasGroup == null) _canvasGroup = GetComponent<CanvasGroup>();

            // Inicia invisível
            _canvasGroup.alpha = 0f;
            _canvasGroup.blocksRaycasts = false;
            _canvasGroup.interactable = false;

            // Forçar ordenação
            var canvas = GetComponent<Canvas>();
            if (canvas != null)
            {
                canvas.overrideSorting = true;
                canvas.sortingOrder = 999;
            }
        }

        /// <summary>
        /// Mostra o loading screen com fade in
        /// </summary>
        /// <param name="onComplete">Callback chamado quando o fade in termina (graficamente pronto para a carga)</param>
        public void Show(Action onComplete)
        {
            // Bloqueia interações
            _canvasGroup.blocksRaycasts = true;
            _canvasGroup.interactable = true;

            // Reseta Barra
            if (_progressBar != null) _progressBar.value = 0f;

            // --- Inicializa Textos ---
            if (_loadingText != null) _loadingText.text = "ui_loading".Loc();
            if (_tipText != null) _tipText.text = "";

            // Matar tweens anteriores
            DOTween.Kill(_canvasGroup);

            // Fade In
            _canvasGroup.DOFade(1f, _fadeDuration)
                .SetUpdate(true) // Roda independente do TimeScale (pausa do jogo)
                .OnComplete(() =>
                {
                    onComplete?.Invoke();
                });
        }

        /// <summary>
        /// Atualiza a barra de progresso
        /// </summary>
        public void UpdateProgress(float progress)
        {
            if (_progressBar != null)
            {
                _progressBar.value = progress;
            }
        }

        /// <summary>
        /// Esconde o loading screen com fade out
        /// </summary>
        public void Hide(Action onComplete)
        {
            DOTween.Kill(_canvasGroup);

            _canvasGroup.DOFade(0f, _fadeDuration)
                .SetUpdate(true)
                .OnComplete(() =>
                {
                    _canvasGroup.blocksRaycasts = false;
                    _canvasGroup.interactable = false;
                    onComplete?.Invoke();
                });
        }
    }
}
