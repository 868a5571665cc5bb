/*
 * Lets the player pick up a board unit with the mouse or a gamepad, carry it above the ground, and
 * put it down on a bench slot, a merge target, the sell zone or the return-to-hand zone. A
 * three-state machine (Idle, Dragging, Snapping) drives the behaviour. Update reads hover and
 * input and refreshes visuals, FixedUpdate eases the unit toward the drag target or holds it on
 * its slot, and a snap tween leaves Snapping through OnSnapComplete. Placement rules go to a
 * drag-logic handler, the settle tween to a snap handler, and scale, tilt and colour feedback to a
 * visuals handler, all three built in Awake around the same transform. Interactivity follows the
 * game phase: the phase-change event and a phase check at the top of each update gate it.
 */
using System;
using DG.Tweening;
using Forge.Core.Infrastructure.Cursor;
using Forge.Core.Audio;
using Forge.Core.Enums;
using Forge.Core.InputManagement;
using Forge.Core.Interaction.Handlers;
using Forge.Core.Logic;
using Forge.Core.Logic.Components;
using Forge.Core.Systems;
using Forge.Core.Systems.Bench;
using Forge.View.UI.Shop;
using UnityEngine;

namespace Forge.Core.Interaction
{
    /// <summary>
    /// The body is made kinematic in Awake and moved only through MovePosition or direct transform
    /// writes, so physics forces never move it.
    /// </summary>
    [RequireComponent(typeof(Rigidbody))]
    public class UnitInteractionController : MonoBehaviour
    {
        #region Serialized Fields

        [Header("═══ DRAG SETTINGS ═══")]
        [SerializeField] private float _hoverHeight = 1f;
        /// <summary>
        /// Smooth time in seconds for the SmoothDamp in SmoothMoveToTarget; lower values make the
        /// carried unit follow the pointer more tightly.
        /// </summary>
        [SerializeField] private float _moveSmoothTime = 0.05f;
        
        [Header("═══ ANIMATION ═══")]
        [SerializeField] private float _pickupDuration = 0.2f;
        /// <summary>
        /// Duration and ease are handed to the snap handler by value in Awake, so changing them in
        /// the Inspector during play has no effect on that handler.
        /// </summary>
        [SerializeField] private float _dropDuration = 0.35f;
        [SerializeField] private Ease _dropEase = Ease.OutBack;
        [SerializeField] private float _scaleOnPickup = 1.15f;
        [SerializeField] private float _dragTiltStrength = 20f;

        /// <summary>
        /// Every resting position is flattened to this height: in CacheOriginalValues,
        /// ForcePosition and EnforceSlotPosition.
        /// </summary>
        [SerializeField] private float _groundY = 0f;
        [Header("═══ VALIDATION ═══")]
        [SerializeField] private LayerMask _groundLayer;

        [Header("═══ MERGE FEEDBACK ═══")]
        [SerializeField] private float _mergeHoverScale = 1.3f;
        [SerializeField] private Color _canMergeColor = new Color(0.2f, 1f, 0.4f, 1f);
        [SerializeField] private Color _cannotMergeColor = new Color(1f, 0.3f, 0.3f, 1f);
        [SerializeField] private float _colorFadeSpeed = 0.15f;
        /// <summary>
        /// Minimum number of seconds between two processed drops, checked in CanProcessDrop.
        /// </summary>
        [SerializeField] private float _dropCooldown = 0.15f;

        [Header("═══ AUDIO ═══")]
        [SerializeField] private AudioCueSO _pickupSound;
        [SerializeField] private AudioCueSO _dropSound;
        [SerializeField] private AudioCueSO _invalidDropSound;
        [SerializeField] private AudioCueSO _absorbSound;

        #endregion

        #region Events

        /// <summary>
        /// These events are static, so one subscription hears from every unit instance. Subscribers
        /// must unsubscribe themselves.
        /// </summary>
        public static event System.Action<UnitEntity> OnUnitDragStarted;
        public static event System.Action<UnitEntity> OnUnitHovered;
        public static event System.Action OnUnitUnhovered;

        #endregion

        #region Private Fields

        private Rigidbody _rb;
        private UnitEntity _unitEntity;
        private SpriteRenderer _spriteRenderer;

