/*
 * Shows a hover tooltip for non-unit board entities such as traps and buildings, fed by static
 * hover, unhover and drag events on NonUnitInteractionController. A hover starts an unscaled
 * delayed call; if the same entity is still pending and valid when it fires, Show fills the texts
 * from the entity and its source card. It then positions the panel through TooltipPositioner and
 * plays the show animation through TooltipAnimator. Hiding is either animated (Hide) or instant
 * (ForceHide). Drags, leaving the preparation phase, disable, and an entity becoming invalid all
 * cause an instant hide. LateUpdate keeps the panel following the entity while it is showing.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using DG.Tweening;
using Forge.Core.Data;
using Forge.Core.Enums;
using Forge.Core.Logic;
using Forge.Core.Systems;
using Forge.Core.Localization;

namespace Forge.View.UI.Tooltip
{
    public class NonUnitTooltip : MonoBehaviour
    {
        [Header("CONFIGURATION"), SerializeField] private TooltipConfigSO _config;
        [Header("THEME"), SerializeField] private ShopThemeSO _shopTheme;
        
        [Header("CONTAINER"), SerializeField] private RectTransform _container;
        [SerializeField] private CanvasGroup _canvasGroup;
        [SerializeField] private RectTransform _canvasRect;

        [Header("TOP BAR"), SerializeField] private Image _elementBar;
        [SerializeField] private Image _elementGlow;
        [Header("HEADER"), SerializeField] private Image _icon;
        [SerializeField] private TextMeshProUGUI _nameText;
        [SerializeField] private TextMeshProUGUI _typeText;
        
        [Header("BODY"), SerializeField] private TextMeshProUGUI _descriptionText;
        [SerializeField] private TextMeshProUGUI _durabilityText;
        
        [Header("FOOTER"), SerializeField] private TextMeshProUGUI _sellValueText;
        
        /// <summary>
        /// _currentEntity is the entity being displayed. _pendingEntity is the one waiting on the
        /// show delay, and the delayed callback compares against it to drop stale hovers.
        /// </summary>
        private NonUnitInteractionController _currentEntity;
        private NonUnitInteractionController _pendingEntity;
        private bool _isShowing;
        /// <summary>
        /// Set between Hide and the end of its animation. Show uses it to complete the hide tween
        /// before reshowing, and Hide uses it to avoid starting a second hide.
        /// </summary>
        private bool _isAnimatingHide;
        private Tween _delayTween;
        private TooltipPositioner _positioner;
        private TooltipAnimator _animator;
        private Camera _mainCamera;
        
        /// <summary>
        /// Single-instance access. Awake destroys any extra copy, and OnDestroy clears the
        /// reference only if it still points here.
        /// </summary>
        public static NonUnitTooltip Instance { get; private set; }
        public bool IsVisible => _isShowing;
        
        private void Awake()
        {
            if (Instance != null && Instance != this)
            {
                Destroy(gameObject);
                return;
            }
            Instance = this;
            
            // Camera.main is cached once and handed to the positioner. A camera swapped in later
            // would not be picked up.
            _mainCamera = Camera.main;
            InitializeSystems();
            // Starts hidden with alpha 0 and the container inactive, whatever the scene was saved
            // with.
            HideImmediate();
        }
        
        private void OnEnable()
        {
            NonUnitInteractionController.OnNonUnitHovered += OnNonUnitHovered;
            NonUnitInteractionController.OnNonUnitUnhovered += OnNonUnitUnhovered;
            NonUnitInteractionController.OnNonUnitDragStarted += OnNonUnitDragStarted;
            
            // The phase subscription happens only if GameLoopManager exists at enable time.
            // Without it, phase changes never force a hide.
            if (GameLoopManager.Instance != null)
                GameLoopManager.Instance.OnPhaseChanged += OnPhaseChanged;
        }
        
        private void OnDisable()
        {
            NonUnitInteractionController.OnNonUnitHovered -= OnNonUnitHovered;
            NonUnitInteractionController.OnNonUnitUnhovered -= OnNonUnitUnhovered;
            NonUnitInteractionController.OnNonUnitDragStarted -= OnNonUnitDragStarted;
            
            if (GameLoopManager.Instance != null)
                GameLoopManager.Instance.OnPhaseChanged -= OnPhaseChanged;
            
            // Disabling always drops the tooltip and any pending show, so it cannot reappear stale
            // on re-enable.
            ForceHide();
        }
        
        private void OnDestroy()
        {
            CancelPendingShow();
            // Cleanup is called to release the animator's tweens when the object is destroyed.
            _animator?.Cleanup();
            if (Instance == this) Instance = null;
        }
        
        private void LateUpdate()
        {
            if (!_isShowing) return;
            
            // Safety Check: If entity is destroyed or missing while showing, force hide
            if (!IsEntityValidAndActive(_currentEntity))
            {
                ForceHide();
                return;
            }
            
            UpdatePosition();
        }
        
        private void InitializeSystems()
        {
            // Without a config, positioner and animator stay null. Show then refuses to run and
            // UpdatePosition returns early.
            if (_config == null) return;
            
            // If no canvas rect was assigned, the nearest parent Canvas is used as the positioning
            // space.
            if (_canvasRect == null)
            {
                Canvas canvas = GetComponentInParent<Canvas>();
                if (canvas != null) _canvasRect = canvas.GetComponent<RectTransform>();
            }
            
            _positioner = new TooltipPositioner(_container, _canvasRect, _mainCamera, _config);
            _animator = new TooltipAnimator(_container, _canvasGroup, _config);
        }
        
        private void HideImmediate()
        {
            if (_canvasGroup != null) _canvasGroup.alpha = 0f;
            if (_container != null) _container.gameObject.SetActive(false);
            _isShowing = false;
            _isAnimatingHide = false;
            _currentEntity = null;
            _pendingEntity = null;
        }
        
        private void OnNonUnitHovered(NonUnitInteractionController entity)
        {
            if (!IsEntityValidAndActive(entity)) return;
            
            // 1. Check global pause state
            if (PauseManager.Instance != null && PauseManager.Instance.IsPaused)
                return;
            
            // 2. Check current phase
            if (GameLoopManager.Instance != null && !GameLoopManager.Instance.CurrentPhase.IsPreparationPhase())
                return;
                
            // Re-hovering the entity already shown does nothing, so the delay and animation do not
            // restart.
            if (_isShowing && _currentEntity == entity) return;
            
            // Any earlier pending hover is cancelled, so only the latest hovered entity can be
            // shown.
            CancelPendingShow();
            _pendingEntity = entity;
            
            // The delay runs on unscaled time. SetLink kills the tween if this GameObject is
            // destroyed, so the callback cannot touch a dead component.
            _delayTween = DOVirtual.DelayedCall(_config.ShowDelay, () =>
            {
                // Check pause again after delay
                if (PauseManager.Instance != null && PauseManager.Instance.IsPaused)
                    return;
                
                // The pending entity must still match this hover. If a newer hover replaced it, or
                // an unhover cleared it, nothing is shown.
                if (IsEntityValidAndActive(_pendingEntity) && _pendingEntity == entity)
                    Show(_pendingEntity);
                _pendingEntity = null;
            }).SetUpdate(true).SetLink(gameObject);
        }
        
        private void OnNonUnitUnhovered()
        {
            // Cancelling first stops a delayed show from appearing after the pointer has already
            // left.
            CancelPendingShow();
            Hide();
        }
        
        private void OnNonUnitDragStarted(NonUnitInteractionController entity)
        {
            ForceHide();
        }
        
        private void OnPhaseChanged(GamePhase newPhase)
        {
            // Any phase that is not a preparation phase hides instantly, matching the phase check
            // in OnNonUnitHovered.
            if (!newPhase.IsPreparationPhase()) ForceHide();
        }
        
        private void CancelPendingShow()
        {
            _pendingEntity = null;
            // IsActive guards against killing a tween that already finished or was killed
            // elsewhere.
            if (_delayTween != null && _delayTween.IsActive()) _delayTween.Kill();
            _delayTween = null;
        }
        
        public void Show(NonUnitInteractionController entity)
        {
            if (!IsEntityValidAndActive(entity) || _config == null) return;
            
            try
            {
                // When a hide animation is still running, it is completed at once so its
                // completion callback cannot later deactivate the container being reshown.
                if (_isAnimatingHide)
                {
                    try { _animator?.CompleteImmediately(false); } catch { }
                    _isAnimatingHide = false;
                }
                
                _currentEntity = entity;
                _isShowing = true;
                
                PopulateData(entity);
                _container.gameObject.SetActive(true);
                // The layout is rebuilt before positioning so the positioner sees the container's
                // final size for the new texts.
                LayoutRebuilder.ForceRebuildLayoutImmediate(_container);
                
                UpdatePosition();
                
                if (_canvasGroup != null)
                {
                    // Ensure alpha is 0 if tween hasn't started (should be, but safety check)
                    if (_canvasGroup.alpha <= 0.05f) _canvasGroup.alpha = 0f;
                }
                
                // The glow pulse starts only after the show animation ends. The entity and
                // visibility are checked again because either may have changed during the
                // animation.
                _animator?.PlayShowAnimation(() =>
                {
                    if (_isShowing && _elementGlow != null && _config.EnableElementGlow && IsEntityValidAndActive(_currentEntity))
                    {
                        Color entityColor = GetEntityColor(entity);
                        _animator.StartGlowPulse(_elementGlow, entityColor);
                    }
                });
            }
            catch (Exception e)
            {
                // Any exception while showing is logged and turned into an instant hide, so a
                // half-built tooltip is not left on screen.
                Debug.LogError($"[NonUnitTooltip] Erro no Show(): {e.Message}");
                ForceHide();
            }
        }
        
        public void Hide()
        {
            // Ignored when nothing is shown or a hide is already animating, so repeated unhovers
            // do not restart the fade.
            if (!_isShowing || _isAnimatingHide) return;
            _isAnimatingHide = true;
            _isShowing = false;
            
            _animator?.StopGlowPulse();
            _animator?.PlayHideAnimation(() =>
            {
                // If Show ran again before the fade ended, the container and entity are left
                // alone, and only the hide flag is cleared.
                if (!_isShowing)
                {
                    if (_container != null) _container.gameObject.SetActive(false);
                    _currentEntity = null;
                }
                _isAnimatingHide = false;
            });
        }
        
        public void ForceHide()
        {
            CancelPendingShow();
            _animator?.Cleanup();
            // After Cleanup, a fresh animator is built from the same container, group and config
            // so later shows start from a clean tween state.
            _animator = new TooltipAnimator(_container, _canvasGroup, _config);
            HideImmediate();
        }

        private bool IsEntityValidAndActive(NonUnitInteractionController entity)
        {
            // The null check uses Unity's overloaded equality, so a destroyed component also
            // counts as null here.
            return entity != null && entity.gameObject != null && entity.gameObject.activeInHierarchy;
        }
        
        /// <summary>
        /// The card kind's frame tint from the shop theme is used when available. Otherwise traps
        /// get a reddish color and every other entity a bluish one.
        /// </summary>
        private Color GetEntityColor(NonUnitInteractionController entity)
        {
            if (entity == null) return Color.white;
            
            CardDefSO card = entity.SourceCard;
            if (_shopTheme != null && card != null)
            {
                CardKindVisualProfile profile = _shopTheme.GetCardKindProfile(card.Kind);
                if (profile != null) return profile.FrameTint;
            }
            
            return entity.IsTrap ? new Color(0.9f, 0.4f, 0.4f) : new Color(0.4f, 0.7f, 0.9f);
        }
        
        private void PopulateData(NonUnitInteractionController entity)
        {
            if (entity == null) return;
            
            CardDefSO card = entity.SourceCard;
            Color entityColor = GetEntityColor(entity);
            
            if (_elementBar != null) _elementBar.color = entityColor;
            if (_elementGlow != null)
            {
                Color glowColor = entityColor;
                // The glow takes the entity color at zero alpha, so it stays invisible until the
                // pulse animates it.
                glowColor.a = 0f;
                _elementGlow.color = glowColor;
            }
            
            if (_icon != null)
            {
                // The icon comes from the first child SpriteRenderer with a sprite, then the
                // linked ability's icon, and otherwise is cleared to a dim translucent gray.
                var spriteRenderer = entity.GetComponentInChildren<SpriteRenderer>();
                if (spriteRenderer != null && spriteRenderer.sprite != null)
                {
                    _icon.sprite = spriteRenderer.sprite;
                    _icon.color = Color.white;
                }
                else if (card != null && card.LinkedAbility != null && card.LinkedAbility.Icon != null)
                {
                    _icon.sprite = card.LinkedAbility.Icon;
                    _icon.color = Color.white;
                }
                else
                {
                    _icon.sprite = null;
                    _icon.color = new Color(0.2f, 0.2f, 0.2f, 0.5f);
                }
            }
            
            if (_nameText != null)
            {
                _nameText.text = entity.DisplayName;
                _nameText.color = _config.UnitNameColor;
            }
            
            if (_typeText != null)
            {
                _typeText.text = entity.IsTrap ? LocalizationExtensions.Loc("ui_card_kind_trap") : LocalizationExtensions.Loc("ui_card_kind_building");
                _typeText.color = entity.IsTrap ? new Color(0.9f, 0.4f, 0.4f) : new Color(0.4f, 0.7f, 0.9f);
            }
            
            if (_descriptionText != null)
            {
                // Without a linked ability, the description falls back to the localized
                // "ui_synergy_no_bonus" text.
                _descriptionText.text = card != null && card.LinkedAbility != null ? card.LinkedAbility.DynamicDescription : LocalizationExtensions.Loc("ui_synergy_no_bonus");
                _descriptionText.color = _config.AbilityDescColor;
            }
            
            if (_durabilityText != null)
            {
                // Entities that are neither trap nor building get an empty durability line.
                string durationStr = "";
                if (entity.IsTrap)
                {
                    var trap = entity.Trap;
                    string dDesc = trap != null && trap.IsPermanent ? LocalizationExtensions.Loc("ui_duration_permanent") : LocalizationExtensions.Loc("ui_duration_rounds", trap != null ? trap.RemainingRounds.ToString() : "0");
                    string uStr = trap != null ? trap.RemainingCharges.ToString() : "0";
                    
                    // For a trap with 3 charges and 2 rounds left this gives "3x | " followed by
                    // the localized rounds string with "2". A missing trap component shows 0 for
                    // both.
                    durationStr = $"<color=#FFFFFF>{uStr}x</color> | {dDesc}";
                }
                else if (entity.IsBuilding)
                {
                    var building = entity.Building;
                    durationStr = building != null && building.IsPermanent ? LocalizationExtensions.Loc("ui_duration_permanent") : LocalizationExtensions.Loc("ui_duration_rounds", building != null ? building.RemainingRounds.ToString() : "0");
                }
                _durabilityText.text = durationStr;
                _durabilityText.color = new Color(0.8f, 0.8f, 0.8f);
            }
            
            if (_sellValueText != null)
            {
                _sellValueText.text = LocalizationExtensions.Loc("ui_sell_price_label", entity.SellValue);
                _sellValueText.color = _config.SellValueColor;
            }
            
            // Rebuilt again because the text changes above alter the container's preferred size.
            LayoutRebuilder.ForceRebuildLayoutImmediate(_container);
        }
        
        private void UpdatePosition()
        {
            if (_currentEntity == null || _currentEntity.gameObject == null) return;
            if (_positioner == null) return;
            
            // The tooltip is anchored to the entity's world position and offset by its visual
            // height.
            Vector3 worldPos = _currentEntity.transform.position;
            
            // Calcula a altura do card no mundo
            float cardHeight = 1f;
            var spriteRenderers = _currentEntity.GetComponentsInChildren<SpriteRenderer>();
            foreach (var sr in spriteRenderers)
            {
                if (sr.sprite != null)
                {
                    cardHeight = sr.bounds.size.y;
                    break;
                }
            }
            
            // Screen conversion and clamping happen inside the positioner, using the camera and
            // canvas given at initialization.
            _positioner.UpdatePosition(worldPos, cardHeight);
        }
    }
}
