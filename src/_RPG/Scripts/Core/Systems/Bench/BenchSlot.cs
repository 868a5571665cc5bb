/*
 * A single bench placement slot that fronts three collaborators: a plain BenchSlotState that holds
 * unit occupancy, reservations and cooldowns, a BenchSlotAnimator for visibility and hover
 * visuals, and an optional BenchSlotEffects. Public calls first run lazy initialization, then pass
 * to the state or the animator, and most of them are refused while the slot is locked. A non-unit
 * item is tracked here, outside the state object, and blocks unit placement while it is present.
 * When the state's occupant changes, an event calls back so the animator's occupied flag follows
 * whichever path made the change.
 */
using UnityEngine;
using Forge.Core.Domains.Tutorial;

namespace Forge.Core.Systems.Bench
{
    /// <summary>
    /// Represents a single placement slot on the Bench Plane.
    /// Orchestrates animations, state, and input validation.
    /// </summary>
    public class BenchSlot : MonoBehaviour
    {
        #region Inspector Fields

        /// <summary>
        /// When left empty, Initialize replaces this with BenchSlotConfig.Default, so later timing
        /// lookups read from that.
        /// </summary>
        [Header("Configuration")]
        [SerializeField] private BenchSlotConfig _config;
        /// <summary>
        /// Handed to the state when it is created; SetSlotId keeps both copies in step.
        /// </summary>
        [SerializeField] private int _slotId;

        [Header("References")]
        [SerializeField] private MeshRenderer _renderer;

        [Header("Audio")]
        [Tooltip("Som quando passa o mouse em um slot vazio ou ao fazer Swap.")]
        [SerializeField] private Forge.Core.Audio.AudioCueSO _hoverValidSound;
        [Tooltip("Som especial quando passa o mouse e a fusão (Merge) é possível!")]
        [SerializeField] private Forge.Core.Audio.AudioCueSO _hoverMergeSound;
        [Tooltip("Som de erro ao passar uma carta que não pode ser jogada aqui.")]
        [SerializeField] private Forge.Core.Audio.AudioCueSO _hoverInvalidSound;

        [Header("Lock State")]
        [SerializeField] private bool _startLocked = true;
        
        [Header("Debug")]
        [SerializeField] private bool _showDebugLogs = false;
        
        #endregion

        #region Private Fields

        // State & Components
        private BenchSlotState _state;
        private BenchSlotAnimator _animator;
        private BenchSlotEffects _effects;
        
        private bool _isInitialized = false;
        /// <summary>
        /// Locked slots refuse Show, state changes, drop effects, occupation and reservation, but
        /// Hide, release and the reset calls still go through.
        /// </summary>
        private bool _isLocked = true; // Starts locked by default

        // Non-Unit Occupant (Medalhões/Itens) tracked separately
        private Forge.Core.Logic.NonUnitInteractionController _nonUnitOccupant;

        // Utility
        private float _lastHoverSoundTime;

        #endregion

        #region Properties

        public int SlotId => _slotId;
        
        /// <summary>
        /// Reports only the unit occupant; IsOccupied is also true when a non-unit item holds the
        /// slot.
        /// </summary>
        public Forge.Core.Interaction.UnitInteractionController Occupant => _state?.Occupant;
        public bool IsOccupied => (_state?.IsOccupied ?? false) || _nonUnitOccupant != null;
        
        // Retorna o item não-unidade que ocupa este slot (ou null)
        public Forge.Core.Logic.NonUnitInteractionController NonUnitOccupant => _nonUnitOccupant;
        /// <summary>
        /// Before initialization the animator is null, so these report not animating, not visible
        /// and Hidden.
        /// </summary>
        public bool IsInTransition => _animator?.IsAnimating ?? false;
        public bool IsVisible => _animator?.IsVisible ?? false;
        public SlotVisualState CurrentVisualState => _animator?.CurrentState ?? SlotVisualState.Hidden;
        public bool IsLocked => _isLocked;

        #endregion

        #region Unity Lifecycle

