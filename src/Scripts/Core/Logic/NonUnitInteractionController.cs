/*
 * Lets a building or trap be picked up from its bench slot, carried over the ground and dropped on
 * another slot or on the sell zone, by pointer or by gamepad. A three-state machine drives it.
 * Idle polls hover and select input, and FixedUpdate holds the object on its slot. Dragging
 * follows a ground-raycast or gamepad-supplied target with smoothed Rigidbody moves. Snapping
 * waits for a DOTween move to finish before going back to Idle. A drop tries the sell zone first,
 * then a free bench slot, and otherwise returns to the origin slot; game-phase changes switch
 * interactivity on and off.
 */
using System;
using UnityEngine;
using DG.Tweening;
using Forge.Core.Enums;
using Forge.Core.Systems.Bench;
using Forge.View.UI.Shop;
using Forge.Core.Infrastructure.Cursor;
using Forge.Core.InputManagement;
using Forge.Core.Systems;
using Forge.Core.Data;
using Forge.Core.Localization;

namespace Forge.Core.Logic
{
    /// <summary>
    /// Drag-and-drop controller for non-unit entities (buildings, traps).
    /// Handles selection, dragging, snapping, hover effects, and sell zone integration.
    /// </summary>
    [RequireComponent(typeof(Rigidbody))]
    public class NonUnitInteractionController : MonoBehaviour
    {
        #region Enums
        private enum DragState { Idle, Dragging, Snapping }
        #endregion

        #region Events
        public static event Action<NonUnitInteractionController> OnNonUnitHovered;
        public static event Action OnNonUnitUnhovered;
        public static event Action<NonUnitInteractionController> OnNonUnitDragStarted;
        #endregion

        #region Serialized Config
        /// <summary>
        /// Height every resting position is clamped to; while dragging, the object sits at this
        /// plus _hoverHeight.
        /// </summary>
        [SerializeField] private float _groundY;
        [Header("═══ DRAG SETTINGS ═══")]
        [SerializeField] private float _hoverHeight = 1.0f;
        /// <summary>
        /// SmoothDamp smoothing time while dragging; SmoothMoveToTarget also caps speed at 40 units
        /// per second.
        /// </summary>
        [SerializeField] private float _moveSmoothTime = 0.05f;

        [Header("═══ VALIDATION ═══")]
        [SerializeField] private LayerMask _groundLayer;

        [Header("═══ ANIMATION ═══")]
        [SerializeField] private float _pickupDuration = 0.2f;
        [SerializeField] private float _dropDuration = 0.35f;
        [SerializeField] private Ease _dropEase = Ease.OutBack;
        /// <summary>
        /// Scale multiplier while held; hover uses a fixed 1.08 instead.
        /// </summary>
        [SerializeField] private float _scaleOnPickup = 1.15f;
        /// <summary>
        /// Minimum seconds between drops, compared with _lastDropTime in CanProcessDrop.
        /// </summary>
        [SerializeField] private float _dropCooldown = 0.15f;
        #endregion

        #region Components
        private Rigidbody _rb;
        private SpriteRenderer _spriteRenderer;
        /// <summary>
        /// Both entities are looked up in Awake. When both exist, the building wins in the
        /// properties and in Sell, while UpdateEntitySlot updates both.
        /// </summary>
        private BuildingEntity _buildingEntity;
        private TrapEntity _trapEntity;
        #endregion

        #region State
        private DragState _state = DragState.Idle;
        private bool _isHovered;
        private bool _isInteractive = true;
        private BenchSlot _currentSlot;
        /// <summary>
        /// Slot held when the drag began, used to go back after a refused or cancelled drop;
        /// cleared when a snap finishes.
        /// </summary>
        private BenchSlot _originSlot;
        /// <summary>
        /// Grounded spot the object settles at; drag start, drops, snaps and ForcePosition all
        /// rewrite it.
        /// </summary>
        private Vector3 _homePosition;
        /// <summary>
        /// Captured once in Awake; every hover, drop and reset scale returns to this value.
        /// </summary>
        private Vector3 _originalScale;
        private Vector3 _currentVelocity;
        private Vector3 _targetPosition;
        private float _lastDropTime;
        /// <summary>
        /// Set for the length of ProcessDrop; CanProcessDrop refuses a new drop while it is true.
        /// </summary>
        private bool _isProcessingDrop;
        private bool _isOverSellZone;
        /// <summary>
        /// True while the gamepad navigator carries the object; pointer input is ignored for that
        /// time.
        /// </summary>
        private bool _isGamepadCarry;
        private Tween _snapTween;
        private Tween _scaleTween;
        #endregion