        private DragLogicHandler _dragHandler;
        private SnapAnimationHandler _snapHandler;
        private DragVisualsHandler _visualsHandler;

        /// <summary>
        /// Idle holds the unit on its slot, Dragging follows the drag target, and Snapping waits
        /// for the snap tween to finish.
        /// </summary>
        private DragState _state = DragState.Idle;
        private bool _isInteractive = true;
        private bool _isHovered;
        /// <summary>
        /// Cached result of BenchManager.GetSlotForUnit. It is refreshed by UpdateSlotReference and
        /// keeps its old value when no BenchManager exists.
        /// </summary>
        private BenchSlot _currentSlot;
        /// <summary>
        /// Grounded position the unit treats as home. Nearly every placement path rewrites it,
        /// usually to the ground position of the current slot.
        /// </summary>
        private Vector3 _homePosition;
        private Vector3 _originalScale;
        /// <summary>
        /// Velocity state for SmoothDamp that also feeds the drag tilt. It is zeroed whenever the
        /// unit is placed directly, so the next drag starts without leftover momentum.
        /// </summary>
        private Vector3 _currentVelocity;

        private float _lastDropTime;
        /// <summary>
        /// Set while a drop is being resolved and cleared on every exit path of ProcessDrop, so a
        /// second release cannot start an overlapping drop.
        /// </summary>
        private bool _isProcessingDrop;
        private bool _isOverSellZone;
        private bool _isOverReturnZone;
        /// <summary>
        /// True while a gamepad carry is in progress. HandleInput then ignores the mouse, and
        /// SetDragState clears the flag on any state other than Dragging.
        /// </summary>
        private bool _isGamepadCarry;

        #endregion

        #region Properties

        public UnitEntity UnitEntity => _unitEntity;

        #endregion

        #region Unity Lifecycle

        /// <summary>
        /// Order matters: the rigidbody must be cached before it is configured, and the ground mask
        /// must be resolved before CreateHandlers copies it into the drag handler.
        /// </summary>
        private void Awake()
        {
            CacheComponents();
            ConfigureRigidbody();
            CacheOriginalValues();
            SetupGroundLayer();
            CreateHandlers();
        }

        /// <summary>
        /// SetInteractive already refreshes the slot when the phase allows dragging. The explicit
        /// UpdateSlotReference covers the non-interactive case, so the unit still starts on its
        /// slot. With no GameLoopManager the unit starts non-interactive.
        /// </summary>
        private void Start()
        {
            InteractionSystem.Instance?.Register(this);

            SetInteractive(GameLoopManager.Instance?.CurrentPhase.AllowsDrag() ?? false);

            UpdateSlotReference();
            SnapToCurrentSlotImmediate();
        }

        private void OnEnable()
        {
            // This subscription is paired with the removal in OnDisable, so a disabled unit gets
            // no phase callbacks.
            if (GameLoopManager.Instance != null)
            {
                GameLoopManager.Instance.OnPhaseChanged += OnPhaseChanged;
            }
        }

        private void OnDisable()
        {
            CursorManager.Instance?.ClearOverride(this);

            // ✅ Unregister from GameLoopManager
            if (GameLoopManager.Instance != null)
            {
                GameLoopManager.Instance.OnPhaseChanged -= OnPhaseChanged;
            }
        }

        private void OnPhaseChanged(GamePhase newPhase)
        {
            bool shouldBeInteractive = newPhase.AllowsDrag();
            
            SetInteractive(shouldBeInteractive);
        }

        private void OnDestroy()
        {
            Cleanup();
        }

        /// <summary>
        /// While Snapping, the unit only polls the snap timeout. Hover, input and visuals run in
        /// that order, so a hover detected this frame can start a drag in the same frame.
        /// </summary>
        private void Update()
        {
            if (!_isInteractive)
            {
                return;
            }

            // ✅ Check game phase is still valid
            if (GameLoopManager.Instance != null && 
                !GameLoopManager.Instance.CurrentPhase.AllowsDrag())
            {
                return;
            }

            if (_state == DragState.Snapping)
            {
                _snapHandler.CheckTimeout();
                return;
            }

            HandleHover();
            HandleInput();
            UpdateVisuals();
        }

