/*
 * Shows a floating info panel for a board unit while the player hovers it during a preparation
 * phase, filled from the unit's stats and evolution data. Hover events from
 * UnitInteractionController start a DOTween delayed call, and when it fires and the unit is still
 * valid, Show fills every section, then hands placement to TooltipPositioner and the fade to
 * TooltipAnimator. LateUpdate keeps the panel beside the unit each frame and closes it when the
 * unit becomes invalid or the synergy tooltip appears. The flags _isShowing and _isAnimatingHide
 * coordinate Show, the animated Hide and ForceHide, which rebuilds the animator and resets all
 * state at once. A second Show overload displays off-board unit data at a given screen point.
 */
using System;
using System.Collections.Generic;
using DG.Tweening;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Forge.Core.Data;
using Forge.Core.Abilities;
using Forge.Core.Enums;
using Forge.Core.Interaction;
using Forge.Core.InputManagement;
using Forge.Core.Systems;
using Forge.Core.Systems.Events;
using Forge.Core.Logic;
using Forge.View.Animation;
using Forge.View.UI.Juice;
using Forge.View.UI.Setup;
using Forge.Core.Localization;
using Forge.Core.Infrastructure.Demo;
using Forge.View.UI.Demo;

namespace Forge.View.UI.Tooltip
{
    /// <summary>
    /// Tooltip flutuante premium para unidades da Forge of Elements.
    /// Usa classes auxiliares para posicionamento e animação.
    /// </summary>
    public class UnitTooltip : MonoBehaviour
    {
        /// <summary>
        /// Set in Awake by the first instance; later duplicates destroy themselves, and OnDestroy
        /// clears it only while it still points to this object.
        /// </summary>
        public static UnitTooltip Instance { get; private set; }

        [Header("CONFIGURATION")]
        [SerializeField] private TooltipConfigSO _config;

        [Header("CONTAINER")]
        [SerializeField] private RectTransform _container;
        [SerializeField] private CanvasGroup _canvasGroup;
        [SerializeField] private RectTransform _canvasRect;

        [Header("ELEMENT BAR")]
        [SerializeField] private Image _elementBar;
        [SerializeField] private Image _elementGlow;

        [Header("HEADER")]
        [SerializeField] private Image _elementIcon;
        [SerializeField] private Image _unitIcon;
        [SerializeField] private TextMeshProUGUI _unitNameText;
        [SerializeField] private UIJuiceText _shinyNameEffect;
        [SerializeField] private TextMeshProUGUI _stageStarsText;
        [SerializeField] private TextMeshProUGUI _stageNameText;

        [Header("STATS (Calculated)")]
        [SerializeField] private TextMeshProUGUI _hpText;
        [SerializeField] private TextMeshProUGUI _atkText;
        [SerializeField] private TextMeshProUGUI _defText;
        [SerializeField] private TextMeshProUGUI _spdText;

        [Header("ABSORPTION INFO")]
        [SerializeField] private TextMeshProUGUI _absorptionCountText;

        [Header("ELEMENT DOTS")]
        [SerializeField] private ElementDot[] _elementDots = new ElementDot[5];
        private static readonly ElementType[] _elementOrder = new ElementType[]
        {
            ElementType.Wood, ElementType.Fire, ElementType.Earth, ElementType.Metal, ElementType.Water
        };

        [Header("EVOLUTION PREVIEW")]
        [SerializeField] private RectTransform _evolutionSection;
        [SerializeField] private Graphic _evolutionArrow;
        [SerializeField] private Image _nextEvolutionSilhouette;
        [SerializeField] private TextMeshProUGUI _evolutionProgressText;

        [Header("BOND INFO")]
        [SerializeField] private RectTransform _bondSection;
        [SerializeField] private TextMeshProUGUI _bondLabelText;
        [SerializeField] private Image[] _bondPips;

        [Header("VISUAL RECIPES")]
        [SerializeField] private RectTransform _recipesContainer;
        /// <summary>
        /// Kept inactive and cloned once per recipe row; it is the only child of _recipesContainer
        /// that survives when the rows are rebuilt.
        /// </summary>
        [SerializeField] private RecipeVisualRow _recipeRowTemplate;

        [Header("ABILITY")]
        [SerializeField] private RectTransform _abilitySection;
        [SerializeField] private Image _abilityIcon;
        [SerializeField] private TextMeshProUGUI _abilityNameText;
        [SerializeField] private TextMeshProUGUI _abilityDescText;

        [Header("FOOTER")]
        [SerializeField] private TextMeshProUGUI _sellValueText;
        [SerializeField] private TextMeshProUGUI _lastRoundDamageText;