        #region Properties
        public BuildingEntity Building => _buildingEntity;
        public TrapEntity Trap => _trapEntity;
        public BenchSlot CurrentSlot => _currentSlot;
        public bool IsBuilding => _buildingEntity != null;
        public bool IsTrap => _trapEntity != null;
        /// <summary>
        /// Falls back to a localized placeholder name when neither a building nor a trap is
        /// present.
        /// </summary>
        public string DisplayName => _buildingEntity != null ? _buildingEntity.DisplayName : _trapEntity != null ? _trapEntity.DisplayName : "ui_nonunit_fallback".Loc();
        public int SellValue => _buildingEntity != null ? _buildingEntity.RefundAmount : _trapEntity != null ? _trapEntity.RefundAmount : 0;
        public CardDefSO SourceCard => _buildingEntity != null ? _buildingEntity.SourceCard : _trapEntity != null ? _trapEntity.SourceCard : null;
        #endregion

        #region Lifecycle
        private void Awake()
        {
            _rb = GetComponent<Rigidbody>();
            _spriteRenderer = GetComponentInChildren<SpriteRenderer>();
            _buildingEntity = GetComponent<BuildingEntity>();
            _trapEntity = GetComponent<TrapEntity>();

            // A kinematic body without gravity moves only through MovePosition and direct position
            // writes; interpolation smooths those FixedUpdate moves between rendered frames.
            _rb.isKinematic = true;
            _rb.useGravity = false;
            _rb.interpolation = RigidbodyInterpolation.Interpolate;
            _rb.constraints = RigidbodyConstraints.FreezeRotation;

            _originalScale = transform.localScale;

            // An empty mask from the Inspector falls back to these named layers.
            if (_groundLayer == 0)
                _groundLayer = LayerMask.GetMask("Ground", "Default", "Arena");
        }

        private void Start()
        {
            InteractionSystem.Instance?.RegisterNonUnit(this);

            // Without a GameLoopManager the object starts non-interactive.
            bool isInteractive = GameLoopManager.Instance?.CurrentPhase.AllowsDrag() ?? false;
            SetInteractive(isInteractive);

            // Uses the current transform, which SetInitialSlot has already moved onto its slot if
            // it ran earlier.
            _homePosition = GetGroundPosition(transform.position);
            _targetPosition = _homePosition;
        }

        private void OnEnable()
        {
            // Subscribes only if the GameLoopManager already exists when this component is
            // enabled.
            if (GameLoopManager.Instance != null)
                GameLoopManager.Instance.OnPhaseChanged += OnPhaseChanged;
        }

        private void OnDisable()
        {
            // Clears this object's cursor override so a drag cursor does not outlive a disabled
            // object.
            CursorManager.Instance?.ClearOverride(this);

            if (GameLoopManager.Instance != null)
                GameLoopManager.Instance.OnPhaseChanged -= OnPhaseChanged;
        }

        private void OnDestroy()
        {
            CursorManager.Instance?.ClearOverride(this);
            // Stops this object's move and scale tweens before it is gone, then leaves the
            // interaction registry.
            KillTweens();
            InteractionSystem.Instance?.UnregisterNonUnit(this);
        }
        #endregion

        #region Update Loop
        private void Update()
        {
            // While non-interactive nothing polls or moves, slot enforcement included.
            if (!_isInteractive) return;

            // Snapping has no case, so input and hover are ignored until the snap tween's
            // OnComplete sets Idle.
            switch (_state)
            {
                case DragState.Idle:
                    HandleHover();
                    HandleInput();
                    break;
                case DragState.Dragging:
                    HandleInput();
                    break;
            }
        }