        private void Awake()
        {
            // Every public method also calls EnsureInitialized, so calls that arrive before Awake
            // still find the state and animator in place.
            Initialize();
        }

        private void LateUpdate()
        {
            // Runs every frame after all Update calls, so the state re-checks its occupant after
            // that frame's gameplay logic has run.
            _state?.ValidateOccupant();
        }

        private void OnDestroy()
        {
            if (_state != null)
            {
                // Removes the subscription made in Initialize so the state no longer calls back
                // into this destroyed component.
                _state.OnOccupantChanged -= HandleOccupantChanged;
            }
        }

        #endregion

        #region Initialization



        /// <summary>
        /// Last SlotState given to SetState; it is used only so that a hover sound plays when the
        /// state changes, not on every repeated call.
        /// </summary>
        private Forge.Core.Enums.SlotState _lastLogicalState = Forge.Core.Enums.SlotState.Idle;

        #endregion

        #region Initialization
        private void Initialize()
        {
            // Makes initialization idempotent, so the event subscription and the component lookups
            // happen once.
            if (_isInitialized) return;

            // Config setup
            if (_config == null)
                _config = BenchSlotConfig.Default;

            // State setup
            _state = new BenchSlotState(_slotId);
            _state.OnOccupantChanged += HandleOccupantChanged;
            
            // Animator setup
            _animator = GetComponent<BenchSlotAnimator>();
            if (_animator == null)
            {
                // Added when missing, so after initialization the animator is always present.
                _animator = gameObject.AddComponent<BenchSlotAnimator>();
            }
            _animator.SetConfig(_config);

            // Proteção contra escala zerada no Awake
            if (transform.localScale.sqrMagnitude > 0.01f)
            {
                _animator.SetBaseScale(transform.localScale);
            }
            
            // Effects
            _effects = GetComponent<BenchSlotEffects>();

            // Renderer setup
            if (_renderer == null)
            {
                // Tenta pegar no próprio objeto
                _renderer = GetComponent<MeshRenderer>();
            }
            
            // Se não tiver no pai, tenta nos filhos
            if (_renderer == null)
            {
                // Only reached when neither the inspector nor the slot's own object supplied a
                // renderer.
                _renderer = GetComponentInChildren<MeshRenderer>();
            }

            // Lock state follows the inspector setting
            _isLocked = _startLocked;
            
            // Se travado, esconde imediatamente
            if (_isLocked)
            {
                // Calls the animator directly, because the slot's own ForceHideImmediate calls
                // EnsureInitialized, which would re-enter Initialize while _isInitialized is still
                // false.
                _animator?.ForceHideImmediate();
            }
            
            _isInitialized = true;
        }

        public void EnsureInitialized()
        {
            if (!_isInitialized) Initialize();
        }

        /// <summary>
        /// Sets the logical ID of the slot.
        /// </summary>
        public void SetSlotId(int id)
        {
            _slotId = id;
            _state?.SetSlotId(id);
        }

        /// <summary>
        /// Sets the blocked/unblocked state of this slot.
        /// </summary>
        public void SetLocked(bool locked, bool animate = true)
        {
            EnsureInitialized();
            // Setting the same value again does nothing, so repeated Lock calls do not release
            // again or replay animations.
            if (_isLocked == locked) return;

            // Must be assigned before Show or ForceShowImmediate run below, because both return
            // early while _isLocked is true.
            _isLocked = locked;

            if (_isLocked)
            {
                if (IsOccupied)
                {
                    // Releases only the unit occupant held by the state; a non-unit item is
                    // cleared only through ReleaseNonUnitOccupant.
                    ReleaseOccupant();
                }

                if (animate)
                {
                    Hide();
                }
                else
                {
                    ForceHideImmediate();
                }
            }
            else
            {
                if (animate)
                {
                    Show();
                }
                else
                {
                    ForceShowImmediate();
                }
            }
        }

        public void Unlock()
        {
            SetLocked(false, true);
        }

        public void Lock()
        {
            SetLocked(true, true);
        }
        #endregion