        // Estado
        private Forge.Core.Logic.UnitEntity _currentUnit;
        /// <summary>
        /// Unit waiting for the hover delay. The delayed callback shows it only if it is still the
        /// unit that started that delay, so a newer hover or CancelPendingShow keeps an outdated
        /// show from appearing.
        /// </summary>
        private Forge.Core.Logic.UnitEntity _pendingUnit;
        private Forge.Core.Systems.Lobby.PlayerUnitData _currentData; // unidade fora do campo (espelho do parceiro no Duo)
        /// <summary>
        /// True from Show until Hide or ForceHide. _isAnimatingHide is true only while the hide
        /// animation runs, and it blocks a second Hide during that time.
        /// </summary>
        private bool _isShowing;
        private bool _isAnimatingHide;

        // Delay timer
        private Tween _delayTween;

        // Sub-sistemas
        private TooltipPositioner _positioner;
        private TooltipAnimator _animator;
        /// <summary>
        /// Cached once in Awake before InitializeSystems, so the positioner receives it.
        /// </summary>
        private Camera _mainCamera;

        public bool IsVisible => _isShowing;
        public RectTransform Container => _container;

        #region Unity Lifecycle

        /// <summary>
        /// The order matters: the camera is cached before the subsystems are built. HideImmediate
        /// then leaves the panel transparent and inactive, with every unit reference cleared.
        /// </summary>
        private void Awake()
        {
            if (Instance != null && Instance != this)
            {
                Destroy(gameObject);
                return;
            }
            Instance = this;
            _mainCamera = Camera.main;

            InitializeSystems();
            HideImmediate();
        }

        /// <summary>
        /// The three hover and drag events are static and always subscribed. The phase event is
        /// subscribed only if GameLoopManager exists at enable time; otherwise phase changes are
        /// not observed until the next enable.
        /// </summary>
        private void OnEnable()
        {
            UnitInteractionController.OnUnitHovered += OnUnitHovered;
            UnitInteractionController.OnUnitUnhovered += OnUnitUnhovered;
            UnitInteractionController.OnUnitDragStarted += OnUnitDragStarted;

            if (GameLoopManager.Instance != null)
            {
                GameLoopManager.Instance.OnPhaseChanged += OnPhaseChanged;
            }
        }

        private void OnDisable()
        {
            UnitInteractionController.OnUnitHovered -= OnUnitHovered;
            UnitInteractionController.OnUnitUnhovered -= OnUnitUnhovered;
            UnitInteractionController.OnUnitDragStarted -= OnUnitDragStarted;

            if (GameLoopManager.Instance != null)
            {
                GameLoopManager.Instance.OnPhaseChanged -= OnPhaseChanged;
            }

            // Also drops any pending delayed show, so nothing appears while the component is
            // disabled.
            ForceHide();
        }

        private void OnDestroy()
        {
            CancelPendingShow();
            // Null-conditional because the animator is never created when _config is missing.
            _animator?.Cleanup();
            if (Instance == this) 
            {
                Instance = null;
            }
        }

        /// <summary>
        /// Runs after the frame's Update calls, so the panel follows the unit's final position for
        /// the frame. On the off-board data path the validity check is skipped, and UpdatePosition
        /// returns at once because _currentUnit is null, so the panel stays at the point it was
        /// given.
        /// </summary>
        private void LateUpdate()
        {
            if (!_isShowing) return;

            // The board path hides as soon as the unit is destroyed, deactivated or starts a
            // special animation.
            if (_currentData == null && !IsUnitValidAndActive(_currentUnit))
            {
                ForceHide();
                return;
            }

            // Through this path the two tooltips never stay open together; the synergy tooltip
            // wins.
            if (SynergyTooltip.Instance != null && SynergyTooltip.Instance.IsVisible)
            {
                ForceHide();
                return;
            }

            UpdatePosition();
        }

        #endregion

        #region Initialization

        private void InitializeSystems()
        {
            // Leaves _positioner and _animator null; every later use of them is null-checked.
            if (_config == null)
            {
                return;
            }

            // Encontra o canvas rect
            if (_canvasRect == null)
            {
                // Falls back to the nearest parent Canvas when no canvas rect is assigned in the
                // inspector.
                Canvas canvas = GetComponentInParent<Canvas>();
                if (canvas != null)
                {
                    _canvasRect = canvas.GetComponent<RectTransform>();
                }
            }

            // Inicializa sub-sistemas
            _positioner = new TooltipPositioner(_container, _canvasRect, _mainCamera, _config);
            _animator = new TooltipAnimator(_container, _canvasGroup, _config);
        }