        private void FixedUpdate()
        {
            if (!_isInteractive) return;

            switch (_state)
            {
                // Idle holds the object on its slot, and Dragging moves it toward the drag target.
                case DragState.Idle: EnforceSlotPosition(); break;
                case DragState.Dragging: SmoothMoveToTarget(); break;
            }
        }
        #endregion

        #region Public Methods
        public void SetInteractive(bool active)
        {
            _isInteractive = active;
            // Turning interactivity off mid-drag puts the object straight back on its origin slot
            // with no animation; a running snap is left alone.
            if (!active && _state == DragState.Dragging)
                ForceReturnToSafe();
        }

        public void SetInitialSlot(BenchSlot slot)
        {
            // A null slot is stored, and the position stays as it is.
            _currentSlot = slot;
            if (slot != null)
            {
                _homePosition = GetGroundPosition(slot.transform.position);
                _targetPosition = _homePosition;
                ForcePosition(_homePosition);
            }
        }

        /// <summary>Sells this building/trap.</summary>
        public void Sell()
        {
            // Goes to the building first, then the trap; with neither, it only destroys the
            // GameObject.
            if (_buildingEntity != null)
                _buildingEntity.Sell();
            else if (_trapEntity != null)
                _trapEntity.Sell();
            else
                Destroy(gameObject);
        }
        #endregion

        #region Input Handling
        private void HandleInput()
        {
            // During a gamepad carry pointer input is skipped entirely, so a mouse press or
            // release cannot start or end the carry.
            if (InputManagement.InputReader.Instance == null || _isGamepadCarry) return;

            if (InputManagement.InputReader.Instance.IsSelectPressed() && _state == DragState.Idle && IsBeingHovered())
                StartDrag();

            // CanProcessDrop enforces the cooldown. With 0.15 s, a release 0.1 s after the last
            // drop is ignored and the drag goes on.
            if (InputManagement.InputReader.Instance.IsSelectReleased() && _state == DragState.Dragging && CanProcessDrop())
                ProcessDrop();

            // Also runs in the frame the drag starts, so the target follows the pointer at once.
            if (_state == DragState.Dragging)
            {
                UpdateDragPosition();
                UpdateSellZoneHover();
            }
        }

        private bool IsBeingHovered() => InteractionSystem.Instance?.IsHoveringNonUnit(this) ?? false;
        private bool CanProcessDrop() => !_isProcessingDrop && Time.time - _lastDropTime >= _dropCooldown;
        #endregion

        #region Hover
        private void HandleHover()
        {
            if (_state != DragState.Idle) return;

            bool isHovering = IsBeingHovered();

            // Edge-triggered: tweens and events fire only when the hover state changes, so a
            // steady hover does not restart the tween.
            if (isHovering && !_isHovered)
            {
                _isHovered = true;
                KillScaleTween();
                // Grows the object to 1.08 times its original scale over 0.2 s; SetTarget ties the
                // tween to this component.
                _scaleTween = transform.DOScale(_originalScale * 1.08f, 0.2f).SetEase(Ease.OutQuad).SetTarget(this);
                OnNonUnitHovered?.Invoke(this);
            }
            else if (!isHovering && _isHovered)
            {
                _isHovered = false;
                KillScaleTween();
                _scaleTween = transform.DOScale(_originalScale, 0.2f).SetEase(Ease.OutQuad).SetTarget(this);
                OnNonUnitUnhovered?.Invoke();
            }
        }
        #endregion