        /// <summary>
        /// Snapping has no case here because the snap tween moves the transform; driving the body
        /// as well would fight the tween.
        /// </summary>
        private void FixedUpdate()
        {
            if (!_isInteractive)
            {
                return;
            }

            // ✅ Check game phase is still valid
            if (GameLoopManager.Instance != null && 
                !GameLoopManager.Instance.CurrentPhase.AllowsDrag())
            {
                return;
            }

            switch (_state)
            {
                case DragState.Idle:
                    EnforceSlotPosition();
                    break;

                case DragState.Dragging:
                    SmoothMoveToTarget();
                    break;
            }
        }

        #endregion

        #region Initialization

        private void CacheComponents()
        {
            _rb = GetComponent<Rigidbody>();
            _unitEntity = GetComponent<UnitEntity>();
            _spriteRenderer = GetComponentInChildren<SpriteRenderer>();
        }

        private void ConfigureRigidbody()
        {
            _rb.isKinematic = true;
            _rb.useGravity = false;
            _rb.interpolation = RigidbodyInterpolation.Interpolate;
            _rb.constraints = RigidbodyConstraints.FreezeRotation;
        }

        /// <summary>
        /// Flattens the spawn position to the ground height. For example, a unit placed at (3, 2,
        /// 5) with _groundY 0 starts at (3, 0, 5), and that becomes its first home.
        /// </summary>
        private void CacheOriginalValues()
        {
            Vector3 startPos = transform.position;
            startPos.y = _groundY;
            transform.position = startPos;
            _homePosition = startPos;
            _originalScale = transform.localScale;
        }

        private void SetupGroundLayer()
        {
            if (_groundLayer == 0)
            {
                _groundLayer = LayerMask.GetMask("Ground", "Default", "Arena");
            }
        }

        private void CreateHandlers()
        {
            // The drag handler receives the hover height, ground height and mask at construction,
            // so all later ground projection and drop resolution use these values.
            _dragHandler = new DragLogicHandler(transform, this, _hoverHeight, _groundY, _groundLayer);

            _snapHandler = new SnapAnimationHandler(
                transform, _rb, _originalScale, _dropDuration, _dropEase
            );
            // This callback is the only path out of the Snapping state other than cancels and
            // forced moves.
            _snapHandler.OnSnapComplete += OnSnapComplete;

            _visualsHandler = new DragVisualsHandler(
                transform, _spriteRenderer, _originalScale,
                _scaleOnPickup, _mergeHoverScale, _dragTiltStrength,
                _colorFadeSpeed, _canMergeColor, _cannotMergeColor
            );
        }

        /// <summary>
        /// Kills both handlers' tweens before unregistering, so no tween keeps driving a destroyed
        /// transform. The bench reservation held by the drag handler is released last.
        /// </summary>
        private void Cleanup()
        {
            CursorManager.Instance?.ClearOverride(this);

            _snapHandler.KillAllTweens();
            _visualsHandler.KillTweens();

            InteractionSystem.Instance?.Unregister(this);
            BenchManager.Instance?.UnregisterUnit(this);
            _dragHandler.ReleaseReservation();
        }

        #endregion

        #region Public Control

        /// <summary>
        /// Turning interaction off mid-drag places the unit back instantly. Turning it on re-aims
        /// the drag target at the slot's ground position, so FixedUpdate never pulls toward a stale
        /// target.
        /// </summary>
        public void SetInteractive(bool active)
        {
            _isInteractive = active;

            if (!active && _state == DragState.Dragging)
            {
                ForceReturnToSafe();
            }

            // ✅ When turning interactive, aim the drag target at the current slot.
            if (active)
            {
                UpdateSlotReference();
                if (_currentSlot != null)
                {
                    _dragHandler.SetTargetPosition(_dragHandler.GetGroundPosition(_currentSlot.transform.position));
                }
                _currentVelocity = Vector3.zero;
            }
        }

        /// <summary>
        /// Records the slot's ground position, or the unit's own grounded position when the bench
        /// has no slot for it, so ReturnToCombatStart can restore it later.
        /// </summary>
        public void SaveCombatStartPosition()
        {
            UpdateSlotReference();
            _homePosition = _currentSlot != null 
                ? _dragHandler.GetGroundPosition(_currentSlot.transform.position)
                : _dragHandler.GetGroundPosition(transform.position);
            _dragHandler.SetTargetPosition(_homePosition);
        }