        #region Public API - Visibility & Animation

        public void Show(float delay = 0f)
        {
            EnsureInitialized();
            // A locked slot can never be shown, whereas Hide below has no lock check.
            if (_isLocked) return;
            _animator?.Show(delay);
        }

        public void Hide(float delay = 0f)
        {
            EnsureInitialized();
            _animator?.Hide(delay);
        }

        public void ForceHideImmediate()
        {
            EnsureInitialized();
            _animator?.ForceHideImmediate();
        }

        public void ForceShowImmediate()
        {
            EnsureInitialized();
            if (_isLocked) return;
            _animator?.ForceShowImmediate();
        }

        public void SetVisibleImmediate(bool visible)
        {
            EnsureInitialized();
            // Only showing is refused while locked; hiding always goes through.
            if (visible && _isLocked) return;
            
            if (visible) _animator?.ForceShowImmediate();
            else _animator?.ForceHideImmediate();
        }

        public bool HasCompletedVisibilityAnimation()
        {
            // Also true when there is no animator, so callers waiting on this never wait forever.
            return _animator == null || !_animator.IsAnimating;
        }

        // Auxiliar para tocar som com controle de spam
        private void PlaySound(Forge.Core.Audio.AudioCueSO cue)
        {
            // Throttles all cues together to one per 0.1 s of unscaled time, so it also works
            // while the game is paused; a hover sound at t=2.00 followed by a merge sound at
            // t=2.05 drops the second.
            if (cue != null && Time.unscaledTime - _lastHoverSoundTime > 0.1f)
            {
                _lastHoverSoundTime = Time.unscaledTime;
                Forge.Core.Audio.AudioManager.Instance?.PlaySFX(cue, transform.position);
            }
        }

        public void SetState(Forge.Core.Enums.SlotState state, bool immediate = false)
        {
            EnsureInitialized();
            if (_isLocked) return;

            // Toca os sons se o estado lógico mudou
            if (state != _lastLogicalState)
            {
                // Idle plays no sound but still updates the last state, so moving Idle then
                // HoverEmpty plays the valid cue again.
                if (state == Forge.Core.Enums.SlotState.HoverMerge)
                {
                    PlaySound(_hoverMergeSound);
                }
                else if (state == Forge.Core.Enums.SlotState.HoverEmpty || state == Forge.Core.Enums.SlotState.HoverSwap)
                {
                    PlaySound(_hoverValidSound);
                }
                
                _lastLogicalState = state;
            }

            SlotVisualState visualState = ConvertToVisualState(state);
            if (immediate)
            {
                // The immediate path applies any state, Idle included, without animation.
                _animator?.SetStateImmediate(visualState);
            }
            else if (visualState == SlotVisualState.Idle)
            {
                // Outside the immediate path, Idle goes through ResetToIdle and every hover state
                // goes through SetHoverState.
                _animator?.ResetToIdle();
            }
            else
            {
                _animator?.SetHoverState(visualState);
            }
        }

        /// <summary>
        /// Same flow as SetState but takes the visual enum directly and tracks changes in its own
        /// field, so sounds from the two entry points are detected separately.
        /// </summary>
        public void SetVisualState(SlotVisualState state, bool immediate = false)
        {
            EnsureInitialized();
            if (_isLocked) return;

            // Toca os sons se o estado mudou
            if (state != _lastVisualState)
            {
                if (state == SlotVisualState.HoverMerge)
                {
                    PlaySound(_hoverMergeSound);
                }
                else if (state == SlotVisualState.HoverEmpty || state == SlotVisualState.HoverSwap)
                {
                    PlaySound(_hoverValidSound);
                }

                _lastVisualState = state;
            }

            if (immediate)
            {
                _animator?.SetStateImmediate(state);
            }
            else
            {
                if (state == SlotVisualState.Idle)
                    _animator?.ResetToIdle();
                else
                    _animator?.SetHoverState(state);
            }
        }

