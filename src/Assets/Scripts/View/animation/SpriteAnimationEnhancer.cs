/*
 * Adds optional hover brightening, a looping selection pulse and a black drop-shadow copy to the
 * first SpriteRenderer under this object, and turns off a material aura flag. Awake caches the
 * renderer and its starting color, which every color tween later returns to, and builds the shadow
 * child; LateUpdate keeps the shadow on the current sprite frame. OnEnable, which runs after
 * Awake, finds a UnitEntity on this object or a parent and subscribes so absorption and evolution
 * events also clear the aura. OnDisable unsubscribes and stops the pulse.
 */
using UnityEngine;
using DG.Tweening;
using Forge.Core.Logic;

namespace Forge.View.Animation
{
    /// <summary>
    /// Script visual — Attach vào Sprite GameObject.
    /// Cung cấp: Hover glow, selection pulse, dynamic shadow.
    /// Tự kill tween theo GameObject lifecycle.
    /// </summary>
    public class SpriteAnimationEnhancer : MonoBehaviour
    {
        [Header("Hover Effect")]
        [SerializeField] private bool _enableHoverGlow = true;
        [SerializeField] private float _hoverBrightness = 0.15f;

        [Header("Shadow")]
        [SerializeField] private bool _enableDynamicShadow = true;
        [SerializeField] private Vector3 _shadowOffset = new Vector3(0.1f, -0.1f, 0f);
        [SerializeField] private float _shadowAlpha = 0.3f;

        [Header("Selection")]
        [SerializeField] private bool _enableSelectionPulse = true;
        [SerializeField] private Color _selectionColor = Color.white;

        private SpriteRenderer _mainSprite;
        private SpriteRenderer _shadowSprite;
        private Color _originalColor;
        private Tween _selectionTween;
        private bool _isSelected;
        private UnitEntity _unitEntity;

        private void Awake()
        {
            // This searches this object first and then its children. The color captured here is
            // the resting color that hover and selection tweens return to, so a color set later
            // from elsewhere is not picked up.
            _mainSprite = GetComponentInChildren<SpriteRenderer>();
            if (_mainSprite != null)
            {
                _originalColor = _mainSprite.color;
            }

            if (_enableDynamicShadow)
            {
                CreateShadow();
            }
        }

        private void CreateShadow()
        {
            if (_mainSprite == null) return;

            var shadowGO = new GameObject("DynamicShadow");
            shadowGO.transform.SetParent(transform);
            // As a child with a local offset, the shadow follows the sprite; by default it sits
            // down and to the right.
            shadowGO.transform.localPosition = _shadowOffset;
            shadowGO.transform.localRotation = Quaternion.identity;
            shadowGO.transform.localScale = Vector3.one;
            // The Ignore Raycast layer keeps the shadow out of default physics raycasts.
            shadowGO.layer = LayerMask.NameToLayer("Ignore Raycast");

            _shadowSprite = shadowGO.AddComponent<SpriteRenderer>();
            _shadowSprite.sprite = _mainSprite.sprite;
            _shadowSprite.color = new Color(0f, 0f, 0f, _shadowAlpha);
            // One sorting step below the main sprite draws the shadow behind it.
            _shadowSprite.sortingOrder = _mainSprite.sortingOrder - 1;

            // Shadow không animate — follow main sprite
            shadowGO.AddComponent<DynamicShadowMarker>();
        }

        private void LateUpdate()
        {
            if (_shadowSprite != null && _mainSprite != null)
            {
                // Copying in LateUpdate, after animation has set this frame's sprite, keeps the
                // shadow matching the frame on screen.
                _shadowSprite.sprite = _mainSprite.sprite;
                _shadowSprite.flipX = _mainSprite.flipX;
                _shadowSprite.flipY = _mainSprite.flipY;
            }
        }

        /// <summary>
        /// Hover effect — brightness tăng khi chuột vào.
        /// </summary>
        public void SetHovered(bool hovered)
        {
            if (!_enableHoverGlow || _mainSprite == null) return;

            // Brightness is added to RGB only: a 0.5 gray with the default 0.15 heads to 0.65
            // while alpha stays the same.
            Color target = hovered
                ? _originalColor + new Color(_hoverBrightness, _hoverBrightness, _hoverBrightness, 0f)
                : _originalColor;

            // The setter's null check stops writes if the renderer is destroyed mid-tween, and
            // SetLink kills the tween when this GameObject is destroyed.
            DOTween.To(
                () => _mainSprite.color,
                x => { if (_mainSprite != null) _mainSprite.color = x; },
                target,
                0.15f
            ).SetLink(gameObject);
        }

        /// <summary>
        /// Selection pulse — nhấn mạnh unit được chọn.
        /// </summary>
        public void SetSelected(bool selected)
        {
            if (!_enableSelectionPulse || _mainSprite == null) return;

            _isSelected = selected;

            // Kill existing selection tween
            _selectionTween?.Kill();

            // Because the old pulse is killed just above, repeated calls never stack pulses.
            if (selected)
            {
                // One cycle moves 30% of the way toward the selection color in 0.3 s and back in
                // 0.3 s, and SetLoops(-1) repeats it until it is killed. With white and a 0.5
                // gray, the peak is 0.65.
                _selectionTween = DOTween.Sequence()
                    .Append(DOTween.To(
                        () => _mainSprite.color,
                        x => { if (_mainSprite != null) _mainSprite.color = x; },
                        Color.Lerp(_originalColor, _selectionColor, 0.3f),
                        0.3f
                    ))
                    .Append(DOTween.To(
                        () => _mainSprite.color,
                        x => { if (_mainSprite != null) _mainSprite.color = x; },
                        _originalColor,
                        0.3f
                    ))
                    .SetLoops(-1)
                    .SetLink(gameObject);
            }
            else
            {
                // Reset color
                DOTween.To(
                    () => _mainSprite.color,
                    x => { if (_mainSprite != null) _mainSprite.color = x; },
                    _originalColor,
                    0.15f
                ).SetLink(gameObject);
            }
        }

        private void OnEnable()
        {
            if (_unitEntity == null)
            {
                _unitEntity = GetComponentInParent<UnitEntity>();
            }

            if (_unitEntity != null)
            {
                // Handlers are removed in OnDisable, so re-enabling does not add duplicates.
                _unitEntity.OnAbsorption += HandleAbsorption;
                _unitEntity.OnEvolution += HandleEvolution;
            }

            // The aura is cleared each time the component is enabled, not only on events.
            DisableShaderAura();
        }

        private void OnDisable()
        {
            if (_unitEntity != null)
            {
                _unitEntity.OnAbsorption -= HandleAbsorption;
                _unitEntity.OnEvolution -= HandleEvolution;
            }

            // The endless pulse stops while the component is disabled, and SetSelected(true) must
            // be called again to restart it.
            _selectionTween?.Kill();
        }

        private void HandleAbsorption(UnitEntity sacrifice) => DisableShaderAura();
        private void HandleEvolution(Forge.Core.Enums.EvolutionStage stage) => DisableShaderAura();

        private void DisableShaderAura()
        {
            // HasProperty skips materials that lack the flag. Reading .material gives this
            // renderer its own material instance, so the change does not reach other sprites that
            // share the material.
            if (_mainSprite != null && _mainSprite.material != null && _mainSprite.material.HasProperty("_UseAura"))
            {
                _mainSprite.material.SetFloat("_UseAura", 0f);
            }
        }
    }

    /// <summary>
    /// Marker component cho DynamicShadow child.
    /// </summary>
    public class DynamicShadowMarker : MonoBehaviour { }
}