        /// <summary>
        /// Works without animation. It does not kill tweens itself, so ForceHide cancels the
        /// pending show and cleans up the animator before calling it.
        /// </summary>
        private void HideImmediate()
        {
            if (_canvasGroup != null) _canvasGroup.alpha = 0;
            if (_container != null) _container.gameObject.SetActive(false);
            _isShowing = false;
            _isAnimatingHide = false;
            _currentUnit = null;
            _currentData = null;
            _pendingUnit = null;
        }

        #endregion

        #region Event Handlers

        /// <summary>
        /// The gates run in order: valid unit, not paused, preparation phase (checked only when
        /// GameLoopManager exists), not already showing this same unit, and synergy tooltip hidden.
        /// If all pass, the show delay is restarted.
        /// </summary>
        private void OnUnitHovered(Forge.Core.Logic.UnitEntity unit)
        {
            if (!IsUnitValidAndActive(unit)) return;
            if (PauseManager.Instance != null && PauseManager.Instance.IsPaused) return;
            if (GameLoopManager.Instance != null && !GameLoopManager.Instance.CurrentPhase.IsPreparationPhase()) return;

            // Re-hovering the unit already on display keeps the panel as it is, instead of
            // refilling it and replaying the animation.
            if (_isShowing && _currentUnit == unit) return;
            if (SynergyTooltip.Instance != null && SynergyTooltip.Instance.IsVisible) return;

            // Only one delayed show exists at a time; hovering a new unit replaces the earlier
            // one.
            CancelPendingShow();

            _pendingUnit = unit;

            // Delay
            float delay = _config.ShowDelay;
            // Holding select adds one second, e.g. a ShowDelay of 0.3 becomes 1.3 seconds before
            // the panel appears.
            if (InputReader.Instance != null && InputReader.Instance.IsSelectHeld())
            {
                delay += 1f;
            }
            // SetUpdate(true) runs the delay on unscaled time, so it still counts down when
            // timeScale is 0. SetLink kills the tween if this GameObject is destroyed. Pause and
            // synergy state are checked again inside because they can change during the delay.
            _delayTween = DOVirtual.DelayedCall(delay, () =>
            {
                if (PauseManager.Instance != null && PauseManager.Instance.IsPaused)
                {
                    return;
                }

                if (SynergyTooltip.Instance != null && SynergyTooltip.Instance.IsVisible)
                {
                    return;
                }

                // The equality check ties the callback to the hover that created it; any later
                // hover or cancel has already changed _pendingUnit.
                if (IsUnitValidAndActive(_pendingUnit) && _pendingUnit == unit)
                {
                    Show(_pendingUnit);
                }
                _pendingUnit = null;
            }).SetUpdate(true).SetLink(gameObject);
        }

        /// <summary>
        /// Cancels a pending show and starts the animated hide; Hide does nothing if no panel is
        /// showing.
        /// </summary>
        private void OnUnitUnhovered()
        {
            CancelPendingShow();
            Hide();
        }
        
        /// <summary>
        /// Uses ForceHide rather than the animated Hide, so the panel disappears the moment a drag
        /// begins.
        /// </summary>
        private void OnUnitDragStarted(Forge.Core.Logic.UnitEntity unit)
        {
            ForceHide();
        }

        /// <summary>
        /// Leaving the preparation phase closes the panel at once. Moving into another preparation
        /// phase leaves it untouched.
        /// </summary>
        private void OnPhaseChanged(GamePhase newPhase)
        {
            if (!newPhase.IsPreparationPhase())
            {
                ForceHide();
            }
        }

        /// <summary>
        /// Can be called when nothing is pending. It clears the pending unit, kills the tween only
        /// if it is still active, and then drops the reference.
        /// </summary>
        private void CancelPendingShow()
        {
            _pendingUnit = null;
            if (_delayTween != null && _delayTween.IsActive())
            {
                _delayTween.Kill();
            }
            _delayTween = null;
        }

        #endregion

        #region Show / Hide