        #region Drag
        private void StartDrag()
        {
            _state = DragState.Dragging;
            // Clearing the hover flag makes the hover event fire again when the pointer rests on
            // the object after the drop.
            _isHovered = false;
            _isOverSellZone = false;
            _originSlot = _currentSlot;
            // Home is re-captured at the current grounded spot; ReturnToOrigin falls back to it
            // when there is no origin slot.
            _homePosition = GetGroundPosition(transform.position);

            // The hover scale tween is stopped too, so the pickup scale starts from whatever scale
            // the object has now.
            KillTweens();
            _scaleTween = transform.DOScale(_originalScale * _scaleOnPickup, _pickupDuration).SetEase(Ease.OutBack).SetTarget(this);

            // The slot is freed at pickup, so it stays empty while the object is carried, and the
            // object can be dropped back on it.
            if (_currentSlot != null)
                _currentSlot.ReleaseNonUnitOccupant(this);

            // Priority 100. The override is cleared on drop, on gamepad drop or cancel, on forced
            // return, on disable and on destroy.
            CursorManager.Instance?.SetOverride(CursorType.Drag, this, 100);
            OnNonUnitDragStarted?.Invoke(this);
        }

        private void UpdateDragPosition()
        {
            if (InputManagement.InputReader.Instance == null) return;

            Vector2 screenPos = InputManagement.InputReader.Instance.GetPointerPosition();
            Ray ray = Camera.main.ScreenPointToRay(screenPos);

            // Only hits within 100 units on _groundLayer move the target; when the ray misses, the
            // object keeps heading for the last hit. The hit's height is replaced: with _groundY 0
            // and _hoverHeight 1 the target's y is 1.
            if (Physics.Raycast(ray, out RaycastHit hit, 100f, _groundLayer))
            {
                Vector3 pos = hit.point;
                pos.y = _groundY + _hoverHeight;
                _targetPosition = pos;
            }
        }

        private void ProcessDrop()
        {
            // _lastDropTime is stamped before any outcome, so the cooldown starts even when the
            // drop ends in a return to origin.
            _isProcessingDrop = true;
            _lastDropTime = Time.time;
            CursorManager.Instance?.ClearOverride(this);

            if (SellZone.Instance != null)
            {
                Vector2 inputPos = InputManagement.InputReader.Instance.GetPointerPosition();
                // The sell zone is tried before any bench slot. If the sale is refused, the drop
                // falls through to the bench check.
                if (SellZone.Instance.IsScreenPointOverZone(inputPos) && SellZone.Instance.TrySellNonUnit(this))
                {
                    _isProcessingDrop = false;
                    return;
                }
            }

            if (BenchManager.Instance != null)
            {
                // The slot is looked up from the object's own grounded position, not from the
                // pointer.
                Vector3 dropPos = GetGroundPosition(transform.position);
                BenchSlot targetSlot = BenchManager.Instance.GetValidDropSlot(dropPos);

                if (targetSlot != null && IsSlotValidForNonUnit(targetSlot))
                {
                    if (targetSlot.TryOccupyByNonUnit(this))
                    {
                        _currentSlot = targetSlot;
                        _homePosition = GetGroundPosition(targetSlot.transform.position);
                        SnapToPosition(_homePosition);
                        UpdateEntitySlot(targetSlot);
                        _isProcessingDrop = false;
                        return;
                    }
                }
            }

            // Every drop that is not sold and finds no usable slot goes back to the origin.
            ReturnToOrigin();
            _isProcessingDrop = false;
        }

        private bool IsSlotValidForNonUnit(BenchSlot slot)
        {
            // A slot is usable when it exists, is not locked, is not reported occupied, and holds
            // no other non-unit; it may already hold this object.
            if (slot == null || slot.IsLocked || slot.IsOccupied) return false;
            if (slot.NonUnitOccupant != null && slot.NonUnitOccupant != this) return false;
            return true;
        }

        private void ReturnToOrigin()
        {
            ClearSellZoneHover();
            if (_originSlot != null)
            {
                // The object is assigned back to the origin slot whatever TryOccupyByNonUnit
                // returns.
                _originSlot.TryOccupyByNonUnit(this);
                _currentSlot = _originSlot;
                _homePosition = GetGroundPosition(_originSlot.transform.position);
                UpdateEntitySlot(_originSlot);
            }
            // Without an origin slot, the object snaps to the home position captured at drag
            // start.
            SnapToPosition(_homePosition);
        }