        /// <summary>
        /// Clears any reservation, snap and pending drop before placing the unit. If the bench now
        /// reports a slot, that slot's position overrides the saved home.
        /// </summary>
        public void ReturnToCombatStart()
        {
            _dragHandler.ReleaseReservation();
            _snapHandler.Cancel();
            SetDragState(DragState.Idle);

            UpdateSlotReference();
            if (_currentSlot != null)
            {
                _homePosition = _dragHandler.GetGroundPosition(_currentSlot.transform.position);
            }

            _dragHandler.SetTargetPosition(_homePosition);
            _currentVelocity = Vector3.zero;

            _isProcessingDrop = false;
            _dragHandler.ClearOriginSlot();

            ForcePosition(_homePosition);
            _visualsHandler.ResetAll();
        }

        /// <summary>
        /// Used for units pushed aside by a gamepad swap. Home is first set to the grounded target
        /// and then replaced by the slot's position when the bench reports a slot for this unit.
        /// </summary>
        public void ForceMoveToPosition(Vector3 newPos)
        {
            _snapHandler.Cancel();
            
            // ✅ Validate position before snapping
            newPos = _dragHandler.GetGroundPosition(newPos);
            
            _homePosition = newPos;
            _dragHandler.SetTargetPosition(newPos);
            _currentVelocity = Vector3.zero;
            _dragHandler.ClearOriginSlot();

            ForcePosition(newPos);
            _visualsHandler.ResetAll();
            SetDragState(DragState.Idle);

            UpdateSlotReference();
            if (_currentSlot != null)
            {
                _homePosition = _dragHandler.GetGroundPosition(_currentSlot.transform.position);
            }
        }

        public void TriggerInvalidMergeShake(float duration, float intensity)
        {
            _visualsHandler.PlayInvalidMergeShake(duration, intensity);
        }

        #endregion

        #region Input & Interaction

        /// <summary>
        /// The release check also requires the drop cooldown. A release during the cooldown is
        /// ignored, and the unit keeps following the pointer until a later release.
        /// </summary>
        private void HandleInput()
        {
            if (InputReader.Instance == null || _isGamepadCarry)
            {
                return;
            }

            if (InputReader.Instance.IsSelectPressed()
                && _state == DragState.Idle
                && IsBeingHovered())
            {
                StartDrag();
            }

            if (InputReader.Instance.IsSelectReleased()
                && _state == DragState.Dragging
                && CanProcessDrop())
            {
                ProcessDrop();
            }

            if (_state == DragState.Dragging)
            {
                _dragHandler.UpdatePosition();
                UpdateSellZoneHover();
                UpdateReturnZoneHover();
            }
        }

        /// <summary>
        /// With no InteractionSystem, nothing is ever hovered, so no drag can start.
        /// </summary>
        private bool IsBeingHovered()
        {
            return InteractionSystem.Instance?.IsHovering(this) ?? false;
        }

        /// <summary>
        /// Example: with a 0.15 s cooldown and a last drop at 10.00 s, a release at 10.10 s gives
        /// 0.10 &lt; 0.15 and is refused.
        /// </summary>
        private bool CanProcessDrop()
        {
            return !_isProcessingDrop && Time.time - _lastDropTime >= _dropCooldown;
        }

        #endregion

        #region Drag Logic

        /// <summary>
        /// The home position is read from the drag handler before StartDrag receives the slot.
        /// Hover is cleared without firing OnUnitUnhovered.
        /// </summary>
        private void StartDrag()
        {
            SetDragState(DragState.Dragging);
            _isHovered = false;
            _isOverSellZone = false;
            _isOverReturnZone = false;

            UpdateSlotReference();
            _homePosition = _dragHandler.GetOriginPosition();
            _dragHandler.StartDrag(_currentSlot);
            _snapHandler.Cancel();

            _visualsHandler.OnDragStart(_pickupDuration);

            if (_pickupSound != null)
            {
                AudioManager.Instance?.PlaySFX(_pickupSound, transform.position);
            }

            // The cursor override is keyed to this controller. Every drop, cancel, disable and
            // cleanup path clears it with the same key.
            CursorManager.Instance?.SetOverride(CursorType.Drag, this, priority: 100);

            OnUnitDragStarted?.Invoke(_unitEntity);
        }

