/*
 * Draws a world-space health bar that floats above one unit, with evolution stars, an element
 * icon, an ability charge bar and debuff icons. Awake finds the owning unit and calls Initialize,
 * which detaches the canvas from the unit, subscribes to the unit's health, evolution, revive and
 * init events, and draws the first state. From then on, LateUpdate repositions and billboards the
 * bar each frame, fades it by combat state, and polls the ability handler for charge progress.
 * Event handlers snap or tween the fill images and restart the visibility timer. OnDestroy
 * unsubscribes and kills tweens, and the bar destroys itself once its unit is gone.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using DG.Tweening;
using Forge.Core.Logic;
using Forge.Core.Abilities;
using Forge.Core.Enums;
using Forge.Core.Systems;
using Forge.Core.Systems.Combat;

namespace Forge.View.UI
{
    [RequireComponent(typeof(Canvas))]
    public class HealthBarUI : MonoBehaviour
    {
        /// <summary>
        /// Seconds the bar stays visible in combat after damage, revive or a direct health set,
        /// counted from _lastVisibleTime.
        /// </summary>
        [Header("Settings")]
        [SerializeField] private float _visibleDuration = 3.0f;

        [Header("Positioning")]
        [SerializeField] private Vector3 _offset = new Vector3(0, 2.5f, 0);
        /// <summary>
        /// Converts canvas pixels to world units; at 0.003, a 100-pixel-wide bar spans 0.3 world
        /// units.
        /// </summary>
        [SerializeField] private Vector3 _worldScale = new Vector3(0.003f, 0.003f, 1f);

        [Header("Components")]
        [SerializeField] private Image _healthBarFill;
        /// <summary>
        /// Trailing fill that lags behind _healthBarFill on damage, so the lost chunk stays visible
        /// briefly before shrinking.
        /// </summary>
        [SerializeField] private Image _delayedBarFill;
        [SerializeField] private CanvasGroup _canvasGroup;
        /// <summary>
        /// When true, UpdateVisibility pins alpha to 1 and skips all combat and timer checks.
        /// </summary>
        [SerializeField] private bool _alwaysShow = false;

        [Header("Ability Bar")]
        [SerializeField] private GameObject _abilityBarContainer; // Contains icon + bar
        [SerializeField] private Image _abilityBarFill;

        /// <summary>
        /// Background tints picked once in Initialize by team: any unit not on Team.Player gets the
        /// enemy colour.
        /// </summary>
        [SerializeField] private Color _allyBgColor = new Color(0.1f, 0.1f, 0.1f, 0.8f);
        [SerializeField] private Color _enemyBgColor = new Color(0.3f, 0.0f, 0.0f, 0.9f);
        /// <summary>
        /// Colour stops for UpdateHealthBarColor, which blends critical→low below 30%, low→mid to
        /// 60%, and mid→high above that.
        /// </summary>
        [Header("Colors")]
        [SerializeField] private Color _healthColorHigh = new Color(0.2f, 0.9f, 0.3f);
        [SerializeField] private Color _healthColorMid = new Color(1f, 0.85f, 0.1f);
        [SerializeField] private Color _healthColorLow = new Color(0.95f, 0.15f, 0.15f);
        [SerializeField] private Color _healthColorCritical = new Color(0.7f, 0f, 0f);
        /// <summary>
        /// Overwritten in Initialize, so the serialized value does not reach the stars: enemies get
        /// _starEnemyActiveColor, allies a fixed yellow.
        /// </summary>
        [SerializeField] private Color _starActiveColor = new Color(1f, 0.85f, 0.1f);
        [SerializeField] private Color _starEnemyActiveColor = new Color(1f, 0.2f, 0.2f);
        [SerializeField] private Color _starInactiveColor = new Color(0.3f, 0.3f, 0.3f, 0.4f);
        /// <summary>
        /// Used while the ability charges; _abilityReadyColor replaces it from 95% progress.
        /// </summary>
        [SerializeField] private Color _abilityBarColor = new Color(0.3f, 0.7f, 1f);
        [SerializeField] private Color _abilityReadyColor = new Color(1f, 0.95f, 0.4f);

        [Header("Evolution Stars")]
        [SerializeField] private Image[] _starImages; // Stars 1, 2, 3 from left to right

        [Header("Element Icon")]
        [SerializeField] private Image _elementIcon;

        [Header("Backgrounds")]
        [SerializeField] private Image _healthBarBackground;

        /// <summary>
        /// Set only in Initialize; once Unity reports it null (unit destroyed), LateUpdate destroys
        /// this bar.
        /// </summary>
        private UnitEntity _targetUnit;
        private Camera _cam;
        private RectTransform _rectTransform;
        /// <summary>
        /// Starts at 0, so the first _visibleDuration seconds of play also count as recently
        /// activated.
        /// </summary>
        private float _lastVisibleTime;
        /// <summary>
        /// Set at the end of Initialize; it blocks a second Initialize and keeps LateUpdate idle
        /// until setup completes.
        /// </summary>
        private bool _isInitialized;

        // Ability tracking
        private UnitAbilityHandler _abilityHandler;
        /// <summary>
        /// Only ever an OnAttackCount, OnDamageTaken or Periodic ability chosen by
        /// SetupTrackedAbility; null hides the ability bar.
        /// </summary>
        private AbilitySO _trackedAbility; // The ability whose progress we show

        // Debuff Tracking
        private System.Collections.Generic.Dictionary<string, GameObject> _activeDebuffIcons = new System.Collections.Generic.Dictionary<string, GameObject>();
        
        // Anchor for advanced positioning (like High Ground)
        private UnitUIAnchor _uiAnchor;

        /// <summary>
        /// Parent for the debuff icons; when it is unassigned, AddDebuffIcon does nothing.
        /// </summary>
        [SerializeField] private RectTransform _debuffContainer;

        private void Awake()
        {
            // Picks up the unit while this canvas is still parented under it; Initialize then
            // detaches the canvas, so this lookup only works here.
            UnitEntity unit = GetComponentInParent<UnitEntity>();
            if (unit != null)
            {
                // Other code can call Initialize before this point; the _isInitialized guard then
                // makes this call a no-op.
                Initialize(unit);
            }
        }

        private void Start()
        {
            // Re-apply element icon if initialized during Awake when unit wasn't ready yet
            if (_isInitialized && _targetUnit != null)
            {
                // Runs after every Awake, so an element assigned by the unit during its own Awake
                // is reflected even if Initialize read it earlier.
                UpdateElementIcon(_targetUnit.Element);
            }
        }

        public void Initialize(UnitEntity unit)
        {
            // Repeat calls and null units are ignored, so event handlers are never subscribed
            // twice.
            if (_isInitialized || unit == null) return;
            _targetUnit = unit;
            _cam = Camera.main;
            _rectTransform = GetComponent<RectTransform>();

            // Force World Space rendering
            Canvas canvas = GetComponent<Canvas>();
            // Set to World Space so it respects Sorting Layers but renders inside the 3D world
            canvas.renderMode = RenderMode.WorldSpace;
            // The override and the very high order place this canvas above other Default-layer
            // renderers with lower orders.
            canvas.overrideSorting = true;
            canvas.sortingLayerName = "Default"; 
            canvas.sortingOrder = 30000;

            // Detach from unit → independent 3D object, position is scene-absolute from here.
            // Use LateUpdate for smooth tracking; no per-frame sibling-index surgery needed.
            transform.SetParent(null);
            // Once detached, localScale is world scale; without this, the canvas would render at
            // one world unit per pixel.
            transform.localScale = _worldScale;
            transform.rotation = Quaternion.identity;

            if (_healthBarFill != null) _healthBarFill.fillAmount = 1f;
            if (_delayedBarFill != null) _delayedBarFill.fillAmount = 1f;

            // Check for UnitUIAnchor (e.g., High Ground repositioning)
            _uiAnchor = _targetUnit.GetComponent<UnitUIAnchor>();
            // Placed once here so the bar does not flash at its prefab position before the first
            // LateUpdate.
            transform.position = GetUIPosition();

            _targetUnit.OnTakeDamage += OnDamageReceived;
            _targetUnit.OnHeal += OnHealReceived;
            _targetUnit.OnEvolution += OnEvolution;
            _targetUnit.OnRevive += OnReviveReceived;
            _targetUnit.OnHealthSetDirectly += OnHealthSetDirectlyReceived;
            // Lets a unit that finishes its own setup later refresh the stars, icon and tracked
            // ability.
            _targetUnit.OnInitialized += RefreshVisuals;

            // Color tint background based on team
            bool isEnemy = _targetUnit.Team != Team.Player;
            if (_healthBarBackground != null)
                _healthBarBackground.color = isEnemy ? _enemyBgColor : _allyBgColor;

            // Also fix star colors if needed from serialized defaults
            _starActiveColor = isEnemy ? _starEnemyActiveColor : new Color(1f, 0.85f, 0.1f);

            // Runs before _isInitialized is set, and needs _targetUnit already assigned because it
            // reads the ability handler from the unit.
            SetupTrackedAbility();
            UpdateHealthBarColor(1f);
            UpdateStars(_targetUnit.CurrentStage);
            UpdateElementIcon(_targetUnit.Element);
            // forceShow sets alpha to 1 at once; LateUpdate then fades it toward the combat-driven
            // target.
            UpdateVisibility(forceShow: true);
            _isInitialized = true;
        }

        private void LateUpdate()
        {
            if (!_isInitialized) return;

            if (_targetUnit == null)
            {
                // The canvas is no longer a child of the unit, so it must remove itself when the
                // unit is destroyed.
                Destroy(gameObject);
                return;
            }

            if (!_targetUnit.gameObject.activeInHierarchy)
            {
                // Alpha is zeroed instantly instead of faded, and the position is left stale until
                // the unit is active again.
                if (_canvasGroup != null) _canvasGroup.alpha = 0f;
                return;
            }

            // Direct billboard with Depth Offset
            Vector3 basePosition = GetUIPosition();

            if (_cam != null)
            {
                // Match camera orientation
                transform.rotation = _cam.transform.rotation;

                // To fix depth sorting, we move the bar CLOSER to the camera along its forward view vector.
                // This ensures it always sorts "on top" of the physical unit body in world space.
                Vector3 viewOffset = (_cam.transform.position - basePosition).normalized * 1.0f;
                // Example: camera at (0,10,-10) and base (0,2.5,0) give direction (0,7.5,-10), of
                // length 12.5, normalized to (0,0.6,-0.8); the bar lands at (0,3.1,-0.8), one unit
                // nearer the camera.
                basePosition += viewOffset;
            }

            transform.position = basePosition;

            // Visibility is evaluated after positioning, and ability progress is polled every
            // frame because the handler raises no progress events here.
            UpdateVisibility();
            HandleAbilityProgress();
        }

        /// <summary>
        /// Gets the world position for this UI element (either from anchor or default offset).
        /// </summary>
        private Vector3 GetUIPosition()
        {
            if (_uiAnchor != null)
            {
                // An anchor, when present, fully replaces the unit position plus _offset.
                return _uiAnchor.GetAnchorPosition();
            }
            // With the default offset, the bar sits 2.5 units above the unit's pivot.
            return _targetUnit.transform.position + _offset;
        }

        private void OnDestroy()
        {
            if (_targetUnit != null)
            {
                // The unit can outlive this bar, so the handlers are removed to stop events
                // reaching a destroyed component.
                _targetUnit.OnTakeDamage -= OnDamageReceived;
                _targetUnit.OnHeal -= OnHealReceived;
                _targetUnit.OnEvolution -= OnEvolution;
                _targetUnit.OnRevive -= OnReviveReceived;
                _targetUnit.OnHealthSetDirectly -= OnHealthSetDirectlyReceived;
                _targetUnit.OnInitialized -= RefreshVisuals;
            }

            if (_delayedBarFill != null)
            {
                _delayedBarFill.DOKill();
            }

            // Stops any running damage shake on this transform.
            transform.DOKill();
        }

        public void AddDebuffIcon(string effectId, Sprite icon, Color color)
        {
            if (_debuffContainer == null || icon == null) return;

            // The layout group is added lazily on first use, so the container can be a bare
            // RectTransform.
            if (_debuffContainer.GetComponent<HorizontalLayoutGroup>() == null)
            {
                var hlg = _debuffContainer.gameObject.AddComponent<HorizontalLayoutGroup>();
                hlg.childAlignment = TextAnchor.MiddleCenter;
                hlg.childControlWidth = false;
                hlg.childControlHeight = false;
            }

            // A repeated effect id keeps the existing icon unchanged, including its colour.
            if (_activeDebuffIcons.ContainsKey(effectId)) return;

            // Each icon is a new 25x25 Image tracked by effect id, so RemoveDebuffIcon can destroy
            // exactly that icon.
            GameObject iconObj = new GameObject("DebuffIcon_" + effectId, typeof(RectTransform), typeof(Image));
            iconObj.transform.SetParent(_debuffContainer, false);
            
            RectTransform rt = iconObj.GetComponent<RectTransform>();
            rt.sizeDelta = new Vector2(25f, 25f);

            Image img = iconObj.GetComponent<Image>();
            img.sprite = icon;
            img.color = color;

            _activeDebuffIcons[effectId] = iconObj;
        }

        public void RemoveDebuffIcon(string effectId)
        {
            // An unknown id is ignored.
            if (_activeDebuffIcons.TryGetValue(effectId, out GameObject iconObj))
            {
                Destroy(iconObj);
                _activeDebuffIcons.Remove(effectId);
            }
        }

        private void OnDamageReceived(float damage, GameObject attacker, bool isSuperEffective)
        {
            if (_targetUnit == null || _healthBarFill == null) return;

            // The main fill jumps straight to the new health fraction, while the delayed fill
            // catches up below.
            float pct = _targetUnit.GetHealthPercentage();
            _healthBarFill.fillAmount = pct;
            // Restarts the visibility window so the bar shows for _visibleDuration seconds after
            // each hit.
            _lastVisibleTime = Time.time;

            if (_delayedBarFill != null)
            {
                // Killing any running tween first makes repeated hits retarget the trailing bar
                // instead of stacking tweens.
                _delayedBarFill.DOKill();
                // Waits 0.2 s, then shrinks over 0.4 s with ease-out, leaving a visible trail of
                // the damage taken.
                _delayedBarFill.DOFillAmount(pct, 0.4f).SetDelay(0.2f).SetEase(Ease.OutCubic);
            }

            // Passing true completes any running shake before the new one starts.
            transform.DOKill(true);
            transform.DOShakePosition(0.2f, 0.1f, 20, 90f);

            UpdateHealthBarColor(pct);
        }

        private void OnHealReceived(float amount)
        {
            if (_targetUnit == null || _healthBarFill == null) return;

            float pct = _targetUnit.GetHealthPercentage();
            // Unlike damage, healing snaps both fills and does not restart the visibility window.
            _healthBarFill.fillAmount = pct;

            if (_delayedBarFill != null)
            {
                // A pending damage trail is cancelled so it cannot shrink below the healed value
                // afterward.
                _delayedBarFill.DOKill();
                _delayedBarFill.fillAmount = pct;
            }

            UpdateHealthBarColor(pct);
        }

        private void UpdateHealthBarColor(float pct)
        {
            if (_healthBarFill == null) return;

            // Each band remaps pct to t in [0,1]; for example, 0.8 gives t=0.5, halfway from mid
            // to high.
            if (pct > 0.6f)
            {
                float t = (pct - 0.6f) / 0.4f;
                _healthBarFill.color = Color.Lerp(_healthColorMid, _healthColorHigh, t);
            }
            else if (pct > 0.3f)
            {
                // For example, 0.45 gives t=0.5, halfway from low to mid; exactly 0.6 lands here
                // with t=1, which keeps colours continuous at the boundary.
                float t = (pct - 0.3f) / 0.3f;
                _healthBarFill.color = Color.Lerp(_healthColorLow, _healthColorMid, t);
            }
            else
            {
                // At 0 health, t is 0 and the colour is pure critical; exactly 0.3 falls here with
                // t=1 and gives low.
                float t = pct / 0.3f;
                _healthBarFill.color = Color.Lerp(_healthColorCritical, _healthColorLow, t);
            }
        }

        private void UpdateVisibility(bool forceShow = false)
        {
            if (_canvasGroup == null) return;

            if (_alwaysShow || forceShow)
            {
                _canvasGroup.alpha = 1f;
                return;
            }

            // Outside combat these flags are ignored, and the bar always fades out.
            bool needsHealthBarVisible = _healthBarFill != null && _healthBarFill.fillAmount < 1f;
            bool needsAbilityBarVisible = _trackedAbility != null && _abilityBarFill != null && _abilityBarFill.fillAmount > 0f;
            bool recentlyActivated = (Time.time - _lastVisibleTime) < _visibleDuration;

            bool combatActive = false;
            // The combat orchestrator is checked first, and the game loop phase is a fallback only
            // when the orchestrator reports no combat.
            if (CombatOrchestrator.Instance != null)
            {
                combatActive = CombatOrchestrator.Instance.IsCombatActive;
            }
            if (!combatActive && Forge.Core.Systems.GameLoopManager.Instance != null)
            {
                combatActive = Forge.Core.Systems.GameLoopManager.Instance.CurrentPhase.IsCombatActive();
            }

            bool shouldBeVisible = false;
            if (combatActive)
            {
                shouldBeVisible = needsHealthBarVisible || needsAbilityBarVisible || recentlyActivated;
            }

            float fadeSpeed = shouldBeVisible ? 5f : (combatActive ? 5f : 10f);
            // This is a frame-rate-based exponential approach, not a fixed-duration fade; at 60
            // fps and speed 5, each frame closes about 8% of the gap. Outside combat the fade runs
            // twice as fast.
            _canvasGroup.alpha = Mathf.Lerp(_canvasGroup.alpha, shouldBeVisible ? 1f : 0f, Time.deltaTime * fadeSpeed);

            // Once the bar is effectively invisible, the fills are resynced to current health and
            // any pending damage trail is discarded, so the next appearance starts accurate.
            if (_canvasGroup.alpha <= 0.01f && !shouldBeVisible && _targetUnit != null)
            {
                float pct = _targetUnit.GetHealthPercentage();
                if (_healthBarFill != null) _healthBarFill.fillAmount = pct;
                if (_delayedBarFill != null) 
                {
                    _delayedBarFill.DOKill();
                    _delayedBarFill.fillAmount = pct;
                }
                UpdateHealthBarColor(pct);
            }
        }

        private void HandleAbilityProgress()
        {
            if (_abilityBarFill == null || _abilityHandler == null || _trackedAbility == null)
                return;

            // Calculate ability progress based on trigger type
            float progress = 0f;

            // Progress comes from the handler's method matching the trigger; any other trigger
            // type leaves progress at 0.
            if (_trackedAbility.Trigger == AbilityTrigger.OnAttackCount)
            {
                progress = _abilityHandler.GetAttackCountProgress(_trackedAbility);
            }
            else if (_trackedAbility.Trigger == AbilityTrigger.OnDamageTaken)
            {
                progress = _abilityHandler.GetDamageTakenProgress(_trackedAbility);
            }
            else if (_trackedAbility.Trigger == AbilityTrigger.Periodic)
            {
                progress = _abilityHandler.GetPeriodicProgress(_trackedAbility);
            }

            UpdateAbilityBar(progress);
        }

        private void UpdateAbilityBar(float progress)
        {
            _abilityBarFill.fillAmount = progress;

            // Color: white-ish blue when building, gold when almost ready
            _abilityBarFill.color = progress >= 0.95f ? _abilityReadyColor : _abilityBarColor;
        }

        /// <summary>
        /// Handler for the unit's OnInitialized event. It refreshes what may have changed since
        /// Initialize, but leaves the health fill untouched.
        /// </summary>
        private void RefreshVisuals()
        {
            UpdateElementIcon(_targetUnit.Element);
            UpdateStars(_targetUnit.CurrentStage);
            SetupTrackedAbility();
        }

        private void UpdateStars(EvolutionStage stage)
        {
            if (_starImages == null) return;

            // The stage's integer value is the number of lit stars; for example, a value of 2
            // lights stars 0 and 1 and dims the rest.
            int stageNum = (int)stage;

            for (int i = 0; i < _starImages.Length; i++)
            {
                if (_starImages[i] == null) continue;

                // A star is lit when its index is below the stage number
                bool isLit = i < stageNum;
                _starImages[i].color = isLit ? _starActiveColor : _starInactiveColor;
                // Unlit stars stay active but use the dim colour, so the star slots are always
                // shown.
                _starImages[i].gameObject.SetActive(true); // Always visible (dim when inactive)
            }
        }

        private void UpdateElementIcon(ElementType element)
        {
            if (_elementIcon == null) return;

            // A unit with no element hides the icon entirely.
            if (element == ElementType.None)
            {
                _elementIcon.gameObject.SetActive(false);
                return;
            }

            _elementIcon.gameObject.SetActive(true);

            // Try to load the sprite icon first (defined in ElementTypeUIExtensions)
            Sprite icon = element.GetIcon();
            if (icon != null)
            {
                _elementIcon.sprite = icon;
                _elementIcon.color = Color.white;
            }
            else
            {
                // Fallback: tint a neutral icon with the element colour
                Color elemColor = element.GetColor();
                // Only the tint changes here, so the sprite already on the Image, whether from the
                // prefab or an earlier element, stays in place.
                _elementIcon.color = elemColor;
            }
        }

        private void OnEvolution(EvolutionStage newStage)
        {
            UpdateStars(newStage);
            // Element might have changed after evolution
            if (_targetUnit != null)
                UpdateElementIcon(_targetUnit.Element);
            // Evolution can change the ability list, so the tracked ability and the ability bar
            // visibility are recomputed.
            SetupTrackedAbility();
        }

        // Tracks the first ability that builds up progress: OnAttackCount or OnDamageTaken
        // with threshold > 1, or Periodic with a positive interval.
        private void SetupTrackedAbility()
        {
            _abilityHandler = _targetUnit.GetAbilityHandler();
            // Cleared first so a unit with no qualifying ability hides the bar, instead of keeping
            // a stale ability from before evolution.
            _trackedAbility = null;

            if (_abilityHandler != null && _abilityHandler.Abilities.Count > 0)
            {
                foreach (var ability in _abilityHandler.Abilities)
                {
                    bool isAttackCount = ability.Trigger == AbilityTrigger.OnAttackCount && ability.AttackCountThreshold > 1;
                    // OnDamageTaken abilities are also gated by AttackCountThreshold; a threshold
                    // of 1 or less fires at once, so those abilities show no bar.
                    bool isDamageTaken = ability.Trigger == AbilityTrigger.OnDamageTaken && ability.AttackCountThreshold > 1;
                    bool isPeriodic = ability.Trigger == AbilityTrigger.Periodic && ability.PeriodicInterval > 0f;

                    if (isAttackCount || isDamageTaken || isPeriodic)
                    {
                        _trackedAbility = ability;
                        break;
                    }
                }
            }

            bool hasAbility = _trackedAbility != null;

            if (_abilityBarContainer != null)
            {
                _abilityBarContainer.SetActive(hasAbility);
            }
            else if (_abilityBarFill != null && _abilityBarFill.transform.parent != null)
            {
                // Without a container, the fill's direct parent is toggled, which hides the fill
                // together with its sibling graphics.
                _abilityBarFill.transform.parent.gameObject.SetActive(hasAbility);
            }
        }

        private void OnReviveReceived()
        {
            if (_targetUnit == null) return;
            float pct = _targetUnit.GetHealthPercentage();
            if (_healthBarFill != null) _healthBarFill.fillAmount = pct;
            // Both fills snap without a tween, so a revived unit never shows a trailing bar.
            if (_delayedBarFill != null) _delayedBarFill.fillAmount = pct;
            
            UpdateHealthBarColor(pct);
            UpdateStars(_targetUnit.CurrentStage);
            UpdateElementIcon(_targetUnit.Element);
            // A full refresh is done because the unit's stage, element or abilities may differ
            // after reviving.
            SetupTrackedAbility();
            
            _lastVisibleTime = Time.time;
            // Shown at once instead of faded; the restarted timer keeps it visible for
            // _visibleDuration seconds, but only while combat is active.
            if (_canvasGroup != null) _canvasGroup.alpha = 1f;
        }

        private void OnHealthSetDirectlyReceived()
        {
            if (_targetUnit == null) return;
            float pct = _targetUnit.GetHealthPercentage();
            // Mirrors the revive path for health only; stars, element and abilities are not
            // refreshed here.
            if (_healthBarFill != null) _healthBarFill.fillAmount = pct;
            if (_delayedBarFill != null) _delayedBarFill.fillAmount = pct;
            
            UpdateHealthBarColor(pct);
            _lastVisibleTime = Time.time;
            if (_canvasGroup != null) _canvasGroup.alpha = 1f;
        }
    }
}