        private SlotVisualState ConvertToVisualState(Forge.Core.Enums.SlotState state)
        {
            // Any SlotState not listed here falls back to Idle.
            return state switch
            {
                Forge.Core.Enums.SlotState.Idle => SlotVisualState.Idle,
                Forge.Core.Enums.SlotState.HoverEmpty => SlotVisualState.HoverEmpty,
                Forge.Core.Enums.SlotState.HoverSwap => SlotVisualState.HoverSwap,
                Forge.Core.Enums.SlotState.HoverMerge => SlotVisualState.HoverMerge,
                _ => SlotVisualState.Idle
            };
        }

        private SlotVisualState _lastVisualState = SlotVisualState.Idle;

        public void ForceResetVisuals()
        {
            EnsureInitialized();
            // A full reset, unlike SoftResetVisuals below, which only returns the animator to
            // idle.
            _animator?.ForceReset();
        }

        /// <summary>
        /// Resets visual state to idle WITHOUT canceling the hide animation.
        /// Use this when you want color to return to normal but still need visibility animation to complete.
        /// </summary>
        public void SoftResetVisuals()
        {
            EnsureInitialized();
            // Just reset to idle color directly without affecting scale animation
            if (_animator != null)
            {
                _animator.ResetToIdle();
            }
        }
        #endregion

        #region Public API - Effects

        public void PlayDropEffect()
        {
            EnsureInitialized();
            if (_isLocked) return;
            _animator?.PlayDropEffect();
            _effects?.OnDrop();
        }

        public void PlayReleaseEffect()
        {
            EnsureInitialized();
            _animator?.PlayReleaseEffect();
            _effects?.OnRelease();
        }

        public void PlayUnlockEffect()
        {
            EnsureInitialized();
            _animator?.PlayUnlockEffect();
            // The unlock visual reuses the effects component's drop reaction.
            _effects?.OnDrop();
        }

        public void NotifyOccupiedVisuals()
        {
            // Hidden or locked slots skip the effect; called by HandleOccupantChanged on every
            // occupant change.
            if (!IsVisible || _isLocked) return;
            PlayDropEffect();
        }

        public void NotifyReleasedVisuals()
        {
            if (!IsVisible || _isLocked) return;
            PlayReleaseEffect();
        }

        public void OnCardHoverEnter(bool isValid)
        {
            if (_isLocked) return;
            // The invalid cue is played only from this method; it shares the same 0.1 s throttle
            // as the other hover sounds.
            _effects?.OnHoverEnter(isValid);
            
            if (isValid)
                PlaySound(_hoverValidSound);
            else
                PlaySound(_hoverInvalidSound);
        }

        public void OnCardHoverExit()
        {
            _effects?.OnHoverExit();
        }

        #endregion

        #region Public API - Occupation Logic

        public bool IsAvailable(UnityEngine.Object requester = null)
        {
            EnsureInitialized();
            // A locked slot or one holding a non-unit item is never available; otherwise the state
            // decides, taking the requester into account, and a missing state counts as
            // unavailable.
            if (_isLocked || _nonUnitOccupant != null) return false;
            return _state?.IsAvailable(requester) ?? false;
        }

        public bool IsAvailableForSwap(UnityEngine.Object requester = null)
        {
            EnsureInitialized();
            if (_isLocked || _nonUnitOccupant != null) return false;
            return _state?.IsAvailableForSwap(requester) ?? false;
        }

        public bool TryOccupy(Forge.Core.Interaction.UnitInteractionController incoming, BenchSlot fromSlot, out Forge.Core.Interaction.UnitInteractionController displaced)
        {
            displaced = null;
            EnsureInitialized();

            if (_isLocked || _nonUnitOccupant != null || _state == null || incoming == null)
                return false;

            // The 0.1 s value is used only when no config is set.
            float cooldown = _config?.Timing.OccupationCooldown ?? 0.1f;
            
            // StateLayer já implementa toda a lógica de Cooldown, Displacement e reserva.
            // Confiamos exclusivamente nela para evitar falsos positivos (Split Brain).
            bool success = _state.TryOccupy(incoming, cooldown, out displaced);

            if (success)
            {
                // HandleOccupantChanged may set the same flag if the state raises its event; both
                // write the same value.
                _animator?.SetOccupied(true);

                // Notifica sistema de tutorial
                BenchSlotEvents.NotifySlotOccupied();
            }

            return success;
        }