        /// <summary>
        /// Checks destinations in a fixed order: return-to-hand zone, then sell zone, then normal
        /// placement through the drag handler.
        /// </summary>
        private void ProcessDrop()
        {
            _isProcessingDrop = true;
            _lastDropTime = Time.time;

            CursorManager.Instance?.ClearOverride(this);

            Vector2 pointerPos = InputReader.Instance.GetPointerPosition();

            // TryReturnUnit is evaluated last, so it runs only when the pointer is over the zone.
            if (ReturnToHandZone.Instance != null
                && ReturnToHandZone.Instance.IsScreenPointOverZone(pointerPos)
                && ReturnToHandZone.Instance.TryReturnUnit(this))
            {
                _isProcessingDrop = false;
                return;
            }

            // The reservation is released before the sell attempt. If selling is refused, the drop
            // continues into normal placement without a reservation.
            if (SellZone.Instance != null && SellZone.Instance.IsScreenPointOverZone(pointerPos))
            {
                _dragHandler.ReleaseReservation();
                BenchManager.Instance?.ResetAllVisuals();
                if (SellZone.Instance.TrySellUnit(this))
                {
                    _isProcessingDrop = false;
                    return;
                }
            }

            DragLogicHandler.DropOutcome outcome = _dragHandler.ProcessDrop();

            switch (outcome.Result)
            {
                // A merge triggers no snap; the unit is left where the merge put it. The unit's
                // own absorption cue is preferred, with the shared cue as fallback.
                case DragLogicHandler.DropResult.Merged:
                    _isProcessingDrop = false;
                    // ✅ Prefer the unit's own absorption sound over the shared fallback
                    AudioCueSO absorbCue = _unitEntity.Stats?.AbsorptionSound != null
                        ? _unitEntity.Stats.AbsorptionSound
                        : _absorbSound;
                    if (absorbCue != null)
                        AudioManager.Instance?.PlaySFX(absorbCue, transform.position);
                    break;

                // The slot and final position in the outcome become the unit's slot and home, and
                // the unit settles there.
                case DragLogicHandler.DropResult.SlotOccupied:
                    _currentSlot = outcome.TargetSlot;
                    _homePosition = outcome.FinalPosition;
                    SnapToPosition(outcome.FinalPosition);
                    _isProcessingDrop = false;
                    break;

                case DragLogicHandler.DropResult.Failed:
                // Any result not handled above is treated as a failed drop: feedback and sound
                // play, then the unit returns to its origin.
                default:
                    _visualsHandler.PlayInvalidDropFeedback();

                    if (_invalidDropSound != null)
                    {
                        AudioManager.Instance?.PlaySFX(_invalidDropSound, transform.position);
                    }

                    ReturnToOrigin();
                    _isProcessingDrop = false;
                    break;
            }
        }

        /// <summary>
        /// Hides the zone previews first, so they do not stay visible after the unit leaves the
        /// drag.
        /// </summary>
        private void ReturnToOrigin()
        {
            ClearSellZoneHover();
            ClearReturnZoneHover();

            _dragHandler.ReleaseReservation();
            Vector3 returnPos = _dragHandler.GetReturnPosition();
            _homePosition = returnPos;
            SnapToPosition(returnPos);
        }

        /// <summary>
        /// Projects the target to the ground, clears merge state and highlights, then enters
        /// Snapping. From then on Update only polls the snap timeout until OnSnapComplete fires.
        /// </summary>
        private void SnapToPosition(Vector3 targetPos)
        {
            targetPos = _dragHandler.GetGroundPosition(targetPos);

            _homePosition = targetPos;
            _dragHandler.SetTargetPosition(targetPos);

            _dragHandler.ResetMergeState();
            _visualsHandler.ResetMergeVisuals();
            BenchManager.Instance?.HideMergeHighlight();

            SetDragState(DragState.Snapping);
            _snapHandler.SnapTo(targetPos);
        }