        private void ForceReturnToSafe()
        {
            // Unlike ReturnToOrigin, there is no snap animation: tweens stop, the state goes
            // straight to Idle, and position and scale are set at once.
            _isGamepadCarry = false;
            ClearSellZoneHover();
            KillTweens();
            CursorManager.Instance?.ClearOverride(this);

            if (_originSlot != null)
            {
                _originSlot.TryOccupyByNonUnit(this);
                _currentSlot = _originSlot;
                UpdateEntitySlot(_originSlot);
            }

            // With no slot, the object settles straight below where it currently is.
            _homePosition = _currentSlot != null ? GetGroundPosition(_currentSlot.transform.position) : GetGroundPosition(transform.position);
            _state = DragState.Idle;
            ForcePosition(_homePosition);
            transform.localScale = _originalScale;
        }
        #endregion

        #region Gamepad
        /// <summary>Gamepad: lifts the building/trap off its slot (same start as a mouse drag); the GamepadBoardNavigator carries it.</summary>
        public void PickupForGamepad()
        {
            // A carry can start only from Idle, never during a drag or a snap.
            if (_state != DragState.Idle) return;

            StartDrag();
            // The flag is set after StartDrag, which shares the mouse pickup path. The target is
            // then re-aimed at the object's own x/z at hover height.
            _isGamepadCarry = true;
            UpdateGamepadPosition(transform.position);
        }

        /// <summary>Gamepad: moves the carried building/trap over the slot under the reticle.</summary>
        public void UpdateGamepadPosition(Vector3 worldPosition)
        {
            if (!_isGamepadCarry) return;
            // Example: world (3, 0.5, -2) with _groundY 0 and _hoverHeight 1 gives the target (3,
            // 1, -2).
            _targetPosition = new Vector3(worldPosition.x, _groundY + _hoverHeight, worldPosition.z);
        }

        /// <summary>Gamepad: drops it on the slot (empty and unlocked), as the mouse drop does. False when the slot refuses it.</summary>
        public bool DropOnSlotGamepad(BenchSlot slot)
        {
            // The checks stop at the first failure, and a null slot fails validation before
            // TryOccupyByNonUnit is reached. On false the carry goes on, so the caller can try
            // another slot or cancel.
            if (!_isGamepadCarry || !IsSlotValidForNonUnit(slot) || !slot.TryOccupyByNonUnit(this)) return false;

            _isGamepadCarry = false;
            CursorManager.Instance?.ClearOverride(this);
            _currentSlot = slot;
            _homePosition = GetGroundPosition(slot.transform.position);
            SnapToPosition(_homePosition);
            UpdateEntitySlot(slot);
            return true;
        }

        /// <summary>Gamepad: cancels the carry and returns it to its origin slot.</summary>
        public void CancelGamepadMove()
        {
            // Does nothing unless a gamepad carry is in progress.
            if (!_isGamepadCarry) return;

            _isGamepadCarry = false;
            CursorManager.Instance?.ClearOverride(this);
            ReturnToOrigin();
        }
        #endregion

        #region Movement
        private void SnapToPosition(Vector3 targetPos)
        {
            // Home and target are set to the grounded target at once, so slot enforcement aims at
            // the same spot once the snap ends.
            targetPos = GetGroundPosition(targetPos);
            _homePosition = targetPos;
            _targetPosition = targetPos;
            // Snapping blocks input, hover and slot enforcement until the tween's OnComplete.
            _state = DragState.Snapping;

            KillTweens();
            _snapTween = transform.DOMove(targetPos, _dropDuration)
                .SetEase(_dropEase)
                .OnComplete(() =>
                {
                    // Lands exactly on the target and zeroes velocity so the next drag's
                    // SmoothDamp starts from rest; the origin slot is forgotten only here.
                    ForcePosition(targetPos);
                    _state = DragState.Idle;
                    _currentVelocity = Vector3.zero;
                    _originSlot = null;
                })
                .SetTarget(this);

            // Scale settles in half the drop time; with the default 0.35 s that is 0.175 s.
            _scaleTween = transform.DOScale(_originalScale, _dropDuration * 0.5f).SetEase(Ease.OutQuad).SetTarget(this);
        }

