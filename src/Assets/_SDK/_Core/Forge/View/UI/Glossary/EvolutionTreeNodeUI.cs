using System;
using Forge.Core.Data;
using Forge.Core.Infrastructure;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using TMPro;
using DG.Tweening;
using Forge.View.UI.Juice;
using Forge.View.UI.Juice.Integration;

namespace Forge.View.UI.Glossary
{
    /// <summary>
    /// Individual node in the evolution/fusion tree.
    /// Shows a unit with silhouette if locked, or colored if unlocked.
    /// Supports expand selection (scale + border highlight) and hover dimming.
    /// </summary>
    public class EvolutionTreeNodeUI : MonoBehaviour,
        IPointerEnterHandler,
        IPointerExitHandler
    {
        [Header("UI References")]
        [SerializeField] private Image _nodeImage;
        [SerializeField] private TextMeshProUGUI _nodeNameText;
        [SerializeField] private Button _nodeButton;
        [SerializeField] private Image _backgroundImage;

        [Header("Settings")]
        [SerializeField] private Color _lockedColor = Color.black;
        [SerializeField] private Color _unlockedColor = Color.white;
        [SerializeField] private Color _selectedBorderColor = new Color(1f, 0.92f, 0.4f, 0.85f);
        [SerializeField] private Color _normalBorderColor = new Color(0.1f, 0.1f, 0.15f, 0.5f);

        private UnitStatsSO _stats;
        private float _baseScale = 1f;
        private Action<UnitStatsSO> _onClickCallback;
        private Action<EvolutionTreeNodeUI, UnitStatsSO> _onHoverEnterCallback;
        private Action<EvolutionTreeNodeUI, UnitStatsSO> _onHoverExitCallback;
        private Material _dynamicMaterial;
        private RectTransform _rectTransform;
        private CanvasGroup _canvasGroup;
        private bool _isUnlocked;
        private bool _isSelected;
        private bool _isHighlighted;
        private bool _isDimmed;
        private Tween _dimTween;
        private Tween _scaleTween;

        /// <summary>Gets the unit stats associated with this node</summary>
        public UnitStatsSO Stats => _stats;

        /// <summary>Whether this node is currently unlocked (owned)</summary>
        public bool IsUnlocked => _isUnlocked;

        /// <summary>Whether this node is currently selected (in expand view)</summary>
        public bool IsSelected => _isSelected;

        /// <summary>Cached RectTransform reference</summary>
        public RectTransform RectTransform
        {
            get
            {
                if (_rectTransform == null)
                    _rectTransform = GetComponent<RectTransform>();
                return _rectTransform;
            }
        }

        /// <summary>Center position of this node in its parent's local space</summary>
        public Vector2 CenterPosition
        {
            get
            {
                var rt = RectTransform;
                // Compute from pivot + rect instead of anchoredPosition, which is
                // unreliable when anchors are set to MiddleCenter preset (0.5, 0.5).
                var rectOffset = new Vector2(
                    (0.5f - rt.pivot.x) * rt.rect.width,
                    (0.5f - rt.pivot.y) * rt.rect.height);
                return (Vector2)rt.localPosition + Vector2.Scale(rectOffset, rt.localScale);
            }
        }

        /// <summary>Top anchor point of the node (for connector lines)</summary>
        public Vector2 TopAnchorPosition
        {
            get
            {
                var rt = RectTransform;
                var scale = rt.localScale.y;
                return CenterPosition + new Vector2(0f, rt.rect.height * scale * 0.5f);
            }
        }

        /// <summary>Bottom anchor point of the node</summary>
        public Vector2 BottomAnchorPosition
        {
            get
            {
                var rt = RectTransform;
                var scale = rt.localScale.y;
                return CenterPosition - new Vector2(0f, rt.rect.height * scale * 0.5f);
            }
        }

        /// <summary>Left anchor point of the node</summary>
        public Vector2 LeftAnchorPosition
        {
            get
            {
                var rt = RectTransform;
                var scale = rt.localScale.x;
                return CenterPosition - new Vector2(rt.rect.width * scale * 0.5f, 0f);
            }
        }

        /// <summary>Right anchor point of the node</summary>
        public Vector2 RightAnchorPosition
        {
            get
            {
                var rt = RectTransform;
                var scale = rt.localScale.x;
                return CenterPosition + new Vector2(rt.rect.width * scale * 0.5f, 0f);
            }
        }

        /// <summary>
        /// Sets the base scale level for this node.
        /// Should be called before Setup so hover effects use the configured base.
        /// </summary>
        public void SetBaseScale(float baseScale)
        {
            _baseScale = baseScale;
            transform.localScale = _isSelected
                ? Vector3.one * (_baseScale * 1.15f)
                : Vector3.one * _baseScale;
        }

        private void Awake()
        {
            _rectTransform = GetComponent<RectTransform>();
            _canvasGroup = GetComponent<CanvasGroup>();
            if (_canvasGroup == null)
            {
                _canvasGroup = gameObject.AddComponent<CanvasGroup>();
            }

            // Silhouette visuals are driven per-instance via _dynamicMaterial.
            // No shared-asset state management required — material is created per Setup().
        }

        private void OnEnable()
        {
            if (_nodeButton != null)
                _nodeButton.onClick.AddListener(OnNodeClicked);
        }

        private void OnDisable()
        {
            if (_nodeButton != null)
                _nodeButton.onClick.RemoveListener(OnNodeClicked);
        }

        private void OnDestroy()
        {
            _dimTween?.Kill();
            _scaleTween?.Kill();
            if (_nodeImage != null)
            {
                _nodeImage.transform.DOKill();
            }
            if (_dynamicMaterial != null)
            {
                _dynamicMaterial.DOKill();
                if (Application.isPlaying)
                    Destroy(_dynamicMaterial);
            }
        }

        /// <summary>
        /// Called by the panel to initialize this node's visual state.
        /// </summary>
        /// <param name="stats">Unit stats for this node</param>
        /// <param name="isUnlocked">Whether the user owns this unit</param>
        /// <param name="isSelected">Whether this node is the currently selected one</param>
        /// <param name="onClick">Callback when the node is clicked</param>
        /// <param name="onHoverEnter">Optional callback when hover begins</param>
        /// <param name="onHoverExit">Optional callback when hover ends</param>
        public void Setup(
            UnitStatsSO stats,
            bool isUnlocked,
            bool isSelected,
            Action<UnitStatsSO> onClick,
            Action<EvolutionTreeNodeUI, UnitStatsSO> onHoverEnter = null,
            Action<EvolutionTreeNodeUI, UnitStatsSO> onHoverExit = null)
        {
            _stats = stats;
            _isUnlocked = isUnlocked;
            _isSelected = isSelected;
            _onClickCallback = onClick;
            _onHoverEnterCallback = onHoverEnter;
            _onHoverExitCallback = onHoverExit;

            if (_stats == null) return;

            if (_canvasGroup == null)
                _canvasGroup = GetComponent<CanvasGroup>();
            if (_canvasGroup == null)
                _canvasGroup = gameObject.AddComponent<CanvasGroup>();

            _canvasGroup.interactable = isUnlocked;
            _canvasGroup.blocksRaycasts = isUnlocked;
            _canvasGroup.alpha = 1f;

            // Handle sprite and locked state.
            if (_nodeImage != null)
            {
                _nodeImage.sprite = _stats.UnitSprite;

                // Retrieve the GPU silhouette shader.
                var silhouetteShader = ShaderKeepAlive.GetShader("UI/EvolutionNode");

                if (silhouetteShader != null)
                {
                    // Destroy any previous instance before replacing to avoid leaks
                    if (_dynamicMaterial != null) Destroy(_dynamicMaterial);

                    _dynamicMaterial = new Material(silhouetteShader);
                    _nodeImage.material = _dynamicMaterial;

                    if (!isUnlocked)
                    {
                        // Full-black silhouette — no reveal
                        _dynamicMaterial.SetFloat("_SilhouetteBlend", 1f);
                        _dynamicMaterial.SetColor("_SilhouetteColor", Color.black);
                        _nodeImage.color = Color.white;
                    }
                    else
                    {
                        _dynamicMaterial.SetFloat("_SilhouetteBlend", 0f);
                        _nodeImage.color = _unlockedColor;
                    }

                    transform.localScale = isSelected
                        ? Vector3.one * (_baseScale * 1.15f)
                        : Vector3.one * _baseScale;

                    // Apply selection animation directly
                    if (isSelected)
                    {
                        _dynamicMaterial.SetColor("_GlowColor", new Color(1f, 0.92f, 0.4f, 1.0f));
                        _dynamicMaterial.SetFloat("_GlowIntensity", 0.35f);

                        _dynamicMaterial.DOFloat(0.6f, "_GlowIntensity", 1.2f)
                            .SetLoops(-1, LoopType.Yoyo)
                            .SetEase(Ease.InOutSine)
                            .SetLink(_nodeImage.gameObject);

                        _nodeImage.transform.DOKill();
                        _nodeImage.transform.localPosition = Vector3.zero;
                        _nodeImage.transform.DOLocalMoveY(5f, 1.2f)
                            .SetLoops(-1, LoopType.Yoyo)
                            .SetEase(Ease.InOutSine)
                            .SetLink(_nodeImage.gameObject);
                    }
                    else
                    {
                        _dynamicMaterial.SetFloat("_GlowIntensity", 0f);
                        _nodeImage.transform.DOKill();
                        _nodeImage.transform.localPosition = Vector3.zero;
                    }
                }
                else
                {
                    if (!isUnlocked)
                    {
                        _nodeImage.material = null;
                        _nodeImage.color = Color.black;
                    }
                    else
                    {
                        _nodeImage.color = _unlockedColor;
                    }
                    transform.localScale = isSelected
                        ? Vector3.one * (_baseScale * 1.15f)
                        : Vector3.one * _baseScale;
                }
            }

            // Setup button
            if (_nodeButton != null)
            {
                _nodeButton.enabled = isUnlocked;
                _nodeButton.interactable = isUnlocked;
            }

            // Juice: suppress hover/click audio for locked nodes; only unlocked nodes play feedback.
            var juiceButton = GetComponent<UIJuiceButton>();
            if (juiceButton != null)
            {
                juiceButton.RefreshChildren();
                juiceButton.enabled = isUnlocked; // disables hover scale + punch on locked nodes too
            }

            // Hide unit name until unlocked
            if (_nodeNameText != null)
            {
                _nodeNameText.text = isUnlocked ? (string)_stats.UnitName : "???";
            }

            // Set border highlight for selected state
            if (_backgroundImage != null)
            {
                _backgroundImage.color = isSelected ? _selectedBorderColor : _normalBorderColor;
            }
        }

        /// <summary>
        /// Scale tween hover highlight (mobile-reliable — no UIJuiceButton auto-tween).
        ///
        /// SetUpdate(true) keeps the scale tween animating independent of time scale.
        /// Called ONLY from UIExpandAnimator hover handlers (not from OnPointerEnter).
        /// </summary>
        public void SetHighlighted(bool highlighted)
        {
            _isHighlighted = highlighted;

            _scaleTween?.Kill();

            if (highlighted)
            {
                _scaleTween = transform.DOScale(_baseScale * 1.08f, 0.2f)
                    .SetEase(Ease.OutBack)
                    .SetUpdate(true);

                // Secondary juice on the material — safe to run immediately
                if (_dynamicMaterial != null && _isUnlocked && !_isSelected)
                {
                    _dynamicMaterial.SetColor("_GlowColor", new Color(0.95f, 0.9f, 0.5f, 1.0f));
                    _dynamicMaterial.SetFloat("_GlowIntensity", 0.35f);
                }
            }
            else
            {
                float baseScaleValue = _isSelected ? _baseScale * 1.15f : _baseScale;
                _scaleTween = transform.DOScale(baseScaleValue, 0.2f)
                    .SetEase(Ease.OutCubic)
                    .SetUpdate(true);

                if (_dynamicMaterial != null && !_isSelected)
                {
                    _dynamicMaterial.SetFloat("_GlowIntensity", 0f);
                }
            }
        }

        /// <summary>
        /// Smoothly dims this node to 30% opacity when it is not the hovered node.
        /// Uses SetUpdate(true) so it runs in real-time through the Pause.
        /// </summary>
        public void SetDimmed(bool dimmed)
        {
            _isDimmed = dimmed;

            _dimTween?.Kill();

            float targetAlpha = dimmed ? 0.3f : 1.0f;
            _dimTween = _canvasGroup.DOFade(targetAlpha, 0.2f)
                .SetUpdate(true);
        }

        /// <summary>
        /// Plays a bouncy pop-in animation with an optional delay offset from its siblings.
        /// </summary>
        public void PopIn(float delay = 0f, float duration = 0.35f)
        {
            transform.DOKill();
            transform.localScale = Vector3.zero; // Start at zero for the pop

            float targetScale = _isSelected ? _baseScale * 1.15f : _baseScale;

            transform.DOScale(targetScale, duration)
                .SetDelay(delay)
                .SetEase(Ease.OutBack)
                .SetUpdate(true);
        }

        // ---- Pointer events ----

        public void OnPointerEnter(PointerEventData eventData)
        {
            // Audio only — scale highlight is applied by UIExpandAnimator via SetHighlighted()
            if (_isUnlocked)
            {
                UIJuiceSoundBridge.Instance?.PlayButtonHover();
            }

            _onHoverEnterCallback?.Invoke(this, _stats);
        }

        public void OnPointerExit(PointerEventData eventData)
        {
            _onHoverExitCallback?.Invoke(this, _stats);
        }

        // ---- Internal ----

        private void OnNodeClicked()
        {
            if (_onClickCallback != null && _stats != null)
            {
                UIJuiceSoundBridge.Instance?.PlayButtonClick();
                transform.DOPunchScale(Vector3.one * (_baseScale * 0.15f), 0.2f, 8, 0.5f)
                    .SetUpdate(true)
                    .OnComplete(() => _onClickCallback.Invoke(_stats));
            }
        }
    }
}
