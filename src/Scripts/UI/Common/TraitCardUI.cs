/*
 * Shows one trait as a tooltip card. Setup fills the name, icon, border and background from the
 * trait, or hides the card when given null. Hover state lives in a single _isHovered flag shared
 * by Update's per-frame rectangle test and the EventSystem enter/exit callbacks, so whichever
 * notices first shows or hides TraitTooltipUI and the other does nothing. Rainbow traits get a
 * hue-cycling border, and disabling the card while hovered hides the tooltip.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using TMPro;
using Forge.Core.Traits;
using Forge.Core.InputManagement;

namespace Forge.View.UI.Tooltip
{
    public class TraitCardUI : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
    {
        [Header("Components")]
        [SerializeField] private Image _icon;
        [SerializeField] private TextMeshProUGUI _nameText;
        [SerializeField] private Image _borderImage;
        [SerializeField] private Image _backgroundImage;

        private UnitTraitSO _trait;
        private bool _isRainbow = false;
        private float _rainbowHue = 0f;
        private RectTransform _rectTransform;
        private bool _isHovered = false;

        public UnitTraitSO Trait => _trait;

        private void Awake()
        {
            // Forces raycastTarget on the background and on any Image on this object, so the
            // pointer callbacks can fire.
            _rectTransform = GetComponent<RectTransform>();
            if (_backgroundImage != null) _backgroundImage.raycastTarget = true;
            Image img = GetComponent<Image>();
            if (img != null) img.raycastTarget = true;
        }

        public void Setup(UnitTraitSO trait)
        {
            _trait = trait;
            if (trait == null)
            {
                gameObject.SetActive(false);
                return;
            }

            gameObject.SetActive(true);
            if (_nameText != null)
            {
                _nameText.text = trait.GetLocalizedName();
            }

            if (_icon != null)
            {
                if (trait.Icon != null)
                {
                    _icon.sprite = trait.Icon;
                    _icon.gameObject.SetActive(true);
                }
                else
                {
                    _icon.gameObject.SetActive(false);
                }
            }

            _isRainbow = trait.HasRainbowFrame;
            if (_borderImage != null)
            {
                // Rainbow borders start white and Update recolours them every frame.
                _borderImage.color = _isRainbow ? Color.white : trait.FrameColor;
            }

            if (_backgroundImage != null)
            {
                // Negative and Special qualities get their own tinted backgrounds, and every other
                // quality uses the default one, all at 0.95 alpha.
                switch (trait.Quality)
                {
                    case TraitQuality.Negative:
                        _backgroundImage.color = new Color(0.18f, 0.10f, 0.10f, 0.95f);
                        break;
                    case TraitQuality.Special:
                        _backgroundImage.color = new Color(0.15f, 0.10f, 0.22f, 0.95f);
                        break;
                    default:
                        _backgroundImage.color = new Color(0.12f, 0.12f, 0.18f, 0.95f);
                        break;
                }
            }
        }

        private void Update()
        {
            if (_isRainbow && _borderImage != null)
            {
                // Unscaled time keeps the cycle running when time scale is zero or slowed. At 0.5
                // per second, the hue wraps from 1 back to 0 every two seconds.
                _rainbowHue += Time.unscaledDeltaTime * 0.5f;
                if (_rainbowHue > 1f) _rainbowHue -= 1f;
                _borderImage.color = Color.HSVToRGB(_rainbowHue, 0.85f, 1f);
            }

            // Geometric proximity check: automatically detects hover over nested child elements (e.g. Icon/Text) 
            // which block parent EventSystem pointer callbacks during fast mouse movements.
            if (_trait != null && _rectTransform != null && gameObject.activeInHierarchy)
            {
                // Prefers the InputReader pointer position and falls back to the legacy mouse
                // position when no instance exists.
                Vector2 mousePos = Input.mousePosition;
                if (InputReader.Instance != null)
                {
                    mousePos = InputReader.Instance.GetPointerPosition();
                }

                Canvas parentCanvas = GetComponentInParent<Canvas>();
                // Overlay canvases need a null camera for the screen-point test. Other modes use
                // the canvas camera, or Camera.main when that is unset.
                Camera cam = (parentCanvas != null && parentCanvas.renderMode != RenderMode.ScreenSpaceOverlay) 
                    ? (parentCanvas.worldCamera != null ? parentCanvas.worldCamera : Camera.main) 
                    : null;

                bool isPointerOver = RectTransformUtility.RectangleContainsScreenPoint(_rectTransform, mousePos, cam);

                if (isPointerOver && !_isHovered)
                {
                    _isHovered = true;
                    TraitTooltipUI.Instance?.Show(_trait, mousePos);
                }
                else if (!isPointerOver && _isHovered)
                {
                    _isHovered = false;
                    TraitTooltipUI.Instance?.Hide(false);
                }
            }
        }

        /// <summary>
        /// Skips when no trait is set. The flag check prevents a second Show if Update already
        /// opened the tooltip during this hover.
        /// </summary>
        public void OnPointerEnter(PointerEventData eventData)
        {
            if (_trait == null) return;
            if (!_isHovered)
            {
                _isHovered = true;
                TraitTooltipUI.Instance?.Show(_trait, eventData.position);
            }
        }

        public void OnPointerExit(PointerEventData eventData)
        {
            if (_isHovered)
            {
                _isHovered = false;
                TraitTooltipUI.Instance?.Hide(false);
            }
        }

        /// <summary>
        /// Passes true to Hide, unlike the other hide paths, when the card is disabled mid-hover.
        /// </summary>
        private void OnDisable()
        {
            if (_isHovered)
            {
                _isHovered = false;
                TraitTooltipUI.Instance?.Hide(true);
            }
        }
    }
}