        /// <summary>
        /// Interrupts a running hide, marks the panel as showing, activates the container, fills
        /// the content, places it and plays the show animation. The glow pulse starts in the
        /// completion callback only if the panel is still showing a valid unit and glow is enabled.
        /// Any exception is logged and followed by ForceHide.
        /// </summary>
        public void Show(Forge.Core.Logic.UnitEntity unit)
        {
            if (!IsUnitValidAndActive(unit) || _config == null)
            {
                return;
            }

            try
            {
                // Se está ocultando, interrompe
                if (_isAnimatingHide)
                {
                    // Any error from ending the hide animation is ignored, so the new show still
                    // goes ahead; the flag is cleared by hand right after.
                    try { _animator?.CompleteImmediately(false); } catch { }
                    _isAnimatingHide = false;
                }

                _currentUnit = unit;
                // Clearing _currentData puts LateUpdate back on the board-unit path, with validity
                // checks and per-frame positioning.
                _currentData = null;
                _isShowing = true;
                _container.gameObject.SetActive(true);

                // The content is filled while the container is already active, and only then is
                // the panel positioned.
                PopulateData(unit);
                UpdatePosition();

                // An alpha at or below 0.05 is snapped to 0, so the show animation starts from
                // fully transparent; a panel still visible above that keeps its current alpha.
                if (_canvasGroup != null && _canvasGroup.alpha <= 0.05f)
                {
                    _canvasGroup.alpha = 0;
                }

                _animator?.PlayShowAnimation(() =>
                {
                    // Inicia glow pulse após animação
                    if (_isShowing && _elementGlow != null && _config.EnableElementGlow && IsUnitValidAndActive(_currentUnit))
                    {
                        // The glow color comes from the unit's Element, while PopulateData colors
                        // the bar from stats.Element.
                        _animator.StartGlowPulse(_elementGlow, _currentUnit.Element.GetColor());
                    }
                });
            }
            catch (Exception ex)
            {
                // Only the exception message is logged; the panel is then reset through ForceHide.
                Debug.LogError($"[UnitTooltip] Erro no Show(): {ex.Message}");
                ForceHide();
            }
        }

        /// <summary>Tooltip de uma unidade fora do campo (o espelho do parceiro no Duo), junto ao ponteiro.</summary>
        public void Show(Forge.Core.Systems.Lobby.PlayerUnitData data, Vector2 screenPosition)
        {
            // Fills only the header, HP, ATK, ASPD and the ability. DEF, the absorption count and
            // the sell value are blanked, recipes and bond are hidden, and element dots,
            // last-round damage and the shiny name effect are left as last set. Stage multipliers
            // scale the stats; for example, MaxHealth 500 × health multiplier 1.5 ×
            // CustomStatMultiplier 1.1 shows "HP: 825".
            if (data == null || data.Stats == null || _config == null) return;

            CancelPendingShow();
            // With _currentUnit null, UpdatePosition and the LateUpdate validity check do nothing,
            // so the panel stays where it is placed below.
            _isAnimatingHide = false;
            _currentUnit = null;
            _currentData = data;
            _isShowing = true;
            _container.gameObject.SetActive(true);

            if (_elementBar != null) _elementBar.color = data.Element.GetColor();
            if (_elementIcon != null) _elementIcon.sprite = data.Element.GetIcon();
            // Clears any boss or shiny material left on the icon by an earlier board unit.
            if (_unitIcon != null) { _unitIcon.sprite = data.Stats.UnitSprite; _unitIcon.material = null; }
            if (_unitNameText != null) _unitNameText.text = data.Stats.UnitName;
            if (_stageStarsText != null) _stageStarsText.text = _config.GetStageStars(data.Stage);
            if (_stageNameText != null) _stageNameText.text = data.Stage.GetStageName();
            if (_hpText != null) _hpText.text = $"HP: {Mathf.RoundToInt(data.Stats.MaxHealth * data.Stage.GetHealthMultiplier() * data.CustomStatMultiplier)}";
            if (_atkText != null) _atkText.text = $"ATK: {Mathf.RoundToInt(data.Stats.AttackDamage * data.Stage.GetStatMultiplier() * data.CustomStatMultiplier)}";
            if (_defText != null) _defText.text = string.Empty;
            if (_spdText != null) _spdText.text = $"ASPD: {data.Stats.AttackSpeed:F1}";
            if (_absorptionCountText != null) _absorptionCountText.text = string.Empty;
            if (_recipesContainer != null) _recipesContainer.gameObject.SetActive(false);
            if (_bondSection != null) _bondSection.gameObject.SetActive(false);
            if (_sellValueText != null) _sellValueText.text = string.Empty;
            PopulateAbility(data.Stats);

            // The container is placed at the given point directly, without the positioner.
            _container.position = screenPosition;
            _animator?.PlayShowAnimation();
        }

        /// <summary>
        /// _isShowing is cleared before the animation, so LateUpdate stops positioning and a Show
        /// during the fade can take over. The completion callback deactivates the container and
        /// clears the unit only if no new Show has set _isShowing again in the meantime.
        /// </summary>
        public void Hide()
        {
            if (!_isShowing || _isAnimatingHide)
            {
                return;
            }

            _isAnimatingHide = true;
            _isShowing = false;
            _animator?.StopGlowPulse();

            _animator?.PlayHideAnimation(() =>
            {
                if (!_isShowing)
                {
                    if (_container != null) _container.gameObject.SetActive(false);
                    _currentUnit = null;
                }
                _isAnimatingHide = false;
            });
        }