        private void SmoothMoveToTarget()
        {
            // Steps from the current position toward _targetPosition using the stored velocity,
            // which persists across FixedUpdate calls.
            Vector3 smoothedPos = Vector3.SmoothDamp(transform.position, _targetPosition, ref _currentVelocity, _moveSmoothTime, 40f);
            _rb.MovePosition(smoothedPos);
        }

        private void EnforceSlotPosition()
        {
            // Only an object with a slot is held in place, and not while a snap tween is moving
            // it.
            if (_currentSlot == null || _state == DragState.Snapping) return;

            Vector3 slotPos = GetGroundPosition(_currentSlot.transform.position);
            // Corrects only when the horizontal offset or the height differs by more than 0.01.
            if (Vector3.Distance(new Vector3(_rb.position.x, 0, _rb.position.z), new Vector3(slotPos.x, 0, slotPos.z)) > 0.01f ||
                Mathf.Abs(_rb.position.y - _groundY) > 0.01f)
            {
                // Each physics step covers fixedDeltaTime × 15 of the remaining gap, about 30% at
                // a 0.02 s step, while y is pinned to _groundY.
                Vector3 newPos = Vector3.Lerp(_rb.position, slotPos, Time.fixedDeltaTime * 15f);
                newPos.y = _groundY;
                _rb.MovePosition(newPos);
            }
        }

        /// <summary>
        /// Edge-triggered: the preview is shown or hidden only when the pointer crosses the zone
        /// boundary.
        /// </summary>
        private void UpdateSellZoneHover()
        {
            if (SellZone.Instance == null || InputManagement.InputReader.Instance == null) return;

            Vector2 inputPos = InputManagement.InputReader.Instance.GetPointerPosition();
            bool isOverZone = SellZone.Instance.IsScreenPointOverZone(inputPos);

            if (isOverZone && !_isOverSellZone)
            {
                _isOverSellZone = true;
                SellZone.Instance.ShowNonUnitSellPreview(this);
            }
            else if (!isOverZone && _isOverSellZone)
            {
                _isOverSellZone = false;
                SellZone.Instance.HidePreview();
            }
        }

        private void ClearSellZoneHover()
        {
            // Hides the preview only if this object showed it.
            if (_isOverSellZone)
            {
                _isOverSellZone = false;
                SellZone.Instance?.HidePreview();
            }
        }
        #endregion

        #region Utility
        /// <summary>
        /// Keeps x and z and replaces y with _groundY.
        /// </summary>
        private Vector3 GetGroundPosition(Vector3 pos) { pos.y = _groundY; return pos; }

        private void ForcePosition(Vector3 pos)
        {
            pos.y = _groundY;
            transform.position = pos;
            // Writes both the transform and the Rigidbody and zeroes both velocities. Target and
            // home are then set to the same spot.
            if (_rb != null) { _rb.position = pos; _rb.linearVelocity = Vector3.zero; _rb.angularVelocity = Vector3.zero; }
            _targetPosition = pos;
            _homePosition = pos;
        }

        private void UpdateEntitySlot(BenchSlot slot)
        {
            // Tells both entities, if both exist, which slot now holds them.
            if (_buildingEntity != null) _buildingEntity.SetOccupiedSlot(slot);
            if (_trapEntity != null) _trapEntity.SetOccupiedSlot(slot);
        }

        private void KillTweens()
        {
            // Nulling the fields after Kill keeps later null-conditional kills from acting on
            // finished tweens.
            _snapTween?.Kill();
            _snapTween = null;
            KillScaleTween();
        }

        private void KillScaleTween()
        {
            _scaleTween?.Kill();
            _scaleTween = null;
        }
        #endregion

        #region Event Handlers
        private void OnPhaseChanged(GamePhase newPhase)
        {
            // Phases that allow dragging enable interaction; any other phase disables it and ends
            // an active drag.
            bool isInteractive = newPhase.AllowsDrag();
            SetInteractive(isInteractive);
        }
        #endregion
    }
}