        /// <summary>
        /// Places the unit exactly on the tween target to remove any leftover offset, then re-reads
        /// its slot. The drop sound also plays here after a failed drop returns the unit, after the
        /// invalid-drop sound.
        /// </summary>
        private void OnSnapComplete()
        {
            ForcePosition(_snapHandler.TargetPosition);
            SetDragState(DragState.Idle);
            _currentVelocity = Vector3.zero;

            UpdateSlotReference();

            if (_currentSlot != null)
            {
                _homePosition = _dragHandler.GetGroundPosition(_currentSlot.transform.position);
            }

            if (_dropSound != null)
            {
                AudioManager.Instance?.PlaySFX(_dropSound, transform.position);
            }
        }

        #endregion

        #region Gamepad

        /// <summary>Gamepad: lifts the unit off its slot (same start as a mouse drag); the GamepadBoardNavigator carries it.</summary>
        public void PickupForGamepad()
        {
            // A unit that is already dragging or snapping cannot be picked up again.
            if (_state != DragState.Idle) return;

            StartDrag();
            // The carry flag must be set after StartDrag and before UpdateGamepadPosition, which
            // ignores calls when the flag is off.
            _isGamepadCarry = true;
            UpdateGamepadPosition(transform.position);
        }

        /// <summary>Gamepad: moves the carried unit over the slot under the reticle.</summary>
        public void UpdateGamepadPosition(Vector3 worldPosition)
        {
            if (!_isGamepadCarry) return;
            // The height is the absolute _hoverHeight, not an offset from _groundY.
            _dragHandler.SetTargetPosition(new Vector3(worldPosition.x, _hoverHeight, worldPosition.z));
        }

        /// <summary>
        /// Gamepad: drops the unit on the slot (swapping with its occupant, as the mouse drop does).
        /// False when the slot refuses it; the unit stays carried.
        /// </summary>
        public bool DropOnSlotGamepad(BenchSlot slot, out UnitInteractionController displaced)
        {
            displaced = null;
            if (!_isGamepadCarry || slot == null || BenchManager.Instance == null) return false;

            // The origin slot is read before occupying, because it is still needed afterwards to
            // send a displaced unit there.
            BenchSlot originSlot = _dragHandler.OriginSlot;
            // When the bench refuses the slot, nothing changes: the reservation, the carry and the
            // cursor all stay as they were.
            if (!BenchManager.Instance.TryOccupySlot(this, slot, out displaced)) return false;

            CursorManager.Instance?.ClearOverride(this);
            _dragHandler.ReleaseReservation();
            // A displaced unit is moved only when there is a distinct origin slot to receive it.
            if (displaced != null && originSlot != null && originSlot != slot)
            {
                displaced.ForceMoveToPosition(_dragHandler.GetGroundPosition(originSlot.transform.position));
            }
            _dragHandler.ClearOriginSlot();

            _currentSlot = slot;
            SnapToPosition(slot.transform.position);
            return true;
        }

        /// <summary>Gamepad: cancels the carry and returns the unit to its origin slot.</summary>
        public void CancelGamepadMove()
        {
            // Calls made outside a gamepad carry are ignored. ReturnToOrigin snaps the unit back,
            // and entering Snapping clears the carry flag.
            if (!_isGamepadCarry) return;

            CursorManager.Instance?.ClearOverride(this);
            ReturnToOrigin();
        }

        /// <summary>Gamepad: merges the carried unit into the target (same merge as the mouse drop); if it fails, the unit returns to its origin.</summary>
        public void ExecuteMergeGamepad(UnitEntity target)
        {
            if (!_isGamepadCarry || target == null) return;

            CursorManager.Instance?.ClearOverride(this);
            // The reservation is released before the merge attempt, so both the success path and
            // the ReturnToOrigin fallback start from a freed slot.
            _dragHandler.ReleaseReservation();

            if (BenchManager.Instance != null && BenchManager.Instance.TryMerge(this, target.transform.position))
            {
                _dragHandler.ClearOriginSlot();
                AudioCueSO absorbCue = _unitEntity.Stats?.AbsorptionSound != null
                    ? _unitEntity.Stats.AbsorptionSound
                    : _absorbSound;
                if (absorbCue != null)
                    AudioManager.Instance?.PlaySFX(absorbCue, transform.position);
                return;
            }

            ReturnToOrigin();
        }

        #endregion

        #region Hover

