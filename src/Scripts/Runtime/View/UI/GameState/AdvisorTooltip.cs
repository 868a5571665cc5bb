/*
 * Shows a hover tooltip for an advisor. Show fills the name, passive text, description and icon
 * from the advisor asset, places the panel at the mouse and fades a CanvasGroup in with DOTween,
 * and Update then keeps moving it to the cursor while _isShowing is set. Hide either snaps alpha
 * to zero and deactivates the panel, or fades out and deactivates it when the fade completes. The
 * one _fadeTween field is shared by both, so each new fade kills the previous one before it
 * starts.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using DG.Tweening;
using Forge.Core.Data;

namespace Forge.View.UI.GameState
{
    /// <summary>
    /// Tooltip que aparece ao passar o mouse sobre um Advisor.
    /// Exibe nome, tipo e descrição do passive.
    /// </summary>
    public class AdvisorTooltip : MonoBehaviour
    {
        [Header("═══ REFERENCES ═══")]
        [SerializeField] private GameObject _panel;
        [SerializeField] private CanvasGroup _canvasGroup;
        
        [Header("═══ CONTENT ═══")]
        [SerializeField] private TextMeshProUGUI _nameText;
        [SerializeField] private TextMeshProUGUI _typeText;
        [SerializeField] private TextMeshProUGUI _descriptionText;
        [SerializeField] private Image _iconImage;
        
        [Header("═══ POSITIONING ═══")]
        [SerializeField] private Vector2 _offset = new Vector2(0, 60);
        
        [Header("═══ ANIMATION ═══")]
        [SerializeField] private float _fadeDuration = 0.15f;
        
        private RectTransform _rectTransform;
        private Canvas _parentCanvas;
        private Tween _fadeTween;
        private bool _isShowing;
        private Camera _uiCamera;

        private void Awake()
        {
            _rectTransform = GetComponent<RectTransform>();
            
            if (_canvasGroup == null)
                _canvasGroup = GetComponent<CanvasGroup>();
            
            if (_canvasGroup == null)
                _canvasGroup = gameObject.AddComponent<CanvasGroup>();
            
            _parentCanvas = GetComponentInParent<Canvas>();
            
            // An overlay canvas needs a null camera in ScreenPointToLocalPointInRectangle, while
            // other render modes need the canvas world camera; _uiCamera stays null for overlay.
            if (_parentCanvas != null && _parentCanvas.renderMode != RenderMode.ScreenSpaceOverlay)
            {
                _uiCamera = _parentCanvas.worldCamera;
            }
            
            // Starting hidden sets alpha to zero, so the first Show fades in from fully
            // transparent.
            Hide(true);
        }

        private void Update()
        {
            if (_isShowing)
            {
                PositionTooltip(Input.mousePosition);
            }
        }

        private void OnDestroy()
        {
            _fadeTween?.Kill();
        }

        /// <summary>
        /// Mostra o tooltip com os dados do Advisor.
        /// </summary>
        public void Show(AdvisorSO advisor)
        {
            if (advisor == null || _panel == null) return;
            
            _panel.SetActive(true);
            Populate(advisor);
            PositionTooltip(Input.mousePosition);
            
            _isShowing = true;
            // Raycasts pass through the tooltip, so while it follows the cursor it does not catch
            // pointer events meant for the UI beneath it.
            _canvasGroup.blocksRaycasts = false; // Não bloqueia cliques
            
            // Killing the running tween stops a half-finished fade-out from completing and
            // deactivating the panel that was just shown.
            _fadeTween?.Kill();
            _fadeTween = DOTween.To(
                () => _canvasGroup.alpha,
                x => _canvasGroup.alpha = x,
                1f,
                _fadeDuration
            ).SetEase(Ease.OutQuad).SetLink(gameObject);
        }

        /// <summary>
        /// Esconde o tooltip.
        /// </summary>
        public void Hide(bool immediate = false)
        {
            _isShowing = false;
            
            if (immediate)
            {
                if (_canvasGroup != null) _canvasGroup.alpha = 0;
                if (_panel != null) _panel.SetActive(false);
                return;
            }
            
            _fadeTween?.Kill();
            _fadeTween = DOTween.To(
                () => _canvasGroup.alpha,
                x => _canvasGroup.alpha = x,
                0f,
                _fadeDuration
            ).SetEase(Ease.InQuad).OnComplete(() => {
                if (_panel != null) _panel.SetActive(false);
            }).SetLink(gameObject);
        }

        /// <summary>
        /// Preenche o tooltip com os dados do Advisor.
        /// </summary>
        private void Populate(AdvisorSO advisor)
        {
            if (_nameText != null)
            {
                _nameText.text = advisor.LocalizedName;
                _nameText.color = advisor.ThemeColor;
            }
            
            if (_typeText != null)
            {
                _typeText.text = advisor.LocalizedPassiveDescription;
                _typeText.color = new Color(0.8f, 0.8f, 0.8f);
            }
            
            if (_descriptionText != null)
            {
                _descriptionText.text = advisor.LocalizedDescription;
            }
            
            if (_iconImage != null)
            {
                // Falls back to the portrait when the advisor has no passive icon.
                _iconImage.sprite = advisor.PassiveIcon != null ? advisor.PassiveIcon : advisor.Portrait;
                _iconImage.color = Color.white;
            }
        }

        /// <summary>
        /// Posiciona o tooltip próximo ao mouse.
        /// </summary>
        private void PositionTooltip(Vector2 screenPosition)
        {
            if (_rectTransform == null || _parentCanvas == null) return;
            
            RectTransform canvasRect = _parentCanvas.transform as RectTransform;
            
            Vector2 anchoredPosition;
            RectTransformUtility.ScreenPointToLocalPointInRectangle(
                canvasRect,
                screenPosition,
                _uiCamera,
                out anchoredPosition
            );
            
            // The offset is added in canvas units after the screen point is converted, so it
            // scales with the canvas and not with pixels.
            anchoredPosition += _offset;
            
            // Ajusta para não sair da tela
            Vector2 size = _rectTransform.sizeDelta;
            // Edges are checked at plus or minus half the canvas size, taking the canvas local
            // origin as its centre.
            Vector2 halfCanvas = canvasRect.sizeDelta * 0.5f;
            
            // With a top-left pivot the panel spreads right and down from the point, which is why
            // the checks test x plus width and y minus height.
            _rectTransform.pivot = new Vector2(0, 1); // Canto superior esquerdo
            
            // Verifica se sai pela direita
            if (anchoredPosition.x + size.x > halfCanvas.x)
            {
                // Example with offset (0, 60), width 200, half-width 960 and local x 850: 850 +
                // 200 = 1050 > 960, so x becomes 650 and the right edge lands at 850.
                anchoredPosition.x -= (size.x + _offset.x * 2);
            }
            
            // Verifica se sai por baixo
            if (anchoredPosition.y - size.y < -halfCanvas.y)
            {
                // Example with height 150, half-height 540 and y -440 after the offset: -440 - 150
                // = -590 < -540, so y becomes -440 + 150 + 120 = -170 and the panel flips above.
                anchoredPosition.y += (size.y + Mathf.Abs(_offset.y * 2));
            }
            
            _rectTransform.anchoredPosition = anchoredPosition;
        }
    }
}