        /// <summary>
        /// Skips the lock, cooldown and non-unit checks of TryOccupy; passing null empties the
        /// slot.
        /// </summary>
        public void ForceSetOccupant(Forge.Core.Interaction.UnitInteractionController unit)
        {
            EnsureInitialized();
            _state?.SetOccupant(unit);
            _animator?.SetOccupied(unit != null);
        }

        public Forge.Core.Interaction.UnitInteractionController ReleaseOccupant(Forge.Core.Interaction.UnitInteractionController expected = null)
        {
            EnsureInitialized();
            // A null expected releases whatever unit is present; a null result means nothing was
            // released and the animator is left alone.
            var released = _state?.ReleaseOccupant(expected);
            if (released != null)
            {
                _animator?.SetOccupied(false);
            }
            return released;
        }

        #endregion

        #region Non-Unit Occupant (Medalhões)

        /// <summary>
        /// Ocupa este slot com um item não-Unit (medalhão).
        /// Isso impede que outras unidades sejam colocadas aqui.
        /// </summary>
        public bool TryOccupyByNonUnit(Forge.Core.Logic.NonUnitInteractionController nonUnit)
        {
            EnsureInitialized();
            
            // Refused while a unit occupies the slot; asking again with the same item returns true
            // without changing anything.
            if (_isLocked || nonUnit == null || (_state?.IsOccupied ?? false))
                return false;
            
            if (_nonUnitOccupant == nonUnit)
                return true; // Já é o mesmo
            
            if (_nonUnitOccupant != null)
                return false; // Ocupado por outro item
            
            _nonUnitOccupant = nonUnit;
            return true;
        }

        /// <summary>
        /// Libera a ocupação de um item não-Unit deste slot.
        /// </summary>
        public Forge.Core.Logic.NonUnitInteractionController ReleaseNonUnitOccupant(Forge.Core.Logic.NonUnitInteractionController expected = null)
        {
            // Keeps the item and returns null when an expected item is given and does not match;
            // neither the lock flag nor the visuals are involved.
            if (_nonUnitOccupant == null || (expected != null && _nonUnitOccupant != expected))
                return null;
            
            var released = _nonUnitOccupant;
            _nonUnitOccupant = null;
            return released;
        }

        #endregion

        #region Public API - Reservation
        public bool TryReserve(UnityEngine.Object owner, MonoBehaviour runner, float timeout)
        {
            EnsureInitialized();
            if (_isLocked) return false;
            
            // A timeout of zero or less falls back to the configured ReservationTimeout, or 5 s
            // with no config: passing 0 gives the config value, passing 2.5 gives 2.5.
            float effectiveTimeout = timeout > 0 ? timeout : (_config?.Timing.ReservationTimeout ?? 5f);
            return _state?.TryReserve(owner, effectiveTimeout) ?? false;
        }

        public void ReleaseReservation(UnityEngine.Object owner = null, MonoBehaviour runner = null)
        {
            EnsureInitialized();
            // Not checked against the lock, so a reservation can still be released after the slot
            // is locked.
            _state?.ReleaseReservation(owner);
        }
        #endregion

        #region Private Helpers

        private void HandleOccupantChanged(Forge.Core.Interaction.UnitInteractionController newOccupant)
        {
            // Called by the state's event; effects play only while the slot is visible and
            // unlocked, and the Notify methods repeat that check.
            _animator?.SetOccupied(newOccupant != null);
            
            // Só notifica visuais se estiver visível
            if (IsVisible && !_isLocked)
            {
                if (newOccupant != null) NotifyOccupiedVisuals();
                else NotifyReleasedVisuals();
            }
        }

        #endregion
    }
}