        /// <summary>
        /// Edge-triggered: visuals and events fire only when the hover state flips, and only while
        /// the unit is idle.
        /// </summary>
        private void HandleHover()
        {
            if (_state != DragState.Idle)
            {
                return;
            }

            bool nowHovered = IsBeingHovered();

            if (nowHovered && !_isHovered)
            {
                _isHovered = true;
                _visualsHandler.OnHoverEnter();
                OnUnitHovered?.Invoke(_unitEntity);
            }
            else if (!nowHovered && _isHovered)
            {
                _isHovered = false;
                _visualsHandler.OnHoverExit();
                OnUnitUnhovered?.Invoke();
            }
        }

        /// <summary>
        /// Fires OnUnitUnhovered even if the unit was not hovered. Subscribers may therefore
        /// receive it more than once.
        /// </summary>
        public void ForceClearHover()
        {
            _isHovered = false;
            _visualsHandler?.OnHoverExit();
            OnUnitUnhovered?.Invoke();
        }

        #endregion

        #region Visuals

        /// <summary>
        /// Repeats the interactivity and phase checks from Update, so calling it from elsewhere
        /// cannot show drag visuals in a locked phase.
        /// </summary>
        private void UpdateVisuals()
        {
            if (!_isInteractive) return;
            
            // ✅ Check game phase before updating visuals
            if (GameLoopManager.Instance != null && 
                !GameLoopManager.Instance.CurrentPhase.AllowsDrag())
            {
                return;
            }
            
            if (_state == DragState.Dragging)
            {
                _visualsHandler.UpdateDragTilt(_currentVelocity);
                _visualsHandler.UpdateMergeVisuals(
                    _dragHandler.IsOverValidMerge,
                    _dragHandler.IsOverInvalidMerge,
                    true
                );
                return;
            }

            _visualsHandler.UpdateIdleRotation();
        }

        #endregion

        #region Movement

        /// <summary>
        /// Speed is capped at 40 units per second, so a target 8 units away takes at least 0.2 s to
        /// reach no matter how small the smooth time is.
        /// </summary>
        private void SmoothMoveToTarget()
        {
            Vector3 smoothed = Vector3.SmoothDamp(
                transform.position,
                _dragHandler.TargetPosition,
                ref _currentVelocity,
                _moveSmoothTime,
                40f
            );

            _rb.MovePosition(smoothed);
        }

        /// <summary>
        /// Pulls an idle unit back onto its slot when it has drifted sideways or left the ground
        /// height. Checks run in order: interactivity, phase, a slot exists, and no snap in
        /// progress.
        /// </summary>
        private void EnforceSlotPosition()
        {
            if (!_isInteractive) return;
            
            // ✅ Additional check to ensure the phase still allows dragging
            if (GameLoopManager.Instance != null && 
                !GameLoopManager.Instance.CurrentPhase.AllowsDrag())
            {
                return;
            }
            
            if (_currentSlot == null)
            {
                return;
            }

            if (_snapHandler.IsSnapping)
            {
                return;
            }

            Vector3 targetSlotPos = _dragHandler.GetGroundPosition(_currentSlot.transform.position);
            Vector3 currentPos = _rb.position;

            // Distance is measured horizontally only; height drift is checked separately through
            // isMovedUp.
            Vector3 flatCurrent = new Vector3(currentPos.x, 0f, currentPos.z);
            Vector3 flatTarget = new Vector3(targetSlotPos.x, 0f, targetSlotPos.z);

            float distance = Vector3.Distance(flatCurrent, flatTarget);
            bool isMovedUp = Mathf.Abs(currentPos.y - _groundY) > 0.01f;

            if (distance > 0.01f || isMovedUp)
            {
                // At a 0.02 s fixed step the factor is 0.3, so each step closes 30% of the gap. A
                // 1-unit gap falls below the 0.01 tolerance after 13 steps. Height is written
                // directly, so a raised unit drops at once.
                Vector3 smoothed = Vector3.Lerp(currentPos, targetSlotPos, Time.fixedDeltaTime * 15f);
                smoothed.y = _groundY;
                _rb.MovePosition(smoothed);
            }
        }

        #endregion

        #region Utilities

        private void UpdateSlotReference()
        {
            if (BenchManager.Instance != null)
            {
                _currentSlot = BenchManager.Instance.GetSlotForUnit(this);
            }
        }