        /// <summary>
        /// Kills the pending show, cleans up the current animator and builds a fresh one, so
        /// callbacks from old tweens cannot act on the next show. It then resets all state without
        /// animation.
        /// </summary>
        public void ForceHide()
        {
            CancelPendingShow();
            _animator?.Cleanup();
            _animator = new TooltipAnimator(_container, _canvasGroup, _config);
            HideImmediate();
        }

        #endregion

        #region Data Population

        /// <summary>
        /// Valid means the unit is non-null, its GameObject is active in the hierarchy, and no
        /// UnitVisualController in its children reports a special animation. A unit with no visual
        /// controller counts as valid. Unity's overloaded null comparison also treats destroyed
        /// objects as null here.
        /// </summary>
        private bool IsUnitValidAndActive(Forge.Core.Logic.UnitEntity unit)
        {
            if (unit == null || unit.gameObject == null || !unit.gameObject.activeInHierarchy)
            {
                return false;
            }

            var visualController = unit.GetComponentInChildren<UnitVisualController>();
            if (visualController != null && visualController.IsPlayingSpecialAnimation)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Fills the header and the stage texts, then delegates stats, dots, recipes, ability and
        /// bond, and ends with the sell value and last-round damage. The stage and absorption texts
        /// are written only when evolution data exists; otherwise they keep their previous values.
        /// </summary>
        private void PopulateData(Forge.Core.Logic.UnitEntity unit)
        {
            if (unit == null)
            {
                return;
            }

            var stats = unit.Stats;
            var evoData = unit.EvolutionData;

            if (stats == null)
            {
                return;
            }

            // Cor do elemento
            ElementType element = stats.Element;
            Color elementColor = element.GetColor();

            // Element Bar
            if (_elementBar != null)
            {
                _elementBar.color = elementColor;
            }

            // Element Glow
            if (_elementGlow != null)
            {
                Color glowColor = elementColor;
                // The glow gets the element hue with alpha 0, so it stays invisible unless the
                // glow pulse started after the show animation changes it.
                glowColor.a = 0f;
                _elementGlow.color = glowColor;
            }

            // Unit Icon (material procedural para Shiny e Boss)
            if (_unitIcon != null)
            {
                _unitIcon.sprite = stats.UnitSprite;
                _unitIcon.color = Color.white; 
                
                // Boss takes precedence and uses the boss shader, with shiny settings added if the
                // unit is also shiny. A shiny-only unit gets the shiny shader, and any other unit
                // has its material cleared. If Shader.Find returns null, the icon keeps whatever
                // material it had.
                if (stats.IsBoss)
                {
                    Shader bossUIShader = Shader.Find("UI/ProceduralBossUI");
                    if (bossUIShader != null)
                    {
                        Material bossMat = new Material(bossUIShader);
                        if (unit.IsShiny) 
                            Forge.View.Animation.ShinyVisualsUtility.ConfigureShinyMaterial(bossMat, stats);
                        _unitIcon.material = bossMat;
                    }
                }
                else if (unit.IsShiny)
                {
                    Shader shinyUIShader = Shader.Find("UI/ProceduralShinyUI");
                    if (shinyUIShader != null)
                    {
                        Material mat = new Material(shinyUIShader);
                        Forge.View.Animation.ShinyVisualsUtility.ConfigureShinyMaterial(mat, stats);
                        _unitIcon.material = mat;
                    }
                }
                else
                {
                    _unitIcon.material = null;
                }
            }

            // Element Icon
            if (_elementIcon != null)
            {
                _elementIcon.sprite = element.GetIcon();
                _elementIcon.color = Color.white; 
            }

            // Unit Name
            if (_unitNameText != null)
            {
                _unitNameText.text = stats.UnitName;
                _unitNameText.color = _config.UnitNameColor;
            }

            // Shiny Name Juice Effect
            if (_shinyNameEffect != null)
            {
                if (unit.IsShiny)
                {
                    _shinyNameEffect.gameObject.SetActive(true);
                    _shinyNameEffect.enabled = true;
                    _shinyNameEffect.Play();
                }
                else
                {
                    _shinyNameEffect.Stop();
                    _shinyNameEffect.enabled = false;
                    _shinyNameEffect.gameObject.SetActive(false);
                }
            }

            // Stage info
            if (evoData != null)
            {
                if (_stageStarsText != null)
                {
                    _stageStarsText.text = _config.GetStageStars(evoData.CurrentStage);
                    _stageStarsText.color = _config.GetStageColor(evoData.CurrentStage);
                }

                if (_stageNameText != null)
                {
                    _stageNameText.text = evoData.CurrentStage.GetStageName();
                    _stageNameText.color = _config.GetStageColor(evoData.CurrentStage);
                }

                if (_absorptionCountText != null)
                {
                    // For example, 3 absorptions shows "Absorções: 3" and 0 shows "Sem absorções".
                    _absorptionCountText.text = evoData.TotalAbsorptions > 0
                        ? $"Absorções: {evoData.TotalAbsorptions}"
                        : "Sem absorções";
                }
            }

            // Stats
            PopulateStats(unit);

            // Elemental Dots
            PopulateElementDots(evoData);

            // Visual Recipes
            PopulateVisualRecipesList(evoData);

            // Ability
            PopulateAbility(stats);

            // Bond
            PopulateBond(evoData);

            // Sell Value
            if (_sellValueText != null)
            {
                // The price comes from UnitValueCalculator and is inserted into the localized
                // label.
                int sellValue = UnitValueCalculator.CalculateSellValue(unit);
                _sellValueText.text = "ui_sell_price_label".Loc(sellValue);
                _sellValueText.color = _config.SellValueColor;
            }

            // Last Round Damage
            if (_lastRoundDamageText != null)
            {
                // Shown only for units that took part in the last round, with the damage rounded
                // to an integer.
                if (unit.ParticipatedInLastRound)
                {
                    _lastRoundDamageText.text = "unit_tooltip_last_round_damage".Loc(Mathf.RoundToInt(unit.LastRoundDamageDealt));
                    _lastRoundDamageText.gameObject.SetActive(true);
                }
                else
                {
                    _lastRoundDamageText.gameObject.SetActive(false);
                }
            }
        }

        /// <summary>
        /// HP and ATK go through the animator's number animation and are not written at all when
        /// there is no animator. DEF is written directly from the calculated stat. ASPD uses the
        /// base stats' AttackSpeed with one decimal, e.g. 1.24 shows "ASPD: 1.2".
        /// </summary>
        private void PopulateStats(Forge.Core.Logic.UnitEntity unit)
        {
            // HP
            if (_hpText != null)
            {
                _animator?.AnimateNumber(_hpText, Mathf.RoundToInt(unit.GetCalculatedStat(StatType.Health)), "HP: {0}");
                _hpText.color = _config.HPColor;
            }

            // ATK
            if (_atkText != null)
            {
                _animator?.AnimateNumber(_atkText, Mathf.RoundToInt(unit.GetCalculatedStat(StatType.Attack)), "ATK: {0}");
                _atkText.color = _config.ATKColor;
            }

            // DEF
            if (_defText != null)
            {
                _defText.text = $"DEF: {Mathf.RoundToInt(unit.GetCalculatedStat(StatType.Defense))}";
                _defText.color = _config.DEFColor;
            }

            // SPD / ASPD
            if (_spdText != null)
            {
                _spdText.text = $"ASPD: {unit.Stats.AttackSpeed:F1}";
                _spdText.color = _config.SPDColor;
            }
        }

        /// <summary>
        /// A dot whose element has more than 0 points is white; otherwise it is a translucent gray.
        /// Slots with neither an icon nor a count text are skipped.
        /// </summary>
        private void PopulateElementDots(UnitEvolutionData evoData)
        {
            if (_elementDots == null || evoData == null) return;

            var points = evoData.Points;

            for (int i = 0; i < _elementDots.Length && i < _elementOrder.Length; i++)
            {
                var dot = _elementDots[i];
                if (dot.Icon == null && dot.CountText == null) continue;

                var element = _elementOrder[i];
                int value = points.GetElement(element);

                if (dot.Icon != null)
                {
                    dot.Icon.sprite = element.GetIcon();
                    dot.Icon.color = value > 0 ? Color.white : new Color(0.6f, 0.6f, 0.6f, 0.8f);
                }

                if (dot.CountText != null)
                {
                    dot.CountText.text = value.ToString();
                }
            }
        }

        /// <summary>
        /// The section is shown only when HonorEventSystem exists, has a RunConfig, has the death
        /// penalty enabled and evolution data is present. Pips below BondLevel are white and the
        /// rest are gray; for example, level 2 with 4 pips lights pips 0 and 1. MaxBondLevel
        /// affects only the label.
        /// </summary>
        private void PopulateBond(UnitEvolutionData evoData)
        {
            if (_bondSection == null) return;

            var sys = HonorEventSystem.Instance;
            if (sys == null || sys.RunConfig == null || !sys.IsDeathPenaltyEnabled || evoData == null)
            {
                _bondSection.gameObject.SetActive(false);
                return;
            }

            _bondSection.gameObject.SetActive(true);

            int level = evoData.BondLevel;
            int max = sys.RunConfig.MaxBondLevel;

            if (_bondLabelText != null)
            {
                _bondLabelText.text = "ui_honor_bond_label".Loc(level, max);
                
                // Rebuilds the label layout only while it is active, then always rebuilds the
                // section, so the new text size applies in this same frame.
                if (_bondLabelText.gameObject.activeInHierarchy)
                {
                    LayoutRebuilder.ForceRebuildLayoutImmediate(_bondLabelText.rectTransform);
                }
                LayoutRebuilder.ForceRebuildLayoutImmediate(_bondSection);
            }

            if (_bondPips != null)
            {
                for (int i = 0; i < _bondPips.Length; i++)
                {
                    if (_bondPips[i] != null)
                    {
                        _bondPips[i].color = (i < level) ? Color.white : new Color(0.3f, 0.3f, 0.3f, 0.5f);
                    }
                }
            }
        }

        /// <summary>
        /// Rebuilds the recipe rows and hides the list for Mega stage, non-evolvable stages or when
        /// no recipes exist. The best match is moved to the front, and at most five rows are built;
        /// recipes without ResultStats are skipped without counting. With 7 recipes and the best at
        /// index 4, the rows show the best first, then the first four of the others.
        /// </summary>
        private void PopulateVisualRecipesList(UnitEvolutionData evoData)
        {
            if (_recipesContainer == null || _recipeRowTemplate == null || evoData == null) return;

            foreach (Transform child in _recipesContainer)
            {
                if (child != _recipeRowTemplate.transform)
                {
                    // Destroy takes effect at the end of the frame, so the old rows stay children
                    // until then and the new rows are added after them.
                    Destroy(child.gameObject);
                }
            }
            _recipeRowTemplate.gameObject.SetActive(false);

            if (evoData.CurrentStage == EvolutionStage.Mega || !evoData.CurrentStage.CanEvolve())
            {
                _recipesContainer.gameObject.SetActive(false);
                return;
            }

            var allRecipes = RecipeValidator.GetAllRecipesIncludingBlocked(evoData.SpeciesId, evoData.CurrentStage);
            if (allRecipes == null || allRecipes.Count == 0)
            {
                _recipesContainer.gameObject.SetActive(false);
                return;
            }

            _recipesContainer.gameObject.SetActive(true);

            var bestMatch = RecipeValidator.FindBestRecipe(evoData.SpeciesId, evoData.CurrentStage, evoData.Points);
            
            if (bestMatch != null)
            {
                // Remove then Insert(0) moves the best match to the front; if the list does not
                // contain it, Remove does nothing and the best match is simply added first.
                allRecipes.Remove(bestMatch);
                allRecipes.Insert(0, bestMatch);
            }

            const int MAX_RECIPES = 5;
            int count = 0;

            foreach (var recipe in allRecipes)
            {
                if (recipe.ResultStats == null) continue;
                if (count >= MAX_RECIPES) break;

                var rowGO = Instantiate(_recipeRowTemplate, _recipesContainer);
                rowGO.gameObject.SetActive(true);

                if (rowGO.Silhouette != null)
                {
                    rowGO.Silhouette.sprite = recipe.ResultStats.UnitSprite;
                    // The near-black tint keeps only the outline of the result unit visible.
                    rowGO.Silhouette.color = new Color(0.15f, 0.15f, 0.2f, 0.95f); 
                    
                    // Any lock overlay is removed first, so an overlay appears only on rows whose
                    // recipe is blocked.
                    DemoLockOverlay.RemoveFrom(rowGO.Silhouette.rectTransform);
                    if (DemoRestrictionService.IsRecipeBlocked(recipe))
                    {
                        DemoLockOverlay.ApplyTo(rowGO.Silhouette.rectTransform, null, null, true);
                    }
                }

                if (rowGO.UnitNameText != null)
                {
                    rowGO.UnitNameText.text = recipe.ResultStats.UnitName;
                }

                bool isBest = (bestMatch != null && recipe == bestMatch);
                if (rowGO.BestRecipeHighlight != null)
                {
                    rowGO.BestRecipeHighlight.SetActive(isBest);
                }

                // Only the first two non-zero requirements, in Wood, Fire, Earth, Metal, Water
                // order, get an icon. For example, Fire 2, Metal 1 and Water 3 show Fire and
                // Metal, and Water is not shown.
                var reqList = GetActiveRequirements(recipe.Requirements);
                
                if (reqList.Count > 0) SetupElementIcon(rowGO.ElementIcon1, rowGO.ElementReq1, reqList[0], evoData.Points);
                else HideElementIcon(rowGO.ElementIcon1, rowGO.ElementReq1);

                if (reqList.Count > 1) SetupElementIcon(rowGO.ElementIcon2, rowGO.ElementReq2, reqList[1], evoData.Points);
                else HideElementIcon(rowGO.ElementIcon2, rowGO.ElementReq2);

                count++;
            }

            // Rebuilds the whole tooltip layout after the rows are added.
            LayoutRebuilder.ForceRebuildLayoutImmediate(_container);
        }
        
        /// <summary>
        /// Returns the positive requirements in fixed element order; zero or negative values are
        /// left out.
        /// </summary>
        private List<(ElementType type, int value)> GetActiveRequirements(ElementalPoints req)
        {
            var list = new List<(ElementType, int)>();
            if (req.Wood > 0) list.Add((ElementType.Wood, req.Wood));
            if (req.Fire > 0) list.Add((ElementType.Fire, req.Fire));
            if (req.Earth > 0) list.Add((ElementType.Earth, req.Earth));
            if (req.Metal > 0) list.Add((ElementType.Metal, req.Metal));
            if (req.Water > 0) list.Add((ElementType.Water, req.Water));
            return list;
        }

        private void SetupElementIcon(Image icon, TextMeshProUGUI text, (ElementType type, int val) reqData, ElementalPoints currentPoints)
        {
            // A requirement is met when current points are at least the required value, e.g. 3
            // Fire against 2 shows white, and 1 against 2 shows gray.
            bool isMet = currentPoints.GetElement(reqData.type) >= reqData.val;
            Color meetColor = Color.white;
            Color missColor = new Color(0.6f, 0.6f, 0.6f, 0.8f);

            if (icon != null)
            {
                icon.sprite = reqData.type.GetIcon();
                icon.color = isMet ? meetColor : missColor;
                icon.gameObject.SetActive(true);
            }

            if (text != null)
            {
                text.text = reqData.val.ToString();
                text.gameObject.SetActive(true);
            }
        }

        private void HideElementIcon(Image icon, TextMeshProUGUI text)
        {
            if (icon != null) icon.gameObject.SetActive(false);
            if (text != null) text.gameObject.SetActive(false);
        }

        /// <summary>
        /// Hides the section when the unit has no SpecialAbility. A missing icon gets a translucent
        /// yellow tint, and empty names or descriptions fall back to fixed texts.
        /// </summary>
        private void PopulateAbility(UnitStatsSO stats)
        {
            if (_abilitySection == null || stats == null)
            {
                return;
            }

            bool hasAbility = stats.SpecialAbility != null;
            _abilitySection.gameObject.SetActive(hasAbility);

            if (!hasAbility) return;

            AbilitySO ability = stats.SpecialAbility;

            if (_abilityIcon != null)
            {
                _abilityIcon.sprite = ability.Icon;
                _abilityIcon.color = ability.Icon != null ? Color.white : new Color(0.9f, 0.8f, 0.3f, 0.5f);
                _abilityIcon.gameObject.SetActive(true);
            }

            if (_abilityNameText != null)
            {
                _abilityNameText.text = !string.IsNullOrEmpty(ability.AbilityName) ? ability.AbilityName : "Special Ability";
                _abilityNameText.color = _config.AbilityNameColor;
            }

            if (_abilityDescText != null)
            {
                _abilityDescText.text = !string.IsNullOrEmpty(ability.DynamicDescription) ? ability.DynamicDescription : "Sem descrição.";
                _abilityDescText.color = _config.AbilityDescColor;
                _abilityDescText.gameObject.SetActive(true);
            }
        }

        #endregion

        #region Positioning

        /// <summary>
        /// Uses the vertical bounds size of the first SpriteRenderer in the children as unitWidth,
        /// or 2 if there is none, and passes it to the positioner together with the unit's world
        /// position.
        /// </summary>
        private void UpdatePosition()
        {
            if (_currentUnit == null || _currentUnit.gameObject == null || _positioner == null) return;

            float unitWidth = 2f;
            var sprite = _currentUnit.GetComponentInChildren<SpriteRenderer>();
            if (sprite != null) unitWidth = sprite.bounds.size.y;

            _positioner.UpdatePosition(_currentUnit.transform.position, unitWidth);
        }

        #endregion
    }
}