        /// <summary>
        /// Writes the transform directly, without interpolation. Velocities are cleared only for a
        /// non-kinematic body, which this one is not after ConfigureRigidbody.
        /// </summary>
        private void ForcePosition(Vector3 pos)
        {
            pos.y = _groundY;
            transform.position = pos;

            if (_rb != null && !_rb.isKinematic)
            {
                _rb.linearVelocity = Vector3.zero;
                _rb.angularVelocity = Vector3.zero;
            }

            _dragHandler.SetTargetPosition(pos);
            _homePosition = pos;
        }

        /// <summary>
        /// Instant placement with no tween and no sound, used when interaction is switched off
        /// mid-drag.
        /// </summary>
        private void ForceReturnToSafe()
        {
            ClearSellZoneHover();
            ClearReturnZoneHover();
            _snapHandler.Cancel();

            CursorManager.Instance?.ClearOverride(this);

            Vector3 safePos = _dragHandler.GetReturnPosition();
            _homePosition = safePos;
            _dragHandler.ClearOriginSlot();
            SetDragState(DragState.Idle);

            ForcePosition(safePos);
            _visualsHandler.ResetAll();
        }

        #endregion
        #region Sell Zone

        /// <summary>
        /// Edge-triggered: the sell preview is shown or hidden only when the pointer crosses the
        /// zone boundary.
        /// </summary>
        private void UpdateSellZoneHover()
        {
            if (SellZone.Instance == null || InputReader.Instance == null) return;

            Vector2 pointerPos = InputReader.Instance.GetPointerPosition();
            bool nowOverZone = SellZone.Instance.IsScreenPointOverZone(pointerPos);

            if (nowOverZone && !_isOverSellZone)
            {
                _isOverSellZone = true;
                SellZone.Instance.ShowUnitSellPreview(_unitEntity);
            }
            else if (!nowOverZone && _isOverSellZone)
            {
                _isOverSellZone = false;
                SellZone.Instance.HidePreview();
            }
        }

        private void ClearSellZoneHover()
        {
            if (_isOverSellZone)
            {
                _isOverSellZone = false;
                SellZone.Instance?.HidePreview();
            }
        }
        #endregion
        #region Return Zone

        /// <summary>
        /// Same edge-triggered pattern as the sell zone, using ShowZone and HideZone.
        /// </summary>
        private void UpdateReturnZoneHover()
        {
            if (ReturnToHandZone.Instance == null || InputReader.Instance == null) return;

            Vector2 pointerPos = InputReader.Instance.GetPointerPosition();
            bool nowOverZone = ReturnToHandZone.Instance.IsScreenPointOverZone(pointerPos);

            if (nowOverZone && !_isOverReturnZone)
            {
                _isOverReturnZone = true;
                ReturnToHandZone.Instance.ShowZone();
            }
            else if (!nowOverZone && _isOverReturnZone)
            {
                _isOverReturnZone = false;
                ReturnToHandZone.Instance.HideZone();
            }
        }

        private void ClearReturnZoneHover()
        {
            if (_isOverReturnZone)
            {
                _isOverReturnZone = false;
                ReturnToHandZone.Instance?.HideZone();
            }
        }

        #endregion

        /// <summary>
        /// Runs a component lookup on every state change. The ground constraint is active only in
        /// Idle, so it does not fight dragging or snapping.
        /// </summary>
        private void SetDragState(DragState newState)
        {
            _state = newState;
            if (newState != DragState.Dragging) _isGamepadCarry = false;

            var groundConstraint = GetComponent<UnitGroundConstraint>();
            if (groundConstraint != null)
            {
                groundConstraint.enabled = (_state == DragState.Idle);
            }
        }

        /// <summary>
        /// With no slot, the unit keeps the flattened position set in CacheOriginalValues.
        /// </summary>
        private void SnapToCurrentSlotImmediate()
        {
            if (_currentSlot != null)
            {
                _homePosition = _dragHandler.GetGroundPosition(_currentSlot.transform.position);
                ForcePosition(_homePosition);
            }
        }

        private enum DragState
        {
            Idle = 0,
            Dragging = 1,
            Snapping = 2
        }
    }
}
